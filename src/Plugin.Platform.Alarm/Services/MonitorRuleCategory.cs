/*
 * Gives a monitor rule a UI category label based on its first condition. A Variable condition is
 * checked first, then a "KIND:key" hardware resource, then an axis reference, and anything else
 * falls back to Default.
 */
namespace Plugin.Platform.Alarm.Services;

/// <summary>
/// 监控硬件文本解析辅助。
/// </summary>
internal static class MonitorHardwareText
{
    public static bool TryParseResourceKey(string? text, out string kind, out string key)
    {
        kind = string.Empty;
        key = string.Empty;

        // A separator at index 0 means an empty kind, and one at the last index means an empty
        // key. Example: "di: X0.1" gives kind "DI" and key "X0.1".
        int separator = text.IndexOf(':');
        if (separator <= 0 || separator == text.Length - 1)
        {
            return false;
        }

        kind = text[..separator].Trim().ToUpperInvariant();
        key = text[(separator + 1)..].Trim();
        // 只有监控服务真正采样的资源才算规则硬件字段。未知前缀不能误判为合法硬件输入。
        return kind is "DI" or "DO" or "AI" or "AO" && key.Length > 0;
    }

    /// <summary>
    /// Any non-blank text counts as an axis reference, so callers must test for resource keys
    /// first.
    /// </summary>
    public static bool TryParseAxisRef(string? text, out string axisPath)
    {
        axisPath = text?.Trim() ?? string.Empty;
        return !string.IsNullOrWhiteSpace(axisPath);
    }
}

internal static class MonitorRuleCategory
{
    /// <summary>
    /// 获取规则类别，仅用于 UI 分类标记
    /// </summary>
    public static string GetRuleCategory(SDM.Core.Models.MonitorRule rule)
    {
        // Only the first condition decides the category.
        if (rule?.Conditions == null || rule.Conditions.Count == 0)
        {
            return "Default";
        }

        SDM.Core.Models.MonitorCondition condition = rule.Conditions[0];

        if (condition.Kind == SDM.Core.Models.MonitorConditionKind.Variable)
        {
            return "Variable";
        }

        string hardware = condition.Hardware?.Trim() ?? string.Empty;
        if (MonitorHardwareText.TryParseResourceKey(hardware, out string kind, out string _))
        {
            // AO maps to "Da" as written.
            return kind switch
            {
                "DI" => "Di",
                "DO" => "Do",
                "AI" => "Ai",
                "AO" => "Da",
                _ => "Default"
            };
        }

        // Non-blank text that is not a valid resource key, such as "DX:1", is labelled Axis.
        if (MonitorHardwareText.TryParseAxisRef(hardware, out string _))
        {
            return "Axis";
        }

        return "Default";
    }
}
