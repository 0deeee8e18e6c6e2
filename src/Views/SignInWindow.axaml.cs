using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Waypoint.Services;

namespace Waypoint.Views;

// Small, centered, non-resizable — sign-in shouldn't be a full-size window.
// Username + password + Sign In.
public partial class SignInWindow : Window
{
    /// <summary>
    /// Layout, bindings and the register link's click wiring are declared in SignInWindow.axaml;
    /// this class only supplies that handler.
    /// </summary>
    public SignInWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Keep this URL in step with the tooltip on the "Request one" button.
    /// </summary>
    private void OnRegister(object? sender, RoutedEventArgs e) => Web.Open("https://accounts.example/register");
}
