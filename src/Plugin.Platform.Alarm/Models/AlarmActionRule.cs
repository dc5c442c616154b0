/*
 * One configurable action rule. Blank text filters and a null Level match anything, and Enabled
 * false skips the rule. A matching rule yields its Action plus a copy of Handling.
 */
using SDM.Core.Enums;
using SDM.Core.Models;

namespace Plugin.Platform.Alarm.Models;

public sealed class AlarmActionRule
{
    public string Name { get; set; } = string.Empty;

    public string AlarmId { get; set; } = string.Empty;

    public string Category { get; set; } = string.Empty;

    public AlarmLevel? Level { get; set; }

    public string PluginId { get; set; } = string.Empty;

    public string SourceType { get; set; } = string.Empty;

    public string SourceKey { get; set; } = string.Empty;

    public AlarmAction Action { get; set; } = AlarmAction.Notify;

    /// <summary>
    /// 跳转链：触发时启动的流程项目信息
    /// </summary>
    public AlarmHandlingFlowPlan Handling { get; set; }

    public bool Enabled { get; set; } = true;
}
