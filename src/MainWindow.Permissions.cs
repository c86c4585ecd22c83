using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;

namespace AlnoLio;

// Site permissions: the kinds Bothy manages, and the site button's popup where they are changed.
// Asking, storing and telling the engine are in MainWindow.Identity.cs.
public partial class MainWindow
{
    /// <summary>The permissions Bothy asks about and stores (S.SitePermissions key), with their
    /// name in the site popup and the words after "... wants to" in the prompt. Others are the engine's.</summary>
    static readonly (string key, CoreWebView2PermissionKind kind, string label, string ask)[] PermKinds =
    {
        ("notifications", CoreWebView2PermissionKind.Notifications, "Notifications", "show notifications"),
        ("camera", CoreWebView2PermissionKind.Camera, "Camera", "use your camera"),
        ("microphone", CoreWebView2PermissionKind.Microphone, "Microphone", "use your microphone"),
        ("location", CoreWebView2PermissionKind.Geolocation, "Location", "know your location"),
        ("clipboard", CoreWebView2PermissionKind.ClipboardRead, "Clipboard", "see what you copy"),
        ("downloads", CoreWebView2PermissionKind.MultipleAutomaticDownloads, "Several downloads", "download several files"),
        ("files", CoreWebView2PermissionKind.FileReadWrite, "Files", "open and change files on this computer"),
        ("midi", CoreWebView2PermissionKind.MidiSystemExclusiveMessages, "MIDI devices", "control your MIDI devices"),
        ("sensors", CoreWebView2PermissionKind.OtherSensors, "Motion sensors", "use your motion sensors"),
        ("fonts", CoreWebView2PermissionKind.LocalFonts, "Fonts", "see the fonts on this computer"),
        ("windows", CoreWebView2PermissionKind.WindowManagement, "Windows and screens", "place windows on your screens"),
    };

    // The engine is brought into line with the stored choices once per run (SyncPermissionsAsync).
    static bool _permsSynced;

    // Windows' own camera/microphone switch is pointed out once per run for each.
    static readonly HashSet<string> _windowsWarned = new();

    /// <summary>Some sites hide their "turn on notifications" button when navigator.permissions says
    /// "denied", which the engine can answer before the person has ever been asked. While nothing is
    /// decided (Notification.permission is "default") it reports "prompt", so the button shows and
    /// its click reaches Bothy's Allow/Block bar.</summary>
    const string PermissionButtonScript = """
        (() => {
          const perms = navigator.permissions;
          if (!perms || !perms.query || !window.Notification) return;
          const query = perms.query.bind(perms);
          perms.query = d => query(d).then(s => {
            if (d && d.name === 'notifications' && s.state === 'denied' && Notification.permission === 'default')
              Object.defineProperty(s, 'state', { get: () => 'prompt' });
            return s;
          });
        })();
        """;

    /// <summary>The site button: each of this site's permissions with Ask / Allow / Block.</summary>
    void SiteButton_Click(object sender, RoutedEventArgs e)
    {
        // With no active tab or no page, the source is "". An origin of length 0 means there is no
        // site to show.
        string origin = PermOrigin(_active?.View.CoreWebView2?.Source ?? "");
        if (origin.Length == 0) return;
        var panel = new StackPanel { Margin = new Thickness(14), Width = 320 };
        panel.Children.Add(new TextBlock { Text = SiteKey(origin), FontWeight = FontWeights.SemiBold, FontSize = 15 });
        // Only a note is added; the choices below are still listed and can still be changed.
        if (_active!.IsPrivate)
            panel.Children.Add(Ui.Note("In a private tab, sites are never given these."));
        foreach (var p in PermKinds)
        {
            var box = new ComboBox { Width = 100 };
            // Tag holds the stored value and Content the label. If the stored value matches none
            // of the three, nothing is selected.
            foreach (var (value, text) in new[] { ("ask", "Ask"), ("allow", "Allow"), ("block", "Block") })
                box.Items.Add(new ComboBoxItem { Content = text, Tag = value, IsSelected = PermFor(origin, p.key) == value });
            // Attached only after the items are filled, so the initial selection is not written
            // back. Each later change is stored at once.
            box.SelectionChanged += (_, _) => { if (box.SelectedItem is ComboBoxItem { Tag: string v }) SetPerm(origin, p.key, v); };
            var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
            // The box is docked right and added first; the label, added last, fills the remaining
            // width.
            DockPanel.SetDock(box, Dock.Right);
            row.Children.Add(box);
            row.Children.Add(new TextBlock { Text = p.label, VerticalAlignment = VerticalAlignment.Center });
            panel.Children.Add(row);
        }
        // The popup is not kept anywhere. StaysOpen = false closes it on an outside click, and
        // each click builds a new one.
        new Popup
        {
            PlacementTarget = SiteButton, Placement = PlacementMode.Bottom, StaysOpen = false, AllowsTransparency = true,
            Child = new Border { Child = panel, Background = Brushes.White, BorderBrush = Brushes.Gray,
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6) },
            IsOpen = true,
        };
    }
}
