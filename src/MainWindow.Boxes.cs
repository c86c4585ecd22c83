using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace AlnoLio;

public partial class MainWindow
{
    // ---- building the page --------------------------------------------------

    /// <summary>
    /// Draws the layout. Called at startup (and by the layout setting): fill gives,
    /// per box, the tabs restored for it from the last session; they go back where
    /// they were rather than the first box getting everything.
    /// </summary>
    private void BuildBoxes(List<List<BrowserTab>> fill, LayoutNode? activeNode = null, Dictionary<LayoutNode, List<BrowserTab>>? byNode = null)
    {
        PageHost.Visibility = Visibility.Collapsed;
        LayoutHost.Visibility = Visibility.Visible;
        // BuildPart fills _boxes as it goes, in document order, which the loop below relies on.
        LayoutHost.Children.Add(BuildPart(_layout!));

        for (int i = 0; i < _boxes.Count; i++)            // document order = render order
        {
            var box = _boxes[i];
            box.Number = i + 1;
            // byNode, used when the layout changes shape, wins over fill. A box with no entry, or
            // beyond the end of fill, starts empty.
            foreach (var tab in (byNode != null
                ? (byNode.TryGetValue(box.Node, out var held) ? held : new List<BrowserTab>())
                : (i < fill.Count ? fill[i] : [])))
                if (TabAlive(tab) && tab.Win == this && BoxOf(tab) == null) box.Tabs.Add(tab);
            // Shows the active tab if this box holds it, else the box's first tab. With no tab,
            // the picker or held program shows.
            ShowInBox(box, box.Tabs.Contains(_active) ? _active : box.Tabs.FirstOrDefault());
        }
        // The active box is the one for activeNode, else the one holding the active tab, else the
        // first. _boxes[0] needs the layout to have at least one box.
        _activeBox = (activeNode != null
                      ? _boxes.FirstOrDefault(b => b.Node == activeNode)
                      : null)
                     ?? _boxes.FirstOrDefault(b => b.Tabs.Contains(_active))
                     ?? _boxes[0];
        if (_activeBox.Tab != null) Activate(_activeBox.Tab); else DrawBoxes();
        // Queued at Background priority so sizes are checked after layout has measured the boxes.
        Dispatcher.BeginInvoke(new Action(CheckBoxSizes), DispatcherPriority.Background);
    }

    /// <summary>Redraws the layout after its shape changed, keeping each box's tabs in place,
    /// and saves the result.</summary>
    private void RebuildLayout(Dictionary<LayoutNode, List<BrowserTab>> byNode, LayoutNode activeNode)
    {
        // The enlarged view is left first, before the boxes it shows are cleared.
        if (_enlarged) Enlarge(false);
        ClearBoxes();
        // A layout that has shrunk to a single box goes back to the plain browser.
        if (_layout == null || _layout.IsBox) { SetLayout(null, null); return; }
        BuildBoxes([], activeNode, byNode);
        SaveSession();
        SaveAllPlacements();
    }

    /// <summary>Draws a layout node: a box becomes a frame (with its own row), a cut
    /// becomes a Grid holding its pieces and splitters between them.</summary>
    private UIElement BuildPart(LayoutNode n)
    {
        if (n.IsBox)
        {
            var slot = new Grid { Background = Brushes.White };
            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Background = new SolidColorBrush(Color.FromRgb(233, 237, 244)),
                Visibility = Visibility.Collapsed
            };
            var drop = new DockPanel();
            DockPanel.SetDock(row, Dock.Top);
            drop.Children.Add(new ScrollViewer
            {
                Content = row,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
                VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Height = 30, Name = "RowScroll"
            });
            // Docks the scroller holding the tab row at the top. The slot, added last, fills the
            // rest.
            DockPanel.SetDock(drop.Children[0], Dock.Top);
            drop.Children.Add(slot);
            var frame = new Border { BorderThickness = new Thickness(2), BorderBrush = Brushes.Transparent };
            frame.Child = drop;

            var box = new LayoutBox { Frame = frame, Slot = slot, Row = row, Node = n };
            // A preview event, so the frame sees the press before its children handle it.
            frame.PreviewMouseDown += (_, _) =>
            {
                if (_activeBox != box)
                {
                    _activeBox = box;
                    if (box.Tab != null) Activate(box.Tab); else DrawBoxes();
                }
            };

            // Handled stops the right-click from bubbling to the grids around the frame.
            frame.MouseRightButtonUp += (_, e) => { e.Handled = true; BoxWpfMenu(box); };

            _boxes.Add(box);
            return frame;
        }

        var g = new Grid();
        // Children alternate piece, splitter, piece. For three kids that is five columns: pieces
        // at 0, 2 and 4, 5-pixel splitters at 1 and 3.
        for (int i = 0; i < n.Kids.Count; i++)
        {
            if (i > 0)
            {
                var splitter = new GridSplitter
                {
                    Background = new SolidColorBrush(Color.FromRgb(201, 207, 220)),
                    ResizeBehavior = GridResizeBehavior.PreviousAndNext,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Stretch,
                    ToolTip = "Drag to make a box bigger"
                };
                var node = n; var grid = g;
                splitter.DragCompleted += (_, _) =>
                {
                    // The new proportions go into the node before the session is saved, so it
                    // reopens as dragged.
                    RememberShares(node, grid);
                    CheckBoxSizes();
                    SaveSession();
                    SaveAllPlacements();
                };
                if (n.Dir == "h")
                {
                    g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(5) });
                    splitter.ResizeDirection = GridResizeDirection.Columns;
                    splitter.Cursor = Cursors.SizeWE;
                    Grid.SetColumn(splitter, g.ColumnDefinitions.Count - 1);
                }
                else
                {
                    g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(5) });
                    splitter.ResizeDirection = GridResizeDirection.Rows;
                    splitter.Cursor = Cursors.SizeNS;
                    Grid.SetRow(splitter, g.RowDefinitions.Count - 1);
                }
                g.Children.Add(splitter);
            }
            var child = BuildPart(n.Kids[i]);
            if (n.Dir == "h")
            {
                // Shares become star sizes. The minimums stop a piece being dragged shut.
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(n.Shares[i], GridUnitType.Star), MinWidth = 120 });
                Grid.SetColumn(child, g.ColumnDefinitions.Count - 1);
            }
            else
            {
                g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(n.Shares[i], GridUnitType.Star), MinHeight = 90 });
                Grid.SetRow(child, g.RowDefinitions.Count - 1);
            }
            g.Children.Add(child);
        }
        return g;
    }

    /// <summary>After dragging a splitter: shares follow the actual pixel widths, so
    /// saved layouts reopen at the same proportions.</summary>
    private static void RememberShares(LayoutNode n, Grid g)
    {
        // Even indices are pieces and odd ones are splitters, matching how BuildPart lays them
        // out.
        var sizes = n.Dir == "h"
            ? g.ColumnDefinitions.Where((_, i) => i % 2 == 0).Select(c => c.ActualWidth).ToList()
            : g.RowDefinitions.Where((_, i) => i % 2 == 0).Select(r => r.ActualHeight).ToList();
        var total = sizes.Sum();
        // Skipped before the grid has been measured, or when it no longer matches the node.
        if (total <= 0 || sizes.Count != n.Shares.Count) return;
        for (int i = 0; i < sizes.Count; i++)
            n.Shares[i] = Math.Round(sizes[i] / total * 1000) / 1000;
    }

    /// <summary>
    /// A depth-first search. Null when child is the root or not in the tree.
    /// </summary>
    private static LayoutNode? ParentOf(LayoutNode root, LayoutNode child)
    {
        foreach (var k in root.Kids)
        {
            if (k == child) return root;
            var p = ParentOf(k, child);
            if (p != null) return p;
        }
        return null;
    }

    /// <summary>Current tabs per layout node, so restructuring doesn't move anything.</summary>
    private Dictionary<LayoutNode, List<BrowserTab>> TabsByNode() =>
        _boxes.ToDictionary(b => b.Node, b => b.Tabs.ToList());

    private void SplitBox(LayoutBox box, string dir, int parts)
    {
        if (_layout == null) return;
        // Four means two rows of two, replacing one box with four (3 added). Otherwise n parts add
        // n−1. This matches the room checks in the menus.
        int added = parts == 4 ? 3 : parts - 1;
        if (_boxes.Count + added > 16)
        {
            MessageBox.Show(this, "A window can have up to 16 boxes (any more and they'd be too small to read, and slow the computer down).", "Screen layout");
            return;
        }
        var byNode = TabsByNode();
        var node = box.Node;
        var held = byNode.GetValueOrDefault(node) ?? [];
        byNode.Remove(node);
        // 4 = two rows of two; anything else is parts-in-a-line
        var fresh = parts == 4
            ? LayoutNode.Split("v", [Row(2, "h"), Row(2, "h")])
            : Row(parts, dir);
        // The node is changed in place, so its parent's reference to it stays valid. It becomes a
        // cut.
        node.Dir = fresh.Dir; node.Kids = fresh.Kids; node.Shares = fresh.Shares;
        var first = node;
        while (!first.IsBox) first = first.Kids[0];
        byNode[first] = held;
        RebuildLayout(byNode, first);
    }

    private void RemoveBox(LayoutBox box)
    {
        if (_layout == null) return;
        var byNode = TabsByNode();
        byNode.Remove(box.Node);
        var parent = ParentOf(_layout, box.Node);
        // No parent means this box is the root, so the layout is dropped.
        if (parent == null) { SetLayout(null, null); return; }
        int i = parent.Kids.IndexOf(box.Node);
        parent.Kids.RemoveAt(i);
        parent.Shares.RemoveAt(i);
        // A cut left with one piece takes that piece's place. Its tabs are re-keyed under the
        // parent, and boxes pointing at it are moved too.
        if (parent.Kids.Count == 1)
        {
            // remaining pieces move right up — no blank strip
            var only = parent.Kids[0];
            var kept = byNode.GetValueOrDefault(only);
            byNode.Remove(only);
            parent.Dir = only.Dir; parent.Kids = only.Kids; parent.Shares = only.Shares;
            if (kept != null) byNode[parent] = kept;
            foreach (var b in _boxes) if (b.Node == only) b.Node = parent;   // so a program held there finds its box again
        }
        // The root has itself collapsed to one box.
        if (_layout.IsBox)
        {
            // last box went: back to one browser
            BrowserTab? first = byNode.Values.SelectMany(x => x).FirstOrDefault();
            SetLayout(null, null);
            if (first != null) Activate(first);
            return;
        }
        RebuildLayout(byNode, null);
    }

    // ---- the page menu ------------------------------------------------------

    /// <summary>The screen-layout commands for a box's right-click menu.</summary>
    private void AddBoxMenuItems(ItemCollection items, LayoutBox box)
    {
        // Split into 2 needs room for 1 more box, into 3 for 2, and into 4 for 3, keeping within
        // the 16 that SplitBox allows.
        int room = 16 - _boxes.Count;
        items.Add(MenuEntry("Split into 2, side by side", () => SplitBox(box, "h", 2), room >= 1));
        items.Add(MenuEntry("Split into 2, one above the other", () => SplitBox(box, "v", 2), room >= 1));
        items.Add(MenuEntry("Split into 3, side by side", () => SplitBox(box, "h", 3), room >= 2));
        items.Add(MenuEntry("Split into 3, one above the other", () => SplitBox(box, "v", 3), room >= 2));
        // For four parts SplitBox ignores the direction given.
        items.Add(MenuEntry("Split into 4", () => SplitBox(box, "v", 4), room >= 3));
        items.Add(new Separator());
        var held = box.Program;
        if (held != null)
            items.Add(MenuEntry($"Take \"{(held.Title.Length > 40 ? held.Title[..40] + "…" : held.Title)}\" out of this box",
                () => LetGo(box, true, true), true));
        items.Add(MenuEntry("Remove this box (its tabs stay open)", () => RemoveBox(box), true));
        items.Add(MenuEntry("Save this layout…", SaveThisLayout, true));
    }

    private void BoxWpfMenu(LayoutBox box)
    {
        var menu = new ContextMenu { Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint };
        menu.Items.Add(new MenuItem { Header = $"Box {box.Number}", IsEnabled = false });
        AddBoxMenuItems(menu.Items, box);
        menu.IsOpen = true;
    }

    private void BoxPageMenu(BrowserTab tab, CoreWebView2ContextMenuRequestedEventArgs e)
    {
        // This menu hangs off a page, and the display layout can move it to another window (detach)
        // or take it out of any box between when your right-click landed and when you click the
        // menu. Acting on a stale box would split a layout that no longer shows the page, and the
        // next save would then bake that phantom layout into your session — so only offer the
        // screen-layout commands for a tab that is, right now, in a box in THIS window.
        if (tab.Win != this || !InLayout) return;
        var box = BoxOf(tab);
        if (box == null) return;
        var env = tab.View.CoreWebView2.Environment;
        int room = 16 - _boxes.Count;
        var layout = env.CreateContextMenuItem($"Screen layout (box {box.Number})", null, CoreWebView2ContextMenuItemKind.Submenu);
        layout.Children.Add(Cmd(env, "Split into 2, side by side", () => SplitBox(box, "h", 2), room >= 1));
        layout.Children.Add(Cmd(env, "Split into 2, one above the other", () => SplitBox(box, "v", 2), room >= 1));
        layout.Children.Add(Cmd(env, "Split into 3, side by side", () => SplitBox(box, "h", 3), room >= 2));
        layout.Children.Add(Cmd(env, "Split into 3, one above the other", () => SplitBox(box, "v", 3), room >= 2));
        layout.Children.Add(Cmd(env, "Split into 4", () => SplitBox(box, "v", 4), room >= 3));
        layout.Children.Add(Cmd(env, "Remove this box (its tabs stay open)", () => RemoveBox(box), true));
        layout.Children.Add(Cmd(env, "Save this layout…", SaveThisLayout, true));
        e.MenuItems.Add(env.CreateContextMenuItem("", null, CoreWebView2ContextMenuItemKind.Separator));
        e.MenuItems.Add(layout);
    }

    // ---- boxes as placements ------------------------------------------------
    // A BOX IS A PLACEMENT: a held program, a displayed page, and an empty one are all the same
    // kind of thing — one of the screen's permanent places. What's IN a place is session state;
    // the place itself is the layout's.

    private LayoutBox? BoxOf(BrowserTab tab) => _boxes.FirstOrDefault(b => b.Tabs.Contains(tab));

    private static void TakeOutOfParent(UIElement v)
    {
        // An element can have only one parent, so it must leave its old panel before being added
        // to another.
        if (v is FrameworkElement f && f.Parent is Panel p) p.Children.Remove(v);
    }

    /// <summary>Park a tab's page (out of sight, ready to come back into any of its boxes).</summary>
    private void Park(BrowserTab tab)
    {
        // Tabs of other windows, and tabs no longer open, are left alone.
        if (tab.Win != this || !_tabs.Contains(tab)) return;
        TakeOutOfParent(tab.View);
        tab.View.Visibility = Visibility.Collapsed;
        // Parked pages wait, collapsed, in PageHost, which is itself hidden while a layout is
        // showing.
        PageHost.Children.Add(tab.View);
    }

    /// <summary>Put a content view (a page, or a held program) on a box's screen.</summary>
    private void ShowInBox(LayoutBox box, BrowserTab? tab)
    {
        // The page shown before is parked unless it is the one coming in.
        if (box.Tab != null && box.Tab != tab) Park(box.Tab);
        box.Tab = tab;
        box.Slot.Children.Clear();
        if (tab == null)
        {
            if (box.Program != null) DrawHeld(box); else ShowPicker(box);
        }
        else
        {
            // A page moving in lets the held program go: a box never has both
            if (box.Program != null) LetGo(box, true, false);
            TakeOutOfParent(tab.View);
            box.Slot.Children.Add(tab.View);
            tab.View.Visibility = Visibility.Visible;
        }
        DrawBoxRow(box);
    }

    private void PutInBox(BrowserTab tab, LayoutBox box)
    {
        var old = BoxOf(tab);
        // The tab leaves its old box first, so it is only ever in one.
        if (old != null && old != box) RemoveFromBox(tab, old);
        if (!box.Tabs.Contains(tab)) box.Tabs.Add(tab);
        ShowInBox(box, tab);
    }

    private void RemoveFromBox(BrowserTab tab, LayoutBox box)
    {
        int i = box.Tabs.IndexOf(tab);
        if (i < 0) return;
        box.Tabs.RemoveAt(i);
        if (box.Tab == tab)
        {
            Park(tab);
            box.Tab = null;
            // Shows the tab now at the same index, or the last one. With A, B, C: removing B
            // (index 1) shows C, and removing C shows B.
            ShowInBox(box, box.Tabs.Count > 0 ? box.Tabs[Math.Min(i, box.Tabs.Count - 1)] : null);
        }
        else DrawBoxRow(box);
    }

    /// <summary>Empty a box without putting anything anywhere (keeps the box itself).</summary>
    private void Unbox(LayoutBox box)
    {
        // Every tab in the box is parked, not only the one on show.
        foreach (var t in box.Tabs.ToList()) Park(t);   // the page goes home
        box.Tabs.Clear();
        box.Tab = null;
        box.Slot.Children.Clear();
        DrawBoxRow(box);
    }

    /// <summary>A tab was removed (closed or dragged out): take it out of its box,
    /// and if it was showing there, show something else (or the picker).</summary>
    private void ForgetTabInLayout(BrowserTab tab)
    {
        var box = BoxOf(tab);
        if (box == null) return;
        if (_enlarged) Enlarge(false);
        int i = box.Tabs.IndexOf(tab);
        // BoxOf found the tab, so the index is never negative here.
        box.Tabs.RemoveAt(i);
        if (box.Tab == tab)
        {
            // Taken straight out of the slot instead of parked, because the tab is going away.
            box.Slot.Children.Remove(tab.View);
            box.Tab = null;
            ShowInBox(box, box.Tabs.Count > 0 ? box.Tabs[Math.Min(i, box.Tabs.Count - 1)] : null);
        }
        else DrawBoxRow(box);
    }

    /// <summary>The tab to show after one was removed: in a layout, whatever a box is
    /// showing; otherwise the tab that took the removed one's place.</summary>
    private BrowserTab? NextTabAfterRemoval(int index)
    {
        // In a layout the answer is whatever the active box, or failing that any box, is showing.
        // Otherwise it is the removed index clamped to the end: index 3 with three tabs left gives
        // 2.
        if (InLayout && (_activeBox?.Tab ?? _boxes.FirstOrDefault(b => b.Tab != null)?.Tab) is { } shown)
            return shown;
        return _tabs[Math.Min(index, _tabs.Count - 1)];
    }

    // ---- picker (empty boxes) -----------------------------------------------

    private void ShowPicker(LayoutBox box)
    {
        box.Slot.Children.Clear();
        var stack = new StackPanel { Margin = new Thickness(14) };
        stack.Children.Add(new TextBlock
        {
            Text = $"Box {box.Number}: choose a tab to show here",
            FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = Navy,
            Margin = new Thickness(0, 0, 0, 8), TextWrapping = TextWrapping.Wrap
        });
        // Only tabs in no box are offered.
        foreach (var tab in _tabs.Where(t => BoxOf(t) == null))
        {
            var btn = new Button
            {
                Content = new TextBlock { Text = TabTitle(tab), TextTrimming = TextTrimming.CharacterEllipsis },
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(8, 5, 8, 5), Margin = new Thickness(0, 0, 0, 4), Cursor = Cursors.Hand
            };
            var captured = tab;
            btn.Click += (_, _) =>
            { _activeBox = box; PutInBox(captured, box); Activate(captured); RefreshPickers(); SaveSession(); };
            stack.Children.Add(btn);
        }
        // A count of 1 means only the heading was added, so no tab was free.
        if (stack.Children.Count == 1)
            stack.Children.Add(new TextBlock { Text = "Every open tab is already in a box.", Foreground = Brushes.Gray, Margin = new Thickness(0, 0, 0, 8) });
        var newTab = new Button
        {
            Content = "+ New tab here", Padding = new Thickness(8, 5, 8, 5),
            HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 6, 0, 0), Cursor = Cursors.Hand
        };
        newTab.Click += async (_, _) => { _activeBox = box; await NewTabAsync(StartUrl, background: false); };
        stack.Children.Add(newTab);
        var program = new Button
        {
            Content = "+ Put a program here", Padding = new Thickness(8, 5, 8, 5),
            HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 6, 0, 0), Cursor = Cursors.Hand,
            ToolTip = "Another open program (for example Claude) sits in this box and moves with the Browser"
        };
        program.Click += (_, _) => ShowProgramMenu(box, program);
        stack.Children.Add(program);
        stack.Children.Add(new TextBlock
        {
            Text = "Or drag a tab from the tab strip into this box. Right-click here to split or remove this box.",
            Foreground = Brushes.Gray, Margin = new Thickness(0, 10, 0, 0), TextWrapping = TextWrapping.Wrap
        });
        box.Slot.Children.Add(new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
    }

    private void RefreshPickers()
    {
        foreach (var b in _boxes)
            if (b.Tab == null && b.Program == null && !_opening.Contains(b)) ShowPicker(b); // (boxes holding a program stay put, and a box being opened for a program waits)
    }

    private static string TabTitle(BrowserTab t) =>
        string.IsNullOrWhiteSpace(t.View.CoreWebView2?.DocumentTitle) ? "New tab" : t.View.CoreWebView2.DocumentTitle;
}
