/*
 * Checks the alarm settings view model: saving, resetting and clearing all active alarms. Save
 * validates the draft and writes machine.json. It then sends each changed parameter to the uplink
 * and leaves the running settings alone until a restart. Each command is checked against
 * permissions and sends an audit entry to any audit service registered. Settings validation at
 * start is driven by corrupting one field of the sample file per case.
 */
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Plugin.Platform.Alarm.Services;
using Plugin.Platform.Alarm.Wpf.ViewModels;
using Prism.Dialogs;
using Prism.Events;
using SDM.Core.Abstractions;
using SDM.Core.Enums;
using SDM.Core.Events;
using SDM.Host;

namespace Plugin.Platform.Alarm.Tests;

public sealed class SettingsTests
{
    [Fact]
    public void Save_WritesMachineJson_UploadsTheChangedParameters_AndShowsAfterARestart()
    {
        using var first = new AlarmTestHost();
        var settings = first.Get<AlarmSettingsViewModel>();
        (settings.MaxHistoryCount, settings.BuzzerEnabled, settings.AutoAcknowledgeDelaySec) = (1000, false, 5);
        (settings.ActiveRaiseDedupWindowMs, settings.ClearDebounceMs) = (800, 300);

        // The five edited fields differ from the sample, so five parameter changes are expected.
        settings.SaveCommand.Execute(null);

        Assert.Equal("报警设置已保存，重启后生效。", settings.StatusText);
        // Uploads arrive asynchronously. The wait polls under the list's lock for up to 5 seconds.
        SpinWait.SpinUntil(() => { lock (first.Uploads) return first.Uploads.Count >= 5; }, 5000);
        // Each upload carries the parameter path with its old and new values. The list is sorted
        // because arrival order is not fixed.
        Assert.Equal(
            ["settings/Alarm/ActiveRaiseDedupWindowMs: 1000 -> 800", "settings/Alarm/AutoAcknowledgeDelaySec: 0 -> 5",
             "settings/Alarm/BuzzerEnabled: true -> false", "settings/Alarm/ClearDebounceMs: 2000 -> 300",
             "settings/Alarm/MaxHistoryCount: 50000 -> 1000"],
            first.Uploads.Select(u => $"{u.ParameterPath}: {u.OldValue} -> {u.NewValue}").Order());
        Assert.All(first.Uploads, u => Assert.Equal("operator", u.OperatorName));
        // The running service still holds 50000 after the save, and only the restarted host reads
        // the saved 1000.
        Assert.Equal(50000, first.Get<DefaultAlarmSettingsService>().Settings.MaxHistoryCount);

        using var host = first.Restart();
        Assert.Equal(1000, host.Get<DefaultAlarmSettingsService>().Settings.MaxHistoryCount);
    }

    [Fact]
    public void Save_OfAnInvalidDraft_ShowsTheValidationError_WritesNothing_AndIsAuditedAsFailed()
    {
        var audit = new List<SecurityAuditEntry>();
        using var host = new AlarmTestHost(configure: s => s.AddSingleton<ISecurityAuditService>(new AuditRecorder(audit)));
        string before = File.ReadAllText(Path.Combine(host.Folder, "machine.json"));
        var settings = host.Get<AlarmSettingsViewModel>();
        // A retention count of 0 makes the draft invalid.
        settings.MaxHistoryCount = 0;

        settings.SaveCommand.Execute(null);

        Assert.Equal("保存失败: 报警保留条数和延时配置无效。", settings.StatusText);
        // After the failed save the file is byte-for-byte unchanged and nothing is uploaded.
        Assert.Equal(before, File.ReadAllText(Path.Combine(host.Folder, "machine.json")));
        Assert.Empty(host.Uploads);
        Assert.Equal(AuditResult.Failed, Assert.Single(audit).Result);
    }

    [Theory]
    [InlineData("MaxHistoryCount", "0")]
    [InlineData("AutoAcknowledgeDelaySec", "-1")]
    [InlineData("ActiveRaiseDedupWindowMs", "-1")]
    [InlineData("ClearDebounceMs", "-1")]
    [InlineData("DefaultActionMappings", "null")]
    [InlineData("ActionRules", "null")]
    [InlineData("DefaultActionMappings", "[]")]
    [InlineData("DefaultActionMappings", "[{Level:'Info'},{Level:'Info'},{Level:'Transition'},{Level:'Warning'},{Level:'Exception'},{Level:'Error'},{Level:'Critical'},{Level:'Fatal'}]")]
    [InlineData("DefaultActionMappings", "[{Level:'Info',Action:9},{Level:'Transition'},{Level:'Warning'},{Level:'Exception'},{Level:'Error'},{Level:'Critical'},{Level:'Fatal'}]")]
    [InlineData("ActionRules", "[{Name:'r',Action:9}]")]
    [InlineData("ActionRules", "[{Name:'r',Level:9}]")]
    [InlineData("ActionRules", "[{Name:'r',Handling:{TimeoutSeconds:0}}]")]
    [InlineData("ActionRules", "[{Name:'r',Handling:{TimeoutSeconds:86401}}]")]
    [InlineData("ActionRules", "[{Name:'r',Handling:{TimeoutSeconds:10,Inputs:null}}]")]
    public void Settings_AreValidatedAtStart(string field, string json)
    {
        // Each case breaks one AlarmSettings field: negative windows, null or empty lists, a
        // duplicated level mapping, action or level value 9, a handling timeout of 0 or 86401, or
        // null Inputs. Each one makes the settings service throw when resolved.
        using var host = new AlarmTestHost(m => m["AlarmSettings"]![field] = JToken.Parse(json));

        Assert.Throws<InvalidDataException>(() => host.Get<DefaultAlarmSettingsService>());
    }

    [Fact]
    public void Reset_NeedsAJustification()
    {
        // The first answer is only whitespace and is refused as a justification. The second is
        // accepted.
        var dialog = new AlarmTestHost.QueuedDialog("  ", "产线换型");
        var audit = new List<SecurityAuditEntry>();
        using var host = new AlarmTestHost(configure: s => s
            .AddSingleton<IDialogService>(dialog)
            .AddSingleton<ISecurityAuditService>(new AuditRecorder(audit)));
        var settings = host.Get<AlarmSettingsViewModel>();
        settings.ClearDebounceMs = 123;

        settings.ResetCommand.Execute(null);
        // The refused reset leaves the draft as it was and is audited as Rejected.
        Assert.Equal(123, settings.ClearDebounceMs);
        settings.ResetCommand.Execute(null);

        // The accepted reset puts back 500, which differs from the sample's 2000, and records the
        // justification on its Success entry.
        Assert.Equal(500, settings.ClearDebounceMs);
        Assert.Equal([AuditResult.Rejected, AuditResult.Success], audit.Select(a => a.Result));
        Assert.Equal("产线换型", audit[^1].Justification);
    }

    [Fact]
    public void Commands_AreRefusedWithoutTheirPermission()
    {
        // The security service registered here allows Save but not clear-all.
        using var host = new AlarmTestHost(configure: s => s.AddSingleton<ISecurityService>(new SignedInUser("viewer", "Alarm.Config")));
        host.Raise("A1", AlarmLevel.Warning);
        var settings = host.Get<AlarmSettingsViewModel>();

        Assert.True(settings.SaveCommand.CanExecute(null));
        Assert.False(settings.ClearAllActiveCommand.CanExecute(null));
        // Running a refused command anyway does nothing and leaves the status text empty.
        settings.ClearAllActiveCommand.Execute(null);

        Assert.Single(host.Alarms.GetActiveAlarms());
        Assert.Equal(string.Empty, settings.StatusText);
    }

    [Fact]
    public void ClearAllActive_ClearsTheActiveAlarms()
    {
        // A debounce of 0 lets the clear take effect immediately.
        using var host = new AlarmTestHost(m => m["AlarmSettings"]!["ClearDebounceMs"] = 0);
        host.Raise("A1", AlarmLevel.Warning);
        var settings = host.Get<AlarmSettingsViewModel>();

        settings.ClearAllActiveCommand.Execute(null);

        Assert.Empty(host.Alarms.GetActiveAlarms());
        Assert.Equal("已清除所有活动报警", settings.StatusText);
    }

    [Fact]
    public void ClearAllActive_ThatFails_ShowsTheError_AndIsAuditedAsFailed()
    {
        var audit = new List<SecurityAuditEntry>();
        using var host = new AlarmTestHost(m => m["AlarmSettings"]!["ClearDebounceMs"] = 0, s => s.AddSingleton<ISecurityAuditService>(new AuditRecorder(audit)));
        host.Raise("A1", AlarmLevel.Warning);
        // A subscriber that throws makes the clear fail partway through.
        host.Get<IEventAggregator>().GetEvent<PubSubEvent<AlarmChangedEvent>>().Subscribe(_ => throw new IOException("看板离线"));
        var settings = host.Get<AlarmSettingsViewModel>();

        // The exception still escapes the command, but only after the status text and a Failed
        // audit entry with the message are written.
        Assert.Throws<IOException>(() => settings.ClearAllActiveCommand.Execute(null));

        Assert.Equal("清除失败: 看板离线", settings.StatusText);
        Assert.Equal((AuditResult.Failed, "看板离线"), (Assert.Single(audit).Result, audit[0].Detail));
    }

    private sealed class AuditRecorder(List<SecurityAuditEntry> entries) : ISecurityAuditService
    {
        public void Log(SecurityAuditEntry entry) => entries.Add(entry);
    }
}
