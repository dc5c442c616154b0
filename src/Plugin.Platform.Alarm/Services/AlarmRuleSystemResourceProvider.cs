/*
 * Exposes monitor rules with an alarm or safety section as a browsable resource tree. The tree is
 * rebuilt from the catalog on each GetResourcesAsync call. When a ConditionGroupsChangedEvent
 * arrives on the event bus, every handler registered through SubscribeResourcesChanged is invoked
 * so consumers can reload. Dispose drops the event-bus subscription.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Prism.Events;
using SDM.Core.Abstractions;
using SDM.Core.Events;
using SDM.Core.Models;
using SDM.Plugin.SDK.Registration;
using SDM.Resources.Abstractions;
using SDM.Resources.Models;

namespace Plugin.Platform.Alarm.Services;

[Singleton<ISystemResourceProvider>]
public sealed class AlarmRuleSystemResourceProvider : ISystemResourceProvider, IDisposable
{
    private readonly IMonitorRuleCatalog _catalog;
    /// <summary>
    /// Null when no event bus was supplied. In that case resource changes are never signalled.
    /// </summary>
    private readonly IDisposable? _groupsChangedSubscription;
    /// <summary>
    /// Multicast delegate. Adding the same handler twice makes it run twice, and each unsubscribe
    /// removes one copy.
    /// </summary>
    private Action? _resourcesChanged;

    public AlarmRuleSystemResourceProvider(IMonitorRuleCatalog catalog, IEventAggregator? eventBus = null)
    {
        _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
        _groupsChangedSubscription = eventBus?
            .GetEvent<PubSubEvent<ConditionGroupsChangedEvent>>()
            .Subscribe(_ => OnRulesChanged());
    }

    public string Name => "AlarmRules";

    public void SubscribeResourcesChanged(Action handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        _resourcesChanged += handler;
    }

    public void UnsubscribeResourcesChanged(Action handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        _resourcesChanged -= handler;
    }

    /// <summary>
    /// Builds the tree synchronously on every call: AlarmRules, then Configured, then one folder
    /// per category, then one operation node per rule.
    /// </summary>
    public Task<IReadOnlyList<SystemResourceNode>> GetResourcesAsync(CancellationToken cancellationToken = default)
    {
        var root = new SystemResourceNode
        {
            BrowseName = "AlarmRules",
            Kind = ResourceNodeKind.Folder
        };

        List<MonitorRule> rules = (_catalog.Load()?.Rules ?? [])
            .Where(rule => rule != null && (rule.Alarm != null || rule.Safety != null))
            .ToList();

        var configured = new SystemResourceNode { BrowseName = "Configured", Kind = ResourceNodeKind.Folder };
        // Categories that differ only in case collapse into one, keeping the first spelling seen.
        IOrderedEnumerable<string> categories = rules
            .Select(MonitorRuleCategory.GetRuleCategory)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(category => category, StringComparer.OrdinalIgnoreCase);

        foreach (string category in categories)
        {
            // Project scans the whole rule list again for each category.
            configured.Children.Add(BuildCategory(category, Project(rules, category)));
        }

        root.Children.Add(configured);
        return Task.FromResult<IReadOnlyList<SystemResourceNode>>([root]);
    }

    /// <summary>
    /// Drops the event-bus subscription so OnRulesChanged stops firing.
    /// </summary>
    public void Dispose() => _groupsChangedSubscription?.Dispose();

    private void OnRulesChanged() => _resourcesChanged?.Invoke();

    /// <summary>
    /// Matches rules to a category ignoring case. The message uses the same fallback as the
    /// configuration catalog: alarm message, then safety message, then empty.
    /// </summary>
    private static IEnumerable<(string Id, bool Enabled, string Message)> Project(IEnumerable<MonitorRule> rules, string category)
        => rules
            .Where(rule => string.Equals(MonitorRuleCategory.GetRuleCategory(rule), category, StringComparison.OrdinalIgnoreCase))
            .Select(rule => (
                rule.Id,
                rule.Enabled,
                string.IsNullOrWhiteSpace(rule.Alarm?.Message) ? rule.Safety?.Message ?? string.Empty : rule.Alarm.Message));

    private static SystemResourceNode BuildCategory(string category, IEnumerable<(string Id, bool Enabled, string Message)> rules)
    {
        var node = new SystemResourceNode { BrowseName = category, Kind = ResourceNodeKind.Folder };
        // Rules are ordered by id using the default string comparer.
        foreach ((string id, bool enabled, string message) in rules.OrderBy(r => r.Id))
        {
            var rule = new SystemResourceNode
            {
                BrowseName = FirstNonEmpty(id, category),
                Kind = ResourceNodeKind.Operation
            };
            AddMetadata(rule, "RuleId", id);
            AddMetadata(rule, "Category", category);
            // Enabled is written as lowercase "true" or "false" and typed as System.Boolean so
            // consumers can tell it apart from the string fields.
            AddMetadata(rule, "Enabled", enabled ? "true" : "false", "System.Boolean");
            AddMetadata(rule, "Message", message);
            node.Children.Add(rule);
        }

        return node;
    }

    /// <summary>
    /// Each value is stored in Description, and every variable is marked read-only.
    /// </summary>
    private static void AddMetadata(SystemResourceNode node, string name, string value, string dataType = "System.String")
        => node.Variables.Add(new ResourceVariable
        {
            Name = name,
            DataType = dataType,
            IsReadOnly = true,
            DisplayName = name,
            Description = value
        });

    private static string FirstNonEmpty(params string[] values)
    {
        foreach (string value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return "Unnamed";
    }
}
