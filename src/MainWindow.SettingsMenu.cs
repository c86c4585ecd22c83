/*
 * Builds the ⚙ drop-down menu and the Settings window for one browser window, lays out the side
 * bar's stacked panels, and moves the single shared phone screen between windows. In the Settings
 * window, each control writes its value into S as soon as it changes and calls S.Save; some also
 * push the change to open tabs or windows straight away, so there is no OK or Cancel step.
 * InitSidePanels watches each side panel's Visibility, so that showing or hiding any panel re-runs
 * LayoutSide, which rebuilds the grid rows and drag grips. The phone screen is one static
 * _phoneGrid that lives either in one window's PhoneHost or in the popped-out _phoneWin. The
 * static helpers work out which of these holds it, and ShowPhonePanel moves it into this window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace AlnoLio;

public partial class MainWindow : Window
{
    /// <summary>
    /// The menu is built from scratch on every click, so labels that depend on state (dark pages,
    /// leaked passwords, sign-in, window count) show their values at the moment it opens. They
    /// don't change while it stays open.
    /// </summary>
    private void SettingsMenu_Click(object sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu { PlacementTarget = SettingsButton, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        // Things people look for that used to be only on a keyboard shortcut.
        MenuItem Item(string text, Action act)
        {
            // Every item is appended to the menu as it is made, so the order of the Item calls
            // below is the order on screen.
            var m = new MenuItem { Header = text };
            // The lambda runs the action on each click. Async actions are started and their tasks
            // discarded, so the menu never waits for them.
            m.Click += (_, _) => act();
            menu.Items.Add(m);
            return m;
        }
        Item("New tab   (Ctrl+T)", () => _ = NewTabAsync(StartUrl));
        Item("New window   (Ctrl+N)", () => OpenWindow(false));
        Item("New private window   (Ctrl+Shift+N)", () => OpenWindow(true));
        // Which label appears depends on DarkNow when the menu is built. Clicking calls
        // ToggleDarkPages whichever label was showing.
        Item(DarkNow() ? "🌙 Dark pages: on (click to switch off)" : "🌙 Dark pages: off (click to switch on)",
            ToggleDarkPages);
        menu.Items.Add(new Separator());
        Item("Pop out video   (Ctrl+Shift+P)", () => PopOutVideoManual());
        Item("History   (Ctrl+H)", ShowHistory);
        Item("Bookmarks   (Ctrl+Shift+O)", ShowBookmarks);
        // The leak count is read when the menu opens. The warning part of the label appears only
        // for a count above zero, for example "(⚠ 3 found in leaks)".
        Item(LeakedCount() > 0 ? $"Saved passwords   (⚠ {LeakedCount()} found in leaks)"
                               : "Saved passwords", ShowPasswords);
        // A null AccountToken gives the sign-in label. Either label opens ShowAccount.
        Item(AccountToken() == null ? "Sign in to Bothy / Upgrade" : "My Bothy account", ShowAccount);
        Item("Delete everything now   (Ctrl+Shift+Delete)", () => _ = DeleteEverythingNowAsync());
        menu.Items.Add(new Separator());
        Item("Settings", ShowSettings);
        Item("Help   (F1)", () => OpenHelp(null));
        Item(TourCarryOnLabel(), TourCarryOnOrStart);
        Item("Report a problem", ShowReportProblem);
        // Exit is offered only with two or more windows in _windows. With three open, the label
        // reads "Exit (close all 3 windows)".
        if (_windows.Count > 1)
        {
            menu.Items.Add(new Separator());
            Item($"Exit (close all {_windows.Count} windows)", ExitBrowser);
        }

        // Opening relies on the PlacementTarget and Bottom placement set above, which drop the
        // menu just below SettingsButton.
        menu.IsOpen = true;
    }

    private void ShowSettings()
    {
        // IsChecked is set in the initializer, before the handlers are attached, so building the
        // window saves nothing. Only a later tick or untick runs the setter and then S.Save, in
        // that order.
        CheckBox Tick(string label, bool current, Action<bool> set)
        {
            var r = new CheckBox
            {
                Content = new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap },
                IsChecked = current,
                Margin = new Thickness(0, 4, 0, 4),
            };
            r.Checked += (_, _) => { set(true); S.Save(); };
            r.Unchecked += (_, _) => { set(false); S.Save(); };
            return r;
        }

        // The window is passed below as the owner for the confirmation and error messages shown
        // from its controls.
        var w = Ui.MakeWindow(this, "Settings", 640, 760);
        var stack = new StackPanel { Margin = new Thickness(20, 4, 20, 20) };

        stack.Children.Add(Ui.Heading("When the browser opens"));
        // The box is created before the start-up choices so their callback can enable it. It is
        // editable only while OpenWith is "page".
        var homeBox = new TextBox { Text = S.HomePage, Width = 380, Padding = new Thickness(4),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            ToolTip = "e.g. https://www.bbc.co.uk/news",
            IsEnabled = S.OpenWith == "page" };
        stack.Children.Add(Choices(
            new[] {
                ("start", "Show the CyvaVo start page"),
                ("last",  "Open the pages I had open last time (not if history is deleted on close)"),
                ("page",  "Open a page I choose (below)"),
            },
            S.OpenWith,
            v =>
            {
                S.OpenWith = v;
                S.Save();
                homeBox.IsEnabled = v == "page";
                // Picking "page" also moves the focus into the box, ready for an address.
                if (v == "page") homeBox.Focus();
            }));

        stack.Children.Add(Tick("Ask before closing the browser when more than one tab is open",
            S.AskBeforeClosingTabs, v => S.AskBeforeClosingTabs = v));
        stack.Children.Add(Tick(
            "When a website goes full screen (a YouTube video, for example), fill just its tab, " +
            "not the whole screen. F11 still fills the whole screen.",
            S.FullScreenInTab, v => S.FullScreenInTab = v));
        // After the flag is set, the phone offer is re-applied to every open tab. Tick then saves.
        stack.Children.Add(Tick(
            "When a website asks for a file, offer \"Send from my phone\" as well as this computer",
            S.OfferPhoneForFiles, v => { S.OfferPhoneForFiles = v; ApplyPhoneOfferToAllTabs(); }));
        // Mirroring starts or stops as soon as the box changes, not at the next start.
        stack.Children.Add(Tick(
            "Let my iPhone show its screen in this browser (on the iPhone: Screen Mirroring → Bothy). " +
            "Home Wi-Fi only; a code is asked for the first time.",
            S.PhoneMirror, v => { S.PhoneMirror = v; if (v) StartMirror(); else StopMirror(); }));
        // A ticked phone is remembered on that computer; this makes the browser forget
        // them all, so each one has to type its code again next time.
        stack.Children.Add(Ui.Btn("Forget my phones (they'll need the code again)",
            () => ForgetMirrorPhones()));
        stack.Children.Add(Ui.Note("My page (also where the ⌂ Home button goes):"));
        // The box saves both when it loses focus and on Return. Only the Return path, and the
        // button below, pass the settings window to SaveHomeBox.
        homeBox.LostFocus += (_, _) => SaveHomeBox(homeBox, null);
        homeBox.KeyDown += (_, k) => { if (k.Key == Key.Return) SaveHomeBox(homeBox, w); };
        var useCurrent = Ui.Btn("Use the page I'm on", () =>
        {
            // This needs an active tab with a loaded Source. Otherwise the button does nothing and
            // shows no message.
            if (_active?.View is { } web && web.Source != null)
            {
                homeBox.Text = web.Source.ToString();
                SaveHomeBox(homeBox, w);
                Ui.Good(w, "The ⌂ Home button and reopening the browser will now go to that page.", "Home page");
            }
        });
        stack.Children.Add(Ui.Row(homeBox, new TextBlock { Width = 6 }, useCurrent));

        stack.Children.Add(Ui.Heading("Search engine"));
        stack.Children.Add(Ui.Note("Used when you type something that isn't a web address, and on the start page:"));
        var engineBox = new ComboBox { Width = 380, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        // The third value of each SearchEngines entry is not used here. The entry whose key
        // matches Engine().Key starts selected.
        foreach (var (key, label, _, privacyLine) in SearchEngines)
        {
            var item = new ComboBoxItem
            {
                Content = label + " - " + privacyLine,
                Tag = key,
                IsSelected = key == Engine().Key,
            };
            engineBox.Items.Add(item);
        }
        // The handler is attached after the items are added, so the initial IsSelected does not
        // count as a change and nothing is saved on opening.
        engineBox.SelectionChanged += (_, _) =>
        {
            if (engineBox.SelectedItem is ComboBoxItem { Tag: string key })
            {
                S.SearchEngine = key;
                S.Save();
                // Reloading happens only while the home page is the default one, and only for tabs
                // whose current Source equals DefaultHomePage exactly. Tabs whose CoreWebView2 is
                // null give a null Source, fail the comparison and are skipped.
                if (S.HomePage == DefaultHomePage)   // start pages show the new engine; other pages stay
                    foreach (BrowserTab tab in _tabs)
                        if (tab.View.CoreWebView2?.Source == DefaultHomePage) tab.View.CoreWebView2.Reload();
            }
        };
        stack.Children.Add(engineBox);

        // The system default browser setting - doing it for the user, because
        // Windows blocks a program making itself the default.
        stack.Children.Add(Ui.Heading("Default browser"));
        // This is checked once, when the window is built. The text and the button reflect that
        // moment until the window is opened again.
        bool isDefault = IsDefaultBrowser();
        stack.Children.Add(Ui.Note(isDefault
            ? "Bothy is your default browser: links you click in emails and documents open here."
            : "Links you click in emails and documents open in another browser. Windows lets you choose Bothy instead."));
        if (!isDefault)
            stack.Children.Add(Ui.Row(Ui.Btn("Make Bothy my default browser", MakeDefaultBrowser)));

        stack.Children.Add(Ui.Heading("Pop-ups"));
        stack.Children.Add(Tick("Block pop-ups that sites open by themselves (recommended)",
            S.BlockPopups, v => S.BlockPopups = v));
        var allowed = new ListBox { Height = 80, Margin = new Thickness(0, 4, 0, 4), };
        // A new sorted list is assigned each time, so the ListBox shows additions and removals
        // only when RefreshAllowed runs.
        void RefreshAllowed() => allowed.ItemsSource = S.PopupAllowed.OrderBy(d => d).ToList();
        RefreshAllowed();
        stack.Children.Add(Ui.Note("Sites allowed to open pop-ups:"));
        stack.Children.Add(allowed);
        stack.Children.Add(Ui.Row(Ui.Btn("Remove selected site", () =>
        {
            // With nothing selected, SelectedItem is not a string, and the button does nothing.
            if (allowed.SelectedItem is string d) { S.PopupAllowed.Remove(d); S.Save(); RefreshAllowed(); }
        })));

        stack.Children.Add(Ui.Heading("Trackers and cookie banners"));
        stack.Children.Add(Ui.Note("Tracker blocking (applies to every site):"));
        // The new level is stored, then ReapplyPrivacyAsync is started without being awaited, so
        // open tabs pick it up in the background.
        stack.Children.Add(Choices(
            new[] {
                ("balanced", "Balanced - blocks trackers, sites keep working (recommended)"),
                ("strict",   "Strict - blocks more, some sites may not work properly"),
                ("basic",    "Basic - only blocks harmful sites"),
            },
            S.TrackingLevel, v => { S.TrackingLevel = v; _ = ReapplyPrivacyAsync(); }));
        stack.Children.Add(Ui.Note("Cookie banners:"));
        stack.Children.Add(Choices(
            new[] {
                ("essentials", "Answer for me: essential cookies only (recommended)"),
                ("all",        "Answer for me: accept all cookies"),
                ("ask",        "Leave banners alone, I'll answer them myself"),
            },
            S.CookieBanners, v => { S.CookieBanners = v; _ = ReapplyPrivacyAsync(); }));
        stack.Children.Add(Ui.Note("Secure DNS (when the VPN is off) - stops your broadband provider seeing which sites you visit:"));
        var dnsBox = new ComboBox { Width = 380, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        foreach (var (key, label) in new[] {
            ("cloudflare", "On - Cloudflare (fast, recommended)"),
            ("quad9",      "On - Quad9 (Swiss non-profit, also blocks harmful sites)"),
            ("off",        "Off - use my broadband provider"),
        })
            dnsBox.Items.Add(new ComboBoxItem { Content = label, Tag = key, IsSelected = key == S.SecureDns });
        // Saved, and a restart offered: the page engine takes its DNS only when it starts.
        dnsBox.SelectionChanged += new PrivacySettings { dnsBox = dnsBox, w = w, main = this }.OnSecureDnsChanged;
        stack.Children.Add(dnsBox);
        // This stores only the flag. Per the label, it takes effect after a restart.
        stack.Children.Add(Tick("Let an assistant program on this PC (for example Claude) see and control my tabs (after a restart)",
            S.AssistantPort, v => S.AssistantPort = v));
        AddMessengerSettings(stack);
        stack.Children.Add(Tick("Show M-Way Radio (radio and sat nav) in the side strip",
            S.MWayIcon, v => { S.MWayIcon = v; foreach (var mw in _windows) mw.BuildSideStrip(); }));
        stack.Children.Add(Tick("Let the M-Way sat nav see where I am", S.MWayLocation, v => S.MWayLocation = v));

        AddAutofillSettings(stack);
        AddContainerSettings(stack);

        stack.Children.Add(Ui.Heading("Videos"));
        stack.Children.Add(Ui.Note(
            "Pop a video out into a floating window: the ⧉ Pop out button on the video, right-click it, " +
            "the ⚙ menu or Ctrl+Shift+P. Drop the floating window on the browser's right-hand edge to keep " +
            "it playing as sound in the side bar."));
        stack.Children.Add(Tick("Pop videos out by themselves when I switch to another tab or minimise the browser",
            S.PipAuto, v => S.PipAuto = v));

        AddDarkSettings(stack);
        AddHiddenMailSettings(stack);
        AddTourSettings(stack);
        AddTranslateSettings(stack);
        AddAdBlockSettings(stack);

        stack.Children.Add(Ui.Heading("Camera"));
        stack.Children.Add(Ui.Note(
            "Which camera sites use (video calls, face checks). If a site shows a black picture, " +
            "pick your camera here, then reload the page:"));
        var camBox = new ComboBox { Width = 380, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        // Only the "Let Windows choose" entry exists to begin with. It is preselected when
        // S.Camera holds the matching empty tag.
        camBox.Items.Add(new ComboBoxItem { Content = "Let Windows choose", Tag = "", IsSelected = S.Camera == "" });
        stack.Children.Add(camBox);
        // The camera list is filled asynchronously after the handler below is attached. A device
        // added and selected by the fill can raise SelectionChanged.
        _ = FillCamerasAsync(camBox);
        camBox.SelectionChanged += (_, _) =>
        {
            // If the fill selects the saved camera X, then name equals S.Camera, and nothing is
            // saved and no message appears. Only a real change by the user gets past this check.
            if (camBox.SelectedItem is ComboBoxItem { Tag: string name } && name != S.Camera)   // not the saved one put back on opening
            {
                S.Camera = name;
                S.Save();
                _ = ReapplyPrivacyAsync();   // the tabs' page script carries the camera's name
                Ui.Good(w, "Reload the page that was using the camera so it switches.", "Camera");
            }
        };

        stack.Children.Add(Ui.Heading("Microphone"));
        stack.Children.Add(Ui.Note(
            "Which microphone calls and sites use. If people can't hear you, pick your real microphone " +
            "here (not a \"virtual\" one), then reload the page:"));
        var micBox = new ComboBox { Width = 380, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        // This works like the camera box: one default entry now, with the rest added by
        // FillMicsAsync.
        micBox.Items.Add(new ComboBoxItem { Content = "Let Windows choose", Tag = "", IsSelected = S.Microphone == "" });
        stack.Children.Add(micBox);
        _ = FillMicsAsync(micBox);
        micBox.SelectionChanged += (_, _) =>
        {
            // The same guard as the camera: the saved microphone being reselected while the list
            // fills is ignored.
            if (micBox.SelectedItem is ComboBoxItem { Tag: string name } && name != S.Microphone)
            {
                S.Microphone = name;
                S.Save();
                _ = ReapplyPrivacyAsync();
                Ui.Good(w, "Reload the page (or switch the call's microphone) so it switches.", "Microphone");
            }
        };

        stack.Children.Add(Ui.Heading("History"));
        stack.Children.Add(Ui.Note("Keep the pages I've visited, saved copies of pages and the downloads list:"));
        // The period is stored as one of the strings "close", "1", "7", "30" or "forever", not as
        // a number.
        stack.Children.Add(Choices(
            new[] {
                ("close",   "Delete them when I close the browser (recommended)"),
                ("1",       "Keep for 1 day"),
                ("7",       "Keep for 7 days"),
                ("30",      "Keep for 30 days"),
                ("forever", "Keep until I delete them"),
            },
            S.HistoryKeep, v => S.HistoryKeep = v));
        stack.Children.Add(Tick("Also sign me out of every site when history is deleted",
            S.SignOutWhenDeleting, v => S.SignOutWhenDeleting = v));
        stack.Children.Add(Ui.Row(
            Ui.Btn("Delete everything now", () => _ = DeleteEverythingNowAsync()),
            Ui.Btn("Open history", ShowHistory)));

        stack.Children.Add(Ui.Heading("Bookmarks"));
        stack.Children.Add(Tick("Show the bookmarks bar (Ctrl+Shift+B)", S.BookmarksBar,
            v => { S.BookmarksBar = v; DrawBookmarksBar(); }));
        stack.Children.Add(Ui.Row(Ui.Btn("Manage bookmarks, import and export", ShowBookmarks)));

        stack.Children.Add(Ui.Heading("Passwords"));
        stack.Children.Add(Tick("Offer to save passwords when I sign in", S.OfferToSavePasswords,
            v => S.OfferToSavePasswords = v));
        stack.Children.Add(Tick(
            "Offer a strong password by itself when I'm creating one (right-click a box for one any time)",
            S.PwGenAuto, v => S.PwGenAuto = v));
        stack.Children.Add(Tick(
            "Warn me if a password I save has appeared in a data breach (checks with Have I Been Pwned; " +
            "the password itself is never sent)", S.CheckPasswordLeaks, v => S.CheckPasswordLeaks = v));
        AddBreachSettings(stack);
        // Vault.RememberOnThisComputer is set before Remember or Forget is called, so those calls
        // see the new choice.
        stack.Children.Add(Tick(
            "Keep passwords unlocked on this computer (filling in and sync work without the passphrase; " +
            "it's still needed to SEE your passwords)",
            S.KeepUnlocked, v =>
            {
                S.KeepUnlocked = v;
                Vault.RememberOnThisComputer = v;
                if (v) Vault.Remember(); else Vault.Forget();
            }));
        // The note and the row are created once and added to the stack below. RefreshVault
        // rewrites them in place, so the buttons inside can call it again to redraw after a
        // change.
        var vaultNote = Ui.Note("");
        var vaultRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        void RefreshVault()
        {
            if (Vault.On)
            {
                vaultNote.Text = "Your passphrase is ON. You'll be asked for it once each time the browser opens and " +
                                 "needs your passwords (to fill one in, or sync). Keep your recovery code somewhere safe: " +
                                 "it's the only way back in if you forget the passphrase.";
                // The row is cleared first because RefreshVault runs again after each change, and
                // the old buttons would otherwise pile up.
                vaultRow.Children.Clear();
                vaultRow.Children.Add(Ui.Btn("Change my passphrase", () =>
                {
                    // Not held this session: ask for it, or the turn-on path would make a new recovery code.
                    var current = Vault.Passphrase ?? Ui.Ask(w, "Change passphrase", "Your current passphrase:", "", true);
                    // A null from Ask, meaning the prompt was dismissed, leaves everything as it
                    // was.
                    if (current != null) SetVaultPassword(w, current);
                }));
                vaultRow.Children.Add(Ui.Btn("Turn it off", () =>
                {
                    // Turning off needs Vault.Unlock to succeed with whatever passphrase is held
                    // this session. If it fails, an error shows and the vault stays on.
                    if (!Vault.Unlock(Vault.Passphrase ?? "")) { Ui.Bad(w, "Your passphrase isn't unlocked right now."); return; }
                    Vault.TurnOff();
                    RefreshVault();
                }));
                // The knowledge factor - used when your phone is missing AND its recovery
                // code is gone. Created here rather than at sign-in, which is what it was
                // built for first.
                if (AccountToken() != null)
                {
                    var more = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
                    more.Children.Add(Ui.Note(Vault.HasSecretQuestion
                        ? "You have an answer to a secret question on your account. Anything saved around that time " +
                          "is readable with it on a new computer, no passphrase needed - if you stay signed in."
                        : "You haven't added a way in that doesn't need your phone or your recovery code. Answering a " +
                          "secret question locks your passwords to your account instead: on a new computer they're " +
                          "readable once you're signed in, which is sensible if you always are. Don't use your mother's " +
                          "maiden name - it's somewhere on the internet already."));
                    var qRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
                    qRow.Children.Add(Ui.Btn(Vault.HasSecretQuestion ? "Change my secret question" : "Add a secret question",
                        () => SetUpSecretQuestion(w, RefreshVault)));
                    if (Vault.HasSecretQuestion)
                        qRow.Children.Add(Ui.Btn("Remove it", () =>
                        {
                            // Anything but OK leaves the question in place.
                            if (MessageBox.Show(w, "Remove your secret question? On a new computer you'll need the passphrase (or your phone) again.",
                                    "Secret question", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
                            Vault.SetSecretQuestion(null);
                            RefreshVault();
                        }));
                    more.Children.Add(qRow);
                    vaultRow.Children.Add(more);
                }
            }
            else
            {
                vaultNote.Text = "Your passwords aren't extra-locked. Choose a passphrase and the passwords on this " +
                                 "computer are wrapped with it, so somebody who found the file can't read them. You'll be " +
                                 "asked for the passphrase once each time the browser opens.";
                vaultRow.Children.Clear();
                // RefreshVault runs afterwards whether or not a passphrase was actually chosen. If
                // the choice was abandoned, the redraw just shows the same "off" state.
                vaultRow.Children.Add(Ui.Btn("Choose a passphrase", () => { SetVaultPassword(w, null); RefreshVault(); }));
            }
        }
        RefreshVault();
        stack.Children.Add(vaultNote);
        stack.Children.Add(vaultRow);
        AddSyncSettings(w, stack);

        stack.Children.Add(Ui.Heading("Help CyvaVo count users"));
        stack.Children.Add(Tick("Send CyvaVo one anonymous \"I'm open\" signal an hour", S.CountUsers,
            v => S.CountUsers = v));
        stack.Children.Add(Ui.Note(
            "It says only the browser's version and whether it's the first signal today. " +
            "No ID, no name, and your IP address isn't kept - just hourly totals, so we know how many people use the browser."));
        stack.Children.Add(Ui.Note("\nEverything on this page is kept only on this computer."));

        // Show is not modal, so the browser stays usable while the settings window is open.
        w.Content = new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        w.Show();
    }

    /// <summary>
    /// A null current means turning the vault on, which first requires UnlockVault and creates a
    /// recovery code. A non-null current means changing the passphrase, which succeeds only if
    /// current is correct. A recovery code is shown whenever one comes back, before the final
    /// confirmation.
    /// </summary>
    private void SetVaultPassword(Window owner, string? current)
    {
        // Turning on stops here if UnlockVault fails, before any passphrase is asked for.
        if (current == null && !UnlockVault())
            return;

        var passphrase = ChoosePassphrase(owner, current == null ? "Choose your vault passphrase" : "Choose a new vault passphrase");
        // A null passphrase means the choice was abandoned, so nothing changes and no message is
        // shown.
        if (passphrase == null) return;
        string? recovery;
        if (current == null) recovery = Vault.TurnOnVault(passphrase);
        else if (!Vault.ChangePassphrase(current, passphrase, out recovery))
        {
            MessageBox.Show(owner, "That isn't the right current passphrase, so nothing has changed.", "Vault passphrase");
            return;
        }
        // The recovery code is shown before the confirmation, so it is seen first.
        if (recovery != null) ShowRecoveryCode(owner, recovery);
        MessageBox.Show(owner, current == null
            ? "Your vault is on. You'll be asked for your passphrase once each time the browser opens and needs your passwords."
            : "Your passphrase has been changed. Your recovery code is still the same.",
            "Vault passphrase");
    }
    /// <summary>
    /// Registers one handler on the Visibility property of every side panel, so any show or hide
    /// re-runs LayoutSide. This should run once per window, because each call adds another set of
    /// handlers.
    /// </summary>
    private void InitSidePanels()
    {
        var dpd = System.ComponentModel.DependencyPropertyDescriptor.FromProperty(
            UIElement.VisibilityProperty, typeof(Border));
        EventHandler side = (_, _) => LayoutSide();
        foreach (var p in SidePanelsInOrder)
            dpd.AddValueChanged(p, side);
        // The handlers are removed on Closed using the same delegate instance, side, that was
        // added. A new lambda would not match, and nothing would be removed.
        Closed += (_, _) => { foreach (var p in SidePanelsInOrder) dpd.RemoveValueChanged(p, side); };   // the descriptor would keep this window
        // The phone is parked only when the close goes ahead and this window's PhoneHost is the
        // current parent of the phone grid. A cancelled close, or a window without the phone,
        // leaves it alone.
        Closing += (_, e) => { if (!e.Cancel) { if (ReferenceEquals(_phoneGrid?.Parent, PhoneHost)) ParkPhone(); } };
        // This first call lays out whatever panels are already visible, since no Visibility change
        // has fired yet.
        LayoutSide();
    }

    /// <summary>In stacking order from the top.</summary>
    private Border[] SidePanelsInOrder => new[] { NowPanel, WebPanel, PhonePanel, CalPanel, AiPanel, HelpPanel };

    /// <summary>
    /// Rebuilds the side grid from nothing. Old grips are removed and every row is cleared, then
    /// each visible panel, in SidePanelsInOrder, gets the next row, with a grip row placed before
    /// it. With Now, Web and Phone visible: Now is row 0, Web row 1 (no grip), a grip row 2 and
    /// Phone row 3.
    /// </summary>
    private void LayoutSide()
    {
        // ToList takes a copy first, because removing children while enumerating Children directly
        // would change the collection mid-loop.
        foreach (var g in SideStack.Children.OfType<GridSplitter>().ToList())
            SideStack.Children.Remove(g);
        SideStack.RowDefinitions.Clear();

        int row = 0;
        foreach (var p in SidePanelsInOrder)
        {
            // Hidden panels are parked in row 0. They take no space while not Visible, so the
            // overlap does not show.
            if (p.Visibility != Visibility.Visible) { Grid.SetRow(p, 0); continue; }
            // No grip goes before the first visible panel, nor directly under a visible NowPanel.
            // That is why, in the example above, Web follows Now with no grip.
            if (row > 0 && (row != 1 || NowPanel.Visibility != Visibility.Visible))
            {
                SideStack.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var grip = new GridSplitter
                {
                    Height = 7, HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                    ResizeDirection = GridResizeDirection.Rows,
                    ResizeBehavior = GridResizeBehavior.PreviousAndNext,
                    Background = new SolidColorBrush(Color.FromRgb(0xC9, 0xCF, 0xDC)),
                    Cursor = System.Windows.Input.Cursors.SizeNS,
                    ToolTip = "Drag to give one panel more room",
                };
                Grid.SetRow(grip, row++);
                SideStack.Children.Add(grip);
            }
            // NowPanel sizes to its content. The other panels share the remaining height equally
            // by star sizing, each kept at 140 or more.
            SideStack.RowDefinitions.Add(p == NowPanel
                ? new RowDefinition { Height = GridLength.Auto }
                : new RowDefinition { Height = new GridLength(1, GridUnitType.Star), MinHeight = 140 });
            Grid.SetRow(p, row++);
        }

        // The row counter also counts grips, but it stays at zero only when no panel is visible.
        // That is exactly when the whole side bar is collapsed.
        SideBar.Visibility = row > 0 ? Visibility.Visible : Visibility.Collapsed;
        UpdateCaptureBlock();
    }

    /// <summary>Dragging the grip between the browser and the side bar resizes the bar.</summary>
    private void SideGrip_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
    {
        // The bar sits to the right of its grip, so dragging left (a negative change) widens it.
        // The width stays between 300 and the window width minus 420, with at least 320 allowed.
        // In a 1000-wide window that limit is 580, and in a 600-wide window it is 320.
        SideBar.Width = Math.Clamp(SideBar.Width - e.HorizontalChange, 300,
            Math.Max(320, ActualWidth - 420));
    }

    /// <summary>Detaching removes the phone's screen from wherever it is.</summary>
    private static void DetachPhone()
    {
        // The phone grid can have two kinds of parent: a panel in a window's side bar, or a
        // popped-out window whose Content it is.
        if (_phoneGrid == null) return;
        if (_phoneGrid.Parent is Panel p) { p.Children.Remove(_phoneGrid); return; }
        if (_phoneGrid.Parent is Window w) w.Content = null;
    }

    /// <summary>The window the phone's Parked panel lives in right now, if any. Which
    /// window has it is a matter of timing (whichever one was last set up for the phone),
    /// and keying everything off "the main window" left it unreachable from any other one.</summary>
    private static MainWindow? PhoneHolder() => _windows.FirstOrDefault(w =>
        w.PhonePanel.Visibility == Visibility.Visible && ReferenceEquals(_phoneGrid?.Parent, w.PhoneHost));

    /// <summary>True when the window showing the phone is on screen.</summary>
    private static bool PhoneOnShow()
        => _phonePopped ? _phoneWin?.IsVisible == true
                        : (PhoneHolder()?.IsVisible == true);

    /// <summary>True when the screen being mirrored is the one you're using - either the
    /// Parked panel that's visible, or the popped-out window.</summary>
    private static bool PhoneActive()
        => PhoneOnShow() && (_phonePopped ? _phoneWin?.IsActive == true
                                          : (PhoneHolder()?.IsActive ?? false));

    /// <summary>The window the popped-out phone should sit on: whichever browser window
    /// has it parked, falling back to this one.</summary>
    private Window PhoneOwner()
    {
        // Window.GetWindow finds the grid's window whether it is parked in a side bar or popped
        // out. A null result, or a window that isn't visible, falls back to this one.
        var onto = _phoneGrid != null ? Window.GetWindow(_phoneGrid) : null;
        return onto != null && onto.IsVisible ? onto : this;
    }

    /// <summary>Put the phone's screen back in the side bar (it may be in its own window).</summary>
    private void ShowPhonePanel()
    {
        // ShowPhonePanel does nothing until a phone grid exists.
        if (_phoneGrid == null) return;
        // Coming back from the popped-out window clears _phonePopped and hides that window. The
        // grid itself is moved below.
        if (_phonePopped) { _phonePopped = false; _phoneWin?.Hide(); }
        // If the grid is already in this window's PhoneHost, the move is skipped, and only the
        // title and visibility are refreshed.
        if (!ReferenceEquals(_phoneGrid.Parent, PhoneHost))
        {
            // Only one window can have the phone: take every other window's phone panel down.
            foreach (var mw in _windows)
                if (!ReferenceEquals(mw, this)) mw.PhonePanel.Visibility = Visibility.Collapsed;
            // The grid must be detached from its old parent before it is added here, because a WPF
            // element can have only one parent.
            DetachPhone();
            PhoneHost.Children.Add(_phoneGrid);
        }
        // Trim removes the trailing spaces left when _phoneShown adds nothing to the title.
        PhoneTitle.Text = ("📞 Phone  " + _phoneShown).Trim();
        // Making the panel visible fires the Visibility handler from InitSidePanels, which re-runs
        // LayoutSide and gives the phone its row.
        PhonePanel.Visibility = Visibility.Visible;
        UpdateCaptureBlock();
    }
}
