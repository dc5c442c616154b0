// Stand-in for the SDM SDK (SDM.UI.Foundation, the two WPF types): not SDM's code.
using System.Windows;
using System.Windows.Controls;

namespace SDM.UI.Foundation;

/// <summary>A user control that takes the host's theme; here a plain <see cref="UserControl"/>.</summary>
public class ThemedUserControl : UserControl
{
}

public static class DwmWindowCorners
{
    /// <summary>A window-manager call on the host; does nothing here.</summary>
    public static void DisableRounding(Window window)
    {
    }
}
