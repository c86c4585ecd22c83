/*
 * Builds small pieces of the main window's UI: a date formatter, two VPN shortcuts, a saved-item
 * row with Edit and Delete buttons, and the buttons on the bookmark bar. The row and bookmark
 * builders take callbacks or a bookmark and wire them to clicks, so the caller decides what each
 * button does.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using System.Windows.Media.Animation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using QRCoder;
using System.Net.Http;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using MessageBox = System.Windows.MessageBox;
using NAudio.Wave;
using System.Speech.Recognition;

namespace AlnoLio;

public partial class MainWindow : Window
{
    /// <summary>
    /// A null input gives an empty string; otherwise the value is read as Unix epoch milliseconds
    /// and shown in local time with the current culture's month name, so 0 shows as 1 January 1970
    /// at or east of UTC.
    /// </summary>
    internal static string LongDate(long? ms) => ms is { } m ? DateTimeOffset.FromUnixTimeMilliseconds(m).LocalDateTime.ToString("d MMMM yyyy") : "";

    void VpnOff() => SwitchVpn("off");

    void UpgradeVpn() => UpgradeAsync("vpn");


    internal static UIElement SavedRow(string title, string summary, Action edit, Action delete)
    {
        var row = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        // The dock is set before adding, so the buttons take the right edge and the text panel,
        // added last, fills the remaining width.
        DockPanel.SetDock(buttons, Dock.Right);
        var editB = new Button { Content = "Edit", Padding = new Thickness(6, 1, 6, 1), Margin = new Thickness(4, 0, 0, 0) };
        editB.Click += (_, _) => edit();
        var delB = new Button { Content = "Delete", Padding = new Thickness(6, 1, 6, 1), Margin = new Thickness(4, 0, 0, 0) };
        delB.Click += (_, _) => delete();
        buttons.Children.Add(editB);
        buttons.Children.Add(delB);
        row.Children.Add(buttons);
        var text = new StackPanel();
        text.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold });
        // The summary is cut with an ellipsis when it is wider than the space left beside the
        // buttons.
        text.Children.Add(new TextBlock { Text = summary, Foreground = Ui.Muted, TextTrimming = TextTrimming.CharacterEllipsis });
        row.Children.Add(text);
        return row;
    }

    // --- bookmarks ---

    // The bar under the address box: the bookmark bar, plus folders and
    // bookmarks that didn't fit at the right.
    Button BookmarkButton(Bookmark b)
    {
        // Titles over 28 characters show 27 characters plus an ellipsis, so a 40-character title
        // still takes 28 visible characters; the full URL stays in the tooltip.
        var btn = new Button
        {
            Content = b.Title.Length > 28 ? b.Title[..27] + "…" : b.Title,
            ToolTip = b.Url,
            Margin = new Thickness(2),
            Padding = new Thickness(8, 2, 8, 2),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Cursor = Cursors.Hand
        };
        btn.Click += (_, _) => OpenBookmark(b);
        // Preview tunnels before the button handles the press, so a middle click opens a
        // background tab and, being marked handled, goes no further.
        btn.PreviewMouseDown += (_, e) =>
        {
            if (e.ChangedButton == MouseButton.Middle)
            {
                _ = NewTabAsync(b.Url, makeActive: false);
                e.Handled = true;
            }
        };
        return btn;
    }
}
