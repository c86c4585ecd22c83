using System.ComponentModel;
using System.Windows;
using Microsoft.Web.WebView2.Core;

namespace AlnoLio;

// The state of the app and of each window: which windows are open, how the app is ending,
// and how this window closes.
public partial class MainWindow : Window
{
    // ---- the app ----
    static readonly List<MainWindow> _windows = new();   // every open window, oldest first
    static readonly List<MainWindow> _recent = new();    // the same, last activated at the end (JoinWindows keeps the order)
    static bool _appStarted;      // the first window has been made: later ones skip the start-up work
    static bool _appEnding;       // Exit, a Windows log-off or a restart: nothing asks, nothing is saved over
    static bool _restarting;      // RestartBrowser: the new copy takes over, so the last window leaves the app running
    static bool _windowsEnding;   // Windows is logging off or shutting down: not a vote to close
    static Task<CoreWebView2Environment>? _env;   // one WebView2 environment for every window
    static CoreWebView2Profile? _normalProfile;   // the ordinary (not private, no container) profile, once a tab has made it
    internal static readonly List<string> LinksToOpen = new();   // links this copy was started with (App fills it)

    // ---- this window ----
    BrowserTab? _active;          // the tab showing (or the one in the active box)
    LayoutBox? _activeBox;        // in a layout, the box that new and switched-to tabs go into
    bool _goingAway;              // closing for sure: it no longer counts as open or in the saved session
    bool _closeAllowed;           // the close was asked for (title bar, Exit, last tab), not sent from outside
    bool _quietClose;             // closes without asking and is not remembered (its tabs went elsewhere)
    bool _fullScreen;             // F11 or a page's own full screen
    WindowState _fsState;         // what full screen came from, to go back to
    Rect _fsBounds;               // its normal spot and size then

    /// <summary>A layout is showing in this window: it has boxes (a layout always has two or more;
    /// going back to one tab clears them).</summary>
    bool InLayout => _boxes.Count > 0;

    /// <summary>The Closing handler: ask about the tabs, remember the window for reopening and save,
    /// unless the close needs none of that.</summary>
    private void OnClosingTidy(object? s, CancelEventArgs e)
    {
        // The whole app is going (Exit has asked once for every window, or Windows or a restart is ending it).
        bool ending = _appEnding || _windowsEnding || _restarting;
        if (!_quietClose && !ending && !OkToCloseTabs()) { e.Cancel = true; return; }
        bool others = _windows.Any(w => w != this && w.IsOpen);
        if (others && !_quietClose && !ending) RememberClosedWindow();
        // The last window is the session to come back to: save it while it still counts.
        // With others left, OnWindowClosed saves once this one has gone.
        if (!others) { SaveSession(); SaveAllPlacements(); }
        _goingAway = true;
    }

    /// <summary>Close this window the ordinary way, so OnClosingTidy and OnWindowClosed run as at any close.</summary>
    internal void CloseBrowser()
    {
        if (_goingAway) return;
        // Once the caller is done: it may be inside one of this window's own tab or page events.
        Dispatcher.BeginInvoke(() => { try { Close(); } catch { } });
    }
}
