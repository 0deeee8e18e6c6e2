/*
 * Keeps the chat pane scrolled to its newest message and copies chat text to the clipboard. When
 * the data context becomes a MainViewModel, the view listens for changes to its ChatMessages, and
 * each change queues a scroll to the end. Both copy handlers format messages as "Sender: Text" and
 * share one clipboard helper.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Text;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Waypoint.ViewModels;

namespace Waypoint.Views;

public partial class GlobalChatView : UserControl
{
    public GlobalChatView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            if (DataContext is not MainViewModel vm)
                return;

            // Removing before adding keeps a single subscription when the same view model is
            // assigned again.
            vm.ChatMessages.CollectionChanged -= OnChatChanged;
            vm.ChatMessages.CollectionChanged += OnChatChanged;
        };
    }

    private void OnChatChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Background priority runs after pending layout, so ScrollToEnd sees the newly added item.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            this.FindControl<ScrollViewer>("ChatScroll")?.ScrollToEnd();
        }, Avalonia.Threading.DispatcherPriority.Background);
    }

    private async void OnCopyAll(object? sender, RoutedEventArgs e)
    {
        // Nothing is copied without a view model, a clipboard or any messages.
        if (DataContext is not MainViewModel vm || TopLevel.GetTopLevel(this)?.Clipboard is not IClipboard clipboard || vm.ChatMessages.Count == 0)
            return;

        var text = new StringBuilder();
        // Each message becomes its own line, in collection order.
        foreach (var message in vm.ChatMessages)
            text.AppendLine($"{message.Sender}: {message.Text}");
        await CopyAsync(clipboard, text.ToString());
    }

    private async void OnCopyLast(object? sender, RoutedEventArgs e)
    {
        // LastOrDefault gives null on an empty list, which fails the pattern and skips the copy.
        if (DataContext is not MainViewModel vm || TopLevel.GetTopLevel(this)?.Clipboard is not IClipboard clipboard
            || vm.ChatMessages.LastOrDefault() is not { } message)
            return;

        await CopyAsync(clipboard, $"{message.Sender}: {message.Text}");
    }

    private static async Task CopyAsync(IClipboard clipboard, string text)
    {
        var data = new Avalonia.Input.DataTransfer();
        data.Add(Avalonia.Input.DataTransferItem.CreateText(text));
        await clipboard.SetDataAsync(data);
    }
}
