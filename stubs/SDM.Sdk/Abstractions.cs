// Stand-in for the SDM SDK (SDM.Core.Abstractions): not SDM's code. The host's service contracts, with the
// members that the alarm plug-in calls.
using SDM.Core.Enums;
using SDM.Core.Models;

namespace SDM.Core.Abstractions;

public interface ILogService
{
    void Debug(string message);
    void Info(string message);
    void Warn(string message);
    void Error(string message, Exception? exception = null);
}

public interface IAlarmSystem
{
    Alarm Raise(AlarmRaiseRequest request);
    bool Clear(string alarmCode, AlarmOperationContext? context = null);
    bool Acknowledge(string alarmCode, AlarmOperationContext? context = null);
    void ClearAll();
    IReadOnlyList<Alarm> GetActiveAlarms();
    IReadOnlyList<Alarm> GetHistory(DateTime from, DateTime to, int maxCount = 1000);
    bool HasAlarm(AlarmLevel minLevel = AlarmLevel.Warning);
    IReadOnlyList<AlarmCfgEntry> GetAllCfg();
}

/// <summary>Carries out an alarm's action decision on the machine (interlocks, stops).</summary>
public interface IAlarmActionExecutor
{
    void Execute(Alarm alarm, AlarmActionDecision? decision);
}

public interface IMonitorRuleCatalog
{
    MonitorRuleSet Load();
}

public interface IStoragePathService
{
    string GetHistoryPath(params string[] parts);
    string GetDataPath(params string[] parts);
}

public sealed class SecurityUser
{
    public string Username { get; set; } = string.Empty;
}

public interface ISecurityService
{
    SecurityUser? CurrentUser { get; }
    bool HasPermission(string permission);
}

public enum AuditResult
{
    Success,
    Failed,
    Rejected
}

public sealed class SecurityAuditEntry
{
    public string Action { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public AuditResult Result { get; set; }
    public string? Detail { get; set; }
    public string? Justification { get; set; }
}

public interface ISecurityAuditService
{
    void Log(SecurityAuditEntry entry);
}

public interface ILocalizationService
{
    string GetText(string key, string defaultValue);
}

public interface IAlarmHandlingService
{
    event EventHandler? Changed;
    IReadOnlyList<AlarmHandlingSession> GetActive();
    Task<AlarmHandlingStartResult> StartAsync(Guid alarmOccurrenceId, CancellationToken cancellationToken);
}
