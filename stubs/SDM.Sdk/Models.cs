// Stand-in for the SDM SDK (SDM.Core.Models, SDM.Core.Enums): not SDM's code. The alarm and monitor-rule models,
// with the members that the alarm plug-in reads and writes.
using SDM.Core.Enums;

namespace SDM.Core.Enums
{
    /// <summary>Alarm severity in rising order: the plug-in compares levels.</summary>
    public enum AlarmLevel
    {
        Info,
        Transition,
        Warning,
        Exception,
        Error,
        Critical,
        Fatal
    }
}

namespace SDM.Core.Models
{
    [Flags]
    public enum AlarmState
    {
        Normal = 0,
        Active = 1,
        Acknowledged = 2,
        Cleared = 4
    }

    public enum AlarmAction
    {
        Notify,
        Pause,
        Stop,
        EStop,
        Safety
    }

    public sealed record AlarmSource(string PluginId, string SourceType, string SourceKey);

    public sealed record AlarmMessage(string? Key, string DefaultText, object?[]? Args = null);

    public sealed class Alarm
    {
        public Guid Id { get; set; }
        public string AlarmId { get; set; } = string.Empty;
        public string Category { get; set; } = string.Empty;
        public AlarmLevel Level { get; set; }
        public AlarmState State { get; set; }
        public AlarmSource? SourceInfo { get; set; }
        public AlarmMessage? MessageInfo { get; set; }
        public DateTime OccurredTime { get; set; }
        public DateTime UpdatedTime { get; set; }
        public DateTime? ClearedTime { get; set; }
        public Dictionary<string, object?>? Payload { get; set; }
        public bool IsCleared => (State & AlarmState.Cleared) == AlarmState.Cleared;
    }

    public sealed class AlarmRaiseRequest
    {
        public string AlarmId { get; set; } = string.Empty;
        public string? Category { get; set; }
        public AlarmLevel Level { get; set; }
        public AlarmSource? Source { get; set; }
        public AlarmMessage? Message { get; set; }
        public Dictionary<string, object>? Payload { get; set; }
        public DateTime? OccurredTime { get; set; }
    }

    public sealed class AlarmOperationContext
    {
        public string? OperatorId { get; set; }
        public string? Reason { get; set; }
        public DateTime? Time { get; set; }
    }

    /// <summary>A flow project that an alarm action rule starts to handle the alarm.</summary>
    public sealed class AlarmHandlingFlowPlan
    {
        public string Name { get; set; } = string.Empty;
        public string ProjectId { get; set; } = string.Empty;
        public string ProjectVersion { get; set; } = string.Empty;
        public string FlowId { get; set; } = string.Empty;
        public string Trigger { get; set; } = string.Empty;
        public int TimeoutSeconds { get; set; }
        public Dictionary<string, string>? Inputs { get; set; } = new();
    }

    public sealed class AlarmActionDecision
    {
        public AlarmAction Action { get; set; }
        public string Reason { get; set; } = string.Empty;
        public AlarmHandlingFlowPlan? Handling { get; set; }
    }

    public sealed class AlarmCfgEntry
    {
        public string AlarmId { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public string Category { get; set; } = string.Empty;
        public AlarmLevel Level { get; set; }
        public bool Enabled { get; set; }
        public string Message { get; set; } = string.Empty;
    }

    public enum AlarmHandlingStatus
    {
        Pending
    }

    public sealed class AlarmHandlingSession
    {
        public Guid AlarmOccurrenceId { get; set; }
        public AlarmHandlingStatus Status { get; set; }
    }

    public sealed class AlarmHandlingStartResult
    {
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
    }

    public enum MonitorConditionKind
    {
        IoValue,
        Axis,
        Variable
    }

    public sealed class MonitorCondition
    {
        public MonitorConditionKind Kind { get; set; }

        /// <summary>"DI:name", "DO:name", "AI:name", "AO:name", or an axis path.</summary>
        public string? Hardware { get; set; }
    }

    public sealed class MonitorRuleAlarm
    {
        public AlarmLevel? Level { get; set; }
        public string Message { get; set; } = string.Empty;
    }

    public sealed class MonitorRuleSafety
    {
        public AlarmAction Decision { get; set; }
        public string Message { get; set; } = string.Empty;
    }

    public sealed class MonitorRule
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public bool Enabled { get; set; } = true;
        public List<MonitorCondition> Conditions { get; set; } = new();
        public MonitorRuleAlarm? Alarm { get; set; }
        public MonitorRuleSafety? Safety { get; set; }
    }

    public sealed class MonitorRuleSet
    {
        public List<MonitorRule> Rules { get; set; } = new();
    }

    /// <summary>The alarm ids under which the monitor raises a rule's alarms.</summary>
    public static class MonitorAlarmIds
    {
        public static string For(string ruleId) => $"Monitor:{ruleId}";

        public static string IoFaultFor(string ruleId) => $"Monitor:{ruleId}:IoFault";
    }

    public static class MonitorReactionLevels
    {
        public static AlarmLevel MapDecisionToAlarmLevel(AlarmAction decision) => decision switch
        {
            AlarmAction.Notify => AlarmLevel.Warning,
            AlarmAction.Pause => AlarmLevel.Error,
            AlarmAction.Stop => AlarmLevel.Critical,
            _ => AlarmLevel.Fatal
        };
    }
}
