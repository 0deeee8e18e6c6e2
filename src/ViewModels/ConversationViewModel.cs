using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Waypoint.Models;

namespace Waypoint.ViewModels;

/// <summary>One direct-message conversation. It sends and marks read through the
/// MessagesViewModel that holds it.</summary>
public partial class ConversationViewModel : ObservableObject
{
    private readonly MessagesViewModel _owner;

    public ConversationViewModel(string account, MessagesViewModel owner)
    {
        Account = account;
        _owner = owner;
    }

    public string Account { get; }

    public ObservableCollection<DirectMessageLine> Lines { get; } = new();

    /// <summary>Raised after a line is added, so the window can scroll to it.</summary>
    public event System.Action? MessageAppended;

    /// <summary>Whether this conversation is the one in front.</summary>
    [ObservableProperty] private bool isActive;

    [ObservableProperty] private bool online;

    [ObservableProperty] private string location = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUnread))]
    private int unread;

    public bool HasUnread => Unread > 0;

    [ObservableProperty] private string draft = "";

    public void Append(DirectMessageLine line)
    {
        Lines.Add(line);
        MessageAppended?.Invoke();
    }

    /// <summary>Puts the server's stored history in place of what is shown.</summary>
    public void Replace(IEnumerable<DirectMessageLine> lines)
    {
        Lines.Clear();
        foreach (var line in lines)
        {
            Lines.Add(line);
        }
        MessageAppended?.Invoke();
    }

    public Task MarkReadAsync()
    {
        Unread = 0;
        return _owner.MarkReadAsync(Account);
    }

    [RelayCommand]
    private async Task SendAsync()
    {
        // The server echoes the message back, and that echo is what adds it to Lines.
        var text = Draft.Trim();
        if (text.Length == 0)
        {
            return;
        }
        Draft = "";
        await _owner.SendDirectAsync(Account, text);
    }
}
