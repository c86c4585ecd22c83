using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using Microsoft.Web.WebView2.Core;

namespace AlnoLio;

// The Settings window's own helpers and the ⚙ menu's account, report and start-up pieces.
public partial class MainWindow
{
    /// <summary>A group of round choices; picking one stores it and saves the settings.</summary>
    static UIElement Choices((string key, string label)[] options, string current, Action<string> set)
    {
        var group = new StackPanel { Margin = new Thickness(0, 2, 0, 6) };
        // A name new to this group alone, so two groups can never uncheck each other's choices.
        string name = "c" + Guid.NewGuid().ToString("N");   // each group on its own
        foreach (var (key, label) in options)
        {
            var r = new RadioButton { Content = new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap },
                GroupName = name, IsChecked = key == current, Margin = new Thickness(0, 3, 0, 3) };
            // Only Checked is handled. The old choice unchecks by itself through the shared
            // GroupName.
            r.Checked += (_, _) => { set(key); S.Save(); };
            group.Children.Add(r);
        }
        return group;
    }

    /// <summary>Stores the typed home page. An address without its https:// gets one; one that isn't a web
    /// address is refused, out loud when there is a window to say it in (Enter), quietly on leaving the box.</summary>
    static void SaveHomeBox(TextBox box, Window? owner)
    {
        string typed = box.Text.Trim();
        // An empty box clears the home page.
        if (typed.Length == 0) { S.HomePage = ""; S.Save(); return; }
        if (!typed.Contains("://")) typed = "https://" + typed;
        if (!Uri.TryCreate(typed, UriKind.Absolute, out var u) || (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps) || !u.Host.Contains('.'))
        {
            if (owner != null) Ui.Bad(owner, "That doesn't look like a web address. Try something like https://www.bbc.co.uk/news");
            return;
        }
        S.HomePage = u.ToString();
        S.Save();
        box.Text = S.HomePage;
    }

    /// <summary>The ⚙ menu's account item: sign in first if need be, then the account menu (plan, renewal, VPN, upgrade).</summary>
    async void ShowAccount()
    {
        // Stops when sign-in is cancelled or fails.
        if (AccountToken() == null && !await SignInAsync()) return;
        await RefreshAccountAsync();
        var a = new AccountMenu { main = this, menu = new ContextMenu { PlacementTarget = SettingsButton, Placement = PlacementMode.Bottom } };
        var acc = _account;
        // Disabled items act as labels in the menu.
        a.Add(acc?.email is { Length: > 0 } email ? "Signed in as " + email : "Signed in to Bothy", () => { }, enabled: false);
        a.Add(acc is { live: true } ? "Your plan: " + acc.planName : "Your plan: free", () => { }, enabled: false);
        if (acc is { live: true, renews: { } ms }) a.Add("Renews on " + LongDate(ms), () => { }, enabled: false);
        // Offered only when the plan includes the VPN and a VPN connection is open.
        if (acc is { vpn: true } && _vpn != null) a.Add("Turn the VPN off", VpnOff);
        a.Add(acc is { live: true } ? "Change my plan" : "Upgrade (VPN, AI helper)", UpgradeVpn);
        a.menu.Items.Add(new Separator());
        a.Add("Sign out", SignOut);
        a.menu.IsOpen = true;
    }

    /// <summary>"Report a problem": what went wrong, sent to the help desk with the version and, if allowed, the error log.</summary>
    void ShowReportProblem()
    {
        var w = Ui.MakeWindow(this, "Report a problem", 480, 420);
        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(Ui.Note("What went wrong? What were you doing when it happened?"));
        var text = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 150, Padding = new Thickness(4),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        panel.Children.Add(text);
        panel.Children.Add(Ui.Note("Your email, if you'd like an answer (optional):"));
        var email = new TextBox { Padding = new Thickness(4), Text = _account?.email ?? "" };
        panel.Children.Add(email);
        var log = new CheckBox { Content = "Include the browser's error notes (no pages or passwords are in them)", IsChecked = true, Margin = new Thickness(0, 8, 0, 0) };
        panel.Children.Add(log);
        var status = Ui.Note("");
        panel.Children.Add(status);
        // Declared first so the click handler can reach its own button.
        Button? send = null;
        send = Ui.Btn("Send", async () =>
        {
            if (text.Text.Trim().Length == 0) { status.Text = "Please say what went wrong first."; return; }
            send!.IsEnabled = false;
            status.Text = "Sending…";
            string errors = "";
            // A missing or unreadable log is skipped and the report is sent without it.
            try { if (log.IsChecked == true) errors = File.ReadAllText(Path.Combine(DataDir, "errors.log")); } catch { }
            try
            {
                var res = await HelpHttp.PostAsJsonAsync("https://api.helpdesk.example/browser/help/report",
                    new { version = AppVersion, text = text.Text.Trim(), email = email.Text.Trim(), log = errors });
                // An error status becomes an exception, so it lands in the catch and the button
                // comes back.
                res.EnsureSuccessStatusCode();
                Ui.Good(w, "Thank you. Your report has been sent.", "Report a problem");
                w.Close();
            }
            catch (Exception ex)
            {
                status.Text = "It couldn't be sent just now (are you online?): " + ex.Message;
                send.IsEnabled = true;
            }
        });
        var row = Ui.Row(send, Ui.Btn("Cancel", w.Close));
        row.HorizontalAlignment = HorizontalAlignment.Right;
        panel.Children.Add(row);
        w.Content = panel;
        // Focus waits for Loaded, since the box can't take it before the window is shown.
        w.Loaded += (_, _) => text.Focus();
        w.Show();
    }

    /// <summary>The person's privacy choices in one tab: tracker blocking, the chosen camera and microphone,
    /// and cookie banners answered for them. Run again (ReapplyPrivacyAsync) when they change.</summary>
    static async Task ApplyPrivacyAsync(BrowserTab tab)
    {
        var core = tab.View.CoreWebView2;
        // Nothing to do before the tab's page engine exists.
        if (core == null) return;
        // Any value other than "strict" or "basic" gives Balanced.
        core.Profile.PreferredTrackingPreventionLevel = S.TrackingLevel switch
        {
            "strict" => CoreWebView2TrackingPreventionLevel.Strict,
            "basic" => CoreWebView2TrackingPreventionLevel.Basic,
            _ => CoreWebView2TrackingPreventionLevel.Balanced,
        };
        // The earlier script is removed so reapplying never stacks copies. The new one runs from
        // the next page load, which is why a reload is asked for.
        if (tab.PrivacyScriptId != null) core.RemoveScriptToExecuteOnDocumentCreated(tab.PrivacyScriptId);
        tab.PrivacyScriptId = await core.AddScriptToExecuteOnDocumentCreatedAsync(
            CameraInjection() + MicrophoneInjection() + CookieBannerScript());
    }

    /// <summary>Page script: getUserMedia uses the microphone picked in Settings, found by its name.</summary>
    static string MicrophoneInjection() => DeviceInjection("audio", "audioinput", S.Microphone);

    /// <summary>Page script: answers a cookie banner the way Settings says ("essentials" or "all"); "ask" leaves it alone.
    /// Only buttons inside something that talks about cookies are pressed, for the first ten seconds of a page.</summary>
    static string CookieBannerScript() => S.CookieBanners is not ("essentials" or "all") ? "" : """
        (() => {
          if (window !== window.top) return;
          const words = __WORDS__;
          // The banner itself: never <body> or <html>, and no longer than a banner's text (a whole page's mentions "Privacy" somewhere).
          const aboutCookies = b => { for (let e = b, i = 0; e && e !== document.body && e !== document.documentElement && i < 8; e = e.parentElement, i++) { const t = e.textContent || ''; if (t.length < 2000 && /cookie|consent|privacy/i.test(t)) return true; } return false; };
          const tryAnswer = () => {
            for (const b of document.querySelectorAll('button, [role=button], a, input[type=button], input[type=submit]')) {
              const t = (b.innerText || b.value || '').trim().toLowerCase();
              if (t.length < 40 && words.includes(t) && b.offsetParent !== null && aboutCookies(b)) { b.click(); return true; }
            }
            return false;
          };
          const start = () => {
            if (tryAnswer()) return;
            const watch = new MutationObserver(() => { if (tryAnswer()) watch.disconnect(); });
            watch.observe(document.documentElement, { childList: true, subtree: true });
            setTimeout(() => watch.disconnect(), 10000);
          };
          if (document.readyState === 'loading') document.addEventListener('DOMContentLoaded', start); else start();
        })();
        """.Replace("__WORDS__", JsonSerializer.Serialize(S.CookieBanners == "all"
            ? new[] { "accept all", "accept all cookies", "allow all", "allow all cookies", "accept", "accept cookies", "i agree", "agree", "ok", "got it" }
            : new[] { "reject all", "reject", "decline", "decline all", "refuse all", "deny", "only necessary", "necessary only",
                      "only essential", "essential only", "use necessary cookies only", "only allow essential cookies", "continue without accepting" }));

    /// <summary>After a camera, microphone or privacy choice changes: every open tab takes it on.</summary>
    async Task ReapplyPrivacyAsync()
    {
        // Tabs are done one at a time. A failure is logged and the rest still get the change.
        foreach (var tab in AllTabs)
        {
            try { await ApplyPrivacyAsync(tab); }
            catch (Exception ex) { LogError("Privacy: " + ex.Message); }
        }
    }

    /// <summary>"Send from my phone" switched on or off: every tab's file chooser follows.</summary>
    static void ApplyPhoneOfferToAllTabs()
    {
        // Tabs whose page engine isn't ready yet are skipped.
        foreach (var t in AllTabs)
            if (t.View.CoreWebView2 != null) _ = InterceptFilePickersAsync(t);
    }

    /// <summary>A secret question and its answer: the vault's key is wrapped under them as another way in.</summary>
    void SetUpSecretQuestion(Window owner, Action done)
    {
        // The vault's key has to be unlocked before it can be wrapped under the answer.
        if (Vault.Locked && !UnlockVault()) return;
        var question = Ui.Ask(owner, "Secret question", "Your question (one only you can answer, and that isn't on the internet):")?.Trim();
        // A blank or cancelled question stops with nothing changed; the same goes for the answer
        // below.
        if (string.IsNullOrEmpty(question)) return;
        var answer = Ui.Ask(owner, "Secret question", question, "", true)?.Trim();
        if (string.IsNullOrEmpty(answer)) return;
        Vault.SetSecretQuestion(question, answer);
        // Called only once both question and answer are set.
        done();
    }

    /// <summary>At start: what the account has now (plan, VPN countries, AI allowance), for the buttons that show it.</summary>
    async Task CheckAccountAtStartAsync()
    {
        // Not signed in: the buttons keep their signed-out state.
        if (AccountToken() == null) return;
        await RefreshAccountAsync();
        SetUpVpnButton();
        await ShowAllowanceAsync();
    }

    /// <summary>Watches this window's messages, so a close from the title bar or system menu counts as asked for.</summary>
    void WatchCloseRequests() => HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)?.AddHook(OnSysMessage);
}
