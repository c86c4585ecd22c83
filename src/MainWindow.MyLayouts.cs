using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Media;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Speech.Synthesis;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using QRCoder;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using Application = System.Windows.Application;
using ButtonBase = System.Windows.Controls.Primitives.ButtonBase;
using CheckBox = System.Windows.Controls.CheckBox;
using Clipboard = System.Windows.Clipboard;
using ComboBox = System.Windows.Controls.ComboBox;
using ContextMenu = System.Windows.Controls.ContextMenu;
using Cursors = System.Windows.Input.Cursors;
using DockPanel = System.Windows.Controls.DockPanel;
using Environment = System.Environment;
using File = System.IO.File;
using Keyboard = System.Windows.Input.Keyboard;
using KeyboardDevice = System.Windows.Input.KeyboardDevice;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;
using Path = System.IO.Path;
using ProgressBar = System.Windows.Controls.ProgressBar;
using RichTextBox = System.Windows.Controls.RichTextBox;
using Point = System.Windows.Point;
using TextBox = System.Windows.Controls.TextBox;
using WpfColor = System.Windows.Media.Color;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
using WpfStyle = System.Windows.Style;

namespace AlnoLio;

public partial class MainWindow : Window
{
    /// <summary>Builds a split of n boxes in the given direction.</summary>
    private static LayoutNode Row(int n, string dir = "h") => LayoutNode.Split(dir, Enumerable.Range(0, n).Select(_ => LayoutNode.Box()).ToArray());
    /// <summary>All the user's saved layouts (none before the first is saved), or null if the file can't be read.</summary>
    private static List<SavedLayout>? MyLayouts()
    {
        if (!File.Exists(MyLayoutsFile)) return new();
        try { return JsonSerializer.Deserialize<List<SavedLayout>>(File.ReadAllText(MyLayoutsFile)) ?? new(); }
        catch { return null; }
    }
    /// <summary>False if the layouts couldn't be written.</summary>
    private static bool SaveMyLayouts(List<SavedLayout> list)
    {
        try
        {
            Directory.CreateDirectory(DataDir);
            File.WriteAllText(MyLayoutsFile, JsonSerializer.Serialize(list));
            return true;
        }
        catch { return false; }
    }
    const string LayoutsNotStored = "Your layouts file couldn't be read or written just now, so nothing was changed. Try again in a moment.";

    /// <summary>Reads a saved layout shape; null if it can't be read or its count is over 16.</summary>
    private static LayoutNode? ParseLayout(string spec)
    {
        try
        {
            var n = JsonSerializer.Deserialize<LayoutNode>(spec);
            return n is null || !n.IsWhole || n.Count > 16 ? null : n;
        }
        catch { return null; }
    }
    /// <summary>Saves the layout in use under a name the user gives. Unless the window is private or history is cleared on close, it also keeps each box's tabs, which of them are full screen, their refresh times, and the programs that go with the layout.</summary>
    private async void SaveThisLayout()
    {
        if (_active is null) return;
        var name = Ui.Ask(this, "Save this layout", "A name for this layout (for example \"Campaign desk\"):", "")?.Trim();
        if (string.IsNullOrEmpty(name)) return;
        if (name.Length > 40) name = name[..40];
        var list = MyLayouts();
        if (list is null) { MessageBox.Show(this, LayoutsNotStored, "Save this layout"); return; }
        if (list.Any(l => string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase))
            && MessageBox.Show(this, "You already have a layout called \"" + name + "\". Replace it with this one?",
                               "Save this layout", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
            return;
        list.RemoveAll(l => string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase));
        if (list.Count >= MaxSavedLayouts)
        {
            MessageBox.Show(this, $"You have {MaxSavedLayouts} saved layouts, which is the most you can keep. Delete one you no longer use (★ My layouts → Rename or delete), then save this one.", "Save this layout");
            return;
        }
        // A private window or "clear on close" keeps no web pages, so then only the shape is saved, and the bar says so.
        bool keepPages = S.HistoryKeep != "close" && !IsPrivateWindow;
        var groups = InLayout
            ? _boxes.Select(b => b.Tabs.OrderBy(t => t == b.Tab ? 0 : 1).ToList()).ToList()
            : new List<List<BrowserTab>> { new() { _active } };
        // Only tabs that may be recorded keep their web addresses.
        var kept = keepPages ? groups.Select(g => g.Where(t => !t.IsPrivate && Recordable(t.View.CoreWebView2?.Source)).ToList()).ToList() : null;
        var tabs = kept?.Select(l => l.Select(t => SavedUrl(t)).ToList()).ToList();
        // A tab showing something full screen also keeps a selector for it, so the layout can put it back full screen.
        List<List<string>>? full = null;
        if (kept is not null)
        {
            full = new List<List<string>>();
            foreach (var l in kept)
            {
                var row = new List<string>();
                foreach (var t in l)
                {
                    var f = t.View.CoreWebView2?.ContainsFullScreenElement == true ? await FullSelectorAsync(t) : "";
                    t.FullSel = f.Length > 0 ? f : null;
                    row.Add(f);
                }
                full.Add(row);
            }
        }
        var progs = await ProgramsForLayoutAsync();
        List<List<int>>? refresh = kept is not null && kept.Any(l => l.Any(t => t.RefreshSecs > 0))
            ? kept.Select(l => l.Select(t => t.RefreshSecs).ToList()).ToList()
            : null; // Don't record all zeroes, so that a layout with no refresh field reads the same as this one.
        list.Add(new SavedLayout
        {
            Name = name,
            Spec = JsonSerializer.Serialize(_layout ?? LayoutNode.Box()),
            Tabs = tabs, Full = full,
            Programs = progs, Refresh = refresh
        });
        if (!SaveMyLayouts(list)) { MessageBox.Show(this, LayoutsNotStored, "Save this layout"); return; }
        if (_active is not null)
            ShowBar(_active, "layout-saved",
                (keepPages
                    ? "Saved \"" + name + "\" with its tabs. Choose it from the ▦ Layout list to open them in their boxes."
                    : "Saved the shape of \"" + name + "\". Its tabs weren't saved, because " + (IsPrivateWindow ? "this is a private window." : "your Browser is set to forget pages when it closes."))
                + ProgramsNote(progs));
    }
    /// <summary>The sentence that tells how many programs open again with a layout, or nothing if there are none.</summary>
    private static string ProgramsNote(List<SavedProgram?>? p)
    {
        int n = p?.Count(x => x is not null) ?? 0;
        return n switch { 0 => "", 1 => " The program in it opens again too (started if it isn't open).", _ => $" The {n} programs in it open again too (started if they aren't open)." };
    }

    /// <summary>Sets a saved layout back the way it was saved. Its tabs come back too unless history is cleared on close or the window is private: a tab still open at the same address is reused, any other is opened fresh. Full-screen views, refresh times and programs are restored as well.</summary>
    private async Task ApplySavedLayoutAsync(SavedLayout l)
    {
        var spec = ParseLayout(l.Spec);
        if (spec is null) return;
        if (l.Tabs is null || S.HistoryKeep == "close" || IsPrivateWindow)
        {
            SetLayout(spec);
            await PutSavedProgramsAsync(l);
            return;
        }
        var used = new HashSet<BrowserTab>();
        var fill = new List<List<BrowserTab>>();
        var again = new List<(BrowserTab T, string Sel)>();
        for (int bi = 0; bi < l.Tabs.Count; bi++)
        {
            var box = new List<BrowserTab>();
            for (int ti = 0; ti < l.Tabs[bi].Count; ti++)
            {
                var u = l.Tabs[bi][ti];
                var t = _tabs.FirstOrDefault(x => !used.Contains(x) && !x.IsPrivate && SavedUrl(x) == u);
                if (t is null)
                {
                    try { t = await NewTabAsync(u, makeActive: false); }
                    catch (Exception ex) { LogError("Layout tab: " + ex.Message); continue; }
                }
                used.Add(t);
                box.Add(t);
                var f = l.Full is not null && bi < l.Full.Count && ti < l.Full[bi].Count ? l.Full[bi][ti] : "";
                if (!string.IsNullOrEmpty(f)) again.Add((t, f));
                int ss = l.Refresh is not null && bi < l.Refresh.Count && ti < l.Refresh[bi].Count ? l.Refresh[bi][ti] : 0;
                if (ss > 0) SetRefresh(t, ss, persist: false); // One save for the layout at the end, not one for each tab.
            }
            fill.Add(box);
        }
        SetLayout(spec, fill);
        if (spec.IsBox && fill.Count > 0 && fill[0].Count > 0) Activate(fill[0][0]); // A single tab layout's one tab becomes the active one.
        foreach (var (t, sel) in again) FullAgainAsync(t, sel); // Back into full screen, after the tabs are set in the layout.
        await PutSavedProgramsAsync(l);
    }
    /// <summary>Click of ▦ Layout lists the presets with mini pictures, then the user's saved ones, then saving and deleting.</summary>
    private void Layout_Click(object sender, RoutedEventArgs e) => ShowLayoutMenu();
    /// <summary>Click of ★ My Layouts opens the same list.</summary>
    private void MyLayouts_Click(object sender, RoutedEventArgs e) => ShowLayoutMenu();

    /// <summary>Opens the same list as ▦ Layout.</summary>
    private void ShowMyLayoutsMenu() => ShowLayoutMenu();

    private void ShowLayoutMenu()
    {
        var menu = new ContextMenu { PlacementTarget = LayoutButton, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
            MaxHeight = Math.Max(300, ActualHeight - 80) };
        if (_layout is not null)
        {
            var one = new MenuItem { Header = "Back to one tab", FontSize = 14, Padding = new Thickness(4, 6, 4, 6) };
            one.Click += (_, _) => SetLayout(null);
            menu.Items.Add(one);
        }
        var presets = new MenuItem { Header = _layout is not null ? "Change the boxes" : "Show tabs in boxes", FontSize = 14,
            Padding = new Thickness(4, 6, 4, 6), Icon = Preview(ReadyLayouts[1].Make(), 34, 22) };
        foreach (var (name, make) in ReadyLayouts)
        {
            var n = make();
            if (n is null) continue;
            var p = new MenuItem { Header = name, Icon = Preview(n, 34, 22), FontSize = 14, Padding = new Thickness(4, 6, 4, 6) };
            p.Click += (_, _) => SetLayout(make());
            presets.Items.Add(p);
        }
        menu.Items.Add(presets);
        menu.Items.Add(new Separator());
        var mine = (MyLayouts() ?? new()).Where(l => ParseLayout(l.Spec) is not null).ToList(); // Hide one whose shape can't be read.
        var header = new MenuItem { Header = mine.Count > 0 ? $"Your layouts ({mine.Count} of {MaxSavedLayouts})" : "You haven't saved a layout yet",
            IsEnabled = false, FontSize = 12 };
        menu.Items.Add(header);
        if (mine.Count > 0)
            AddMyLayoutItems(menu.Items, mine);
        else
            menu.Items.Add(new MenuItem { Header = "Put your tabs in boxes (or use just one tab), then choose Save this layout.", IsEnabled = false, FontSize = 12 });
        menu.Items.Add(new Separator());
        var saveThis = new MenuItem { Header = _layout is not null ? "Save this layout…" : "Save this tab as a layout…", IsEnabled = _active is not null, FontSize = 14 };
        saveThis.Click += (_, _) => SaveThisLayout();
        menu.Items.Add(saveThis);
        if (mine.Count > 0)
        {
            var manage = new MenuItem { Header = "Rename or delete…", FontSize = 14 };
            foreach (var l in mine.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
            {
                var name = l.Name;
                var sub = new MenuItem { Header = name };
                var re = new MenuItem { Header = "Rename…" };
                re.Click += (_, _) => RenameMyLayout(name);
                var del = new MenuItem { Header = "Delete" };
                del.Click += (_, _) => DeleteMyLayout(name);
                sub.Items.Add(re);
                sub.Items.Add(del);
                manage.Items.Add(sub);
            }
            menu.Items.Add(manage);
        }
        menu.Items.Add(new MenuItem { Header = "Right-click inside a box to split it or remove it.", IsEnabled = false, FontSize = 12 });
        menu.Items.Add(new MenuItem { Header = "Ctrl+Alt+1-9: go to a box   ·   Ctrl+Alt+arrows: next box   ·   Ctrl+Alt+Enter: enlarge a box", IsEnabled = false, FontSize = 12 });
        menu.IsOpen = true;
    }
    /// <summary>The user's saved layouts by name, each with its picture, which open that layout when clicked. A layout with web pages or programs in it lists how many it brings; one without them is plain.</summary>
    private void AddMyLayoutItems(ItemCollection items, List<SavedLayout> mine)
    {
        foreach (var l in mine.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
        {
            int tabs = l.Tabs?.Sum(x => x.Count) ?? 0;
            bool pages = tabs > 0 && S.HistoryKeep != "close" && !IsPrivateWindow;   // as ApplySavedLayoutAsync opens them
            int progs = l.Programs?.Count(x => x is not null) ?? 0;
            var parts = new List<string>();
            if (pages) parts.Add($"{tabs} tab{(tabs == 1 ? "" : "s")}");
            if (progs > 0) parts.Add($"{progs} program{(progs == 1 ? "" : "s")}");
            var item = new MenuItem { Header = parts.Count > 0 ? l.Name + "   (" + string.Join(", ", parts) + ")" : l.Name,
                Icon = Preview(ParseLayout(l.Spec), 34, 22), FontSize = 14, Padding = new Thickness(4, 6, 4, 6) };
            var saved = l;
            item.Click += async (_, _) => await ApplySavedLayoutAsync(saved);
            if (pages) item.ToolTip = $"Opens its {tabs} tabs in their boxes";
            items.Add(item);
        }
    }

    /// <summary>Renames a saved layout without changing its shape, its pages or its programs.</summary>
    private void RenameMyLayout(string name)
    {
        var newName = Ui.Ask(this, "Rename layout", "A new name for \"" + name + "\":", "")?.Trim();
        if (string.IsNullOrEmpty(newName) || newName == name) return;
        if (newName.Length > 40) newName = newName[..40];
        var list = MyLayouts();
        if (list is null) { MessageBox.Show(this, LayoutsNotStored, "Rename layout"); return; }
        if (list.Any(x => x.Name != name && string.Equals(x.Name, newName, StringComparison.OrdinalIgnoreCase)))
        {
            MessageBox.Show(this, "You already have a layout called \"" + newName + "\". Choose another name.", "Rename layout");
            return;
        }
        foreach (var x in list.Where(x => x.Name == name)) x.Name = newName;
        if (!SaveMyLayouts(list)) MessageBox.Show(this, LayoutsNotStored, "Rename layout");
    }

    private void DeleteMyLayout(string name)
    {
        if (MessageBox.Show(this, "Delete your layout \"" + name + "\"?", "Your layouts", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
            return;
        var list = MyLayouts();
        if (list is null) { MessageBox.Show(this, LayoutsNotStored, "Your layouts"); return; }
        list.RemoveAll(x => x.Name == name);
        if (!SaveMyLayouts(list)) MessageBox.Show(this, LayoutsNotStored, "Your layouts");
    }
    /// <summary>Draws a small picture of a layout's boxes for the layout lists.</summary>
    private static FrameworkElement Preview(LayoutNode? node, double w, double h)
    {
        var b = new Border { Width = w, Height = h, BorderBrush = Navy, BorderThickness = new Thickness(1), Background = Brushes.White };
        b.Child = PreviewPart(node ?? LayoutNode.Box());
        return b;
    }

    private static UIElement PreviewPart(LayoutNode n)
    {
        if (n.IsBox)
            return new System.Windows.Shapes.Rectangle { Fill = new SolidColorBrush(WpfColor.FromRgb(0xDC, 0xE3, 0xF0)), Margin = new Thickness(1) };
        var g = new Grid();
        for (int i = 0; i < n.Kids.Count; i++)
        {
            var kid = PreviewPart(n.Kids[i]);
            if (n.Dir == "h")
            {
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(n.Shares[i], GridUnitType.Star) });
                Grid.SetColumn(kid, i);
            }
            else
            {
                g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(n.Shares[i], GridUnitType.Star) });
                Grid.SetRow(kid, i);
            }
            g.Children.Add(kid);
        }
        return g;
    }
    /// <summary>Puts the tabs into the boxes of a new layout. With no layout, or a single box, it goes back to one tab.</summary>
    /// <param name="fill">The tabs for each box, in order. If null, the active tab goes first, then the tabs that were in boxes, then the rest, one per box.</param>
    private void SetLayout(LayoutNode? node, List<List<BrowserTab>>? fill = null)
    {
        if (_enlarged)
            Enlarge(false);
        var removed = _boxes.Select(b => b.Tab).OfType<BrowserTab>().ToList();
        ClearBoxes();
        _layout = (node is null || node.IsBox) ? null : node; // A layout always has more than one box, or the Browser goes to one tab.
        _smallWarned = false;
        if (_active is not null) ClearBar(_active, "layout");
        if (_layout is null)
        {
            LayoutHost.Visibility = Visibility.Collapsed;
            PageHost.Visibility = Visibility.Visible;
            if (_active is not null) Activate(_active);
            DrawBoxNumbers();
            SaveSession();
            SaveAllPlacements();
            return;
        }
        if (fill is null)
        {
            var order = new List<BrowserTab>();
            if (_active is not null) order.Add(_active);
            order.AddRange(removed.Where(t => t != _active));
            order.AddRange(_tabs.Where(t => !order.Contains(t)));
            fill = order.Select(t => new List<BrowserTab> { t }).ToList();
        }
        BuildBoxes(fill);
        SaveSession();
        SaveAllPlacements();
    }
    /// <summary>Takes every tab out of its box and empties the layout area.</summary>
    private void ClearBoxes()
    {
        StashPrograms();
        foreach (var b in _boxes) Unbox(b);
        _boxes.Clear();
        _activeBox = null;
        LayoutHost.Children.Clear();
    }
}
