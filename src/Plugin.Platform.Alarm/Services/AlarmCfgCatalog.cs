/*
 * Builds the alarm configuration list by merging entries derived from monitor rules with entries
 * from the optional alarm dictionary service. Each rule with a safety or alarm section yields one
 * entry, plus a second IO-fault entry when all its conditions read DI hardware. Dictionary entries
 * map one-to-one. Entries with a blank id are dropped. For ids that match ignoring case, the first
 * entry seen is kept. The result is sorted by category, then by display name.
 */
using SDM.Core.Abstractions;
using SDM.Core.Models;
using SDM.Plugin.SDK.Registration;
using System;
using System.Collections.Generic;
using System.Linq;
using Plugin.Platform.Alarm.Models;
using SDM.Core.Enums;

namespace Plugin.Platform.Alarm.Services;

[Singleton]
internal sealed class AlarmCfgCatalog
{
    private readonly IMonitorRuleCatalog _catalog;
    private readonly DefaultAlarmDictionaryService? _dictionary;

    public AlarmCfgCatalog(IMonitorRuleCatalog catalog, DefaultAlarmDictionaryService? dictionary = null)
    {
        _catalog = catalog;
        _dictionary = dictionary;
    }

    public IReadOnlyList<AlarmCfgEntry> GetAll()
    {
        // A null catalog result or null Rules list is treated as no rules.
        var rules = _catalog.Load()?.Rules ?? [];
        IEnumerable<AlarmCfgEntry> monitor = rules
            .Where(rule => rule != null && (rule.Safety != null || rule.Alarm != null))
            .SelectMany(CreateEntries);

        IEnumerable<AlarmCfgEntry> dictionary = (_dictionary?.GetAll() ?? [])
            .Select(FromDictionary);

        // Monitor entries come before dictionary entries, and GroupBy keeps source order inside
        // each group, so a rule-derived entry wins over a dictionary entry with the same id.
        return monitor.Concat(dictionary)
            .Where(item => !string.IsNullOrWhiteSpace(item.AlarmId))
            .GroupBy(item => item.AlarmId, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .OrderBy(item => item.Category, StringComparer.OrdinalIgnoreCase)
            .ThenBy(item => item.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static IEnumerable<AlarmCfgEntry> CreateEntries(MonitorRule rule)
    {
        // The alarm section's level wins. Otherwise the safety decision is mapped to a level. With
        // neither section, the level falls back to Warning.
        AlarmLevel level = rule.Alarm?.Level ?? (rule.Safety is null
            ? AlarmLevel.Warning
            : MonitorReactionLevels.MapDecisionToAlarmLevel(rule.Safety.Decision));
        // A blank alarm message falls back to the safety message, then to an empty string.
        string message = string.IsNullOrWhiteSpace(rule.Alarm?.Message)
            ? rule.Safety?.Message ?? string.Empty
            : rule.Alarm.Message;
        string category = MonitorRuleCategory.GetRuleCategory(rule);

        yield return new AlarmCfgEntry
        {
            AlarmId = MonitorAlarmIds.For(rule.Id),
            DisplayName = string.IsNullOrWhiteSpace(rule.Name) ? rule.Id : rule.Name,
            Category = category,
            Level = level,
            Enabled = rule.Enabled,
            Message = message
        };

        // Requires an alarm section, no safety section, and at least one condition. Every
        // condition must be an IoValue whose trimmed hardware text parses as a resource key of
        // type exactly "DI".
        bool ioFaultOnly = rule.Alarm != null
            && rule.Safety is null
            && rule.Conditions is { Count: > 0 }
            && rule.Conditions.All(c =>
                c.Kind == MonitorConditionKind.IoValue
                && MonitorHardwareText.TryParseResourceKey(
                    c.Hardware?.Trim() ?? string.Empty,
                    out string resourceType,
                    out _)
                && resourceType == "DI");

        if (ioFaultOnly)
        {
            yield return new AlarmCfgEntry
            {
                AlarmId = MonitorAlarmIds.IoFaultFor(rule.Id),
                DisplayName = $"{rule.Id}:IoFault",
                Category = category,
                Level = AlarmLevel.Transition,
                Enabled = rule.Enabled,
                Message = "DI 读取失败"
            };
        }
    }

    /// <summary>
    /// Dictionary entries are always enabled. A blank display name falls back to the id, and a
    /// blank category becomes "Dictionary".
    /// </summary>
    private static AlarmCfgEntry FromDictionary(AlarmDictionaryEntry entry)
        => new()
        {
            AlarmId = entry.AlarmId,
            DisplayName = string.IsNullOrWhiteSpace(entry.DisplayName) ? entry.AlarmId : entry.DisplayName,
            Category = string.IsNullOrWhiteSpace(entry.Category) ? "Dictionary" : entry.Category,
            Level = entry.Level,
            Enabled = true,
            Message = entry.DefaultText
        };
}
