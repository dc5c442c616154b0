/*
 * Tracks the current alarms in memory and moves each one through raise, acknowledge and clear. The
 * table is keyed by alarm code and guarded by a reader-writer lock. Raise first fills the request
 * from the alarm dictionary, then does one of three things: it merges into an active cycle, it
 * ignores a re-raise that arrives soon after a clear, or it stores a new alarm object. Each stored
 * state change writes a cloned snapshot to the history store and an audit record while the write
 * lock is held. Change events and device actions are issued only after the lock is released.
 */
using System.Threading;
using Plugin.Platform.Alarm.Rules;
using Plugin.Platform.Alarm.Stores;
using Prism.Events;
using SDM.Core.Abstractions;
using SDM.Core.Models;
using SDM.Plugin.SDK.Registration;

namespace Plugin.Platform.Alarm.Services;

/// <summary>
/// 默认报警服务实现。
/// </summary>
[Singleton]
internal sealed class DefaultAlarmService
{
    private readonly ILogService _logger;
    private readonly DefaultAlarmSettingsService _settingsService;
    private readonly SqliteAlarmHistoryStore _historyStore;
    private readonly DefaultAlarmDictionaryService _dictionaryService;
    private readonly SqliteAlarmAuditStore _auditStore;
    private readonly DefaultAlarmActionPolicy _actionPolicy;
    /// <summary>
    /// Null when no executor was registered, which SubmitAlarmAction checks; otherwise the executor
    /// is created on the first submitted action, not at construction.
    /// </summary>
    private readonly Lazy<IAlarmActionExecutor> _actionExecutor;
    private readonly IEventAggregator _eventBus;
    /// <summary>
    /// Guards _alarmStore and the objects in it. With NoRecursion, a thread that holds this lock
    /// cannot take it again, so no locking method here may call another while holding it.
    /// </summary>
    private readonly ReaderWriterLockSlim _rwLock = new(LockRecursionPolicy.NoRecursion);
    /// <summary>
    /// Keeps one entry per alarm code, ignoring case, so "A1" and "a1" share an entry. Cleared
    /// alarms stay in the table, which lets Raise compare a re-raise against the last cycle.
    /// </summary>
    private readonly Dictionary<string, SDM.Core.Models.Alarm> _alarmStore = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Stays 0 until the missing-executor error is logged, then becomes 1 atomically, so that error
    /// is logged at most once per service instance.
    /// </summary>
    private int _missingExecutorLogged;

    /// <summary>
    /// 构造报警服务。
    /// </summary>
    public DefaultAlarmService(
        ILogService logger,
        DefaultAlarmSettingsService settingsService,
        SqliteAlarmHistoryStore historyStore,
        SqliteAlarmAuditStore auditStore,
        Lazy<IAlarmActionExecutor>? actionExecutor = null,
        DefaultAlarmDictionaryService? dictionaryService = null,
        DefaultAlarmActionPolicy? actionPolicy = null,
        IEventAggregator? eventBus = null)
    {
        _logger = logger;
        _settingsService = settingsService;
        _historyStore = historyStore;
        _auditStore = auditStore;
        // The optional dependencies may be null despite the null-forgiving operator; every later
        // use guards them with a null test or a null-conditional call.
        _actionExecutor = actionExecutor!;
        _dictionaryService = dictionaryService!;
        _actionPolicy = actionPolicy!;
        _eventBus = eventBus!;
    }

    /// <summary>
    /// 触发报警。
    /// </summary>
    public SDM.Core.Models.Alarm Raise(SDM.Core.Models.AlarmRaiseRequest request)
    {
        if (request == null)
        {
            throw new ArgumentNullException(nameof(request));
        }

        if (string.IsNullOrWhiteSpace(request.AlarmId))
        {
            throw new ArgumentException("AlarmId is required.", nameof(request));
        }

        if (request.Source == null)
        {
            throw new ArgumentException("Source is required.", nameof(request));
        }

        // The dictionary lookup and normalisation run before the lock is taken. After
        // normalisation, a dictionary entry's level replaces the caller's level.
        Models.AlarmDictionaryEntry? dictionaryEntry = ResolveDictionaryEntry(request.AlarmId);
        SDM.Core.Models.AlarmRaiseRequest normalizedRequest = NormalizeRequest(request, dictionaryEntry);

        // now stamps UpdatedTime in every branch; occurredTime is used only when a new cycle
        // starts.
        DateTime now = DateTime.Now;
        DateTime occurredTime = normalizedRequest.OccurredTime ?? now;
        // A negative setting is clamped to 0, which turns the post-clear window off.
        int dedupWindowMs = Math.Max(0, _settingsService.Settings.ActiveRaiseDedupWindowMs);

        SDM.Core.Models.Alarm? resultSnapshot = null;
        SDM.Core.Models.Alarm? raisedSnapshot = null;
        SDM.Core.Events.AlarmChangedEvent? changedEvent = null;

        _rwLock.EnterWriteLock();
        try
        {
            // existing may be an active alarm, a cleared alarm or null.
            _alarmStore.TryGetValue(normalizedRequest.AlarmId, out SDM.Core.Models.Alarm? existing);

            // 只合并仍在激活状态的重复报警；已清除报警重新置位必须形成新的历史周期。
            if (existing != null && IsActive(existing) && normalizedRequest.Level <= existing.Level)
            {
                // Re-raising an active alarm at the same or a lower level only refreshes
                // UpdatedTime: it writes no history or audit and fires no event or action. The
                // refresh also moves the Clear debounce window forward.
                existing.UpdatedTime = now;
                resultSnapshot = AlarmSnapshotCloner.Clone(existing);
            }
            else if (existing != null && !IsActive(existing) && dedupWindowMs > 0
                && (now - existing.UpdatedTime).TotalMilliseconds < dedupWindowMs)
            {
                // 刚清除后又抖动时返回最近清除快照，避免下层重复尝试复位联锁。
                resultSnapshot = AlarmSnapshotCloner.Clone(existing);
            }
            else
            {
                // 升级沿用当前周期的标识、发生时间与确认状态；已清除报警重新置位开启新周期。
                var cycle = existing != null && IsActive(existing) ? existing : null;
                // Escalation keeps only the Acknowledged bit of the current cycle, along with its
                // Id and OccurredTime. Example: an acknowledged active Warning raised at a higher
                // level becomes Active|Acknowledged with the same Id. A cleared alarm re-raised
                // after a 500 ms window gets a new Guid and state Active only.
                var state = cycle == null ? AlarmState.Active : (cycle.State & AlarmState.Acknowledged);
                // In the escalation case the mask above kept only Acknowledged, so Active has to
                // be set again here.
                state |= AlarmState.Active;

                // The payload is copied into a new dictionary, so later changes to the request's
                // dictionary do not reach the stored alarm.
                var newAlarm = new SDM.Core.Models.Alarm
                {
                    Id = cycle?.Id ?? Guid.NewGuid(),
                    AlarmId = normalizedRequest.AlarmId,
                    Category = normalizedRequest.Category ?? string.Empty,
                    Level = normalizedRequest.Level,
                    State = state,
                    SourceInfo = new AlarmSource(normalizedRequest.Source.PluginId, normalizedRequest.Source.SourceType, normalizedRequest.Source.SourceKey),
                    MessageInfo = normalizedRequest.Message ?? new AlarmMessage(string.Empty, string.Empty),
                    OccurredTime = cycle?.OccurredTime ?? occurredTime,
                    UpdatedTime = now,
                    ClearedTime = null,
                    Payload = normalizedRequest.Payload?.ToDictionary(k => k.Key, v => v.Value) ?? new Dictionary<string, object>(),
                };

                _alarmStore[newAlarm.AlarmId] = newAlarm;
                // History and audit are written under the write lock, so their order matches the
                // order of changes to the table. If either throws, the finally block still
                // releases the lock and no event is published.
                AddHistory(newAlarm);
                AddAudit(newAlarm, Models.AlarmAuditOperation.Raise, string.Empty, string.Empty, now);

                // existing is passed as the "before" state even when it is a cleared earlier
                // cycle, and it is null on a first raise.
                changedEvent = CreateChangedEvent(SDM.Core.Events.AlarmChangeKind.Raised, existing, newAlarm);
                _logger.Warn($"[报警] {newAlarm.Level}: {newAlarm.AlarmId} State={newAlarm.State} StoreSize={_alarmStore.Count} - {newAlarm.MessageInfo?.DefaultText ?? string.Empty}");
                raisedSnapshot = AlarmSnapshotCloner.Clone(newAlarm);
                resultSnapshot = raisedSnapshot;
            }
        }
        finally
        {
            // The event is published after the lock is released. A subscriber that calls back into
            // this service on the same thread would otherwise hit the NoRecursion lock.
            _rwLock.ExitWriteLock();
        }

        if (changedEvent != null)
        {
            _eventBus?.GetEvent<PubSubEvent<SDM.Core.Events.AlarmChangedEvent>>().Publish(changedEvent);
        }

        // 只有新增或严重级别提升的报警才提交联动动作；避免周期扫描把同一条报警反复写入 PLC。
        if (raisedSnapshot != null)
        {
            // Only a new cycle or an escalation reaches here; refreshes and re-raises inside the
            // window do not.
            SubmitAlarmAction(raisedSnapshot);
        }

        // Each of the three branches assigns resultSnapshot, so it is non-null whenever no
        // exception was thrown.
        return resultSnapshot!;
    }

    /// <summary>
    /// Runs outside the lock. Interlocked.Exchange returns the previous value, so only the first
    /// call that finds no executor logs the error.
    /// </summary>
    private void SubmitAlarmAction(SDM.Core.Models.Alarm alarm)
    {
        if (_actionExecutor == null)
        {
            // 单业务主框架必须注册联锁/动作执行器；缺失时该报警无硬件联动，
            // 首条警告留痕，避免静默无人知晓。
            if (Interlocked.Exchange(ref _missingExecutorLogged, 1) == 0)
            {
                _logger.Error("[报警动作] 未注册 IAlarmActionExecutor，报警联动设备动作全部不生效（首条: " + alarm.AlarmId + "）。", null);
            }
            return;
        }

        try
        {
            // Reading Value creates the executor if needed. The policy result is null when no
            // policy was injected. Exceptions from creation or Execute are logged rather than
            // rethrown, so Raise still returns its snapshot.
            _actionExecutor.Value?.Execute(alarm, _actionPolicy?.Resolve(alarm));
        }
        catch (Exception ex)
        {
            _logger.Error($"[报警动作] {alarm.AlarmId} 提交联动动作失败: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// 清除指定报警。
    /// </summary>
    public bool Clear(string alarmCode, SDM.Core.Models.AlarmOperationContext? context = null)
    {
        // A blank code returns false without taking the lock; an unknown code also returns false.
        if (string.IsNullOrWhiteSpace(alarmCode))
        {
            return false;
        }

        // The context time, when given, is used both for the debounce comparison and as
        // ClearedTime.
        DateTime now = context?.Time ?? DateTime.Now;
        int debounceMs = Math.Max(0, _settingsService.Settings.ClearDebounceMs);
        bool cleared = false;
        SDM.Core.Events.AlarmChangedEvent? changedEvent = null;

        _rwLock.EnterWriteLock();
        try
        {
            if (_alarmStore.TryGetValue(alarmCode, out SDM.Core.Models.Alarm? alarm))
            {
                // An alarm that is already cleared reports success without writing history or
                // audit and without an event.
                if ((alarm.State & AlarmState.Cleared) == AlarmState.Cleared)
                {
                    cleared = true; // 幂等：已清除
                }
                else if (debounceMs > 0 && (now - alarm.UpdatedTime).TotalMilliseconds < debounceMs)
                {
                    // Example: with ClearDebounceMs 200 and the alarm last updated 50 ms ago, the
                    // clear is ignored and false is returned, so the caller must retry later.
                    _logger.Debug($"[报警去抖] 忽略快速清除: {alarmCode}");
                }
                else
                {
                    // The snapshot is taken before the in-place mutation so the event carries the
                    // true "before" state.
                    SDM.Core.Models.Alarm beforeSnapshot = AlarmSnapshotCloner.Clone(alarm);
                    // Removes Active and adds Cleared; the Acknowledged bit is kept.
                    alarm.State = (alarm.State & ~AlarmState.Active) | AlarmState.Cleared;
                    alarm.ClearedTime = now;
                    alarm.UpdatedTime = now;
                    // The entry is changed in place; this assignment stores the same reference
                    // again.
                    _alarmStore[alarmCode] = alarm;

                    AddHistory(alarm);
                    AddAudit(alarm, Models.AlarmAuditOperation.Clear, context?.OperatorId ?? string.Empty, context?.Reason ?? string.Empty, now);

                    changedEvent = CreateChangedEvent(SDM.Core.Events.AlarmChangeKind.Cleared, beforeSnapshot, alarm);
                    _logger.Info($"[报警清除] {alarmCode} Reason={context?.Reason ?? "-"} State={alarm.State} StoreSize={_alarmStore.Count}");
                    cleared = true;
                }
            }
        }
        finally
        {
            _rwLock.ExitWriteLock();
        }

        if (changedEvent != null)
        {
            _eventBus?.GetEvent<PubSubEvent<SDM.Core.Events.AlarmChangedEvent>>().Publish(changedEvent);
        }

        return cleared;
    }

    /// <summary>
    /// 确认指定报警。
    /// </summary>
    public bool Acknowledge(string alarmCode, SDM.Core.Models.AlarmOperationContext? context = null)
    {
        if (string.IsNullOrWhiteSpace(alarmCode))
        {
            return false;
        }

        DateTime now = context?.Time ?? DateTime.Now;
        bool acknowledged = false;
        SDM.Core.Events.AlarmChangedEvent? changedEvent = null;

        _rwLock.EnterWriteLock();
        try
        {
            // There is no check on the current state: every call on an existing code, active or
            // cleared, sets the bit, writes history and audit, and publishes an event.
            if (_alarmStore.TryGetValue(alarmCode, out SDM.Core.Models.Alarm? alarm))
            {
                SDM.Core.Models.Alarm beforeSnapshot = AlarmSnapshotCloner.Clone(alarm);
                alarm.State |= AlarmState.Acknowledged;
                alarm.UpdatedTime = now;
                _alarmStore[alarmCode] = alarm;

                AddHistory(alarm);
                AddAudit(alarm, Models.AlarmAuditOperation.Acknowledge, context?.OperatorId ?? string.Empty, context?.Reason ?? string.Empty, now);

                changedEvent = CreateChangedEvent(SDM.Core.Events.AlarmChangeKind.Acknowledged, beforeSnapshot, alarm);
                acknowledged = true;
            }
        }
        finally
        {
            _rwLock.ExitWriteLock();
        }

        if (changedEvent != null)
        {
            _eventBus?.GetEvent<PubSubEvent<SDM.Core.Events.AlarmChangedEvent>>().Publish(changedEvent);
        }

        return acknowledged;
    }

    /// <summary>
    /// 清除全部报警。
    /// </summary>
    public void ClearAll()
    {
        // Codes are collected under the read lock, and that lock is released before Clear is
        // called. Clear takes the write lock, which NoRecursion would refuse to a thread already
        // holding the read lock.
        _rwLock.EnterReadLock();
        List<string> codes;
        try
        {
            // This filter matches IsActive.
            codes = _alarmStore.Values
                .Where(a => (a.State & AlarmState.Active) == AlarmState.Active && (a.State & AlarmState.Cleared) != AlarmState.Cleared)
                .Select(a => a.AlarmId)
                .ToList();
        }
        finally
        {
            _rwLock.ExitReadLock();
        }

        foreach (string code in codes)
        {
            // Each call goes through Clear's debounce check, so an alarm updated within
            // ClearDebounceMs of this time stays active.
            Clear(code, new SDM.Core.Models.AlarmOperationContext { Reason = "ClearAll", Time = DateTime.Now });
        }
    }

    /// <summary>
    /// 获取当前活动报警列表。
    /// </summary>
    public IReadOnlyList<SDM.Core.Models.Alarm> GetActiveAlarms()
    {
        _rwLock.EnterReadLock();
        try
        {
            // Returns clones of at most 500 active alarms, newest UpdatedTime first.
            List<SDM.Core.Models.Alarm> result = _alarmStore.Values
                .Where(IsActive)
                .OrderByDescending(a => a.UpdatedTime)
                .Take(500)
                .Select(AlarmSnapshotCloner.Clone)
                .ToList();

            // 诊断：当 store 非空却返回空时，记Debug帮助定位过滤条件问题
            if (result.Count == 0 && _alarmStore.Count > 0)
            {
                // Lists every entry with its state to explain why none passed the IsActive filter.
                string diag = string.Join(", ", _alarmStore.Values.Select(a => $"{a.AlarmId}[State={a.State}]"));
                _logger.Debug($"[AlarmSvc] GetActiveAlarms returned 0 but store has {_alarmStore.Count} entries: {diag}");
            }

            return result;
        }
        finally
        {
            _rwLock.ExitReadLock();
        }
    }

    /// <summary>
    /// 获取报警历史。
    /// </summary>
    public IReadOnlyList<SDM.Core.Models.Alarm> GetHistory(DateTime from, DateTime to, int maxCount = 1000)
    {
        // Reads the history store directly without this service's lock. Each raise, acknowledge
        // and clear wrote its own snapshot, so one alarm can appear several times.
        return _historyStore.Query(from, to, maxCount);
    }

    /// <summary>
    /// 是否存在指定级别及以上的活动报警。
    /// </summary>
    public bool HasAlarm(SDM.Core.Enums.AlarmLevel minLevel = SDM.Core.Enums.AlarmLevel.Exception)
    {
        _rwLock.EnterReadLock();
        try
        {
            // The comparison uses the numeric order of AlarmLevel. The default threshold is
            // Exception.
            return _alarmStore.Values.Any(a => IsActive(a) && a.Level >= minLevel);
        }
        finally
        {
            _rwLock.ExitReadLock();
        }
    }

    /// <summary>
    /// Both states are cloned so subscribers never hold the stored objects; Clear and Acknowledge
    /// pass a "before" that is already a clone, and it is cloned again.
    /// </summary>
    private static SDM.Core.Events.AlarmChangedEvent CreateChangedEvent(SDM.Core.Events.AlarmChangeKind kind, SDM.Core.Models.Alarm? before, SDM.Core.Models.Alarm after)
        => new(kind, before == null ? null : AlarmSnapshotCloner.Clone(before), AlarmSnapshotCloner.Clone(after));

    private void AddHistory(SDM.Core.Models.Alarm alarm)
    {
        // MaxHistoryCount comes from Settings, which is read once when the settings service is
        // built.
        _historyStore.Append(AlarmSnapshotCloner.Clone(alarm), _settingsService.Settings.MaxHistoryCount);
    }

    /// <summary>
    /// Active must be set and Cleared must be unset; Acknowledged does not affect the result.
    /// </summary>
    private static bool IsActive(SDM.Core.Models.Alarm alarm)
        => (alarm.State & AlarmState.Active) != 0 && (alarm.State & AlarmState.Cleared) != AlarmState.Cleared;

    private Models.AlarmDictionaryEntry? ResolveDictionaryEntry(string alarmId)
    {
        // Without a dictionary service, or for a blank code, requests pass through without
        // dictionary data.
        if (_dictionaryService == null || string.IsNullOrWhiteSpace(alarmId))
        {
            return null;
        }
        return _dictionaryService.TryResolve(alarmId, out Models.AlarmDictionaryEntry entry) ? entry : null;
    }

    /// <summary>
    /// Example: a request with message key "K" and blank text, plus a dictionary entry, yields key
    /// "K", the entry's default text, and the original Args. If there is no entry and no message,
    /// the result is an empty message. Category is taken from the entry only when the request's
    /// category is blank.
    /// </summary>
    private static SDM.Core.Models.AlarmRaiseRequest NormalizeRequest(SDM.Core.Models.AlarmRaiseRequest request, Models.AlarmDictionaryEntry? entry)
    {
        var payload = request.Payload?.ToDictionary(k => k.Key, v => v.Value) ?? new Dictionary<string, object>();
        if (entry != null)
        {
            // These three keys overwrite any payload values of the same name that the caller sent.
            payload["DictionaryDisplayName"] = entry.DisplayName;
            payload["RecoverySuggestion"] = entry.RecoverySuggestion;
            payload["RecommendedAction"] = entry.DefaultAction.ToString();
        }

        AlarmMessage? message = request.Message;
        if (entry != null && (message == null || string.IsNullOrWhiteSpace(message.DefaultText)))
        {
            message = new AlarmMessage(string.IsNullOrWhiteSpace(message?.Key) ? entry.MessageKey : message.Key!, entry.DefaultText, message?.Args);
        }

        return new SDM.Core.Models.AlarmRaiseRequest
        {
            AlarmId = request.AlarmId,
            Category = string.IsNullOrWhiteSpace(request.Category) ? (entry?.Category ?? string.Empty) : request.Category,
            Level = entry?.Level ?? request.Level,
            Source = request.Source,
            Message = message ?? new AlarmMessage(entry?.MessageKey ?? string.Empty, entry?.DefaultText ?? string.Empty),
            Payload = payload,
            OccurredTime = request.OccurredTime,
        };
    }

    private void AddAudit(SDM.Core.Models.Alarm alarm, Models.AlarmAuditOperation operation, string operatorId, string comment, DateTime timestamp)
    {
        // Raise passes an empty operator and comment. The same MaxHistoryCount limit used for
        // history is passed with each audit record.
        _auditStore.Append(new Models.AlarmAuditRecord
        {
            AlarmId = alarm.AlarmId,
            Operation = operation,
            OperatorId = operatorId ?? string.Empty,
            Comment = comment ?? string.Empty,
            Category = alarm.Category,
            Level = alarm.Level,
            State = alarm.State,
            SourcePluginId = alarm.SourceInfo?.PluginId ?? string.Empty,
            SourceType = alarm.SourceInfo?.SourceType ?? string.Empty,
            SourceKey = alarm.SourceInfo?.SourceKey ?? string.Empty,
            MessageText = alarm.MessageInfo?.DefaultText ?? string.Empty,
            Timestamp = timestamp,
        }, _settingsService.Settings.MaxHistoryCount);
    }
}
