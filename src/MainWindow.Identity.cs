/*
 * Handles saved logins and site permissions for a browser window. A submitted login reaches
 * OnLoginSent, which decides whether to offer saving through an info bar. SaveLogin then writes
 * the login to Vault and, when the setting is on, checks how often the password has leaked,
 * flagging it in S.LeakedLogins and refreshing every window's leak dot. ShowPasswords opens a
 * manager window, after a passphrase check, with search, timed reveal and CSV import through
 * SplitCsv. Permission requests are answered from S.SitePermissions, where "allow" or "block" is
 * stored and a missing entry means "ask"; SetPerm and SyncPermissionsAsync push the stored choices
 * into the WebView2 profile.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;

namespace AlnoLio;

public partial class MainWindow
{
    /// <summary>
    /// Fills only while the tab's current origin still equals the login's origin, so a tab that has
    /// navigated elsewhere never gets these credentials. Both values are JSON-serialized so quotes
    /// and backslashes become valid JavaScript string literals. The script does nothing if the page
    /// defines no __ptFill.
    /// </summary>
    private async void FillLogin(BrowserTab tab, Login l)
    {
        if (OriginOf(tab.View.CoreWebView2?.Source) != l.Origin) return;
        await tab.View.CoreWebView2.ExecuteScriptAsync(
            $"window.__ptFill && window.__ptFill({JsonSerializer.Serialize(l.Username)}, {JsonSerializer.Serialize(l.Password)})");
    }

    // A login was submitted in this tab.
    private void OnLoginSent(BrowserTab tab, string origin, string user, string password)
    {
        // Private tabs never get an offer, and neither does anyone when offering is turned off in
        // settings.
        if (tab.IsPrivate || !S.OfferToSavePasswords) return;
        // The locked check comes before the never-list check, so a locked vault still shows this
        // bar for sites on that list. SaveLogin runs only if the user clicks and UnlockVault then
        // returns true.
        if (Vault.Locked)
        {
            ShowBar(tab, "pw-save", "Save your password for " + HostOf(origin) + "? Your saved passwords are locked.",
                new BarButton("Unlock and save", () => { if (UnlockVault()) SaveLogin(tab, origin, user, password); }),
                new BarButton("Not now", () => { }));
            return;
        }
        if (Vault.NeverSites.Contains(origin)) return;

        // A password this tab generated is saved without asking. GeneratedPw is cleared first, so
        // a later submit of the same password takes the normal path.
        if (tab.GeneratedPw != null && password == tab.GeneratedPw)
        {
            tab.GeneratedPw = null;
            SaveLogin(tab, origin, user, password);
            ShowBar(tab, "pw", "Your new password for " + HostOf(origin) + " is saved in your passwords.");
            return;
        }

        // Matches on the exact username within this origin. For example, a stored "ann"/"x1" with
        // "ann"/"x2" submitted gives the Update bar; "bob" gives the Save bar with the never
        // option; "ann"/"x1" again returns silently.
        var existing = Vault.For(origin).FirstOrDefault(l => l.Username == user);
        if (existing != null && existing.Password == password) return;     // nothing new

        // An empty username adds no parenthesised name to the message.
        string who = user.Length > 0 ? " (" + user + ")" : "";
        if (existing != null)
            ShowBar(tab, "pw-save", "Update your saved password for " + HostOf(origin) + who + "?",
                new BarButton("Update", () => SaveLogin(tab, origin, user, password)),
                new BarButton("Not now", () => { }));
        else
            ShowBar(tab, "pw-save", "Save your password for " + HostOf(origin) + who + "?",
                new BarButton("Save", () => SaveLogin(tab, origin, user, password)),
                new BarButton("Not now", () => { }),
                new BarButton("Never for this site", () => Vault.Never(origin)));
    }

    /// <summary>
    /// The login is stored before any leak check, so it is kept even when checking is off or the
    /// lookup finds nothing. On the no-leak path no bar is shown at all.
    /// </summary>
    private async void SaveLogin(BrowserTab tab, string origin, string user, string password)
    {
        Vault.Put(origin, user, password);
        if (!S.CheckPasswordLeaks) return;
        int breaches = await Vault.TimesLeakedAsync(password);
        if (breaches <= 0) return;
        // Looks the login up again to build its LeakKey. The key is added only once, and only then
        // are settings saved and the dot refreshed in each window of _windows; the warning bar
        // appears either way.
        var saved = Vault.For(origin).FirstOrDefault(l => l.Username == user);
        if (saved != null && !S.LeakedLogins.Contains(LeakKey(saved)))
        {
            S.LeakedLogins.Add(LeakKey(saved));
            S.Save();
            foreach (var w in _windows) w.UpdateLeakDot();
        }
        // N0 adds group separators and no decimals, so 12345 shows as "12,345" under an English
        // culture.
        ShowBar(tab, "pw", $"Saved. Warning: this password has appeared in {breaches:N0} data breach(es). " +
                           "Anyone could guess it - please change it on this site soon.",
            new BarButton("Change it now", () => OpenChangePassword(origin)));
    }

    /// <summary>
    /// Returns true at once when the vault is already open; otherwise the result of the passphrase
    /// prompt decides.
    /// </summary>
    private bool UnlockVault()
    {
        if (!Vault.Locked) return true;
        return AskPassphrase(this, "Type your vault passphrase to unlock your saved passwords:");
    }

    /// <summary>
    /// With a vault password set, only the prompt is needed. Otherwise the user must accept the
    /// explanation and finish SetVaultPassword. Success requires that a password now exists and the
    /// vault is unlocked, so cancelling setup returns false.
    /// </summary>
    private async Task<bool> ConfirmItsYouAsync(Window owner)
    {
        if (Vault.HasVaultPassword)
            return AskPassphrase(owner, "Type your vault passphrase to see your saved passwords:");
        if (MessageBox.Show(owner,
                "To see your saved passwords, first choose a vault passphrase.\n\n" +
                "It's the same on every computer you use, and it's what keeps your passwords " +
                "locked - here and in sync. You'll also get a recovery code to write down, " +
                "in case you ever forget it.",
                "Passwords", MessageBoxButton.OKCancel, MessageBoxImage.Information) != MessageBoxResult.OK)
            return false;
        SetVaultPassword(owner, null);
        // Task.CompletedTask is already finished, so this await continues at once.
        await Task.CompletedTask;
        return Vault.HasVaultPassword && !Vault.Locked;
    }

    // ---- passwords ------------------------------------------------------

    private async void ShowPasswords()
    {
        if (!await ConfirmItsYouAsync(this)) return;
        var w = Ui.MakeWindow(this, "Saved passwords", 1180, 680);
        // Maps each revealed login to the UTC time its password hides again.
        var shown = new Dictionary<Login, DateTime>();
        var search = new TextBox { Padding = new Thickness(6), Margin = new Thickness(0, 0, 0, 8), ToolTip = "Search by site or username" };
        var rows   = new StackPanel();
        var scroll = new ScrollViewer { Content = rows, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // Ticks every second to hide passwords whose time has run out.
        var hide   = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        var status = Ui.Note("");

        // Rebuilds the whole list from Vault each time. Search, Show, Edit, Delete, the timer and
        // import all call it, so no row holds stale state.
        void Reload()
        {
            rows.Children.Clear();
            string q = search.Text.Trim();
            foreach (var site in Vault.AllSites())
            {
                // A site stays if the query is in its first login's host or in any username,
                // ignoring case. For example, "mail" keeps mail.example.com and also a site whose
                // username is "mailbox".
                if (q.Length > 0 && !(site.Logins.FirstOrDefault()?.Host.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false)
                    && !site.Logins.Any(l => l.Username.Contains(q, StringComparison.OrdinalIgnoreCase))) continue;
                // The ! assumes each site returned by AllSites has at least one login; the count
                // is that site's number of logins.
                rows.Children.Add(Ui.Heading("\uE909  " + (site.Logins.FirstOrDefault()!.Host) + "  (" + site.Logins.Count + ")"));
                foreach (var l in site.Logins)
                {
                    // A revealed login shows its real password until its expiry; all others show a
                    // fixed row of nine bullets.
                    var pw = Ui.TextBlock(shown.ContainsKey(l) ? l.Password : "\u2022\u2022\u2022\u2022\u2022\u2022\u2022\u2022\u2022");
                    pw.Foreground = Ui.Muted;
                    // Show sets the expiry to now plus PasswordAutohideSeconds and rebuilds. Copy
                    // goes through ClipboardIo.SetSecret. Delete removes the login only after a
                    // Yes answer.
                    var panel = Ui.Row(
                        Ui.Btn("Show", () => { shown[l] = DateTime.UtcNow.AddSeconds(S.PasswordAutohideSeconds); Reload(); }),
                        Ui.Btn("Copy", () => { ClipboardIo.SetSecret(l.Password); status.Text = $"Copied - will clear from your clipboard in {S.ClipboardClearSeconds} s"; }),
                        Ui.Btn("Edit", () => { OpenEditLogin(w, site.Origin, l, status); Reload(); }, Ui.Accent),
                        Ui.Btn("Delete", () => { if (MessageBox.Show(w, "Delete the login for " + l.Host + (l.Username.Length > 0 ? " (" + l.Username + ")" : "") + "?",
                            "Passwords", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return; Vault.Remove(site.Origin, l); Reload(); }, Ui.Warn));
                    rows.Children.Add(Ui.Entry(l.Username.Length > 0 ? l.Username : l.Host, panel, pw));
                }
            }
            // The empty-state text tells apart a search with no match from a vault with no logins.
            if (!rows.Children.Cast<UIElement>().Any()) rows.Children.Add(Ui.Para(q.Length > 0 ? "Nothing matches \u201C" + q + "\u201D." : "No saved passwords yet."));
        }
        hide.Tick += (_, _) =>
        {
            bool any = false; var now = DateTime.UtcNow;
            // Expired keys are copied with ToList before removal, because removing from the
            // dictionary while its Where query is being enumerated would throw. A rebuild happens
            // only if something expired.
            foreach (var l in shown.Where(kv => kv.Value <= now).Select(kv => kv.Key).ToList()) { shown.Remove(l); any = true; }
            if (any) Reload();
        };
        hide.Start();
        // Stopping the timer on close ends the ticks that would rebuild a closed window.
        w.Closed += (_, _) => hide.Stop();
        search.TextChanged += (_, _) => Reload();

        // The leak check is started without awaiting; the discard marks that the button doesn't
        // wait for it.
        var toolbar = Ui.Row(
            Ui.Btn("Check all for leaks", () => { _ = CheckAllAsync(status); }),
            Ui.Btn("Import from Chrome / Edge\u2026", () => ImportPasswordsCsv(w, Reload)),
            Ui.Btn("Sites never saved\u2026", () => ManageNever(w, Reload)));
        // The last DockPanel child fills what is left, so the list takes the middle. The status
        // line is docked to the bottom before the toolbar, so the toolbar sits just above it.
        DockPanel.SetDock(search, Dock.Top);
        DockPanel.SetDock(status, Dock.Bottom);
        DockPanel.SetDock(toolbar, Dock.Bottom);
        w.Content = new DockPanel { Margin = new Thickness(14), Children = { search, status, toolbar, scroll } };
        Reload();
        w.Show();
    }

    // ---- import (Chrome/Edge passwords CSV) ------------------------------

    private void ImportPasswordsCsv(Window owner, Action refresh)
    {
        // The export steps are shown before the file picker so the user knows which file to
        // choose.
        MessageBox.Show(owner,
            "First export your passwords from Chrome or Edge:\n\n" +
            "Chrome: Settings > Autofill and passwords > Google Password Manager > Settings > Export passwords\n" +
            "Edge: Settings > Passwords > ... > Export passwords\n\n" +
            "Then pick that file. Delete the exported file afterwards - it isn't protected.",
            "Import passwords");
        var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "Passwords file (*.csv)|*.csv" };
        if (dlg.ShowDialog(owner) != true) return;
        string[] lines;
        try { lines = System.IO.File.ReadAllLines(dlg.FileName); }
        catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException) { MessageBox.Show(owner, "That file can't be read just now. If it's open in another program, close it there and try again.", "Import passwords"); return; }
        // A file with only a header, or empty, returns with no message.
        if (lines.Length < 2) return;
        // Columns are found by header name, ignoring case, so order doesn't matter. For example,
        // "name,url,username,password,note" gives ui=1, un=2, up=3.
        var header = SplitCsv(lines[0]).Select(h => h.Trim().ToLowerInvariant()).ToList();
        int ui = header.IndexOf("url"), un = header.IndexOf("username"), up = header.IndexOf("password");
        if (ui < 0 || un < 0 || up < 0)
        {
            MessageBox.Show(owner, "That doesn't look like a Chrome or Edge passwords file.", "Import");
            return;
        }
        int count = 0;
        foreach (var line in lines.Skip(1))
        {
            var f = SplitCsv(line);
            // Rows with too few fields to reach the highest needed index are skipped.
            if (f.Count <= Math.Max(ui, Math.Max(un, up))) continue;
            string origin = OriginOf(f[ui]);
            // Rows whose URL gives no origin, or that have an empty password, are skipped. The
            // count is the number of rows handed to Vault.Put.
            if (origin == null || f[up].Length == 0) continue;
            Vault.Put(origin, f[un], f[up]);
            count++;
        }
        MessageBox.Show(owner, $"Imported {count} password(s). Now delete the exported file:\n{dlg.FileName}", "Import passwords");
        refresh();
    }

    /// <summary>
    /// Splits one CSV line, keeping commas inside quotes and turning a doubled quote inside quotes
    /// into one. For example, a,"b,""c""",d gives a, b,"c" and d.
    /// </summary>
    private static List<string> SplitCsv(string line)
    {
        var o = new List<string>();
        var cur = new System.Text.StringBuilder();
        bool quoted = false;
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (quoted)
            {
                if (c == '"' && i + 1 < line.Length && line[i + 1] == '"') { cur.Append('"'); i++; }
                else if (c == '"') quoted = false;
                else cur.Append(c);
            }
            else if (c == '"') quoted = true;
            else if (c == ',') { o.Add(cur.ToString()); cur.Clear(); }
            else cur.Append(c);
        }
        // The last field is always added, so an empty line gives one empty field and a trailing
        // comma gives an empty last field.
        o.Add(cur.ToString());
        return o;
    }

    // ---- site permissions -------------------------------------------------

    private async System.Threading.Tasks.Task ApplyPermissionButtonFixAsync(BrowserTab tab) =>
        await tab.View.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(PermissionButtonScript);

    private static string PermOrigin(string url)
    {
        try
        {
            var u = new Uri(url);
            return u.Scheme is "https" or "http" ? u.GetLeftPart(UriPartial.Authority).ToLowerInvariant() : "";
        }
        catch { return ""; }
    }

    /// <summary>
    /// A missing origin or key counts as "ask".
    /// </summary>
    private static string PermFor(string origin, string key) =>
        S.SitePermissions.TryGetValue(origin, out var d) && d.TryGetValue(key, out var v) ? v : "ask";

    /// <summary>
    /// "ask" and any other unlisted value map to Default, leaving the decision to the engine.
    /// </summary>
    private static CoreWebView2PermissionState EngineState(string value) => value switch
    {
        "allow" => CoreWebView2PermissionState.Allow,
        "block" => CoreWebView2PermissionState.Deny,
        _ => CoreWebView2PermissionState.Default,
    };

    // The profile of the first normal (not private) tab, else the remembered one.
    private static CoreWebView2Profile? NormalProfile() =>
        AllTabs.Select(t => t.View.CoreWebView2).FirstOrDefault(c => c != null && !c.Profile.IsInPrivateModeEnabled)?.Profile
        ?? _normalProfile;

    // Writes the stored value through to WebView2, so the change takes effect on the
    // page right away instead of at the next visit.
    private void SetPerm(string origin, string key, string value, bool tellEngine = true)
    {
        // An empty origin means a non-web page, so nothing is stored.
        if (origin.Length == 0) return;
        // "ask" is stored as absence. An origin left with no choices is removed, so S holds only
        // origins that have a stored choice.
        if (!S.SitePermissions.TryGetValue(origin, out var d)) S.SitePermissions[origin] = d = new();
        if (value == "ask") d.Remove(key); else d[key] = value;
        if (d.Count == 0) S.SitePermissions.Remove(origin);
        S.Save();
        // OnPermissionRequested passes false because it already gives the engine its answer
        // through e.State.
        if (!tellEngine) return;
        // First throws unless key is in PermKinds, so callers must pass a managed key.
        var kind = PermKinds.First(p => p.key == key).kind;
        // Without a normal profile the choice is only stored; otherwise it is sent without
        // waiting.
        if (NormalProfile() is { } p) _ = SafeSetState(p, kind, origin, EngineState(value));
    }

    /// <summary>
    /// Callers discard this task, so failures are logged here instead of being lost.
    /// </summary>
    private static async System.Threading.Tasks.Task SafeSetState(
        CoreWebView2Profile p, CoreWebView2PermissionKind k, string origin, CoreWebView2PermissionState s)
    {
        try { await p.SetPermissionStateAsync(k, origin, s); }
        catch (Exception ex) { LogError("Permission save failed: " + ex.Message); }
    }

    private async System.Threading.Tasks.Task SyncPermissionsAsync(CoreWebView2Profile profile)
    {
        // The flag is set before the first await, so a second call made during the sync returns at
        // once.
        if (_permsSynced) return;
        _permsSynced = true;
        // The meeting site's camera and microphone go back to the engine default.
        foreach (var k in new[] { CoreWebView2PermissionKind.Camera,
                                  CoreWebView2PermissionKind.Microphone })
            try { await profile.SetPermissionStateAsync(k, "https://portal.example", CoreWebView2PermissionState.Default); } catch { }

        // Stored blocks of camera or microphone for these origins become "ask". This change isn't
        // saved here.
        foreach (var d in S.SitePermissions.Where(kv => kv.Key.StartsWith("https://portal.example")).Select(kv => kv.Value))
            foreach (var key in d.Where(kv => kv.Value == "block"
                        && kv.Key is "camera" or "microphone").Select(kv => kv.Key).ToList())
                d[key] = "ask";

        try
        {
            // Bring each setting the engine holds into line with the stored choice.
            foreach (var s in await profile.GetNonDefaultPermissionSettingsAsync())
            {
                // Settings of kinds missing from PermKinds are left alone. For the rest, the
                // engine's origin is normalised with PermOrigin before the stored choice is looked
                // up.
                var kind = PermKinds.FirstOrDefault(p => p.kind == s.PermissionKind);
                if (kind.key == null) continue;     // unmanaged kind, not ours to touch
                var want = EngineState(PermFor(PermOrigin(s.PermissionOrigin), kind.key));
                if (s.PermissionState != want)
                    await SafeSetState(profile, s.PermissionKind, s.PermissionOrigin, want);
            }
            // Then write every stored choice to the engine (copies: a choice made meanwhile changes them).
            foreach (var (origin, d) in S.SitePermissions.ToList())
                foreach (var (key, value) in d.ToList())
                {
                    // Stored keys that PermKinds doesn't know are skipped.
                    var kind = PermKinds.FirstOrDefault(p => p.key == key);
                    if (kind.key == null) continue;
                    await SafeSetState(profile, kind.kind, origin, EngineState(value));
                }
        }
        catch (Exception ex) { LogError("Permission sync failed: " + ex.Message); }
    }

    private void OnPermissionRequested(BrowserTab tab, CoreWebView2PermissionRequestedEventArgs e)
    {
        // The order of checks matters: the two special cases are allowed before the private-tab
        // denial can apply. SavesInProfile false keeps that grant out of the engine profile.
        if (e.PermissionKind == CoreWebView2PermissionKind.UnknownPermission && AllowPhoneShareLocalAccess(tab, e.Uri))
        {
            e.SavesInProfile = false;
            e.State = CoreWebView2PermissionState.Allow;
            return;
        }
        // Meeting pages get the camera and microphone on each request without storing it, and then
        // the Windows privacy switch is checked.
        if (IsCyvaVoCallPage(e.Uri)
            && e.PermissionKind is CoreWebView2PermissionKind.Microphone
                                or CoreWebView2PermissionKind.Camera)
        {
            e.SavesInProfile = false;
            e.State = CoreWebView2PermissionState.Allow;
            WarnIfWindowsBlocks(tab, e.PermissionKind == CoreWebView2PermissionKind.Camera
                ? "webcam" : "microphone");
            return;
        }

        var kind = PermKinds.FirstOrDefault(p => p.kind == e.PermissionKind);
        // Kinds missing from PermKinds get no answer here, so the engine handles them.
        if (kind.key == null) return;
        // Private tabs are denied every managed permission, and the denial isn't saved.
        if (tab.IsPrivate)
        {
            e.SavesInProfile = false;
            e.State = CoreWebView2PermissionState.Deny;
            return;
        }
        string origin = PermOrigin(e.Uri);
        string stored = PermFor(origin, kind.key);
        // A stored answer is given at once without a bar.
        if (stored != "ask")
        {
            e.State = EngineState(stored);
            return;
        }

        // The deferral keeps the request pending until the bar is answered. done guards against a
        // second completion, for example a button click followed by the Dismissed callback.
        var deferral = e.GetDeferral();
        bool done = false;
        void Answer(string value)
        {
            if (done) return;
            done = true;
            e.State = EngineState(value);
            // Dismissing gives "ask", which maps to Default and stores nothing, so the site is
            // asked again next time.
            if (value != "ask") SetPerm(origin, kind.key, value, false);
            deferral.Complete();
        }
        string site = SiteKey(e.Uri);
        ShowBar(tab, new BarMessage("perm", site + " wants to " + kind.ask + ".", new[]
        {
            new BarButton("Allow", () => Answer("allow")),
            new BarButton("Block", () => Answer("block")),
        }) { Dismissed = () => Answer("ask") });
    }

    // The meeting pages get the camera and microphone without a prompt.
    private static bool IsCyvaVoCallPage(string uri)
    {
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var u) || u.Scheme != "https") return false;
        return (u.Host == "api.calls.example" || u.Host == "portal.example")
               && u.AbsolutePath.StartsWith("/meet/");
    }

    // Windows' microphone and camera privacy switches sit above the browser. When one is
    // off, say so once per run, pointing at the switch.
    private void WarnIfWindowsBlocks(BrowserTab tab, string what)
    {
        // Reads the capability's ConsentStore key under the current user. Only a string "Deny"
        // counts, and any registry error counts as not denied.
        bool Denied(string sub)
        {
            try
            {
                using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\" + what + sub);
                return k?.GetValue("Value") as string == "Deny";
            }
            catch { return false; }
        }

        // && binds tighter than ||, so this returns when neither key is denied, or when this
        // capability was already warned about. HashSet.Add returns false for a duplicate, and it
        // is evaluated only when a switch is denied.
        if (!Denied("") && !Denied(@"\NonPackaged") || !_windowsWarned.Add(what)) return;   // warned once already
        string name = what == "webcam" ? "camera" : "microphone";
        // BeginInvoke queues the bar on the UI thread instead of showing it inside the permission
        // handler.
        Dispatcher.BeginInvoke(new Action(() => ShowBar(tab, "os-perm",
            "Couldn't get the " + name + ": Windows has " + name +
            " access switched off, so every browser is blocked.",
            new BarButton("Turn it on in Windows settings", () =>
            {
                // A failure to open the Settings page is ignored; the bar just stays.
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "ms-settings:privacy-" + (what == "webcam" ? "webcam" : "microphone"),
                    UseShellExecute = true
                }); }
                catch { }
            }))));
    }

    private void UpdateSiteButton()
    {
        // With no active tab or no source, the empty string gives an empty origin, so the button
        // hides.
        string origin = PermOrigin(_active?.View.CoreWebView2?.Source ?? "");
        if (origin.Length == 0)
        {
            SiteButton.Visibility = Visibility.Collapsed;
            return;
        }
        SiteButton.Visibility = Visibility.Visible;
        // https origins get one glyph in the muted colour; http origins get another in red.
        bool secure = origin.StartsWith("https:");
        SiteButton.Content = secure ? "\uE72E" : "\uE946";
        SiteButton.Foreground = secure ? Ui.Muted : new SolidColorBrush(Color.FromRgb(179, 38, 30));
        SiteButton.ToolTip = (secure ? "Secure connection." : "Not secure.") + " Click for this site's permissions (notifications, camera...)";
    }
}
