/*
 * Builds the view model's permission commands and sends every one down one audited path: the
 * handler goes to Run, which starts ExecuteAuditedAsync without waiting. That method refuses a
 * second run of a command name while one is in progress, and writes one security audit entry per
 * run that passes this guard. Commands are created on first read, so RefreshAllCommands reaches
 * only those already read.
 */
using System.Windows.Input;
using SDM.Core.Abstractions;
using SDM.UI.Foundation.Mvvm;

namespace Plugin.Platform.Alarm.Wpf.ViewModels;

/// <summary>
/// [PermissionCommand] 方法对应的命令：权限校验、防重入忙标志、安全审计留痕。
/// </summary>
internal sealed partial class AlarmManagementViewModel
{
    /// <summary>
    /// Keyed by method name, not by item, so acting on one alarm blocks the same action on any
    /// other alarm until it finishes.
    /// </summary>
    private readonly HashSet<string> _busyCommands = new(StringComparer.Ordinal);
    private PermissionCommand? _acknowledgeAllCommand;
    private PermissionCommand? _clearAllCommand;
    private PermissionCommand? _acknowledgeAlarmCommand;
    private PermissionCommand? _clearAlarmCommand;
    private PermissionCommand? _handleAlarmCommand;
    private PermissionCommand? _exportHistoryCommand;

    public ICommand AcknowledgeAllCommand => _acknowledgeAllCommand ??=
        Command(nameof(AcknowledgeAll), "Alarm.Ack", () => Completed(AcknowledgeAll), CanAcknowledgeAll);

    public ICommand ClearAllCommand => _clearAllCommand ??=
        Command(nameof(ClearAllAsync), "Alarm.Clear", ClearAllAsync, CanClearAll);

    public ICommand AcknowledgeAlarmCommand => _acknowledgeAlarmCommand ??=
        ItemCommand(nameof(AcknowledgeAlarm), "Alarm.Ack", item => Completed(() => AcknowledgeAlarm(item)));

    public ICommand ClearAlarmCommand => _clearAlarmCommand ??=
        ItemCommand(nameof(ClearAlarm), "Alarm.Clear", item => Completed(() => ClearAlarm(item)));

    /// <summary>
    /// With CancellationToken.None, a started handling or export cannot be cancelled through these
    /// commands.
    /// </summary>
    public ICommand HandleAlarmCommand => _handleAlarmCommand ??=
        ItemCommand(nameof(HandleAlarmAsync), "Alarm.Handle", item => HandleAlarmAsync(item, CancellationToken.None));

    public ICommand ExportHistoryCommand => _exportHistoryCommand ??=
        Command(nameof(ExportHistoryAsync), "System.Export", () => ExportHistoryAsync(CancellationToken.None), CanExportHistory);

    private void RefreshAllCommands()
    {
        _acknowledgeAllCommand?.RaiseCanExecuteChanged();
        _clearAllCommand?.RaiseCanExecuteChanged();
        _acknowledgeAlarmCommand?.RaiseCanExecuteChanged();
        _clearAlarmCommand?.RaiseCanExecuteChanged();
        _handleAlarmCommand?.RaiseCanExecuteChanged();
        _exportHistoryCommand?.RaiseCanExecuteChanged();
    }

    private PermissionCommand Command(string name, string permission, Func<Task> execute, Func<bool> canExecute)
        => new(_securityService, permission, () => Run(name, permission, execute), canExecute);

    private PermissionCommand ItemCommand(string name, string permission, Func<AlarmItemViewModel, Task> execute)
        => new PermissionCommand<AlarmItemViewModel>(_securityService, permission, item => Run(name, permission, () => execute(item)));

    /// <summary>
    /// Runs the action synchronously and returns a finished task; a thrown exception escapes the
    /// call itself, which ExecuteAuditedAsync still catches because it calls execute() inside its
    /// try.
    /// </summary>
    private static Task Completed(Action action)
    {
        action();
        return Task.CompletedTask;
    }

    private void Run(string name, string permission, Func<Task> execute)
        => AsyncUi.FireAndForget(() => ExecuteAuditedAsync(name, permission, execute), "AlarmManagement." + name);

    private async Task ExecuteAuditedAsync(string name, string permission, Func<Task> execute)
    {
        lock (_busyCommands)
        {
            // A busy name returns here, before the audit entry and outside the try, so it writes
            // no audit record and leaves the running call's name in place. For example, two quick
            // clicks on Clear all give one run and one audit entry.
            if (!_busyCommands.Add(name)) return;
        }

        // Starts as Success, with an empty username when there is no security service or no
        // signed-in user.
        var audit = new SecurityAuditEntry
        {
            Action = permission,
            Username = _securityService?.CurrentUser?.Username ?? string.Empty,
            Result = AuditResult.Success
        };
        try
        {
            await execute().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            audit.Result = AuditResult.Failed;
            audit.Detail = ex.Message;
            // Rethrown after recording, so the failure also reaches the task that Run hands to
            // AsyncUi.FireAndForget.
            throw;
        }
        finally
        {
            // The name is freed before the audit write, so the command can run again even if
            // logging fails; a failing audit log is swallowed so it cannot replace the command's
            // own exception.
            lock (_busyCommands) _busyCommands.Remove(name);
            try { _audit?.Log(audit); } catch { }
        }
    }
}
