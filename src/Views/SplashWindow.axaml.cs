using Avalonia.Controls;

namespace Waypoint.Views;

/// <summary>Shown while Waypoint is starting.</summary>
public partial class SplashWindow : Window
{
    /// <summary>
    /// The status line binds to a DataContext property named SplashStatus without compiled bindings, so
    /// it stays empty until one is set.
    /// </summary>
    public SplashWindow()
    {
        InitializeComponent();
    }
}
