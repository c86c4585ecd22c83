/*
 * Keeps a passphrase-locked copy of bookmarks and vault records in step with an online account,
 * and lets tabs be dragged or moved between browser windows. Sync rounds start from vault changes
 * (after a five-second pause), from a five-minute timer, from the settings buttons, or once at
 * start-up, and each round runs through SyncNowAsync. SyncNowAsync holds the _syncing flag for the
 * whole round, so only one round runs at a time. A tab drag begins in TabMouseDown, is followed by
 * a floating ghost window in TabMouseMove, and ends in TabMouseUp, which hands the cursor position
 * to DropTabAsync. The drag state lives in _dragTab, _dragging, _dragStart and _ghost, and
 * DetachTab, TabDragCancelled and TabMouseUp each clear it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Threading.Channels;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using WpfClipboard = System.Windows.Clipboard;
using WpfSize = System.Windows.Size;
using WpfPoint = System.Windows.Point;
using WpfRect = System.Windows.Rect;
using WpfButton = System.Windows.Controls.Button;
using WpfColor = System.Windows.Media.Color;
using WpfBrush = System.Windows.Media.Brush;
using WpfColors = System.Windows.Media.Colors;
using WpfFont = System.Windows.Media.FontFamily;
using WpfApp = System.Windows.Application;
using WpfMessageBox = System.Windows.MessageBox;

namespace AlnoLio;

public partial class MainWindow : Window
{
    void OfferDefaultBrowser()
    {
        // The bar is skipped when the user chose never to be asked, or while a "Not now" snooze
        // from 14 days earlier is still running.
        if (S.NeverAskDefault || DateTime.Now < S.AskDefaultAfter) return;
        if (IsDefaultBrowser()) return;
        if (_active is null) return;
        ShowBar(_active, "default",
            "Make Bothy your default browser, so links you click in emails and documents open here?",
            new("Make it my default", MakeDefaultBrowser),
            new("Not now", () => { S.AskDefaultAfter = DateTime.Now.AddDays(14); S.Save(); }),
            new("Don't ask again", () => { S.NeverAskDefault = true; S.Save(); }));
    }

    void StartSync()
    {
        // A change is ignored while a round is running, so changes raised during a round do not
        // queue another round straight after it.
        Vault.Changed += () => { if (!_syncing) SyncSoon(); };
        _syncEvery = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMinutes(5) };
        // The timer syncs through the static Host window rather than this instance, and does
        // nothing when there is no Host.
        _syncEvery.Tick += async (_, _) => { if (Host is { } w) await w.SyncNowAsync(false); };
        _syncEvery.Start();
        // Starts a first quiet round without awaiting it, so the window keeps loading while sync
        // runs.
        _ = SyncNowAsync(false);
    }

    static void SyncSoon()
    {
        // One shared timer debounces bursts of vault changes; with sync off, changes schedule
        // nothing.
        if (!S.SyncOn) return;
        _syncSoon ??= new() { Interval = TimeSpan.FromSeconds(5) };
        // The handler is removed and then added again, so it stays attached exactly once however
        // many times SyncSoon runs.
        _syncSoon.Tick -= SyncSoonTick;
        _syncSoon.Tick += SyncSoonTick;
        // Stopping and then starting restarts the five-second countdown, so five changes one
        // second apart give a single round five seconds after the last one.
        _syncSoon.Stop();
        _syncSoon.Start();
    }

    private static async void SyncSoonTick(object? s, EventArgs e)
    {
        // The timer is stopped first so it fires once per burst instead of every five seconds.
        _syncSoon!.Stop();
        if (Host is { } w) await w.SyncNowAsync(false);
    }

    /// <summary>What is on this computer now, in the shape sync works with.</summary>
    SyncPayload LocalPayload() => new()
    {
        Logins = Vault.Data?.Logins.ToList() ?? new(),
        LoginsGone = Vault.Data?.LoginsGone.ToList() ?? new(),
        NeverSites = Vault.Data?.NeverSites.ToList() ?? new(),
        NeverGone = Vault.Data?.NeverGone.ToList() ?? new(),
        Bookmarks = _bookmarks.ToList(),
        BookmarksGone = _bookmarksGone.ToList(),
        Contacts = Vault.Data?.Contacts.ToList() ?? new(),
        ContactsGone = Vault.Data?.ContactsGone.ToList() ?? new(),
        Profiles = Vault.Data?.Profiles.ToList() ?? new(),
        ProfilesGone = Vault.Data?.ProfilesGone.ToList() ?? new(),
        Cards = Vault.Data?.Cards.ToList() ?? new(),
        CardsGone = Vault.Data?.CardsGone.ToList() ?? new()
    };

    /// <summary>
    /// Asks for the vault passphrase or the recovery code when this is the first
    /// time this computer meets the synced copy.
    /// </summary>
    byte[]? AskForSyncKey(Wraps wraps)
    {
        // Up to three tries, and each wrong passphrase, code or answer uses one. The method
        // returns the unwrapped data key, or null if the user cancels or every try fails.
        for (int tries = 0; tries < 3; tries++)
        {
            string? said = Ui.Ask(this, "Sync",
                "Type your vault passphrase - the one you use on your other computer:", "", true);
            // Cancelling the passphrase prompt stops all asking, and the round gets no key.
            if (said is null) return null;
            byte[]? key = Vault.UnwrapKey(wraps.pass, said);
            if (key is not null) return key;
            var r = WpfMessageBox.Show(this,
                "That passphrase doesn't open your synced copy.\n\n"
                + "Forgotten it? Press Yes to use your recovery code instead, or No to try again.",
                "Sync", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
            // Cancel gives up. No falls through to the next try, which asks for the passphrase
            // again.
            if (r == MessageBoxResult.Cancel) return null;
            if (r == MessageBoxResult.Yes)
            {
                string? code = Ui.Ask(this, "Sync", "Type your recovery code (like ABCD-EFGH-…):", "", false);
                if (code is not null)
                {
                    // The typed code is normalised before unwrapping, so small differences in how
                    // it is typed can still match the stored recovery wrap.
                    byte[]? fromCode = Vault.UnwrapKey(wraps.rec, Vault.NormaliseCode(code));
                    if (fromCode is not null) return fromCode;
                }
                // No recovery code to hand: the secret question, if one was set, is the last way in.
                else if (wraps.q is { } q && Ui.Ask(this, "Sync", "Answer your secret question instead:\n\n" + q, "", true) is { } answer)
                {
                    // A wrong answer uses up a try and goes straight back to the passphrase
                    // prompt.
                    if (Vault.UnwrapWithAnswer(wraps, answer) is { } fromAnswer) return fromAnswer;
                    WpfMessageBox.Show(this, "That answer doesn't open your synced copy.", "Sync");
                    continue;
                }
                // Trace: with a wrong passphrase, Yes, a cancelled code box and no secret
                // question, code is null, so tries goes down by one and the loop's increment
                // restores it, leaving the count unchanged.
                if (code is not null) WpfMessageBox.Show(this, "That recovery code doesn't open your synced copy.", "Sync");
                else tries--;   // nothing was typed, so no try is used up
            }
        }
        return null;
    }

    internal async Task<bool> SyncNowAsync(bool interactive)
    {
        string? tok;
        // Returns false without contacting anything when sync is off, a round is already running,
        // or there is no account token. The token is kept in tok for the round.
        if (!S.SyncOn || _syncing || (tok = AccountToken()) is null) return false;
        // Without a vault password, only an interactive call may continue. Quiet rounds report a
        // pause instead.
        if (!Vault.HasVaultPassword && !interactive)
        {
            SyncStatus = "Sync is paused: the vault is off on this computer.";
            return false;
        }
        if (Vault.HasVaultPassword && Vault.Locked)
        {
            // A quiet round can't show a prompt, so it sets a waiting status and offers the unlock
            // bar. An interactive round asks to unlock at once.
            if (!interactive)
            {
                SyncStatus = "Sync is waiting for your vault passphrase.";
                OfferSyncUnlock();
                return false;
            }
            if (!UnlockVault()) return false;
        }
        // The flag is set only after every early return, and the finally block clears it, so a
        // failed round never leaves sync blocked.
        _syncing = true;
        try
        {
            // A fingerprint of local data before the round. Comparing it with the result later
            // decides whether anything needs writing back.
            var before = SyncCore.Fingerprint(LocalPayload());
            // The key-asking callback prompts only in interactive rounds. A quiet round passes
            // null, and RoundAsync then has no key from the user.
            var (result, newKey, wraps) = await SyncCore.RoundAsync(
                tok, LocalPayload(), Vault.DataKey, Vault.CurrentWraps,
                w => interactive ? AskForSyncKey(w) : null,
                SyncCore.Api);

            // A returned key that differs from the local one, or a missing local key, makes this
            // computer adopt the synced key and its wraps. With the same key, only newer wraps (a
            // different "at") are taken.
            if (Vault.DataKey is null || !newKey.AsSpan().SequenceEqual(Vault.DataKey))
                Vault.AdoptFromSync(newKey, wraps);
            else if (Vault.CurrentWraps?.at != wraps.at)
                Vault.TakeWraps(wraps);

            // Data is replaced only when the merged result differs, which avoids needless rewrites
            // of the vault and bookmarks.
            if (SyncCore.Fingerprint(result) != before)
            {
                // Something arrived from another computer, or was tidied away.
                Vault.ReplaceData(new VaultData
                {
                    Logins = result.Logins, LoginsGone = result.LoginsGone,
                    NeverSites = result.NeverSites, NeverGone = result.NeverGone,
                    Contacts = result.Contacts, ContactsGone = result.ContactsGone,
                    Profiles = result.Profiles, ProfilesGone = result.ProfilesGone,
                    Cards = result.Cards, CardsGone = result.CardsGone
                });
                // Bookmarks and their deletion records are held in this window's fields rather
                // than the vault, so they are set here and saved separately.
                _bookmarks = result.Bookmarks;
                _bookmarksGone = result.BookmarksGone;
                SaveBookmarks(applyOnly: true);
            }

            S.LastSync = DateTime.Now;
            S.Save();
            // Example status: "Synced 14:05: 12 password(s), 30 bookmark(s), 4 contact(s)."
            SyncStatus = $"Synced {DateTime.Now:HH:mm}: {result.Logins.Count} password(s), "
                       + $"{result.Bookmarks.Count} bookmark(s), {result.Contacts.Count} contact(s).";
            return true;
        }
        catch (InvalidOperationException ex) when (!interactive && ex.Message.Contains("passphrase"))
        {
            // The quiet periodic round can't ask, so sync simply waits for this
            // computer's passphrase rather than reporting a failure.
            SyncStatus = "Sync needs your passphrase on this computer.";
            // The periodic round then stops here each time until someone unlocks through the bar.
            OfferSyncUnlock();
            return false;
        }
        catch (Exception ex)
        {
            SyncStatus = "Sync didn't work just now: " + ex.Message;
            // The failure text always goes into SyncStatus. Only rounds the user started also show
            // it in a message box.
            if (interactive) WpfMessageBox.Show(this, SyncStatus, "Sync");
            return false;
        }
        finally { _syncing = false; }
    }

    void OfferSyncUnlock()
    {
        // _syncUnlockOffered stops repeated quiet rounds from stacking one unlock bar on another.
        // Pressing the button clears it before running an interactive round.
        if (_syncUnlockOffered || _active is null) return;
        _syncUnlockOffered = true;
        ShowBar(_active, "sync",
            "Sync is waiting for your vault passphrase, to keep your bookmarks and passwords up to date.",
            new BarButton("Unlock and sync", () => { _syncUnlockOffered = false; _ = SyncNowAsync(true); }));
    }

    async Task TurnOnSyncAsync(Window owner)
    {
        // Signs in first if needed. A sign-in that fails or is declined ends the turn-on with
        // nothing changed.
        if (AccountToken() is null && !await SignInAsync()) return;
        string? tok = AccountToken();
        if (tok is null) return;

        SyncCore.Remote remote;
        // Fetches the remote copy first, so the code knows whether this is the first computer to
        // sync.
        try { remote = await SyncCore.GetAsync(tok, SyncCore.Api); }
        catch (Exception ex)
        {
            WpfMessageBox.Show(owner, "Couldn't reach CyvaVo: " + ex.Message, "Sync");
            return;
        }

        // With no remote copy yet, a vault passphrase must exist to lock the first upload. If the
        // user backs out of choosing one, sync stays off.
        if (remote.blob is null && !Vault.HasVaultPassword)
        {
            WpfMessageBox.Show(owner,
                "Sync is locked with your vault passphrase, so nobody else - not even CyvaVo - can read it.\n\n"
                + "Choose your passphrase next. You'll also get a recovery code to write down.",
                "Turn on sync");
            SetVaultPassword(owner, null);
            if (!Vault.HasVaultPassword) return;
        }

        S.SyncOn = true;
        S.Save();
        // The first round is interactive so it can ask for the passphrase. Which message shows
        // depends on whether a remote copy already existed.
        if (await SyncNowAsync(true))
            WpfMessageBox.Show(owner, remote.blob is null
                    ? "Sync is on. Your bookmarks and passwords are now kept, locked, in your CyvaVo account. On another computer: sign in, turn on sync, and type your passphrase."
                    : "Sync is on. Your bookmarks and passwords from your other computers are here now. This computer uses the same passphrase as the others.",
                "Sync");
        else
        {
            // A failed first round switches sync back off, so the setting is never left on after a
            // turn-on that did not work.
            S.SyncOn = false;
            S.Save();
        }
    }

    void TurnOffSync()
    {
        // Only this computer's flag changes. The remote copy and local data stay as they are.
        S.SyncOn = false;
        S.Save();
        SyncStatus = "Sync is off on this computer.";
    }

    async Task DeleteSyncedCopyAsync(Window owner)
    {
        // Nothing happens unless the user presses OK.
        if (WpfMessageBox.Show(owner,
                "Delete the synced copy kept in your CyvaVo account?\n\n"
                + "Your computers keep their own bookmarks and passwords. Sync is turned off here; turn it on again on any computer to start a fresh copy.",
                "Delete synced copy", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            return;
        try
        {
            // Sync is turned off only after the delete succeeds. If the delete fails, the error is
            // shown and the sync state stays as it was.
            await SyncCore.DeleteAsync(AccountToken()!, SyncCore.Api);
            TurnOffSync();
            WpfMessageBox.Show(owner, "The synced copy has been deleted.", "Sync");
        }
        catch (Exception ex)
        {
            WpfMessageBox.Show(owner, "Couldn't delete it: " + ex.Message, "Sync");
        }
    }

    void AddSyncSettings(Window w, System.Windows.Controls.StackPanel sp)
    {
        sp.Children.Add(Ui.Heading("Sync between computers"));
        var note = Ui.Note("");
        var row = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        // Rebuilds the button row and note from the current state. Every button that changes sync
        // or sign-in state calls Rebuild afterwards, so the row matches the new state.
        void Rebuild()
        {
            row.Children.Clear();
            bool haveAccount = AccountToken() is not null;
            if (S.SyncOn)
            {
                // "Sync now" does not call Rebuild, so the note's status text refreshes only on
                // the next rebuild.
                row.Children.Add(Btn("Sync now", async (_, _) => await SyncNowAsync(true)));
                row.Children.Add(Btn("Turn off sync", (_, _) => { TurnOffSync(); Rebuild(); }));
                row.Children.Add(Btn("Delete synced copy…", async (_, _) => { await DeleteSyncedCopyAsync(w); Rebuild(); }));
            }
            else
            {
                row.Children.Add(Btn("Turn on sync", async (_, _) => { await TurnOnSyncAsync(w); Rebuild(); }));
            }
            if (haveAccount)
                row.Children.Add(Btn("Sign out", (_, _) => { SignOut(); Rebuild(); }));
            note.Text = S.SyncOn
                ? $"{SyncStatus}\n\nHow it works: your bookmarks and saved passwords are locked away on this computer and kept, already locked, in your CyvaVo account. The folks who run it can't read them. On your other computers, sign in, turn on sync, and type your ordinary vault passphrase: no test email, no extra verification code. Turn it off and your own copy stays put.\n\n"
                  + "The vault passphrase matters: the folks who run CyvaVo don't have it and can't reset it. It's the same one on every computer that uses sync.\n\n"
                  + "Already turned it on on this computer, or used a test account to try it? Press Sign out then Turn on sync to finish. To use a different account on a computer: sign out, then sign in again.\n\n"
                  + "Advanced: from a command line, `bothy-browser --console` shows what sync is doing and `bothy-browser --data-folder` shows this computer's notes. That's all there is to it."
                : "Turn on sync and this computer's bookmarks, and the logins, contacts and addresses saved with its vault, are kept, locked with the same passphrase, in your CyvaVo account. Anything saved on your other computers turns up here. A test account reaches this too - see 'sync-echo on your dev/test PC' in what's new. If you've already turned it on here before, tap 'Sign out' and then 'Turn on sync' (use plain vault passphrase, no verification code) to finish; or use 'Sign in again' to switch to a different account on this computer. The passphrase doesn't change; switching a computer already on sync to a different account is quite a bit more involved, and 'Sign out' deliberately refuses there rather than leave you half signed in.";
        }
        // Builds the row once before the note and row are added to the panel.
        Rebuild();
        sp.Children.Add(note);
        sp.Children.Add(row);
    }

    /// <summary>
    /// Static because it works across two windows. Moving a tab into its own window, moving a
    /// closed tab, moving into a closed window, or moving between private and ordinary windows is
    /// refused.
    /// </summary>
    static void MoveTab(BrowserTab tab, MainWindow target, int index = -1)
    {
        MainWindow source = tab.Win;
        if (ReferenceEquals(source, target) || !TabAlive(tab)
            || !target.IsOpen || tab.IsPrivate != target.IsPrivateWindow)
            return;
        // DetachTab may schedule the source window to close when this was its last tab. It closes
        // later through the dispatcher, so AdoptTab still runs first.
        source.DetachTab(tab);
        try
        {
            target.AdoptTab(tab, index);
        }
        catch (Exception ex)
        {
            // Put it back somewhere rather than losing the page.
            LogError("Moving a tab: " + ex.Message);
            // If adopting fails, the partly added tab is removed from the target and its view
            // disposed. The page is then reopened by address in a new tab, so its address survives
            // but not its history.
            string? url = tab.View.CoreWebView2?.Source;
            target._tabs.Remove(tab);
            try { TakeOutOfParent(tab.View); target.TabStrip.Children.Remove(tab.Header); } catch { }
            try { tab.View.Dispose(); } catch { }
            if (url is not null) target.NewTabAsync(url);
        }
        target.BringForward();
        // The session is saved after every move, so both windows' tab lists are stored in their
        // new state.
        SaveSession();
    }

    /// <summary>
    /// Pulls a tab out of this window without affecting its WebView.
    /// </summary>
    void DetachTab(BrowserTab tab)
    {
        // Full screen is left if the tab being taken away is the one shown full screen.
        if (_fullScreen && ReferenceEquals(tab, _active)) SetFullScreen(false);
        // A drag in progress on this tab ends here, so its ghost doesn't outlive the move.
        if (ReferenceEquals(_dragTab, tab))
        {
            _dragTab = null;
            _dragging = false;
            HideGhost();
        }

        int index = _tabs.IndexOf(tab);
        // A tab not in this window's list is left alone.
        if (index < 0) return;
        _tabs.RemoveAt(index);
        TabStrip.Children.Remove(tab.Header);
        ForgetTabInLayout(tab);
        TakeOutOfParent(tab.View);
        // The cleared Header tells other code, such as ShowTabMenu and TabMouseDown, that the tab
        // has no header in a strip until AddTabHeader gives it a new one.
        tab.Header = null!;
        tab.TitleText = null!;
        RefreshPickers();

        // An emptied window closes quietly through BeginInvoke. This defers the close until the
        // current move finishes.
        if (_tabs.Count == 0)
        {
            _active = null;
            _quietClose = true;
            _closeAllowed = true;
            Dispatcher.BeginInvoke(() => { try { Close(); } catch { } });
        }
        else if (ReferenceEquals(tab, _active))
        {
            // Only when the removed tab was the active one does another tab become active, picked
            // from the removed tab's old index.
            Activate(NextTabAfterRemoval(index));
        }
    }

    /// <summary>
    /// Takes over a tab that was already made, without touching its WebView.
    /// </summary>
    void AdoptTab(BrowserTab tab, int index)
    {
        // -1, or any index past the end, appends the tab.
        if (index < 0 || index > _tabs.Count) index = _tabs.Count;
        tab.Win = this;
        // The view joins PageHost collapsed, and then Activate(tab) makes it the active tab.
        tab.View.Visibility = Visibility.Collapsed;
        PageHost.Children.Add(tab.View);
        _tabs.Insert(index, tab);
        AddTabHeader(tab, index);
        UpdateTabTitle(tab);
        Activate(tab);
        tab.View.Focus();
    }

    /// <summary>
    /// Gives a tab its own window, already where the mouse let go. Waits for that
    /// window to be ready first.
    /// </summary>
    async Task MoveToNewWindowAsync(BrowserTab tab, WpfPoint? at = null)
    {
        // A call made on the wrong window is passed on to the window that owns the tab.
        if (!ReferenceEquals(tab.Win, this)) { await tab.Win.MoveToNewWindowAsync(tab, at); return; }
        // A window with a single tab keeps it, since moving it out would only empty that window.
        if (_tabs.Count < 2) return;
        string? place = null;
        // The new window gets this window's normal size, with its corner at the drop point.
        if (at is { } p) { var wa = NormalBounds(); place = PlaceText(new WpfRect(p.X, p.Y, wa.Width, wa.Height), false); }
        var w = OpenWindow(tab.IsPrivate, [], place, null);
        // The move waits until the new window is ready.
        await w.Ready;
        // The tab goes first in the new window, and only if it still exists after the wait.
        if (TabAlive(tab)) MoveTab(tab, w, 0);
        // If the tab couldn't be moved, the new window has no tabs and is closed quietly.
        if (w._tabs.Count == 0) { w._quietClose = true; w.CloseBrowser(); }
    }

    string WindowName()
    {
        string name = _active?.View.CoreWebView2?.DocumentTitle ?? "";
        if (string.IsNullOrWhiteSpace(name)) name = "New tab";
        // A 60-character title keeps its first 49 characters plus "…", 50 in all.
        if (name.Length > 50) name = name[..49] + "…";
        if (_tabs.Count <= 1) return name;
        // With three tabs the name reads "Title  (and 2 more tabs)". With two tabs it reads "(and
        // 1 more tab)".
        return $"{name}  (and {_tabs.Count - 1} more tab{(_tabs.Count > 2 ? "s" : "")})";
    }

    void ShowTabMenu(BrowserTab tab)
    {
        // Menus open only for a tab this window owns that still has a header to anchor to.
        if (!ReferenceEquals(tab.Win, this) || tab.Header is null) return;
        var menu = new ContextMenu { PlacementTarget = tab.Header, Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint };
        menu.Items.Add(MenuEntry("Move to new window", () => _ = MoveToNewWindowAsync(tab), _tabs.Count > 1));
        // "Move to window" lists only other open windows with the same privacy, the same rule
        // MoveTab uses.
        var others = _windows.Where(w => !ReferenceEquals(w, this) && w.IsOpen && w.IsPrivateWindow == tab.IsPrivate).ToList();
        if (others.Count > 0)
        {
            var move = new MenuItem { Header = "Move to window" };
            foreach (var w in others)
                move.Items.Add(MenuEntry(w.WindowName(), () => MoveTab(tab, w), true));
            menu.Items.Add(move);
        }
        if (S.Containers.Count > 0 && !tab.IsPrivate)   // containers live in the disk profile
        {
            string url = tab.View.CoreWebView2?.Source ?? "", site = SiteKey(url);
            var inContainer = new MenuItem { Header = "Container" };
            foreach (var c in S.Containers)
            {
                var one = new MenuItem { Header = c.Name };
                // Opening a page in a container uses a "container:{id}:{url}" address, and is
                // offered only for http and https pages.
                one.Items.Add(MenuEntry("Open this page in it", () => _ = NewTabAsync($"container:{c.Id}:{url}"), url.StartsWith("http")));
                // Always-open rules are keyed by SiteKey. When a page gives no site key, the entry
                // is shown but disabled.
                one.Items.Add(MenuEntry($"Always open {(site.Length > 0 ? site : "this site")} in it", () => { S.ContainerSites[site] = c.Id; S.Save(); }, site.Length > 0));
                inContainer.Items.Add(one);
            }
            menu.Items.Add(inContainer);
        }
        menu.Items.Add(new Separator());
        menu.Items.Add(RefreshMenu(tab));
        menu.Items.Add(new Separator());
        menu.Items.Add(MenuEntry("New tab   (Ctrl+T)", () => NewTabAsync(StartUrl), true));
        menu.Items.Add(MenuEntry("Close tab   (Ctrl+W)", () => CloseTab(tab), true));
        menu.IsOpen = true;
    }

    private static WpfPoint CursorPx()
    {
        // GetCursorPos gives physical screen pixels. Failure returns NaN coordinates, which every
        // caller checks before using the point.
        if (!GetCursorPos(out var p)) return new WpfPoint(double.NaN, double.NaN);
        return new WpfPoint(p.X, p.Y);
    }

    /// <summary>A screen position in DIPs, the unit WPF uses.</summary>
    private WpfPoint ToDip(WpfPoint px)
    {
        var src = PresentationSource.FromVisual(this);                 // this window's own scale
        // Before the window has a presentation source, the pixel point is returned unchanged.
        return src?.CompositionTarget?.TransformFromDevice.Transform(px) ?? px;
    }

    void TabMouseDown(BrowserTab tab, MouseButtonEventArgs e)
    {
        Activate(tab);
        if (tab.Header is null) return;
        // Recording the start here is what arms a drag. Nothing moves until TabMouseMove sees the
        // cursor go far enough.
        _dragTab = tab;
        _dragging = false;
        _dragStart = e.GetPosition(this);
        // Mouse capture makes move and release events reach this header even after the cursor
        // leaves it or the window.
        tab.Header.CaptureMouse();
    }

    void TabMouseMove(BrowserTab tab, MouseEventArgs e)
    {
        if (!ReferenceEquals(_dragTab, tab)) return;
        // If the button was released without a mouse-up reaching here, the drag is cancelled.
        if (e.LeftButton != MouseButtonState.Pressed) { TabDragCancelled(tab); return; }
        var now = e.GetPosition(this);
        if (!_dragging)
        {
            // The drag starts once either axis moves three times the system drag distance. With a
            // system distance of 4, that means 12 units.
            if (Math.Abs(now.X - _dragStart.X) < SystemParameters.MinimumHorizontalDragDistance * 3
             && Math.Abs(now.Y - _dragStart.Y) < SystemParameters.MinimumVerticalDragDistance * 3) return;
            _dragging = true;
            ShowGhost(tab);
        }
        MoveGhost();
    }

    async void TabMouseUp(BrowserTab tab, MouseButtonEventArgs e)
    {
        if (!ReferenceEquals(_dragTab, tab)) return;
        // Drag state is cleared before the drop is awaited, so the drop runs with no drag active.
        // A plain click returns without marking the event handled.
        bool dragged = _dragging;
        _dragTab = null;
        _dragging = false;
        tab.Header?.ReleaseMouseCapture();
        HideGhost();
        if (!dragged) return;
        e.Handled = true;
        // Errors are logged because an exception escaping an async void handler would be rethrown
        // on the dispatcher.
        try { await DropTabAsync(tab, CursorPx()); }
        catch (Exception ex) { LogError("Dropping a tab: " + ex.Message); }
    }

    void TabDragCancelled(BrowserTab tab)
    {
        if (!ReferenceEquals(_dragTab, tab)) return;
        _dragTab = null;
        _dragging = false;
        HideGhost();
        try { tab.Header?.ReleaseMouseCapture(); } catch { }
    }

    private async Task DropTabAsync(BrowserTab tab, WpfPoint px)
    {
        // Nothing happens when the cursor position couldn't be read, the tab has closed, or
        // another window already owns it.
        if (double.IsNaN(px.X) || !TabAlive(tab) || !ReferenceEquals(tab.Win, this)) return;
        // Back home: dropped onto its own window's tab row. Keep it where it is,
        // reorder it if it was moved along the row.
        if (OverTabBar(this, px)) { MoveWithin(tab, DropIndex(this, px, tab)); return; }

        // Onto a box in this window that takes it, and it lands there.
        if (DropOnBox(tab, px)) return;

        // Lands on the tab row of another browser window.
        var over = _recent.LastOrDefault(w => !ReferenceEquals(w, this) && w.IsOpen && w.IsVisible
            && w.WindowState != WindowState.Minimized && w.IsPrivateWindow == tab.IsPrivate
            && OverTabBar(w, px));
        if (over is not null) { MoveTab(tab, over, DropIndex(over, px, tab)); return; }

        // Somewhere else on the screen, so it becomes a new window where it lands.
        var dip = ToDip(px);
        // The new window's corner goes 110 units left of and 18 above the cursor.
        var drop = new WpfPoint(dip.X - 110, dip.Y - 18);               // grab it a little above the corner
        if (_tabs.Count == 1)
        {
            // Its only tab, so there's nothing to take away: this window just
            // moves where the tab was dropped, as long as that is on a screen.
            if (WindowState != WindowState.Normal || _fullScreen) return;
            var to = new WpfRect(drop.X, drop.Y, Width, Height);
            // The window moves only if the new rectangle is on a screen. Otherwise it stays put.
            if (OnAScreen(to)) { Left = to.Left; Top = to.Top; }
        }
        else
        {
            await MoveToNewWindowAsync(tab, drop);
        }
    }

    private void MoveWithin(BrowserTab tab, int index)
    {
        int from = _tabs.IndexOf(tab);
        if (from < 0 || tab.Header is null) return;
        // DropIndex counts only the other tabs, so the result already is the index after removal.
        // Trace: with A, B and C, dragging A past B's middle but not C's gives 1, so the order
        // becomes B, A, C.
        index = Math.Clamp(index, 0, _tabs.Count - 1);
        if (index == from) return;
        _tabs.RemoveAt(from);
        _tabs.Insert(index, tab);
        TabStrip.Children.Remove(tab.Header);
        // The header moves to the same index, so the strip follows the new order.
        TabStrip.Children.Insert(index, tab.Header);
        SaveSession();
    }

    /// <summary>
    /// The cursor is over this window's row of tabs, give or take half a row
    /// above and below.
    /// </summary>
    private static bool OverTabBar(MainWindow w, WpfPoint px)
    {
        try
        {
            var bar = w.TitleBarPanel;
            if (!bar.IsVisible || bar.ActualWidth <= 0) return false;
            var tl = bar.PointToScreen(new WpfPoint(0, 0));
            var br = bar.PointToScreen(new WpfPoint(bar.ActualWidth, bar.ActualHeight));
            // For a bar 40 high, the cursor counts as over it from 20 above its top to 20 below
            // its bottom.
            double pad = (br.Y - tl.Y) / 2;                              // generous by half a row
            return px.X >= tl.X && px.X <= br.X && px.Y >= tl.Y - pad && px.Y <= br.Y + pad;
        }
        catch { return false; }                                          // the window may be closing
    }

    /// <summary>Where among this window's other tabs the position falls.</summary>
    private static int DropIndex(MainWindow w, WpfPoint px, BrowserTab moving)
    {
        int i = 0;
        foreach (var t in w._tabs)
        {
            // The dragged tab is skipped, along with headers not yet laid out, so the count is a
            // position among the remaining tabs.
            if (ReferenceEquals(t, moving)) continue;
            if (t.Header is null || t.Header.ActualWidth <= 0) continue;
            try
            {
                double mid = t.Header.PointToScreen(new WpfPoint(t.Header.ActualWidth / 2, 0)).X;
                // Each remaining tab whose middle lies left of the cursor pushes the drop index
                // one place right.
                if (px.X > mid) i++;                                     // past the midpoint of this tab
            }
            catch { }
        }
        return i;
    }

    void ShowGhost(BrowserTab tab)
    {
        HideGhost();
        var label = new TextBlock { Text = tab.TitleText?.Text ?? "Tab", Foreground = Brushes.White,
            VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(10, 0, 10, 0), FontSize = 13 };
        // A borderless, topmost, click-through window that doesn't activate. It follows the cursor
        // without taking focus or mouse input.
        var w = new Window
        {
            WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent,
            ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false, ShowActivated = false, Topmost = true,
            Width = 220, Height = 34, IsHitTestVisible = false, Focusable = false,
            Content = new Border { Background = (Brush)FindResource("ChromeLight"), Opacity = 0.9,
                CornerRadius = new CornerRadius(8, 8, 0, 0), BorderBrush = StripeFor(tab),
                BorderThickness = StripeFor(tab) is null ? new Thickness(0) : new Thickness(0, 3, 0, 0),
                Child = label }
        };
        _ghost = w;
        // It is placed before Show, so it first appears at the cursor rather than in a default
        // spot.
        MoveGhost();
        w.Show();
    }

    void MoveGhost()
    {
        if (_ghost is null) return;
        var px = CursorPx();
        if (double.IsNaN(px.X)) return;
        var d = ToDip(px);
        // The ghost sits 30 units left of and 6 below the cursor, so the pointer rests over its
        // left end.
        _ghost.Left = d.X - 30;
        _ghost.Top = d.Y + 6;
    }

    void HideGhost()
    {
        var g = _ghost;
        // The field is cleared before closing, and a close that fails is ignored. With no ghost,
        // nothing happens.
        _ghost = null;
        try { g?.Close(); } catch { }
    }
}
