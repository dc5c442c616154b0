/*
 * Checks how the alarm action policy picks an action for an alarm. A configured rule list is tried
 * in order, and the first enabled rule whose given fields all match the alarm wins. With no rule
 * matching, a "notify" recommendation in the payload wins, and failing that the default per-level
 * mapping applies. Each test resolves through a host built from the sample machine.json.
 */
using Newtonsoft.Json.Linq;
using Plugin.Platform.Alarm.Rules;
using SDM.Core.Enums;
using SDM.Core.Models;

namespace Plugin.Platform.Alarm.Tests;

using Alarm = SDM.Core.Models.Alarm;

public sealed class ActionPolicyTests
{
    /// <summary>
    /// The 'disabled' rule sets no conditions, so it would match every alarm, but it is switched
    /// off. The 'id' rule also needs Category 'Other', so an A1 alarm with an empty category misses
    /// it and falls to 'id-only'. 'A1' against 'a1' and 'Vac' against 'vac' show that id and
    /// category are compared without regard to case.
    /// </summary>
    private const string Rules = """
        [
          { Name: 'disabled', Action: 'EStop', Enabled: false },
          { Name: 'id', AlarmId: 'a1', Category: 'Other', Action: 'Stop' },
          { Name: 'id-only', AlarmId: 'a1', Action: 'Pause' },
          { Name: 'category', Category: 'vac', Action: 'Pause' },
          { Name: 'level', Level: 'Exception', Action: 'Stop' },
          { Name: 'plugin', PluginId: 'cell', Action: 'EStop' },
          { Name: 'type', SourceType: 'io', Action: 'Safety' },
          { Name: 'key', SourceKey: 'door', Action: 'Stop' }
        ]
        """;

    /// <summary>
    /// Each row fills just one alarm field, so only the rule for that field can match. The last row
    /// is a Critical alarm that matches no rule, so it gets the level mapping.
    /// </summary>
    [Theory]
    [InlineData("A1", "", AlarmLevel.Info, "", "", "", "Matched alarm action rule: id-only")]
    [InlineData("X", "Vac", AlarmLevel.Info, "", "", "", "Matched alarm action rule: category")]
    [InlineData("X", "", AlarmLevel.Exception, "", "", "", "Matched alarm action rule: level")]
    [InlineData("X", "", AlarmLevel.Info, "Cell", "", "", "Matched alarm action rule: plugin")]
    [InlineData("X", "", AlarmLevel.Info, "", "IO", "", "Matched alarm action rule: type")]
    [InlineData("X", "", AlarmLevel.Info, "", "", "Door", "Matched alarm action rule: key")]
    [InlineData("X", "", AlarmLevel.Critical, "", "", "", "Matched default level mapping: Critical")]
    public void FirstEnabledMatchingRuleWins_ElseTheLevelMapping(string id, string category, AlarmLevel level,
        string plugin, string type, string key, string reason)
    {
        // This replaces the sample's ActionRules array completely.
        using var host = new AlarmTestHost(m => m["AlarmSettings"]!["ActionRules"] = JArray.Parse(Rules));

        var decision = host.Get<DefaultAlarmActionPolicy>().Resolve(new Alarm
        {
            AlarmId = id, Category = category, Level = level, SourceInfo = new AlarmSource(plugin, type, key),
        });

        Assert.Equal(reason, decision.Reason);
    }

    [Fact]
    public void NotifyOnlyRequest_WinsOverTheLevelMapping_ButNotOverARule()
    {
        using var host = new AlarmTestHost();
        var policy = host.Get<DefaultAlarmActionPolicy>();
        var payload = new Dictionary<string, object?> { ["RecommendedAction"] = "notify" };

        // A Fatal alarm with no matching rule takes the "notify" request from its payload. With
        // Category Vacuum, the sample rules give Pause with a 300-second timeout instead. With no
        // payload, the Fatal mapping gives EStop.
        var notifyOnly = policy.Resolve(new Alarm { AlarmId = "X", Level = AlarmLevel.Fatal, Payload = payload });
        var ruled = policy.Resolve(new Alarm { AlarmId = "X", Category = "Vacuum", Level = AlarmLevel.Fatal, Payload = payload });

        Assert.Equal(AlarmAction.Notify, notifyOnly.Action);
        Assert.Equal((AlarmAction.Pause, 300), (ruled.Action, ruled.Handling!.TimeoutSeconds));
        Assert.Equal(AlarmAction.EStop, policy.Resolve(new Alarm { AlarmId = "X", Level = AlarmLevel.Fatal }).Action);
    }
}
