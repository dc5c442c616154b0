/*
 * Alarm settings view that can be built bare, with DataContext left unset, or with a settings view
 * model assigned as its DataContext.
 */
using Plugin.Platform.Alarm.Wpf.ViewModels;
using SDM.UI.Foundation;
using System.Windows;

namespace Plugin.Platform.Alarm.Wpf.Views;

public partial class AlarmSettingsView : ThemedUserControl
{
    public AlarmSettingsView()
    {
        InitializeComponent();
    }

    public AlarmSettingsView(AlarmSettingsViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
