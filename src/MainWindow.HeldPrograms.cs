using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Brush = System.Windows.Media.Brush;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;
using Key = System.Windows.Input.Key;
using Cursors = System.Windows.Input.Cursors;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using MessageBox = System.Windows.MessageBox;
using FontWeights = System.Windows.FontWeights;
using TextBox = System.Windows.Controls.TextBox;
using Orientation = System.Windows.Controls.Orientation;
using Button = System.Windows.Controls.Button;
using Image = System.Windows.Controls.Image;
using Brushes = System.Windows.Media.Brushes;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Application = System.Windows.Application;

namespace AlnoLio;

public partial class MainWindow : Window
{
    // ===================== program boxes ==============================================
    //
    // A program can be held in a box of the layout: its own window is kept over the box's
    // hole and follows it as the box moves and resizes.

    // ===================== the program that belongs in a box ============

    /// <summary>Take a program out of its own window, and hold it in this box.</summary>
    private void HoldProgram(LayoutBox box, nint h)
    {
        // A handle that no longer names a window is ignored, and the box keeps whatever it had.
        if (!IsWindow(h))
            return;
        // A box holds one program: the one already in it goes back to its own window first,
        // unredrawn, because DrawHeld below redraws the box.
        if (box.Program is not null)
            LetGo(box, putBack: true, redraw: false);

        var p = new HeldProgram { Hwnd = h, Title = WindowTitle(h), ExePath = ExeOf(h), Icon = WindowIcon(h) };
        // The length field must be set before GetWindowPlacement fills the structure; p.Before is
        // what LetGo and PutBack restore later.
        p.Before.length = Marshal.SizeOf<WINDOWPLACEMENT>();
        GetWindowPlacement(h, ref p.Before);

        // Restore it first if it is minimised or maximised.
        if (IsIconic(h) || IsZoomed(h))
            ShowWindow(h, 9);
        // Moving the window to the place it already is tests whether this process may move it at
        // all, before anything in the box is changed.
        GetWindowRect(h, out var fb);
        if (!SetWindowPos(h, 0, fb.Left, fb.Top, fb.Right - fb.Left, fb.Bottom - fb.Top, 0x0004 | 0x0010 | 0x0200)
            && Marshal.GetLastWin32Error() == 5) // 5 = access denied
        {
            // A window of a program running as administrator cannot be moved from here.
            MessageBox.Show(this, $"\"{p.Title}\" is running as administrator, so Windows won't let the Browser move it into a box.", "Put a program here");
            return;
        }

        _activeBox = box;
        box.Program = p;
        // Order matters: DrawHeld reads box.Program and creates p.Hole, and Follow needs that hole
        // to place the window.
        DrawHeld(box);
        StartHolding();
        Follow(box);
        SetForegroundWindow(h); // you probably chose it because you want to use it
        DrawBoxes();
    }

    /// <summary>Let a held program go: back to its own window, and the box goes empty.</summary>
    private void LetGo(LayoutBox box, bool putBack, bool redraw = true)
    {
        var p = box.Program;
        if (p is null) return;
        // Cleared first, so the timer's Follow no longer moves the window while it is being put
        // back.
        box.Program = null;
        if (putBack && !p.Closed && IsWindow(p.Hwnd))
        {
            var wp = p.Before;
            if (wp.showCmd == 2) wp.showCmd = 1; // do not put it back maximised
            SetWindowPlacement(p.Hwnd, ref wp);
        }
        // With redraw false the caller draws the box itself.
        if (redraw) { ShowInBox(box, box.Tab); RefreshPickers(); } // empty the box - the Browser's screen comes back
        // The timer stops only when no box holds a program and nothing is parked, because parked
        // programs are handed back to boxes later.
        if (!_boxes.Any(b => b.Program is not null) && _heldStash.Count == 0)
        {
            _holdTimer?.Stop(); _holdTimer = null;
        }
    }

    /// <summary>Every program goes back to its own window.</summary>
    private void LetAllGo()
    {
        foreach (var b in _boxes.ToList()) LetGo(b, putBack: true, redraw: false);
        // The parked list is walked on a copy and then emptied, so each parked program is put back
        // once.
        foreach (var (_, hp) in _heldStash.ToList()) PutBack(hp);
        _heldStash.Clear();
    }

    /// <summary>
    /// The same restore as LetGo, for a program that is parked and in no box.
    /// </summary>
    private static void PutBack(HeldProgram p)
    {
        if (p.Closed || !IsWindow(p.Hwnd))
            return;
        var wp = p.Before;
        if (wp.showCmd == 2) wp.showCmd = 1; // do not put it back maximised
        SetWindowPlacement(p.Hwnd, ref wp);
    }

    /// <summary>
    /// Keep every held window where its box is: the program's own window moves under
    /// the box exactly as the box does.
    /// </summary>
    private void StartHolding()
    {
        // The window and application events are hooked once for the life of the window; later
        // calls only restart the timer.
        if (!_holdHooked)
        {
            _holdHooked = true;
            // A close that was cancelled leaves the programs held, unless _goingAway is set.
            Closing += (_, e) => { if (!e.Cancel || _goingAway) LetAllGo(); };
            Closed += (_, _) => LetAllGo();
            // Whenever the Browser comes to the front, every held program is brought
            // back above it.
            Activated += (_, _) =>
            {
                foreach (var bx in _boxes)
                    if (bx.Program is { Closed: false } pr) BringAbove(pr);
            };
            // LetAllGo can run more than once on the way out; later runs find the boxes empty and
            // the parked list cleared.
            Application.Current.Exit += (_, _) => LetAllGo();
        }
        // One timer serves every box; a call while it is already running does nothing more.
        if (_holdTimer is not null)
            return;
        // Every 40 ms, about 25 times a second, each held window is moved to its box.
        _holdTimer = new DispatcherTimer(DispatcherPriority.Render)
        {
            Interval = TimeSpan.FromMilliseconds(40)
        };
        _holdTimer.Tick += (_, _) =>
        {
            foreach (var box in _boxes.ToList())
                if (box.Program is not null) Follow(box);
        };
        _holdTimer.Start();
    }

    /// <summary>One step: keep one program's window exactly where its box is.</summary>
    private void Follow(LayoutBox box)
    {
        var p = box.Program;
        // A closed program stays in its box, showing the closed screen, until the user chooses
        // what to do; the timer skips it.
        if (p is null || p.Closed)
            return;
        var h = p.Hwnd;
        if (!IsWindow(h))
        {
            // It was closed: show that in the box.
            p.Closed = true;
            p.UserMinimised = false;
            DrawAway(box);
            return;
        }

        // If the title changes (the page did), follow it.
        if (++p.TitleTick % 25 == 0)
        {
            // The title is read only on every 25th tick: at 40 ms a tick, about once a second.
            var t = WindowTitle(h);
            // An empty title is ignored, so the bar keeps the last known name.
            if (t.Length > 0 && t != p.Title)
            {
                p.Title = t;
                if (p.TitleText is not null) p.TitleText.Text = t;
            }
        }

        // Hole is null while the program is parked for another layout, so the branch below
        // minimises it.
        var hole = p.Hole;
        // While the box's hole cannot be shown, the program is minimised without taking
        // the focus.
        if (WindowState == WindowState.Minimized
            || hole is null || !hole.IsVisible || hole.ActualWidth <= 20 || hole.ActualHeight <= 20
            || PresentationSource.FromVisual(hole) is null)
        {
            // MinimisedByUs marks this minimise as ours, so the window is brought back once the
            // hole can be shown again, unlike a minimise by the user.
            if (!IsIconic(h))
            {
                p.MinimisedByUs = true;
                ShowWindow(h, 7); // SW_SHOWMINNOACTIVE
            }
            return;
        }
        if (IsIconic(h))
        {
            if (p.MinimisedByUs)
            {
                p.MinimisedByUs = false;
                ShowWindow(h, 4); // SW_SHOWNOACTIVATE
            }
            else
            {
                // The user minimised this one (its own button or the Win+Down key):
                // that choice is respected - the box comes back when pulled back again.
                if (!p.UserMinimised) { p.UserMinimised = true; DrawAway(box); }
                return;
            }
        }
        // The user restored the window on their own, so the "is minimised" screen is taken off the
        // hole.
        if (p.UserMinimised) { p.UserMinimised = false; DrawAway(box); }
        if (IsZoomed(h))
            ShowWindow(h, 9); // a maximised window cannot be put in a hole: restore it
        // PointToScreen gives device pixels, as SetWindowPos takes. Example: hole at (100, 200),
        // 800 by 600, with an invisible border of 7 left, 0 top, 7 right, 7 bottom gives x 93, y
        // 200, w 814, hh 607.
        var tl = hole.PointToScreen(new Point(0, 0));
        var br = hole.PointToScreen(new Point(hole.ActualWidth, hole.ActualHeight));
        GetWindowRect(h, out var wb);
        // GetWindowRect includes an invisible border; the visible frame comes from DWM,
        // and the difference is added so that the visible frame fills the hole.
        int cl = 0, ct = 0, cr = 0, cb = 0;
        // If DWM gives no frame, the margins stay 0 and the whole window rectangle fills the hole.
        if (DwmGetWindowAttribute(h, 9, out var fb, Marshal.SizeOf<RECT>()) == 0)
        {
            cl = fb.Left - wb.Left; ct = fb.Top - wb.Top;
            cr = wb.Right - fb.Right; cb = wb.Bottom - fb.Bottom;
        }
        int x = (int)Math.Round(tl.X) - cl;
        int y = (int)Math.Round(tl.Y) - ct;
        int w = (int)Math.Round(br.X - tl.X) + cl + cr;
        int hh = (int)Math.Round(br.Y - tl.Y) + ct + cb;
        // ASYNCWINDOWPOS keeps this thread from waiting on a program that is busy.
        const uint noZ = 0x0004 | 0x0010 | 0x0200 | 0x4000; // NOZORDER | NOACTIVATE | NOOWNERZORDER | ASYNCWINDOWPOS

        // The window is moved only when it is not already in place, so a box that stands still
        // costs no move on each tick.
        if (!(wb.Left == x && wb.Top == y && wb.Right - wb.Left == w && wb.Bottom - wb.Top == hh))
            SetWindowPos(h, 0, x, y, w, hh, noZ);

        // While our window is in front, keep the program above it.
        if (GetForegroundWindow() == MyHwnd && !IsAbove(h, MyHwnd))
            BringAbove(p);
    }

    /// <summary>Is window a above window b in the desktop Z order?</summary>
    private static bool IsAbove(nint a, nint b)
    {
        var w = b;
        // The walk is capped at 2000 steps so that a Z order changing under it cannot keep it
        // going; past the cap the answer is false.
        for (int i = 0; i < 2000; i++) // GW_HWNDPREV: the window above
        {
            w = GetWindow(w, 3);
            if (w == 0)
                return false;
            if (w == a)
                return true;
        }
        return false;
    }

    /// <summary>Bring a held program's window above our own window.</summary>
    private void BringAbove(HeldProgram p)
    {
        if (p.Closed || p.UserMinimised || !IsWindow(p.Hwnd))
            return;
        var ours = MyHwnd;
        // The program is first raised to the top without being activated; if that does not put it
        // above ours, ours is placed under it instead.
        SetWindowPos(p.Hwnd, 0, 0, 0, 0, 0, 0x0001 | 0x0002 | 0x0010); // SWP_NOSIZE | NOMOVE | NOACTIVATE
        if (!IsAbove(p.Hwnd, ours))
            SetWindowPos(ours, p.Hwnd, 0, 0, 0, 0, 0x0001 | 0x0002 | 0x0010); // ours is put behind
    }

    // ===================== the program's display / putting it away =====

    /// <summary>Draw the box's bar and the hole the held program's window is kept over.</summary>
    private void DrawHeld(LayoutBox box)
    {
        var p = box.Program;
        if (p is null)
            return;
        box.Slot.Children.Clear(); // the Browser's screen goes away while the program is in
        var free = new DockPanel { LastChildFill = true };
        var bar = new DockPanel { Background = Navy, Height = 28 };
        var back = new Button
        {
            Content = "Take it out of this box",
            Padding = new Thickness(8, 1, 8, 1),
            Margin = new Thickness(4, 3, 4, 3),
            Cursor = Cursors.Hand,
            FontSize = 12,
            ToolTip = "It goes back where it was, still open",
        };
        back.Click += (_, _) => LetGo(box, putBack: true);
        DockPanel.SetDock(back, Dock.Right);
        bar.Children.Add(back);
        var t = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
        if (p.Icon is not null)
            t.Children.Add(new Image { Source = p.Icon, Width = 16, Height = 16, Margin = new Thickness(0, 0, 6, 0) });
        // Kept so Follow can change the shown title when the window's title changes.
        p.TitleText = new TextBlock { Text = p.Title, Foreground = Brushes.White, FontSize = 12.5, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        t.Children.Add(p.TitleText);
        bar.Children.Add(t);
        DockPanel.SetDock(bar, Dock.Top);
        free.Children.Add(bar);
        var hole = new Grid { Background = new SolidColorBrush(Color.FromRgb(243, 245, 249)) };
        free.Children.Add(hole);
        p.Hole = hole;
        box.Slot.Children.Add(free);
        // For a program that is running and shown this leaves the hole empty, so nothing is drawn
        // behind the window.
        DrawAway(box);
    }

    /// <summary>Put the "what now" screen over the hole while the program is away.</summary>
    private void DrawAway(LayoutBox box)
    {
        Button Big(string text, Action onClick)
        {
            var b = new Button
            {
                Content = text,
                Padding = new Thickness(10, 5, 10, 5),
                Margin = new Thickness(0, 0, 0, 6),
                Cursor = Cursors.Hand,
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            b.Click += (_, _) => onClick();
            return b;
        }

        var p = box.Program;
        // A parked program has no hole, so there is nothing to draw.
        if (p?.Hole is not Grid hole)
            return;
        hole.Children.Clear();
        if (!p.Closed && !p.UserMinimised)
            return;

        var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14) };
        stack.Children.Add(new TextBlock
        {
            Text = p.Closed ? $"{p.Title} was closed" : $"{p.Title} is minimised",
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            Foreground = Navy,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 0, 0, 10),
        });
        if (p.Closed)
        {
            // "Open it again" is offered only while the program file is still on disk.
            if (p.ExePath is not null && File.Exists(p.ExePath))
                stack.Children.Add(Big("Open it again", () => OpenAgain(box, p)));
            // putBack is false because the window no longer exists.
            stack.Children.Add(Big("Use this box for something else", () => LetGo(box, putBack: false)));
        }
        else
        {
            // Minimised with its own button, or with Win+Down or Win+M. Click and Win+Up bring it back.
            stack.Children.Add(Big("Bring it back", () =>
            {
                // Cleared before showing: BringAbove and Follow both skip a window marked as
                // minimised by the user.
                p.UserMinimised = false;
                ShowWindow(p.Hwnd, 9);
                SetForegroundWindow(p.Hwnd);
                DrawAway(box);
            }));
        }
        hole.Children.Add(stack);
    }

    private async void OpenAgain(LayoutBox box, HeldProgram old)
    {
        // The windows that already exist, so the new window can be told apart from older windows
        // of the same program.
        var before = OpenPrograms().Select(x => x.Hwnd).ToHashSet();
        try { Process.Start(new ProcessStartInfo(old.ExePath!) { UseShellExecute = true }); }
        catch (Exception e) { MessageBox.Show(this, $"Couldn't open {old.Title} again: {e.Message}", "Open it again"); return; }
        if (box.Program?.Hole is Grid g) { g.Children.Clear(); g.Children.Add(new TextBlock { Text = $"Opening {old.Title}…", Foreground = Navy, FontSize = 14, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }); }
        // Pick the window the app has just made - same program, and the new one
        // rather than another window that was already there.
        for (int i = 0; i < 60; i++)
        {
            // Up to 60 tries, 500 ms apart: about 30 seconds.
            await Task.Delay(500);
            // Waiting stops if the box was emptied, given another program, or dropped from the
            // layout meanwhile.
            if (!ReferenceEquals(box.Program, old) || !_boxes.Contains(box))
                return;
            var pick = OpenPrograms().FirstOrDefault(x => !before.Contains(x.Hwnd) && string.Equals(ExeOf(x.Hwnd), old.ExePath!, StringComparison.OrdinalIgnoreCase));
            if (pick.Hwnd != 0)
            {
                // Cleared so HoldProgram does not first let go of the closed program.
                box.Program = null;
                HoldProgram(box, pick.Hwnd);
                return;
            }
        }
        // No new window after about 30 seconds: the closed screen is shown again.
        DrawAway(box);
    }

    // ------------------ another layout -------------------------------------

    /// <summary>A program in a box is hidden, not taken out: it is parked for the layout that is leaving. </summary>
    private void StashPrograms()
    {
        foreach (var b in _boxes)
        {
            var p = b.Program;
            if (p is null)
                continue;
            // Parked by node, not by box, so a box of the new layout under the same node can take
            // it back.
            _heldStash.Add((b.Node, p));
            b.Program = null;
            p.Hole = null; // the window we hold is about to leave; the follower idles until this comes back
        }
        if (_heldStash.Count > 0)
            Dispatcher.BeginInvoke(ResolveStash, DispatcherPriority.Background);
    }

    /// <summary>Fit each parked program to the cell of the new layout that owns its own.</summary>
    private void ResolveStash()
    {
        // Worked on a copy and cleared first, so the parked list is empty while the programs are
        // handed out.
        var items = _heldStash.ToList();
        _heldStash.Clear();
        foreach (var (node, p) in items)
        {
            // The first box under the node, if it holds neither a tab nor a program.
            var leaf = node;
            // Down the first child each time, to the first box under the node.
            while (!leaf.IsBox)
                leaf = leaf.Kids[0];
            // Outside a layout, or when that box already has a tab or a program, the program goes
            // back to its own window.
            var box = InLayout ? _boxes.FirstOrDefault(b => b.Node == leaf && b.Tab is null && b.Program is null) : null;
            if (box is null)
                PutBack(p);
            else
            {
                box.Program = p;
                DrawHeld(box);
                StartHolding();
                Follow(box);
            }
        }
        if (!_boxes.Any(b => b.Program is not null))
        {
            _holdTimer?.Stop(); _holdTimer = null;
        }
    }


    // ------------------ saved programs ----------------------

    private static bool IsFrameHost(string exeName) => string.Equals(exeName, "ApplicationFrameHost.exe", StringComparison.OrdinalIgnoreCase);

    /// <summary>Put each program of a loaded layout into its box - no box, no program.</summary>
    private async Task PutSavedProgramsAsync(SavedLayout l)
    {
        // Saved programs are put only into boxes of a layout.
        if (l.Programs is null || !InLayout)
            return;
        var boxes = _boxes.ToList();
        // Programs go to boxes by position, the i-th into the i-th; what is left over on either
        // side is ignored.
        for (int i = 0; i < l.Programs.Count && i < boxes.Count; i++)
        {
            var sp = l.Programs[i]; var b = boxes[i];
            // Checked again on each turn, because an await below lets the boxes change in between.
            if (sp is null || b.Tab is not null || b.Program is not null || !_boxes.Contains(b))
                continue;
            var exeName = sp.Exe is null ? null : Path.GetFileName(sp.Exe);
            if (exeName is not null)
            {
                // A program that is already open is taken into the box rather than started again.
                var matches = OpenPrograms().Where(x => string.Equals(Path.GetFileName(ExeOf(x.Hwnd) ?? ""), exeName, StringComparison.OrdinalIgnoreCase)
                    && (!IsFrameHost(exeName) || x.Title == sp.Title)).ToList();
                if (matches.Count > 0)
                {
                    // A window with the saved title is preferred; otherwise the first match is
                    // taken.
                    var m = matches.FirstOrDefault(x => x.Title == sp.Title);
                    HoldProgram(b, m.Hwnd != 0 ? m.Hwnd : matches[0].Hwnd);
                    continue;
                }
            }
            Action? start = null;
            // A packaged app is started by its id through the shell's apps folder rather than by a
            // file path.
            if (sp.AppId is { } id)
                start = () => Process.Start(new ProcessStartInfo("explorer.exe", "shell:AppsFolder\\" + id) { UseShellExecute = false });
            else if (sp.Exe is { } exe && File.Exists(exe))
                start = () => Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true });
            // Example: "Inbox - Mail" gives "Mail"; a title with no " - ", or one ending in it, is
            // kept whole.
            var name = ShortName(sp.Title);
            if (start is null)
                ShowCantStart(b, name);
            else
                await StartIntoBoxAsync(b, name, start, exeName, sp.AppId, sp.Title);
        }
    }

    private static string ShortName(string title)
    {
        var i = title.LastIndexOf(" - ", StringComparison.Ordinal);
        return i > 0 && i + 3 < title.Length ? title[(i + 3)..] : title;
    }

    private void ShowCantStart(LayoutBox box, string name)
    {
        ShowPicker(box);
        if (_active is not null)
            ShowBar(_active, "layout-program", $"Couldn't find {name} to open it in box {box.Number}. If it's still on this computer, open it and choose it from \"+ Put a program here\".");
    }
}
