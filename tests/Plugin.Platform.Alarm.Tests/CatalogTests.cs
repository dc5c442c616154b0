/*
 * Checks the alarm catalog against the sample configuration. The dictionary is validated when its
 * service is constructed. GetAllCfg merges the monitor rules with the dictionary, and a monitor
 * rule's values win when both define the same id. The system resource tree groups the configured
 * rules by category and tells subscribers when condition groups change.
 */
using Newtonsoft.Json.Linq;
using Plugin.Platform.Alarm.Services;
using Prism.Events;
using SDM.Core.Enums;
using SDM.Core.Events;
using SDM.Resources.Abstractions;

namespace Plugin.Platform.Alarm.Tests;

public sealed class CatalogTests
{
    [Theory]
    [InlineData("[{AlarmId:' '}]")]
    [InlineData("[{AlarmId:'E1'},{AlarmId:'e1'}]")]
    public void Dictionary_RejectsEmptyOrDuplicateIds(string entries)
    {
        // 'E1' and 'e1' count as duplicates, so ids are compared without regard to case.
        using var host = new AlarmTestHost(m => m["AlarmDictionary"] = JArray.Parse(entries));

        // The failure happens when the service is resolved, so validation runs in construction.
        Assert.Throws<InvalidDataException>(() => host.Get<DefaultAlarmDictionaryService>());
    }

    [Fact]
    public void Cfg_ListsMonitorRulesAndDictionary_IoFaultOnlyForDiOnlyAlarmRules_MonitorEntriesWin()
    {
        using var host = new AlarmTestHost(m =>
        {
            ((JArray)m["AlarmDictionary"]!).Add(JObject.Parse(
                "{AlarmId:'Monitor:AirPressure',DisplayName:'字典气压',Category:'Dict',Level:'Fatal',DefaultText:'字典文本'}"));
            // The edited message shows up on Monitor:EStopButton, which places that rule first in
            // the sample's MonitorRules.
            m["MonitorRules"]![0]!["Alarm"] = JObject.Parse("{Message:'急停'}");
        });

        var cfg = host.Alarms.GetAllCfg().ToDictionary(e => e.AlarmId);

        // Only DoorGuard gets an extra ":IoFault" entry, which carries category Di and level
        // Transition.
        Assert.Equal(
            ["DOOR_OPEN", "Monitor:AirPressure", "Monitor:AxisXFollowing", "Monitor:CycleTimeout", "Monitor:DoorGuard",
             "Monitor:DoorGuard:IoFault", "Monitor:EStopButton", "TEMP_HIGH", "VAC_LOW"],
            cfg.Keys.Order());
        Assert.Equal(("Ai", AlarmLevel.Warning, "气源压力偏低"), (cfg["Monitor:AirPressure"].Category, cfg["Monitor:AirPressure"].Level, cfg["Monitor:AirPressure"].Message));
        Assert.Equal(("Di", AlarmLevel.Transition), (cfg["Monitor:DoorGuard:IoFault"].Category, cfg["Monitor:DoorGuard:IoFault"].Level));
        Assert.Equal((AlarmLevel.Fatal, "急停"), (cfg["Monitor:EStopButton"].Level, cfg["Monitor:EStopButton"].Message));
        Assert.Equal(("Axis", AlarmLevel.Warning), (cfg["Monitor:AxisXFollowing"].Category, cfg["Monitor:AxisXFollowing"].Level));
        Assert.False(cfg["Monitor:CycleTimeout"].Enabled);
        Assert.Equal("真空压力低", cfg["VAC_LOW"].DisplayName);
    }

    [Fact]
    public async Task Resources_GroupTheRulesByCategory_AndNotifyWhenTheRulesChange()
    {
        using var host = new AlarmTestHost();
        var provider = host.Get<ISystemResourceProvider>();
        int notified = 0;
        Action handler = () => notified++;
        // The handler counts notifications, so the single count below shows the unsubscribe takes
        // effect.
        provider.SubscribeResourcesChanged(handler);

        var root = Assert.Single(await provider.GetResourcesAsync());
        var configured = Assert.Single(root.Children);
        Assert.Equal(("AlarmRules", "Configured"), (root.BrowseName, configured.BrowseName));
        // Children are listed by category name. Index 2 below is therefore Di.
        Assert.Equal(["Ai", "Axis", "Di", "Variable"], configured.Children.Select(c => c.BrowseName));
        var di = configured.Children[2];
        Assert.Equal(["DoorGuard", "EStopButton"], di.Children.Select(c => c.BrowseName));
        Assert.Equal("急停按钮被按下", di.Children[1].Variables.Single(v => v.Name == "Message").Description);

        var changed = host.Get<Prism.Events.IEventAggregator>().GetEvent<PubSubEvent<ConditionGroupsChangedEvent>>();
        changed.Publish(new ConditionGroupsChangedEvent());
        provider.UnsubscribeResourcesChanged(handler);
        // This publish comes after the unsubscribe and must not reach the handler.
        changed.Publish(new ConditionGroupsChangedEvent());

        Assert.Equal(1, notified);
    }
}
