using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace AlnoLio;

// The info bar above the page, and what a tab and the start page's tiles are kept as.
public partial class MainWindow
{
    /// <summary>The address kept for a tab (session, closed tabs, layouts). A tab opened in a
    /// container keeps it as a "container:ID:" prefix, so reopening it goes back into that
    /// container; a one-off container visit is kept as the plain address.</summary>
    static string SavedUrl(BrowserTab tab)
    {
        string url = tab.View.CoreWebView2?.Source ?? "";
        return tab.ContainerId is { } id && tab.ContainerOnceSite == null
            ? "container:" + id + ":" + url
            : url;
    }

    /// <summary>bookmarks.json for the start page: its tiles are the bookmarks, in the
    /// person's own order.</summary>
    static string TilesJson() => JsonSerializer.Serialize(_bookmarks
        .Where(b => b.Deleted == null)
        .Select(b => new { title = b.Title, url = b.Url }));

    /// <summary>Shows a bar on a tab; a tab has one bar at a time, so it replaces the last.</summary>
    void ShowBar(BrowserTab tab, string key, string text, params BarButton[] buttons) =>
        ShowBar(tab, new BarMessage(key, text, buttons));

    void ShowBar(BrowserTab tab, BarMessage m)
    {
        var old = tab.Bar;
        tab.Bar = m;
        (tab.Win ?? this).DrawBar();
        if (old != null && old != m) old.Dismissed?.Invoke();   // pushed aside unanswered
    }

    /// <summary>Takes down the tab's bar if it is of this kind.</summary>
    void ClearBar(BrowserTab tab, string key)
    {
        if (tab.Bar is { } m && m.Kind == key) TakeDown(tab, m, answered: false);
    }

    // Only if it's still the bar on show: one closed without an answer is told so.
    void TakeDown(BrowserTab tab, BarMessage m, bool answered)
    {
        if (tab.Bar != m) return;
        tab.Bar = null;
        (tab.Win ?? this).DrawBar();
        if (!answered) m.Dismissed?.Invoke();
    }

    /// <summary>Shows the active tab's bar, or hides the info bar when it has none.</summary>
    void DrawBar()
    {
        var tab = _active;
        var m = tab?.Bar;
        InfoBar.Child = null;
        // Full screen keeps the bar hidden; leaving it shows it again (SetFullScreen restores _fsInfo).
        var shown = m == null ? Visibility.Collapsed : Visibility.Visible;
        if (_fullScreen) _fsInfo = shown; else InfoBar.Visibility = shown;
        if (tab == null || m == null) return;

        var row = new DockPanel();
        var close = new Button { Content = "×", FontSize = 16, Padding = new Thickness(8, 0, 8, 0), Margin = new Thickness(6, 0, 0, 0),
            Background = Brushes.Transparent, BorderThickness = new Thickness(0), ToolTip = "Close", VerticalAlignment = VerticalAlignment.Center };
        close.Click += (_, _) => TakeDown(tab, m, answered: false);
        DockPanel.SetDock(close, Dock.Right);
        row.Children.Add(close);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        foreach (var b in m.Buttons)
        {
            var button = new Button { Content = b.Label, Padding = new Thickness(10, 2, 10, 2), Margin = new Thickness(6, 0, 0, 0) };
            // Down first, then the answer: what it does may put up a new bar, which must stay.
            button.Click += (_, _) => { TakeDown(tab, m, answered: true); b.Do(); };
            buttons.Children.Add(button);
        }
        DockPanel.SetDock(buttons, Dock.Right);
        row.Children.Add(buttons);
        row.Children.Add(new TextBlock { Text = m.Text, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });
        InfoBar.Child = row;
    }
}
