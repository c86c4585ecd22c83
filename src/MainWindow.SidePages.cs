using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Wpf;

namespace AlnoLio;

// The side strip down the right-hand edge (messengers, M-Way Radio, hidden mail) and the side pages it opens
// beside the page you're on, with their unread counts and alerts; and the messenger settings.
public partial class MainWindow
{
    /// <summary>One page per strip entry for the whole app; it moves to whichever window opens it.</summary>
    static readonly Dictionary<string, SidePage> _sidePages = new();
    string? _sideOpen;             // the strip entry showing in this window's side panel
    static int _hiddenMailUnread;  // from the account service, for the ✉ badge

    /// <summary>The hidden-address mailbox: the account service's web page for it.</summary>
    const string HiddenMailUrl = "https://accounts.example/browser/hiddenmail";

    /// <summary>Messengers with a web version: kind, name, icon, address. "cyvavo" is Bothy's own chats.</summary>
    static readonly (string kind, string name, string icon, string url)[] KnownMessengers =
    {
        ("cyvavo", "Bothy chats", "🟢", ""),
        ("whatsapp", "WhatsApp", "💬", "https://web.whatsapp.com/"),
        ("messenger", "Messenger", "💭", "https://www.messenger.com/"),
        ("telegram", "Telegram", "✈", "https://web.telegram.org/"),
        ("instagram", "Instagram", "📷", "https://www.instagram.com/direct/inbox/"),
        ("discord", "Discord", "🎮", "https://discord.com/app"),
        ("slack", "Slack", "#", "https://app.slack.com/client"),
        ("teams", "Microsoft Teams", "👥", "https://teams.microsoft.com/"),
        ("gmail", "Gmail", "✉", "https://mail.google.com/"),
        ("outlook", "Outlook", "📧", "https://outlook.live.com/mail/"),
    };

    static string IconFor(MessengerInfo m) => KnownMessengers.FirstOrDefault(k => k.kind == m.Kind).icon ?? "🌐";

    /// <summary>The Settings section: the list editor and a picker to add one.</summary>
    void AddMessengerSettings(StackPanel sp)
    {
        sp.Children.Add(Ui.Heading("Messengers and sites on the side strip"));
        sp.Children.Add(Ui.Note("They open beside the page you're on, from the strip down the right-hand edge, and can tell you about new messages."));
        var ed = new MessengerEditor { list = new StackPanel(), pick = new ComboBox { Width = 260 }, w = this };
        sp.Loaded += (_, _) => ed.w = Window.GetWindow(sp) ?? this;   // asks belong to the Settings window
        foreach (var k in KnownMessengers)
            ed.pick.Items.Add(new ComboBoxItem { Content = k.icon + "  " + k.name, Tag = k.kind });
        ed.pick.Items.Add(new ComboBoxItem { Content = "🌐  Another website…", Tag = "web" });
        ed.pick.SelectedIndex = 1;
        sp.Children.Add(ed.list);
        sp.Children.Add(Ui.Row(ed.pick, new TextBlock { Width = 6 }, Ui.Btn("Add", ed.AddPicked)));
        ed.Rebuild();
    }

    /// <summary>Draws this window's strip: one icon per messenger, then M-Way Radio and hidden mail when wanted.</summary>
    void BuildSideStrip()
    {
        SideStrip.Children.Clear();
        _stripButtons.Clear();
        void Add(string key, string icon, string tip, Action click)
        {
            var badge = new TextBlock { FontSize = 10, Foreground = Brushes.White, Background = Brushes.Firebrick, Padding = new Thickness(3, 0, 3, 0),
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Visibility = Visibility.Collapsed };
            var b = new Button
            {
                Content = new Grid { Width = 36, Height = 34, Children = { new TextBlock { Text = icon, FontSize = 18,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }, badge } },
                ToolTip = tip, Background = Brushes.Transparent, BorderThickness = new Thickness(0), Margin = new Thickness(2), Cursor = Cursors.Hand,
            };
            b.Click += (_, _) => click();
            SideStrip.Children.Add(b);
            _stripButtons[key] = (b, badge);
            UpdateStripBadges(key);
        }
        foreach (var m in S.Messengers)
            Add(m.Id, IconFor(m), m.Name, m.Kind == "cyvavo" ? () => _ = ShowChatsAsync() : () => ToggleSidePage(m.Id));
        if (MWayVisible()) Add("mway", "📻", "M-Way Radio and sat nav", () => ToggleSidePage("mway"));
        if (S.HiddenMailOn) Add("hiddenmail", "✉", "Hidden mail", () => ToggleSidePage("hiddenmail"));
        SideStrip.Visibility = SideStrip.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Each window's badge for one strip entry, from the page's own unread count.</summary>
    static void UpdateStripBadges(string key)
    {
        int n = key == "hiddenmail" ? _hiddenMailUnread : _sidePages.TryGetValue(key, out var p) ? p.Unread : 0;
        bool wanted = key is "hiddenmail" or "mway" || S.Messengers.FirstOrDefault(m => m.Id == key)?.AlertBadge == true;
        foreach (var w in _windows)
            if (w._stripButtons.TryGetValue(key, out var sb))
            {
                sb.Badge.Text = n > 99 ? "99+" : n.ToString();
                sb.Badge.Visibility = wanted && n > 0 ? Visibility.Visible : Visibility.Collapsed;
            }
    }

    void ToggleSidePage(string key)
    {
        if (_sideOpen == key && WebPanel.Visibility == Visibility.Visible) CloseSidePage();
        else _ = OpenSidePageAsync(key);
    }

    /// <summary>Shows a strip entry's page in this window's side panel, taking it from another window if it is there.</summary>
    async Task OpenSidePageAsync(string key)
    {
        var host = SidePageHost();
        foreach (var w in _windows)
            if (w != this && w._sideOpen == key) w.CloseSidePage();
        if (!_sidePages.TryGetValue(key, out var page))
        {
            page = await MakeSidePageAsync(key);
            if (page == null) return;
        }
        if (!ReferenceEquals(page.View.Parent, host))
        {
            if (page.View.Parent is Panel old) old.Children.Remove(page.View);
            host.Children.Add(page.View);
        }
        foreach (var v in host.Children.OfType<WebView2>())
            v.Visibility = ReferenceEquals(v, page.View) ? Visibility.Visible : Visibility.Collapsed;
        SidePageTabs.Children.Clear();
        if (key == "mway") DrawMWayTabs();
        _sideOpen = key;
        page.Seen = page.Unread;
        WebPanel.Visibility = Visibility.Visible;
    }

    /// <summary>The grid under the side panel's tabs that holds the side pages, one showing at a time.</summary>
    Grid SidePageHost()
    {
        var dock = (DockPanel)WebPanel.Child;
        if (dock.Children.OfType<Grid>().FirstOrDefault() is { } g) return g;
        g = new Grid();
        dock.Children.Add(g);
        return g;
    }

    void CloseSidePage()
    {
        WebPanel.Visibility = Visibility.Collapsed;
        _sideOpen = null;
    }

    /// <summary>Makes a strip entry's page (hidden until opened) in this window's side panel; null when the entry has gone or its page couldn't be made.</summary>
    async Task<SidePage?> MakeSidePageAsync(string key)
    {
        string url;
        string? container = null;
        if (key == "mway") url = MWayRadioUrl;
        else if (key == "hiddenmail") url = HiddenMailUrl;
        else if (S.Messengers.FirstOrDefault(m => m.Id == key) is { } m && m.Url.Length > 0) { url = m.Url; container = m.ContainerId; }
        else return null;
        var view = new WebView2 { Visibility = Visibility.Collapsed };
        var page = new SidePage { Key = key, View = view };
        _sidePages[key] = page;
        SidePageHost().Children.Add(view);
        try
        {
            var env = await GetEnvironmentAsync();
            var options = env.CreateCoreWebView2ControllerOptions();
            if (container != null) options.ProfileName = ProfileFor(container);   // signed in as that container's identity
            await view.EnsureCoreWebView2Async(env, options);
            var core = view.CoreWebView2;
            if (key == "mway") MWayPermissions(core);
            // Links out of a side page open as tabs in the window that shows it.
            core.NewWindowRequested += (_, e) =>
            {
                e.Handled = true;
                _ = (_windows.FirstOrDefault(w => w._sideOpen == key) ?? RecentWindow() ?? this).NewTabAsync(e.Uri);
            };
            core.DocumentTitleChanged += (_, _) => OnSidePageTitle(page, core.DocumentTitle ?? "");
            core.Navigate(url);
        }
        catch (Exception ex) { LogError("Side page " + key + ": " + ex.Message); DropSidePage(key); return null; }   // made afresh next time
        return page;
    }

    /// <summary>At start, the pages of messengers that alert are made, so their counts arrive without opening them.</summary>
    void StartSidePages()
    {
        foreach (var m in S.Messengers.Where(m => m.Kind != "cyvavo" && !_sidePages.ContainsKey(m.Id)
                     && (m.AlertBadge || m.AlertPopup || m.AlertFlash || m.AlertSound || m.AlertTaskbar)).ToList())
            _ = MakeSidePageAsync(m.Id);
    }

    // The unread count messengers put in their page titles: "(3) WhatsApp", "Inbox (12) - Gmail".
    static readonly Regex UnreadInTitle = new(@"\((\d{1,5})\+?\)");

    /// <summary>A side page's title changed: its unread count, and an alert when it has gone up unseen.</summary>
    void OnSidePageTitle(SidePage page, string title)
    {
        var hit = UnreadInTitle.Match(title);
        int n = hit.Success ? int.Parse(hit.Groups[1].Value) : 0;
        page.Title = title;
        page.Unread = n;
        page.LastAt = DateTime.Now;
        // Looked at right now: these are seen.
        if (_windows.Any(w => w._sideOpen == page.Key && w.IsActive && w.WebPanel.Visibility == Visibility.Visible)) page.Seen = n;
        if (n > page.Last && n > page.Seen) AlertNewMessages(page, n);
        page.Last = n;
        if (n < page.Seen) page.Seen = n;
        UpdateStripBadges(page.Key);
    }

    /// <summary>New messages in a messenger: the alerts its row asks for, at most one a minute.</summary>
    void AlertNewMessages(SidePage page, int n)
    {
        if (S.Messengers.FirstOrDefault(x => x.Id == page.Key) is not { } m || DateTime.Now - page.AlertedAt < TimeSpan.FromMinutes(1)) return;
        page.AlertedAt = DateTime.Now;
        if (m.AlertPopup) CallToast(IconFor(m) + " " + m.Name, n == 1 ? "1 new message" : $"{n} new messages");
        if (m.AlertSound) System.Media.SystemSounds.Asterisk.Play();
        foreach (var w in _windows)
        {
            if (m.AlertFlash && w._stripButtons.TryGetValue(m.Id, out var sb))
                sb.Button.BeginAnimation(OpacityProperty, new DoubleAnimation(1, 0.2, TimeSpan.FromMilliseconds(400))
                    { AutoReverse = true, RepeatBehavior = new RepeatBehavior(4) });
            if (m.AlertTaskbar && !w.IsActive)
            {
                var fi = new FLASHWINFO { cbSize = (uint)Marshal.SizeOf<FLASHWINFO>(), hwnd = new WindowInteropHelper(w).Handle,
                    dwFlags = 3 | 12 /* caption and taskbar, until the window comes forward */ };
                FlashWindowEx(ref fi);
            }
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    struct FLASHWINFO { public uint cbSize; public nint hwnd; public uint dwFlags; public uint uCount; public uint dwTimeout; }
    [DllImport("user32.dll")] static extern bool FlashWindowEx(ref FLASHWINFO info);

    /// <summary>The ✉ badge: how many hidden-mail messages are unread, asked every five minutes while signed in.</summary>
    static void StartHiddenMailCount()
    {
        async void Check()
        {
            if (!S.HiddenMailOn || AccountToken() == null) return;
            try
            {
                var r = await CallAccount("/hiddenmail/unread", null);
                _hiddenMailUnread = r.TryGetProperty("unread", out var u) && u.TryGetInt32(out int n) ? n : 0;
                UpdateStripBadges("hiddenmail");
            }
            catch (Exception ex) { LogError("Hidden mail count: " + ex.Message); }
        }
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(5) };
        timer.Tick += (_, _) => Check();
        timer.Start();
        Check();
    }

    /// <summary>The Settings section for hidden addresses.</summary>
    void AddHiddenMailSettings(StackPanel sp)
    {
        sp.Children.Add(Ui.Heading("Hidden mail"));
        sp.Children.Add(Ui.Note("When a site asks for your email, offer a hidden address instead: a different one for each site, " +
                                "passed on to you, so your real address stays private. Their emails arrive in ✉ Hidden mail on the side strip. " +
                                "Needs you to be signed in to Bothy."));
        var on = new CheckBox { Content = "Offer a hidden address in email boxes", IsChecked = S.HiddenMailOn, Margin = new Thickness(0, 4, 0, 4) };
        void Set(bool v)
        {
            S.HiddenMailOn = v;
            S.Save();
            foreach (var w in _windows) w.BuildSideStrip();
        }
        on.Checked += (_, _) => Set(true);
        on.Unchecked += (_, _) => Set(false);
        sp.Children.Add(on);
    }
}
