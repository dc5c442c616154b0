/*
 * Record of one audit operation on an alarm, holding the alarm's category, level, state, source
 * and message text as they were at that moment.
 */
using SDM.Core.Enums;
using SDM.Core.Models;
using System;

namespace Plugin.Platform.Alarm.Models;

internal sealed class AlarmAuditRecord
{
    /// <summary>
    /// A fresh GUID for each instance unless the setter replaces it.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    public AlarmAuditOperation Operation { get; set; }

    public string AlarmId { get; set; } = string.Empty;

    public string OperatorId { get; set; } = string.Empty;

    public string Comment { get; set; } = string.Empty;

    public string Category { get; set; } = string.Empty;

    public AlarmLevel Level { get; set; } = AlarmLevel.Info;

    public AlarmState State { get; set; } = AlarmState.Normal;

    public string SourcePluginId { get; set; } = string.Empty;

    public string SourceType { get; set; } = string.Empty;

    public string SourceKey { get; set; } = string.Empty;

    public string MessageText { get; set; } = string.Empty;

    /// <summary>
    /// Local time at construction, not UTC, unless assigned.
    /// </summary>
    public DateTime Timestamp { get; set; } = DateTime.Now;
}
