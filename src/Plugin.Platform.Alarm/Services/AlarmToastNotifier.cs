/*
 * Listens for alarm change events on the Prism event bus and shows one toast for each alarm id
 * while that alarm is active, then a "cleared" toast when it goes away. Start subscribes to the
 * event and Stop disposes the subscription and empties the set of shown ids; Dispose only calls
 * Stop. Raised and Assigned changes go to OnAlarmTriggered, which records the id under a lock,
 * publishes a toast and, for blocking or image-carrying alarms, hands the alarm to the dialog
 * coordinator. Cleared changes publish a toast only for ids that were recorded.
 */
using Plugin.Platform.Alarm.Rules;
using Prism.Events;
using SDM.Core.Abstractions;
using SDM.Core.Enums;
using SDM.Core.Events;
using SDM.Core.Models;
using SDM.UI.Foundation.Localization;

namespace Plugin.Platform.Alarm.Services;

/// <summary>
/// 常驻后台监听 <see cref="AlarmChangedEvent"/>,对当前激活态报警弹 Toast
/// 并驱动 <see cref="AlarmDialogCoordinator"/> 显示报警图片。
///
/// 生命周期:
///   - <see cref="Start"/> 订阅 AlarmChangedEvent
///   - <see cref="Stop"/> 取消订阅
///   - <see cref="Dispose"/> 兜底取消订阅
/// </summary>
internal sealed class AlarmToastNotifier : IDisposable
{
    private readonly DefaultAlarmActionPolicy _actionPolicy;
    private readonly AlarmDialogCoordinator _dialogCoordinator;
    private readonly Prism.Events.IEventAggregator _eventBus;
    private readonly ILogService _logger;
    private readonly object _gate = new();
    /// <summary>
    /// Ids whose raise toast is currently shown. The set ignores case, so "A1" and "a1" count as
    /// the same alarm.
    /// </summary>
    private readonly HashSet<string> _activeToastAlarmIds = new(StringComparer.OrdinalIgnoreCase);  // _gate 守护
    private bool _subscribed;
    private IDisposable? _alarmChangedSubscription;

    public AlarmToastNotifier(
        ILogService logger,
        DefaultAlarmActionPolicy actionPolicy,
        AlarmDialogCoordinator dialogCoordinator,
        IEventAggregator eventBus)
    {
        _logger = logger;
        _actionPolicy = actionPolicy;
        _dialogCoordinator = dialogCoordinator;
        _eventBus = eventBus;
    }

    /// <summary>订阅 AlarmChangedEvent。</summary>
    public void Start()
    {
        // Repeated Start calls return here, so only one subscription exists at a time.
        if (_subscribed) return;
        _alarmChangedSubscription = _eventBus.GetEvent<PubSubEvent<AlarmChangedEvent>>()
            .Subscribe(OnAlarmChanged);
        _subscribed = true;
        _logger.Info("[AlarmToast] 报警通知已启用");
    }

    public void Stop()
    {
        if (!_subscribed) return;
        _alarmChangedSubscription?.Dispose();
        _alarmChangedSubscription = null;
        _subscribed = false;
        // Emptying the set means an alarm that is still active after a restart will toast again
        // the next time it is raised.
        lock (_gate) _activeToastAlarmIds.Clear();
    }

    public void Dispose() => Stop();

    private void OnAlarmChanged(AlarmChangedEvent change)
    {
        // Every other kind of change is ignored.
        switch (change.Kind)
        {
            case AlarmChangeKind.Raised:
            case AlarmChangeKind.Assigned:
                OnAlarmTriggered(change.After);
                break;
            case AlarmChangeKind.Cleared:
                OnAlarmCleared(change.After);
                break;
        }
    }

    private void OnAlarmTriggered(SDM.Core.Models.Alarm? alarm)
    {
        if (alarm is null) return;
        var alarmId = alarm.AlarmId;
        if (string.IsNullOrWhiteSpace(alarmId)) return;

        lock (_gate)
        {
            // Add returns false if the id is already present, so a second Raised or Assigned event
            // for the same active alarm shows nothing.
            if (!_activeToastAlarmIds.Add(alarmId)) return;
        }

        try
        {
            var tone = MapToToastLevel(alarm.Level);
            var text = BuildRaiseText(alarm);
            // Levels that compare at or above Error stay on screen for 6 seconds. All other levels
            // stay for 3.5 seconds.
            var durationMs = alarm.Level >= AlarmLevel.Error ? 6000 : 3500;
            ToastNotificationPublisher.PublishToast(_eventBus, text, tone, durationMs);

            // 弹图判定:阻断型报警,或 Error 及以上且带图。
            var isBlocking = IsBlockingStopAlarm(alarm);
            // A blocking action opens the dialog at any level. Example: a Warning alarm with
            // action Stop opens it, while a non-blocking Error alarm with no ImagePath does not.
            if (isBlocking || (alarm.Level >= AlarmLevel.Error && HasImagePayload(alarm)))
            {
                _dialogCoordinator.ShowOrAppend(alarm, isBlocking);
            }
        }
        catch (Exception ex)
        {
            // toast / dialog 出错回滚防重,避免永久吞掉,让"最终一致性"靠重试兑现
            lock (_gate) _activeToastAlarmIds.Remove(alarmId);
            _logger.Debug($"[AlarmToast] toast show failed: {ex.Message}");
        }
    }

    /// <summary>清除 toast,文案标记已清除。</summary>
    private void OnAlarmCleared(SDM.Core.Models.Alarm? alarm)
    {
        if (alarm is null) return;
        var alarmId = alarm.AlarmId;
        if (string.IsNullOrWhiteSpace(alarmId)) return;

        lock (_gate)
        {
            // Only an alarm that already had a raise toast gets a cleared toast. An unknown id, or
            // one cleared before, returns here.
            if (!_activeToastAlarmIds.Remove(alarmId)) return;
        }

        try
        {
            // Falls back to the alarm id only when MessageInfo is null. A blank DefaultText is
            // used as it is.
            var text = string.Format(Loc.T("AlarmMgmt.ToastClearedFormat", "已清除: {0}"), alarm.MessageInfo?.DefaultText ?? alarm.AlarmId);
            ToastNotificationPublisher.PublishToast(_eventBus, text, ToastLevel.Success, 2500);
            // 清除时不关图窗口
        }
        catch (Exception ex)
        {
            _logger.Debug($"[AlarmToast] toast show failed: {ex.Message}");
        }
    }

    private static string BuildRaiseText(SDM.Core.Models.Alarm alarm)
    {
        // Example: a Critical alarm with the text "Door open" gives "[严重] Door open" when the key
        // falls back to its default. Any level not listed gets the Info prefix.
        var levelPrefix = alarm.Level switch
        {
            AlarmLevel.Fatal => $"[{Loc.T("AlarmMgmt.LevelFatal", "致命")}]",
            AlarmLevel.Critical => $"[{Loc.T("AlarmMgmt.LevelCritical", "严重")}]",
            AlarmLevel.Error => $"[{Loc.T("AlarmMgmt.LevelError", "错误")}]",
            AlarmLevel.Warning => $"[{Loc.T("AlarmMgmt.LevelWarning", "警告")}]",
            _ => $"[{Loc.T("AlarmMgmt.LevelInfo", "提示")}]",
        };
        // A null or blank message is replaced by the alarm id, so the text is never just the
        // prefix.
        var message = alarm.MessageInfo?.DefaultText;
        if (string.IsNullOrWhiteSpace(message))
            message = alarm.AlarmId;
        return $"{levelPrefix} {message}";
    }

    /// <summary>
    /// Fatal, Critical and Error all use the Error tone. Any level not listed uses Info.
    /// </summary>
    private static ToastLevel MapToToastLevel(AlarmLevel level) => level switch
    {
        AlarmLevel.Fatal => ToastLevel.Error,
        AlarmLevel.Critical => ToastLevel.Error,
        AlarmLevel.Error => ToastLevel.Error,
        AlarmLevel.Warning => ToastLevel.Warning,
        _ => ToastLevel.Info,
    };

    private static bool HasImagePayload(SDM.Core.Models.Alarm alarm)
    {
        // The ImagePath value must be a non-blank string. A value of any other type counts as no
        // image.
        return alarm.Payload is not null
               && alarm.Payload.TryGetValue("ImagePath", out var pathObj)
               && pathObj is string path
               && !string.IsNullOrWhiteSpace(path);
    }

    /// <summary>
    /// 由 <see cref="DefaultAlarmActionPolicy.Resolve"/> 解出的 action 判定是否阻断运行:
    /// Pause / Stop / EStop / Safety 四个 action 都触发对话框。
    /// 注意:evaluation 层普通报警可以 action=Stop,Safety 模块的安全报警 action=Safety;两者都算阻断。
    /// </summary>
    private bool IsBlockingStopAlarm(SDM.Core.Models.Alarm alarm)
    {
        // Whether the alarm blocks depends only on the action the policy resolves, not on the
        // alarm's level.
        var decision = _actionPolicy.Resolve(alarm);
        return decision.Action is
            AlarmAction.Pause
            or AlarmAction.Stop
            or AlarmAction.EStop
            or AlarmAction.Safety;
    }
}
