/*
 * Window code-behind for a tabbed WebView2 browser. The constructor hands load, move, resize,
 * state and close events to a WindowSetup and a WindowSetupLoad object, and only the first window
 * of the app loads the vault, starts calls and watches for Windows ending the session. NewTabAsync
 * puts a collapsed view and its header in the strip at once, then awaits the shared engine
 * environment and wires features and page events. Those handlers reach the window through tab.Win
 * rather than this, and Activate, CloseTab and UpdateTabTitle pass a tab on to the window that now
 * owns it, so a tab moved between windows keeps reporting to its current owner.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace AlnoLio;

public partial class MainWindow : Window
{
    private readonly List<(string q, string a)> _chat = new();
    /// <summary>
    /// Each CapLine is kept in arrival order; the Loaded handler below replays them into the window
    /// with ReplayCapLines.
    /// </summary>
    private readonly List<CapLine> _capLines = new();   // session lines, oldest first
    private readonly Dictionary<string, string> _capPartial = new(); // line → growing chunk prefix
    private readonly List<string> _callQuestions = new();
    private readonly List<(string, string)> _callAnswers = new();
    private int _scannedLines = -1;
    private string _theirLang = "en";
    private readonly Dictionary<string, DateTime> _sharePartialAt = new();
    /// <summary>
    /// Stamped with the current time whenever any page in this window asks to close its tab,
    /// including tabs that do not then close; MinValue means no request has been seen.
    /// </summary>
    internal DateTime _tabClosedItself = DateTime.MinValue;
    private readonly List<LayoutBox> _boxes = new();
    private readonly List<BrowserTab> _tabs = new();
    private readonly List<(LayoutNode, HeldProgram)> _heldStash = new();
    private readonly HashSet<LayoutBox> _opening = new();
    private readonly Dictionary<string, (Button Button, TextBlock Badge)> _stripButtons = new();
    /// <summary>
    /// RunContinuationsAsynchronously makes code awaiting Ready resume on its own, not inline
    /// inside whatever call completes the source.
    /// </summary>
    private readonly TaskCompletionSource _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <param name="isPrivate">This whole window is private — every tab in it</param>
    /// <param name="urls">What to open as the first tab(s)</param>
    /// <param name="place">Where the window goes on screen</param>
    public MainWindow(bool isPrivate = false, List<string>? urls = null, string? place = null,
                      SavedWindow? saved = null)
    {
        IsPrivateWindow = isPrivate;
        InitializeComponent();
        // first is true only while _appStarted is still unset, so only the first window
        // constructed runs the once-per-app steps below.
        bool first = !_appStarted;
        _appStarted = true;
        JoinWindows(place);
        var saveTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        var setup = new WindowSetup { owner = this, urls = urls, saved = saved };   // opens the tabs, completes _ready
        var load = new WindowSetupLoad { saveTimer = saveTimer, first = first, setup = setup };
        saveTimer.Tick += load.OnSaveTick;   // a move or resize is saved once it settles
        LocationChanged += load.OnMoved;
        SizeChanged += load.OnSizeChanged;
        StateChanged += load.OnStateChanged;
        StateChanged += setup.OnStateChanged;
        Loaded += setup.OnLoaded;
        Loaded += load.OnLoaded;
        // Loaded handlers run in the order they were added; this one awaits Ready, syncs
        // permissions only for the first window, and fetches cloud tiles for every window.
        Loaded += async (_, _) =>
        {
            await Ready;   // _normalProfile must exist before we ask it anything
            if (first && _normalProfile != null) await SyncPermissionsAsync(_normalProfile);
            await FetchCloudTiles();
        };
        // The SkyBox element is hidden while the window is maximized and shown in every other
        // state.
        StateChanged += (_, _) => SkyBox.Visibility = WindowState == WindowState.Maximized
            ? Visibility.Collapsed : Visibility.Visible;
        if (first)
        {
            // RememberOnThisComputer is set before Load so the load already sees the user's
            // keep-unlocked choice.
            Vault.RememberOnThisComputer = S.KeepUnlocked; Vault.Load(); StartCalls();
            // Windows is logging off or shutting down: save now. If the app is still
            // running a minute later, the shutdown was called off.
            Application.Current.SessionEnding += (_, _) =>
            {
                SaveSession();
                SaveAllPlacements();
                _appEnding = true;
                // If shutdown goes ahead, the app is gone before this fires; the flags are reset
                // only if a window is still open and no restart is under way.
                var undo = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
                undo.Tick += (_, _) =>
                {
                    undo.Stop();
                    if (_windows.Count > 0 && !_restarting)
                    {
                        _appEnding = false;
                        _windowsEnding = false;
                    }
                };
                undo.Start();
            };
        }
        // Registered last, so the replay runs after the setup, load and ready handlers above have
        // each had their turn.
        Loaded += (_, _) => ReplayCapLines();
        Closing += OnClosingTidy;
        SourceInitialized += setup.OnSourceReady;
        Closed += setup.OnClosed;
        InitSidePanels();

        PreviewKeyDown += OnShortcut;   // window-level: keys fire wherever focus is, incl. the address bar
        SetUpTopBar();
        SetUpTips();
    }

    /// <summary>
    /// The high bit (0x8000) of GetAsyncKeyState's result is set while the key is down at the
    /// moment of the call.
    /// </summary>
    private static bool IsHeld(int vk) => (GetAsyncKeyState(vk) & 0x8000) != 0;

    /// <summary>
    /// The first call starts creation and stores the task in _env; every later call, even one made
    /// while creation is still running, awaits that same task, so all tabs share one environment.
    /// </summary>
    private static Task<CoreWebView2Environment> GetEnvironmentAsync() =>
        _env ??= CreateEnvironmentAsync();

    private static async Task<CoreWebView2Environment> CreateEnvironmentAsync()
    {
        // Both blocking steps run on the thread pool so the UI thread is free while they finish.
        await Task.Run(() => WaitForPreviousCopy());
        // Trim removes the leading space when StartVpn returns an empty string: "" plus "
        // --remote-debugging-port=N" becomes "--remote-debugging-port=N".
        string args = await Task.Run(() => StartVpn()) + (S.AssistantPort ? $" --remote-debugging-port={ControlPort}" : "");   // the assistant's control port, when allowed
        var options = new CoreWebView2EnvironmentOptions { AdditionalBrowserArguments = args.Trim() };
        // A null browser folder lets WebView2 use the installed runtime; DataDir is the user data
        // folder that all profiles live under.
        return await CoreWebView2Environment.CreateAsync(null, DataDir, options);
    }

    internal async Task<BrowserTab> NewTabAsync(string? url, bool isPrivate = false, bool makeActive = true,
                                                bool background = false, bool newWindow = false)
    {
        if (!IsOpen || newWindow)   // this window has gone, or the tab wants a window of its own
        {
            // newWindow skips reuse, so the tab gets a fresh window; otherwise the most recent
            // window of the same privacy is reused if one is open.
            var live = newWindow ? null : RecentWindow(IsPrivateWindow);
            if (live == null)
            {
                live = OpenWindow(IsPrivateWindow, new List<string>());
                // The new window's setup must finish before a tab is added to it.
                await live.Ready;
            }
            // newWindow is not passed on, so the target window takes the in-window path and does
            // not redirect again.
            return await live.NewTabAsync(url, isPrivate, makeActive, background);
        }
        isPrivate |= IsPrivateWindow;   // a normal window never holds a private tab
        // Returns a container id, the URL with its container part removed, and a flag that ties
        // the container to the URL's site. ContainerOnceSite is set only when that flag is on and
        // a URL remains.
        var (containerId, cleaned, once) = SplitContainerUrl(url);   // container: open in that identity
        url = cleaned;
        if (isPrivate) containerId = null;   // containers live in the DISK profile — a private tab can't
        var view = new WebView2 { Visibility = Visibility.Collapsed };
        var tab = new BrowserTab(view) { IsPrivate = isPrivate, Win = this,
                                         ContainerId = containerId,
                                         ContainerOnceSite = once && url != null ? SiteKey(url) : null };
        // tab.Win is read each time the event fires, so the zoom text follows the tab into
        // whatever window holds it.
        view.ZoomFactorChanged += (_, _) =>
        {
            if (tab.Win._active == tab) tab.Win.UpdateZoomText();   // fires when ANY tab's zoom changes
        };
        // The view is in the tree and the header in the strip before the environment is awaited.
        // Until EnsureCoreWebView2Async finishes, CoreWebView2 is null, which is why readers
        // elsewhere use ?.
        PageHost.Children.Add(view);
        _tabs.Add(tab);
        AddTabHeader(tab);
        if ((makeActive && !background) || _active == null) Activate(tab);   // a background tab waits behind the one showing
        RefreshPickers();

        var env = await GetEnvironmentAsync();
        var options = env.CreateCoreWebView2ControllerOptions();
        // Private tabs get an in-memory profile and container tabs a named disk profile; any other
        // tab uses the environment's default profile.
        if (isPrivate) options.IsInPrivateModeEnabled = true;
        else if (containerId != null) options.ProfileName = ProfileFor(containerId);
        await view.EnsureCoreWebView2Async(env, options);
        var core = view.CoreWebView2;
        // The first plain tab's profile becomes _normalProfile, which the window's Loaded handler
        // waits on before syncing permissions.
        if (!isPrivate && containerId == null && _normalProfile == null)
            _normalProfile = core.Profile;
        core.Settings.IsStatusBarEnabled = true;
        // The setup steps run one after another, each awaited, and all event handlers are attached
        // before the Navigate at the end, so the first load already has every feature and handler
        // in place.
        await ApplyPrivacyAsync(tab);
        await SetUpAutoRefreshAsync(tab);
        WatchFramesForCamera(core);
        await ApplyPasswordsAsync(tab);
        await SetUpBoxClicksAsync(tab);
        await WatchFilePickersAsync(tab);
        WatchForPdfs(tab);
        await ApplyPermissionButtonFixAsync(tab);
        await SetUpAdBlockAsync(tab);
        SetUpDarkPages(tab);
        await SetUpPipAsync(tab);
        SetUpPwGen(tab);
        core.ContextMenuRequested += (_, e) => tab.Win.BoxPageMenu(tab, e);   // the layout's commands on a page in a box
        SetUpContainerRules(tab);
        await SetUpAutofillAsync(tab);
        await SetUpTranslateAsync(tab);

        // Container profiles are synced here as well; private tabs never are.
        if (!isPrivate) await SyncPermissionsAsync(core.Profile);
        core.PermissionRequested += (_, e) => tab.Win.OnPermissionRequested(tab, e);
        core.NotificationReceived += (_, e) => tab.Win.OnNotificationReceived(tab, e);
        // Only requests whose address begins with StartUrl reach the handler below; the prefix is
        // checked again there before anything is served.
        core.AddWebResourceRequestedFilter($"{StartUrl}*", CoreWebView2WebResourceContext.All);
        core.WebResourceRequested += (_, e) =>
        {
            if (!e.Request.Uri.StartsWith(StartUrl, StringComparison.OrdinalIgnoreCase)) return;
            // The path loses its leading slash, and a bare StartUrl maps to start.html; for
            // example StartUrl + "logo.png" gives "logo.png", served as image/png.
            string file = new Uri(e.Request.Uri).AbsolutePath.TrimStart('/');
            if (file.Length == 0) file = "start.html";
            // Each Serve helper gets a turn first and returns true once it has set a response.
            if (ServeVoicemail(core, e, file)) return;
            if (ServePhone(core, e, file)) return;
            if (ServeSign(core, e, file)) return;

            // search.json reports the current engine's url and name and bookmarks.json the tiles.
            // no-store makes the start page fetch fresh data every time.
            if (file is "bookmarks.json" or "search.json")
            {
                string json = file == "search.json"
                    ? System.Text.Json.JsonSerializer.Serialize(
                        new { url = Engine().Url, name = Engine().Name })
                    : TilesJson();
                var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(json));
                e.Response = core.Environment.CreateWebResourceResponse(stream, 200, "OK",
                    "Content-Type: application/json\nCache-Control: no-store");
                return;
            }
            // Any file not ending in .png is served as HTML. A .js file is never looked up, so it
            // gets the 404 below, as does any name that has no matching manifest resource.
            string type = file.EndsWith(".png") ? "image/png" : "text/html; charset=utf-8";
            var res = file.EndsWith(".js") ? null
                : typeof(MainWindow).Assembly.GetManifestResourceStream(file);
            e.Response = res != null
                ? core.Environment.CreateWebResourceResponse(res, 200, "OK", "Content-Type: " + type)
                : core.Environment.CreateWebResourceResponse(null, 404, "Not found", "");
        };
        core.DocumentTitleChanged += (_, _) =>
        {
            tab.Win.UpdateTabTitle(tab);
            tab.Win.UpdateVisitTitle(tab);
        };
        core.ContainsFullScreenElementChanged += (_, _) =>
        {
            var tw = tab.Win;
            // In layout, fullscreen is the tab's own box's job; S.FullScreenInTab
            // keeps it inside the tab everywhere else.
            if (tw.InLayout && tw.BoxOf(tab) != null)
                tw.BoxFullScreenChangedAsync(tab, core.ContainsFullScreenElement);
            else if (S.FullScreenInTab)
                tw.BoxFullScreenChangedAsync(tab, core.ContainsFullScreenElement);
            else if (tab == tw._active)
                tw.SetFullScreen(core.ContainsFullScreenElement);
        };
        // Background tabs change address without touching the bar; only the active tab's change
        // updates the bar, star and ad button.
        core.SourceChanged += (_, _) =>
        {
            var tw = tab.Win;
            if (tab != tw._active) return;
            tw.UpdateAddressBar();
            tw.UpdateStarHere();
            tw.UpdateAdButton();
        };
        core.HistoryChanged += (_, _) =>
        {
            if (tab == tab.Win._active) tab.Win.UpdateNavButtons();
        };
        core.NavigationStarting += (_, e) =>
        {
            // A tel link is handled by the app and the navigation is cancelled, so the page stays
            // put and the bars stay as they are.
            if (tab.Win.HandleTelLink(e.Uri)) { e.Cancel = true; return; }
            tab.Win.ClearBar(tab, "popup");   // a new page, the popup's gone
            tab.Win.ClearBar(tab, "perm");    // ...and so is the last page's permission ask
            tab.Win.ClearBar(tab, "sign");    // ...and the sign prompt, whatever survived
        };
        core.LaunchingExternalUriScheme += (_, e) =>
        {
            // The same tel test applies when a page launches an external scheme, so tel links
            // never reach the OS handler.
            if (tab.Win.HandleTelLink(e.Uri)) e.Cancel = true;
        };
        core.NavigationCompleted += (_, e) =>
        {
            if (!e.IsSuccess) return;   // a failed load leaves the steps as they were
            tab.Win.RecordVisit(tab);
            SaveSession();              // a tab's address changed — make sure a crash now still has it
            // The shop's thank-you page: the payment went through.
            if (core.Source.StartsWith("https://api.shop.example/browser/thanks") ||
                core.Source.StartsWith("https://shop.example/browser/thanks"))
                tab.Win.OnPaymentFinished(tab);
        };

        // BlockPopup returns true when it has handled the request itself. Otherwise the deferral
        // keeps the request open until the new tab's WebView2 exists, and setting NewWindow loads
        // the page's target in that tab.
        core.NewWindowRequested += async (_, e) =>   // target=_blank / window.open
        {
            if (tab.Win.BlockPopup(tab, e)) return;  // off: the bar asks instead, nothing opens
            var deferral = e.GetDeferral();
            // Passing "container:<id>:" makes SplitContainerUrl put the popup in the opener's
            // container with no address to load; a plain opener passes null. The opener's privacy
            // carries over too.
            var next = await tab.Win.NewTabAsync(tab.ContainerId != null ? "container:" + tab.ContainerId + ":" : null, tab.IsPrivate);   // in the opener's container
            next.OpenedByPage = true;   // it is a popup — it may close itself (a login popup does)
            e.NewWindow = next.View.CoreWebView2;
            e.Handled = true;
            deferral.Complete();
        };
        // A page's own script closed this tab: close it for real rather than leaving
        // a blank tab that can only be closed by hand. The test is who OPENED the tab.
        core.WindowCloseRequested += (_, _) =>
        {
            // The time is stamped before the OpenedByPage test, so tabs the user opened also
            // record the request even though they stay open.
            tab.Win._tabClosedItself = DateTime.Now;
            if (!tab.OpenedByPage) return;
            // The close is queued for later, which takes it out of the engine's own event.
            _ = Dispatcher.BeginInvoke(async () =>
            {
                var tw = tab.Win;
                // CloseTab closes the window when the last tab goes, so a home tab is opened first
                // and the window stays.
                if (tw._tabs.Count == 1) await tw.NewTabAsync(HomeUrl(), false);   // a closed window closes a desktop app
                tw.CloseTab(tab);
            });
        };
        // The browser engine itself crashing leaves the tab frozen with nothing in it —
        // log why.
        core.ProcessFailed += (_, e) =>
            LogError($"Page engine stopped: {e.ProcessFailedKind} ({e.Reason})");

        // With a null URL the view stays blank, as a popup's view does until the opener fills it.
        if (url != null) core.Navigate(url);
        return tab;
    }

    /// <summary>
    /// index -1, or any value past the end, appends the header; otherwise it is inserted at that
    /// position.
    /// </summary>
    private void AddTabHeader(BrowserTab tab, int index = -1)
    {
        var titleBlock = new TextBlock
        {
            Text = "New tab", Foreground = System.Windows.Media.Brushes.White,
            VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 170, Margin = new Thickness(10, 0, 4, 0)
        };
        var closeButton = new Button
        {
            Content = "×", Style = (Style)FindResource("NavButton"),
            Width = 22, Height = 22, FontSize = 14, ToolTip = "Close tab (Ctrl+W)"
        };
        closeButton.Click += (_, _) => CloseTab(tab);

        // Close × + badge at the right, title in between
        var headerPanel = new DockPanel();
        // DockPanel places the right-docked children from the right edge in the order added
        // (close, badge, QR), and the last child, the title, fills the rest.
        DockPanel.SetDock(closeButton, Dock.Right);
        headerPanel.Children.Add(closeButton);
        var badge = new TextBlock
        {
            Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0xE8, 0xB9, 0x31)),
            FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(2, 0, 2, 0), Visibility = Visibility.Collapsed
        };
        DockPanel.SetDock(badge, Dock.Right);
        headerPanel.Children.Add(badge);
        var qrBtn = MakeQrButton(tab);
        DockPanel.SetDock(qrBtn, Dock.Right);
        headerPanel.Children.Add(qrBtn);
        tab.QrButton = qrBtn;
        headerPanel.Children.Add(titleBlock);   // leftover width goes to the title

        // A tab with a container stripe gets a 3-pixel top border in the stripe's brush; a tab
        // without one gets no border.
        var header = new Border
        {
            Child = headerPanel, Width = 220, Height = 34,
            CornerRadius = new CornerRadius(8, 8, 0, 0),
            Margin = new Thickness(0, 0, 3, 0), Cursor = System.Windows.Input.Cursors.Hand,
            BorderBrush = StripeFor(tab),
            BorderThickness = StripeFor(tab) != null
                ? new Thickness(0, 3, 0, 0) : new Thickness(0)
        };
        header.ToolTip = ContainerById(tab.ContainerId) is not { } inf ? null
            : $"Container: {inf.Name}";
        if (tab.IsPrivate) titleBlock.Text = "Private tab";
        header.MouseLeftButtonDown += (_, e) => TabMouseDown(tab, e);
        header.MouseMove += (_, e) => TabMouseMove(tab, e);
        header.MouseLeftButtonUp += (_, e) => TabMouseUp(tab, e);
        header.LostMouseCapture += (_, _) => TabDragCancelled(tab);
        // The event is marked handled so the right-click goes no further up once the tab menu is
        // shown.
        header.MouseRightButtonUp += (_, e) => { e.Handled = true; ShowTabMenu(tab); };
        header.MouseDown += (_, e) =>
        {
            if (e.ChangedButton == System.Windows.Input.MouseButton.Middle) CloseTab(tab);
        };
        // Both entering and leaving call ShowQrButton, which Activate also calls for every tab.
        header.MouseEnter += (_, _) => ShowQrButton(tab);
        header.MouseLeave += (_, _) => ShowQrButton(tab);

        tab.Header = header;
        tab.TitleText = titleBlock;
        tab.RefreshBadge = badge;
        ShowRefresh(tab);
        if (index < 0 || index > TabStrip.Children.Count) TabStrip.Children.Add(header);
        else TabStrip.Children.Insert(index, header);
    }

    private void Activate(BrowserTab tab)
    {
        // A tab may have moved to another window; the call goes to its owner only if the tab is
        // still alive.
        if (tab.Win != this)
        {
            if (TabAlive(tab)) tab.Win.Activate(tab);
            return;
        }
        // Switching tabs outside the layout view leaves full screen first, so the new tab does not
        // open in the old tab's full screen.
        if (_fullScreen && tab != _active && !InLayout) SetFullScreen(false);
        var previous = _active;
        _active = tab;
        // PiP is told only about a real change, not about re-activating the tab already showing.
        if (previous != tab) PipOnTabSwitch(previous, tab);
        UpdateTranslateButton();
        if (InLayout) ShowTabInLayout(tab);
        else
        {
            // Only the chosen tab's view is visible, and only its header gets the ChromeLight
            // background.
            foreach (var t in _tabs)
            {
                bool shown = t == tab;
                t.View.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
                if (t.Header != null)
                    t.Header.Background = shown
                        ? (System.Windows.Media.Brush)FindResource("ChromeLight")
                        : System.Windows.Media.Brushes.Transparent;
            }
        }
        foreach (var t in _tabs) ShowQrButton(t);
        UpdateAddressBar();
        UpdateNavButtons();
        UpdateZoomText();
        UpdateStarHere();
        UpdateAdButton();
        UpdateFillButton();
        DrawBar();
        PrivateBadge.Visibility = tab.IsPrivate ? Visibility.Visible : Visibility.Collapsed;
    }

    private void CloseTab(BrowserTab tab, bool remember = true)
    {
        if (tab.Win != this)
        {
            if (TabAlive(tab)) tab.Win.CloseTab(tab, remember);
            return;
        }
        int index = _tabs.IndexOf(tab);
        // A tab no longer in the list has already been closed, so a second call returns without
        // doing anything.
        if (index < 0) return;
        // The tab is remembered before its view is disposed, while its state can still be read.
        if (remember) RememberClosedTab(tab);
        _tabs.RemoveAt(index);
        TabStrip.Children.Remove(tab.Header);
        ForgetTabInLayout(tab);
        // The view is taken out of its parent before Dispose, so the tree never holds a disposed
        // view.
        TakeOutOfParent(tab.View);
        tab.View.Dispose();
        RefreshPickers();
        // Closing the last tab closes the whole window.
        if (_tabs.Count == 0)
        {
            _active = null;
            LogError("Closing a window: its last tab was closed.");
            CloseBrowser();
            return;
        }
        // index still points where the removed tab was, which NextTabAfterRemoval uses to choose
        // the neighbour.
        if (tab == _active) Activate(NextTabAfterRemoval(index));
    }

    private void UpdateTabTitle(BrowserTab tab)
    {
        if (tab.Win != this)
        {
            if (TabAlive(tab)) tab.Win.UpdateTabTitle(tab);
            return;
        }
        string? title = tab.View.CoreWebView2?.DocumentTitle;
        if (tab.TitleText != null)
            tab.TitleText.Text = (tab.IsPrivate && !IsPrivateWindow ? "Private: " : "") +
                                 (string.IsNullOrWhiteSpace(title) ? "New tab" : title);
        if (tab.Header != null) tab.Header.ToolTip = ContainerById(tab.ContainerId) is { } inf ? $"Container: {inf.Name}\n{title}" : title;
        LayoutTitleChanged(tab);
        string appName = IsPrivateWindow ? "Bothy (Private)" : "Bothy";
        // The window title follows only the active tab, for example "News - Bothy", or just the
        // app name when the page has no title.
        if (tab == _active)
            Title = string.IsNullOrWhiteSpace(title) ? appName : title + " - " + appName;
    }

    private void UpdateAddressBar()
    {
        UpdateSiteButton();
        // While the user is typing, the bar is left alone so a page event cannot overwrite the
        // text.
        if (AddressBar.IsKeyboardFocused) return;
        string url = _active?.View.CoreWebView2?.Source ?? "";
        // The start page shows an empty bar rather than its internal address.
        AddressBar.Text = url.StartsWith(StartUrl) ? "" : url;
    }

    private void UpdateNavButtons()
    {
        var core = _active?.View.CoreWebView2;
        BackButton.IsEnabled = core?.CanGoBack ?? false;
        ForwardButton.IsEnabled = core?.CanGoForward ?? false;
    }

    public static string ToUrl(string input)
    {
        string text = input.Trim();
        if (text.Length == 0) return StartUrl;
        if (text.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            text.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return text;
        bool looksLikeAddress = !text.Contains(' ') && (text.Contains('.') || text.StartsWith("localhost"));
        if (!looksLikeAddress) return SearchUrl + Uri.EscapeDataString(text);
        return "https://" + text;
    }

    private void AddressBar_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter) return;
        _active?.View.CoreWebView2?.Navigate(ToUrl(AddressBar.Text));
        // Clearing focus lets UpdateAddressBar write into the bar again, and focus moves to the
        // page.
        System.Windows.Input.Keyboard.ClearFocus();
        _active?.View.Focus();
    }

    /// <summary>
    /// SelectAll is queued on the dispatcher so it runs after the focus change has finished.
    /// </summary>
    private void AddressBar_GotFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e) =>
        Dispatcher.BeginInvoke(AddressBar.SelectAll);

    private void Back_Click(object sender, System.Windows.RoutedEventArgs e) { if (_active?.View.CanGoBack == true) _active.View.GoBack(); }
    private void Forward_Click(object sender, System.Windows.RoutedEventArgs e) { if (_active?.View.CanGoForward == true) _active.View.GoForward(); }
    private void Reload_Click(object sender, System.Windows.RoutedEventArgs e) => _active?.View.Reload();

    private void Home_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        _active?.View.CoreWebView2?.Navigate(HomeUrl());
    }

    /// <summary>
    /// async void as an event handler: the button does not wait, and the new start tab becomes
    /// active.
    /// </summary>
    private async void NewTab_Click(object sender, System.Windows.RoutedEventArgs e) => await NewTabAsync(StartUrl);
}
