/*
 * Keeps at most one alarm detail dialog open. The first call creates and shows it. Later calls add
 * or update the alarm in the same view model and bring the window forward.
 */
using System;
using System.Diagnostics;
using System.Windows;
using Plugin.Platform.Alarm.Wpf.ViewModels;
using Plugin.Platform.Alarm.Wpf.Views;
using SDM.Core.Abstractions;
using SDM.Core.Models;

namespace Plugin.Platform.Alarm.Services;

/// <summary>Single co-hot alarm dialog with append-on-raise.</summary>
public sealed class AlarmDialogCoordinator
{
    private readonly ILogService _logger;
    /// <summary>
    /// These two fields are set and cleared only inside dispatcher callbacks and the window's
    /// Closed handler.
    /// </summary>
    private AlarmDetailDialog? _window;
    private AlarmDetailDialogViewModel? _viewModel;

    public AlarmDialogCoordinator(ILogService logger)
    {
        _logger = logger;
    }

    public void ShowOrAppend(SDM.Core.Models.Alarm alarm, bool isBlockingStop)
    {
        System.Windows.Threading.Dispatcher? dispatcher = Application.Current?.Dispatcher;
        // With no WPF application or dispatcher, the alarm is silently not shown.
        if (dispatcher is null)
        {
            return;
        }

        // BeginInvoke queues the work on the UI thread and returns at once, so callers on any
        // thread do not wait for the dialog.
        dispatcher.BeginInvoke(new Action(() =>
        {
            try
            {
                if (_window is null)
                {
                    var vm = new AlarmDetailDialogViewModel();
                    vm.AddOrUpdate(alarm, isBlockingStop);
                    var dlg = new AlarmDetailDialog(vm)
                    {
                        Owner = Application.Current?.MainWindow
                    };
                    // Clearing the fields on close lets the next call build a fresh dialog instead
                    // of appending to a closed one.
                    dlg.Closed += (_, _) =>
                    {
                        _window = null;
                        _viewModel = null;
                    };
                    _window = dlg;
                    _viewModel = vm;
                    dlg.Show();
                }
                else
                {
                    _viewModel!.AddOrUpdate(alarm, isBlockingStop);
                    _window.Activate();
                }
            }
            catch (Exception ex)
            {
                // Dropping the references after a failure makes the next call start a new dialog.
                // The error is only logged at debug level.
                _window = null;
                _viewModel = null;
                _logger.Debug($"[AlarmDialog] show/append failed: {ex.Message}");
            }
        }));
    }
}
