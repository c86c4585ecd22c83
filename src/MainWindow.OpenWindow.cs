using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Speech.Synthesis;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;

namespace AlnoLio;

/// <summary>A browser window (like a Chrome/Opera window). It holds one or more tabs, with an address bar, Back/Forward/Reload/Auto-refresh/Home, a bookmarks bar, side pages, a phone panel, a calendar, calls, an AI helper and a VPN button. Several windows can be open at once, and a private window keeps nothing.</summary>
public partial class MainWindow : Window
{
    // ---- windows: several browser windows can be open at once ----

    /// <summary>Open another browser window. urls null = a default window; urls given = that window starts with those tabs (a popup link, or restoring a saved session); saved gives the new window back its saved setup. place is the window's spot and size.</summary>
    internal static MainWindow OpenWindow(bool isPrivate, List<string>? urls = null, string? place = null, SavedWindow? saved = null)
    {
        // Shown before it is returned, so every caller gets a window that is already on screen.
        var win = new MainWindow(isPrivate, urls, place, saved);
        win.Show();
        return win;
    }

    private void BringForward()
    {
        // Activate does not undo a minimise by itself, so the window is restored first.
        if (WindowState == WindowState.Minimized) SystemCommands.RestoreWindow(this);
        Activate();
    }

    /// <summary>
    /// The tab is looked up through its own window, which may not be the one running this code.
    /// </summary>
    private static void FocusTab(BrowserTab tab)
    {
        if (!TabAlive(tab)) return;   // it closed: do not take the search box with us
        tab.Win.BringForward();       // its window comes to the front
        tab.Win.Activate(tab);        // and its tab
    }

    /// <summary>Common setup for every window as it opens: add it to the list, remember it, and give it its spot. place is this window's spot and size; without one (or with one that cannot be used), a first window comes back where it was left and any later one cascades along from the newest window already open.</summary>
    private void JoinWindows(string? place)
    {
        // Read before this window joins the lists, so it can never name this window; null for the
        // first window of the run.
        var beside = RecentWindow();
        _windows.Add(this);
        _recent.Add(this);
        // Each activation moves the window to the end of _recent, so the end is always the one
        // used most lately.
        Activated += (_, __) => { _recent.Remove(this); _recent.Add(this); };
        // ApplyPlacement returning false means the given spot could not be used, and the default
        // placement applies instead.
        if (place == null || !ApplyPlacement(place))
        {
            if (beside is null) RestorePlacement(); else CascadeFrom(beside);
        }
        KeepOnScreen();
        if (IsPrivateWindow) MarkPrivate();
        // Called for every window, since the count the tips depend on has just changed.
        ShowCloseTips();
    }

    /// <summary>Give a private window its own look, so it is never mistaken for a normal one.</summary>
    private void MarkPrivate()
    {
        var purple = new SolidColorBrush(Color.FromRgb(0x3B, 0x24, 0x6E));
        RootBorder.Background = purple;
        TitleBarPanel.Background = purple;
        PrivateBadge.Text = "Private window";
        PrivateBadge.ToolTip = "Private window: no history is kept, nothing is saved, and sign-ins and cookies are forgotten when you close it";
        Title = "Bothy (Private)";
    }

    /// <summary>The close button's tooltip: with several windows open, it says the click closes just the one you are in.</summary>
    private static void ShowCloseTips()
    {
        foreach (var w in _windows)
            w.WinCloseButton.ToolTip = _windows.Count > 1 ? "Close this window (and its tabs)" : "Close the browser (all tabs)";
    }

    /// <summary>One window has just closed. The last one shuts the browser down; otherwise the windows left get their close tips and the session and window spots are saved.</summary>
    private void OnWindowClosed()
    {
        // Removed before anything else, so the count below leaves this window out and _recent
        // never hands back a closed window.
        _windows.Remove(this);
        _recent.Remove(this);
        foreach (var t in _tabs.ToList())   // free their WebView2 pages: leaving the window is enough for some, but not guaranteed for all
        {
            // An exception from one tab is swallowed, so the rest are still disposed.
            try { t.View.Dispose(); } catch { }
        }
        _tabs.Clear();
        // Only the last window does the app-wide cleanup.
        if (_windows.Count == 0)
        {
            StopVpn();                // the VPN helper must not be left running
            SaveHistoryNow();         // a history change inside the save delay ends with the last window
            ClosePhone();             // the phone bar's pages go with it
            // While _restarting is set, closing the last window does not end the application.
            if (!_restarting) Application.Current.Shutdown();
        }
        else
        {
            ShowCloseTips();          // the one that is left may be the only one again
            // Saved after the removal above, so the session holds only the windows still open.
            SaveSession();
            SaveAllPlacements();      // the windows still open come back where they were left
        }
    }

    /// <summary>Close the whole browser: ask once about all the tabs in every window, then close the other windows and this one.</summary>
    private void ExitBrowser()
    {
        var windows = _windows.ToList();                            // the close handlers change the list as it goes
        // One question covers every tab in every window, not one question per window.
        if (!OkToCloseTabs(windows.Sum(w => w._tabs.Count), windows.Count)) return;
        SaveSession();
        SaveAllPlacements();                                        // the other windows come back where they were left, as at any close
        _appEnding = true;                                          // the last-window exits ask for none of their own
        // _closeAllowed is set before each Close. An exception from one window is swallowed so the
        // others still close.
        foreach (var w in windows.Where(w => !ReferenceEquals(w, this))) { w._closeAllowed = true; try { w.Close(); } catch { } }
        CloseBrowser();                                             // this window with its normal close sequence
    }

    /// <summary>What is open right now, window by window (for when the session is saved): a window with nothing restorable in is left out, and a private window or tab is never saved. everyPage keeps every tab that has a page open; otherwise only pages worth recording are kept.</summary>
    private static List<SavedWindow>? WindowsNow(bool everyPage = false)
    {
        // A window that is already going away is not saved.
        var wins = _windows.Where(w => !w.IsPrivateWindow && !w._goingAway).ToList();
        // Null, not an empty list, when no window qualifies.
        if (wins.Count == 0) return null;
        // Windows are built first and then dropped if none of their tabs qualified.
        return wins.Select(w =>
        {
            // Private tabs are skipped even in a normal window. everyPage keeps any non-empty
            // source.
            var tabs = w._tabs.Where(t => !t.IsPrivate && (everyPage ? !string.IsNullOrEmpty(t.View.CoreWebView2?.Source) : Recordable(t.View.CoreWebView2?.Source))).ToList();
            // Full is set only for a window in a layout and is null otherwise.
            return new SavedWindow { Urls = tabs.Select(SavedUrl).ToList(), Place = w.PlaceString(), Layout = w.LayoutSpec(), Boxes = w.LayoutBoxes(tabs), BoxTabs = w.LayoutBoxTabs(tabs),
                Full = w.InLayout ? tabs.Select(t => t.FullSel).ToList() : null, Refresh = RefreshList(tabs) };
        }).Where(s => s.Urls.Count > 0).ToList();
    }

    /// <summary>Read a saved session: the current per-window format or the old flat list of sites from before windows could be remembered (one window).</summary>
    private static List<SavedWindow> ReadSavedWindows(string json)
    {
        // Blank or whitespace-only text gives no windows and is not parsed.
        if (string.IsNullOrWhiteSpace(json)) return new List<SavedWindow>();
        // A JSON null gives an empty list. Windows with no URLs are dropped.
        try { return (JsonSerializer.Deserialize<List<SavedWindow>>(json) ?? new()).Where(w => w.Urls.Count > 0).ToList(); } catch { }   // not this format: try the old one
        try
        {
            var urls = JsonSerializer.Deserialize<List<string>>(json) ?? new();
            // An empty old list gives no window, rather than a window with no tabs.
            return urls.Count > 0 ? new List<SavedWindow> { new SavedWindow { Urls = urls } } : new List<SavedWindow>();
        }
        catch { return new List<SavedWindow>(); }
    }
}
