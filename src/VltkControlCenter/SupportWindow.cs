/*
 * A WPF window built entirely in code that shows a support conversation fetched through
 * LicenseManager.AccountApiAsync and lets the user post new messages. RefreshAsync rebuilds the
 * message list from the response array when the window loads and then every five seconds.
 * SendAsync posts the trimmed text and then refreshes. The _loading and _sending flags stop
 * refreshes from overlapping and sends from repeating, and errors from either method are written
 * to _status rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using App.Resources;
using VltkControlCenter.Licensing;

namespace VltkControlCenter;

public sealed class SupportWindow : Window
{
    private readonly LicenseManager _manager;
    private readonly StackPanel _messages = new();
    /// <summary>
    /// MaxLength caps what the user can type at 2000 characters.
    /// </summary>
    private readonly TextBox _messageBox = new()
    {
        MinHeight = 90,
        MaxLength = 2000,
        AcceptsReturn = true,
        TextWrapping = TextWrapping.Wrap,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto
    };
    private readonly TextBlock _status = new() { Foreground = Brushes.OrangeRed, TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Ticks on the UI thread. The timer is started only after the first refresh finishes and is
    /// stopped on Closed.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(5) };
    /// <summary>
    /// Set for the duration of RefreshAsync, so a slow request is not overlapped by the next tick.
    /// </summary>
    private bool _loading;
    private bool _sending;

    public SupportWindow(LicenseManager manager)
    {
        _manager = manager;
        Title = StringTable.CachedString124();
        Width = 620; Height = 630; MinWidth = 480; MinHeight = 450;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(16, 22, 32));
        Foreground = Brushes.White;
        var root = new DockPanel { Margin = new Thickness(22) }; Content = root;
        var header = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };
        header.Children.Add(new TextBlock { Text = StringTable.CachedString125(), FontSize = 19, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Color.FromRgb(254, 243, 199)) });
        header.Children.Add(new TextBlock { Text = StringTable.CachedString126(), Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap });
        DockPanel.SetDock(header, Dock.Top); root.Children.Add(header);
        var composer = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        _messageBox.Background = new SolidColorBrush(Color.FromRgb(9, 17, 27)); _messageBox.Foreground = Brushes.White; _messageBox.BorderBrush = new SolidColorBrush(Color.FromRgb(251, 191, 36));
        composer.Children.Add(_messageBox); composer.Children.Add(_status);
        var send = new Button { Content = StringTable.CachedString127(), Padding = new Thickness(14, 8, 14, 8), Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = HorizontalAlignment.Right, Background = new SolidColorBrush(Color.FromRgb(180, 83, 9)), Foreground = Brushes.White };
        send.Click += async (_, _) => await SendAsync(send); composer.Children.Add(send);
        DockPanel.SetDock(composer, Dock.Bottom); root.Children.Add(composer);
        // The scroll viewer is added last and without a dock, so it fills the space between the
        // header and the composer.
        var scroll = new ScrollViewer { Content = _messages, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }; root.Children.Add(scroll);
        Loaded += async (_, _) => { await RefreshAsync(); _messageBox.Focus(); _timer.Start(); }; _timer.Tick += async (_, _) => await RefreshAsync(); Closed += (_, _) => _timer.Stop();
    }

    private async System.Threading.Tasks.Task RefreshAsync()
    {
        // A call made while a refresh is running returns at once instead of queuing. This includes
        // the refresh after a send, in which case the new message shows on a later tick.
        if (_loading) return; _loading = true;
        try
        {
            using var response = await _manager.AccountApiAsync(StringTable.CachedString402(), null, true);
            // The list is cleared only after the request returns, so a failed request keeps the
            // old messages. A failure while reading one item leaves the list partly rebuilt.
            _messages.Children.Clear();
            foreach (var item in response.RootElement.GetProperty(StringTable.CachedString403()).EnumerateArray())
            {
                // One field compared to a fixed value marks a message as admin. Admin bubbles are
                // blue and indented 75 from the left, and the others are indented 75 from the
                // right.
                var admin = item.GetProperty(StringTable.CachedString404()).GetString() == StringTable.CachedString405();
                var bubble = new Border { Background = new SolidColorBrush(admin ? Color.FromRgb(18, 56, 83) : Color.FromRgb(20, 31, 47)), BorderBrush = new SolidColorBrush(admin ? Color.FromRgb(29, 135, 175) : Color.FromRgb(52, 65, 88)), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(10), Margin = admin ? new Thickness(75, 4, 0, 4) : new Thickness(0, 4, 75, 4) };
                var stack = new StackPanel(); stack.Children.Add(new TextBlock { Text = admin ? StringTable.CachedString407() : StringTable.CachedString406(), FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(admin ? Color.FromRgb(127, 247, 255) : Color.FromRgb(253, 224, 71)) });
                stack.Children.Add(new TextBlock { Text = item.GetProperty(StringTable.CachedString408()).GetString(), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
                // A missing or null timestamp makes DateTimeOffset.Parse throw, and the whole
                // refresh ends in the catch.
                stack.Children.Add(new TextBlock { Text = DateTimeOffset.Parse(item.GetProperty(StringTable.CachedString409()).GetString()!).ToLocalTime().ToString(StringTable.CachedString410()), FontSize = 11, Foreground = new SolidColorBrush(Color.FromRgb(148,163,184)), Margin = new Thickness(0, 6, 0, 0) });
                bubble.Child = stack; _messages.Children.Add(bubble);
            }
            // An empty array shows placeholder text instead of a blank panel.
            if (_messages.Children.Count == 0) _messages.Children.Add(new TextBlock { Text = StringTable.CachedString411(), TextWrapping = TextWrapping.Wrap });
            // Reset on success, which clears any earlier error message.
            _status.Text = StringTable.CachedString15();
        }
        catch (Exception ex) { _status.Text = ex.Message; }
        finally { _loading = false; }
    }

    private async System.Threading.Tasks.Task SendAsync(Button send)
    {
        // Whitespace-only text or a send already in progress returns without posting. The button
        // stays disabled until the post and refresh finish.
        var text = _messageBox.Text.Trim(); if (text.Length == 0 || _sending) return; _sending = true; send.IsEnabled = false;
        try
        {
            // The body uses the same key that RefreshAsync reads each message's text from.
            using var document = await _manager.AccountApiAsync(
                StringTable.CachedString412(),
                new Dictionary<string, object?>
                {
                    [StringTable.CachedString408()] = text
                },
                true);
            // Cleared only after the post succeeds, so a failed send keeps the text for another
            // try.
            _messageBox.Clear();
            await RefreshAsync();
        }
        catch (Exception ex) { _status.Text = ex.Message; }
        finally { _sending = false; send.IsEnabled = true; }
    }
}
