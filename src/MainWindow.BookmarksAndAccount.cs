/*
 * Nested helper classes of the main window each hold the state one dialog, popup or menu needs:
 * plan checkout, raising the system credential prompt, offering and listing saved autofill
 * details, per-tab auto-refresh choices, bookmark editing and management, and email and password
 * leak checks. The creator fills each class's public fields, then wires its methods up as click,
 * key or timer handlers. Those handlers work on shared static state (the `_bookmarks` list,
 * `Vault.Data` and `S`) and call back into the window. Changes to saved details and cards are
 * followed by `Vault.Save()` and `SyncSoon()`, and bookmark changes by `SaveBookmarks(false)`.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;

namespace AlnoLio;

public partial class MainWindow : Window
{
    private sealed partial class PlanPicker
    {
        /// <summary>
        /// Sends the chosen plan to the account service's checkout endpoint, then either reports an
        /// in-place plan change or opens the returned payment URL in a new tab; any failure is
        /// shown in a message box and the button is restored in all cases.
        /// </summary>
        internal async void Go_Click(object sender, RoutedEventArgs e)
        {
            // Skips clicks while a request is in flight, because the button stays disabled until
            // the finally block.
            if (go == null || !go.IsEnabled) return;
            // The plan id is the Tag of whichever plan option is checked.
            string? plan = plans.First(p => p.IsChecked == true).Tag as string;
            // Kept so the finally block can put the original label back.
            object? oldLabel = go.Content;
            go.IsEnabled = false;
            // A null current plan means this is a first purchase, so the label speaks of payment;
            // otherwise it speaks of a change.
            go.Content = current == null ? "Opening secure payment…" : "Changing your plan…";
            w.Cursor = Cursors.Wait;
            try
            {
                // Besides the plan, the request carries whether this is the default browser, the
                // trimmed code box text and the state of the terms box.
                JsonElement r = await CallAccount("/checkout", new { plan, isDefault = IsDefaultBrowser(),
                    code = code.Text.Trim(), viaBrowser = terms.IsChecked == true });
                // The picker window is closed before the response is acted on, and error messages
                // are still shown with it as owner.
                w.Close();
                // Only the presence of "changed" matters; without it the response must carry a
                // "url" property, or GetProperty throws and the catch shows the error.
                if (r.TryGetProperty("changed", out _)) // plan changed in place
                {
                    await RefreshAccountAsync();
                    SetUpVpnButton();
                    // Not awaited, so the confirmation box appears without waiting for the
                    // allowance display.
                    main.ShowAllowanceAsync();
                    MessageBox.Show(main, "Done - you're now on " + r.GetProperty("planName").GetString() + ".", "Change plan");
                }
                else await main.NewTabAsync(r.GetProperty("url").GetString()!, false);
            }
            catch (Exception ex) { MessageBox.Show(w, ex.Message, "Upgrade"); }
            finally { go.IsEnabled = true; go.Content = oldLabel; w.Cursor = null; }
        }
    }

    /// <summary>
    /// Polls through a DispatcherTimer for the credential dialog window and brings it to the front
    /// once it appears.
    /// </summary>
    private sealed class CredentialLift
    {
        /// <summary>
        /// The owning timer, which Tick stops either on success or after too many attempts.
        /// </summary>
        public DispatcherTimer lift = null!;
        public int tries;

        internal void Tick(object? sender, EventArgs e)
        {
            // A null window title means any top-level window with this class name matches.
            nint dialog = FindWindow("Credential Dialog Xaml Host", null);
            if (dialog != IntPtr.Zero)
            {
                SetForegroundWindow(dialog);
                lift.Stop();
            }
            // Gives up on the 26th tick, when tries first exceeds 25, whether or not the dialog
            // was seen.
            if (++tries > 25) lift.Stop();
        }
    }

    /// <summary>
    /// Carries a profile built from a filled-in form (`p`) along with the raw form data (`d`), so
    /// the user can be offered a chance to save it to the vault.
    /// </summary>
    private sealed class FillOffer
    {
        public JsonElement d;
        public FillProfile p = null!;
        public MainWindow main = null!;
        public BrowserTab tab = null!;

        /// <summary>
        /// Missing keys and JSON nulls both come back as an empty string.
        /// </summary>
        internal string Get(string k) => d.TryGetProperty(k, out JsonElement v) ? v.GetString() ?? "" : "";

        /// <summary>
        /// Counts as a match when both postcodes agree ignoring spaces (for example "AB1 2CD" and
        /// "AB12CD"), this profile has a postcode and the full names match ignoring case; or, when
        /// this profile has no postcode, when the non-empty emails match ignoring case.
        /// </summary>
        internal bool SameAs(FillProfile x) =>
            x.Postcode.Replace(" ", "") == p.Postcode.Replace(" ", "") && p.Postcode.Length > 0 && x.FullName.Equals(p.FullName, StringComparison.OrdinalIgnoreCase)
            || p.Postcode.Length == 0 && x.Email.Equals(p.Email, StringComparison.OrdinalIgnoreCase) && p.Email.Length > 0;

        internal void Save()
        {
            // Pre-fills "Home" only when no profiles are saved yet; cancelling or entering blanks
            // aborts the save.
            string? name = Ui.Ask(main, "Save your details", "Name this set (e.g. Home, CyvaVo, Campaign):", Profiles.Count == 0 ? "Home" : "", false)?.Trim();
            if (string.IsNullOrEmpty(name)) return;
            // The id is the first 10 hex digits of a new GUID.
            p.Id = Guid.NewGuid().ToString("N").Substring(0, 10);
            p.Label = name;
            p.Updated = DateTime.Now;
            Vault.Data.Profiles.Add(p);
            Vault.Save();
            SyncSoon();
            main.ShowBar(tab, "af-save", "Saved as \"" + name + "\". Click into a form box next time to fill it.");
        }
    }

    /// <summary>
    /// Builds the saved details and cards panel, with an edit and a delete action per row, and
    /// rebuilds it after every change.
    /// </summary>
    private sealed class DetailsList
    {
        public StackPanel list = null!;
        public MainWindow main = null!;
        public Window w = null!;

        internal void Rebuild()
        {
            // Everything is rebuilt from scratch, so the panel always mirrors the current Profiles
            // and Cards.
            list.Children.Clear();
            list.Children.Add(new TextBlock { Text = "Your details", FontSize = 16, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) });
            if (Profiles.Count == 0) list.Children.Add(Ui.Note("None saved yet."));
            // Loops over a copy, so rows keep their own captured profile even if the list changes
            // later.
            foreach (FillProfile p in Profiles.ToList())
            {
                // Rebuild is passed to the editor as a callback, so the list refreshes after an
                // edit.
                list.Children.Add(SavedRow(p.Label, Summary(p), () => main.EditProfile(w, p, Rebuild), () =>
                {
                    if (MessageBox.Show(w, "Delete \"" + p.Label + "\"?", "Your details", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
                    Vault.Data.Profiles.Remove(p);
                    // Besides the removal, a Gone record with the profile's id and the time is
                    // kept in ProfilesGone.
                    Vault.Data.ProfilesGone.Add(new Gone { Key = p.Id, At = DateTime.Now });
                    Vault.Save();
                    SyncSoon();
                    Rebuild();
                }));
            }
            list.Children.Add(Ui.Row(Ui.Btn("Add a set of details…", AddProfile, null)));
            list.Children.Add(new TextBlock { Text = "Cards", FontSize = 16, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 14, 0, 4) });
            if (Cards.Count == 0) list.Children.Add(Ui.Note("None saved yet."));
            foreach (SavedCard c in Cards.ToList())
            {
                list.Children.Add(SavedRow(c.Label.Length > 0 ? c.Label : "Card", Summary(c), () => main.EditCard(w, c, Rebuild), () =>
                {
                    if (MessageBox.Show(w, "Delete the card ending " + c.Masked + "?", "Cards", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
                    Vault.Data.Cards.Remove(c);
                    // Deleted cards leave a Gone record with their id in CardsGone, just as
                    // profiles do.
                    Vault.Data.CardsGone.Add(new Gone { Key = c.Id, At = DateTime.Now });
                    Vault.Save();
                    SyncSoon();
                    Rebuild();
                }));
            }
            list.Children.Add(Ui.Row(Ui.Btn("Add a card…", AddCard, null)));
            // Each open window's fill button is updated, since the saved details may have changed.
            foreach (MainWindow m in _windows)
                m.UpdateFillButton();
        }

        internal void AddProfile()
        {
            main.EditProfile(w, null, Rebuild);
        }

        internal async void AddCard()
        {
            // The card editor opens only after ConfirmForCardAsync returns true.
            if (await main.ConfirmForCardAsync())
                main.EditCard(w, null, Rebuild);
        }
    }

    /// <summary>
    /// Builds the per-tab auto-refresh menu, with interval choices ticked by comparing them to the
    /// tab's RefreshSecs.
    /// </summary>
    private sealed class RefreshMenuState
    {
        public BrowserTab tab = null!;
        public MainWindow main = null!;
        public List<MenuItem> list = null!;

        internal void Add(string label, int secs)
        {
            // The item is ticked when its interval equals the tab's current one.
            var item = new MenuItem { Header = label, IsCheckable = true, IsChecked = tab.RefreshSecs == secs };
            // Each item captures its own secs value for its click handler.
            item.Click += (_, _) => main.SetRefresh(tab, secs, true);
            list.Add(item);
        }

        internal bool IsCurrent((string label, int secs) c) => c.secs == tab.RefreshSecs;

        internal void ChooseOwn_Click(object sender, RoutedEventArgs e)
        {
            main.ChooseOwnRefresh(tab);
        }
    }

    /// <summary>
    /// State for the popup that edits one bookmark's title and folder; `target` is the entry that
    /// gets changed.
    /// </summary>
    private sealed class BookmarkEditor
    {
        public Bookmark bm = null!;
        public TextBox name = null!;
        public Bookmark target = null!;
        public ComboBox folder = null!;
        public MainWindow main = null!;
        public Popup popup = null!;

        /// <summary>
        /// Matches a Gone record against the URL of `bm`, not `target`.
        /// </summary>
        internal bool IsThis(Gone g) => g.Key == bm.Url;

        internal void Save()
        {
            // An empty or blank name falls back to the bookmark's URL.
            string title = name.Text.Trim().Length > 0 ? name.Text.Trim() : target.Url;
            string dir = folder.Text.Trim();
            // Updated is only bumped when the title or folder really changed, though the list is
            // saved either way.
            if (title != target.Title || dir != target.Folder)
            {
                target.Title = title;
                target.Folder = dir;
                target.Updated = DateTime.Now;
            }
            main.SaveBookmarks(false);
            popup.IsOpen = false;
        }

        internal void Remove()
        {
            main.RemoveBookmark(target);
            popup.IsOpen = false;
        }

        internal void Name_KeyDown(object sender, KeyEventArgs k)
        {
            if (k.Key == Key.Enter) Save();
        }

        internal void Popup_Closed(object? sender, EventArgs e)
        {
            // Saves on close only while the bookmark is still listed, so closing the popup after
            // Remove does not save a deleted entry.
            if (_bookmarks.Contains(target)) Save();
        }
    }

    private sealed class FolderScope
    {
        public string f = null!;
        public MainWindow main = null!;

        /// <summary>
        /// Exact, case-sensitive comparison with the folder name.
        /// </summary>
        internal bool InFolder(Bookmark b) => b.Folder == f;
    }

    private sealed class FolderMenu
    {
        public ContextMenu menu = null!;
        public Button btn = null!;
        public FolderScope scope = null!;

        internal void Open_Click(object sender, RoutedEventArgs e)
        {
            // Opens the folder's menu just below its button.
            menu.PlacementTarget = btn;
            menu.Placement = PlacementMode.Bottom;
            menu.IsOpen = true;
        }
    }

    private sealed class FolderEntry
    {
        public Bookmark b = null!;
        public FolderMenu folderMenu = null!;

        internal void Open_Click(object sender, RoutedEventArgs e)
        {
            folderMenu.scope.main.OpenBookmark(b);
        }
    }

    /// <summary>
    /// State and handlers for the bookmark manager window: a search box filtering a list that shows
    /// the shared _bookmarks.
    /// </summary>
    private sealed class BookmarkManager
    {
        public TextBox search = null!;
        public ListBox list = null!;
        public MainWindow main = null!;
        public Window w = null!;

        internal void Refresh()
        {
            // An empty query shows every bookmark; otherwise the title or URL must contain it,
            // ignoring case.
            string q = search.Text.Trim();
            // The selected Bookmark is remembered by reference so the selection survives
            // rebuilding the items.
            object? selected = (list.SelectedItem as ListBoxItem)?.Tag;
            list.Items.Clear();
            foreach (Bookmark b in _bookmarks.Where(b => q.Length == 0 || b.Title.Contains(q, StringComparison.OrdinalIgnoreCase) || b.Url.Contains(q, StringComparison.OrdinalIgnoreCase)))
            {
                var item = new ListBoxItem
                {
                    Content = (b.Folder.Length > 0 ? "[" + b.Folder + "]  " : "") + b.Title,
                    ToolTip = b.Url,
                    Tag = b,
                    Padding = new Thickness(4)
                };
                list.Items.Add(item);
                if (b == selected) item.IsSelected = true;
            }
        }

        internal Bookmark? Selected() => (list.SelectedItem as ListBoxItem)?.Tag as Bookmark;

        /// <summary>
        /// Swaps the selection with its neighbour in the full _bookmarks list, not in the filtered
        /// view; for example moving index 0 by -1 gives -1 and does nothing.
        /// </summary>
        internal void Move(int step)
        {
            Bookmark? b = Selected();
            if (b == null) return;
            int from = _bookmarks.IndexOf(b);
            int to = from + step;
            if (to < 0 || to >= _bookmarks.Count) return;
            (_bookmarks[from], _bookmarks[to]) = (_bookmarks[to], _bookmarks[from]);
            main.SaveBookmarks(false);
            Refresh();
        }

        internal void Search_TextChanged(object sender, TextChangedEventArgs e)
        {
            Refresh();
        }

        internal void List_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            Bookmark? b = Selected();
            if (b != null)
            {
                main.OpenBookmark(b);
                w.Close();
            }
        }

        internal void Open()
        {
            Bookmark? b = Selected();
            if (b != null)
            {
                main.OpenBookmark(b);
                w.Close();
            }
        }

        internal void Rename()
        {
            Bookmark? b = Selected();
            if (b != null)
            {
                string? title = Ui.Ask(w, "Rename", "New name:", b.Title, false);
                // Cancelling (null) or entering an empty name leaves the title as it was.
                if (title != null && title.Length > 0)
                {
                    b.Title = title;
                    b.Updated = DateTime.Now;
                    main.SaveBookmarks(false);
                    Refresh();
                }
            }
        }

        internal void SetFolder()
        {
            Bookmark? b = Selected();
            if (b != null)
            {
                string? dir = Ui.Ask(w, "Folder", "Folder name (leave empty for the bookmarks bar):", b.Folder, false);
                // An empty answer is accepted and clears the folder; only cancelling (null)
                // aborts.
                if (dir != null)
                {
                    b.Folder = dir.Trim();
                    b.Updated = DateTime.Now;
                    main.SaveBookmarks(false);
                    Refresh();
                }
            }
        }

        internal void MoveUp()
        {
            Move(-1);
        }

        internal void MoveDown()
        {
            Move(1);
        }

        internal void Delete()
        {
            Bookmark? b = Selected();
            if (b != null)
            {
                main.RemoveBookmark(b);
                Refresh();
            }
        }

        internal void ImportChrome()
        {
            ShowImported(w, main.ImportChromium("Chrome"), "Chrome");
        }

        internal void ImportEdge()
        {
            ShowImported(w, main.ImportChromium("Edge"), "Edge");
        }

        internal void ImportFile()
        {
            var dlg = new OpenFileDialog { Filter = "Bookmarks file (*.html;*.htm)|*.html;*.htm" };
            if (dlg.ShowDialog(w) == true)
                ShowImported(w, main.ImportHtml(dlg.FileName), "that file");
        }

        internal void Export()
        {
            var dlg = new SaveFileDialog { Filter = "Bookmarks file (*.html)|*.html", FileName = "bookmarks.html" };
            if (dlg.ShowDialog(w) == true)
            {
                main.ExportHtml(dlg.FileName);
                MessageBox.Show(w, "Bookmarks exported. Any browser can import that file.", "Bookmarks");
            }
        }

        internal void ShowImported(Window owner, int n, string from)
        {
            // A negative count means the source had no bookmarks to find; zero or more is reported
            // as the number added.
            MessageBox.Show(owner, n < 0 ? "I couldn't find any " + from + " bookmarks on this computer." : $"Added {n} bookmark(s) from {from}.", "Import");
            Refresh();
        }
    }

    /// <summary>
    /// Manages the list of email addresses watched for data leaks and runs the email and
    /// saved-password leak checks.
    /// </summary>
    private sealed class LeakWatch
    {
        public ListBox list = null!;
        public MainWindow main = null!;
        public TextBlock status = null!;

        internal void Refresh()
        {
            list.Items.Clear();
            foreach (string email in S.WatchEmails)
                list.Items.Add(email);
        }

        internal void AddEmail()
        {
            // Addresses are trimmed and lowercased before storing, so the duplicate check ignores
            // case.
            string? email = Ui.Ask(main, "Watch an email address", "Email address to watch for data leaks:", "", false)?.Trim().ToLowerInvariant();
            // Blank entries, entries without '@' and addresses already watched are silently
            // ignored.
            if (string.IsNullOrEmpty(email) || !email.Contains('@') || S.WatchEmails.Contains(email)) return;
            S.WatchEmails.Add(email);
            S.Save();
            Refresh();
        }

        internal void RemoveEmail()
        {
            if (list.SelectedItem is string email)
            {
                S.WatchEmails.Remove(email);
                S.Save();
                Refresh();
            }
        }

        internal async void CheckEmails()
        {
            status.Text = "Checking…";
            status.Text = await main.CheckEmailsAsync();
        }

        internal async Task CheckPasswords()
        {
            // A locked vault must be unlocked first; if unlocking fails, nothing is checked.
            if (Vault.Locked && !main.UnlockVault()) return;
            status.Text = "Checking your saved passwords (this can take a minute)…";
            int found = await WeeklyLeakCheckAsync(true);
            // A negative result means the checker could not be reached; otherwise it is the number
            // of leaked passwords.
            status.Text = found < 0 ? "Couldn't reach the leak checker just now (are you online?)."
                : found == 0 ? "Good news: none of your saved passwords are in known leaks."
                : $"{found} of your saved passwords are in known leaks: see Saved passwords.";
        }
    }

    private sealed partial class AccountMenu
    {
        public ContextMenu menu = null!;
        public string code = null!;
        public MainWindow main = null!;
        public bool dnd;
        public JsonElement me;

        /// <summary>
        /// Appends an item that runs the given action when clicked; an optional tooltip and enabled
        /// flag are applied as given.
        /// </summary>
        internal void Add(string label, Action a, bool enabled = true, string? tip = null)
        {
            var item = new MenuItem { Header = label, IsEnabled = enabled, ToolTip = tip };
            item.Click += (_, _) => a();
            menu.Items.Add(item);
        }
    }
}
