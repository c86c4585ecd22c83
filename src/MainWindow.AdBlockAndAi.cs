/*
 * Connects the ad-blocking filter engine to each tab's WebView2 and drives the AI helper panel.
 * Resource requests from a tab are classified by their WebView2 context and matched against the
 * engine. A blocking verdict either replaces the response or is only counted, and the shared
 * counters feed the toolbar button and its popup. Settings checkboxes save first and then call
 * ReapplyAdBlockAsync, which re-registers the page script in every tab and refreshes every
 * window's button. The AI side picks an access key, reads the active page through script, and
 * posts requests with a bearer token, showing the remaining daily allowance.
 */
using Microsoft.Web.WebView2.Core;
using AlnoLio.AdBlock;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace AlnoLio;

public partial class MainWindow : Window
{
    /// <summary>
    /// Any previous script id is removed before a new one is added, so repeated calls never stack
    /// two copies of the page script. A new script is registered only while S.AdBlock is on. Tabs
    /// whose WebView2 is not initialised yet are skipped. With rebuild set, the list update is
    /// started on the thread pool and not awaited, so callers resume as soon as the scripts and
    /// buttons are refreshed.
    /// </summary>
    internal static async Task ReapplyAdBlockAsync(bool rebuild)
    {
        foreach (var tab in AllTabs)
        {
            var core = tab.View.CoreWebView2;
            if (core == null) continue;
            if (tab.AdScriptId != null) { core.RemoveScriptToExecuteOnDocumentCreated(tab.AdScriptId); tab.AdScriptId = null; }
            if (S.AdBlock) tab.AdScriptId = await core.AddScriptToExecuteOnDocumentCreatedAsync(AdPageScript.Value);
        }
        lock (_adPageCache) _adPageCache.Clear();
        // The setting is static and shared, so the button in every open window is refreshed, not
        // only in the caller's window.
        foreach (var w in _windows) w.UpdateAdButton();
        if (rebuild) _ = Task.Run(() => UpdateAdListsAsync(false));
    }
    /// <summary>
    /// XHR, Fetch and EventSource all map to Xhr, and Media and TextTrack both map to Media.
    /// Document maps to SubDocument because the tab's own top-level page request is returned early
    /// in OnAdRequest. Any context not listed becomes Other.
    /// </summary>
    private static ReqType AdType(CoreWebView2WebResourceContext c) => c switch
    {
        CoreWebView2WebResourceContext.Script => ReqType.Script,
        CoreWebView2WebResourceContext.Image => ReqType.Image,
        CoreWebView2WebResourceContext.Stylesheet => ReqType.Stylesheet,
        CoreWebView2WebResourceContext.XmlHttpRequest or CoreWebView2WebResourceContext.Fetch or CoreWebView2WebResourceContext.EventSource => ReqType.Xhr,
        CoreWebView2WebResourceContext.Document => ReqType.SubDocument,
        CoreWebView2WebResourceContext.Media or CoreWebView2WebResourceContext.TextTrack => ReqType.Media,
        CoreWebView2WebResourceContext.Font => ReqType.Font,
        CoreWebView2WebResourceContext.Websocket => ReqType.WebSocket,
        CoreWebView2WebResourceContext.Ping => ReqType.Ping,
        _ => ReqType.Other,
    };
    /// <summary>
    /// Returning without setting e.Response lets the request load normally. Counters change only
    /// after a blocking verdict, and only the last branch actually substitutes the response.
    /// </summary>
    private void OnAdRequest(BrowserTab tab, CoreWebView2 core, CoreWebView2WebResourceRequestedEventArgs e)
    {
        // The field is read once into a local, so the whole request uses one engine instance even
        // if the field is reassigned while it runs.
        var ad = _adEngine;
        if (ad == null) return;
        string url;
        try { url = e.Request.Uri; } catch { return; }
        // "http" also covers https, and "ws" also covers wss. Other schemes are never matched.
        if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase) && !url.StartsWith("ws", StringComparison.OrdinalIgnoreCase)) return;
        if (url.StartsWith(StartUrl, StringComparison.OrdinalIgnoreCase)) return;
        var type = e.ResourceContext;
        // The recorded page URL takes precedence over the view's current Source as the page
        // context for matching.
        string pageUrl = tab.AdPageUrl ?? core.Source;
        if (type == CoreWebView2WebResourceContext.Document && url == tab.AdPageUrl) return;
        if (tab.AdPageOff || pageUrl.StartsWith(StartUrl)) return;
        if (url.StartsWith("https://api.aihelper.example/api/", StringComparison.OrdinalIgnoreCase))
            return; // the AI helper's answer is never an advert
        Verdict v;
        // If matching throws, the request goes through unblocked.
        try { v = ad.Match(url, pageUrl, AdType(type), e.Request.Method); } catch { return; }
        if (!v.Block) return;
        // RollAdDay runs before any counter changes. With blocking off, only PendSeen grows. On an
        // allowed site, only PendThrough grows. Otherwise the blocked, today, all-time and
        // per-page counts all increase.
        RollAdDay(); _adCountsDirty = true;
        if (!S.AdBlock) { AdC.PendSeen++; return; }
        if (AdSiteAllowed(pageUrl)) { AdC.PendThrough++; return; }
        AdC.PendBlocked++; AdC.Today++; AdC.AllTime++; tab.AdPageCount++;
        // Only the window's active tab refreshes its button, and UpdateAdButtonSoon merges a burst
        // of blocked requests into one refresh.
        if (tab == tab.Win._active) tab.Win.UpdateAdButtonSoon();
        // If building the substitute response throws, the request loads unmodified, but it has
        // already been counted as blocked.
        try { e.Response = AdResources.Response(core.Environment, v.Redirect, type); }
        catch {  }
    }
    internal static string SiteKey(string url)
    {
        string host = FilterEngine.HostOf(url);
        return host.StartsWith("www.") ? host.Substring(4) : host;
    }
    /// <summary>
    /// A host matches an entry when it is equal to it or is a subdomain of it. The "." prefix stops
    /// "badnews.example" from matching "news.example". An empty host is never allowed.
    /// </summary>
    internal static bool AdSiteAllowed(string url)
    {
        string host = FilterEngine.HostOf(url);
        if (host.Length == 0) return false;
        foreach (var s in S.AdAllowedSites)
            if (host == s || host.EndsWith("." + s)) return true;
        return false;
    }
    private static string FormatCount(long n) => n.ToString("N0", UkNum);
    /// <summary>
    /// The flag stays set until the queued callback runs at Background priority, so many calls
    /// before then produce a single UpdateAdButton.
    /// </summary>
    internal void UpdateAdButtonSoon()
    {
        if (_adButtonQueued) return;
        _adButtonQueued = true;
        Dispatcher.BeginInvoke(new Action(() => { _adButtonQueued = false; UpdateAdButton(); }), System.Windows.Threading.DispatcherPriority.Background);
    }
    /// <summary>
    /// The enabled counters are listed in the order page, today, all-time, joined with middle dots.
    /// </summary>
    internal void UpdateAdButton()
    {
        if (!S.AdBlock) { AdButton.Visibility = Visibility.Collapsed; return; }
        AdButton.Visibility = Visibility.Visible;
        RollAdDay();
        var tab = _active;
        var parts = new List<string>();
        if (S.AdShowPage) parts.Add(FormatCount(tab?.AdPageCount ?? 0));
        if (S.AdShowToday) parts.Add(FormatCount(AdC.Today));
        if (S.AdShowAll) parts.Add(FormatCount(AdC.AllTime));
        if (AdButton.Parent is FrameworkElement pb && pb.Parent is FrameworkElement sp)
        {
            // The flag ensures the SizeChanged handler is attached only once per window, and each
            // resize re-runs the update.
            if (!_adWatchingWidth) { _adWatchingWidth = true; sp.SizeChanged += (_, _) => UpdateAdButtonSoon(); }
            // Below 440 pixels, only the first enabled count is kept. For example, with all three
            // counts on and a width of 400, only the page count shows. A width of 0 (not yet laid
            // out) skips trimming.
            if (sp.ActualWidth > 0 && sp.ActualWidth < 440 && parts.Count > 1) parts.RemoveRange(1, parts.Count - 1);
        }
        AdButtonText.Text = parts.Count == 0 ? "" : " " + string.Join(" · ", parts);
        var src = tab?.View.CoreWebView2?.Source ?? "";
        // Non-http pages never count as allowed. On an allowed site the button is dimmed to 0.45
        // opacity.
        bool allowed = src.StartsWith("http") && AdSiteAllowed(src);
        AdButton.Opacity = allowed ? 0.45 : 1;
        AdButton.ToolTip = (allowed ? "Adverts are allowed on this site.\n" : "") +
            $"Adverts blocked - this page: {FormatCount(tab?.AdPageCount ?? 0)} · today: {FormatCount(AdC.Today)} · since you switched it on: {FormatCount(AdC.AllTime)}" +
            "\nClick for this site's ad blocking";
    }
    /// <summary>
    /// The popup is rebuilt on every click. It is declared null first so that the button and link
    /// lambdas created before it can close it later. tab! relies on src being non-empty only when a
    /// tab exists.
    /// </summary>
    private void AdButton_Click(object sender, RoutedEventArgs e)
    {
        var tab = _active;
        string src = tab?.View.CoreWebView2?.Source ?? "";
        var sp = new StackPanel { Margin = new Thickness(16, 12, 16, 14), Width = 330 };
        sp.Children.Add(new TextBlock { Text = "🛡 Ad blocker", FontSize = 16, FontWeight = FontWeights.SemiBold, Foreground = Ui.Navy });
        RollAdDay();
        sp.Children.Add(CountRow("This page", tab?.AdPageCount ?? 0));
        sp.Children.Add(CountRow("Today", AdC.Today));
        sp.Children.Add(CountRow("Since you switched it on", AdC.AllTime));
        Popup? popup = null;
        if (src.StartsWith("http"))
        {
            sp.Children.Add(new Border { Height = 1, Background = new SolidColorBrush(Color.FromRgb(0xE3, 0xE7, 0xEF)), Margin = new Thickness(0, 10, 0, 8) });
            AddAdSiteSwitch(sp, tab!);
            AddDarkSiteSwitch(sp, tab!);
            sp.Children.Add(Ui.Row(Ui.Btn("This page is broken", () => { if (popup != null) popup.IsOpen = false; ReportBrokenPageAsync(src); },
                "Tell CyvaVo this page doesn't work properly with the ad blocker (only the page's address is sent)")));
        }
        var settings = new TextBlock { Margin = new Thickness(0, 10, 0, 0) };
        var b = new Hyperlink(new Run("Ad blocker settings…"));
        b.Click += (_, _) => { if (popup != null) popup.IsOpen = false; ShowSettings(); };
        // A local function can be called above its declaration, so CountRow is usable earlier in
        // this method.
        UIElement CountRow(string label, long n)
        {
            var row = new DockPanel { Margin = new Thickness(0, 4, 0, 0) };
            var num = new TextBlock { Text = FormatCount(n), FontWeight = FontWeights.SemiBold, Foreground = Ui.Navy };
            DockPanel.SetDock(num, Dock.Right);
            row.Children.Add(num);
            row.Children.Add(new TextBlock { Text = label, Foreground = Ui.Muted });
            return row;
        }
        settings.Inlines.Add(b);
        sp.Children.Add(settings);
        popup = new Popup { PlacementTarget = AdButton, Placement = PlacementMode.Bottom, StaysOpen = false, AllowsTransparency = true };
        popup.Child = new Border
        {
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(0xD5, 0xDA, 0xE5)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Margin = new Thickness(6),
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 12, ShadowDepth = 2, Opacity = 0.25 },
            Child = sp,
        };
        // These inherited TextElement properties are set on the border so all text inside the
        // popup takes this font and size.
        popup.Child.SetValue(TextElement.FontFamilyProperty, new FontFamily("Segoe UI"));
        popup.Child.SetValue(TextElement.FontSizeProperty, 14.0);
        popup.IsOpen = true;
    }
    /// <summary>
    /// Does nothing while blocking is off or the page is not http. The box starts ticked when no
    /// allowed entry covers the site, using the same equal-or-subdomain rule as AdSiteAllowed
    /// applied to the site key.
    /// </summary>
    internal void AddAdSiteSwitch(StackPanel sp, BrowserTab tab)
    {
        string? src = tab.View.CoreWebView2?.Source;
        if (!S.AdBlock || !(src ?? "").StartsWith("http")) return;
        string site = SiteKey(src!);
        string? entry = S.AdAllowedSites.FirstOrDefault(s => site == s || site.EndsWith("." + s));
        var cb = new CheckBox
        {
            Content = new TextBlock { Text = "Block adverts on this site (" + site + ")", TextWrapping = TextWrapping.Wrap },
            IsChecked = entry == null,
            Margin = new Thickness(0, 2, 0, 4),
            Cursor = Cursors.Hand,
        };
        var reload = new StackPanel { Visibility = Visibility.Collapsed };
        reload.Children.Add(Ui.Note("Reload the page to see the change."));
        reload.Children.Add(Ui.Row(Ui.Btn("Reload", () => tab.View.CoreWebView2?.Reload())));
        // The reload panel starts collapsed and is handed to the AdBlockBar handlers together with
        // the tab and site.
        var bar = new AdBlockBar { src = src!, tab = tab, reload = reload, site = site };   // re-ticking removes every entry covering the site
        cb.Checked += bar.OnBlockAgain;
        cb.Unchecked += bar.OnAllowSite;
        sp.Children.Add(cb);
        sp.Children.Add(reload);
    }
    private async Task ReportBrokenPageAsync(string pageUrl)
    {
        string page;
        try { page = new Uri(pageUrl).GetLeftPart(UriPartial.Path); } catch { return; }
        string? what = Ui.Ask(this, "This page is broken",
            "CyvaVo will be sent this page's address so we can fix it:\n" + page +
            "\n\nNothing else is sent. If you like, say what's wrong (optional):", "", false);
        // A null answer means the dialog was cancelled, so nothing is sent.
        if (what == null) return;
        // The note is cut to 300 characters. The body also carries the three-part app version, the
        // annoyances setting and whether the site is on the allowed list.
        string body = JsonSerializer.Serialize(new { page, what = what.Length > 300 ? what.Substring(0, 300) : what,
            version = typeof(MainWindow).Assembly.GetName().Version?.ToString(3), annoyances = S.AdAnnoyances, allowed = AdSiteAllowed(pageUrl) });
        try
        {
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            using var res = await ReportHttp.PostAsync("https://api.aihelper.example/api/browser/adblock/report", content);
            if (res.IsSuccessStatusCode)
            {
                MessageBox.Show(this, "Thank you - we'll look at it.\n\nWhile you wait, you can untick \"Block adverts on this site\" in the 🛡 panel so the page works.", "This page is broken", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
        }
        catch {  }
        // Reached both when the status is not a success and when sending throws.
        MessageBox.Show(this, "Sorry, that couldn't be sent just now (are you online?). Please try again later.", "This page is broken", MessageBoxButton.OK, MessageBoxImage.Warning);
    }
    /// <summary>
    /// Every http tab in every window gets a bar with the id "adb-reload" and a Reload button.
    /// </summary>
    private static void AskToReloadOpenPages()
    {
        foreach (var t in AllTabs)
        {
            if (!(t.View.CoreWebView2?.Source ?? "").StartsWith("http")) continue;
            t.Win.ShowBar(t, "adb-reload", "The ad blocker is on. Reload this page so it can block everything here.",
                new BarButton("Reload", () => t.View.CoreWebView2?.Reload()));
        }
    }
    /// <summary>
    /// Box saves the new value and then reapplies blocking. Only options that change matching pass
    /// rebuild as true; the three display counters pass false.
    /// </summary>
    private void AddAdBlockSettings(StackPanel sp)
    {
        sp.Children.Add(Ui.Heading("Ad blocker"));
        CheckBox Box(string label, bool current, Action<bool> set, bool rebuild)
        {
            var cb = new CheckBox { Content = new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap }, IsChecked = current, Margin = new Thickness(0, 4, 0, 4) };
            cb.Checked += async (_, _) => { set(true); S.Save(); await ReapplyAdBlockAsync(rebuild); };
            cb.Unchecked += async (_, _) => { set(false); S.Save(); await ReapplyAdBlockAsync(rebuild); };
            return cb;
        }
        // The sub-options are disabled while the master switch is off.
        var more = new StackPanel { Margin = new Thickness(22, 0, 0, 0), IsEnabled = S.AdBlock };
        // Switching blocking on also offers a reload on each open http page.
        var master = Box("Block adverts", S.AdBlock, v => { S.AdBlock = v; more.IsEnabled = v; if (v) AskToReloadOpenPages(); }, true);
        sp.Children.Add(master);
        sp.Children.Add(Ui.Note("Reload open pages to see the change."));
        more.Children.Add(Box("Also hide annoyances (newsletter and notification pop-ups, chat bubbles, social media buttons)",
            S.AdAnnoyances, v => S.AdAnnoyances = v, true));
        more.Children.Add(Ui.Note("Show on the top bar:"));
        more.Children.Add(Box("Adverts blocked on this page", S.AdShowPage, v => S.AdShowPage = v, false));
        more.Children.Add(Box("Adverts blocked today", S.AdShowToday, v => S.AdShowToday = v, false));
        more.Children.Add(Box("Adverts blocked since I switched it on", S.AdShowAll, v => S.AdShowAll = v, false));
        more.Children.Add(Ui.Note("Sites where adverts are allowed:"));
        ListBox lb = new() { Height = 80, Margin = new Thickness(0, 4, 0, 4) };
        void FillAllowed()
        {
            lb.Items.Clear();
            foreach (var s in S.AdAllowedSites) lb.Items.Add(s);
        }
        FillAllowed();
        more.Children.Add(lb);
        more.Children.Add(Ui.Row(Ui.Btn("Remove selected site", () =>
        {
            // Removing a site saves the settings and refills the list from S.AdAllowedSites.
            if (lb.SelectedItem is string s) { S.AdAllowedSites.Remove(s); S.Save(); FillAllowed(); }
        })));
        var lastU = AdListsUpdated();
        var status = Ui.Note(lastU.HasValue ? $"Advert lists last checked: {lastU:d MMM yyyy, HH:mm}." : "Advert lists: not downloaded yet.");
        more.Children.Add(status);
        more.Children.Add(Ui.Row(Ui.Btn("Update the lists now", async () =>
        {
            // A rule count above zero is treated as success. Otherwise the message depends on
            // whether any lists were ever downloaded.
            int n = await UpdateAdListsAsync(true);
            status.Text = n > 0
                ? $"Advert lists updated ({n:N0} rules, {DateTime.Now:d MMM yyyy, HH:mm})."
                : "Couldn't update the advert lists just now - the old "
                  + (AdListsUpdated().HasValue ? "lists are still being used." : "block list is being used.");
        })));
        more.Children.Add(Ui.Note("Uses the free EasyList, EasyPrivacy and uBlock Origin filter lists - thank you to the volunteers who keep them up to date."));
        sp.Children.Add(more);
    }
    internal static string DataDir => Profile.DataDir;
    /// <summary>
    /// A non-blank key file wins. If it is blank or unreadable, the account token is used only when
    /// the account has the ai flag. Null means no access, and callers show the upgrade message.
    /// </summary>
    string? AccountKey()
    {
        try { string k = File.ReadAllText(KeyFile).Trim(); if (k.Length > 0) return k; } catch {
             }
        return _account?.ai == true ? AccountToken() : null;
    }
    private void AiToggle_Click(object sender, RoutedEventArgs e) { ToggleAi(); }
    /// <summary>
    /// Closing just hides the panel. Opening loads the saved details file only when the box is
    /// empty, so text already typed is kept.
    /// </summary>
    private void ToggleAi()
    {
        bool open = AiPanel.Visibility != Visibility.Visible;
        AiPanel.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        if (!open) return;
        if (DetailsBox.Text.Length == 0)
            try { DetailsBox.Text = File.ReadAllText(DetailsFile); } catch {
                 }
        UpdateZoomText();
        ShowAllowanceAsync();
    }
    /// <summary>
    /// A response with "left" shows the remaining answers, prefixed with a free note for the owner
    /// account. Otherwise its "error" text is shown. Any exception, including a parse failure or a
    /// missing property, shows the connection message.
    /// </summary>
    private async Task ShowAllowanceAsync()
    {
        var key = AccountKey();
        if (key == null)
        {
            AiStatus.Text = "The AI helper is a paid upgrade (£4.99 a month). To add it: ⚙ menu → Sign in to CyvaVo / Upgrade.";
            return;
        }
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, "https://api.aihelper.example/api/browser/me");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
            using var res = await Http.SendAsync(req);
            using var json = JsonDocument.Parse(await res.Content.ReadAsStringAsync());
            AiStatus.Text = json.RootElement.TryGetProperty("left", out var left)
                ? $"{(json.RootElement.GetProperty("account").GetString() == "owner" ? "Owner copy: free. " : "")}{left.GetInt32()} AI answers left today."
                : json.RootElement.GetProperty("error").GetString();
        }
        catch
        {
            AiStatus.Text = "Can't reach the AI helper. Check the internet connection.";
        }
    }
    /// <summary>
    /// The five action buttons are disabled while busy. A message, when given, replaces the answer
    /// text. A null cursor restores the inherited one.
    /// </summary>
    private void SetBusy(bool busy, string? message = null)
    {
        _busy = busy;
        AskBtn.IsEnabled = NewChatBtn.IsEnabled = FillBtn.IsEnabled =
            ExplainBtn.IsEnabled = SummariseBtn.IsEnabled = !busy;
        if (message != null) AnswerBox.Text = message;
        Cursor = busy ? Cursors.AppStarting : null;
    }
    /// <summary>
    /// ExecuteScriptAsync returns the script's result as JSON, and the script itself returns a JSON
    /// string. The result is therefore decoded twice: first to a string, then to PageInfo. A page
    /// with no body yields empty text.
    /// </summary>
    async Task<PageInfo?> ReadPageAsync()
    {
        var core = _active?.View.CoreWebView2;
        if (core == null) return null;
        string? json = JsonSerializer.Deserialize<string>(await core.ExecuteScriptAsync(
            "JSON.stringify({url:location.href,title:document.title," +
            "text:document.body?document.body.innerText:''," +
            "selection:String(getSelection()||'')})"));
        return json == null ? null : JsonSerializer.Deserialize<PageInfo>(json);
    }
    /// <summary>
    /// A missing tab or WebView counts as the start page.
    /// </summary>
    bool OnStartPage() { return _active?.View.CoreWebView2?.Source?.StartsWith(StartUrl) ?? true; }
    /// <summary>
    /// Returns the response root, or null after writing an explanation into AnswerBox. "left"
    /// updates the status even when the response also carries an error.
    /// </summary>
    async Task<JsonElement?> AskServerAsync(object body)
    {
        string? key = AccountKey();
        if (key == null)
        {
            AnswerBox.Text = "The AI helper is a paid upgrade (£4.99 a month). To add it: ⚙ menu → Sign in to CyvaVo / Upgrade.";
            return null;
        }
        using var req = new HttpRequestMessage(HttpMethod.Post, "https://api.aihelper.example/api/browser/ai")
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
        };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
        try
        {
            using var res = await Http.SendAsync(req);
            using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync());
            // Clone is needed because the document, and every element read from it directly, is
            // disposed when the using ends.
            var json = doc.RootElement.Clone();
            if (json.TryGetProperty("left", out var left))
                AiStatus.Text = $"{left.GetInt32()} AI answers left today.";
            if (json.TryGetProperty("error", out var err))
            {
                AnswerBox.Text = err.GetString();
                return null;
            }
            return json;
        }
        catch (TaskCanceledException)
        {
            AnswerBox.Text = "The AI helper took too long. Please try again.";
            return null;
        }
        catch (Exception)
        {
            AnswerBox.Text = "Can't reach the AI helper. Check the internet connection and try again.";
            return null;
        }
    }
    /// <summary>
    /// Strips bold and heading markers. For example, "## **Tip**" becomes "## Tip" and then "Tip".
    /// Null gives an empty string.
    /// </summary>
    static string Tidy(string s)
    {
        return (s ?? "").Replace("**", "").Replace("## ", "").Replace("# ", "").Trim();
    }
}
