using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace AlnoLio;

// The guided tour's stops, the hover tips that reuse them, and where a bubble sits.
public partial class MainWindow
{
    Spotlight? _spot;             // the tour or a "show me" running in this window
    Window? _bubble;              // the tip or offer bubble on show
    DispatcherTimer? _tipHover;   // waits for the pointer to rest before a tip
    DateTime _lastTip;            // tips are spaced out

    /// <summary>The tour, part by part. Each stop points at a named control of the window;
    /// the Fallback text is for when that control is hidden just now.</summary>
    static readonly TourStep[][] TourParts =
    {
        new TourStep[]
        {
            new("address", "AddressBar", "Go anywhere", "Type a web address, or just the words you're looking for, and press Enter."),
            new("tabs", "TabStrip", "Your tabs", "Each page has a tab. Drag one along to reorder, or out of the window to give it a window of its own. Right-click a tab for more, such as refreshing it every few minutes."),
            new("newtab", "TabStrip", "A new tab", "The + at the end of the tabs (or Ctrl+T) opens a new tab. Ctrl+Shift+T brings back the one you just closed."),
            new("back", "BackButton", "Back and forward", "Back, forward, reload and home, as in any browser. Alt+Left and Alt+Right work too."),
            new("star", "StarButton", "Keep a page", "The star bookmarks the page you're on (Ctrl+D). Bookmarks are also the tiles on the new-tab page."),
            new("bookmarks", "BookmarksBarHost", "Your bookmarks", "Your bookmarks sit here, one click away.", Fallback: "Your bookmarks can sit in a bar under the address; turn it on from the ⚙ menu."),
            new("site", "SiteButton", "This site", "What this site may use, such as your camera, microphone or location. Click to change it.", Fallback: "When you're on a website, a button by the address shows what the site may use, such as your camera."),
            new("vpn", "VpnButton", "VPN", "Browse as if you were in another country. A coloured dot shows it's on.", TryIt: true),
            new("calls", "CallsButton", "Calls", "Free video calls with anyone who has a call code, and messages they leave you."),
            new("layout", "LayoutButton", "Split the window", "Show two, three or four pages side by side. Drag a tab into a box to show it there.", TryIt: true),
            new("private", "PrivateBadge", "Private windows", "Ctrl+Shift+N opens a private window: no history kept, and its sign-ins are forgotten when you close it.", Fallback: "Ctrl+Shift+N opens a private window: no history kept, and its sign-ins are forgotten when you close it."),
            new("settings", "SettingsButton", "Everything else", "New windows, history, passwords, settings and help are in this menu.", TryIt: true),
        },
        new TourStep[]
        {
            new("translate", "TranslateButton", "Translate", "On a page in another language, this puts it into yours, on this computer: the words never leave it.", Fallback: "On a page in another language, a translate button appears by the address. The words never leave this computer."),
            new("autofill", "FillButton", "Fill in forms", "On a form that asks for your address or card, this fills it in from your saved details.", Fallback: "On a form that asks for your address or card, a Fill button appears by the address."),
            new("side", "SideStrip", "Side pages", "Messengers and other pages you keep open at the side, with a badge for anything new.", Fallback: "Messengers you add in Settings sit in a strip at the side, with a badge for anything new."),
            new("ai", "SideBar", "The AI helper", "Ctrl+J opens the helper: it can sum up a page, explain it or answer questions about it.", Fallback: "Ctrl+J opens the AI helper: it can sum up a page, explain it or answer questions about it."),
            new("help", "HelpPanel", "Help", "F1 opens Help beside the page. Its \"show me\" buttons point at the thing they describe.", Fallback: "F1 opens Help beside the page. Its \"show me\" buttons point at the thing they describe."),
        },
        new TourStep[]
        {
            new("passwords", "SettingsButton", "Passwords", "The browser offers to keep each password you use, locked in your vault, and fills it in next time."),
            new("sync", "SettingsButton", "On all your computers", "Sign in and turn on sync in Settings to have your bookmarks and passwords on each computer, locked with your passphrase."),
            new("dns", "SettingsButton", "Private look-ups", "Secure DNS (in Settings) keeps the names of the sites you visit from your network."),
        },
    };

    static readonly string[] TourPartNames = { "the main things", "helpers", "keeping things private" };

    /// <summary>The window's controls that give a tip when the pointer rests on them, and which tour
    /// stop the tip is.</summary>
    static readonly Dictionary<string, string> TipKeyOf = new()
    {
        ["AddressBar"] = "address", ["TabStrip"] = "tabs", ["BackButton"] = "back", ["StarButton"] = "star",
        ["SiteButton"] = "site", ["VpnButton"] = "vpn", ["CallsButton"] = "calls", ["LayoutButton"] = "layout",
        ["SettingsButton"] = "settings", ["TranslateButton"] = "translate", ["FillButton"] = "autofill", ["SideStrip"] = "side",
    };

    /// <summary>Puts the bubble under the control it is about, or high in the middle when it is about
    /// none, and always over this window.</summary>
    void PlaceBubble(FrameworkElement? near)
    {
        if (_bubble is not { } b || !IsLoaded || Content is not FrameworkElement content) return;
        try
        {
            var m = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformFromDevice ?? Matrix.Identity;
            double w = b.ActualWidth, h = b.ActualHeight;
            var tl = m.Transform(content.PointToScreen(new Point(0, 0)));
            double x, y;
            if (near is { IsVisible: true, ActualWidth: > 0 })
            {
                var p = m.Transform(near.PointToScreen(new Point(0, near.ActualHeight)));
                x = p.X + near.ActualWidth / 2 - w / 2;
                y = p.Y + 4;
            }
            else
            {
                x = tl.X + content.ActualWidth / 2 - w / 2;
                y = tl.Y + content.ActualHeight / 4;
            }
            b.Left = Math.Max(tl.X + 8, Math.Min(x, tl.X + content.ActualWidth - w - 8));
            b.Top = Math.Max(tl.Y + 8, Math.Min(y, tl.Y + content.ActualHeight - h - 8));
        }
        catch (InvalidOperationException) { }   // the window is going: the bubble goes with it
    }
}
