/*
 * Runs the alarm service's raise, clear, clear-all and acknowledge paths through a test host whose
 * recorders capture change events and executor calls. Raising fills an alarm from the dictionary,
 * writes history and audit rows and passes the action decision to the executor. A repeat raise of
 * an active alarm either refreshes it quietly or escalates it, depending on its level. The clear
 * debounce window, the window in which a raise after a clear is dropped as a duplicate, and the
 * level filtering of the active queries are each checked with supplied timestamps.
 */
using Plugin.Platform.Alarm.Stores;
using SDM.Core.Enums;
using SDM.Core.Events;
using SDM.Core.Models;

namespace Plugin.Platform.Alarm.Tests;

using Alarm = SDM.Core.Models.Alarm;

public sealed class AlarmServiceTests
{
    [Fact]
    public void Raise_EnrichesFromDictionary_RecordsHistoryAndAudit_AndHandsTheDecisionToTheExecutor()
    {
        using var host = new AlarmTestHost();

        // The request says Info, but the VAC_LOW dictionary entry supplies level Error, category
        // Vacuum, the message text and the payload fields asserted below.
        Alarm alarm = host.Raise("VAC_LOW", AlarmLevel.Info);

        Assert.Equal((AlarmLevel.Error, "Vacuum", "吸嘴真空压力过低", AlarmState.Active),
            (alarm.Level, alarm.Category, alarm.MessageInfo!.DefaultText, alarm.State));
        Assert.Equal("检查真空泵与吸嘴是否堵塞", alarm.Payload!["RecoverySuggestion"]);
        Assert.Equal("Pause", alarm.Payload["RecommendedAction"]);
        var change = Assert.Single(host.Changes);
        Assert.Equal((AlarmChangeKind.Raised, (Alarm?)null), (change.Kind, change.Before));
        var (_, decision) = Assert.Single(host.Actions);
        Assert.Equal((AlarmAction.Pause, "真空恢复"), (decision!.Action, decision.Handling!.Name));
        Assert.Single(host.Alarms.GetHistory(DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1)));
        var audit = Assert.Single(host.Get<SqliteAlarmAuditStore>().Query(DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1)));
        Assert.Equal(Models.AlarmAuditOperation.Raise, audit.Operation);
    }

    [Fact]
    public void Raise_WithoutIdOrSource_IsRejected()
    {
        using var host = new AlarmTestHost();

        // An id of only whitespace is refused.
        Assert.Throws<ArgumentException>(() => host.Raise(" ", AlarmLevel.Warning));
        // A request with no Source is refused too, and neither refused raise leaves an active
        // alarm behind.
        Assert.Throws<ArgumentException>(() => host.Alarms.Raise(new AlarmRaiseRequest { AlarmId = "A1", Level = AlarmLevel.Warning }));
        Assert.Empty(host.Alarms.GetActiveAlarms());
    }

    [Fact]
    public void Raise_WhileActive_RefreshesAtSameOrLowerLevel_AndEscalatesAtHigherLevel()
    {
        using var host = new AlarmTestHost();
        Alarm first = host.Raise("A1", AlarmLevel.Warning, "first");

        // A raise at the same or a lower level keeps the first level and text. It only moves
        // UpdatedTime forward, and it publishes no change and makes no executor call.
        host.Raise("A1", AlarmLevel.Warning, "same");
        Alarm refreshed = host.Raise("A1", AlarmLevel.Info, "lower");
        Assert.Equal((first.Id, AlarmLevel.Warning, "first"), (refreshed.Id, refreshed.Level, refreshed.MessageInfo!.DefaultText));
        Assert.True(refreshed.UpdatedTime > first.UpdatedTime);
        Assert.Single(host.Changes);
        Assert.Single(host.Actions);

        host.Alarms.Acknowledge("A1");
        // Going from Warning to Error escalates the alarm in place. It keeps the same Id,
        // OccurredTime and Acknowledged flag, and publishes a new Raised change whose Before holds
        // the Warning snapshot.
        Alarm escalated = host.Raise("A1", AlarmLevel.Error, "higher");

        Assert.Equal((first.Id, first.OccurredTime, AlarmState.Active | AlarmState.Acknowledged),
            (escalated.Id, escalated.OccurredTime, escalated.State));
        Assert.Equal(AlarmChangeKind.Raised, host.Changes[^1].Kind);
        Assert.Equal(AlarmLevel.Warning, host.Changes[^1].Before!.Level);
        Assert.Equal(2, host.Actions.Count);
        Assert.Equal(AlarmAction.Pause, host.Actions[^1].Decision!.Action);
    }

    [Fact]
    public void Raise_AfterClear_ReturnsTheClearedSnapshotInsideTheDedupWindow_AndOpensANewCycleOutsideIt()
    {
        // A debounce of 0 lets Clear succeed right after the raise.
        using var host = new AlarmTestHost(m => m["AlarmSettings"]!["ClearDebounceMs"] = 0);
        Alarm first = host.Raise("A1", AlarmLevel.Warning);
        host.Alarms.Clear("A1");

        // This raise comes within the deduplication window after the clear, so it returns the
        // cleared snapshot with no new event or action.
        Alarm bounced = host.Raise("A1", AlarmLevel.Warning);

        Assert.Equal((first.Id, true), (bounced.Id, bounced.IsCleared));
        Assert.Equal(2, host.Changes.Count);
        Assert.Single(host.Actions);

        Alarm earlier = host.Raise("B1", AlarmLevel.Warning);
        host.Alarms.Acknowledge("B1");
        // The clear is backdated 5 seconds, which is past the sample's 1000 ms deduplication
        // window, so the next raise starts a new cycle with a new Id and runs the executor again.
        host.Alarms.Clear("B1", new AlarmOperationContext { Time = DateTime.Now.AddSeconds(-5) });

        Alarm again = host.Raise("B1", AlarmLevel.Warning);

        Assert.NotEqual(earlier.Id, again.Id);
        Assert.Equal((AlarmState.Active, again.UpdatedTime), (again.State, again.OccurredTime));
        Assert.True(host.Changes[^1].Before!.IsCleared);
        Assert.Equal(3, host.Actions.Count);
    }

    [Fact]
    public void Clear_IsIgnoredInsideTheDebounceWindow_ClearsAfterIt_AndIsIdempotent()
    {
        using var host = new AlarmTestHost();
        host.Raise("A1", AlarmLevel.Warning);

        // With the sample's 2000 ms clear debounce, a clear stamped at the raise moment is ignored
        // and the alarm stays active.
        Assert.False(host.Alarms.Clear("A1", new AlarmOperationContext { Time = DateTime.Now }));
        Assert.True(host.Alarms.HasAlarm());

        // Three seconds later is past the 2000 ms debounce. The second Clear still returns true
        // but publishes nothing, as the two-change list below shows.
        var later = new AlarmOperationContext { Time = DateTime.Now.AddSeconds(3), OperatorId = "bob", Reason = "fixed" };
        Assert.True(host.Alarms.Clear("A1", later));
        Assert.True(host.Alarms.Clear("A1", later));

        Assert.Equal([AlarmChangeKind.Raised, AlarmChangeKind.Cleared], host.Changes.Select(c => c.Kind));
        Assert.Empty(host.Alarms.GetActiveAlarms());
        var audit = host.Get<SqliteAlarmAuditStore>().Query(DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        Assert.Equal(("bob", "fixed"), audit.Where(r => r.Operation == Models.AlarmAuditOperation.Clear).Select(r => (r.OperatorId, r.Comment)).Single());
    }

    [Fact]
    public void ClearAll_ClearsOnlyTheActiveAlarms()
    {
        using var host = new AlarmTestHost(m => m["AlarmSettings"]!["ClearDebounceMs"] = 0);
        host.Raise("A1", AlarmLevel.Warning);
        host.Raise("B1", AlarmLevel.Error);
        host.Alarms.Clear("A1");
        // The changes from setup are discarded, so only what ClearAll publishes is left to count.
        host.Changes.Clear();

        host.Alarms.ClearAll();

        var change = Assert.Single(host.Changes);
        // A1 was already cleared, so ClearAll publishes a change only for B1.
        Assert.Equal(("B1", AlarmChangeKind.Cleared), (change.After.AlarmId, change.Kind));
        Assert.Empty(host.Alarms.GetActiveAlarms());
    }

    [Fact]
    public void Acknowledge_MarksTheAlarm_AndAnUnknownAlarmIsRefused()
    {
        using var host = new AlarmTestHost();
        host.Raise("A1", AlarmLevel.Warning);

        Assert.True(host.Alarms.Acknowledge("A1", new AlarmOperationContext { OperatorId = "bob" }));
        // An id that was never raised gives false rather than an exception.
        Assert.False(host.Alarms.Acknowledge("Nope"));

        Assert.Equal(AlarmState.Active | AlarmState.Acknowledged, Assert.Single(host.Alarms.GetActiveAlarms()).State);
        Assert.Equal(AlarmChangeKind.Acknowledged, host.Changes[^1].Kind);
        Assert.Contains(host.Get<SqliteAlarmAuditStore>().Query(DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1)),
            r => r.Operation == Models.AlarmAuditOperation.Acknowledge && r.OperatorId == "bob");
    }

    [Fact]
    public void ActiveAlarms_AndHasAlarm_FollowTheLevel()
    {
        using var host = new AlarmTestHost();
        host.Raise("I1", AlarmLevel.Info);

        // With no argument, HasAlarm ignores an Info alarm. Passing Info as the threshold counts
        // it.
        Assert.False(host.Alarms.HasAlarm());
        Assert.True(host.Alarms.HasAlarm(AlarmLevel.Info));

        host.Raise("W1", AlarmLevel.Warning);
        Assert.True(host.Alarms.HasAlarm());
        Assert.False(host.Alarms.HasAlarm(AlarmLevel.Error));
        // W1 is listed before I1. It was raised later and has the higher level.
        Assert.Equal(["W1", "I1"], host.Alarms.GetActiveAlarms().Select(a => a.AlarmId));
    }
}
