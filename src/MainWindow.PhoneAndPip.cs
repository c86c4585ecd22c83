using System.Media;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using AlnoLio;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace AlnoLio;

public partial class MainWindow : Window
{
    // === REMOTE PHONE =====================================================
    // The phone page lives in one WebView2 window shared by every browser window.
    // It is created off screen and hidden; it only shows when the phone is popped out.
    private async Task CreatePhoneWindowAsync(string shown)
    {
        // Set first, so the shown number is in place before any await.
        _phoneShown = shown;
        var area  = SystemParameters.WorkArea;
        var win   = new Window
        {
            Title = $"CyvaVo phone  {shown}".Trim(),
            Width = 460,
            Height = Math.Min(780, area.Height - 40),
            Icon = Icon,
            ShowInTaskbar = false, ShowActivated = false,
            // Placed far off screen so it never flashes up while the page is set up.
            WindowStartupLocation = WindowStartupLocation.Manual,
            Left = -20000, Top = -20000,
        };
        var view  = new WebView2();
        _phoneGrid = new Grid();
        _phoneGrid.Children.Add(view);
        win.Content = _phoneGrid;
        // A close by the user only hides the window, keeping the page and any call alive. Only
        // ClosePhone, by setting _phoneQuitting, lets it really close.
        win.Closing += (_, e) => { if (!_phoneQuitting) { e.Cancel = true; HidePhone(); } };
        // Shown before the engine is set up, at the off-screen spot above, and hidden again once
        // setup is done.
        win.Show();

        var env = await GetEnvironmentAsync();
        await view.EnsureCoreWebView2Async(env);
        var core  = view.CoreWebView2;
        core.Settings.AreDevToolsEnabled    = false;
        core.Settings.IsStatusBarEnabled    = false;
        // Registered before the first navigation, so every document the page loads gets it.
        await core.AddScriptToExecuteOnDocumentCreatedAsync(CameraInjection());
        core.PermissionRequested += (_, e) =>
        {
            // An exact host match over https only; a URI that cannot be parsed is never ours.
            bool ours = Uri.TryCreate(e.Uri, UriKind.Absolute, out var u)
                        && u.Host == "api.phoneservice.example" && u.Scheme == "https";
            // Only our own page gets the microphone and notifications.
            e.State = ours && e.PermissionKind is
                      CoreWebView2PermissionKind.Microphone or CoreWebView2PermissionKind.Notifications
                          ? CoreWebView2PermissionState.Allow
                          : CoreWebView2PermissionState.Deny;
        };
        // No window of its own ever opens. The link goes to a tab in Host, and without a Host
        // nothing opens.
        core.NewWindowRequested += async (_, e) => { e.Handled = true; if (Host is { } h) { await h.NewTabAsync(e.Uri); h.BringForward(); } };
        // Links that lead away from the phone page open in a browser tab instead.
        core.NavigationStarting += (_, e) =>
        {
            // A URI that cannot be parsed is not "away" and loads in the phone view. So do away
            // links with schemes other than http or https.
            bool away = Uri.TryCreate(e.Uri, UriKind.Absolute, out var u) && u.Host != "api.phoneservice.example";
            if (away && u.Scheme is "http" or "https")
            {
                e.Cancel = true;
                // Without a Host, the navigation is only cancelled.
                _ = Host?.NewTabAsync(e.Uri);
            }
        };
        // Handled by Host when there is one, else by the window that made the phone.
        core.WebMessageReceived += (_, e) => (Host ?? this).OnPhoneMessage(e);
        // These are set only after setup succeeded. A throw above leaves them null, so
        // StartPhoneIfWantedAsync can try again.
        _phoneWin  = win;
        _phoneView = view;
        win.Hide();
        // Moved while hidden, so popping out shows it centred near the top. For example, a
        // 1920-wide work area and width 460 give Left = 730.
        win.Left = area.Left + (area.Width - win.Width) / 2;
        win.Top  = area.Top  + 20;
        // Sign-in errors are logged inside, so the phone counts as started even if the page did
        // not load.
        await LoadPhonePageAsync();
    }

    // Signs the phone page in through a one-time web link from the account service.
    private async Task LoadPhonePageAsync()
    {
        var core = _phoneView?.CoreWebView2;
        if (core == null) return;
        try
        {
            // The one-time link is fetched fresh on every load and never reused.
            var link = await CallAccount("/weblink", new { page = "/browser/phone" }, null);
            // A reply without "url" throws here and is logged below.
            core.Navigate(link.GetProperty("url").GetString()!);
        }
        catch (Exception e) { LogError("Phone sign-in: " + e.Message); }
    }

    // Messages posted by the phone page: ringing, missed calls, voicemail, its number.
    private void OnPhoneMessage(CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Only our own pages may drive the phone.
        bool ours = Uri.TryCreate(e.Source, UriKind.Absolute, out var u) && u.Host == "api.phoneservice.example";
        if (!ours) return;
        JsonElement j;
        // Cloned because the document is disposed when the using ends. Messages that are not JSON
        // text are dropped.
        try { using var doc = JsonDocument.Parse(e.TryGetWebMessageAsString()); j = doc.RootElement.Clone(); }
        catch { return; }
        var core = _phoneView?.CoreWebView2;
        // Contacts messages are handled first; anything else falls through to the switch.
        if (core != null && OnPhoneContactsMessage(core, j)) return;
        string from = Str(j, "from");
        switch (Str(j, "type"))
        {
            case "ring":
                ShowPhone(ringing: true);
                StartPhoneRing();
                CallToast("📞 Incoming call", (from.Length > 0 ? from : "Someone") + " is ringing your CyvaVo number.");
                break;
            case "ring-stop":
                StopPhoneRing();
                // Topmost is cleared here after being set by a ring.
                if (_phoneWin is not null) _phoneWin.Topmost = false;
                break;
            case "missed":
                StopPhoneRing();
                CallToast("Missed call", (from.Length > 0 ? from : "Someone") + " rang your CyvaVo number.");
                break;
            case "voicemail":
                CallToast("📨 New message", (from.Length > 0 ? from : "Someone")
                          + " left you a message. Open ☎️ My phone to read or listen.");
                break;
            case "ready":                                               // the number the window shows changed
                string shown = Str(j, "shown");
                // An empty "shown" keeps the number already known.
                if (shown.Length > 0) _phoneShown = shown;
                if (_phoneWin is not null) _phoneWin.Title = $"CyvaVo phone  {_phoneShown}";
                // Every window's title is updated. Trim drops the trailing spaces when no number
                // is known.
                foreach (var w in _windows) w.PhoneTitle.Text = $"📞 Phone  {_phoneShown}".Trim();
                break;
            case "signed-out":
                // Every five minutes, at most: never put the page into a sign-in loop.
                if (DateTime.Now - _phoneReloaded > TimeSpan.FromMinutes(5)) { _phoneReloaded = DateTime.Now; _ = LoadPhonePageAsync(); }
                break;
        }
    }

    // === SHOWING AND HIDING THE PHONE =====================================
    // Exactly one shows at a time: the popped-out window, or the dock. Its page stays
    // loaded throughout, so a call that arrives while it is on screen rings it in place.
    private void ShowPhone(bool ringing = false, bool here = false)
    {
        // Nothing happens until the phone has been created.
        if (_phoneGrid is null || _phoneWin is null) return;
        if (ringing || here) ShowPhoneTab(null);   // a call or "My phone" shows the phone page, not Chats
        if (_phonePopped)
        {
            if (!_phoneWin.IsVisible) _phoneWin.Show();
            if (_phoneWin.WindowState == WindowState.Minimized) _phoneWin.WindowState = WindowState.Normal;
            // Only a ring makes the window topmost; ring-stop and HidePhone clear it.
            if (ringing) _phoneWin.Topmost = true;
            _phoneWin.Activate();
        }
        else
        {
            // With here, the phone docks in this window. Otherwise it goes to the window that
            // holds it, else Host, else this one.
            var dock = here ? this : (PhoneHolder() ?? Host ?? this);
            dock.ShowPhonePanel();
            // Calls and a phone opened by hand bring the docking window forward.
            if (ringing || here) dock.BringForward();
        }
    }

    private void HidePhone()
    {
        StopPhoneRing();
        // Also hides a phone window that is visible without being popped out.
        if (_phonePopped || (_phoneWin?.IsVisible ?? false))
        {
            _phonePopped = false;
            if (_phoneWin is not null) { _phoneWin.Topmost = false; _phoneWin.Hide(); }
        }
        // Only the holding window's dock is collapsed.
        if (PhoneHolder() is { } h) h.PhonePanel.Visibility = Visibility.Collapsed;
        UpdateCaptureBlock();
    }

    // A call rings every two and a half seconds until the page reports it is over.
    private void StartPhoneRing()
    {
        // A ring already going is stopped first, so two ring timers never run at once.
        _phoneRing?.Stop();
        _phoneRing = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
        _phoneRing.Tick += (_, _) => SystemSounds.Asterisk.Play();
        // The first sound plays at once, not 2.5 s later.
        SystemSounds.Asterisk.Play();
        _phoneRing.Start();
        // A page that never says the call is over must not ring forever.
        // One stop timer, started again for each call, so an earlier call's can't cut this one short.
        _phoneRingStop?.Stop();
        // At 2.5 s intervals, 35 s gives about 14 rings.
        _phoneRingStop = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(35) };
        _phoneRingStop.Tick += (_, _) => StopPhoneRing();
        _phoneRingStop.Start();
    }

    private void StopPhoneRing()
    {
        _phoneRing?.Stop();
        _phoneRing = null;
        // The stop timer is only stopped, not cleared; the next StartPhoneRing replaces it.
        _phoneRingStop?.Stop();
    }

    // Opens the phone, signing in first if needed, and optionally dials a number.
    private async Task OpenPhoneAsync(string? dial = null)
    {
        // If not signed in and the sign-in does not succeed, nothing opens.
        if (AccountToken() == null && !await SignInAsync()) return;
        if (!await StartPhoneIfWantedAsync())
        { MessageBox.Show(this, "Your phone couldn't start. Please check the internet connection.", "Phone"); return; }
        ShowPhone(here: true);
        if (!string.IsNullOrWhiteSpace(dial))
        {
            var core = _phoneView?.CoreWebView2;
            // The number is serialized as a JS string, so quotes in it cannot break the script.
            // ptDial is checked first, so a page without it raises no error.
            if (core is not null)
                await core.ExecuteScriptAsync("window.ptDial && window.ptDial(" + JsonSerializer.Serialize(dial) + ")");
        }
    }

    // Close every phone window for good.
    private static void ClosePhone()
    {
        // Set before Close, so the Closing handler lets the window really close.
        _phoneQuitting = true;
        _phoneRing?.Stop();
        _phoneCheck?.Stop();
        try { _phoneWin?.Close(); } catch { }
    }

    // A tel: link in any tab rings the number from the built-in phone.
    private bool HandleTelLink(string uri)
    {
        // sms: links start a text to the number in Chats.
        if (uri.StartsWith("sms:", StringComparison.OrdinalIgnoreCase))
        {
            // "sms:123?body=hi" gives "123".
            var n = Uri.UnescapeDataString(uri[4..]).Split('?', ';')[0].Trim();
            // Queued on the dispatcher, so the link counts as handled at once.
            _ = Dispatcher.InvokeAsync(async () => { if (await ChatsReadyAsync()) await TextNumberAsync(n); });   // Chats needs the phone started
            return true;
        }
        if (!uri.StartsWith("tel:", StringComparison.OrdinalIgnoreCase)) return false;
        // "tel:123;ext=4" gives "123".
        var raw = Uri.UnescapeDataString(uri[4..]).Split(';')[0].Trim();   // ";ext=", ";phone-context="
        _ = OpenPhoneAsync(raw);
        return true;
    }

    // === TAB PiP ==========================================================
    // A page's video is put into the browser's own Picture-in-Picture window, which is
    // then watched: dropped on the side bar, it becomes the now-playing card.
    private async Task SetUpPipAsync(BrowserTab tab)
    {
        var core = tab.View.CoreWebView2;
        // Added to a core already in use, so only documents created from now on get the script.
        await core.AddScriptToExecuteOnDocumentCreatedAsync(PipScript.Value);

        // Right-click a video → a "Pop out video" item leads the menu.
        core.ContextMenuRequested += (_, e) =>
        {
            try
            {
                // The item is added only for videos. Any failure while building the menu leaves it
                // unchanged.
                if (e.ContextMenuTarget.Kind != CoreWebView2ContextMenuTargetKind.Video) return;
                var item = core.Environment.CreateContextMenuItem("Pop out video   (Ctrl+Shift+P)", null, CoreWebView2ContextMenuItemKind.Command);
                // tab.Win is read when the item is chosen, so it is the window that owns the tab
                // then.
                item.CustomItemSelected += (_, _) => _ = tab.Win.PopOutVideoAsync(tab);
                e.MenuItems.Insert(0, item);
            }
            catch { }
        };

        // The card belongs to the page that launched it; redirects do not clear it.
        core.NavigationStarting += (_, e) =>
        {
            // Only navigation started in the card's own tab closes it, and the video is not
            // paused.
            if (ReferenceEquals(_nowTab, tab) && !e.IsRedirected)
                _ = tab.Win.Dispatcher.BeginInvoke(() => CloseNowPlaying(stop: false));
        };
    }

    // Runs an expression in the page through DevTools and returns its value as text.
    private static async Task<string?> PageEval(CoreWebView2? core, string expr, bool gesture = false)
    {
        if (core == null) return null;
        try
        {
            // returnByValue gives plain values and awaitPromise waits for async expressions. Any
            // failure returns null.
            using var doc = JsonDocument.Parse(await core.CallDevToolsProtocolMethodAsync("Runtime.evaluate",
                                                                                          JsonSerializer.Serialize(new { expression = expr, userGesture = gesture, returnByValue = true, awaitPromise = true })));
            // Strings come back unquoted and anything else as raw JSON: true gives "true", 1 gives
            // "1".
            if (doc.RootElement.TryGetProperty("result", out var r) && r.TryGetProperty("value", out var v))
                return v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText();
        }
        catch { }
        return null;
    }

    // Go straight to the video: this tab's own picture-in-picture window.
    internal async Task PopOutVideoAsync(BrowserTab? tab, bool auto = false)
    {
        // A null tab means the active one.
        tab ??= _active;
        if (tab == null) return;
        // The video is the one already in PiP, else a playing one, else the largest that has data.
        // If it is already in PiP, the call leaves PiP and returns "back". The gesture is passed
        // because requestPictureInPicture needs user activation.
        var r = await PageEval(tab.View.CoreWebView2,
            "(async () => { const v = (() => { const vs = [...document.querySelectorAll('video')].filter(v => v.readyState > 0 || v.currentSrc); return document.pictureInPictureElement || vs.find(v => !v.paused) || vs.sort((a, b) => b.clientWidth * b.clientHeight - a.clientWidth * a.clientHeight)[0] || null; })(); if (!v) return 'none'; if (document.pictureInPictureElement === v) { await document.exitPictureInPicture(); return 'back'; } try { v.disablePictureInPicture = false; v.removeAttribute('disablepictureinpicture'); } catch (e) {} await v.requestPictureInPicture(); return 'ok'; })()",
            gesture: true);
        // A page with no video gets a bar only when asked by hand, never for an automatic pop-out.
        if (r == "ok")
        {
            // Records whether the PiP was automatic, so a tab switch leaves only automatic ones.
            tab.PipAuto = auto;
            // The card closes without pausing, since the video now plays in PiP.
            if (ReferenceEquals(_nowTab, tab)) CloseNowPlaying(stop: false);
        }
        else if (r == "none" && !auto)
            ShowBar(tab, "pip", "There's no video on this page to pop out.");
    }

    /// <summary>
    /// True only when the chosen video is playing; any failure reads as not playing.
    /// </summary>
    private async Task<bool> IsPlayingAsync(BrowserTab tab)
        => await PageEval(tab.View.CoreWebView2, "(() => { const v = (() => { const vs = [...document.querySelectorAll('video')].filter(v => v.readyState > 0 || v.currentSrc); return document.pictureInPictureElement || vs.find(v => !v.paused) || vs.sort((a, b) => b.clientWidth * b.clientHeight - a.clientWidth * a.clientHeight)[0] || null; })(); return !!(v && !v.paused && !v.ended); })()") == "true";

    internal void OnPipChanged(BrowserTab tab, bool on)
    {
        tab.PipOn = on;
        if (on) _pipTabs.Add(tab); else _pipTabs.Remove(tab);
        // The watch starts on entering PiP; leaving is cleaned up by WatchPip.
        if (on) StartPipWatch();
    }

    // With automatic PiP on: the tab switched to leaves a PiP it was put into
    // automatically, and the tab left behind pops out its video if it is playing.
    internal async void PipOnTabSwitch(BrowserTab? previous, BrowserTab now)
    {
        if (!S.PipAuto) return;
        try
        {
            // A PiP opened by hand is left alone.
            if (now.PipOn && now.PipAuto)
                await PageEval(now.View.CoreWebView2, "document.exitPictureInPicture().then(() => 1, () => 0)");
            // The tab left behind may be closing, so it is checked before the page is queried.
            if (previous != null && !ReferenceEquals(previous, now) && !previous.PipOn && TabAlive(previous)
                && await IsPlayingAsync(previous))
                await PopOutVideoAsync(previous, auto: true);
        }
        catch { }
    }

    internal void PipOnMinimise()
    {
        if (!S.PipAuto || _active == null || _active.PipOn) return;
        var tab = _active;
        // Pop out only if this tab is visibly playing.
        _ = Dispatcher.InvokeAsync(async () =>
        {
            if (await IsPlayingAsync(tab)) await PopOutVideoAsync(tab, auto: true);
        });
    }

    private static void StartPipWatch()
    {
        // One timer serves every window.
        if (_pipWatch != null) return;
        _pipWatch = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        _pipWatch.Tick += (_, _) => WatchPip();
        _pipWatch.Start();
    }

    // While the mouse button is down the PiP window is tracked; once it is let go over
    // the side bar, the video is handed to the now-playing card.
    private static void WatchPip()
    {
        _pipTabs.RemoveWhere(t => !TabAlive(t) || !t.PipOn);
        // The timer stops when no tab is left, and StartPipWatch makes a new one.
        if (_pipTabs.Count == 0) { _pipWatch?.Stop(); _pipWatch = null; return; }
        // Only one tab is checked on each tick.
        var tab = _pipTabs.Last();
        uint pid;
        // An engine that has gone skips this tick.
        try { pid = tab.View.CoreWebView2.BrowserProcessId; } catch { return; }
        var pipWin = FindPipWindow(pid);
        if (pipWin == null) return;
        // The high bit of GetAsyncKeyState means the key is down now.
        if ((GetAsyncKeyState(0x01) & 0x8000) != 0) { _pipLast = pipWin; return; }   // button still down: track
        // A drop is a button that was down on an earlier tick and is up on this one. A drag
        // shorter than one 300 ms tick can be missed.
        if (_pipLast == null) return;                                                // not dragging: at rest
        _pipLast = null;
        var win = tab.Win;
        // A hidden or minimised window takes no drop.
        if (!win.IsVisible || win.WindowState == WindowState.Minimized) return;
        if (win.IsDroppedOnSide(pipWin.Value))
            _ = win.TuckIntoSideBarAsync(tab);
    }

    private static System.Windows.Rect? FindPipWindow(uint browserPid)
    {
        System.Windows.Rect? found = null;
        // Returning false stops EnumWindows, so the first match is the one used.
        EnumWindows((h, _) =>
        {
            if (!IsWindowVisible(h)) return true;
            GetWindowThreadProcessId(h, out var pid);
            // PiP windows are matched by the browser process id.
            if (pid != browserPid) return true;
            var sb = new StringBuilder(256);
            GetWindowText(h, sb, 256);
            var title = sb.ToString();
            // Only the English window titles are matched.
            if (!title.Contains("Picture in picture", StringComparison.OrdinalIgnoreCase) &&
                !title.Contains("Picture-in-picture", StringComparison.OrdinalIgnoreCase)) return true;
            if (GetWindowRect(h, out var r))
                found = new System.Windows.Rect(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top);
            return false;
        }, nint.Zero);
        return found;
    }

    // Over our window, with its centre on the side bar or close to the right-hand edge
    // (so half of the PiP window may stick out).
    private bool IsDroppedOnSide(System.Windows.Rect pipPx)
    {
        try
        {
            var src = PresentationSource.FromVisual(this);
            if (src?.CompositionTarget == null) return false;
            // M11 is the horizontal scale, e.g. 1.5 at 150 %.
            var m = src.CompositionTarget.TransformToDevice;             // device px per DIP
            // PointToScreen gives device pixels, the same units as the PiP rect.
            var winPx = new System.Windows.Rect(PointToScreen(new System.Windows.Point(0, 0)),
                                                PointToScreen(new System.Windows.Point(ActualWidth, ActualHeight)));
            if (!winPx.IntersectsWith(pipPx)) return false;
            var centre = new System.Windows.Point(pipPx.X + pipPx.Width / 2, pipPx.Y + pipPx.Height / 2);
            if (SideBar.Visibility == Visibility.Visible)
            {
                var barPx = new System.Windows.Rect(
                    SideBar.PointToScreen(new System.Windows.Point(0, 0)),
                    SideBar.PointToScreen(new System.Windows.Point(SideBar.ActualWidth, SideBar.ActualHeight)));
                if (barPx.Contains(centre)) return true;
            }
            // 90 DIPs of slack, which is 135 px at 150 %.
            double slack = 90 * m.M11;
            // For a window right edge of 1900, a PiP width of 400 and slack 90: the PiP's right
            // edge must be at least 1896 and its centre X at least 1610.
            return pipPx.Right >= winPx.Right - 4 && centre.X >= winPx.Right - pipPx.Width / 2 - slack;
        }
        catch { return false; }
    }

    // The video leaves its PiP window, keeps playing in the tab, and the now-playing
    // card takes its place.
    private async Task TuckIntoSideBarAsync(BrowserTab tab)
    {
        // PiP is left first. The .then handlers keep the promise from rejecting when the video is
        // not in PiP.
        await PageEval(tab.View.CoreWebView2, "document.exitPictureInPicture().then(() => 1, () => 0)");
        // Leaving picture-in-picture can pause the video: start it again.
        await PageEval(tab.View.CoreWebView2, "(() => { const v = (() => { const vs = [...document.querySelectorAll('video')].filter(v => v.readyState > 0 || v.currentSrc); return document.pictureInPictureElement || vs.find(v => !v.paused) || vs.sort((a, b) => b.clientWidth * b.clientHeight - a.clientWidth * a.clientHeight)[0] || null; })(); if (v && v.paused) v.play().catch(() => {}); return 1; })()", gesture: true);
        ShowNowPlaying(tab);
    }

    // Only one window shows the now-playing card at a time.
    private void ShowNowPlaying(BrowserTab tab)
    {
        foreach (var w in _windows)
            if (!ReferenceEquals(w, this)) w.HideNowCard();
        _nowTab = tab;
        // The card is built once per window and reused.
        if (NowHost.Children.Count == 0) BuildNowCard();
        NowPanel.Visibility = Visibility.Visible;
        _nowTimer ??= new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
        // Removed before being added, so repeated calls never attach NowTick twice.
        _nowTimer.Tick -= NowTick;
        _nowTimer.Tick += NowTick;
        _nowTimer.Start();
        // The first update is made at once, not after 1.5 s.
        NowTick(null, EventArgs.Empty);
    }

    private void HideNowCard()
    {
        NowPanel.Visibility = Visibility.Collapsed;
        // Only hides this window's card; _nowTab is left as it is.
        _nowTimer?.Stop();
    }

    // Hides the card everywhere; with stop, the tab's video is paused as well.
    private static void CloseNowPlaying(bool stop)
    {
        var tab = _nowTab;
        // Cleared first, so no window keeps pointing at the tab.
        _nowTab = null;
        foreach (var w in _windows) w.HideNowCard();
        // The video is paused only with stop, and only while the tab is still alive.
        if (stop && tab != null && TabAlive(tab))
            _ = PageEval(tab.View.CoreWebView2, "(() => { const v = (() => { const vs = [...document.querySelectorAll('video')].filter(v => v.readyState > 0 || v.currentSrc); return document.pictureInPictureElement || vs.find(v => !v.paused) || vs.sort((a, b) => b.clientWidth * b.clientHeight - a.clientWidth * a.clientHeight)[0] || null; })(); if (v) v.pause(); return 1; })()");
    }
}
