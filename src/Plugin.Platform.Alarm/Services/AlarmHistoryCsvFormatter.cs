/*
 * Turns alarm history rows into CSV text. The first row holds nine localized column titles,
 * followed by one row per item in the same column order. Each line ends with AppendLine's newline.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Plugin.Platform.Alarm.Wpf.ViewModels;
using SDM.UI.Foundation.Localization;

namespace Plugin.Platform.Alarm.Services;

/// <summary>把历史报警整理成 CSV 文本。</summary>
public static class AlarmHistoryCsvFormatter
{
    public static string Format(IEnumerable<AlarmItemViewModel> items)
    {
        ArgumentNullException.ThrowIfNull(items);

        var sb = new StringBuilder();
        // Loc.T takes a resource key and a Chinese default text for the header title.
        AppendRow(sb,
        [
            Loc.T("AlarmMgmt.ColTime", "时间"),
            Loc.T("AlarmMgmt.ColOccurredTime", "发生时间"),
            Loc.T("AlarmMgmt.ColLevel", "级别"),
            Loc.T("AlarmMgmt.ColState", "状态"),
            Loc.T("AlarmMgmt.ColAlarmId", "报警编号"),
            Loc.T("AlarmMgmt.ColCategory", "类别"),
            Loc.T("AlarmMgmt.ColMessage", "报警信息"),
            Loc.T("AlarmMgmt.ColSource", "来源"),
            Loc.T("AlarmMgmt.ColDuration", "持续时间")
        ]);

        foreach (AlarmItemViewModel item in items)
        {
            // The field order here must match the header order above, or values land under the
            // wrong titles.
            AppendRow(sb,
            [
                item.UpdatedTimeText,
                item.OccurredTimeText,
                item.LevelText,
                item.StateText,
                item.AlarmId,
                item.Category,
                item.Message,
                item.SourceText,
                item.DurationText
            ]);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Commas go between fields only, so no row ends with a trailing comma.
    /// </summary>
    private static void AppendRow(StringBuilder sb, params string[] fields)
    {
        for (var i = 0; i < fields.Length; i++)
        {
            if (i > 0)
            {
                sb.Append(',');
            }

            sb.Append(EscapeField(fields[i]));
        }

        sb.AppendLine();
    }

    /// <summary>
    /// Null or empty input becomes an empty field. Quotes are added only when the field holds a
    /// comma, quote, CR or LF, and inner quotes are doubled: a"b,c becomes "a""b,c".
    /// </summary>
    internal static string EscapeField(string field)
    {
        if (string.IsNullOrEmpty(field))
        {
            return string.Empty;
        }

        bool needsQuotes = field.IndexOfAny([',', '"', '\r', '\n']) >= 0;
        if (!needsQuotes)
        {
            return field;
        }

        var escaped = field.Replace("\"", "\"\"", StringComparison.Ordinal);
        return "\"" + escaped + "\"";
    }
}
