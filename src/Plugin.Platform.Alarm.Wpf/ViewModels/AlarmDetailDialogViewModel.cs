/*
 * Holds the open tabs of an alarm detail dialog, one tab per alarm id. AddOrUpdate replaces the
 * tab of an alarm already shown, comparing ids case-insensitively, or appends a new tab, and then
 * selects it. Closing the last tab, or closing all tabs, invokes RequestClose so the owner can
 * shut the dialog.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using SDM.UI.Foundation.Mvvm;

namespace Plugin.Platform.Alarm.Wpf.ViewModels;

public sealed partial class AlarmDetailDialogViewModel : ObservableObject
{
    public ObservableCollection<AlarmDetailTabViewModel> Tabs { get; } = new();

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private AlarmDetailTabViewModel? _selectedTab;

    public Action? RequestClose { get; set; }

    public void AddOrUpdate(SDM.Core.Models.Alarm alarm, bool isBlockingStop)
    {
        var tab = new AlarmDetailTabViewModel(new AlarmItemViewModel(alarm), isBlockingStop);
        var existing = Tabs.FirstOrDefault(t => string.Equals(t.AlarmId, alarm.AlarmId, StringComparison.OrdinalIgnoreCase));
        if (existing != null)
        {
            // Replacing in place keeps the tab's position, but the old tab instance is dropped, so
            // each update builds a fresh AlarmItemViewModel and loads the image again.
            Tabs[Tabs.IndexOf(existing)] = tab;
        }
        else
        {
            Tabs.Add(tab);
        }
        SelectedTab = tab;
    }

    [RelayCommand]
    private void CloseTab(AlarmDetailTabViewModel? tab)
    {
        tab ??= SelectedTab;
        if (tab == null) return;
        var index = Tabs.IndexOf(tab);
        Tabs.Remove(tab);
        if (Tabs.Count == 0)
        {
            RequestClose?.Invoke();
        }
        else if (SelectedTab == null)
        {
            // Example: with three tabs, closing index 2 leaves two, and Min(2, 1) selects index 1,
            // which is the new last tab.
            SelectedTab = Tabs[Math.Min(Math.Max(index, 0), Tabs.Count - 1)];
        }
    }

    [RelayCommand]
    private void CloseAll()
    {
        Tabs.Clear();
        RequestClose?.Invoke();
    }
}
