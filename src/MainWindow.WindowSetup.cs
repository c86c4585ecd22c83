/*
 * Small classes nested in the main window hold the state and handlers for its dialogs, menus and
 * start-up work. Each class keeps its references in public fields and exposes methods that are
 * hooked to WPF or WebView2 events, so no handler needs a closure. The dark-pages panel and the
 * ad-block bar write to S, call S.Save() and then reapply their effect to open pages. Window
 * placement is saved through a restartable timer. The load handler does a short restore for later
 * windows and the full start-up sequence for the first one.
 */
namespace AlnoLio;

using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using ListBox = System.Windows.Controls.ListBox;
using ListBoxItem = System.Windows.Controls.ListBoxItem;
using Point = System.Windows.Point;
using Size = System.Windows.Size;
using TextBox = System.Windows.Controls.TextBox;

public partial class MainWindow
{
    // The dark-pages settings: sunset times for the chosen town, the
    // town search, the mode picker and the always-light sites.
    private sealed partial class DarkPagesPanel
    {
        /// <summary>
        /// Works from the saved coordinates: today's sunset comes from one SunTimes call and the
        /// end of the dark period from a second call for tomorrow's rise. For example, a sunset of
        /// 18:42 and a rise of 06:55 show "dark from 18:42 until 06:55 tomorrow".
        /// </summary>
        internal void ShowSunTimes()
        {
            // Both coordinates must be set. If either is null, the user is asked to pick a town
            // first.
            if (S.DarkLat is not double lat || S.DarkLon is not double lon)
            {
                times.Text = "Type your town and pick it from the list.";
                return;
            }
            var (_, sunset, kind) = SunTimes(DateTime.Today, lat, lon);
            // Kind "dark" means the sun never rises and "light" means it never sets. Any other
            // kind shows the two times.
            times.Text = kind switch
            {
                "dark" => "No sunrise there today: pages stay dark.",
                "light" => "The sun doesn't set there today: pages stay light.",
                _ => $"Today in {S.DarkTown}: dark from {sunset:HH:mm} (sunset) until {SunTimes(DateTime.Today.AddDays(1), lat, lon).rise:HH:mm} tomorrow (sunrise).",
            };
        }

        /// <summary>
        /// The list is rebuilt on every edit. Each item carries its Town in Tag so that
        /// OnTownPicked can read it back.
        /// </summary>
        internal void OnTownTextChanged(object sender, TextChangedEventArgs e)
        {
            List<Town> found = FindTowns(townBox.Text);
            picks.Items.Clear();
            foreach (Town town in found)
            {
                picks.Items.Add(new ListBoxItem { Content = town.Label, Tag = town });
            }
            // Stays hidden when nothing matches or when the trimmed text already equals the saved
            // town, which is the case just after a pick writes the town name into the box.
            picks.Visibility = found.Count > 0 && townBox.Text.Trim() != S.DarkTown ? Visibility.Visible : Visibility.Collapsed;
        }

        internal void OnTownPicked(object sender, SelectionChangedEventArgs e)
        {
            // Clearing the items in OnTownTextChanged fires this handler with no selection, so
            // that case must return here.
            if (picks.SelectedItem is not ListBoxItem item || item.Tag is not Town town) { return; }
            S.DarkTown = town.Name;
            S.DarkLat = town.Lat;
            S.DarkLon = town.Lon;
            S.Save();
            // This runs after S.DarkTown is set, so the TextChanged it triggers sees a match and
            // keeps the list collapsed.
            townBox.Text = town.Name;
            picks.Visibility = Visibility.Collapsed;
            ShowSunTimes();
            ReapplyDarkAsync();
        }

        internal void OnModeChanged(object sender, SelectionChangedEventArgs e)
        {
            // The mode is read from the item's Tag, not from its label.
            if (modeBox.SelectedItem is not ComboBoxItem item || item.Tag is not string mode) { return; }
            S.DarkPages = mode;
            S.Save();
            // Sunset times and the town search only matter in "sunset" mode.
            sunsetPanel.Visibility = mode == "sunset" ? Visibility.Visible : Visibility.Collapsed;
            ReapplyDarkAsync();
        }

        /// <summary>
        /// Copies S.DarkLightSites into the list box. It is re-run after each removal so the box
        /// matches the setting.
        /// </summary>
        internal void FillLightSites()
        {
            lightSites.Items.Clear();
            foreach (string site in S.DarkLightSites)
            {
                lightSites.Items.Add(site);
            }
        }

        internal void RemoveLightSite()
        {
            // Nothing happens without a selection. Otherwise the site is removed, saved, the list
            // refilled and dark pages reapplied.
            if (lightSites.SelectedItem is string site)
            {
                S.DarkLightSites.Remove(site);
                S.Save();
                FillLightSites();
                ReapplyDarkAsync();
            }
        }
    }

    private sealed class VersionMatch
    {
        public string? version;

        /// <summary>
        /// A null entry or a missing "version" field gives null, which matches when version is also
        /// null.
        /// </summary>
        internal bool Matches(JsonNode? entry) => entry?["version"]?.GetValue<string>() == version;
    }

    private sealed class WhatsNewEntry
    {
        public MainWindow owner = null!;
        public JsonNode entry = null!;

        /// <summary>
        /// Always passes false as the second argument of ShowWhatsNew.
        /// </summary>
        internal void Show() => owner.ShowWhatsNew(entry, false);
    }

    // The history window: search, open, delete one or delete all.
    private sealed class HistoryList
    {
        public TextBox search = null!;
        public ListBox list = null!;
        public MainWindow owner = null!;
        public Window window = null!;

        /// <summary>
        /// Walks Visits from last to first and keeps visits whose title or URL contains the query,
        /// ignoring case. An empty query keeps all. At most 1000 matches are listed, and a blank
        /// title falls back to the URL.
        /// </summary>
        internal void Fill()
        {
            string q = search.Text.Trim();
            list.Items.Clear();
            foreach (Visit visit in Visits.AsEnumerable().Reverse()
                         .Where(v => q.Length == 0 || v.Title.Contains(q, StringComparison.OrdinalIgnoreCase) || v.Url.Contains(q, StringComparison.OrdinalIgnoreCase))
                         .Take(1000))
            {
                list.Items.Add(new ListBoxItem
                {
                    Content = $"{visit.At:ddd d MMM HH:mm}    {(string.IsNullOrWhiteSpace(visit.Title) ? visit.Url : visit.Title)}",
                    ToolTip = visit.Url,
                    Tag = visit,
                    Padding = new Thickness(4),
                });
            }
        }

        internal void OnSearchChanged(object sender, TextChangedEventArgs e) => Fill();

        internal void OpenSelected()
        {
            if ((list.SelectedItem as ListBoxItem)?.Tag is Visit visit)
            {
                // Navigates only when there is an active tab with a ready CoreWebView2, but the
                // window closes either way.
                owner._active?.View.CoreWebView2?.Navigate(visit.Url);
                window.Close();
            }
        }

        internal void OnDoubleClick(object sender, MouseButtonEventArgs e) => OpenSelected();

        internal void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter) { OpenSelected(); }
        }

        internal void DeleteSelected()
        {
            // The change is saved at once, and the list is refilled under the current search text.
            if ((list.SelectedItem as ListBoxItem)?.Tag is Visit visit)
            {
                Visits.Remove(visit);
                SaveHistoryNow();
                Fill();
            }
        }

        /// <summary>
        /// This is an async void handler, so the refill runs only after the owner's delete has
        /// finished.
        /// </summary>
        internal async void DeleteEverything()
        {
            await owner.DeleteEverythingNowAsync();
            Fill();
        }

        internal void OnLoaded(object sender, RoutedEventArgs e) => search.Focus();
    }

    // The right-click menu on a layout box: split it or remove it.
    private sealed class BoxMenu
    {
        public CoreWebView2Environment env = null!;
        public MainWindow owner = null!;
        public LayoutBox box = null!;

        /// <summary>
        /// Builds a command item with no icon. Selecting it posts the action to the window's
        /// dispatcher, so it runs on the UI thread after the menu event has returned.
        /// </summary>
        internal CoreWebView2ContextMenuItem Item(string label, Action action, bool enabled = true)
        {
            CoreWebView2ContextMenuItem item = env.CreateContextMenuItem(label, null, CoreWebView2ContextMenuItemKind.Command);
            item.IsEnabled = enabled;
            item.CustomItemSelected += (_, _) => owner.Dispatcher.BeginInvoke(action);
            return item;
        }

        /// <summary>
        /// The second argument gives the split direction and the third the number of parts.
        /// </summary>
        internal void SplitHorizontalTwo() => owner.SplitBox(box, "h", 2);

        internal void SplitVerticalTwo() => owner.SplitBox(box, "v", 2);

        internal void SplitHorizontalThree() => owner.SplitBox(box, "h", 3);

        internal void SplitVerticalThree() => owner.SplitBox(box, "v", 3);

        internal void SplitVerticalFour() => owner.SplitBox(box, "v", 4);

        internal void Remove() => owner.RemoveBox(box);
    }

    // Finding the nearest box in the direction of an arrow key.
    private sealed class BoxNeighbour
    {
        public MainWindow owner = null!;
        public Key dir;
        public Rect me;
        public Point centre;

        /// <summary>
        /// Maps the box frame's top-left into LayoutHost coordinates so that all boxes are compared
        /// in one space.
        /// </summary>
        internal Rect RectOf(LayoutBox b) =>
            new Rect(b.Frame.TranslatePoint(new Point(0, 0), owner.LayoutHost), new Size(b.Frame.ActualWidth, b.Frame.ActualHeight));

        internal bool IsOther(LayoutBox b) => b != owner._activeBox;

        internal (LayoutBox, Rect) WithRect(LayoutBox b) => (b, RectOf(b));

        /// <summary>
        /// Allows one pixel of overlap. With me.Left at 300, a box whose Right is 300.5 still
        /// counts as lying to the left. Any key other than Left, Right or Up is treated as Down.
        /// </summary>
        internal bool LiesInDirection((LayoutBox, Rect) x) => dir switch
        {
            Key.Left => x.Item2.Right <= me.Left + 1,
            Key.Right => x.Item2.Left >= me.Right - 1,
            Key.Up => x.Item2.Bottom <= me.Top + 1,
            _ => x.Item2.Top >= me.Bottom - 1,
        };

        /// <summary>
        /// Squared distance from the box's centre to the centre point; the square root is skipped.
        /// For example, a box centred at (400, 100) with the centre point at (100, 100) gives
        /// 90000.
        /// </summary>
        internal double DistanceSquared((LayoutBox, Rect) x) =>
            Math.Pow(x.Item2.X + x.Item2.Width / 2 - centre.X, 2) + Math.Pow(x.Item2.Y + x.Item2.Height / 2 - centre.Y, 2);
    }

    private sealed class PageEvaluator
    {
        public CoreWebView2 core = null!;

        /// <summary>
        /// Runs the expression through the DevTools Runtime.evaluate method as a user gesture,
        /// waiting for any promise. The result is discarded.
        /// </summary>
        internal async Task Evaluate(string expr)
        {
            await core.CallDevToolsProtocolMethodAsync("Runtime.evaluate", JsonSerializer.Serialize(new { expression = expr, awaitPromise = true, returnByValue = true, userGesture = true }));
        }
    }

    private sealed class OpenedTabs
    {
        public List<BrowserTab> opened = null!;

        internal BrowserTab? TabAt(int i)
        {
            // Out-of-range indexes give null rather than throwing.
            if (i < 0 || i >= opened.Count) { return null; }
            return opened[i];
        }

        /// <summary>
        /// Indexes with no tab are dropped. With three tabs, [0, 5, 2] gives tabs 0 and 2.
        /// </summary>
        internal List<BrowserTab> TabsAt(List<int> indexes) => indexes.Select(TabAt).OfType<BrowserTab>().ToList();

        /// <summary>
        /// Gives an empty list or a list of one tab.
        /// </summary>
        internal List<BrowserTab> TabListAt(int i)
        {
            BrowserTab? tab = TabAt(i);
            if (tab is null) { return new List<BrowserTab>(); }
            return new List<BrowserTab> { tab };
        }
    }

    // The window's own events, wired when it is first set up.
    private sealed class WindowSetup
    {
        public MainWindow owner = null!;
        public List<string>? urls;
        public SavedWindow? saved;

        internal void OnLoaded(object sender, RoutedEventArgs e) => owner.BuildSideStrip();

        internal void OnStateChanged(object? sender, EventArgs e)
        {
            // Only minimising triggers this. Other state changes are ignored here.
            if (owner.WindowState == WindowState.Minimized)
            {
                owner.PipOnMinimise();
            }
        }

        internal void OnSourceReady(object? sender, EventArgs e) => owner.WatchCloseRequests();

        internal void OnClosed(object? sender, EventArgs e) => owner.OnWindowClosed();
    }

    // Saving the placement after moves and resizes settle, and the
    // start-up work once the window has loaded.
    private sealed class WindowSetupLoad
    {
        /// <summary>
        /// Moves, resizes and state changes keep restarting saveTimer, so SavePlacement runs once,
        /// after changes have stopped for a full interval.
        /// </summary>
        public DispatcherTimer saveTimer = null!;
        public bool first;
        public WindowSetup setup = null!;

        internal void OnSaveTick(object? sender, EventArgs e)
        {
            // Stopping here makes each burst of changes save only once.
            saveTimer.Stop();
            setup.owner.SavePlacement();
        }

        internal void RestartSaveTimer()
        {
            saveTimer.Stop();
            saveTimer.Start();
        }

        internal void OnMoved(object? sender, EventArgs e) => RestartSaveTimer();

        internal void OnSizeChanged(object sender, SizeChangedEventArgs e) => RestartSaveTimer();

        internal void OnStateChanged(object? sender, EventArgs e) => RestartSaveTimer();

        /// <summary>
        /// The environment is awaited before any tab or bar is set up. When first is false, only
        /// the given tabs and the saved layout are restored. Otherwise the full start-up sequence
        /// runs.
        /// </summary>
        internal async void OnLoaded(object sender, RoutedEventArgs e)
        {
            MainWindow owner = setup.owner;
            await GetEnvironmentAsync();
            owner.SetUpVpnButtonHere();
            owner.DrawBookmarksBarHere();
            owner.UpdateCallsBadgeHere();
            owner.UpdateLeakDot();
            if (!first)
            {
                List<BrowserTab> opened = new List<BrowserTab>();
                // Tabs are opened one at a time, so opened keeps the order of the URLs. If urls is
                // null, only StartUrl is opened.
                foreach (string url in setup.urls ?? new List<string> { StartUrl })
                {
                    opened.Add(await owner.NewTabAsync(url, false));
                }
                owner.RestoreLayout(setup.saved?.Layout, setup.saved?.Boxes, opened, setup.saved?.BoxTabs, setup.saved?.Full);
                ApplyRefresh(opened, setup.saved?.Refresh);
                // TrySetResult does not throw if the task is already complete.
                owner._ready.TrySetResult();
                return;
            }
            await owner.OpenFirstTabsAsync();
            // Readiness is signalled after the first tabs open, before the rest of start-up
            // finishes.
            owner._ready.TrySetResult();
            StartMirrorIfWanted();
            ListenForLinks();
            await owner.TidyHistoryAtStartAsync();
            StartUserCount();
            StartAdBlock();
            StartDarkPages();
            StartLeakChecks();
            owner.OfferDefaultBrowser();
            await owner.CheckAccountAtStartAsync();
            owner.StartSync();
            TidyMessages();   // old voice messages go by the "keep" setting
            owner.StartPhoneChecks();
            owner.StartCalendarReminders();
            owner.StartContacts();
            owner.StartChats();
            StartClaudeWatch();
            owner.StartSidePages();
            StartHiddenMailCount();
            owner.WhatsNewAtStart();
            // A one-shot timer: the tour is offered five seconds after start-up and the timer
            // stops on its first tick.
            DispatcherTimer offer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            offer.Tick += (_, _) =>
            {
                offer.Stop();
                owner.OfferTourAtStart();
            };
            offer.Start();
        }
    }

    // The ad-block bar on a tab: block again on this site, or allow it.
    private sealed class AdBlockBar
    {
        public string src = null!;
        public BrowserTab tab = null!;
        public StackPanel reload = null!;
        public string site = null!;

        /// <summary>
        /// Matches the source host itself or any subdomain. For "example.org", a host of
        /// "news.example.org" matches but "myexample.org" does not, because of the leading dot.
        /// </summary>
        internal bool MatchesSource(string s) =>
            AlnoLio.AdBlock.FilterEngine.HostOf(src) == s || AlnoLio.AdBlock.FilterEngine.HostOf(src).EndsWith("." + s);

        internal void ReloadTab() => tab.View.CoreWebView2?.Reload();

        internal async void OnBlockAgain(object sender, RoutedEventArgs e)
        {
            // Removes every allowed entry equal to the source host or a parent domain of it.
            S.AdAllowedSites.RemoveAll(MatchesSource);
            S.Save();
            // The reload panel is shown so the user can reload the page to see the change.
            reload.Visibility = Visibility.Visible;
            await ReapplyAdBlockAsync(false);
        }

        internal async void OnAllowSite(object sender, RoutedEventArgs e)
        {
            // Adding only when missing keeps the list free of duplicates. The save and reapply
            // still run.
            if (!S.AdAllowedSites.Contains(site))
            {
                S.AdAllowedSites.Add(site);
            }
            S.Save();
            reload.Visibility = Visibility.Visible;
            await ReapplyAdBlockAsync(false);
        }
    }

    private sealed partial class SavedLoginsList
    {
        /// <summary>
        /// These fields are the controls and state of the saved-logins window, shared by the other
        /// parts of this partial class.
        /// </summary>
        public TextBox search = null!;
        public StackPanel rows = null!;
        public Dictionary<Login, DateTime> shown = null!;
        public TextBlock status = null!;
        public Window window = null!;
        public DispatcherTimer hideTimer = null!;
        public MainWindow owner = null!;
    }
}
