using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace AlnoLio;

// Other programs' windows, for holding them in layout boxes: finding them, naming them, and the menu that picks one.
public partial class MainWindow
{
    DispatcherTimer? _holdTimer;          // the 40 ms follower that keeps held windows on their boxes
    bool _holdHooked;                     // this window's close and activate events are hooked for held programs
    static List<StartApp>? _startApps;    // the Start menu's programs with icons, once read (shared by every window)
    static List<StartApp>? _namesOnly;    // the same without icons, quicker to read, for naming a saved program

    nint MyHwnd => new WindowInteropHelper(this).Handle;

    [DllImport("user32.dll")] static extern nint GetShellWindow();
    [DllImport("dwmapi.dll", EntryPoint = "DwmGetWindowAttribute")]
    static extern int DwmGetWindowInt(nint hwnd, int attribute, out int value, int size);
    [DllImport("user32.dll", EntryPoint = "SendMessageTimeoutW")]
    static extern nint SendMessageTimeout(nint hwnd, uint msg, nint wParam, nint lParam, uint flags, uint timeout, out nint result);
    [DllImport("user32.dll", EntryPoint = "GetClassLongPtrW")]
    static extern nint GetClassLongPtr(nint hwnd, int index);

    /// <summary>The windows a person could put in a box: visible, titled, not owned by another window,
    /// not hidden by Windows (a suspended Store app), not the desktop and not ours.</summary>
    private static List<OpenWin> OpenPrograms()
    {
        var list = new List<OpenWin>();
        var shell = GetShellWindow();
        uint me = (uint)Environment.ProcessId;
        // The callback returns true on every path, so the walk over top-level windows never stops
        // early.
        EnumWindows((h, _) =>
        {
            if (h == shell || !IsWindowVisible(h) || GetWindow(h, 4) != 0) return true;   // 4 = GW_OWNER: dialogs and tool windows
            GetWindowThreadProcessId(h, out var pid);
            if (pid == me) return true;
            // Only a successful DWM read with a nonzero cloak value hides a window. If the call
            // fails, the window stays in the list.
            if (DwmGetWindowInt(h, 14, out var cloaked, sizeof(int)) == 0 && cloaked != 0) return true;   // 14 = DWMWA_CLOAKED
            var title = WindowTitle(h);
            // Windows whose title is empty are left out, so nothing unnamed shows in the menu.
            if (title.Length > 0) list.Add(new OpenWin(h, title));
            return true;
        }, 0);
        return list;
    }

    private static string WindowTitle(nint h)
    {
        var sb = new StringBuilder(512);
        // Titles longer than the 512-character buffer are cut. No title and a failed call both
        // give "".
        return GetWindowText(h, sb, sb.Capacity) > 0 ? sb.ToString() : "";
    }

    /// <summary>The full path of the program that owns a window; null when Windows won't say (it runs as administrator).</summary>
    private static string? ExeOf(nint h)
    {
        GetWindowThreadProcessId(h, out var pid);
        // Any failure, including the process having exited or access being refused, gives null
        // instead of throwing.
        try { using var p = Process.GetProcessById((int)pid); return p.MainModule?.FileName; }
        catch { return null; }
    }

    /// <summary>The window's small icon, asked of the window (briefly, in case it hangs) or else of its class.</summary>
    private static ImageSource? WindowIcon(nint h)
    {
        try
        {
            nint icon = 0;
            // Each ask waits at most 100 ms, so a hung window costs up to 300 ms before the class
            // icons are tried.
            foreach (var kind in new nint[] { 2, 0, 1 })   // ICON_SMALL2, ICON_SMALL, ICON_BIG
                if (SendMessageTimeout(h, 0x007F, kind, 0, 2, 100, out icon) != 0 && icon != 0) break;   // WM_GETICON, SMTO_ABORTIFHUNG
            if (icon == 0) icon = GetClassLongPtr(h, -34);   // GCLP_HICONSM
            if (icon == 0) icon = GetClassLongPtr(h, -14);   // GCLP_HICON
            if (icon == 0) return null;
            var img = Imaging.CreateBitmapSourceFromHIcon(icon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            // Frozen so the image can be handed across threads and cached without tracking
            // changes.
            img.Freeze();
            return img;
        }
        catch { return null; }
    }

    /// <summary>The window brought to the front belongs to the program we started: the same exe (and, for a Store app
    /// in ApplicationFrameHost, the same title). Started from the Start menu there is no exe to check, so it counts.</summary>
    private static bool BelongsToStarted(string? exeName, string? title, nint h)
    {
        if (exeName is null) return true;
        if (!string.Equals(Path.GetFileName(ExeOf(h) ?? ""), exeName, StringComparison.OrdinalIgnoreCase)) return false;
        // The title is compared only for a frame host, because every Store app shares that exe. A
        // null title accepts any of its windows.
        return !IsFrameHost(exeName) || title is null || WindowTitle(h) == title;
    }

    /// <summary>"+ Put a program here": the open programs that no box holds yet, then "Start a program…".</summary>
    private void ShowProgramMenu(LayoutBox box, Button anchor)
    {
        var menu = new ContextMenu { PlacementTarget = anchor, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        // Empty boxes add 0 to the set. No enumerated window has handle 0, so that never hides
        // one.
        var held = _windows.SelectMany(w => w._boxes).Select(b => b.Program?.Hwnd ?? 0).ToHashSet();
        foreach (var (h, title) in OpenPrograms().Where(x => !held.Contains(x.Hwnd)).OrderBy(x => x.Title, StringComparer.CurrentCultureIgnoreCase))
        {
            // Long titles are cut to 60 characters plus "…" to keep the menu narrow.
            var item = new MenuItem { Header = title.Length > 60 ? title[..60] + "…" : title };
            if (WindowIcon(h) is { } icon) item.Icon = new Image { Source = icon, Width = 16, Height = 16 };
            // Checked again at click time: between opening the menu and choosing, the box may have
            // been closed or given a tab.
            item.Click += (_, _) => { if (_boxes.Contains(box) && box.Tab == null) HoldProgram(box, h); };
            menu.Items.Add(item);
        }
        // The placeholder goes in before the separator, so "Start a program…" always stays last.
        if (menu.Items.Count == 0)
            menu.Items.Add(new MenuItem { Header = "No other program has a window open", IsEnabled = false });
        menu.Items.Add(new Separator());
        var start = new MenuItem { Header = "Start a program…" };
        start.Click += (_, _) => ShowStartProgram(box);
        menu.Items.Add(start);
        menu.IsOpen = true;
    }
}
