/*
 * Entry point: sets up an Avalonia app for App with platform detection, the Inter font and trace
 * logging, then runs it.
 */
using System;
using Avalonia;

namespace Waypoint;

internal sealed class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
