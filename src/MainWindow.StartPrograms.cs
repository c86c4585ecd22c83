/*
 * Lists the programs in the Windows Start menu, lets the user pick one in a searchable window, and
 * launches it into a layout box, then watches for its new top-level window and hands that window
 * to the box. The program list is read on a separate STA thread through the shell's AppsFolder,
 * filtered, de-duplicated and given 24px icons. A cached list in _startApps is shown at once and
 * replaced when a fresh load returns results. The file also generates passwords per site origin,
 * offers them to the page by script or a context-menu item, asks the user for a site's length and
 * symbol rules, and appends errors to a size-capped log file.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Web.WebView2.Core;

namespace AlnoLio
{
    public partial class MainWindow : Window
    {
        private static Task<List<StartApp>> LoadStartAppsAsync(bool icons = true) // All useful Start menu programs. Runs on its own STA thread (the shell object must be).
        {
            // The thread hands its result to the awaiting caller through this source; SetResult
            // sits outside the try, so the task completes even when enumeration fails, carrying
            // whatever was found before the error.
            var done = new TaskCompletionSource<List<StartApp>>();
            var thread = new Thread(() =>
            {
                var found = new List<StartApp>();
                try
                {
                    dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("Shell.Application"));
                    dynamic apps = shell.NameSpace("shell:AppsFolder");
                    foreach (var item in apps.Items())
                    {
                        string name = item.Name, id = item.Path;
                        if (!string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(id) && UsefulApp(name, id))
                            found.Add(new StartApp(name, id, icons ? AppIcon(id) : null));
                    }
                }
                catch (Exception ex) { LogError("Start menu programs: " + ex.Message); }
                // Names are de-duplicated case-insensitively, keeping the first one in shell
                // enumeration order, so "Notepad" and "notepad" become one entry; the survivors
                // are then sorted by name.
                done.SetResult(found.GroupBy(a => a.Name, StringComparer.OrdinalIgnoreCase).Select(g => g.First())
                    .OrderBy(a => a.Name, StringComparer.OrdinalIgnoreCase).ToList());
            });
            thread.SetApartmentState(ApartmentState.STA);
            // A background thread does not keep the process alive if the app exits while the shell
            // is still being read.
            thread.IsBackground = true;
            thread.Start();
            return done.Task;
        }

        private static bool UsefulApp(string name, string id) // Keep real programs, drop uninstallers and help/link entries
        {
            string n = name.ToLowerInvariant(), a = id.ToLowerInvariant();
            // This is a substring test on the lowercased name, so "Foo Uninstaller" is dropped
            // because it contains "uninstall".
            if (new[] { "uninstall", "read me", "readme", "release notes", "documentation", "manual", "website", "help" }.Any(n.Contains)) return false;
            // Ids that are web links, or that point at documents and shortcut files by extension,
            // are treated as non-programs.
            if (a.StartsWith("http") || new[] { ".url", ".chm", ".txt", ".pdf", ".htm", ".html", ".rtf" }.Any(a.EndsWith)) return false;
            return true;
        }

        private static ImageSource AppIcon(string id) // 24px icon for an AppsFolder app, via the shell's IShellItemImageFactory
        {
            nint hbmp = IntPtr.Zero;
            try
            {
                // The interface's GUID is passed so the shell returns the item already as an
                // IShellItemImageFactory.
                Guid iid = typeof(IShellItemImageFactory).GUID;
                SHCreateItemFromParsingName("shell:AppsFolder\\" + id, IntPtr.Zero, ref iid, out object factory);
                // A nonzero HRESULT or a null bitmap handle means there is no icon, and the caller
                // shows the row without an image.
                if (((IShellItemImageFactory)factory).GetImage(new SIZE { cx = 24, cy = 24 }, 4, out hbmp) != 0 || hbmp == IntPtr.Zero)
                    return null;
                // Only a 32-bit bitmap with a direct pointer to its pixel bits can be wrapped
                // below; any other bitmap yields no icon.
                if (GetObject(hbmp, Marshal.SizeOf<BITMAP>(), out BITMAP b) == 0 || b.bmBits == IntPtr.Zero || b.bmBitsPixel != 32)
                    return null;
                int stride = b.bmWidthBytes; // the rows come out bottom-up, so flip it vertically
                // Pbgra32 reads the bits as premultiplied BGRA, one row of bmWidthBytes per line.
                var src = BitmapSource.Create(b.bmWidth, b.bmHeight, 96, 96, PixelFormats.Pbgra32, null, b.bmBits, stride * b.bmHeight, stride);
                var img = new TransformedBitmap(src, new ScaleTransform(1, -1));
                // The image is built on the loader's STA thread; freezing it lets the UI thread
                // use it.
                img.Freeze();
                return img;
            }
            catch { return null; }
            finally { if (hbmp != IntPtr.Zero) DeleteObject(hbmp); }
        }

        private async void ShowStartProgram(LayoutBox box) // Launch a real Windows program into a box.
        {
            var w = new Window { Title = $"Start a program in box {box.Number}", Owner = this, Width = 440, Height = 560, MinWidth = 320, MinHeight = 300, WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false, Background = Brushes.White };
            var dock = new DockPanel { Margin = new Thickness(12) };
            dock.Children.Add(new TextBlock { Text = "Which program should open in this box?", FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = Navy, Margin = new Thickness(0, 0, 0, 8), TextWrapping = TextWrapping.Wrap });
            DockPanel.SetDock(dock.Children[0], Dock.Top);
            var search = new TextBox { FontSize = 15, Padding = new Thickness(6, 4, 6, 4), Margin = new Thickness(0, 0, 0, 4), ToolTip = "Type part of a program's name" };
            DockPanel.SetDock(search, Dock.Top);
            dock.Children.Add(search);
            var hint = new TextBlock { Text = "Type to search, then press Enter or click a program.", Foreground = Brushes.Gray, FontSize = 12, Margin = new Thickness(0, 0, 0, 8) };
            DockPanel.SetDock(hint, Dock.Top);
            dock.Children.Add(hint);
            var status = new TextBlock { Text = "Finding your programs…", Foreground = Brushes.Gray, Margin = new Thickness(0, 6, 0, 0) };
            DockPanel.SetDock(status, Dock.Bottom);
            dock.Children.Add(status);
            var list = new ListBox { BorderThickness = new Thickness(1), FontSize = 14 };
            dock.Children.Add(list);
            w.Content = dock;

            // Refresh captures this variable, so reassigning it after the reload changes what
            // later refreshes show.
            var apps = _startApps ?? new List<StartApp>(); // show the cached list now; replace it with the full list once loaded
            // Rebuilds every row from apps using a case-insensitive substring filter; each row's
            // Tag carries its StartApp so Pick can recover it.
            void Refresh()
            {
                string f = search.Text.Trim();
                list.Items.Clear();
                foreach (var a in apps.Where(a => f.Length == 0 || a.Name.Contains(f, StringComparison.OrdinalIgnoreCase)))
                {
                    var row = new StackPanel { Orientation = Orientation.Horizontal, Tag = a, Margin = new Thickness(2) };
                    if (a.Icon != null) row.Children.Add(new Image { Source = a.Icon, Width = 24, Height = 24, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center });
                    row.Children.Add(new TextBlock { Text = a.Name, VerticalAlignment = VerticalAlignment.Center });
                    list.Items.Add(row);
                }
                // An empty list with no apps means loading is still under way; an empty list with
                // apps means the filter matched nothing.
                status.Text = list.Items.Count == 0 ? (apps.Count == 0 ? "Finding your programs…" : "No programs found.")
                                                    : $"{list.Items.Count} program{(list.Items.Count == 1 ? "" : "s")}";
            }
            // The picker closes before the launch starts, so the box's progress screen replaces
            // it.
            void Pick() { if (list.SelectedItem is StackPanel row && row.Tag is StartApp a) { w.Close(); StartIntoBox(box, a); } }
            search.TextChanged += (_, _) => Refresh();
            // Down arrow moves focus from the search box into the list and selects the first row,
            // so the keyboard alone can pick.
            search.PreviewKeyDown += (_, ke) => { if (ke.Key == Key.Down && list.Items.Count > 0) { list.Focus(); list.SelectedIndex = 0; ke.Handled = true; } };
            list.MouseLeftButtonUp += (_, _) => Pick();
            list.KeyDown += (_, ke) => { if ((ke.Key == Key.Enter || ke.Key == Key.Return) && list.SelectedItem != null) { Pick(); ke.Handled = true; } else if (ke.Key == Key.Escape) w.Close(); };
            w.PreviewKeyDown += (_, ke) => { if (ke.Key == Key.Escape) w.Close(); };
            w.Loaded += (_, _) => search.Focus();
            Refresh();
            w.Show();
            // A reload that finds nothing leaves the earlier cache in place instead of emptying
            // it.
            var full = await LoadStartAppsAsync(icons: true); // reload with icons
            if (full.Count > 0) _startApps = full;
            apps = _startApps ?? new List<StartApp>();
            // The user may have closed or used the window while the load ran, so the list is only
            // redrawn if it is still visible.
            if (w.IsVisible) { if (apps.Count == 0) status.Text = "Couldn't read the Start menu's programs."; Refresh(); }
        }

        /// <summary>
        /// The program is started through explorer with its AppsFolder id; no exe name or window
        /// title is given to match against.
        /// </summary>
        private void StartIntoBox(LayoutBox box, StartApp app) =>
            StartIntoBoxAsync(box, app.Name, () => Process.Start(new ProcessStartInfo("explorer.exe", "shell:AppsFolder\\" + app.Id) { UseShellExecute = false }),
                null, app.Id, null);

        private async Task StartIntoBoxAsync(LayoutBox box, string name, Action launch, string exeName, string appId, string title)
        {
            // A box that already holds a tab or program, or is no longer in the layout, is left
            // alone; nothing has been added to _opening yet.
            if (box.Tab != null || box.Program != null || !_boxes.Contains(box)) return;
            // Handles open before the launch are recorded so the first handle missing from this
            // set counts as the new program's window.
            var before = OpenPrograms().Select(x => x.Hwnd).ToHashSet();
            nint frontBefore = GetForegroundWindow();
            // Marks the box as opening; each return path below removes it again.
            _opening.Add(box);
            box.Slot.Children.Clear(); // progress screen while the program starts up
            var note = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14) };
            note.Children.Add(new TextBlock { Text = "Opening " + name + "…", FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = Navy, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 0, 0, 10) });
            var cancel = new Button { Content = "Cancel", Padding = new Thickness(10, 5, 10, 5), HorizontalAlignment = HorizontalAlignment.Center, Cursor = System.Windows.Input.Cursors.Hand };
            bool cancelled = false;
            // Cancel shows the picker at once; the polling loop sees the flag on its next tick,
            // removes the box from _opening and stops.
            cancel.Click += (_, _) => { cancelled = true; box.Slot.Children.Clear(); ShowPicker(box); };
            note.Children.Add(cancel);
            box.Slot.Children.Add(note);
            try { launch(); }
            catch (Exception ex) { _opening.Remove(box); ShowPicker(box); MessageBox.Show(this, "Couldn't open " + name + ": " + ex.Message, "Start a program"); return; }
            // 60 ticks of 500 ms each give the program about 30 seconds to show a window.
            for (int t = 0; t < 60; t++) // about 30 seconds
            {
                await Task.Delay(500);
                if (cancelled || Environment.HasShutdownStarted || !_boxes.Contains(box)) { _opening.Remove(box); return; }
                var now = OpenPrograms();
                var fresh = now.FirstOrDefault(x => !before.Contains(x.Hwnd));
                if (fresh.Hwnd == IntPtr.Zero && t >= 3) // single-instance apps hand their window to the app already running: pick up a program window that's been brought to the front
                {
                    // This fallback starts at t = 3, about two seconds in, and only accepts a
                    // foreground window that changed since launch, is not this app's own window,
                    // is among the open programs and passes BelongsToStarted.
                    nint front = GetForegroundWindow();
                    if (front != frontBefore && front != MyHwnd && now.Any(x => x.Hwnd == front) && BelongsToStarted(exeName, title, front))
                        fresh = now.First(x => x.Hwnd == front);
                }
                if (fresh.Hwnd != IntPtr.Zero)
                {
                    await Task.Delay(400); // let it finish drawing
                    // The box may have been cancelled or removed during the extra wait, so the
                    // checks are repeated before holding the window.
                    if (cancelled || Environment.HasShutdownStarted || !_boxes.Contains(box)) { _opening.Remove(box); return; }
                    _opening.Remove(box);
                    HoldProgram(box, fresh.Hwnd);
                    if (box.Program != null) box.Program.AppId = appId; // so the layout can relaunch a packaged Store app
                    return;
                }
            }
            // Reached only when no window appeared within the time limit.
            _opening.Remove(box);
            ShowPicker(box);
            MessageBox.Show(this, name + " didn't open a window within 30 seconds. If it opened somewhere else, choose it from \"+ Put a program here\".", "Start a program");
        }

        // ---- Password generator: rules per site, and strong-but-memorable passwords ----
        private PwRule RuleFor(string origin) => S.PwGenRules.TryGetValue(origin, out var r) ? r : new PwRule();

        private static string RandomPassword(PwRule r) // uniformly random characters
        {
            const string L = "abcdefghijkmnopqrstuvwxyz", U = "ABCDEFGHJKLMNPQRSTUVWXYZ", D = "23456789", S = "!#$%&*+-=?@_";
            string all = L + U + D + (r.Symbols ? S : "");
            // Rule lengths outside 8–64 are clamped, so 4 becomes 8 and 100 becomes 64.
            int n = Math.Clamp(r.Length, 8, 64);
            string pw;
            do
            {
                // Each character is drawn with the cryptographic generator; the whole password is
                // redrawn until it has at least one lowercase letter, uppercase letter and digit,
                // and a symbol when symbols are on.
                pw = new string(Enumerable.Range(0, n).Select(_ => all[System.Security.Cryptography.RandomNumberGenerator.GetInt32(all.Length)]).ToArray());
            } while (!pw.Any(L.Contains) || !pw.Any(U.Contains) || !pw.Any(D.Contains) || (r.Symbols && !pw.Any(S.Contains)));
            return pw;
        }

        private static string EasyPassword(PwRule r, bool siteHasRules) // memorable: capitalised words and a two-digit number
        {
            // Without stored rules for the site, the generator may use up to 64 characters
            // whatever the default rule says.
            int limit = siteHasRules ? Math.Clamp(r.Length, 8, 64) : 64; // no known limit: allow up to 64
            string sep = r.Symbols ? "-" : "";
            var words = new List<string>();
            for (int i = 0; i < 4; i++)
            {
                string w = Vault.Word();
                w = char.ToUpperInvariant(w[0]) + w[1..];
                // With limit 16 and separator "-", "Apple-River" is 11, and 11 + 1 + 2 = 14 fits;
                // adding "Stone" gives 17 + 1 + 2 = 20, so the loop stops at the first word that
                // does not fit.
                if (string.Join(sep, words.Append(w)).Length + sep.Length + 2 > limit) break; // +2: two digits
                words.Add(w);
            }
            // Fewer than two words fit within the limit, so a random password is used instead.
            if (words.Count < 2) return RandomPassword(r); // a tiny length limit
            // GetInt32(10, 100) returns 10 to 99, so the number always has exactly two digits.
            return string.Join(sep, words) + sep + System.Security.Cryptography.RandomNumberGenerator.GetInt32(10, 100);
        }

        private async Task OfferPasswordsAsync(BrowserTab tab) // suggest new passwords to the page
        {
            // Pages without a usable origin get no offer.
            if (OriginOf(tab.View.CoreWebView2?.Source) is not string origin) return;
            var rule = RuleFor(origin);
            // Both passwords are serialised as JSON strings so quotes and backslashes stay valid
            // inside the script; the leading check skips the call on pages where the helper
            // function is not defined.
            await tab.View.CoreWebView2.ExecuteScriptAsync(
                $"window.__ptGenShow && window.__ptGenShow({System.Text.Json.JsonSerializer.Serialize(RandomPassword(rule))}, {System.Text.Json.JsonSerializer.Serialize(EasyPassword(rule, S.PwGenRules.ContainsKey(origin)))})");
        }

        /// <summary>
        /// Routes messages from the page script by kind; unknown kinds are ignored, and GeneratedPw
        /// becomes null when the message has no string property "p".
        /// </summary>
        internal void OnPwGenMessage(BrowserTab tab, string kind, System.Text.Json.JsonElement msg)
        {
            if (kind == "pw-newfocus")
            {
                // A new-password field got focus: offer new passwords at once
                if (S.PwGenAuto && !tab.IsPrivate) _ = OfferPasswordsAsync(tab);
            }
            else if (kind == "pw-generated")
            {
                // A password was filled in: remember it so Bothy can save it when the sign-up succeeds
                tab.GeneratedPw = msg.TryGetProperty("p", out var p) && p.ValueKind == System.Text.Json.JsonValueKind.String ? p.GetString() : null;
                ShowBar(tab, "pw", "Strong password filled in. When you finish signing up, it's saved to your passwords.");
            }
            else if (kind == "pw-genrules") AskPwRules(tab); // a site that refuses this password: ask its rules
        }

        private void AskPwRules(BrowserTab tab)
        {
            string origin = OriginOf(tab.View.CoreWebView2?.Source);
            if (origin == null) return;
            // The dialog starts from the stored rule, or the default PwRule when the site has
            // none.
            var cur = RuleFor(origin);
            var w = Ui.MakeWindow(this, "Password rules for this site", 460, 300);
            var p = new StackPanel { Margin = new Thickness(18) };
            p.Children.Add(Ui.Note("Some sites only accept certain passwords. Set the rules for " + HostOf(origin) + ":"));
            var lenBox = new ComboBox { Width = 120, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 6, 0, 6) };
            foreach (int v in new[] { 8, 10, 12, 14, 16, 20, 24, 32 })
                lenBox.Items.Add(new ComboBoxItem { Content = $"{v} characters", Tag = v, IsSelected = v == cur.Length });
            // If the current length is not one of the listed choices, 16 is preselected.
            if (lenBox.SelectedItem == null) lenBox.SelectedIndex = 4; // 16
            p.Children.Add(new TextBlock { Text = "Length (most a site allows):" });
            p.Children.Add(lenBox);
            var sym = new CheckBox { Content = "Use symbols like ! # @ -", IsChecked = cur.Symbols, Margin = new Thickness(0, 6, 0, 12) };
            p.Children.Add(sym);
            p.Children.Add(Ui.Row(
                Ui.Btn("Save and suggest again", () =>
                {
                    // Saving replaces any earlier rule for this origin; a missing selection falls
                    // back to 16 characters.
                    S.PwGenRules[origin] = new PwRule
                    {
                        Length = lenBox.SelectedItem is ComboBoxItem ci && ci.Tag is int v ? v : 16,
                        Symbols = sym.IsChecked == true
                    };
                    // The rule is persisted before new passwords are offered, so the new offer and
                    // later visits both use it.
                    S.Save();
                    w.Close();
                    _ = OfferPasswordsAsync(tab);
                })));
            w.Content = p;
            // The dialog is modal, so this method returns only after it closes.
            w.ShowDialog();
        }

        private void SetUpPwGen(BrowserTab tab)
        {
            var core = tab.View.CoreWebView2;
            // The item is built afresh on each context-menu request, since whether the target is
            // editable is only known per request.
            core.ContextMenuRequested += (_, e) =>
            {
                try
                {
                    if (!e.ContextMenuTarget.IsEditable || tab.IsPrivate) return; // only on text fields, never in a do-not-collect window
                    var item = core.Environment.CreateContextMenuItem("Suggest a strong password", null, CoreWebView2ContextMenuItemKind.Command);
                    item.CustomItemSelected += (_, _) => { _ = tab.Win.OfferPasswordsAsync(tab); };
                    // A separator is added first so the item sits apart from the page's own menu
                    // entries.
                    e.MenuItems.Add(core.Environment.CreateContextMenuItem("", null, CoreWebView2ContextMenuItemKind.Separator));
                    e.MenuItems.Add(item);
                }
                catch { }
            };
        }

        /// <summary>
        /// Appends a timestamped, version-tagged entry to errors.log in DataDir; a log over 200,000
        /// bytes is deleted first, so it restarts instead of growing without bound; any failure is
        /// swallowed so that logging from a catch block cannot raise a new exception.
        /// </summary>
        internal static void LogError(string text)
        {
            try
            {
                string path = Path.Combine(DataDir, "errors.log");
                Directory.CreateDirectory(DataDir);
                if (File.Exists(path) && new FileInfo(path).Length > 200_000) File.Delete(path);
                File.AppendAllText(path, $"--- {DateTime.Now:u} v{typeof(MainWindow).Assembly.GetName().Version}\n{text}\n");
            }
            catch { }
        }
    }
}
