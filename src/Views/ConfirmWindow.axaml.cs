/*
 * A confirmation dialog that shows caller-supplied text and records whether the user confirmed
 * before it closes.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Waypoint.Views;

public partial class ConfirmWindow : Window
{
    /// <summary>
    /// Stays false if the window closes without either button, since only OnConfirm sets it true.
    /// </summary>
    public bool Confirmed { get; private set; }

    public ConfirmWindow() => InitializeComponent();

    /// <summary>
    /// Chains to the parameterless constructor so the named controls exist before their text is
    /// assigned.
    /// </summary>
    public ConfirmWindow(string heading, string body, string confirmLabel) : this()
    {
        Heading.Text = heading;
        Body.Text = body;
        ConfirmButton.Content = confirmLabel;
    }

    private void OnConfirm(object sender, RoutedEventArgs e)
    {
        Confirmed = true;
        Close();
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        Confirmed = false;
        Close();
    }
}
