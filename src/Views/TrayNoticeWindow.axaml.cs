using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform;
using Avalonia.Threading;

namespace Waypoint.Views;

/// <summary>
/// The small note that appears over the tray when Waypoint tucks itself away -- the closest thing a tray
/// app has to saying hello. Transient and low-key, not a dialog: it stays put for a moment, sits where
/// your eye already is (the clock), and goes.
/// </summary>
public partial class TrayNoticeWindow : Window
{
    private static readonly TimeSpan Linger = TimeSpan.FromSeconds(15);

    private DispatcherTimer? _timer;

    /// <summary>Fired when the user asks not to see this again.</summary>
    public event Action? Acknowledged;

    public TrayNoticeWindow()
    {
        InitializeComponent();

        // Placed once the window has real bounds (SizeToContent) -- size is settled by then.
        Opened += (_, _) =>
        {
            MoveToCorner();
            _timer = new DispatcherTimer { Interval = Linger };
            _timer.Tick += (_, _) => Close();
            _timer.Start();
        };
        // It grows/shrinks as it fits its text, so keep it glued to the corner it belongs to.
        SizeChanged += (_, _) => MoveToCorner();
        // Stopping restarts the full fifteen seconds on exit, not the remaining time.
        PointerEntered += (_, _) => _timer?.Stop();              // don't vanish while being read
        PointerExited += (_, _) => _timer?.Start();
        Closed += (_, _) => { _timer?.Stop(); _timer = null; };
    }

    // Bottom-right of the working area of the screen the window is on, clear of the taskbar.
    private void MoveToCorner()
    {
        var screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
        if (screen == null) return;

        var area = screen.WorkingArea;          // pixels, excluding the taskbar
        // RenderScaling can read zero before the window is laid out, so fall back to the screen's
        // own scaling.
        var scale = RenderScaling > 0 ? RenderScaling : screen.Scaling;
        var size = PixelSize.FromSize(FrameSize ?? ClientSize, scale);
        // Twelve device-independent units, so at 1.5 scaling the gap is 18 pixels.
        var margin = (int)(12 * scale);

        // Math.Max keeps the left edge on screen when the window is wider than the working area.
        var x = Math.Max(area.X, area.X + area.Width - size.Width - margin);
        var y = Math.Max(area.Y, area.Y + area.Height - size.Height - margin);
        var target = new PixelPoint(x, y);
        // Skipping an unchanged position avoids a redundant move each time SizeChanged fires.
        if (Position != target) Position = target;
    }

    private void OnDoNotShowAgainChanged(object? sender, RoutedEventArgs e)
    {
        // Unchecking raises nothing, so the choice cannot be taken back from here.
        if (sender is CheckBox { IsChecked: true })
            Acknowledged?.Invoke();
    }

    private void OnDismiss(object? sender, RoutedEventArgs e) => Close();
}
