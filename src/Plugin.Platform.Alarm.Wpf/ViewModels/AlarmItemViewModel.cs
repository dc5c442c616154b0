/*
 * Adapts a core Alarm model for lists and detail views. Every property is computed on read from
 * the model, and localized placeholders replace a blank category, message, recovery suggestion or
 * source. The recovery suggestion and the image path come from the model's Payload dictionary. The
 * class raises no change notifications, so time-dependent values such as DurationText reflect the
 * moment they are read.
 */
using System;
using SDM.Core.Enums;
using SDM.Core.Models;
using SDM.UI.Foundation.Localization;
using SDM.UI.Foundation.Mvvm;

namespace Plugin.Platform.Alarm.Wpf.ViewModels;

public sealed class AlarmItemViewModel
{
    public AlarmItemViewModel(SDM.Core.Models.Alarm alarm, bool canHandle = false)
    {
        Model = alarm ?? throw new ArgumentNullException(nameof(alarm));
        CanHandle = canHandle;
    }

    public SDM.Core.Models.Alarm Model { get; }

    public string AlarmId => Model.AlarmId;

    public string Category => string.IsNullOrWhiteSpace(Model.Category)
        ? SDM.UI.Foundation.Localization.Loc.T("AlarmMgmt.Uncategorized", "未分类")
        : Model.Category;

    public string Message => string.IsNullOrWhiteSpace(Model.MessageInfo?.DefaultText)
        ? SDM.UI.Foundation.Localization.Loc.T("AlarmMgmt.NoMessage", "无消息")
        : Model.MessageInfo.DefaultText;

    public string RecoverySuggestion => TryGetPayloadText("RecoverySuggestion", SDM.UI.Foundation.Localization.Loc.T("AlarmMgmt.NoRecoverySuggestion", "无恢复建议"));
    public string ImagePath => TryGetPayloadText("ImagePath", string.Empty);
    public bool HasImage => !string.IsNullOrWhiteSpace(ImagePath);

    public AlarmLevel Level => Model.Level;

    public string LevelText => Model.Level switch
    {
        AlarmLevel.Fatal => SDM.UI.Foundation.Localization.Loc.T("AlarmMgmt.LevelFatal", "致命"),
        AlarmLevel.Critical => SDM.UI.Foundation.Localization.Loc.T("AlarmMgmt.LevelCritical", "严重"),
        AlarmLevel.Error => SDM.UI.Foundation.Localization.Loc.T("AlarmMgmt.LevelError", "错误"),
        AlarmLevel.Warning => SDM.UI.Foundation.Localization.Loc.T("AlarmMgmt.LevelWarning", "警告"),
        _ => SDM.UI.Foundation.Localization.Loc.T("AlarmMgmt.LevelInfo", "提示")
    };

    /// <summary>
    /// Cleared takes precedence over acknowledged, so a cleared alarm shows as cleared whether or
    /// not it was acknowledged.
    /// </summary>
    public string StateText => Model.IsCleared
        ? SDM.UI.Foundation.Localization.Loc.T("AlarmMgmt.StateCleared", "已清除")
        : IsAcknowledged
            ? SDM.UI.Foundation.Localization.Loc.T("AlarmMgmt.StateAcknowledged", "已确认")
            : SDM.UI.Foundation.Localization.Loc.T("AlarmMgmt.StateActive", "活动中");

    public DateTime OccurredTime => Model.OccurredTime;

    public DateTime UpdatedTime => Model.UpdatedTime;

    public DateTime? ClearedTime => Model.ClearedTime;

    public string OccurredTimeText => Model.OccurredTime.ToString("yyyy-MM-dd HH:mm:ss");

    public string UpdatedTimeText => Model.UpdatedTime.ToString("yyyy-MM-dd HH:mm:ss");

    public string ClearedTimeText => Model.ClearedTime?.ToString("yyyy-MM-dd HH:mm:ss") ?? "--";

    public string DurationText
    {
        get
        {
            // An alarm that has not been cleared is measured up to the current local time.
            var endTime = Model.ClearedTime ?? DateTime.Now;
            return FormatDuration(endTime - Model.OccurredTime);
        }
    }

    public string SourceText => Model.SourceInfo == null
        ? SDM.UI.Foundation.Localization.Loc.T("AlarmMgmt.UnknownSource", "未知来源")
        : $"{Model.SourceInfo.PluginId}:{Model.SourceInfo.SourceType}:{Model.SourceInfo.SourceKey}";

    /// <summary>
    /// State is treated as bit flags, so only the Acknowledged bit decides this, whatever other
    /// bits are set.
    /// </summary>
    public bool IsAcknowledged => (Model.State & AlarmState.Acknowledged) == AlarmState.Acknowledged;

    public bool IsCleared => Model.IsCleared;

    public bool CanAcknowledge => !IsAcknowledged;

    public bool CanClear => !IsCleared;

    public bool CanHandle { get; }

    private string TryGetPayloadText(string key, string fallback)
    {
        // Only a present, non-null value whose ToString text is not blank is used. A missing
        // Payload, a missing key or blank text yields the fallback.
        if (Model.Payload != null && Model.Payload.TryGetValue(key, out var value) && value != null && !string.IsNullOrWhiteSpace(value.ToString()))
        {
            return value.ToString()!;
        }

        return fallback;
    }

    private static string FormatDuration(TimeSpan duration)
    {
        // Negative spans, where the end comes before OccurredTime, are shown as 00:00:00.
        if (duration < TimeSpan.Zero)
        {
            duration = TimeSpan.Zero;
        }

        // Example: 1 day 2 h 3 min 4 s gives "1", the localized day unit and " 02:03:04", while 2
        // h 3 min 4 s gives "02:03:04".
        if (duration.TotalDays >= 1)
        {
            return $"{(int)duration.TotalDays}{SDM.UI.Foundation.Localization.Loc.T("AlarmMgmt.DurationDayUnit", "天")} {duration.Hours:00}:{duration.Minutes:00}:{duration.Seconds:00}";
        }

        return duration.ToString(@"hh\:mm\:ss");
    }
}
