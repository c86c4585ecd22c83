/*
 * Handles bookmarks, leaked-password checks, watched email addresses and the calendar side panel
 * for the main window. The star popup and the library window both edit the shared _bookmarks list.
 * On removal they stamp Deleted and add a Gone entry keyed by URL, then call SaveBookmarks and
 * redraw. Imports from a browser profile's JSON file or a bookmark HTML file all go through
 * AddImported, which drops duplicate URLs and clears matching Gone entries. Leak checks keep only
 * truncated hashes in S.LeakedLogins and refresh every open window's settings-button dot. The
 * calendar panel hosts its own WebView2, which exists only while an account token is present.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace AlnoLio;

public partial class MainWindow : Window
{
    /// <summary>
    /// Saves the page at once when it is not bookmarked yet, then opens a popup to edit it. The
    /// popup's Closed handler commits the name and folder whether it was closed by Done, Enter,
    /// Remove or a click outside it.
    /// </summary>
    private void StarPage()
    {
        var core = _active?.View.CoreWebView2;
        // Only pages that Recordable accepts can be starred, and nothing happens without an active
        // tab whose engine has started.
        if (core == null || !Recordable(core.Source)) return;
        var bm = CurrentBookmark();
        if (bm == null)
        {
            // An empty or whitespace page title falls back to the URL, so the popup never opens
            // with a blank name.
            bm = new Bookmark { Title = string.IsNullOrWhiteSpace(core.DocumentTitle) ? core.Source : core.DocumentTitle, Url = core.Source };
            _bookmarks.Add(bm);
            // Gone entries are keyed by URL, so bookmarking the page again clears its earlier
            // removal record.
            _bookmarksGone.RemoveAll(g => g.Key == bm.Url);
            SaveBookmarks();
        }

        var name = new TextBox { Text = bm.Title, Width = 280, Padding = new Thickness(4) };
        var folder = new ComboBox { IsEditable = true, Width = 280, Text = bm.Folder, ToolTip = "Leave empty to put it straight on the bookmarks bar" };
        foreach (var f in Folders()) folder.Items.Add(f);
        var popup = new Popup { PlacementTarget = StarButton, Placement = PlacementMode.Bottom, StaysOpen = false, AllowsTransparency = true };
        var panel = new StackPanel { Margin = new Thickness(14) };
        panel.Children.Add(new TextBlock { Text = "Bookmark saved", FontWeight = FontWeights.SemiBold, FontSize = 15, Margin = new Thickness(0, 0, 0, 8) });
        panel.Children.Add(new TextBlock { Text = "Name" });
        panel.Children.Add(name);
        panel.Children.Add(new TextBlock { Text = "Folder (optional)", Margin = new Thickness(0, 8, 0, 0) });
        panel.Children.Add(folder);
        // Setting IsDefault makes Enter anywhere in the popup press Done, which only closes the
        // popup and leaves saving to the Closed handler.
        var done = Ui.Btn("Done", () => popup.IsOpen = false);
        done.IsDefault = true;
        var buttons = Ui.Row(done, Ui.Btn("Remove", () =>
        {
            // Removal sets Deleted and adds a Gone entry instead of just dropping the bookmark.
            // Closing the popup afterwards still runs the Closed handler, which redraws the bar
            // and star without this bookmark.
            _bookmarks.Remove(bm);
            bm.Deleted = DateTime.Now;
            _bookmarksGone.Add(new Gone { Key = bm.Url, At = DateTime.Now });
            SaveBookmarks();
            popup.IsOpen = false;
        }));
        buttons.Margin = new Thickness(0, 12, 0, 0);
        panel.Children.Add(buttons);
        popup.Child = new Border { Child = panel, Background = Brushes.White, BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6) };
        // Pressing Enter in the name box raises Done's Click event directly, which closes the
        // popup the same way a mouse click would.
        name.KeyDown += (_, e) => { if (e.Key == Key.Enter) done.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent)); };
        // A blank name becomes the URL. Updated is stamped only when the title or the trimmed
        // folder actually changed, for example renaming "Home" to "Start" in the same folder. The
        // bookmark is saved and the bar redrawn either way.
        popup.Closed += (_, _) => { var title = name.Text.Trim().Length == 0 ? bm.Url : name.Text.Trim(); if (title != bm.Title || folder.Text.Trim() != bm.Folder) bm.Updated = DateTime.Now; bm.Title = title; bm.Folder = folder.Text.Trim(); SaveBookmarks(); DrawBookmarksBarHere(); UpdateStarHere(); };
        popup.IsOpen = true;
        name.Focus();
        name.SelectAll();
    }

    /// <summary>Redraws this window's bookmarks bar.</summary>
    private void DrawBookmarksBarHere()
    {
        // The whole bar is rebuilt from _bookmarks each time rather than patched.
        BookmarksBarPanel.Children.Clear();
        // The bar shows only when its flag is on, at least one bookmark exists (in any folder) and
        // the window is not in full screen.
        BookmarksBarHost.Visibility = S.BookmarksBar && _bookmarks.Count > 0 && !_fullScreen ? Visibility.Visible : Visibility.Collapsed;
        foreach (var b in _bookmarks.Where(b => b.Folder.Length == 0))
            BookmarksBarPanel.Children.Add(BookmarkButton(b));

        // Each folder becomes a single drop-down button whose menu lists that folder's bookmarks.
        // A click opens the menu directly, so a right-click is not needed.
        foreach (var f in Folders())
        {
            var btn = new Button { Content = "📁 " + f + " ▾", Margin = new Thickness(2), Padding = new Thickness(8, 2, 8, 2), Background = Brushes.Transparent, BorderThickness = new Thickness(0), Cursor = Cursors.Hand };
            var menu = new ContextMenu();
            foreach (var b in _bookmarks.Where(b => b.Folder == f))
            {
                var item = new MenuItem { Header = b.Title, ToolTip = b.Url };
                item.Click += (_, _) => OpenBookmark(b);
                menu.Items.Add(item);
            }
            btn.ContextMenu = menu;
            btn.Click += (_, _) => menu.IsOpen = true;
            BookmarksBarPanel.Children.Add(btn);
        }
    }

    private void OpenBookmark(Bookmark b)
    {
        // Holding Ctrl opens the bookmark in a new tab. Otherwise it replaces the active tab's
        // page, and nothing happens without an active tab.
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) { _ = NewTabAsync(b.Url); return; }
        _active?.View.CoreWebView2?.Navigate(b.Url);
    }

    // ---- bookmark library ----

    private int ImportChromium(string which)
    {
        // Reads the Default profile's Bookmarks JSON under local app data for the named browser.
        // Any value other than "Edge" takes the second path.
        var path = which == "Edge"
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Microsoft\Edge\User Data\Default\Bookmarks")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Google\Chrome\User Data\Default\Bookmarks");
        // Returns -1 when the file does not exist, as distinct from 0, which means it was read but
        // nothing new was added.
        if (!File.Exists(path)) return -1;
        var roots = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(path))?["roots"];
        var list = new List<Bookmark>();
        // Only the bar and "other" roots are read. Bar items land at the top level, and every
        // "other" item goes into one folder, for example "From Edge".
        collect(roots?["bookmark_bar"], "");
        collect(roots?["other"], "From " + which);
        return AddImported(list);

        // Walks the tree recursively and adds only nodes whose type is "url". Nested folders are
        // flattened, because children inherit the folder passed in rather than their own folder's
        // name.
        void collect(System.Text.Json.Nodes.JsonNode? node, string folder)
        {
            if (node is not System.Text.Json.Nodes.JsonObject o) return;
            if (o["type"]?.GetValue<string>() == "url")
                list.Add(new Bookmark { Title = o["name"]?.GetValue<string>() ?? "", Url = o["url"]?.GetValue<string>() ?? "", Folder = folder });
            else if (o["children"] is System.Text.Json.Nodes.JsonArray kids)
                foreach (var k in kids) collect(k, folder);
        }
    }

    /// <summary>
    /// Parses the common bookmark HTML export format with one regex pass instead of an HTML parser.
    /// Each match is a folder heading, a link, or a closing &lt;/DL&gt;.
    /// </summary>
    private int ImportHtml(string path)
    {
        var html = File.ReadAllText(path);
        var list = new List<Bookmark>();
        var folder = "";
        var around = new Stack<string>();   // the folders a folder sits in, back to at its </DL>
        foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(html,
            @"<H3[^>]*>(.*?)</H3>|<A\s[^>]*HREF=""([^""]+)""[^>]*>(.*?)</A>|</DL>",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline))
        {
            // A heading saves the current folder on the stack and becomes the folder for the links
            // that follow. For example, "<H3>Work</H3>" pushes "" and sets folder to "Work", and
            // the matching </DL> pops back to "". A heading nested inside "Work" replaces it
            // rather than joining it.
            if (m.Groups[1].Success)
            {
                around.Push(folder);
                folder = System.Net.WebUtility.HtmlDecode(m.Groups[1].Value.Trim());
                // Toolbar folder names such as "Bookmarks bar", which ExportHtml itself writes,
                // map back to the top level, so exporting and then importing keeps bar bookmarks
                // on the bar.
                if (System.Text.RegularExpressions.Regex.IsMatch(folder, @"^(bookmarks bar|favorites bar|bookmarks toolbar)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                    folder = "";
            }
            else if (!m.Groups[2].Success) { if (around.Count > 0) folder = around.Pop(); }
            else
            {
                list.Add(new Bookmark { Url = System.Net.WebUtility.HtmlDecode(m.Groups[2].Value), Title = System.Net.WebUtility.HtmlDecode(m.Groups[3].Value.Trim()), Folder = folder });
            }
        }
        return AddImported(list);
    }

    /// <summary>Adds imported bookmarks, skipping URLs already present. Returns how many were new.</summary>
    private int AddImported(List<Bookmark> found)
    {
        var added = 0;
        // The "http" prefix admits both http and https URLs and drops others, such as javascript:
        // or file: links.
        foreach (var b in found.Where(b => b.Url.StartsWith("http")))
        {
            // Duplicate checks compare exact URL strings against the live list. Since each
            // accepted bookmark joins that list immediately, repeats within the same import are
            // skipped too.
            if (_bookmarks.Any(x => x.Url == b.Url)) continue;
            if (string.IsNullOrWhiteSpace(b.Title)) b.Title = b.Url;
            _bookmarks.Add(b);
            _bookmarksGone.RemoveAll(g => g.Key == b.Url);
            added++;
        }
        // Saves even when nothing was added. The result is only the count of new bookmarks.
        SaveBookmarks();
        return added;
    }

    /// <summary>
    /// Writes the Netscape bookmark HTML format. Top-level bookmarks go in a folder marked
    /// PERSONAL_TOOLBAR_FOLDER, followed by one folder per name from Folders().
    /// </summary>
    private void ExportHtml(string path)
    {
        // Every URL, title and folder name is HTML-encoded so that quotes and angle brackets
        // cannot break the markup.
        string E(string s) => System.Net.WebUtility.HtmlEncode(s);
        var sb = new System.Text.StringBuilder(
            "<!DOCTYPE NETSCAPE-Bookmark-file-1>\n<META HTTP-EQUIV=\"Content-Type\" CONTENT=\"text/html; charset=UTF-8\">\n<TITLE>Bookmarks</TITLE>\n<H1>Bookmarks</H1>\n<DL><p>\n");
        sb.Append("<DT><H3 PERSONAL_TOOLBAR_FOLDER=\"true\">Bookmarks bar</H3>\n<DL><p>\n");
        foreach (var b in _bookmarks.Where(b => b.Folder.Length == 0))
            sb.Append($"<DT><A HREF=\"{E(b.Url)}\">{E(b.Title)}</A>\n");
        sb.Append("</DL><p>\n");
        foreach (var f in Folders())
        {
            sb.Append($"<DT><H3>{E(f)}</H3>\n<DL><p>\n");
            foreach (var b in _bookmarks.Where(b => b.Folder == f))
                sb.Append($"<DT><A HREF=\"{E(b.Url)}\">{E(b.Title)}</A>\n");
            sb.Append("</DL><p>\n");
        }
        sb.Append("</DL><p>\n");
        File.WriteAllText(path, sb.ToString());
    }


    private void ShowBookmarks()
    {
        // Opens a separate library window. Every action edits _bookmarks in place and then calls
        // Refill to rebuild the list from it.
        var w = Ui.MakeWindow(this, "Bookmarks", 860, 640);
        var search = new TextBox { Padding = new Thickness(6), Margin = new Thickness(0, 0, 0, 8), ToolTip = "Search your bookmarks" };
        var list = new ListBox();
        void Refill()
        {
            // The search matches a case-insensitive substring in the title, URL or folder. An
            // empty search shows everything.
            var q = search.Text.Trim().ToLowerInvariant();
            list.Items.Clear();
            foreach (var b in _bookmarks)   // the person's own order, which Move up/down changes
            {
                if (q.Length > 0 && !(b.Title.ToLowerInvariant().Contains(q) || b.Url.ToLowerInvariant().Contains(q) || b.Folder.ToLowerInvariant().Contains(q))) continue;
                // Each list item carries its Bookmark in Tag, which is how every button below
                // finds the selection.
                list.Items.Add(new ListBoxItem { Content = (b.Folder.Length == 0 ? "" : $"[{b.Folder}]  ") + b.Title + "   —   " + b.Url, Tag = b, ToolTip = b.Url });
            }
        }
        search.TextChanged += (_, _) => Refill();
        list.MouseDoubleClick += (_, _) => { if (list.SelectedItem is ListBoxItem { Tag: Bookmark b }) { OpenBookmark(b); w.Close(); } };

        var row1 = Ui.Row(
            Ui.Btn("Open", () => { if (list.SelectedItem is ListBoxItem { Tag: Bookmark b }) { OpenBookmark(b); w.Close(); } }),
            Ui.Btn("Rename", () => { if (list.SelectedItem is ListBoxItem { Tag: Bookmark b } && Renamed(ref b.Title, () => { b.Updated = DateTime.Now; SaveBookmarks(); })) Refill(); }),
            Ui.Btn("Folder…", () => { if (list.SelectedItem is ListBoxItem { Tag: Bookmark b } && Ui.Ask("Folder", "Folder for this bookmark (leave empty for the bookmarks bar):", b.Folder, out var f) && f != null) { b.Folder = f.Trim(); b.Updated = DateTime.Now; SaveBookmarks(); Refill(); } }),
            Ui.Btn("Move up", () => { if (list.SelectedItem is ListBoxItem { Tag: Bookmark b } && BookmarkMove(b, -1)) Refill(); }),
            Ui.Btn("Move down", () => { if (list.SelectedItem is ListBoxItem { Tag: Bookmark b } && BookmarkMove(b, +1)) Refill(); }),
            Ui.Btn("Delete", () => { if (list.SelectedItem is ListBoxItem { Tag: Bookmark b }) { _bookmarks.Remove(b); b.Deleted = DateTime.Now; _bookmarksGone.Add(new Gone { Key = b.Url, At = DateTime.Now }); SaveBookmarks(); Refill(); } }));
        var row2 = Ui.Row(
            Ui.Btn("Import from Chrome", () => ShowImportResult(ImportChromium("Chrome"), w, Refill)),
            Ui.Btn("Import from Edge", () => ShowImportResult(ImportChromium("Edge"), w, Refill)),
            Ui.Btn("Import a bookmarks file…", () =>
            {
                // Returns quietly when no file is picked.
                if (!Ui.FilePick(w, "Import bookmarks", "Bookmarks (*.html)|*.html", out var p) || p == null) return;
                // A failure while reading or parsing the chosen file is shown as a message instead
                // of escaping the button handler.
                try { ShowImportResult(ImportHtml(p), w, Refill); } catch (Exception ex) { Ui.Info(w, "Import failed", ex.Message); }
            }),
            Ui.Btn("Export…", () =>
            {
                if (!Ui.FilePick(w, "Export bookmarks", "Bookmarks (*.html)|*.html", out var p, save: true) || p == null) return;
                try { ExportHtml(p); Ui.Info(w, "Export complete", "Your bookmarks were saved to:\n" + p + "\n\nYou can import that file into Chrome or Edge (Bookmarks → Import).", "Export complete"); } catch (Exception ex) { Ui.Info(w, "Export failed", ex.Message); }
            }));
        var panel = new DockPanel { Margin = new Thickness(14) };
        // DockPanel stacks bottom-docked children in the order they are added, so row2 sits at the
        // very bottom with row1 above it. The list, added last, fills the space that remains.
        DockPanel.SetDock(search, Dock.Top);
        DockPanel.SetDock(row2, Dock.Bottom);
        DockPanel.SetDock(row1, Dock.Bottom);
        panel.Children.Add(search);
        panel.Children.Add(row2);
        panel.Children.Add(row1);
        panel.Children.Add(list);
        w.Content = panel;
        Refill();
        w.Show();
    }

    // ---------------------------------------------------------------------
    // Leaked passwords: checked once a week, quietly in the background.
    // ---------------------------------------------------------------------

    private static string LeakKey(Login l) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
        System.Text.Encoding.UTF8.GetBytes(l.Key + "\x02" + l.Password)))[..24];
    /// <summary>
    /// Membership uses the first 24 hex characters of a SHA-256 over the login's key, a \x02
    /// separator and its password. A login therefore counts as leaked only while both are
    /// unchanged, and the stored list holds no passwords.
    /// </summary>
    private static bool IsLeaked(Login l) => S.LeakedLogins.Contains(LeakKey(l));
    /// <summary>
    /// While the vault is locked, the logins cannot be read, so the stored count is used. Once
    /// unlocked, only current logins that still match a stored key are counted.
    /// </summary>
    private static int LeakedCount() => Vault.Locked ? S.LeakedLogins.Count : Vault.All.Count(IsLeaked);

    /// <summary>Weekly check, first one shortly after startup.</summary>
    internal static void StartLeakChecks()
    {
        // Runs once per process however many windows call it.
        if (_leakCheckStarted) return;
        _leakCheckStarted = true;
        // The timer ticks every 30 minutes. Each tick calls the check with now false, which
        // returns early until seven days have passed since the last completed check.
        var weekly = new DispatcherTimer { Interval = TimeSpan.FromMinutes(30) };
        weekly.Tick += async (_, _) => await WeeklyLeakCheckAsync(false);
        weekly.Start();
        // The first check comes two minutes after start, or 12 seconds in demo mode. ContinueWith
        // runs on a pool thread, so the check is sent back to the UI thread.
        _ = Task.Delay(TimeSpan.FromMinutes(Profile.Demo ? 0.2 : 2))
              .ContinueWith(_ => UiThread.InvokeAsync(() => WeeklyLeakCheckAsync(false)));
        // Draws the dots from the stored keys at once, before any network check has run.
        foreach (var w in _windows) w.UpdateLeakDot();
    }

    /// <summary>Reports the number of leaked passwords found (-1 if it could not be checked).</summary>
    internal static async Task<int> WeeklyLeakCheckAsync(bool now)
    {
        // -1 covers a disabled check, a locked vault, a check already running, and (just below) a
        // check that is not yet due when now is false.
        if (!S.CheckPasswordLeaks || Vault.Locked || _leakChecking) return -1;
        if (!now && DateTime.Now - S.LeakCheckLast < TimeSpan.FromDays(7)) return -1;
        // The flag is cleared in finally, so an exception during the loop does not block later
        // checks.
        _leakChecking = true;
        var found = new HashSet<string>();
        var newOnes = new List<Login>();
        var reached = false;
        try
        {
            // Iterates over a copy, because the awaits let other code change the vault during the
            // loop.
            foreach (var l in Vault.All.ToList())
            {
                var n = await Vault.TimesLeakedAsync(l.Password);
                // A negative count means the service could not be reached for that login. Its old
                // mark is kept, and the 300 ms pause is skipped.
                if (n < 0) { if (IsLeaked(l)) found.Add(LeakKey(l)); continue; }   // not reached: keep its old mark
                reached = true;
                if (n > 0)
                {
                    var k = LeakKey(l);
                    found.Add(k);
                    // Only logins that were not marked before go into newOnes. A login that was
                    // already leaked last week raises no new bar.
                    if (!S.LeakedLogins.Contains(k)) newOnes.Add(l);
                }
                await Task.Delay(300);   // be gentle with the service
            }
        }
        finally { _leakChecking = false; }
        // If no login could be checked, nothing is saved and the last-check time stays the same,
        // so the next timer tick tries again.
        if (!reached) return -1;
        // Replacing the whole list drops marks for logins whose passwords have changed or that
        // were deleted. For example, with three logins where one is newly leaked and one is
        // unreachable but was marked before, found ends up with two keys.
        S.LeakedLogins = found.ToList();
        S.LeakCheckLast = DateTime.Now;
        S.Save();
        foreach (var w in _windows) w.UpdateLeakDot();
        if (newOnes.Count > 0)
        {
            // The notice goes to the most recent window's active tab and is skipped if there is
            // none.
            var win = RecentWindow(false);
            if (win?._active is { } tab)
                win.ShowBar(tab, "leak", newOnes.Count == 1
                    ? "Your saved password for " + HostOf(newOnes[0].Origin) + " has turned up in a data leak. Change it soon."
                    : $"{newOnes.Count} of your saved passwords have turned up in data leaks. Change them soon.",
                    new BarButton(newOnes.Count == 1 ? "Change it now" : "Show me", () =>
                    {
                        if (newOnes.Count == 1) win.OpenChangePassword(newOnes[0].Origin);
                        else win.ShowPasswords();
                    }),
                    new BarButton("Later", () => { }));
        }
        return found.Count;
    }

    internal void OpenChangePassword(string origin) =>
        _ = NewTabAsync(origin.TrimEnd('/') + "/.well-known/change-password");

    /// <summary>Gentle reminder when you log in somewhere your password is in a data leak.</summary>
    internal void WarnIfLeaked(BrowserTab tab, string origin)
    {
        // _leakWarned.Add returns false for an origin that is already in the set, so each origin
        // is warned about at most once while that set lives.
        if (Vault.Locked || !_leakWarned.Add(origin)) return;
        if (Vault.For(origin).FirstOrDefault(IsLeaked) == null) return;
        ShowBar(tab, "leak", "Your saved password for " + HostOf(origin) + " has appeared in a data leak. Change it now?",
            new BarButton("Change it now", () => OpenChangePassword(origin)),
            new BarButton("Later", () => { }));
    }

    internal void UpdateLeakDot()
    {
        var n = LeakedCount();
        // With no leaks, the plain gear and tooltip are restored. This also clears a dot left over
        // from an earlier count.
        if (n == 0)
        {
            SettingsButton.Content = "⚙";
            SettingsButton.ToolTip = "Settings, history, bookmarks and passwords";
            return;
        }
        // The Grid overlays a small red dot on the gear's top-right corner. The negative margin
        // pushes the dot slightly past the glyph's edge.
        var panel = new Grid();
        panel.Children.Add(new TextBlock { Text = "⚙", FontSize = 18 });
        panel.Children.Add(new System.Windows.Shapes.Ellipse
        {
            Width = 9, Height = 9, Fill = Brushes.Red,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, -1, -3, 0),
        });
        SettingsButton.Content = panel;
        // The tooltip makes the count plural when needed: 1 gives "1 saved password", and 3 gives
        // "3 saved passwords".
        SettingsButton.ToolTip = $"Settings, history, bookmarks and passwords\n⚠ {n} saved password{(n == 1 ? "" : "s")} found in data leaks: see Saved passwords";
    }

    // ---- watched email addresses ----

    private void AddBreachSettings(StackPanel sp)
    {
        sp.Children.Add(Ui.Note("Email addresses to watch for data leaks (included with a paid plan). CyvaVo checks them each week and emails you if one turns up in a new leak:"));
        var lb = new ListBox { Height = 70, Margin = new Thickness(0, 4, 0, 4) };
        void Refill()
        {
            lb.Items.Clear();
            foreach (var e in S.BreachEmails)
                lb.Items.Add(new ListBoxItem { Content = e, Tag = e });
        }
        Refill();
        sp.Children.Add(lb);
        var status = Ui.Note("");
        sp.Children.Add(Ui.Row(
            Ui.Btn("Add an address…", () =>
            {
                // A cancelled prompt or a null answer does nothing.
                if (!Ui.Ask("Watch an email address", "Email address to watch for data leaks:", "", out var em) || em == null) return;
                // The only format check is the presence of '@'.
                if (!em.Contains('@')) { Ui.Info(this, "Check the address", "That does not look like an email address."); return; }
                if (!S.BreachEmails.Contains(em.Trim().ToLowerInvariant())) S.BreachEmails.Add(em.Trim().ToLowerInvariant());
                // Clearing the address's checked entry on each add treats a re-added address as
                // not yet checked.
                S.BreachChecked.Remove(em.Trim().ToLowerInvariant());
                S.Save(); Refill();
            }),
            new TextBlock { Width = 6 },
            Ui.Btn("Remove selected", () =>
            {
                if (lb.SelectedItem is ListBoxItem { Tag: string e })
                {
                    // Seen entries are keyed by the address followed by "|", so this prefix
                    // removes only that address's records.
                    S.BreachEmails.Remove(e); S.BreachChecked.Remove(e); S.BreachSeen.RemoveAll(s => s.StartsWith(e + "|"));
                    S.Save(); Refill();
                }
            }),
            new TextBlock { Width = 6 },
            Ui.Btn("Check now", async () =>
            {
                status.Text = "Checking…";
                // The status line shows "Checking…" until CheckEmailsAsync returns the text to
                // display.
                status.Text = await CheckEmailsAsync();
                Refill();
            })));
        sp.Children.Add(status);
        sp.Children.Add(Ui.Row(
            Ui.Btn("Check all my saved passwords now", () => { _ = CheckAllAsync(status); })));   // unlocks first
    }

    // ---- calendar panel (needs a signed-in account) ----

    private void CalendarToggle_Click(object sender, RoutedEventArgs e) => _ = ToggleCalendarAsync();

    private void CalendarFull_Click(object sender, RoutedEventArgs e) => _ = OpenFullCalendarAsync();

    private async Task ToggleCalendarAsync()
    {
        // Each call flips the panel. Closing it only hides it and keeps the web view for the next
        // opening.
        var open = CalPanel.Visibility != Visibility.Visible;
        CalPanel.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        if (!open) return;
        // Without an account token, a sign-in hint is shown and any existing view is disposed. Its
        // page and engine are freed, and the next opening after sign-in builds a fresh view.
        if (AccountToken() == null)
        {
            CalHost.Children.Clear();
            CalHost.Children.Add(new TextBlock
            {
                Text = "Your calendar comes with your CyvaVo account (free).\n\nTo use it: ⚙ menu → Sign in to CyvaVo.",
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4, 10, 4, 0), FontSize = 14,
            });
            _calView?.Dispose();   // signed out: its page and engine go with it
            _calView = null;
            return;
        }
        // The first opening creates the view. Later openings send a refresh message to the page
        // already loaded instead of reloading it.
        if (_calView == null)
        {
            try { await CreateCalendarViewAsync(); } catch (Exception ex) { LogError("Calendar panel: " + ex.Message); }
        }
        else if (_calView.CoreWebView2 is { } core)
        {
            core.PostWebMessageAsString("{\"type\":\"refresh\"}");
        }
    }

    private async Task CreateCalendarViewAsync()
    {
        var view = new WebView2();
        CalHost.Children.Clear();
        CalHost.Children.Add(view);
        // Uses the shared environment from GetEnvironmentAsync, so the panel runs on the same
        // engine setup as the tabs.
        await view.EnsureCoreWebView2Async(await GetEnvironmentAsync());
        var core = view.CoreWebView2;
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        // Every permission the panel's pages ask for, such as camera or notifications, is refused.
        core.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;
        // Pop-ups from the panel open as tabs in this window rather than as separate windows.
        core.NewWindowRequested += async (_, e) => { e.Handled = true; await NewTabAsync(e.Uri, newWindow: false); };
        core.NavigationStarting += (_, e) =>
        {
            // Only http and https navigations are checked. Other schemes are not touched by this
            // handler.
            if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var u) || (u.Scheme != "http" && u.Scheme != "https")) return;
            // Navigation stays in the panel only for the account host's calendar, go and account
            // paths. Anything else is cancelled there and opened in a normal tab instead.
            if (u.Host != "api.account-service.example" || (!u.AbsolutePath.StartsWith("/browser/calendar") && u.AbsolutePath != "/browser/go" && !u.AbsolutePath.StartsWith("/browser/account"))) { e.Cancel = true; _ = NewTabAsync(e.Uri, newWindow: false); }
        };
        core.WebMessageReceived += (_, e) =>
        {
            // Messages are acted on only when they come from the account host. Malformed JSON is
            // ignored by the empty catch.
            if (!Uri.TryCreate(e.Source, UriKind.Absolute, out var src) || src.Host != "api.account-service.example") return;
            try
            {
                var msg = JsonDocument.Parse(e.TryGetWebMessageAsString()).RootElement;
                if (msg.TryGetProperty("type", out var t) && t.GetString() == "open-calendar") _ = OpenFullCalendarAsync();
            }
            catch { }
        };
        // The view is stored before navigation, so a failed link request still leaves a view that
        // later toggles will refresh.
        _calView = view;
        try
        {
            // Asks the account service for a link to the panel path and loads the URL it returns.
            // If the call fails, the plain panel URL is loaded instead.
            var json = await CallAccount("/weblink", new { path = "/browser/calendar?panel=1" });
            core.Navigate(json.GetProperty("url").GetString()!);
        }
        catch (Exception ex)
        {
            LogError("Calendar sign-in: " + ex.Message);
            core.Navigate("https://api.account-service.example/browser/calendar?panel=1");
        }
    }

    private async Task OpenFullCalendarAsync()
    {
        // Without a token, the sign-in flow is started first, and the method gives up if that
        // still leaves no token.
        if (AccountToken() == null) { await SignInAsync(); if (AccountToken() == null) return; }
        try
        {
            var json = await CallAccount("/weblink", new { path = "/browser/calendar" });
            await NewTabAsync(json.GetProperty("url").GetString()!);
        }
        catch (Exception ex)
        {
            LogError("Calendar: " + ex.Message);
            await NewTabAsync("https://api.account-service.example/browser/calendar");
        }
    }

    // ---- calendar reminders: one polling timer ----

    private void StartCalendarReminders()
    {
        // Only one reminder timer is ever created. Later calls return at once.
        if (_calRemindTimer != null) return;
        // Records the start time in Unix milliseconds for the reminder checks.
        _calRemindFrom = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        _calRemindTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
        // Every 60 seconds, whatever window Host holds at that moment runs the check. The tick is
        // skipped when Host is null.
        _calRemindTimer.Tick += async (_, _) => { var win = Host; if (win != null) await win.CheckCalendarRemindersAsync(); };
        _calRemindTimer.Start();
    }
}
