/*
 * Backs the alarm settings page. It edits a draft obtained once from
 * DefaultAlarmSettingsService.BeginEdit, copies it into bindable fields at construction, and
 * writes those fields back only on save. Save, reset-to-defaults and clear-all-active are exposed
 * as PermissionCommand instances gated by permission keys. Each Execute method guards against
 * re-entry with an Interlocked flag, runs the work, and writes a SecurityAuditEntry whose result
 * starts as success and is downgraded on rejection or failure. Reset changes only the bound
 * fields, so defaults are persisted only by a later save.
 */
using System;
using System.Windows.Input;
using SDM.Core.Abstractions;
using SDM.Plugin.SDK.Registration;
using SDM.UI.Foundation.Localization;
using SDM.UI.Foundation.Mvvm;
using Prism.Events;
using Plugin.Platform.Alarm.Services;

namespace Plugin.Platform.Alarm.Wpf.ViewModels;

[Singleton]
public sealed class AlarmSettingsViewModel : SecuredObservableObject
{
    private readonly DefaultAlarmSettingsService _settingsService;
    /// <summary>
    /// This is the single draft for the view model's lifetime; SaveAsync overwrites its fields and
    /// passes it to the service.
    /// </summary>
    private readonly Models.AlarmSettings _draft;
    private readonly ILocalizationService _localizationService;
    private readonly IAlarmSystem _alarmService;
    private readonly ILogService _logger;
    private readonly IEventAggregator _toastService;

    /// <summary>
    /// The command is created lazily on first read, using the base class's security service and the
    /// permission key given here.
    /// </summary>
    public ICommand SaveCommand => _saveCommand ??= new PermissionCommand(_securityService, "Alarm.Config", ExecuteSaveCommand);
    /// <summary>
    /// The flag is 0 when idle and 1 while a save runs. CompareExchange lets only one run proceed,
    /// and a second invocation returns silently.
    /// </summary>
    private int _isSaveCommandBusy;
    private PermissionCommand _saveCommand;
    public ICommand ResetCommand => _resetCommand ??= new PermissionCommand(_securityService, "Alarm.Config", ExecuteResetCommand);
    private int _isResetCommandBusy;
    private PermissionCommand _resetCommand;
    public ICommand ClearAllActiveCommand => _clearAllActiveCommand ??= new PermissionCommand(_securityService, "Alarm.Clear", ExecuteClearAllActiveCommand);
    private int _isClearAllActiveCommandBusy;
    private PermissionCommand _clearAllActiveCommand;

    public AlarmSettingsViewModel(
        DefaultAlarmSettingsService settingsService,
        IAlarmSystem alarmService,
        ILogService logger,
        IEventAggregator eventAggregator,
        ILocalizationService? localizationService = null,
        ISecurityService? securityService = null, ISecurityAuditService? auditService = null, Prism.Dialogs.IDialogService? messageDialogService = null, IEventAggregator? toastService = null)
        : base(securityService, eventAggregator, auditService, messageDialogService)
    {
        _settingsService = settingsService;
        _localizationService = localizationService;
        _alarmService = alarmService;
        _logger = logger;
        _toastService = toastService;
        _draft = settingsService.BeginEdit();
        // Backing fields are set directly, so construction raises no property-change
        // notifications.
        _maxHistoryCount = _draft.MaxHistoryCount;
        _buzzerEnabled = _draft.BuzzerEnabled;
        _autoAcknowledgeDelaySec = _draft.AutoAcknowledgeDelaySec;
        _activeRaiseDedupWindowMs = _draft.ActiveRaiseDedupWindowMs;
        _clearDebounceMs = _draft.ClearDebounceMs;
    }

    private void ExecuteSaveCommand()
    {
        if (System.Threading.Interlocked.CompareExchange(ref _isSaveCommandBusy, 1, 0) != 0) return;
        var audit = new SecurityAuditEntry
        {
            Action = "Alarm.Config",
            Username = _securityService?.CurrentUser?.Username ?? string.Empty,
            Result = AuditResult.Success
        };
        // Save runs asynchronously. The busy flag is released in the lambda's finally block, so it
        // stays set until the save finishes, not just until this method returns.
        AsyncUi.FireAndForget(async () =>
        {
            try
            {
                await SaveAsync().ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                audit.Result = AuditResult.Failed;
                audit.Detail = ex.Message;
                // The exception is rethrown to FireAndForget after the audit entry has been marked
                // failed.
                throw;
            }
            finally
            {
                System.Threading.Interlocked.Exchange(ref _isSaveCommandBusy, 0);
                // Audit logging failures are swallowed so they cannot replace the save's own
                // outcome.
                try { _audit?.Log(audit); } catch { }
            }
        }, "AlarmSettings.Save");
    }

    private void ExecuteResetCommand()
    {
        if (System.Threading.Interlocked.CompareExchange(ref _isResetCommandBusy, 1, 0) != 0) return;
        var audit = new SecurityAuditEntry
        {
            Action = "Alarm.Config",
            Username = _securityService?.CurrentUser?.Username ?? string.Empty,
            Result = AuditResult.Success
        };
        try
        {
            // If the justification prompt is cancelled, the entry records Rejected and Reset is
            // skipped. The finally block still releases the flag and logs the entry.
            if (!RequestJustification("Alarm.Config", "Reset", out var justification))
            {
                audit.Result = AuditResult.Rejected;
                audit.Detail = "用户取消理由输入";
                return;
            }
            audit.Justification = justification;
            Reset();
        }
        catch (Exception ex)
        {
            audit.Result = AuditResult.Failed;
            audit.Detail = ex.Message;
            throw;
        }
        finally
        {
            System.Threading.Interlocked.Exchange(ref _isResetCommandBusy, 0);
            try { _audit?.Log(audit); } catch { }
        }
    }

    private void ExecuteClearAllActiveCommand()
    {
        if (System.Threading.Interlocked.CompareExchange(ref _isClearAllActiveCommandBusy, 1, 0) != 0) return;
        var audit = new SecurityAuditEntry
        {
            Action = "Alarm.Clear",
            Username = _securityService?.CurrentUser?.Username ?? string.Empty,
            Result = AuditResult.Success
        };
        try
        {
            // Unlike reset, clearing asks for no justification.
            ClearAllActive();
        }
        catch (Exception ex)
        {
            audit.Result = AuditResult.Failed;
            audit.Detail = ex.Message;
            throw;
        }
        finally
        {
            System.Threading.Interlocked.Exchange(ref _isClearAllActiveCommandBusy, 0);
            try { _audit?.Log(audit); } catch { }
        }
    }

    private string GetText(string key, string defaultValue)
        => _localizationService?.GetText(key, defaultValue) ?? defaultValue;

    private int _maxHistoryCount;
    private bool _buzzerEnabled;
    private int _autoAcknowledgeDelaySec;
    private int _activeRaiseDedupWindowMs;
    private int _clearDebounceMs;
    private string _statusText = string.Empty;

    public int MaxHistoryCount
    {
        get => _maxHistoryCount;
        set => SetProperty(ref _maxHistoryCount, value);
    }

    public bool BuzzerEnabled
    {
        get => _buzzerEnabled;
        set => SetProperty(ref _buzzerEnabled, value);
    }

    public int AutoAcknowledgeDelaySec
    {
        get => _autoAcknowledgeDelaySec;
        set => SetProperty(ref _autoAcknowledgeDelaySec, value);
    }

    public int ActiveRaiseDedupWindowMs
    {
        get => _activeRaiseDedupWindowMs;
        set => SetProperty(ref _activeRaiseDedupWindowMs, value);
    }

    public int ClearDebounceMs
    {
        get => _clearDebounceMs;
        set => SetProperty(ref _clearDebounceMs, value);
    }

    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    [SDM.Core.Security.PermissionCommand("Alarm.Config")]
    private async Task SaveAsync()
    {
        Exception? failure = null;
        // The error callback stores the exception. Once RunAsync completes, that exception is
        // rethrown with its original stack trace, which lets ExecuteSaveCommand mark the audit
        // entry failed.
        await SaveOperationHelper.RunAsync(
            () =>
            {
                _draft.MaxHistoryCount = _maxHistoryCount;
                _draft.BuzzerEnabled = _buzzerEnabled;
                _draft.AutoAcknowledgeDelaySec = _autoAcknowledgeDelaySec;
                _draft.ActiveRaiseDedupWindowMs = _activeRaiseDedupWindowMs;
                _draft.ClearDebounceMs = _clearDebounceMs;

                // All five fields are copied into the draft before Save, so the service receives
                // the full edited set.
                _settingsService.Save(_draft);
            },
            () => "报警设置已保存，重启后生效。",
            ex =>
            {
                failure = ex;
                return GetText("Alarm.SaveFailed", "保存失败: ") + ex.Message;
            },
            setStatus: text => StatusText = text,
            toastService: _toastService,
            logger: _logger,
            logMessageFactory: ex => $"[AlarmSettings] 保存失败: {ex.Message}").ConfigureAwait(true);
        if (failure != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(failure);
    }

    [SDM.Core.Security.PermissionCommand("Alarm.Config", RequireJustification = true)]
    private void Reset()
    {
        var defaults = new Models.AlarmSettings();
        // Assigning through the properties raises change notifications so the page shows the
        // defaults. The draft keeps its old values until a save.
        MaxHistoryCount = defaults.MaxHistoryCount;
        BuzzerEnabled = defaults.BuzzerEnabled;
        AutoAcknowledgeDelaySec = defaults.AutoAcknowledgeDelaySec;
        ActiveRaiseDedupWindowMs = defaults.ActiveRaiseDedupWindowMs;
        ClearDebounceMs = defaults.ClearDebounceMs;
        StatusText = "已恢复默认值，保存并重启后生效。";
    }

    [SDM.Core.Security.PermissionCommand("Alarm.Clear")]
    private void ClearAllActive()
    {
        try
        {
            _alarmService.ClearAll();
            StatusText = GetText("Alarm.AllActiveCleared", "已清除所有活动报警");
            _logger?.Info("[AlarmSettings] 已清除所有活动报警");
        }
        catch (Exception ex)
        {
            // On failure the status text and log are updated, then the exception propagates so the
            // command's audit entry is marked failed.
            StatusText = GetText("Alarm.ClearAllFailed", "清除失败: ") + ex.Message;
            _logger?.Warn("[AlarmSettings] 清除失败: " + ex.Message);
            throw;
        }
    }
}
