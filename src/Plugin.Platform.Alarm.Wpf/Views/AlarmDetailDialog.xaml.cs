/*
 * Dialog window for an alarm detail view model; it hands the model a RequestClose delegate so the
 * model can close the window itself.
 */
using Plugin.Platform.Alarm.Wpf.ViewModels;
using System.Windows;

namespace Plugin.Platform.Alarm.Wpf.Views;

public partial class AlarmDetailDialog : Window
{
    public AlarmDetailDialog(AlarmDetailDialogViewModel viewModel)
    {
        InitializeComponent();
        SDM.UI.Foundation.DwmWindowCorners.DisableRounding(this);
        DataContext = viewModel;
        viewModel.RequestClose = () => Close();
    }
}
