using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Waypoint.Services;
using Waypoint.ViewModels;

namespace Waypoint.Views;

/// <summary>
/// The launcher once signed in: games on the left, the selected game in the middle, players
/// and friends on the right, the lobby chat along the bottom.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>Set by App before it closes this window to quit, so the close is not asked about.</summary>
    public bool IsQuitting { get; set; }

    /// <summary>Whether there is a tray to hide into.</summary>
    public bool CanHideToTray { get; set; }

    public event Action? HideToTrayRequested;
    public event Action? QuitRequested;

    /// <summary>One messages window, kept hidden between uses.</summary>
    private MessagesWindow? _messages;

    public MainWindow()
    {
        InitializeComponent();

        DataContextChanged += (_, _) =>
        {
            if (Model is not { } model) return;
            model.ConversationRequested += ShowConversation;
            model.SignedOutOfAccount += CloseMessages;
        };
        // App makes a new window for each sign-in with the same model, so this one lets go of it.
        Closed += (_, _) =>
        {
            CloseMessages();
            if (Model is not { } model) return;
            model.ConversationRequested -= ShowConversation;
            model.SignedOutOfAccount -= CloseMessages;
        };
    }

    private MainViewModel? Model => DataContext as MainViewModel;

    private void ShowConversation(string account)
    {
        if (Model is not { } model) return;
        _messages ??= new MessagesWindow { DataContext = model.Messages };
        _messages.ShowConversation(account);
    }

    private void CloseMessages()
    {
        _messages?.CloseForGood();
        _messages = null;
    }

    private async void OnSettings(object? sender, RoutedEventArgs e)
    {
        if (Model is not { } model) return;
        await new SettingsWindow { DataContext = new SettingsViewModel(model) }.ShowDialog(this);
    }

    /// <summary>
    /// The X quits, hides to the tray or asks which, as the settings say. A quit from App, or a
    /// close after signing out, goes ahead.
    /// </summary>
    protected override void OnClosing(WindowClosingEventArgs e)
    {
        if (IsQuitting || Model is not { IsSignedIn: true })
        {
            base.OnClosing(e);
            return;
        }
        e.Cancel = true;
        ChooseCloseAsync();
    }

    private async void ChooseCloseAsync()
    {
        // The launcher's own settings, which the settings window changes as well.
        var settings = Model!.Settings;
        if (settings.CloseAsks)
        {
            var choice = new CloseChoiceWindow();
            await choice.ShowDialog(this);
            if (choice.Choice is null) return;
            settings.CloseBehaviour = choice.Choice;
            settings.Save();
        }

        if (settings.CloseToTray && CanHideToTray)
        {
            HideToTrayRequested?.Invoke();
            if (!settings.TrayNoticeAcknowledged)
            {
                var notice = new TrayNoticeWindow();
                notice.Acknowledged += () =>
                {
                    settings.TrayNoticeAcknowledged = true;
                    settings.Save();
                };
                notice.Show();
            }
            return;
        }

        QuitRequested?.Invoke();
    }
}
