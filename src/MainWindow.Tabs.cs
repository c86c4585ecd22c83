using System.Globalization;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;

namespace AlnoLio;

// What each tab gets as it is made: its container, popups, auto-refresh and file choosers;
// and the state of dragging a tab.
public partial class MainWindow
{
    // ---- containers ----

    /// <summary>The container an address opens in. "container:ID:URL" (what SavedUrl keeps for a tab
    /// in a container) opens in that one; otherwise a site the person has given a container opens
    /// in it just for that site ("once"), so leaving the site leaves the container.</summary>
    static (string? containerId, string? url, bool once) SplitContainerUrl(string? url)
    {
        if (url == null) return (null, null, false);
        if (url.StartsWith("container:"))
        {
            int colon = url.IndexOf(':', 10);
            if (colon > 10)
            {
                string id = url[10..colon], rest = url[(colon + 1)..];
                string? page = rest.Length > 0 ? rest : null;
                // A container deleted since: the page still opens, as an ordinary one.
                return ContainerById(id) != null ? (id, page, false) : (null, page, false);
            }
        }
        return SiteContainer(SiteKey(url)) is { } rule ? (rule, url, true) : (null, url, false);
    }

    /// <summary>The container a site (or the site it is part of) always opens in, if it still exists.</summary>
    static string? SiteContainer(string site)
    {
        if (site.Length == 0) return null;
        var id = S.ContainerSites.FirstOrDefault(kv => site == kv.Key || site.EndsWith("." + kv.Key)).Value;
        return ContainerById(id) != null ? id : null;
    }

    /// <summary>The WebView2 profile holding a container's cookies and logins.</summary>
    static string ProfileFor(string containerId) => "container-" + containerId;

    /// <summary>The container's colour, for the stripe along the top of its tabs; null for none.</summary>
    static Brush? StripeFor(BrowserTab tab)
    {
        if (ContainerById(tab.ContainerId) is not { } c) return null;
        try { return new SolidColorBrush((Color)ColorConverter.ConvertFromString(c.Colour)); }
        catch (FormatException) { return null; }
    }

    /// <summary>A tab going to a site that belongs in another container (or leaving the site it
    /// visited one for) opens that page in a tab of the right one instead.</summary>
    void SetUpContainerRules(BrowserTab tab)
    {
        if (tab.IsPrivate) return;   // containers live in the disk profile
        var core = tab.View.CoreWebView2;
        core.NavigationStarting += (_, e) =>
        {
            if (tab.ContainerId != null && tab.ContainerOnceSite == null) return;   // put in a container on purpose: it stays
            if (!e.Uri.StartsWith("http://") && !e.Uri.StartsWith("https://")) return;
            string site = SiteKey(e.Uri);
            if (site == tab.ContainerOnceSite) return;
            if (SiteContainer(site) == tab.ContainerId) return;
            e.Cancel = true;
            string url = e.Uri, from = core.Source ?? "";
            // A tab with nothing in it yet gives way to the new one.
            bool empty = from.Length == 0 || from == "about:blank" || from.StartsWith(StartUrl);
            var w = tab.Win;
            w.Dispatcher.BeginInvoke(async () =>
            {
                await w.NewTabAsync(url);
                if (empty && TabAlive(tab)) tab.Win.CloseTab(tab, false);
            });
        };
    }

    // ---- popups ----

    /// <summary>With popups blocked, one a page opens by itself (not from a click) is stopped and
    /// the bar offers it instead. True when it was stopped.</summary>
    bool BlockPopup(BrowserTab tab, CoreWebView2NewWindowRequestedEventArgs e)
    {
        string url = e.Uri, site = SiteKey(tab.View.CoreWebView2?.Source ?? "");
        if (!S.BlockPopups || e.IsUserInitiated || S.PopupAllowed.Contains(site)) return false;
        e.Handled = true;   // handled with no new window: nothing opens
        var buttons = new List<BarButton> { new("Open it", () => _ = tab.Win.NewTabAsync(url, tab.IsPrivate)) };
        if (site.Length > 0)   // the list Settings shows under "Sites allowed to open pop-ups"
            buttons.Add(new("Always allow on this site", () =>
            {
                S.PopupAllowed.Add(site); S.Save();
                _ = tab.Win.NewTabAsync(url, tab.IsPrivate);
            }));
        ShowBar(tab, "popup", (site.Length > 0 ? site : "This page") + " tried to open a pop-up. Bothy stopped it.", buttons.ToArray());
        return true;
    }

    // ---- auto-refresh ----

    static readonly Dictionary<BrowserTab, DispatcherTimer> _refreshTimers = new();
    static readonly (string label, int secs)[] RefreshChoices =
    {
        ("Off", 0), ("Every 30 seconds", 30), ("Every minute", 60), ("Every 5 minutes", 300),
        ("Every 15 minutes", 900), ("Every 30 minutes", 1800), ("Every hour", 3600),
    };

    // After an auto-refresh the page comes back where it was scrolled to.
    const string KeepPlaceScript = "if (window === top) addEventListener('load', () => { try { const y = sessionStorage.getItem('__ptRefreshY');" +
        " if (y !== null) { sessionStorage.removeItem('__ptRefreshY'); scrollTo(0, +y); } } catch (e) { } });";

    /// <summary>The tab menu's "Auto-refresh" submenu.</summary>
    MenuItem RefreshMenu(BrowserTab tab)
    {
        var state = new RefreshMenuState { tab = tab, main = this, list = new List<MenuItem>() };
        foreach (var (label, secs) in RefreshChoices) state.Add(label, secs);
        bool own = tab.RefreshSecs > 0 && !RefreshChoices.Any(state.IsCurrent);
        var ownItem = new MenuItem { Header = own ? $"Every {RefreshText(tab.RefreshSecs)} (your own time)…" : "Your own time…",
            IsCheckable = true, IsChecked = own };
        ownItem.Click += state.ChooseOwn_Click;
        state.list.Add(ownItem);
        var menu = new MenuItem { Header = "Auto-refresh" };
        foreach (var item in state.list) menu.Items.Add(item);
        return menu;
    }

    /// <summary>Refresh the tab every secs seconds (0 = stop). persist saves the session now.</summary>
    void SetRefresh(BrowserTab t, int secs, bool persist)
    {
        t.RefreshSecs = Math.Max(0, secs);
        if (_refreshTimers.Remove(t, out var old)) old.Stop();
        if (t.RefreshSecs > 0)
        {
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(t.RefreshSecs) };
            timer.Tick += async (_, _) => await RefreshNowAsync(t, timer);
            _refreshTimers[t] = timer;
            timer.Start();
        }
        ShowRefresh(t);
        if (persist) SaveSession();
    }

    static async Task RefreshNowAsync(BrowserTab t, DispatcherTimer timer)
    {
        if (!TabAlive(t)) { timer.Stop(); _refreshTimers.Remove(t); return; }   // the tab has closed
        if (t.View.CoreWebView2 is not { } core) return;
        try { await core.ExecuteScriptAsync("try { sessionStorage.setItem('__ptRefreshY', String(scrollY)); } catch (e) { }"); } catch { }
        core.Reload();
    }

    /// <summary>Saved refresh times back on reopened tabs (null: none had one).</summary>
    static void ApplyRefresh(List<BrowserTab> tabs, List<int>? refresh)
    {
        if (refresh == null) return;
        for (int i = 0; i < Math.Min(tabs.Count, refresh.Count); i++)
            if (refresh[i] > 0) tabs[i].Win.SetRefresh(tabs[i], refresh[i], false);
    }

    /// <summary>Each tab's refresh time for saving, or null when none has one.</summary>
    static List<int>? RefreshList(List<BrowserTab> tabs) =>
        tabs.Any(t => t.RefreshSecs > 0) ? tabs.Select(t => t.RefreshSecs).ToList() : null;

    /// <summary>Counts from each load, so a slow page isn't refreshed again at once, and keeps the place.</summary>
    Task SetUpAutoRefreshAsync(BrowserTab tab)
    {
        var core = tab.View.CoreWebView2;
        core.NavigationCompleted += (_, _) =>
        {
            if (_refreshTimers.TryGetValue(tab, out var t)) { t.Stop(); t.Start(); }
        };
        return core.AddScriptToExecuteOnDocumentCreatedAsync(KeepPlaceScript);
    }

    /// <summary>The ⟳ on the tab while it refreshes by itself.</summary>
    static void ShowRefresh(BrowserTab tab)
    {
        if (tab.RefreshBadge is not { } badge) return;
        badge.Text = "⟳";
        badge.ToolTip = tab.RefreshSecs > 0 ? $"Refreshes every {RefreshText(tab.RefreshSecs)}" : null;
        badge.Visibility = tab.RefreshSecs > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    static string RefreshText(int secs) =>
        secs % 3600 == 0 ? (secs == 3600 ? "hour" : $"{secs / 3600} hours")
        : secs % 60 == 0 ? (secs == 60 ? "minute" : $"{secs / 60} minutes")
        : $"{secs} seconds";

    void ChooseOwnRefresh(BrowserTab tab)
    {
        int now = tab.RefreshSecs;
        string start = now <= 0 ? "10" : now % 60 == 0 ? (now / 60).ToString() : now + "s";
        string? said = Ui.Ask(this, "Auto-refresh", "Refresh this tab every how many minutes? (For seconds, add an s, like 45s.)", start);
        if (said == null) return;
        if (ParseRefresh(said) is int secs) SetRefresh(tab, secs, true);
        else MessageBox.Show(this, "That isn't a time Bothy can use. Try 10 for ten minutes, or 45s (5 seconds to a day).", "Auto-refresh");
    }

    static int? ParseRefresh(string text)
    {
        text = text.Trim().ToLowerInvariant();
        bool inSecs = text.EndsWith('s');
        if (inSecs) text = text[..^1].Trim();
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double n) || n <= 0) return null;
        int secs = (int)Math.Round(inSecs ? n : n * 60);
        return secs is >= 5 and <= 86400 ? secs : null;
    }

    // ---- dragging a tab ----

    BrowserTab? _dragTab;   // pressed on, maybe about to be dragged
    bool _dragging;         // it has moved far enough to be a drag
    Point _dragStart;
    Window? _ghost;         // the tab's picture under the pointer

    // ---- a site asks for a file: this computer or the phone ----

    /// <summary>With "Send from my phone" offered, the page's file chooser becomes a choice of this
    /// computer or the phone; the file then goes into the page's file field.</summary>
    async Task WatchFilePickersAsync(BrowserTab tab)
    {
        var core = tab.View.CoreWebView2;
        core.GetDevToolsProtocolEventReceiver("Page.fileChooserOpened").DevToolsProtocolEventReceived += (_, e) =>
        {
            using var doc = JsonDocument.Parse(e.ParameterObjectAsJson);
            var r = doc.RootElement;
            if (!r.TryGetProperty("backendNodeId", out var node)) return;
            var pick = new PhonePick
            {
                Id = Guid.NewGuid().ToString("N"), Tab = tab, NodeId = node.GetInt32(),
                Multiple = Str(r, "mode") == "selectMultiple", Site = SiteKey(core.Source ?? ""),
            };
            tab.Win.OfferFilePick(pick);
        };
        await core.CallDevToolsProtocolMethodAsync("Page.enable", "{}");
        await InterceptFilePickersAsync(tab);
    }

    /// <summary>Takes over the tab's file chooser while the phone is offered; otherwise Windows' own shows.</summary>
    static Task InterceptFilePickersAsync(BrowserTab tab) =>
        tab.View.CoreWebView2.CallDevToolsProtocolMethodAsync("Page.setInterceptFileChooserDialog",
            JsonSerializer.Serialize(new { enabled = S.OfferPhoneForFiles }));

    void OfferFilePick(PhonePick pick)
    {
        var menu = new ContextMenu { Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint };
        menu.Items.Add(MenuEntry(pick.Multiple ? "Choose files on this computer…" : "Choose a file on this computer…", () => PickOnComputer(pick)));
        menu.Items.Add(MenuEntry("Send from my phone…", () => _ = SendFromPhoneAsync(pick)));
        menu.IsOpen = true;
    }

    void PickOnComputer(PhonePick pick)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog { Multiselect = pick.Multiple, Title = "Choose for " + pick.Site };
        if (dlg.ShowDialog(this) == true) _ = FillFilePick(pick, dlg.FileNames);
    }

    /// <summary>Puts the chosen files into the page's file field, as if chosen there.</summary>
    static async Task FillFilePick(PhonePick pick, string[] paths)
    {
        if (!TabAlive(pick.Tab) || pick.Tab.View.CoreWebView2 is not { } core || paths.Length == 0) return;
        var files = pick.Multiple ? paths : paths[..1];
        try
        {
            await core.CallDevToolsProtocolMethodAsync("DOM.setFileInputFiles",
                JsonSerializer.Serialize(new { files, backendNodeId = pick.NodeId }));
        }
        catch (Exception ex) { LogError("Giving a page its file: " + ex.Message); }   // the page moved on
    }
}
