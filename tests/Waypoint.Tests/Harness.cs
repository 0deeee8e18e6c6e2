global using Xunit;
using System.Net;
using System.Reflection;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Controls.Documents;
using Avalonia.Headless;
using Avalonia.Layout;
using Avalonia.Logging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Waypoint.Services;
using Waypoint.ViewModels;
using Waypoint.Views;


[assembly: AvaloniaTestApplication(typeof(Waypoint.Tests.TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Waypoint.Tests;

/// <summary>The real App, on Avalonia's headless platform.</summary>
public static class TestApp
{
    /// <summary>The desktop lifetime App runs on, as under Program.</summary>
    public static readonly TestDesktop Desktop = new();

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions())
        .AfterSetup(builder =>
        {
            Logger.Sink = BindingErrors.Instance;
            Window.WindowOpenedEvent.AddClassHandler<Window>((window, _) => Desktop.Open.Add(window));
            Window.WindowClosedEvent.AddClassHandler<Window>((window, _) => Desktop.Open.Remove(window));
            // The headless session leaves no lifetime, and the setter is closed once set up.
            typeof(Application).GetFields(BindingFlags.NonPublic | BindingFlags.Instance)
                .First(f => f.FieldType == typeof(Avalonia.Controls.ApplicationLifetimes.IApplicationLifetime)).SetValue(builder.Instance, Desktop);
        });
}

/// <summary>
/// A desktop lifetime that lists the open windows and notes a shutdown without ending the
/// dispatcher the other tests run on.
/// </summary>
public sealed class TestDesktop : ClassicDesktopStyleApplicationLifetime, IControlledApplicationLifetime
{
    public readonly List<Window> Open = [];
    public int? ShutdownCode { get; set; }
    void IControlledApplicationLifetime.Shutdown(int exitCode) => ShutdownCode = exitCode;
}

/// <summary>Collects what the bindings report, so a test that shows a window sees a wrong name.</summary>
public sealed class BindingErrors : ILogSink
{
    public static readonly BindingErrors Instance = new();
    public readonly List<string> Seen = [];
    public bool IsEnabled(LogEventLevel level, string area) => level >= LogEventLevel.Warning && area == LogArea.Binding;
    public void Log(LogEventLevel level, string area, object? source, string template) => Log(level, area, source, template, []);
    public void Log(LogEventLevel level, string area, object? source, string template, params object?[] values)
    {
        lock (Seen) Seen.Add(template + " " + string.Join(", ", values));
    }
}

/// <summary>
/// The hub stand-in from stubs/hub with data of the test's own on free ports, the game stand-in
/// from stubs/game beside it, and a fresh WAYPOINT_HOME whose settings point at this hub.
/// </summary>
public sealed class TestHub : IAsyncDisposable
{
    public static readonly string Repo = FindRepo();
    public string Folder { get; } = Directory.CreateTempSubdirectory("waypoint-test-").FullName;
    public string Url { get; }
    public string Home => Path.Combine(Folder, "home");
    public string DataPath => Path.Combine(Folder, "hub.json");
    /// <summary>What the game stand-in said it was given.</summary>
    public string GameLog => Path.Combine(Folder, "game.log");
    public JsonObject Data { get; }
    private readonly WebApplication _app;

    private TestHub(Action<JsonObject>? edit)
    {
        Url = $"http://127.0.0.1:{FreePort()}";
        var gamePort = FreePort();
        var game = Path.Combine(Folder, "game");
        Directory.CreateDirectory(game);
        foreach (var file in Directory.GetFiles(Path.Combine(Repo, "stubs", "game")))
        {
            File.Copy(file, Path.Combine(game, Path.GetFileName(file)));
        }
        File.WriteAllText(Path.Combine(game, "MAIN.DAT"), $"game stand-in settings\naddress=0.0.0.0\nport={gamePort}\n");

        Data = JsonNode.Parse(File.ReadAllText(Path.Combine(Repo, "stubs", "hub", "hub.json")))!.AsObject();
        Data["gamePort"] = gamePort;
        foreach (var entry in Data["games"]!.AsArray())
        {
            entry!["folder"] = "game";
        }
        edit?.Invoke(Data);
        Save();

        Environment.SetEnvironmentVariable("WAYPOINT_HOME", Home);
        Environment.SetEnvironmentVariable("WAYPOINT_GAME_SECONDS", "1");
        Environment.SetEnvironmentVariable("WAYPOINT_GAME_LOG", GameLog);
        Directory.CreateDirectory(Home);
        File.WriteAllText(Path.Combine(Home, "waypoint.settings.json"),
            new JsonObject { ["server"] = Url, ["updateFeed"] = Url + "/feed.json" }.ToJsonString());

        _app = HubServer.Build(["--urls", Url, "--data", DataPath]);
    }

    public static async Task<TestHub> StartAsync(Action<JsonObject>? edit = null)
    {
        var hub = new TestHub(edit);
        await hub._app.StartAsync();
        return hub;
    }

    /// <summary>Writes Data back; the hub reads its games and update afresh.</summary>
    public void Save() => File.WriteAllText(DataPath, Data.ToJsonString());

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();

    /// <summary>A server of the test's own, for replies the hub stand-in never gives.</summary>
    public static async Task<WebApplication> Fake(Action<WebApplication> map)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{FreePort()}");
        var app = builder.Build();
        map(app);
        await app.StartAsync();
        return app;
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static string FindRepo()
    {
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "Waypoint.slnx")))
        {
            dir = Path.GetDirectoryName(dir)!;
        }
        return dir;
    }
}

public static class Ui
{
    /// <summary>Lets the dispatcher and the network run until the condition holds.</summary>
    public static async Task Until(Func<bool> condition, string what, int seconds = 10)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("Waited for " + what);
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
    }

    /// <summary>A model signed in the way the sign-in form does it, with its live feed up.</summary>
    public static async Task<MainViewModel> SignedIn(string account = "alice")
    {
        var model = new MainViewModel { SignInAccount = account, SignInPassword = account + "-pass" };
        await model.SubmitSignInCommand.ExecuteAsync(null);
        await Until(() => model.IsServerOnline, "the live feed");
        await model.RefreshGamesAsync();
        return model;
    }

    /// <summary>Every piece of text a window shows now, once laid out.</summary>
    public static List<string> Texts(Visual root)
    {
        Dispatcher.UIThread.RunJobs();
        (root as Layoutable)?.UpdateLayout();
        Dispatcher.UIThread.RunJobs();
        return root.GetVisualDescendants().Where(v => v.IsEffectivelyVisible).Select(v => v switch
        {
            TextBlock { Inlines.Count: > 0 } t => string.Concat(t.Inlines.OfType<Run>().Select(r => r.Text)),
            TextBlock t => t.Text,
            TextBox t => t.Text,
            _ => null,
        }).OfType<string>().ToList();
    }

    /// <summary>Runs App's start-up as Program does, on a desktop lifetime of the test's own.</summary>
    public static TestDesktop StartApp(params string[] args)
    {
        var desktop = TestApp.Desktop;
        desktop.Args = args;
        desktop.MainWindow = null;
        desktop.ShutdownCode = null;
        Application.Current!.OnFrameworkInitializationCompleted();
        Dispatcher.UIThread.RunJobs();
        return desktop;
    }

    /// <summary>From App's start to the main window: Not now on the welcome, then the sign-in form.</summary>
    public static async Task<MainWindow> SignInThroughApp(TestDesktop desktop, string account = "alice")
    {
        if (desktop.MainWindow is WelcomeWindow welcome) Click(Button(welcome, "NOT NOW"));
        var form = (SignInWindow)desktop.MainWindow!;
        var boxes = form.GetVisualDescendants().OfType<TextBox>().ToList();
        boxes[0].Text = account;
        boxes[1].Text = account + "-pass";
        Button(form, "SIGN IN").Command!.Execute(null);
        await Until(() => desktop.MainWindow is MainWindow, "the main window");
        return (MainWindow)desktop.MainWindow!;
    }

    /// <summary>Presses a button: its command, or its click handlers.</summary>
    public static void Press(Button button)
    {
        if (button.Command is { } command) command.Execute(button.CommandParameter);
        else Click(button);
    }

    /// <summary>Installs the selected game and starts it; done once the hub counts the account in it.</summary>
    public static async Task<Task> Playing(MainViewModel model, TestHub hub)
    {
        if (!model.IsSelectedGameInstalled) await model.InstallCommand.ExecuteAsync(null);
        var play = model.PrimaryCommand.ExecuteAsync(null);
        var api = new WaypointApi(WaypointSettings.Load());
        for (var tries = 0; (await api.GetStatusAsync())?.Games.Values.Sum() is not > 0; tries++)
        {
            if (tries > 200) throw new TimeoutException("Waited for the game joining the hub");
            await Task.Delay(25);
        }
        return play;
    }

    /// <summary>Presses a button the way a click does.</summary>
    public static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));

    public static T Find<T>(Visual root, Func<T, bool>? match = null) where T : Visual
        => root.GetVisualDescendants().OfType<T>().First(v => match?.Invoke(v) ?? true);

    public static Button Button(Visual root, string text)
        => Find<Button>(root, b => b.Content as string == text || Texts(b).Contains(text));
}
