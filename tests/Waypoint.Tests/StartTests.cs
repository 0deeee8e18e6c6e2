/*
 * Signs in through the visible SignInWindow form and checks the errors it shows and the session it
 * keeps. The test submits an empty form, then a wrong password, then the right one. It then checks
 * that the session is remembered under the account name and that no binding errors were recorded.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using Waypoint.Services;
using Waypoint.ViewModels;
using Waypoint.Views;


namespace Waypoint.Tests;

/// <summary>Starting, signing in and out, as the windows show it.</summary>
public class StartTests
{
    [AvaloniaFact]
    public async Task Signing_in_from_the_form_says_why_it_fails_then_remembers_the_session()
    {
        await using var hub = await TestHub.StartAsync();
        var model = new MainViewModel();
        var window = new SignInWindow { DataContext = model };
        window.Show();

        // With both boxes empty, the command reports the missing fields directly, without waiting.
        Ui.Button(window, "SIGN IN").Command!.Execute(null);
        Assert.Contains("Enter your account name and password.", Ui.Texts(window));

        // In visual order the first TextBox takes the account name and the second the password.
        var boxes = window.GetVisualDescendants().OfType<TextBox>().ToList();
        boxes[0].Text = "alice";
        boxes[1].Text = "wrong";
        Ui.Button(window, "SIGN IN").Command!.Execute(null);
        await Ui.Until(() => Ui.Texts(window).Contains("That account name or password is not right."), "the refusal");

        boxes[1].Text = "alice-pass";
        Ui.Button(window, "SIGN IN").Command!.Execute(null);
        await Ui.Until(() => model.IsSignedIn, "signing in");
        Assert.Equal("alice", RememberedSession.Load()?.Account);
        // This confirms the sign-in window's bindings raised no errors during the whole run.
        Assert.Empty(BindingErrors.Instance.Seen);
    }
}
