/*
 * Handles this window's keyboard shortcuts, runs a phone-screen helper process and reports its
 * state to meeting pages, builds the radio side-page tabs, shows web notifications as Windows
 * toasts, and routes messages that injected page scripts post back. The helper gets a random
 * secret on its standard input. Its "EVENT" output lines drive one shared state string, which
 * SetMirrorState pushes to every meeting-page tab through TellMeetPage. When a meeting page asks
 * to share, a token is fetched from the helper using that secret, and AllowPhoneShareLocalAccess
 * opens local access for only two minutes after that request. OnPageMessage, hooked up by
 * ApplyPasswordsAsync, reads each JSON message's "t" field and sends it to the matching handler.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;
using Windows.UI.Notifications;

namespace AlnoLio;

public partial class MainWindow : Window
{
    /// <summary>
    /// Ctrl+Alt combinations go to LayoutShortcut first and stop there if it takes the key. Other
    /// keys are tested top to bottom, so each Ctrl+Shift branch must stay above its plain Ctrl
    /// form. Ctrl+H, Ctrl+D and Ctrl+Tab match whether or not Shift is held.
    /// </summary>
    async void OnShortcut(object sender, KeyEventArgs e)
    {
        bool ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        bool alt = Keyboard.Modifiers.HasFlag(ModifierKeys.Alt);
        // While Alt is held, WPF reports Key.System and puts the real key in SystemKey. Alt+Left,
        // Alt+Right and the Ctrl+Alt layout keys depend on this unwrap.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        bool shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
        if (ctrl && alt && !shift && LayoutShortcut(key)) { e.Handled = true; return; }

        if (ctrl && shift && key == Key.N) { e.Handled = true; OpenWindow(true); }
        else if (ctrl && !shift && key == Key.N) { e.Handled = true; OpenWindow(false); }
        else if (ctrl && shift && key == Key.P) { e.Handled = true; await PopOutVideoAsync(_active, false); }
        else if (ctrl && shift && key == Key.B) { e.Handled = true; S.BookmarksBar = !S.BookmarksBar; S.Save(); DrawBookmarksBar(); }
        else if (ctrl && shift && key == Key.O) { e.Handled = true; ShowBookmarks(); }
        else if (ctrl && shift && key == Key.Delete) { e.Handled = true; await DeleteEverythingNowAsync(); }
        else if (ctrl && key == Key.H) { e.Handled = true; ShowHistory(); }
        else if (ctrl && key == Key.D) { e.Handled = true; StarPage(); }
        else if (ctrl && shift && key == Key.T) { e.Handled = true; await ReopenClosedTabAsync(); }
        else if (ctrl && key == Key.T) { e.Handled = true; await NewTabAsync(StartUrl, false); }
        else if (ctrl && key == Key.W) { e.Handled = true; if (_active != null) CloseTab(_active, true); }
        else if (ctrl && key == Key.L) { e.Handled = true; AddressBar.Focus(); }
        else if (ctrl && key == Key.J) { e.Handled = true; ToggleAi(); }
        else if (key == Key.F1) { e.Handled = true; HelpToggle_Click(this, e); }
        else if (key == Key.F5) { e.Handled = true; _active?.View.Reload(); }
        else if (key == Key.F11)
        {
            e.Handled = true;
            SetFullScreen(!_fullScreen);
            // The hint is shown only on entering full screen, which is why it is checked after the
            // toggle.
            if (_fullScreen) ShowFullScreenHint();
        }
        else if (key == Key.Escape && _fullScreen) { e.Handled = true; SetFullScreen(false); }
        else if (key == Key.Escape && (InLayout || S.FullScreenInTab) && _active?.View.CoreWebView2?.ContainsFullScreenElement == true)
        {
            e.Handled = true;
            // Asks the page to leave its own element full screen without waiting for it. The catch
            // swallows the rejected promise if nothing is full screen by the time the script runs.
            _ = _active.View.CoreWebView2.ExecuteScriptAsync("if (document.fullscreenElement) document.exitFullscreen().catch(()=>{})");
        }
        else if (alt && key == Key.Left) { e.Handled = true; Back_Click(this, e); }
        else if (alt && key == Key.Right) { e.Handled = true; Forward_Click(this, e); }
        else if (ctrl && key == Key.Tab && _tabs.Count > 1 && _active != null)
        {
            e.Handled = true;
            int step = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? -1 : 1;
            // Adding Count before the modulo keeps the index non-negative. With 3 tabs and the
            // first active, Shift gives (0 - 1 + 3) % 3 = 2, the last tab; without Shift, the last
            // tab wraps to (2 + 1 + 3) % 3 = 0.
            Activate(_tabs[(_tabs.IndexOf(_active) + step + _tabs.Count) % _tabs.Count]);
        }
    }

    static void StartMirrorIfWanted()
    {
        if (S.PhoneMirror) StartMirror();
    }

    static void StartMirror()
    {
        // A helper started by this process that is still running is left alone, so repeated calls
        // never start a second one.
        if (_mirror is { HasExited: false }) return;
        if (!File.Exists(MirrorExe)) { LogError("Phone screen: helper not found at " + MirrorExe); return; }
        // Kills leftover helper processes with that name, waiting up to two seconds for each.
        // Failures are ignored so a stubborn process does not stop the new start.
        foreach (var old in Process.GetProcessesByName("CyvaVoMirror"))
        {
            try { old.Kill(); old.WaitForExit(2000); } catch { }
        }
        try
        {
            // Standard output is redirected for the event lines and standard input for the secret
            // written below. The parent flag passes this process's id.
            _mirror = Process.Start(new ProcessStartInfo(MirrorExe, $"--parent {Environment.ProcessId} --share-secret-stdin")
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardInput = true,
                WorkingDirectory = Path.GetDirectoryName(MirrorExe)
            });
            if (_mirror == null) return;
            // 32 random bytes become 64 lowercase hex characters. This is the value later sent in
            // the share-secret header.
            _shareSecret = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
            try
            {
                _mirror.StandardInput.WriteLine(_shareSecret);
                _mirror.StandardInput.Flush();
            }
            catch (Exception ex)
            {
                // Clearing the secret leaves the helper running, but canShare then reports false
                // and share requests are refused.
                _shareSecret = null;
                LogError("Phone share: could not hand the helper its secret: " + ex.Message);
            }
            // Captured so events from a helper that has since been stopped or replaced are
            // ignored. Each handler compares _mirror with this instance before touching state.
            var started = _mirror;
            SetMirrorState("waiting");
            // Runs off the UI thread once per output line, so all UI work is marshalled through
            // UiThread. Substring(6) strips "EVENT ". Any "pin ..." event becomes the single state
            // "pin", and event names outside the four listed are dropped.
            _mirror.OutputDataReceived += (_, e) =>
            {
                var line = e.Data;
                if (line == null || !line.StartsWith("EVENT ")) return;
                var ev = line.Substring(6);
                // A PIN or a connection attempt brings the mirror page tab forward so the user can
                // see it.
                if (ev.StartsWith("pin ") || ev == "connecting")
                    UiThread.BeginInvoke(new Action(() => ShowMirrorTab()));
                var state = ev.StartsWith("pin ") ? "pin" : ev;
                if (state is "connecting" or "live" or "stopped" or "pin")
                    UiThread.BeginInvoke(new Action(() => { if (_mirror == started) SetMirrorState(state); }));
            };
            // Exited is raised only while EnableRaisingEvents is true, so this must be set for the
            // "off" state to be reached when the helper quits by itself.
            _mirror.EnableRaisingEvents = true;
            _mirror.Exited += (_, _) => UiThread.BeginInvoke(new Action(() =>
            {
                if (_mirror == started) { _shareSecret = null; SetMirrorState("off"); }
            }));
            // Asynchronous reading starts only after the handler is attached, so no early lines
            // are missed.
            _mirror.BeginOutputReadLine();
        }
        catch (Exception ex) { LogError("Phone screen: could not start helper: " + ex.Message); }
    }

    static void StopMirror()
    {
        // Clearing _mirror makes the later Exited callback fail its identity check. The "off"
        // state is therefore set here directly instead.
        try { if (_mirror is { HasExited: false }) _mirror.Kill(); } catch { }
        _mirror = null;
        _shareSecret = null;
        SetMirrorState("off");
    }

    /// <summary>
    /// Accepts only https on the default port, one of the two hosts, and a path under /meet/. A
    /// meeting page on either host at port 8443 is rejected.
    /// </summary>
    static bool IsMeetPage(string url) => Uri.TryCreate(url, UriKind.Absolute, out var u)
        && u.Scheme == "https" && u.IsDefaultPort && u.Host is "api.meet-service.example" or "meet-site.example"
        && u.AbsolutePath.StartsWith("/meet/");

    static void SetMirrorState(string state)
    {
        // An unchanged state sends nothing. A change is posted to every tab, and TellMeetPage
        // skips tabs that are not on a meeting page.
        if (_mirrorState == state) return;
        _mirrorState = state;
        foreach (var t in AllTabs) TellMeetPage(t);
    }

    /// <summary>
    /// With no json, it sends the status object: type, current state, and canShare. canShare is
    /// true only while a secret exists and the helper is running. Any failure while posting is
    /// ignored.
    /// </summary>
    static void TellMeetPage(BrowserTab tab, string? json = null)
    {
        try
        {
            var core = tab.View.CoreWebView2;
            if (core == null || !IsMeetPage(core.Source)) return;
            core.PostWebMessageAsJson(json ?? JsonSerializer.Serialize(new Dictionary<string, object?>
            {
                ["t"] = "meet-phone", ["state"] = _mirrorState,
                ["canShare"] = _shareSecret != null && _mirror is { HasExited: false }
            }));
        }
        catch { }
    }

    /// <summary>
    /// Messages from non-meeting sources are dropped. "hello" gets the status reply. "share" needs
    /// both a secret and a running helper, or the page gets an error reply.
    /// </summary>
    async void OnMeetPhoneMessage(BrowserTab tab, string source, string kind)
    {
        if (!IsMeetPage(source)) return;
        if (kind == "meet-phone-hello") { TellMeetPage(tab); return; }
        if (kind != "meet-phone-share") return;
        // Copied to a local before the await, so the header uses the secret checked here even if
        // the helper is stopped during the request.
        var secret = _shareSecret;
        if (secret == null || _mirror is not { HasExited: false })
        { TellMeetPage(tab, PhoneReply(null, "The phone screen isn't switched on in Bothy (Settings).")); return; }
        // Stamps this tab's request time. AllowPhoneShareLocalAccess treats it as a two-minute
        // window.
        _phoneShareAsked[tab] = DateTime.UtcNow;
        string? token = null, error = null;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, "http://localhost:7100/share-token");
            req.Headers.Add("X-CyvaVo-Share-Secret", secret);
            using var res = await MirrorHttp.SendAsync(req);
            if (res.IsSuccessStatusCode)
            {
                using var body = JsonDocument.Parse(await res.Content.ReadAsStringAsync());
                // Expects a JSON object with a "token" property. If it is missing, GetProperty
                // throws, and the catch below reports the helper as unreachable.
                token = body.RootElement.GetProperty("token").GetString();
            }
            else { error = "The phone helper said no."; LogError($"Phone share: helper refused the token request ({(int)res.StatusCode})"); }
        }
        catch (Exception ex) { error = "Couldn't reach the phone helper."; LogError("Phone share: token request failed: " + ex.Message); }

        if (!TabAlive(tab) || !IsMeetPage(tab.View.CoreWebView2?.Source)) return;   // navigated away while asking
        // The reply carries either a token with no error, or no token with an error. A successful
        // response whose token is JSON null falls back to the generic message.
        TellMeetPage(tab, PhoneReply(token, token != null ? null : error ?? "Couldn't start sharing."));
    }

    bool AllowPhoneShareLocalAccess(BrowserTab tab, string uri)
    {
        // Local access needs all three checks: this tab asked to share within the last two
        // minutes; the requested URI's scheme and host match the meeting host (any port or path);
        // and the tab is still on a meeting page.
        if (!_phoneShareAsked.TryGetValue(tab, out var asked) || DateTime.UtcNow - asked > TimeSpan.FromMinutes(2))
            return false;
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var u) || u.Scheme + "://" + u.Host != "https://api.meet-service.example")
            return false;
        return IsMeetPage(tab.View.CoreWebView2?.Source);
    }
    // Bothy hands over by finding any tab already showing the mirror page and switching to it. If there isn't one, a new tab opens it.
    static async void ShowMirrorTab()
    {
        var existing = AllTabs.FirstOrDefault(t => (t.View.CoreWebView2?.Source ?? "").StartsWith("http://localhost:7100/"));
        if (existing != null) { existing.Win.Activate(existing); return; }
        // With no windows open, nothing is opened.
        if (_windows.Count == 0) return;
        var w = await NormalWindowAsync();
        await w.NewTabAsync("http://localhost:7100/", false);
        w.BringForward();
    }

    static void ForgetMirrorPhones()
    {
        // Removes the file of remembered phones. Errors are ignored.
        try { File.Delete(Path.Combine(DataDir, "mirror-phones.txt")); } catch { }
    }

    // ---------------------------------------------------------------- M-Way Radio as a bit of Bothy
    internal static bool MWayVisible() => S.MWayIcon;

    static bool MWayTester() => _mwayTester;

    /// <summary>
    /// In tester mode both tabs load the player page, with sat nav going to its "#map" part.
    /// </summary>
    static string MWayRadioUrl => MWayTester() ? MWayPlayer : MWaySite;

    static string MWaySatNavUrl => MWayTester() ? MWayPlayer + "#map" : MWayApp;

    internal static void SetMWayTester(bool tester)
    {
        // An unchanged flag returns early so the cached side page is kept.
        if (_mwayTester == tester) return;
        _mwayTester = tester;
        // Drop a cached side page and build it again the next time it's opened.
        DropSidePage("mway");
    }

    void DrawMWayTabs()
    {
        Button Tab(string text, string url, string tip)
        {
            var b = new Button { Content = text, Padding = new Thickness(10, 2, 10, 2), Margin = new Thickness(0, 0, 6, 0), ToolTip = tip, Cursor = Cursors.Hand };
            // Each button keeps the URL it was built with, so a tester change only takes effect
            // once the tabs are drawn again. The click does nothing until the side page exists
            // with a ready core. Map and app URLs run the location check before navigating.
            b.Click += async (_, _) => { if (_sidePages.TryGetValue("mway", out var p) && p.View.CoreWebView2 is { } c) { if (url.Contains("#map") || url == MWayApp) await CheckLocationAsync(); c.Navigate(url); } };
            return b;
        }
        SidePageTabs.Children.Add(Tab("📻 Radio", MWayRadioUrl, "Listen to M-Way Radio"));
        SidePageTabs.Children.Add(Tab("🗺 Sat nav", MWaySatNavUrl, "Plan a route, see roadworks and your saved places"));
        var phoneBtn = new Button { Content = "📱 Send to my phone", Padding = new Thickness(10, 2, 10, 2), Cursor = Cursors.Hand,
            ToolTip = "Get M-Way Radio and the sat nav on your phone" };
        phoneBtn.Click += (_, _) => ShowMWayPhone();
        SidePageTabs.Children.Add(phoneBtn);
        if (!MWayTester())
            SidePageTabs.Children.Add(new TextBlock { Text = "Coming soon", Foreground = Ui.Muted, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) });
    }

    internal static void MWayPermissions(CoreWebView2 core)
    {
        core.PermissionRequested += (_, e) =>
        {
            // Only geolocation requests from URIs that start with the site address are decided
            // here, using the setting as it stands at each request. All other requests keep their
            // default state.
            if (e.PermissionKind == CoreWebView2PermissionKind.Geolocation && e.Uri.StartsWith(MWaySite))
                e.State = S.MWayLocation ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
        };
    }

    void ShowMWayPhone()
    {
        var w = Ui.MakeWindow(this, "M-Way Radio on your phone", 460, 640);
        var panel = new StackPanel { Margin = new Thickness(18) };
        // Each store button appears only when its link is set. The heading appears only if at
        // least one is.
        if (MWayAppStore.Length > 0 || MWayStoreAndroid.Length > 0)
        {
            panel.Children.Add(Ui.Note("Get the M-Way Radio app:"));
            if (MWayAppStore.Length > 0) panel.Children.Add(Ui.Row(Ui.Btn("App Store (iPhone)", () => NewTabAsync(MWayAppStore), copyLabel: null)));
            if (MWayStoreAndroid.Length > 0) panel.Children.Add(Ui.Row(Ui.Btn("Google Play (Android)", () => NewTabAsync(MWayStoreAndroid), copyLabel: null)));
        }
        panel.Children.Add(Ui.Note("Scan this with your phone's camera to open M-Way Radio:"));
        try
        {
            var bmp = new BitmapImage();
            bmp.BeginInit();
            // OnLoad caching decodes the image at EndInit, so the stream is not needed afterwards.
            // If any step fails, the dialog opens without the code image.
            bmp.StreamSource = new MemoryStream(QrPng(MWayApp, 10));
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.EndInit();
            var qr = new System.Windows.Controls.Image { Source = bmp, Width = 240, Height = 240, Margin = new Thickness(0, 6, 0, 10),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
            // Nearest-neighbour scaling keeps the code's square modules sharp when stretched to
            // 240 pixels.
            System.Windows.Media.RenderOptions.SetBitmapScalingMode(qr, System.Windows.Media.BitmapScalingMode.NearestNeighbor);
            panel.Children.Add(qr);
        }
        catch { }
        panel.Children.Add(new TextBlock { Text = "Then save it as an app on your phone:", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 4, 0, 4) });
        panel.Children.Add(Ui.Note("iPhone (Safari): tap the Share button (square with an arrow), then \"Add to Home Screen\"."));
        panel.Children.Add(Ui.Note("Android (Chrome): tap the ⋮ menu, then \"Add to Home screen\" or \"Install app\"."));
        panel.Children.Add(Ui.Note("It then opens from its own icon, like any app."));
        w.Content = panel;
        w.ShowDialog();
    }

    ToastNotifier? Notifier()
    {
        try
        {
            // Packaged builds use their own identity. Unpackaged ones register an app user model
            // id under the current user once per process, with a display name and an icon copied
            // out of the app resources the first time it is needed.
            if (Profile.IsPackaged) return ToastNotificationManager.CreateToastNotifier();
            if (_aumid == null)
            {
                _aumid = "CyvaVoManagement.AlnoLio" + Profile.Suffix;
                var icon = Path.Combine(DataDir, "notify-icon.png");
                if (!File.Exists(icon))
                {
                    using var src = Application.GetResourceStream(new Uri("pack://application:,,,/assets/column.png")).Stream;
                    using var dst = File.Create(icon);
                    src.CopyTo(dst);
                }
                using var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\AppUserModelId\" + _aumid);
                key.SetValue("DisplayName", "Bothy" + (Profile.Demo ? " (demo)" : ""));
                key.SetValue("IconUri", icon);
            }
            // Later calls reuse the cached id and skip the registry work. Any failure is logged
            // and returns null.
            return ToastNotificationManager.CreateToastNotifier(_aumid);
        }
        catch (Exception ex)
        {
            LogError("Notifications unavailable: " + ex.Message);
            return null;
        }
    }

    void OnNotificationReceived(BrowserTab tab, CoreWebView2NotificationReceivedEventArgs e)
    {
        var n = e.Notification;
        var notifier = Notifier();
        // Without a notifier the event is left unhandled and nothing else happens here.
        if (notifier == null) return;
        e.Handled = true;
        try
        {
            var site = SiteKey(e.SenderOrigin);
            var xml = new Windows.Data.Xml.Dom.XmlDocument();
            // Title, body and site are XML-escaped so page text cannot break the toast markup. A
            // silent notification adds the silent audio element.
            xml.LoadXml($"<toast><visual><binding template=\"ToastGeneric\">"
                + $"<text>{XmlEscape(n.Title)}</text><text>{XmlEscape(n.Body)}</text>"
                + $"<text placement=\"attribution\">{XmlEscape(site)}</text>"
                + $"</binding></visual>{(n.IsSilent ? "<audio silent=\"true\"/>" : "")}</toast>");
            var toast = new ToastNotification(xml);
            // Toast events arrive off the UI thread. A click focuses the tab if it is still open,
            // otherwise it brings the host window forward, and then reports the click back to the
            // page.
            toast.Activated += (_, _) => UiThread.BeginInvoke(new Action(() =>
            {
                if (TabAlive(tab)) FocusTab(tab);
                else Host?.BringForward();
                try { n.ReportClicked(); } catch { }
            }));
            toast.Dismissed += (_, _) => UiThread.BeginInvoke(new Action(() =>
            {
                try { n.ReportClosed(); } catch { }
            }));
            // When the page closes its notification, the matching toast is hidden.
            n.CloseRequested += (_, _) => { try { notifier.Hide(toast); } catch { } };
            notifier.Show(toast);
            n.ReportShown();
        }
        catch (Exception ex) { LogError("Notification failed: " + ex.Message); }
    }

    static string? OriginOf(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || u.Scheme != "https") return null;
        return u.IsDefaultPort ? "https://" + u.Host : $"https://{u.Host}:{u.Port}";
    }

    /// <summary>
    /// Strips the scheme, leaving the host plus any port.
    /// </summary>
    static string HostOf(string origin) => origin.Replace("https://", "");

    async Task ApplyPasswordsAsync(BrowserTab tab)
    {
        var core = tab.View.CoreWebView2;
        await core.AddScriptToExecuteOnDocumentCreatedAsync(PasswordScript.Value);
        // The handler routes through tab.Win, the tab's own window, which need not be the window
        // running this setup.
        core.WebMessageReceived += (_, e) => tab.Win.OnPageMessage(tab, e);
    }

    void OnPageMessage(BrowserTab tab, CoreWebView2WebMessageReceivedEventArgs e)
    {
        var origin = OriginOf(e.Source);
        if (origin == null) return;
        JsonElement msg;
        try { msg = JsonDocument.Parse(e.WebMessageAsJson).RootElement; } catch { return; }
        // Anything that is not a JSON object with a string "t" is dropped.
        if (msg.ValueKind != JsonValueKind.Object || !msg.TryGetProperty("t", out var t) || t.ValueKind != JsonValueKind.String) return;

        // The box click is accepted from any https origin, before the start-page and meeting
        // checks.
        if (t.ValueKind == JsonValueKind.String && t.GetString() == "pt-box") { BoxClicked(tab); return; }

        // Matches only when the start URL is an https origin root with a trailing slash.
        // Start-page messages are routed by prefix, the rest go to the messages handler, and none
        // of them reach the switch below.
        if (origin + "/" == StartUrl)
        {
            var ts = t.GetString() ?? "";
            if (ts.StartsWith("help-")) { if (tab.View.CoreWebView2 is { } c) OnHelpPageMessage(c, msg, false); return; }
            if (ts.StartsWith("phone-")) { OnPhonePageMessage(msg); return; }
            if (ts.StartsWith("sign-")) { OnSignPageMessage(msg); return; }
            OnMessagesPageMessage(msg);
            return;
        }

        if ((t.GetString() ?? "").StartsWith("meet-phone"))
        { OnMeetPhoneMessage(tab, e.Source, t.GetString()!); return; }

        switch (t.GetString())
        {
            case "af-form": case "af-pick": case "af-sent": case "af-focus":
                OnAutofillMessage(tab, t.GetString()!, msg);
                break;
            case "tr-lang": case "tr-batch":
                OnTranslateMessage(tab, t.GetString()!, msg);
                break;
            case "pt-pip":
                // Only a JSON true turns picture-in-picture on. A missing or non-boolean "on"
                // counts as off.
                OnPipChanged(tab, msg.TryGetProperty("on", out var on) && on.ValueKind == JsonValueKind.True);
                break;
            case "pw-newfocus": case "pw-genrules": case "pw-generated":
                OnPwGenMessage(tab, t.GetString()!, msg);
                break;
			case "pw-form":
                OnLoginForm(tab, origin, msg.TryGetProperty("hasNew", out var hasNew) && hasNew.ValueKind == JsonValueKind.True);
                break;
            case "pw-submit":
                var u = msg.TryGetProperty("u", out var un) && un.ValueKind == JsonValueKind.String ? un.GetString()! : "";
                var p = msg.TryGetProperty("p", out var pw) && pw.ValueKind == JsonValueKind.String ? pw.GetString()! : "";
                // Missing or non-string fields become empty. Empty passwords, passwords of 500 or
                // more characters, and usernames of 300 or more are dropped.
                if (p.Length > 0 && p.Length < 500 && u.Length < 300) OnLoginSent(tab, origin, u, p);
                break;
        }
    }

    void OnLoginForm(BrowserTab tab, string origin, bool hasNew)
    {
        // No sign-in prompt is shown while this tab has a save-password bar up.
        if (tab.Bar?.Kind == "pw-save") return;
        if (Vault.Locked)
        {
            // The unlock bar appears once per origin in _unlockAskedFor. After a successful
            // unlock, the method runs again for the same form.
            if (_unlockAskedFor.Add(origin))
                ShowBar(tab, "pw", "Your saved passwords are locked. Unlock them to sign in here automatically.",
                    new[] { new BarButton("Unlock", () => { if (UnlockVault()) OnLoginForm(tab, origin, hasNew); }) });
            return;
        }
        WarnIfLeaked(tab, origin);
        var logins = Vault.For(origin);
        // One saved login is filled without asking. Several give a bar with the first four, and
        // empty usernames are labelled. When the form has a new-password field, or there are no
        // saved logins, nothing is offered.
        if (logins.Count == 1 && !hasNew) { FillLogin(tab, logins[0]); return; }
        if (logins.Count > 1 && !hasNew)
            ShowBar(tab, "pw", "Which account do you want to sign in with?",
                logins.Take(4).Select(l => new BarButton(l.Username.Length > 0 ? l.Username : "(no username)", () => FillLogin(tab, l))).ToArray());
    }
}
