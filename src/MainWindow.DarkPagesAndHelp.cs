using System.Net.Http;
using System.Net.Http.Json;
using System.Globalization;
using System.Speech.Synthesis;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shell;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using AlnoLio.AdBlock;
using WinMenu = System.Windows.Controls.Menu;
using WinMenuItem = System.Windows.Controls.MenuItem;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace AlnoLio;

public partial class MainWindow : Window
{
    /// <summary>
    /// When the sun rises and sets at a place, in that place's own time.
    /// A place at the Arctic Circle never comes up at all on midsummer's day and never goes down on
    /// midwinter's day, so those come back as <c>"light"</c> or <c>"dark"</c> with both times flat.
    /// Calculated the NOAA way: accurate to about a minute, which is all a night mode needs, and it
    /// means no internet connection for sunrise and sunset.
    /// </summary>
    internal static (DateTime rise, DateTime set, string? always) SunTimes(DateTime date, double lat, double lon)
    {
        static double Rad(double f) => f * Math.PI / 180;
        static double Deg(double r) => r * 180 / Math.PI;
        static double Norm(double v, double m) => ((v % m) + m) % m;
        DateTime utcDay;
        // One rising or setting time, this date's local time. Null when the sun never crosses the
        // horizon this day (Infinity = all day, NaN = all night).
        double? Calc(bool rising)
        {
            int n = date.DayOfYear;
            double hr = lon / 15;
            double t = n + ((rising ? 6 : 18) - hr) / 24;          // approximate time, in days
            double m = 0.9856 * t - 3.289;                            // the sun's place in its orbit
            double l = Norm(m + 1.916 * Math.Sin(Rad(m)) + 0.020 * Math.Sin(Rad(2 * m)) + 282.634, 360);
            double ra = Norm(Deg(Math.Atan(0.91764 * Math.Tan(Rad(l)))), 360);
            ra += Math.Floor(l / 90) * 90 - Math.Floor(ra / 90) * 90;   // the same quarter as l
            ra /= 15;                                                   // back to hours
            double sd = 0.39782 * Math.Sin(Rad(l));                  // the sun's declination
            double cd = Math.Cos(Math.Asin(sd));
            double h = (Math.Cos(Rad(90.833)) - sd * Math.Sin(Rad(lat))) / (cd * Math.Cos(Rad(lat)));
            if (h is > 1 or < -1) return h > 1 ? double.NaN : double.PositiveInfinity;
            return Norm(((rising ? 360 - Deg(Math.Acos(h)) : Deg(Math.Acos(h))) / 15) + ra - 0.06571 * t - 6.622 - hr, 24);
        }
        // A time on that day UTC, as this computer's local time. The sun can cross midnight local
        // time, so a sunset that happens tomorrow is tomorrow's date, not tonight's.
        DateTime Local(double hours)
        {
            var v = utcDay.AddHours(hours).ToLocalTime();
            if (v.Date < date.Date) v = v.AddDays(1);
            else if (v.Date > date.Date) v = v.AddDays(-1);
            return v;
        }
        var ru = Calc(true);
        var su = Calc(false);
        if (ru is double r && double.IsNaN(r)) return (date, date, "dark");      // never rises today
        if (ru is double ro && double.IsPositiveInfinity(ro)) return (date, date, "light");  // never sets
        if (su is double so && !double.IsFinite(so)) return (date, date, double.IsNaN(so) ? "dark" : "light");   // by evening it has never risen, or never sets
        utcDay = new DateTime(date.Year, date.Month, date.Day, 0, 0, 0, DateTimeKind.Utc);
        return (Local(ru!.Value), Local(su!.Value), null);
    }

    /// <summary>
    /// Start the "Dark pages" feature: once, the first time it's needed. Walks every open page's tabs
    /// when the Windows dark setting flips, if one of the time modes is on.
    /// </summary>
    internal static void StartDarkPages()
    {
        if (_darkStarted) return;
        _darkStarted = true;
        _darkState = DarkNow();
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
        timer.Tick += (_, _) => CheckDarkChange();
        timer.Start();
        Microsoft.Win32.SystemEvents.UserPreferenceChanged += (_, _) =>
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(CheckDarkChange);
    }

    private static void CheckDarkChange()
    {
        bool now = DarkNow();
        if (now == _darkState) return;
        _darkState = now;
        _ = ReapplyDarkAsync();
    }

    /// <summary>Re-work out on/off for every tab after a setting change.</summary>
    internal static async Task ReapplyDarkAsync()
    {
        _darkState = DarkNow();
        foreach (var tab in AllTabs) await ApplyDarkAsync(tab, null, true);
    }

    /// <summary>Turn dark pages on or off in one tab, unless it's already in that state.</summary>
    internal static async Task ApplyDarkAsync(BrowserTab tab, string? url, bool force = false)
    {
        var core = tab.View.CoreWebView2;
        if (core == null) return;
        url ??= core.Source ?? "";
        bool dark = DarkNow() && !url.StartsWith(StartUrl) && !DarkKeepLight(url);
        if (!force && tab.DarkApplied == dark) return;
        tab.DarkApplied = dark;
        try
        {
            await core.CallDevToolsProtocolMethodAsync("Emulation.setEmulatedMedia",
                dark ? "{\"features\":[{\"name\":\"prefers-color-scheme\",\"value\":\"dark\"}]}"
                      : "{\"features\":[]}");
            await core.CallDevToolsProtocolMethodAsync("Emulation.setAutoDarkModeOverride",
                dark ? "{\"enabled\":true}" : "{}");
        }
        catch (Exception ex) { LogError("dark pages: " + ex.Message); }
    }

    /// <summary>Check dark pages again whenever this tab goes somewhere else.</summary>
    private void SetUpDarkPages(BrowserTab tab)
    {
        tab.View.CoreWebView2.NavigationStarting += (_, e) => _ = ApplyDarkAsync(tab, e.Uri);
        _ = ApplyDarkAsync(tab, null, true);
    }

    /// <summary>Turn "Dark pages" off for this session, or back on.</summary>
    private void ToggleDarkPages()
    {
        // A timed mode stays chosen: the switch holds until the browser closes or the mode changes.
        if (S.DarkPages is "sunset" or "windows") _darkToggled = (S.DarkPages, !DarkNow());
        else { S.DarkPages = DarkNow() ? "off" : "on"; S.Save(); }
        _ = ReapplyDarkAsync();
    }

    /// <summary>The "keep this site light" tick-box, for pages the feature isn't touching at all.</summary>
    internal void AddDarkSiteSwitch(StackPanel sp, BrowserTab tab)
    {
        string src = tab.View.CoreWebView2?.Source ?? "";
        if (S.DarkPages == "off" || !src.StartsWith("http")) return;
        string site = SiteKey(src);
        var chk = new CheckBox
        {
            Content = new TextBlock { Text = $"Keep this site light ({site})", TextWrapping = TextWrapping.Wrap },
            IsChecked = DarkKeepLight(src), Margin = new Thickness(0, 2, 0, 4),
            Cursor = System.Windows.Input.Cursors.Hand,
        };
        chk.Checked += async (_, _) =>
        {
            if (!S.DarkLightSites.Contains(site)) S.DarkLightSites.Add(site);
            S.Save();
            await ApplyDarkAsync(tab, null);
        };
        chk.Unchecked += async (_, _) =>
        {
            string host = FilterEngine.HostOf(src);
            S.DarkLightSites.RemoveAll(s => host == s || host.EndsWith("." + s));
            S.Save();
            await ApplyDarkAsync(tab, null);
        };
        sp.Children.Add(new TextBlock { Text = "Dark pages", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 10, 0, 4) });
        sp.Children.Add(chk);
    }

    /// <summary>The towns whose name starts with what's been typed, then those that contain it, GB first in each.</summary>
    private static List<Town> FindTowns(string typed)
    {
        typed = typed.Trim();
        if (typed.Length < 2) return [];
        var hits = Towns.Value.Where(t => t.Name.StartsWith(typed, StringComparison.OrdinalIgnoreCase));
        var inside = Towns.Value.Where(t => !t.Name.StartsWith(typed, StringComparison.OrdinalIgnoreCase)
                                            && t.Name.Contains(typed, StringComparison.OrdinalIgnoreCase));
        return hits.OrderBy(t => t.Country != "GB").Concat(inside.OrderBy(t => t.Country != "GB")).Take(8).ToList();
    }

    /// <summary>The "Dark pages" section of Settings: off / on / Windows setting / Sunset to sunrise, and the list of kept-light sites.</summary>
    private void AddDarkSettings(StackPanel sp)
    {
        sp.Children.Add(Ui.Heading("Dark pages"));
        sp.Children.Add(Ui.Note("Websites with their own dark version use it; the rest are darkened for you (photos and videos are left alone)."));
        var box = new ComboBox { Width = 380, HorizontalAlignment = HorizontalAlignment.Left };
        foreach (var (tag, text) in new[] {
            ("off", "Off"), ("on", "On"), ("windows", "Follow Windows (dark when Windows is in dark mode)"),
            ("sunset", "Sunset to sunrise") })
            box.Items.Add(new ComboBoxItem { Content = text, Tag = tag, IsSelected = tag == S.DarkPages });
        sp.Children.Add(box);
        var sun = new StackPanel { Margin = new Thickness(22, 6, 0, 0), Visibility = S.DarkPages == "sunset" ? Visibility.Visible : Visibility.Collapsed };
        sun.Children.Add(Ui.Note("Your town (only used on this computer to work out sunset and sunrise):"));
        var townBox = new TextBox { Text = S.DarkTown, Width = 300, Padding = new Thickness(4), HorizontalAlignment = HorizontalAlignment.Left };
        var picks = new ListBox { MaxHeight = 170, Width = 300, HorizontalAlignment = HorizontalAlignment.Left, Visibility = Visibility.Collapsed };
        var times = Ui.Note("");
        // Work out today's times once a day and place, not every keypress.
        (DateTime day, double lat, double lon, DateTime rise, DateTime set, string? always) cache = default;
        void ShowTimes()
        {
            if (S.DarkPages != "sunset")
            {
                times.Text = "Timed by Windows's own sunset and sunrise times.";
                return;
            }
            if (S.DarkLat is not double la || S.DarkLon is not double lo)
            {
                times.Text = S.DarkTown.Length == 0 ? "Type your town to see today's times." : "Pick your town from the list so the right place is used.";
                return;
            }
            var now = DateTime.Now;
            if (cache.day.Date != now.Date || cache.lat != la || cache.lon != lo)
            {
                var tz = TimeZoneInfo.Local;
                DateTime sunrise = now.Date, sunset = now.Date;
                string? always = null;
                try
                {
                    TimeZoneInfo? there = null;
                    try { there = TimeZoneInfo.FindSystemTimeZoneById(S.DarkZone); }
                    catch { if (S.DarkZone.Length > 0) TimeZoneInfo.ClearCachedData(); }

                    // Work out where the sun is with real sunrise and sunset in UTC, then put the
                    // result into the town's own zone.
                    var (rise, set, state) = SunTimes(now.Date, la, lo);
                    if (state == null) (rise, set) = (TimeZoneInfo.ConvertTime(rise, there ?? tz), TimeZoneInfo.ConvertTime(set, there ?? tz));
                    (sunrise, sunset, always) = (rise, set, state);
                }
                catch { }
                cache = (now.Date, la, lo, sunrise, sunset, always);
            }
            bool dark = DarkBySun(now, cache.rise, cache.set, cache.always);
            if (cache.always != null)
                times.Text = dark ? "The sun never comes up today, so this is your dark time." : "The sun never goes down today, so this is your light time.";
            else
                times.Text = $"Today the sun comes up at {cache.rise:h:mm tt} and goes down at {cache.set:h:mm tt}. Toast uses these too.";
        }
        bool picking = false;   // the list's pick is being written into the box
        townBox.TextChanged += (_, _) =>
        {
            if (picking) return;
            // New pick, new place: work out dark all over again.
            cache = default;
            List<Town> suggestions;
            try { suggestions = FindTowns(townBox.Text); }
            catch (Exception ex) { LogError("daytime towns: " + ex.Message); return; }
            picks.Items.Clear();
            foreach (var t in suggestions) picks.Items.Add(t);
            picks.Visibility = picks.Items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            ShowTimes();
            // Does what's typed exactly match one town (and only one)? Then save that town straight away.
            if (suggestions.Count(t => t.Name.Equals(townBox.Text.Trim(), StringComparison.OrdinalIgnoreCase)) == 1)
            {
                var t = suggestions.First(t => t.Name.Equals(townBox.Text.Trim(), StringComparison.OrdinalIgnoreCase));
                SavePickedTown(t);
                picks.Visibility = Visibility.Collapsed;
                ShowTimes();
                _ = ReapplyDarkAsync();
            }
        };
        picks.SelectionChanged += (_, _) =>
        {
            if (picks.SelectedItem is not Town t) return;
            SavePickedTown(t);
            picks.Visibility = Visibility.Collapsed;
            ShowTimes();
            picking = true;
            townBox.Text = t.Name;
            picking = false;
            townBox.CaretIndex = townBox.Text.Length;
            _ = ReapplyDarkAsync();
        };
        sun.Children.Add(townBox);
        sun.Children.Add(picks);
        sun.Children.Add(times);
        ShowTimes();
        sp.Children.Add(sun);
        box.SelectionChanged += (_, _) =>
        {
            if (((ComboBoxItem)box.SelectedItem).Tag is not string tag) return;
            S.DarkPages = tag;
            S.Save();
            sun.Visibility = tag == "sunset" ? Visibility.Visible : Visibility.Collapsed;
            ShowTimes();
            _ = ReapplyDarkAsync();
        };
        sp.Children.Add(Ui.Note("Sites kept light:"));
        var light = new ListBox { Height = 60, Margin = new Thickness(0, 4, 0, 4) };
        void RefillLight() { light.Items.Clear(); foreach (string s in S.DarkLightSites) light.Items.Add(s); }
        RefillLight();
        sp.Children.Add(light);
        sp.Children.Add(Ui.Row(Ui.Btn("Remove selected site", () =>
        {
            if (light.SelectedItem is string s) { S.DarkLightSites.Remove(s); S.Save(); RefillLight(); _ = ReapplyDarkAsync(); }
        })));
        sp.Children.Add(Ui.Note("Town list from GeoNames (geonames.org)."));
    }

    /// <summary>
    /// Full screen (F11): the window covers its monitor, the bars leave, and everything comes back
    /// exactly as it was on the way out.
    /// </summary>
    private void SetFullScreen(bool on)
    {
        if (on == _fullScreen) return;
        var chrome = WindowChrome.GetWindowChrome(this);
        if (on)
        {
            // The monitor this window is on, in device pixels, as WPF's own space measures it.
            var monitor = MonitorFromWindow(new WindowInteropHelper(this).Handle, 2);
            var info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
            GetMonitorInfo(monitor, ref info);
            var d = (PresentationSource.FromVisual(this)?.CompositionTarget?.TransformFromDevice ?? Matrix.Identity);
            var a = d.Transform(new Point(info.rcMonitor.Left, info.rcMonitor.Top));
            var z = d.Transform(new Point(info.rcMonitor.Right, info.rcMonitor.Bottom));
            _fsState = WindowState;
            _fsTopmost = Topmost;
            _fsBounds = WindowState == WindowState.Normal ? new Rect(Left, Top, Width, Height) : RestoreBounds;
            if (chrome != null)
            {
                _fsCaption = chrome.CaptionHeight;
                _fsResize = chrome.ResizeBorderThickness;
                chrome.CaptionHeight = 0;
                chrome.ResizeBorderThickness = new Thickness(0);
            }
            _fullScreen = true;
            _fsInfo = InfoBar.Visibility;
            _fsAi = AiPanel.Visibility;
            TitleBarPanel.Visibility = NavBarPanel.Visibility = Visibility.Collapsed;
            BookmarksBarHost.Visibility = InfoBar.Visibility = AiPanel.Visibility = Visibility.Collapsed;

            WindowState = WindowState.Normal;
            RootBorder.BorderThickness = new Thickness(0);
            Left = a.X; Top = a.Y; Width = z.X - a.X; Height = z.Y - a.Y;
            Topmost = true;
            ShowFullScreenHint();
            return;
        }
        _fullScreen = false;
        Topmost = _fsTopmost;
        if (chrome != null)
        {
            chrome.CaptionHeight = _fsCaption;
            chrome.ResizeBorderThickness = _fsResize;
        }
        TitleBarPanel.Visibility = NavBarPanel.Visibility = Visibility.Visible;
        DrawBookmarksBarHere();
        Left = _fsBounds.Left; Top = _fsBounds.Top; Width = _fsBounds.Width; Height = _fsBounds.Height;
        WindowState = _fsState;
        ShowWindowState();
        InfoBar.Visibility = _fsInfo;
        AiPanel.Visibility = _fsAi;
        // A page asking for full screen holds full screen on the page's own terms too.
        _active?.View.CoreWebView2?.ExecuteScriptAsync(
            "if (document.fullscreenElement) document.exitFullscreen().catch(()=>{})");
    }

    private void ShowFullScreenHint() => _active?.View.CoreWebView2?.ExecuteScriptAsync(
        "(()=>{const h=document.fullscreenElement||document.body||document.documentElement;if(!h)return;"
        + "const d=document.createElement('div');d.textContent='Full screen · press F11 or Esc to leave';"
        + "d.style.cssText='position:fixed;top:24px;left:50%;transform:translateX(-50%);z-index:2147483647;"
        + "background:rgba(32,32,32,.85);color:#fff;font:16px system-ui,sans-serif;padding:8px 16px;"
        + "border-radius:8px;pointer-events:none;transition:opacity .6s';h.appendChild(d);"
        + "setTimeout(()=>d.style.opacity='0',2600);setTimeout(()=>d.remove(),3300);})()");

    /// <summary>The help cache's file, in the app's own data folder with everything else the browser saves.</summary>
    private static string HelpCache => Path.Combine(DataDir, "help.json");

    /// <summary>This app's version, in three parts.</summary>
    private static string AppVersion => typeof(MainWindow).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>
    /// The help data from the help server. Cached to one small file, read back the next time the
    /// server can't be reached.
    /// </summary>
    private static async Task<JsonNode?> HelpDataAsync(bool refresh = false)
    {
        if (_helpData != null && !refresh) return _helpData;
        try
        {
            string json = await HelpHttp.GetStringAsync("https://api.helpdesk.example/browser/help/faqs.json");
            _helpData = JsonNode.Parse(json);
            Directory.CreateDirectory(DataDir);
            File.WriteAllText(HelpCache, json);
        }
        catch
        {
            try { _helpData ??= JsonNode.Parse(File.ReadAllText(HelpCache)); }
            catch { }
        }
        return _helpData;
    }

    /// <summary>A help event to the server, without waiting and silently either way.</summary>
    private static async void HelpStat(object body)
    {
        try { await HelpHttp.PostAsJsonAsync("https://api.helpdesk.example/browser/help/stats", body); }
        catch { }
    }

    /// <summary>Open the Help panel, optionally asking it a question.</summary>
    internal void OpenHelp(string? search = null)
    {
        HelpPanel.Visibility = Visibility.Visible;
        _ = FillHelpAsync(search);
    }

    private void HelpToggle_Click(object sender, RoutedEventArgs e)
    {
        if (HelpPanel.Visibility == Visibility.Visible) HelpPanel.Visibility = Visibility.Collapsed;
        else OpenHelp(null);
    }

    private void HelpTab_Click(object sender, RoutedEventArgs e)
    {
        HelpPanel.Visibility = Visibility.Collapsed;
        _ = NewTabAsync(StartUrl + "help.html");
    }

    /// <summary>Put the help page into the panel, or, asked to again, just ask it something.</summary>
    private async Task FillHelpAsync(string? search)
    {
        try
        {
            if (_helpView == null)
            {
                var view = new WebView2();
                HelpHost.Children.Clear();
                HelpHost.Children.Add(view);
                await view.EnsureCoreWebView2Async(await GetEnvironmentAsync());
                var core = view.CoreWebView2;
                core.Settings.AreDevToolsEnabled = false;
                core.Settings.IsStatusBarEnabled = false;
                core.AddWebResourceRequestedFilter(StartUrl + "*", CoreWebView2WebResourceContext.All);
                core.WebResourceRequested += (_, e) =>
                {
                    string path = new Uri(e.Request.Uri).AbsolutePath.TrimStart('/');
                    var stream = path == "help.html"
                        ? typeof(MainWindow).Assembly.GetManifestResourceStream("help.html") : null;
                    e.Response = stream != null
                        ? core.Environment.CreateWebResourceResponse(stream, 200, "OK", "Content-Type: text/html; charset=utf-8")
                        : core.Environment.CreateWebResourceResponse(null, 404, "Not found", "");
                };
                core.NewWindowRequested += (_, e) => { e.Handled = true; _ = NewTabAsync(e.Uri); };
                core.NavigationStarting += (_, e) =>
                {
                    if (e.Uri.StartsWith(StartUrl)) return;
                    e.Cancel = true;
                    _ = NewTabAsync(e.Uri);
                };
                core.WebMessageReceived += (_, e) =>
                {
                    if (!e.Source.StartsWith(StartUrl)) return;
                    try { OnHelpPageMessage(core, JsonDocument.Parse(e.WebMessageAsJson).RootElement, true); }
                    catch { }
                };
                _helpView = view;
                core.Navigate(StartUrl + "help.html?panel=1" + (search != null ? "&q=" + Uri.EscapeDataString(search) : ""));
            }
            else if (search != null && _helpView.CoreWebView2 != null)
                _helpView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new { action = "search", q = search }));
        }
        catch (Exception ex) { LogError("Help panel: " + ex.Message); }
    }

    /// <summary>A message arriving from the help page, in the panel or in its own tab.</summary>
    internal async void OnHelpPageMessage(CoreWebView2 core, JsonElement msg, bool inPanel)
    {
        string act = msg.GetProperty("t").GetString()!;
        switch (act)
        {
            case "help-ready":
                var data = await HelpDataAsync(true);
                core.PostWebMessageAsJson(JsonSerializer.Serialize(new
                {
                    t = "data", data, voted = S.HelpVoted, carry = TourCarryOnLabel(), version = AppVersion, inPanel,
                }));
                break;
            case "help-show":
                var run = ShowStepsFrom(msg.GetProperty("show"));
                string? runTitle = msg.TryGetProperty("title", out var st) ? st.GetString() : null;
                if (run.Count > 0) RunSpotlight(run, runTitle);
                break;
            case "help-vote":
                string id = msg.GetProperty("id").GetString() ?? "";
                if (id.Length == 0 || S.HelpVoted.Contains(id)) break;
                S.HelpVoted.Add(id);
                S.Save();
                HelpStat(new { kind = "helpful", id, up = msg.GetProperty("yes").GetBoolean() });
                break;
            case "help-nofind":
                string q = msg.GetProperty("q").GetString() ?? "";
                if (q.Trim().Length < 3) break;
                HelpStat(new { kind = "nofind", q = q.Trim()[..Math.Min(120, q.Trim().Length)] });
                break;
            case "help-report":
                ShowReportProblem();
                break;
            case "help-tab":
                HelpTab_Click(this, new RoutedEventArgs());
                break;
            case "help-tour":
                HelpPanel.Visibility = Visibility.Collapsed;
                TourCarryOnOrStart();
                break;
            case "help-tour-start":
                HelpPanel.Visibility = Visibility.Collapsed;
                StartTourPart(1);
                break;
        }
    }

    /// <summary>The help page's "show me" steps, as tour steps; steps aimed at the ad button are skipped.</summary>
    private static List<TourStep> ShowStepsFrom(JsonElement show)
    {
        var steps = new List<TourStep>();
        if (show.ValueKind != JsonValueKind.Array) return steps;
        foreach (var h in show.EnumerateArray())
        {
            string target = h.TryGetProperty("target", out var tg) ? tg.GetString() ?? "" : "";
            if (target == "AdButton") continue;
            string text = h.TryGetProperty("text", out var tx) ? tx.GetString() ?? "" : "";
            string title = h.TryGetProperty("title", out var ti) ? ti.GetString() ?? "" : "";
            steps.Add(new TourStep("help", target, title.Length > 0 ? title : "Look here", text,
                h.TryGetProperty("tryIt", out var ty) && ty.ValueKind == JsonValueKind.True, text));
        }
        return steps;
    }

    private void ShowWhatsNew(JsonNode entry, bool justUpdated)
    {
        var items = (entry["items"]?.AsArray() ?? []).Where(i => i != null).Select(i => i!).ToList();
        if (items.Count == 0) return;
        string first = items[0]["title"]?.GetValue<string>() ?? "";
        string more = items.Count > 1 ? $" and {items.Count - 1} more" : "";
        ShowBubble(null, justUpdated ? $"Bothy is now version {entry["version"]}" : $"New in version {entry["version"]}",
            $"New in this version: {first}{more}.",
            new BarButton("Show me", () => RunSpotlight(WhatsNewSteps(items), $"What's new in {entry["version"]}")),
            new BarButton("Not now", () => { }),
            new BarButton("Report a problem", ShowReportProblem));
    }
}
