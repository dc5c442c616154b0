/*
 * Dictionary entry describing one alarm ID: its display name, category, default level and action,
 * a message key with default text, and a recovery suggestion.
 */
using SDM.Core.Enums;
using SDM.Core.Models;

namespace Plugin.Platform.Alarm.Models;

internal sealed class AlarmDictionaryEntry
{
    public string AlarmId { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;

    public string Category { get; set; } = string.Empty;

    public AlarmLevel Level { get; set; } = AlarmLevel.Info;

    public string MessageKey { get; set; } = string.Empty;

    public string DefaultText { get; set; } = string.Empty;

    public string RecoverySuggestion { get; set; } = string.Empty;

    public AlarmAction DefaultAction { get; set; } = AlarmAction.Notify;
}
