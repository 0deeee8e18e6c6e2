/*
 * Shows a first-run dialog that offers either a fresh install or an update, depending on
 * FirstRun.IsAlreadyInstalled, and records the user's choice. After the window closes, the caller
 * reads Accepted and the two checkbox options.
 */
using Avalonia.Controls;
using Waypoint.Services;

namespace Waypoint.Views;

public partial class WelcomeWindow : Window
{
    public bool Accepted { get; private set; }
    /// <summary>
    /// IsChecked is nullable, so comparing with true treats an unset or indeterminate box as
    /// unchecked.
    /// </summary>
    public bool DesktopShortcut => DesktopOption.IsChecked == true;
    public bool StartWithWindows => StartupOption.IsChecked == true;

    public WelcomeWindow()
    {
        InitializeComponent();
        if (FirstRun.IsAlreadyInstalled)
        {
            Title = "Update Waypoint";
            Intro.Text = "Waypoint is already installed on this PC. Continuing replaces it with this version and leaves your account, settings and games alone.";
            TargetLine.Text = "The copy in " + FirstRun.InstallFolder + " will be replaced";
            ContinueButton.Content = "UPDATE";
        }
        else
        {
            // The fresh-install branch keeps the title and intro text set in the markup.
            TargetLine.Text = "Waypoint will be copied to " + FirstRun.InstallFolder;
            ContinueButton.Content = "CONTINUE";
        }
    }

    private void OnContinue(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        Accepted = true;
        Close();
    }

    /// <summary>
    /// Closing the window any other way also leaves Accepted false, because only these two handlers
    /// set it.
    /// </summary>
    private void OnSkip(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        Accepted = false;
        Close();
    }
}
