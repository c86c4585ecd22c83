using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;

namespace AlnoLio;

// The layout's state and drawing: which boxes show, the active one, their tab rows and badges,
// the keys between boxes, and the layout kept with the session.
public partial class MainWindow
{
    LayoutNode? _layout;          // the shape showing; null means one tab and no boxes
    bool _enlarged;               // Ctrl+Alt+Enter: the active box fills the layout area
    Panel? _enlargedFrom;         // where the enlarged box's frame sits in the tree, to go back to
    bool _smallWarned;            // the "boxes are small" bar was shown for this layout
    bool _fillEmptyFirst;         // reopened tabs go into the empty boxes before the active one

    const int MaxSavedLayouts = 20;
    static string MyLayoutsFile => Path.Combine(DataDir, "my-layouts.json");
    /// <summary>One line per window: the shape of its layout ("" for none), so a new session can start with it.</summary>
    static string LayoutFile => Path.Combine(DataDir, "layouts.txt");

    static Brush Navy => Ui.Navy;
    static readonly Brush ActiveBoxBrush = new SolidColorBrush(Color.FromRgb(0x3B, 0x6E, 0xD8));

    /// <summary>The ready-made layouts. Factories, because the boxes change a tree in place.</summary>
    static readonly (string Name, Func<LayoutNode?> Make)[] ReadyLayouts =
    {
        ("2 side by side", () => Row(2)),
        ("3 side by side", () => Row(3)),
        ("2, one above the other", () => Row(2, "v")),
        ("1 big, 2 stacked beside it", () => LayoutNode.Split("h", [LayoutNode.Box(), Row(2, "v")])),
        ("4 (two rows of two)", () => LayoutNode.Split("v", [Row(2), Row(2)])),
    };

    /// <summary>An item of a page's own right-click menu that runs on this window's thread.</summary>
    private CoreWebView2ContextMenuItem Cmd(CoreWebView2Environment env, string label, Action onClick, bool enabled) =>
        new BoxMenu { env = env, owner = this }.Item(label, onClick, enabled);

    // ---- drawing ----

    /// <summary>The active box gets a coloured frame, the others none.</summary>
    private void DrawBoxes()
    {
        foreach (var b in _boxes)
            b.Frame.BorderBrush = b == _activeBox && _boxes.Count > 1 ? ActiveBoxBrush : Brushes.Transparent;
    }

    /// <summary>The strip above a box lists its tabs when it holds more than one; a click shows that one.</summary>
    private void DrawBoxRow(LayoutBox box)
    {
        box.Row.Children.Clear();
        box.Row.Visibility = box.Tabs.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        if (box.Row.Parent is ScrollViewer sv) sv.Visibility = box.Row.Visibility;   // its 30 px scroller goes too
        if (box.Tabs.Count > 1)
            foreach (var t in box.Tabs)
            {
                var b = new Button
                {
                    Content = new TextBlock { Text = TabTitle(t), MaxWidth = 160, TextTrimming = TextTrimming.CharacterEllipsis },
                    Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(2, 3, 0, 3), Cursor = Cursors.Hand,
                    FontWeight = t == box.Tab ? FontWeights.SemiBold : FontWeights.Normal,
                    Background = t == box.Tab ? Brushes.White : Brushes.Transparent, BorderThickness = new Thickness(0)
                };
                var tab = t;
                b.Click += (_, _) => { _activeBox = box; ShowInBox(box, tab); Activate(tab); };
                box.Row.Children.Add(b);
            }
        DrawBoxNumbers();
    }

    /// <summary>Each tab in a box shows that box's number on its header (for Ctrl+Alt+1-9); with no layout the numbers go.</summary>
    private void DrawBoxNumbers()
    {
        foreach (var t in _tabs)
        {
            if (t.Header?.Child is not DockPanel p) continue;
            var badge = p.Children.OfType<TextBlock>().FirstOrDefault(x => Equals(x.Tag, "box"));
            int n = BoxOf(t)?.Number ?? 0;
            if (n == 0) { if (badge != null) p.Children.Remove(badge); continue; }
            if (badge == null)
            {
                badge = new TextBlock { Tag = "box", Foreground = Brushes.White, FontSize = 11, FontWeight = FontWeights.Bold,
                    VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
                DockPanel.SetDock(badge, Dock.Left);
                p.Children.Insert(0, badge);
            }
            badge.Text = n.ToString();
            badge.ToolTip = $"In box {n} (Ctrl+Alt+{n})";
        }
    }

    /// <summary>Warns once per layout when a box has become too small to read a page in.</summary>
    private void CheckBoxSizes()
    {
        if (_smallWarned || !InLayout || _active is null || _enlarged) return;
        if (!_boxes.Any(b => b.Frame.ActualWidth > 0 && (b.Frame.ActualWidth < 320 || b.Frame.ActualHeight < 200))) return;
        _smallWarned = true;
        ShowBar(_active, "layout", "Some boxes are very small, so their pages may be hard to read. Drag the lines between boxes, remove a box (right-click it) or make the window bigger.");
    }

    /// <summary>Ctrl+Alt+Enter: the active box alone fills the layout area, or goes back into it.</summary>
    private void Enlarge(bool on)
    {
        if (on == _enlarged) return;
        if (on)
        {
            if (!InLayout || _activeBox?.Frame.Parent is not Panel from || LayoutHost.Children.Count == 0) return;
            _enlargedFrom = from;
            from.Children.Remove(_activeBox.Frame);
            LayoutHost.Children[0].Visibility = Visibility.Collapsed;
            LayoutHost.Children.Add(_activeBox.Frame);
        }
        else
        {
            // The frame keeps its Grid row and column, so it goes back where it was.
            foreach (var f in LayoutHost.Children.OfType<Border>().ToList())
            {
                LayoutHost.Children.Remove(f);
                _enlargedFrom?.Children.Add(f);
            }
            if (LayoutHost.Children.Count > 0) LayoutHost.Children[0].Visibility = Visibility.Visible;
            _enlargedFrom = null;
        }
        _enlarged = on;
        DrawBoxes();
    }

    // ---- tabs coming and going ----

    /// <summary>Activate in a layout: a tab in a box is shown there; one in no box goes into the active box
    /// (or, while reopened tabs are being placed, into the first empty box).</summary>
    private void ShowTabInLayout(BrowserTab tab)
    {
        var box = BoxOf(tab);
        if (box == null)
        {
            box = (_fillEmptyFirst ? _boxes.FirstOrDefault(b => b.Tab == null && b.Program == null && !_opening.Contains(b)) : null)
                  ?? _activeBox ?? _boxes[0];
            PutInBox(tab, box);
            RefreshPickers();
        }
        else if (box.Tab != tab) ShowInBox(box, tab);
        if (_enlarged && box != _activeBox) Enlarge(false);
        _activeBox = box;
        DrawBoxes();
        foreach (var t in _tabs)   // the active tab's header is marked, as Activate does outside a layout
            if (t.Header != null) t.Header.Background = t == tab ? (Brush)FindResource("ChromeLight") : Brushes.Transparent;
    }

    private void LayoutTitleChanged(BrowserTab tab)
    {
        if (BoxOf(tab) is { } box) DrawBoxRow(box);
        else if (InLayout) RefreshPickers();   // the empty boxes list the tabs in no box by title
    }

    /// <summary>A page was clicked: WebView2 keeps the mouse from the box's frame, so the page says so itself.</summary>
    private async Task SetUpBoxClicksAsync(BrowserTab tab) =>
        await tab.View.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
            "if (window.top === window) addEventListener('pointerdown', () => { try { chrome.webview.postMessage({ t: 'pt-box' }); } catch (e) {} }, true);");

    private void BoxClicked(BrowserTab tab)
    {
        if (!InLayout || BoxOf(tab) is not { } box || (box == _activeBox && tab == _active)) return;
        _activeBox = box;
        Activate(tab);
    }

    /// <summary>A tab dragged from the strip and dropped over a box (px in screen pixels) goes into that box.</summary>
    private bool DropOnBox(BrowserTab tab, Point px)
    {
        if (!InLayout) return false;
        foreach (var b in _boxes)
        {
            var f = b.Frame;
            if (!f.IsVisible || PresentationSource.FromVisual(f) is null) continue;
            var tl = f.PointToScreen(new Point(0, 0));
            var br = f.PointToScreen(new Point(f.ActualWidth, f.ActualHeight));
            if (px.X < tl.X || px.X > br.X || px.Y < tl.Y || px.Y > br.Y) continue;
            _activeBox = b;
            PutInBox(tab, b);
            Activate(tab);
            RefreshPickers();
            SaveSession();
            return true;
        }
        return false;
    }

    // ---- keys ----

    /// <summary>Ctrl+Alt+1-9 goes to that box, Ctrl+Alt+arrows to the nearest box that way, Ctrl+Alt+Enter enlarges the active box.</summary>
    private bool LayoutShortcut(Key key)
    {
        if (!InLayout) return false;
        if (key is >= Key.D1 and <= Key.D9 or >= Key.NumPad1 and <= Key.NumPad9)
        {
            int i = key >= Key.NumPad1 ? key - Key.NumPad1 : key - Key.D1;
            if (i < _boxes.Count) GoToBox(_boxes[i]);
            return true;
        }
        if (key == Key.Enter) { Enlarge(!_enlarged); return true; }
        if (key is Key.Left or Key.Right or Key.Up or Key.Down)
        {
            if (_activeBox == null) { GoToBox(_boxes[0]); return true; }
            bool big = _enlarged;
            if (big) Enlarge(false);   // the others must be laid out to find their places
            LayoutHost.UpdateLayout();
            var n = new BoxNeighbour { owner = this, dir = key };
            n.me = n.RectOf(_activeBox);
            n.centre = new Point(n.me.X + n.me.Width / 2, n.me.Y + n.me.Height / 2);
            var next = _boxes.Where(n.IsOther).Select(n.WithRect).Where(n.LiesInDirection).OrderBy(n.DistanceSquared).Select(x => x.Item1).FirstOrDefault();
            if (next != null) GoToBox(next);
            if (big) Enlarge(true);
            return true;
        }
        return false;
    }

    private void GoToBox(LayoutBox b)
    {
        bool big = _enlarged && b != _activeBox;
        if (big) Enlarge(false);
        _activeBox = b;
        if (b.Tab != null) { Activate(b.Tab); b.Tab.View.Focus(); }
        else DrawBoxes();
        if (b.Program is { Closed: false } p) SetForegroundWindow(p.Hwnd);   // a held program gets the keys
        if (big) Enlarge(true);
    }

    // ---- full screen inside a box ----

    /// <summary>A selector for what the page shows full screen, or "" when nothing is.</summary>
    private static async Task<string> FullSelectorAsync(BrowserTab t)
    {
        const string js = "(() => { const e = document.fullscreenElement; if (!e) return ''; const p = [];" +
            " for (let n = e; n && n !== document.documentElement; n = n.parentElement) {" +
            " if (n.id) { p.unshift('#' + CSS.escape(n.id)); return p.join(' > '); }" +
            " let i = 1; for (let s = n.previousElementSibling; s; s = s.previousElementSibling) if (s.tagName === n.tagName) i++;" +
            " p.unshift(n.tagName.toLowerCase() + ':nth-of-type(' + i + ')'); }" +
            " return p.length ? 'html > ' + p.join(' > ') : 'html'; })()";
        try
        {
            var r = t.View.CoreWebView2 is { } core ? await core.ExecuteScriptAsync(js) : "";
            return r.StartsWith('"') ? JsonSerializer.Deserialize<string>(r) ?? "" : "";
        }
        catch { return ""; }
    }

    /// <summary>Puts a saved full-screen part back in full screen once its page has it (a restored tab may still be loading).</summary>
    private async Task FullAgainAsync(BrowserTab t, string selector)
    {
        t.FullSel = selector;
        var sel = JsonSerializer.Serialize(selector);
        for (int i = 0; i < 40; i++)
        {
            await Task.Delay(500);
            if (!TabAlive(t) || t.View.CoreWebView2 is not { } core) return;
            try
            {
                if (await core.ExecuteScriptAsync($"document.readyState === 'complete' && !!document.querySelector({sel})") != "true") continue;
                // Through DevTools, as if the person asked: a page may only go full screen on a user's gesture.
                await new PageEvaluator { core = core }.Evaluate($"document.querySelector({sel}).requestFullscreen()");
            }
            catch (Exception ex) { LogError("Layout full screen: " + ex.Message); }
            return;
        }
    }

    /// <summary>A page in a box (or kept in its tab) went in or out of full screen: remember what, for the session and saved layouts.</summary>
    internal async Task BoxFullScreenChangedAsync(BrowserTab tab, bool on)
    {
        var sel = on ? await FullSelectorAsync(tab) : "";
        tab.FullSel = sel.Length > 0 ? sel : null;
        if (InLayout) SaveSession();
    }

    // ---- the layout in the saved session ----

    /// <summary>The shape as a spec, or null with no layout.</summary>
    internal string? LayoutSpec() => _layout is null ? null : JsonSerializer.Serialize(_layout);

    /// <summary>Per box, the index in tabs of the tab it shows (-1 for none): the older form of LayoutBoxTabs.</summary>
    internal List<int>? LayoutBoxes(List<BrowserTab> tabs) =>
        InLayout ? _boxes.Select(b => b.Tab is null ? -1 : tabs.IndexOf(b.Tab)).ToList() : null;

    /// <summary>Per box, the indexes in tabs of its tabs, the one it shows first.</summary>
    internal List<List<int>>? LayoutBoxTabs(List<BrowserTab> tabs) =>
        InLayout
            ? _boxes.Select(b => b.Tabs.OrderBy(t => t == b.Tab ? 0 : 1).Select(t => tabs.IndexOf(t)).Where(i => i >= 0).ToList()).ToList()
            : null;

    /// <summary>Sets a saved session's layout back with its tabs: boxTabs (or the older boxes) index into opened,
    /// full is beside opened. With neither, the tabs fill the boxes one each, the active one first.</summary>
    internal void RestoreLayout(string? spec, List<int>? boxes, List<BrowserTab> opened, List<List<int>>? boxTabs, List<string>? full)
    {
        if (string.IsNullOrEmpty(spec) || ParseLayout(spec) is not { IsBox: false } node) return;
        var at = new OpenedTabs { opened = opened };
        List<List<BrowserTab>>? fill = boxTabs != null ? boxTabs.Select(at.TabsAt).ToList()
            : boxes?.Select(i => at.TabListAt(i)).ToList();
        SetLayout(node, fill);
        if (full is null) return;
        for (int i = 0; i < full.Count && i < opened.Count; i++)
            if (!string.IsNullOrEmpty(full[i])) _ = FullAgainAsync(opened[i], full[i]);
    }
}
