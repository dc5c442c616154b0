/*
 * Decides which action to take for an alarm, in a fixed precedence. First comes the first enabled
 * matching rule, then a raiser's notify-only request in the payload, then the first mapping for
 * the alarm's level, and finally plain Notify. Settings are fetched from the settings service on
 * every call, and list order decides which rule or mapping wins. Only a rule decision carries a
 * handling plan, which is copied from the rule.
 */
using Plugin.Platform.Alarm.Services;
using SDM.Core;
using SDM.Core.Models;
using System.Collections.Generic;
using System;
using SDM.Plugin.SDK.Registration;
using Plugin.Platform.Alarm.Models;

namespace Plugin.Platform.Alarm.Rules;

[Singleton]
internal sealed class DefaultAlarmActionPolicy
{
    private readonly DefaultAlarmSettingsService _settingsService;

    public DefaultAlarmActionPolicy(DefaultAlarmSettingsService settingsService)
    {
        _settingsService = settingsService;
    }

    /// <summary>
    /// Throws on a null alarm. Because rules are checked first, a matching rule overrides a payload
    /// RecommendedAction of Notify.
    /// </summary>
    public AlarmActionDecision Resolve(SDM.Core.Models.Alarm alarm)
    {
        if (alarm == null)
        {
            throw new ArgumentNullException(nameof(alarm));
        }

        var settings = _settingsService.Settings;
        foreach (var rule in settings.ActionRules)
        {
            if (!rule.Enabled || !IsMatch(rule, alarm))
            {
                continue;
            }

            // The reason names the rule when it has a name and otherwise the alarm ID. The
            // handling plan is cloned, so changes made through the decision do not reach the
            // stored rule.
            return new AlarmActionDecision
            {
                Action = rule.Action,
                Reason = string.IsNullOrWhiteSpace(rule.Name)
                    ? $"Matched alarm action rule for {alarm.AlarmId}"
                    : $"Matched alarm action rule: {rule.Name}",
                Handling = Clone(rule.Handling)
            };
        }

        if (IsNotifyOnlyRequest(alarm))
        {
            return new AlarmActionDecision
            {
                Action = AlarmAction.Notify,
                Reason = $"Raiser requested notify-only for {alarm.AlarmId}"
            };
        }

        // Only the first mapping with the alarm's exact level is used; later mappings for the same
        // level are ignored.
        foreach (var mapping in settings.DefaultActionMappings)
        {
            if (mapping.Level != alarm.Level)
            {
                continue;
            }

            return new AlarmActionDecision
            {
                Action = mapping.Action,
                Reason = $"Matched default level mapping: {alarm.Level}"
            };
        }

        return new AlarmActionDecision
        {
            Action = AlarmAction.Notify,
            Reason = $"No alarm action mapping found for {alarm.AlarmId}, fallback to notify"
        };
    }

    /// <summary>
    /// True only when the payload holds RecommendedAction and its string form equals Notify,
    /// ignoring case. Any other value falls through to the level mappings.
    /// </summary>
    private static bool IsNotifyOnlyRequest(SDM.Core.Models.Alarm alarm)
    {
        if (alarm.Payload == null
            || !alarm.Payload.TryGetValue("RecommendedAction", out var recommendedActionValue))
        {
            return false;
        }

        var recommendedAction = Convert.ToString(recommendedActionValue);
        return string.Equals(recommendedAction, "Notify", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Every non-blank rule field must equal the alarm's value ignoring case, and a set Level must
    /// match exactly. Blank fields match anything, so a rule with all fields blank matches every
    /// alarm. A null SourceInfo fails any rule that sets PluginId, SourceType or SourceKey.
    /// Example: a rule with Category "Motion" and Level Error matches an alarm in category "motion"
    /// at Error from any source.
    /// </summary>
    private static bool IsMatch(AlarmActionRule rule, SDM.Core.Models.Alarm alarm)
    {
        if (!string.IsNullOrWhiteSpace(rule.AlarmId)
            && !string.Equals(rule.AlarmId, alarm.AlarmId, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(rule.Category)
            && !string.Equals(rule.Category, alarm.Category, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (rule.Level.HasValue && rule.Level.Value != alarm.Level)
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(rule.PluginId)
            && !string.Equals(rule.PluginId, alarm.SourceInfo?.PluginId, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(rule.SourceType)
            && !string.Equals(rule.SourceType, alarm.SourceInfo?.SourceType, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(rule.SourceKey)
            && !string.Equals(rule.SourceKey, alarm.SourceInfo?.SourceKey, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Inputs are copied into a new case-insensitive dictionary, which is empty when the source has
    /// none. Source keys that differ only by case make that copy throw.
    /// </summary>
    private static AlarmHandlingFlowPlan Clone(AlarmHandlingFlowPlan source)
    {
        if (source == null)
        {
            return null;
        }

        return new AlarmHandlingFlowPlan
        {
            Name = source.Name,
            ProjectId = source.ProjectId,
            ProjectVersion = source.ProjectVersion,
            FlowId = source.FlowId,
            Trigger = source.Trigger,
            TimeoutSeconds = source.TimeoutSeconds,
            Inputs = new Dictionary<string, string>(
                source.Inputs ?? new Dictionary<string, string>(),
                StringComparer.OrdinalIgnoreCase)
        };
    }
}
