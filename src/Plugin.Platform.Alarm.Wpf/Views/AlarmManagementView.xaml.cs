/*
 * Alarm management view; it only loads its XAML and sets no DataContext of its own.
 */
using SDM.UI.Foundation;

namespace Plugin.Platform.Alarm.Wpf.Views;

public partial class AlarmManagementView : ThemedUserControl
{
    public AlarmManagementView()
    {
        InitializeComponent();
    }
}
