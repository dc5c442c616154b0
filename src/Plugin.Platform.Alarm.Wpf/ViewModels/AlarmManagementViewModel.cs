/*
 * Backs the alarm management screen. It reads active alarms, bounded alarm history and audit
 * records for the selected date window, then rebuilds the bound collections, counters and
 * statistics from scratch on every refresh. Refreshes come from a one-second timer while the view
 * is shown, from alarm-changed and handling-changed events (moved onto the dispatcher captured at
 * construction), from the date setters, and after each user command. Navigation parameters pick
 * the tab and may preset the date window. Navigating away stops polling, and Dispose also detaches
 * both event subscriptions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Threading;
using System.Windows.Input;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Plugin.Platform.Alarm.Wpf.Views;
using Plugin.Platform.Alarm.Models;
using Plugin.Platform.Alarm.Stores;
using SDM.Core.Abstractions;
using SDM.Core.Enums;
using SDM.Core.Events;
using SDM.Core.Models;
using SDM.Core.Security;
using SDM.Plugin.SDK.Registration;
using SDM.UI.Foundation.Dialogs;
using SDM.UI.Foundation.Localization;
using SDM.UI.Foundation.Mvvm;
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using Plugin.Platform.Alarm.Services;
using Prism.Dialogs;
using Prism.Events;
using Prism.Navigation.Regions;
using DispatcherPriority = System.Windows.Threading.DispatcherPriority;
using Application = System.Windows.Application;
using Prism.Ioc;

namespace Plugin.Platform.Alarm.Wpf.ViewModels;

[Singleton]
internal sealed partial class AlarmManagementViewModel : SecuredObservableObject, INavigationAware, IDisposable
{
    private readonly IAlarmSystem _alarmService;
    private readonly SqliteAlarmAuditStore _alarmAuditStore;
    private readonly ILogService _logger;
    /// <summary>
    /// The same instance is handed to the base class. When it is null, ClearAllAsync refuses to
    /// clear, but HandleAlarmAsync starts handling without asking for confirmation.
    /// </summary>
    private readonly IDialogService? _alarmDialogService;
    private readonly ILocalizationService? _localizationService;
    private readonly IFileDialogService? _fileDialogService;
    private readonly IStoragePathService? _storagePathService;
    /// <summary>
    /// An optional event aggregator used only to publish toasts; each toast call is skipped when it
    /// is null.
    /// </summary>
    private readonly IEventAggregator? _toastService;
    private readonly IAlarmHandlingService? _alarmHandlingService;
    /// <summary>
    /// This is the dispatcher of the thread that constructed the view model; RunOnUiThread and the
    /// poll timer both target it.
    /// </summary>
    private readonly Dispatcher _dispatcher;
    /// <summary>
    /// The timer is created stopped. OnNavigatedTo starts it, and OnNavigatedFrom and Dispose stop
    /// it.
    /// </summary>
    private readonly DispatcherTimer _pollTimer;
    /// <summary>
    /// The subscription token is disposed in Dispose to stop receiving AlarmChangedEvent.
    /// </summary>
    private readonly IDisposable? _alarmChangedSubscription;

    /// <summary>
    /// These cached counters are written only by UpdateSummaryCounts; their getter-only properties
    /// get change notifications from UpdateSummaries.
    /// </summary>
    private int _activeAlarmCount;
    private int _historyAlarmCount;
    private int _fatalAlarmCount;
    private int _errorAlarmCount;
    private int _warningAlarmCount;
    private int _infoAlarmCount;
    /// <summary>
    /// A reentrancy guard: a refresh requested while one is running is dropped, not queued.
    /// </summary>
    private bool _isRefreshing;
    private bool _disposed;
    private int _selectedTabIndex;
    /// <summary>
    /// True when navigation came from the records workspace or a task id starting with "Records.".
    /// </summary>
    private bool _isRecordsContext;

    private string _statusText = Loc.T("AlarmMgmt.Ready", "准备就绪");
    private string _meanTimeBetweenFaultsText = "--";
    /// <summary>
    /// The default window starts at midnight seven days back and ends at construction time.
    /// </summary>
    private DateTime _historyFrom = DateTime.Today.AddDays(-7);
    private DateTime _historyTo = DateTime.Now;
    // 结束日期为今天或以后时随当前时间推进；选定过去的日期则保持不变。
    private bool _historyToFollowsNow = true;

    public ObservableCollection<AlarmItemViewModel> CurrentAlarms { get; }
    public ObservableCollection<AlarmItemViewModel> HistoryAlarms { get; }
    public ObservableCollection<AlarmAuditItemViewModel> AuditRecords { get; }
    public ObservableCollection<StatisticCardViewModel> StatisticsCards { get; }
    public ObservableCollection<TopAlarmItemViewModel> TopAlarmItems { get; }

    public ICommand RefreshCommand { get; }
    public ICommand ShowDetailCommand { get; }


    /// <summary>
    /// Each distinct value triggers an immediate full refresh; setting the same value does nothing.
    /// </summary>
    public DateTime HistoryFrom
    {
        get => _historyFrom;
        set
        {
            if (SetProperty(ref _historyFrom, value))
            {
                RefreshData();
            }
        }
    }

    public DateTime HistoryTo
    {
        get => _historyTo;
        set
        {
            if (SetProperty(ref _historyTo, value))
            {
                // A picker that yields today at midnight satisfies this test, so the next refresh
                // moves the end to the current time.
                _historyToFollowsNow = value >= DateTime.Today;
                RefreshData();
            }
        }
    }

    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    public string MeanTimeBetweenFaultsText
    {
        get => _meanTimeBetweenFaultsText;
        private set => SetProperty(ref _meanTimeBetweenFaultsText, value);
    }

    /// <summary>
    /// These are read-only views of the cached counters; they are notified as a group after each
    /// refresh.
    /// </summary>
    public int ActiveAlarmCount => _activeAlarmCount;
    public int HistoryAlarmCount => _historyAlarmCount;
    public int FatalAlarmCount => _fatalAlarmCount;
    public int ErrorAlarmCount => _errorAlarmCount;
    public int WarningAlarmCount => _warningAlarmCount;
    public int InfoAlarmCount => _infoAlarmCount;

    /// <summary>报警规则配置提示（规则配置属于规则引擎插件，此处仅监控/处理/审计）。</summary>

    public string CfgHint => Loc.T("AlarmMgmt.ConfigHint", "报警规则请在规则插件内配置，本页提供监控、历史、审计与统计。");

    /// <summary>
    /// Only the first four dependencies are required. Each optional service turns off its feature
    /// when null: confirmation dialogs, file export targets, toasts, and alarm handling.
    /// </summary>
    public AlarmManagementViewModel(
        IAlarmSystem alarmService,
        SqliteAlarmAuditStore alarmAuditStore,
        ILogService logger,
        IEventAggregator eventAggregator,
        IDialogService? messageDialogService = null,
        ILocalizationService? localizationService = null,
        ISecurityService? securityService = null,
        ISecurityAuditService? auditService = null,
        IFileDialogService? fileDialogService = null,
        IStoragePathService? storagePathService = null,
        IEventAggregator? toastService = null,
        IAlarmHandlingService? alarmHandlingService = null)
        : base(securityService, eventAggregator, auditService, messageDialogService)
    {
        _alarmService = alarmService;
        _alarmAuditStore = alarmAuditStore;
        _logger = logger;
        _alarmDialogService = messageDialogService;
        _localizationService = localizationService;
        _fileDialogService = fileDialogService;
        _storagePathService = storagePathService;
        _toastService = toastService;
        _alarmHandlingService = alarmHandlingService;

        // Dispatcher.CurrentDispatcher binds to the calling thread, so construction must happen on
        // the UI thread that owns the bound collections.
        _dispatcher = Dispatcher.CurrentDispatcher;
        CurrentAlarms = new ObservableCollection<AlarmItemViewModel>();
        HistoryAlarms = new ObservableCollection<AlarmItemViewModel>();
        AuditRecords = new ObservableCollection<AlarmAuditItemViewModel>();
        StatisticsCards = new ObservableCollection<StatisticCardViewModel>();
        TopAlarmItems = new ObservableCollection<TopAlarmItemViewModel>();

        // Command parameters are passed through to ShowDetail, which ignores a null item.
        RefreshCommand = new RelayCommand(RefreshData);
        ShowDetailCommand = new RelayCommand<AlarmItemViewModel>(ShowDetail);

        // 通过 IEventAggregator 订阅 AlarmChangedEvent，其他插件发布的报警变化可在此收到。
        _alarmChangedSubscription = eventAggregator.GetEvent<PubSubEvent<AlarmChangedEvent>>()
            .Subscribe(OnAlarmChanged);

        // 用抽象(IAlarmHandlingService)订阅。
        if (_alarmHandlingService != null)
        {
            // The handler is removed in Dispose, so the handling service holds no reference after
            // disposal.
            _alarmHandlingService.Changed += OnAlarmHandlingChanged;
        }

        // Background priority lets each tick wait behind input and rendering work on the same
        // dispatcher.
        _pollTimer = new DispatcherTimer(DispatcherPriority.Background, _dispatcher)
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        // Each tick runs a full refresh, which also moves a following end date forward.
        _pollTimer.Tick += (_, _) => RefreshData();
    }

    /// <summary>
    /// Maps navigation hints to a tab: 1 for history, 2 for audit, 3 for statistics, and 0
    /// otherwise, comparing without case. The checks run in that order, so taskId
    /// "Records.AlarmRecords" with intent "AlarmAudit" yields 1.
    /// </summary>
    private static int ResolveTabIndex(string taskId, string intent)
    {
        if (string.Equals(taskId, "Records.AlarmRecords", StringComparison.OrdinalIgnoreCase)
            || string.Equals(taskId, "Records.AlarmHistory", StringComparison.OrdinalIgnoreCase)
            || string.Equals(intent, "AlarmHistory", StringComparison.OrdinalIgnoreCase))
        {
            return 1;
        }

        if (string.Equals(taskId, "Records.AlarmAudit", StringComparison.OrdinalIgnoreCase)
            || string.Equals(intent, "AlarmAudit", StringComparison.OrdinalIgnoreCase))
        {
            return 2;
        }

        if (string.Equals(taskId, "Records.AlarmStatistics", StringComparison.OrdinalIgnoreCase)
            || string.Equals(intent, "AlarmStatistics", StringComparison.OrdinalIgnoreCase))
        {
            return 3;
        }

        return 0;
    }

    /// <summary>
    /// Publishers may raise this on any thread, so the work is moved onto the dispatcher first.
    /// </summary>
    private void OnAlarmChanged(AlarmChangedEvent change)
    {
        RunOnUiThread(() =>
        {
            // A successful RefreshData resets StatusText to the ready text. This message remains
            // only when that refresh is skipped or fails.
            StatusText = change.Kind switch
            {
                AlarmChangeKind.Raised or AlarmChangeKind.Reraised => string.Format(Loc.T("AlarmMgmt.ReceivedAlarmFormat", "收到报警: {0}"), change.After.AlarmId),
                AlarmChangeKind.Cleared => string.Format(Loc.T("AlarmMgmt.AlarmClearedFormat", "报警已清除: {0}"), change.After.AlarmId),
                _ => string.Format(Loc.T("AlarmMgmt.AlarmStateUpdatedFormat", "报警状态更新: {0} / {1}"), change.After.AlarmId, change.Kind)
            };
            RefreshData();
        });
    }

    /// <summary>
    /// The event carries no detail, so any handling change just triggers a full refresh on the UI
    /// thread.
    /// </summary>
    private void OnAlarmHandlingChanged(object? sender, EventArgs e)
    {
        RunOnUiThread(RefreshData);
    }

    /// <summary>
    /// Missing parameters come through as null. They are mapped to empty strings for tab resolution
    /// and treated as "not a records context".
    /// </summary>
    public void OnNavigatedTo(NavigationContext navigationContext)
    {
        navigationContext.Parameters.TryGetValue("workspaceId", out string? workspaceId);
        navigationContext.Parameters.TryGetValue("taskId", out string? taskId);
        navigationContext.Parameters.TryGetValue("intent", out string? intent);
        IsRecordsContext = string.Equals(workspaceId, "Workspace.Records", StringComparison.OrdinalIgnoreCase)
                           || (taskId?.StartsWith("Records.", StringComparison.OrdinalIgnoreCase) ?? false);
        SelectedTabIndex = ResolveTabIndex(taskId ?? string.Empty, intent ?? string.Empty);
        ApplyDateRange(navigationContext.Parameters);
        // The disposed check keeps a stale navigation from restarting polling after Dispose.
        if (!_disposed && !_pollTimer.IsEnabled)
        {
            _pollTimer.Start();
        }

        // An immediate refresh shows data without waiting for the first timer tick.
        RefreshData();
    }

    public int SelectedTabIndex
    {
        get => _selectedTabIndex;
        set => SetProperty(ref _selectedTabIndex, value);
    }

    public bool IsRecordsContext
    {
        get => _isRecordsContext;
        private set => SetProperty(ref _isRecordsContext, value);
    }

    /// <summary>
    /// Writes the fields directly and raises PropertyChanged by hand so the setters do not trigger
    /// a refresh per value; OnNavigatedTo refreshes once afterwards. The "From"/"To" keys win over
    /// "FromDate"/"ToDate". A missing or unparsable value leaves the current bound in place, and no
    /// order between From and To is enforced.
    /// </summary>
    private void ApplyDateRange(IEnumerable<KeyValuePair<string, object?>> parameters)
    {
        if (TryReadDate(parameters, "From", out var from) || TryReadDate(parameters, "FromDate", out from))
        {
            _historyFrom = from;
            OnPropertyChanged(nameof(HistoryFrom));
        }

        if (TryReadDate(parameters, "To", out var to) || TryReadDate(parameters, "ToDate", out to))
        {
            _historyTo = to;
            _historyToFollowsNow = to >= DateTime.Today;
            OnPropertyChanged(nameof(HistoryTo));
        }
    }

    /// <summary>
    /// Takes the first pair whose key matches without case and parses its string form with the
    /// invariant culture; a time without an offset is read as local time.
    /// </summary>
    private static bool TryReadDate(
        IEnumerable<KeyValuePair<string, object?>> parameters,
        string key,
        out DateTime value)
    {
        // A missing key yields the default pair with a null value, so raw is null and TryParse
        // returns false.
        string? raw = parameters.FirstOrDefault(pair => string.Equals(pair.Key, key, StringComparison.OrdinalIgnoreCase)).Value?.ToString();
        return DateTime.TryParse(
            raw,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeLocal | DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite | DateTimeStyles.AllowInnerWhite,
            out value);
    }

    /// <summary>
    /// The view model is a singleton and always accepts reuse for any navigation request.
    /// </summary>
    public bool IsNavigationTarget(NavigationContext navigationContext)
    {
        return true;
    }

    /// <summary>
    /// Only polling stops here; the event subscriptions stay active, so changes still refresh the
    /// data while the view is hidden.
    /// </summary>
    public void OnNavigatedFrom(NavigationContext navigationContext)
    {
        _pollTimer.Stop();
    }

    /// <summary>
    /// Repeated calls are ignored; setting _disposed first also makes later RefreshData and
    /// OnNavigatedTo calls do nothing.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;

        _disposed = true;
        _pollTimer.Stop();

        _alarmChangedSubscription?.Dispose();

        if (_alarmHandlingService != null)
        {
            _alarmHandlingService.Changed -= OnAlarmHandlingChanged;
        }
    }

    /// <summary>
    /// Order matters. The end date is advanced first, then the source data is fetched, the counters
    /// are computed, and the collections are replaced. Command states are re-evaluated last because
    /// their predicates read the freshly replaced collections.
    /// </summary>
    private void RefreshData()
    {
        if (_disposed || _isRefreshing) return;

        _isRefreshing = true;
        try
        {
            // Writing the field avoids the HistoryTo setter, which would start a nested refresh
            // and recompute _historyToFollowsNow.
            if (_historyToFollowsNow && HistoryTo < DateTime.Now)
            {
                _historyTo = DateTime.Now;
                OnPropertyChanged(nameof(HistoryTo));
            }

            var activeAlarms = _alarmService.GetActiveAlarms();
            // History and audit queries are each capped at 500 records, so counts and statistics
            // cover at most 500 entries in a busy window.
            var historyAlarms = _alarmService.GetHistory(HistoryFrom, HistoryTo, 500);
            var auditRecords = _alarmAuditStore.Query(HistoryFrom, HistoryTo, 500);
            // Statistics and analytics use deduplicated raise episodes from the audit log, not the
            // history list.
            var alarmOccurrences = BuildAlarmOccurrences(auditRecords);
            // The counters are stored but not announced until UpdateSummaries, after the
            // collections have been replaced.
            UpdateSummaryCounts(activeAlarms, historyAlarms);

            // These are deferred queries; CreateItem runs for each alarm only when
            // ReplaceCollection enumerates them.
            var currentItems = activeAlarms
                .OrderByDescending(a => a.UpdatedTime)
                .Select(CreateItem);

            var historyItems = historyAlarms
                .OrderByDescending(a => a.UpdatedTime)
                .Select(CreateItem);

            var auditItems = auditRecords
                .OrderByDescending(x => x.Timestamp)
                .Select(x => new AlarmAuditItemViewModel(x));

            // Collections are replaced one after another. An exception partway through leaves
            // earlier ones updated and later ones holding the previous data.
            ReplaceCollection(CurrentAlarms, currentItems);
            ReplaceCollection(HistoryAlarms, historyItems);
            ReplaceCollection(AuditRecords, auditItems);
            UpdateStatistics(alarmOccurrences);
            UpdateAnalytics(alarmOccurrences);
            UpdateSummaries();
            // CanAcknowledgeAll, CanClearAll and CanExportHistory depend on collection counts, so
            // commands must be re-queried after the replacement.
            UpdateCommands();
            StatusText = Loc.T("AlarmMgmt.Ready", "准备就绪");

            _logger.Debug($"[AlarmView] refresh ok: raw(active={activeAlarms.Count}, history={historyAlarms.Count}, audit={auditRecords.Count})");
        }
        catch (Exception ex)
        {
            StatusText = string.Format(Loc.T("AlarmMgmt.RefreshFailedFormat", "刷新失败: {0}"), ex.Message);
            _logger.Error("[AlarmView] refresh failed: " + ex.Message, ex);
        }
        finally
        {
            // Cleared in finally so a failed refresh does not block every later refresh.
            _isRefreshing = false;
        }
    }

    /// <summary>
    /// Only items that report CanAcknowledge are sent to the service; the others are skipped
    /// silently.
    /// </summary>
    [PermissionCommand("Alarm.Ack", CanExecute = nameof(CanAcknowledgeAll))]
    private void AcknowledgeAll()
    {
        // If acknowledging raises a change event on this thread, the resulting refresh clears
        // CurrentAlarms; the ToList snapshot keeps the loop valid.
        foreach (var alarm in CurrentAlarms.Where(x => x.CanAcknowledge).ToList())
        {
            _alarmService.Acknowledge(alarm.AlarmId);
        }

        StatusText = Loc.T("AlarmMgmt.AllAcknowledged", "已执行全部确认");
        RefreshData();
    }

    /// <summary>
    /// Clearing everything requires an explicit confirmation. Without a dialog service the
    /// operation is refused, not performed silently.
    /// </summary>
    [PermissionCommand("Alarm.Clear", CanExecute = nameof(CanClearAll))]
    private async Task ClearAllAsync()
    {
        if (_alarmDialogService != null)
        {
            var result = await _alarmDialogService.ShowConfirmAsync(
                string.Format(Loc.T("AlarmMgmt.ConfirmClearAllFormat", "确认清除全部 {0} 条报警？此操作不可恢复。"), CurrentAlarms.Count),
                Loc.T("AlarmMgmt.ClearAllTitle", "清除全部报警")).ConfigureAwait(true);
            // Any result other than OK, including closing the dialog, aborts without clearing.
            if (result.Result != ButtonResult.OK)
                return;
        }
        else
        {
            StatusText = Loc.T("AlarmMgmt.DialogUnavailable", "确认对话框不可用，未清除报警");
            return;
        }

        _alarmService.ClearAll();
        StatusText = Loc.T("AlarmMgmt.AllCleared", "已执行全部清除");
        RefreshData();
    }

    [PermissionCommand("Alarm.Ack")]
    private void AcknowledgeAlarm(AlarmItemViewModel item)
    {
        _alarmService.Acknowledge(item.AlarmId);
        StatusText = string.Format(Loc.T("AlarmMgmt.AlarmAcknowledgedFormat", "已确认报警: {0}"), item.AlarmId);
        RefreshData();
    }

    [PermissionCommand("Alarm.Clear")]
    private void ClearAlarm(AlarmItemViewModel item)
    {
        // The clear is recorded with the fixed reason "WpfClear" and the local time of the click.
        _alarmService.Clear(item.AlarmId, new AlarmOperationContext { Reason = "WpfClear", Time = DateTime.Now });
        StatusText = string.Format(Loc.T("AlarmMgmt.AlarmClearedByUserFormat", "已清除报警: {0}"), item.AlarmId);
        RefreshData();
    }

    /// <summary>
    /// Handling is started by occurrence id (item.Model.Id), not by AlarmId. CreateItem sets
    /// CanHandle only when a pending handling entry exists for that occurrence.
    /// </summary>
    [PermissionCommand("Alarm.Handle")]
    private async Task HandleAlarmAsync(AlarmItemViewModel item, CancellationToken cancellationToken)
    {
        if (_alarmHandlingService == null || !item.CanHandle)
        {
            StatusText = Loc.T("AlarmMgmt.NoHandlingPlan", "该报警当前没有可启动的处置流程");
            return;
        }

        // Unlike ClearAllAsync, a missing dialog service skips confirmation and proceeds directly
        // to starting the handling.
        if (_alarmDialogService != null)
        {
            var confirmation = await _alarmDialogService.ShowConfirmAsync(
                string.Format(Loc.T("AlarmMgmt.ConfirmHandleFormat", "确认启动报警 {0} 的处置流程？原生产流程不会自动恢复。"), item.AlarmId),
                Loc.T("AlarmMgmt.ConfirmHandleTitle", "启动报警处置")).ConfigureAwait(true);
            if (confirmation.Result != ButtonResult.OK)
            {
                return;
            }
        }

        // ConfigureAwait(true) resumes on the UI thread, which the StatusText update and
        // collection refresh require.
        var result = await _alarmHandlingService.StartAsync(item.Model.Id, cancellationToken).ConfigureAwait(true);
        StatusText = result.Message;
        _toastService?.PublishToast(result.Message, result.Success ? ToastLevel.Info : ToastLevel.Error, durationMs: 5000);
        RefreshData();
    }

    /// <summary>
    /// Exports a snapshot of the currently loaded history, which is capped at 500 rows. A file
    /// dialog is preferred; otherwise the file goes into the data storage area; with neither
    /// service available the export fails with a status message.
    /// </summary>
    [PermissionCommand("System.Export", CanExecute = nameof(CanExportHistory))]
    private async Task ExportHistoryAsync(CancellationToken cancellationToken)
    {
        // The snapshot is taken before any await, so timer refreshes that replace HistoryAlarms
        // during the write do not affect the exported rows.
        var items = HistoryAlarms.ToList();
        if (items.Count == 0)
        {
            StatusText = Loc.T("AlarmMgmt.ExportNothing", "没有可导出的报警历史");
            return;
        }

        string defaultFileName = $"alarm_history_{DateTime.Now:yyyyMMdd_HHmmss}.csv";
        bool savedToDataZone = false;
        string path;
        if (_fileDialogService != null)
        {
            path = _fileDialogService.ShowSaveFileDialog(
                Loc.T("AlarmMgmt.ExportDialogTitle", "导出报警历史"),
                "CSV (*.csv)|*.csv|All Files (*.*)|*.*",
                defaultFileName);
            // An empty path means the user cancelled the dialog, so the method returns with no
            // message.
            if (string.IsNullOrEmpty(path))
            {
                return;
            }
        }
        else if (_storagePathService != null)
        {
            path = _storagePathService.GetDataPath("exports", "alarm", defaultFileName);
            // A toast is shown only for this branch, because the user did not choose the location
            // and needs to be told where the file went.
            savedToDataZone = true;
        }
        else
        {
            StatusText = string.Format(Loc.T("AlarmMgmt.ExportFailedFormat", "导出失败: {0}"), Loc.T("AlarmMgmt.ExportNoTarget", "无可用导出目标"));
            return;
        }

        try
        {
            string csv = AlarmHistoryCsvFormatter.Format(items);
            // Missing folders are created first, so a fresh data-zone path such as exports/alarm
            // can be written.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // UTF8Encoding(true) writes a byte order mark before the CSV text.
            await File.WriteAllTextAsync(path, csv, new UTF8Encoding(true), cancellationToken).ConfigureAwait(true);
            StatusText = string.Format(Loc.T("AlarmMgmt.ExportSucceededFormat", "已导出 {0} 条报警历史：{1}"), items.Count, path);
            if (savedToDataZone)
            {
                _toastService?.PublishToast(StatusText, ToastLevel.Info, durationMs: 5000);
            }
            _logger.Info($"[AlarmView] 报警历史导出完成：{items.Count} 条 → {path}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors are reported here; cancellation and any other exception
            // propagate to the caller.
            StatusText = string.Format(Loc.T("AlarmMgmt.ExportFailedFormat", "导出失败: {0}"), ex.Message);
            _toastService?.PublishToast(StatusText, ToastLevel.Error, durationMs: 5000);
            _logger.Error("[AlarmView] 报警历史导出失败: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// These predicates are re-queried when RefreshAllCommands runs at the end of each refresh.
    /// </summary>
    private bool CanExportHistory()
    {
        return HistoryAlarms.Count > 0;
    }

    private bool CanAcknowledgeAll()
    {
        return CurrentAlarms.Count > 0;
    }

    private bool CanClearAll()
    {
        return CurrentAlarms.Count > 0;
    }

    /// <summary>
    /// The dialog is modal with the main window as owner, so this call blocks the UI thread until
    /// the dialog closes.
    /// </summary>
    private void ShowDetail(AlarmItemViewModel item)
    {
        if (item == null) return;

        var dialogVm = new AlarmDetailDialogViewModel();
        dialogVm.Tabs.Add(new AlarmDetailTabViewModel(item));
        dialogVm.SelectedTab = dialogVm.Tabs[0];

        var dialog = new AlarmDetailDialog(dialogVm)
        {
            Owner = Application.Current.MainWindow
        };
        dialog.ShowDialog();
    }

    /// <summary>
    /// The wrapped item is built without a handling flag, so the detail view does not reflect
    /// pending handling for this alarm.
    /// </summary>
    public void ShowDetailForAlarm(SDM.Core.Models.Alarm? alarm)
    {
        if (alarm == null) return;
        var item = new AlarmItemViewModel(alarm);
        ShowDetail(item);
    }

    /// <summary>
    /// Fatal combines Critical and Fatal levels, and Info is counted separately. Level counts use
    /// only active alarms, while the history count is the size of the capped history query.
    /// </summary>
    private void UpdateSummaryCounts(IReadOnlyList<SDM.Core.Models.Alarm> activeAlarms, IReadOnlyList<SDM.Core.Models.Alarm> historyAlarms)
    {
        _activeAlarmCount = activeAlarms.Count;
        _historyAlarmCount = historyAlarms.Count;
        _fatalAlarmCount = activeAlarms.Count(x => x.Level == AlarmLevel.Critical || x.Level == AlarmLevel.Fatal);
        _errorAlarmCount = activeAlarms.Count(x => x.Level == AlarmLevel.Error);
        _warningAlarmCount = activeAlarms.Count(x => x.Level == AlarmLevel.Warning);
        _infoAlarmCount = activeAlarms.Count(x => x.Level == AlarmLevel.Info);
    }

    /// <summary>
    /// Cards count deduplicated raise episodes, not history rows. There is no Info card, so the
    /// total can exceed the sum of the three level cards.
    /// </summary>
    private void UpdateStatistics(IReadOnlyList<AlarmAuditRecord> alarmOccurrences)
    {
        var cards = new[]
        {
            new StatisticCardViewModel(Loc.T("AlarmMgmt.StatisticHistoryTotal", "报警次数"), alarmOccurrences.Count.ToString(), "#546E7A"),
            new StatisticCardViewModel(Loc.T("AlarmMgmt.StatisticFatalCritical", "致命/严重"), alarmOccurrences.Count(x => x.Level == AlarmLevel.Critical || x.Level == AlarmLevel.Fatal).ToString(), "#E53935"),
            new StatisticCardViewModel(Loc.T("AlarmMgmt.StatisticError", "错误"), alarmOccurrences.Count(x => x.Level == AlarmLevel.Error).ToString(), "#FB8C00"),
            new StatisticCardViewModel(Loc.T("AlarmMgmt.StatisticWarning", "警告"), alarmOccurrences.Count(x => x.Level == AlarmLevel.Warning).ToString(), "#FBC02D")
        };

        ReplaceCollection(StatisticsCards, cards);
    }

    private void UpdateAnalytics(IReadOnlyList<AlarmAuditRecord> alarmOccurrences)
    {
        // The Level >= Error filter depends on the enum ordering, with levels above Error
        // included.
        var faults = alarmOccurrences
            .Where(x => x.Level >= AlarmLevel.Error)
            .OrderBy(x => x.Timestamp)
            .ToList();

        if (faults.Count >= 2)
        {
            var intervals = new List<TimeSpan>();
            for (int i = 1; i < faults.Count; i++)
            {
                intervals.Add(faults[i].Timestamp - faults[i - 1].Timestamp);
            }

            // The mean gap equals (last - first) / (n - 1). For faults at 0 s, 60 s and 180 s, the
            // gaps 60 and 120 average to 90 s, shown as "00.00:01:30".
            var avgSeconds = intervals.Average(x => x.TotalSeconds);
            MeanTimeBetweenFaultsText = TimeSpan
                .FromSeconds(avgSeconds)
                .ToString("dd\\.hh\\:mm\\:ss");
        }
        else
        {
            MeanTimeBetweenFaultsText = "--";
        }

        // Ranks alarm ids by episode count, breaking ties by id, and keeps the top five. Each row
        // shows the highest level seen for that id, as the enum name.
        var topItems = alarmOccurrences
            .GroupBy(x => x.AlarmId)
            .Select(g => new TopAlarmItemViewModel(
                g.Key,
                g.Count(),
                g.Max(x => x.Level).ToString()))
            .OrderByDescending(x => x.Count)
            .ThenBy(x => x.AlarmId)
            .Take(5)
            .ToList();

        ReplaceCollection(TopAlarmItems, topItems);
    }

    /// <summary>
    /// Replays the audit log in time order to count each raise episode once. A Raise counts only if
    /// the id is not already open, a Clear closes it, and other operations are ignored. For
    /// example, Raise A, Raise A, Clear A, Raise A yields two occurrences. Ids are compared without
    /// case.
    /// </summary>
    private static List<AlarmAuditRecord> BuildAlarmOccurrences(IEnumerable<AlarmAuditRecord> auditRecords)
    {
        var activeAlarmIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var occurrences = new List<AlarmAuditRecord>();

        foreach (var record in auditRecords.OrderBy(x => x.Timestamp))
        {
            if (record.Operation == AlarmAuditOperation.Clear)
            {
                activeAlarmIds.Remove(record.AlarmId);
                continue;
            }

            // HashSet.Add returns false for an id already open, which drops repeated raises within
            // one episode.
            if (record.Operation == AlarmAuditOperation.Raise && activeAlarmIds.Add(record.AlarmId))
            {
                occurrences.Add(record);
            }
        }

        return occurrences;
    }

    /// <summary>
    /// The counter properties have no setters, so their change notifications are raised here in one
    /// batch.
    /// </summary>
    private void UpdateSummaries()
    {
        OnPropertyChanged(nameof(ActiveAlarmCount));
        OnPropertyChanged(nameof(HistoryAlarmCount));
        OnPropertyChanged(nameof(FatalAlarmCount));
        OnPropertyChanged(nameof(ErrorAlarmCount));
        OnPropertyChanged(nameof(WarningAlarmCount));
        OnPropertyChanged(nameof(InfoAlarmCount));
    }

    private void UpdateCommands()
    {
        RefreshAllCommands();
    }

    /// <summary>
    /// The action runs inline when already on the dispatcher thread. Otherwise it is queued
    /// asynchronously, and the caller does not wait for it.
    /// </summary>
    private void RunOnUiThread(Action action)
    {
        if (_dispatcher.CheckAccess())
        {
            action();
        }
        else
        {
            _dispatcher.BeginInvoke(action);
        }
    }

    /// <summary>
    /// GetActive is queried once per alarm. The == true comparison turns a missing handling service
    /// (null) into false.
    /// </summary>
    private AlarmItemViewModel CreateItem(SDM.Core.Models.Alarm alarm)
    {
        var canHandle = _alarmHandlingService?.GetActive().Any(item =>
            item.AlarmOccurrenceId == alarm.Id
            && item.Status == SDM.Core.Models.AlarmHandlingStatus.Pending) == true;
        return new AlarmItemViewModel(alarm, canHandle);
    }

    /// <summary>
    /// Clear followed by per-item Add raises one Reset notification plus one Add per item. The
    /// source is enumerated here, so deferred projections run during the replacement.
    /// </summary>
    private static void ReplaceCollection<T>(
        ObservableCollection<T> collection,
        IEnumerable<T> items)
    {
        collection.Clear();
        foreach (var item in items)
        {
            collection.Add(item);
        }
    }

    /// <summary>
    /// Holds one statistics tile; the value is a preformatted string and the accent is a hex colour
    /// string.
    /// </summary>
    public sealed class StatisticCardViewModel
    {
        public StatisticCardViewModel(string title, string value, string accentBrush)
        {
            Title = title;
            Value = value;
            AccentBrush = accentBrush;
        }

        public string Title { get; }
        public string Value { get; }
        public string AccentBrush { get; }
    }

    /// <summary>
    /// Holds one row of the top-alarms list: an alarm id, its episode count, and its highest level
    /// name.
    /// </summary>
    public sealed class TopAlarmItemViewModel
    {
        public TopAlarmItemViewModel(string alarmId, int count, string highestLevel)
        {
            AlarmId = alarmId;
            Count = count;
            HighestLevel = highestLevel;
        }

        public string AlarmId { get; }
        public int Count { get; }
        public string HighestLevel { get; }
    }
}
