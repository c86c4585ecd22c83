using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;

namespace AlnoLio;

public partial class MainWindow
{
    private System.Windows.Controls.Button MakeQrButton(BrowserTab tab)
    {
        var b = new System.Windows.Controls.Button
        {
            Content = "\uED14" /* QR */, FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
            FontSize = 11, Width = 22, Height = 22, Style = (Style)FindResource("NavButton"),
            ToolTip = "QR code for this page (scan it with your phone)", Visibility = Visibility.Collapsed
        };
        // The click is marked handled so it stops at this button and doesn't bubble to the
        // elements around it.
        b.Click += (_, e) => { e.Handled = true; ShowTabQr(tab, b); };
        b.PreviewMouseLeftButtonDown += (_, e) => e.Handled = false;
        return b;
    }

    /// <summary>The tab's QR button shows while the pointer is over its tab,
    /// or while the tab is the active one.</summary>
    internal static void ShowQrButton(BrowserTab tab)
    {
        if (tab.QrButton is null || tab.Header is null) return;
        // The button shows on hover or on the active tab, and is collapsed otherwise.
        bool over = tab.Header.IsMouseOver || tab == tab.Win._active;
        tab.QrButton.Visibility = over ? Visibility.Visible : Visibility.Collapsed;
    }

    // A QR code for a web address. "M" level (about 15% recovery) because
    // it only has to scan off a screen, and the address is short.
    private static byte[] QrPng(string text, int pixelsPerModule = 10)
    {
        // Level M recovers about 15% of the code. Longer text needs a bigger code, and past the
        // largest size generation fails.
        using var gen = new QRCoder.QRCodeGenerator();
        using var data = gen.CreateQrCode(text, QRCoder.QRCodeGenerator.ECCLevel.M);
        // pixelsPerModule is the side of each square in pixels. At 10, a 25-module code is 250 px.
        return new QRCoder.PngByteQRCode(data).GetGraphic(pixelsPerModule);
    }

    private void ShowTabQr(BrowserTab tab, UIElement anchor)
    {
        // With no CoreWebView2 yet, the address is empty and gets the "not a web page" note.
        string src = tab.View.CoreWebView2?.Source ?? "";
        var body = new StackPanel { Margin = new Thickness(16, 12, 16, 14), Width = 300 };
        // Only addresses starting "http" (so http and https) get a code.
        if (!src.StartsWith("http"))
            body.Children.Add(Ui.Note("This tab isn't showing a web page, so there's nothing to scan."));
        else
        {
            byte[] png;
            // Any generation failure, such as an address over the code's capacity, becomes an
            // empty array and so the "too long" note.
            try { png = QrPng(src); } catch { png = []; }
            if (png.Length == 0)
                body.Children.Add(Ui.Note("That address is too long to fit in a QR code."));
            else
            {
                var bi = new System.Windows.Media.Imaging.BitmapImage();
                // OnLoad decodes the picture during EndInit, so the stream isn't read afterwards.
                // It must be set between BeginInit and EndInit.
                bi.BeginInit(); bi.StreamSource = new MemoryStream(png);
                bi.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad; bi.EndInit();
                body.Children.Add(new Image { Source = bi, Width = 260, Height = 260, Margin = new Thickness(0, 0, 0, 8) });
                // Children[^1] is the image added on the line above.
                System.Windows.Media.RenderOptions.SetBitmapScalingMode(body.Children[^1],
                    System.Windows.Media.BitmapScalingMode.NearestNeighbor); // crisp squares, not blur
                body.Children.Add(new TextBlock
                {
                    Text = tab.View.CoreWebView2?.DocumentTitle is { Length: > 0 } t ? t : src,
                    TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis,
                    MaxHeight = 40, Foreground = Ui.Navy, FontWeight = FontWeights.SemiBold
                });
                body.Children.Add(Ui.Note("Point your phone's camera at it to open this page on your phone."));
                body.Children.Add(Ui.Row(Ui.Btn("Save picture", () =>
                {
                    var sfd = new Microsoft.Win32.SaveFileDialog { FileName = "QR code.png",
                        Filter = "PNG picture|*.png", AddExtension = true };
                    if (sfd.ShowDialog(this) != true) return;
                    // The saved file is made afresh at 20 px per module, twice the on-screen
                    // scale.
                    try { File.WriteAllBytes(sfd.FileName, QrPng(src, 20)); }
                    catch (Exception ex) { MessageBox.Show(this, $"That picture couldn't be saved: {ex.Message}", "QR code"); }
                }, "Save a large copy of this QR code, e.g. for a leaflet or poster")));
            }
        }
        // StaysOpen false makes the popup close on a click anywhere outside it.
        var pop = new Popup
        {
            PlacementTarget = anchor, Placement = PlacementMode.Bottom, StaysOpen = false, AllowsTransparency = true,
            Child = new Border
            {
                Background = System.Windows.Media.Brushes.White,
                BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xD5, 0xDA, 0xE5)),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Margin = new Thickness(6),
                Child = body,
                Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 12, ShadowDepth = 2, Opacity = 0.25 }
            }
        };
        // The popup isn't placed in the window's element tree, so it gets its font and size set
        // here rather than inherited.
        pop.Child.SetValue(System.Windows.Documents.TextElement.FontFamilyProperty, new System.Windows.Media.FontFamily("Segoe UI"));
        pop.Child.SetValue(System.Windows.Documents.TextElement.FontSizeProperty, 14.0);
        pop.IsOpen = true;
    }

    // Keep the maximise button and the frame in step with the window state.
    private void SetUpTopBar()
    {
        StateChanged += (_, _) => ShowWindowState();
        // Also run on Loaded, so the frame and button match the state the window opens in.
        Loaded += (_, _) => ShowWindowState();
        // Windows going down isn't a vote to close.
        Application.Current.SessionEnding += (_, _) => _windowsEnding = true;
    }

    private void ShowWindowState()
    {
        bool max = WindowState == WindowState.Maximized;
        // A maximised borderless window hangs over the monitor edges by the
        // resize border, so pad it by that much while it's maximised.
        RootBorder.BorderThickness = max ? SystemParameters.WindowResizeBorderThickness : new Thickness(0);
        MaxButton.Content = max ? "\uE923" : "\uE922";
        MaxButton.ToolTip = max ? "Restore down" : "Maximise";
    }

    private void Min_Click(object sender, RoutedEventArgs e) => SystemCommands.MinimizeWindow(this);
    private void Max_Click(object sender, RoutedEventArgs e)
    {
        if (WindowState == WindowState.Maximized) SystemCommands.RestoreWindow(this);
        else SystemCommands.MaximizeWindow(this);
    }
    private void WinClose_Click(object sender, RoutedEventArgs e) => SystemCommands.CloseWindow(this);

    /// <summary>Ask before closing several tabs at once, with a checkbox to
    /// stop asking. Asks once per closing, however many tabs and windows it is.
    /// windowCount says how many windows are closing, for the wording.</summary>
    private bool OkToCloseTabs(int? tabCount = null, int windowCount = 1)
    {
        // _closeConfirmed latches, so later calls in the same closing return true without asking
        // again.
        if (_closeConfirmed || _restarting || _windowsEnding) return true;
        int n = tabCount ?? _tabs.Count;
        // Fewer than two tabs, or asking turned off, counts as confirmed.
        if (n < 2 || !S.AskBeforeClosingTabs) { _closeConfirmed = true; return true; }
        var w = Ui.MakeWindow(this, "Close the browser?", 460, 230);
        w.ResizeMode = ResizeMode.NoResize;
        var sp = new StackPanel { Margin = new Thickness(18) };
        sp.Children.Add(new TextBlock
        {
            Text = windowCount > 1 ? $"Close all {n} tabs in {windowCount} windows?" : $"Close all {n} tabs?",
            FontSize = 18, FontWeight = FontWeights.SemiBold
        });
        sp.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 10), Foreground = System.Windows.Media.Brushes.DimGray,
            Text = S.HistoryKeep == "close"
                ? "Your history is set to be deleted when the browser closes, so these tabs can't be brought back."
                : "You'll be offered your tabs back next time you open the browser."
        });
        var dont = new CheckBox { Content = "Don't ask me again", Margin = new Thickness(0, 0, 0, 12) };
        sp.Children.Add(dont);
        // ok stays false for Cancel, Esc or closing the dialog, all of which mean don't close.
        bool ok = false;
        var yes = new Button { Content = "Close all tabs", Padding = new Thickness(14, 5, 14, 5), Margin = new Thickness(0, 0, 8, 0), IsDefault = true };
        var no = new Button { Content = "Cancel", Padding = new Thickness(14, 5, 14, 5), IsCancel = true };
        yes.Click += (_, _) => { ok = true; w.Close(); };
        no.Click += (_, _) => w.Close();
        sp.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Children = { yes, no } });
        w.Content = sp;
        w.ShowDialog();
        if (!ok) return false;
        // "Don't ask" is saved only on confirming, so cancelling ignores the tick.
        if (dont.IsChecked == true) { S.AskBeforeClosingTabs = false; S.Save(); }
        _closeConfirmed = true;
        return true;
    }

    // ------------------------------------------------------------ reopening

    /// <summary>Remember a tab as it stands for reopening.</summary>
    private void RememberClosedTab(BrowserTab tab)
    {
        // Private tabs and addresses Recordable rejects are never remembered.
        if (tab.IsPrivate || !Recordable(tab.View.CoreWebView2?.Source)) return;
        RememberClosed(new ClosedThing([SavedUrl(tab)], null, false));
    }

    /// <summary>Remember a whole window, with its tabs and its place.</summary>
    private void RememberClosedWindow()
    {
        if (IsPrivateWindow) return;
        var urls = _tabs.Where(t => !t.IsPrivate).Select(t => t.View.CoreWebView2?.Source)
            .Where(Recordable).Select(u => u!).ToList();
        // A window with nothing to reopen isn't remembered.
        if (urls.Count > 0) RememberClosed(new ClosedThing(urls, PlaceString(), true));
    }

    private static void RememberClosed(ClosedThing thing)
    {
        _closedTabs.Add(thing);
        // The list is capped at 25. The 26th entry pushes out the oldest.
        if (_closedTabs.Count > 25) _closedTabs.RemoveAt(0);
    }

    private async Task ReopenClosedTabAsync()
    {
        if (_closedTabs.Count == 0) return;
        // Last closed, first reopened.
        var thing = _closedTabs[^1];
        _closedTabs.RemoveAt(_closedTabs.Count - 1);
        // A window comes back with its place. A tab reopens as a new tab on its one address.
        if (thing.IsWindow) OpenWindow(false, thing.Urls, thing.Place, null);
        else await NewNormalTabAsync(thing.Urls[0]);
    }

    /// <summary>Offer to reopen the tabs that were open last time, handed over
    /// after a restart or an update.</summary>
    private void OfferRestore(List<SavedWindow> windows)
    {
        int total = windows.Sum(w => w.Urls.Count);
        // The offer sits on the first tab, so there has to be one.
        if (total == 0 || _tabs.Count == 0 || S.HistoryKeep == "close") return;
        var first = _tabs[0];
        // _offered holds the pending offer until it is taken.
        _offered = windows;
        string what = total == 1 ? "Reopen the tab you had open last time?"
            : windows.Count > 1 ? $"Reopen the {total} tabs ({windows.Count} windows) you had open last time?"
            : $"Reopen the {total} tabs you had open last time?";
        ShowBar(first, "restore", what, new BarButton("Reopen tabs", async () =>
        {
            _offered = null;
            // In a layout, empty the first tab's box so the reopened tabs can fill it.
            if (InLayout)
            {
                var firstBox = BoxOf(first);
                if (firstBox != null) { Unbox(firstBox); ShowPicker(firstBox); _activeBox = firstBox; }
            }
            // In a layout, the reopened tabs go into the empty boxes first.
            _fillEmptyFirst = InLayout;
            List<BrowserTab> opened;
            // Tabs open one at a time, awaited, so they keep their order. finally resets
            // _fillEmptyFirst even if an open throws.
            try { opened = []; foreach (string url in windows[0].Urls) opened.Add(await NewTabAsync(url, false)); }
            finally { _fillEmptyFirst = false; }
            // Only the first saved window's layout goes into this window. The rest open as new
            // windows below.
            if (windows[0].Layout is { } lay) RestoreLayout(lay, windows[0].Boxes, opened, windows[0].BoxTabs, windows[0].Full);
            ApplyRefresh(opened, windows[0].Refresh);
            foreach (var w in windows.Skip(1)) OpenWindow(false, w.Urls, w.Place, w);
            // The blank tab that was here gives way to what was open before.
            if (_tabs.Contains(first) && (first.View.CoreWebView2?.Source ?? StartUrl).StartsWith(StartUrl))
                CloseTab(first, false);
        }));
    }

    // -------------------------------------------------------- guided first run

    private static TourStep StepByKey(string key) =>
        TourParts.SelectMany(p => p).FirstOrDefault(s => s.Key == key);

    /// <summary>Show the spotlight guide. done(true) when it's gone through to the end.</summary>
    internal void RunSpotlight(IReadOnlyList<TourStep> steps, string heading, Action<bool> done = null, bool markSeen = true)
    {
        // Only one spotlight at a time. The old one is closed even when the new list is empty.
        _spot?.Close();
        if (steps.Count == 0) return;
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
        // _spot is cleared before done runs, so done can start another spotlight.
        _spot = new Spotlight(this, steps, heading, ok => { _spot = null; done?.Invoke(ok); });
        // Every step shown counts as seen, so it doesn't come back as a tip.
        if (markSeen) _spot.StepShown += s =>
        {
            // The check keeps TipsSeen free of duplicates and skips a needless save.
            if (!S.TipsSeen.Contains(s.Key)) { S.TipsSeen.Add(s.Key); S.Save(); }
        };
        _spot.Start();
    }

    // ------------------------------------------------------------------- tour

    /// <summary>Run one part of the tour and, when it's gone through to the end,
    /// offer the next part.</summary>
    internal void StartTourPart(int part)
    {
        // Parts are numbered from 1. Anything out of range is ignored.
        if (part < 1 || part > TourParts.Length) return;
        // Saved before showing, so leaving mid-part resumes at this part.
        S.TourState = $"part:{part}";
        S.Save();
        RunSpotlight(TourParts[part - 1], $"Tour, part {part} of {TourParts.Length}: {TourPartNames[part - 1]}", finished =>
        {
            if (!finished) { S.TourState = $"part:{part}"; S.Save(); return; }
            if (part == TourParts.Length) { S.TourState = "done"; S.Save(); return; }
            // The next part is saved before the offer, so "Later" or ignoring the bubble resumes
            // there.
            S.TourState = $"part:{part + 1}"; S.Save();
            int next = part + 1;
            ShowBubble(SettingsButton, part == 1 ? "That's the main things" : "That's the end of this part",
                $"Would you like to see {TourParts[next - 1].Length} more? Next: {TourPartNames[next - 1]}.",
                new BarButton("Show me", () => StartTourPart(next)),
                new BarButton("Later", () => { }),
                new BarButton("No thanks", () => { S.TourState = "done"; S.Save(); }));
        });
    }

    /// <summary>Where the tour got to, for a button that takes it up again rather
    /// than calling it finished.</summary>
    internal string TourCarryOnLabel()
    {
        // "part:" is 5 characters, so "part:3" parses to 3. Part 1 reads as a fresh start. An
        // over-range number makes TourCarryOnOrStart do nothing.
        if (S.TourState.StartsWith("part:") && int.TryParse(S.TourState[5..], out int p) && p > 1)
            return $"Carry on the tour (part {p} of {TourParts.Length})";
        return "Take the full tour";
    }

    internal void TourCarryOnOrStart()
    {
        if (S.TourState.StartsWith("part:") && int.TryParse(S.TourState[5..], out int p) && p > 1) StartTourPart(p);
        else StartTourPart(1);
    }

    /// <summary>First run only: offer the tour once, then never again.</summary>
    private void OfferTourAtStart()
    {
        // Only an empty TourState has never been offered. It is set to "offered" before showing,
        // so the offer never returns even if ignored.
        if (S.TourState != "" || IsPrivateWindow) return;
        S.TourState = "offered"; S.Save();
        ShowBubble(null, "Welcome to Bothy", "Would you like a quick tour? 12 stops, about 2 minutes. You can stop at any time.",
            new BarButton("Start the tour", () => StartTourPart(1)),
            new BarButton("Not now", () => { S.TourState = "skipped"; S.Save(); }));
    }

    /// <summary>Quick contextual tips, one per feature, ever. A tip shows once
    /// the pointer has rested on a feature for a little while, or when some
    /// features first appear.</summary>
    private void SetUpTips()
    {
        foreach (var name in TipKeyOf.Keys)
            if (FindName(name) is FrameworkElement el)
                el.MouseEnter += (_, _) =>
                {
                    // One timer is shared by all features, so entering another feature restarts
                    // the 900 ms wait. The tick checks the pointer is still there.
                    _tipHover?.Stop();
                    _tipHover = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(900) };
                    _tipHover.Tick += (_, _) => { _tipHover?.Stop(); if (el.IsMouseOver) MaybeTip(TipKeyOf[name], el); };
                    _tipHover.Start();
                };
        foreach (var name in TipKeyOf.Keys)
            if (FindName(name) is FrameworkElement el)
                el.MouseLeave += (_, _) => _tipHover?.Stop();

        // These also tip when they appear, not only on hover.
        TranslateButton.IsVisibleChanged += (_, _) => { if (TranslateButton.IsVisible) MaybeTip("translate", TranslateButton); };
        FillButton.IsVisibleChanged += (_, _) => { if (FillButton.IsVisible) MaybeTip("autofill", FillButton); };
        SideStrip.IsVisibleChanged += (_, _) => { if (SideStrip.IsVisible) MaybeTip("side", SideStrip); };
    }

    private void MaybeTip(string key, FrameworkElement near)
    {
        // No tips until the tour offer is answered, or while a spotlight or bubble is up or the
        // window is inactive.
        if (!S.Tips || S.TourState is "" or "offered" || S.TipsSeen.Contains(key) || _spot != null || _bubble != null || !IsActive) return;
        // At most one tip every 90 seconds.
        if (DateTime.Now - _lastTip < TimeSpan.FromSeconds(90)) return;  // not a constant drum
        var step = StepByKey(key);
        if (step == null) return;
        _lastTip = DateTime.Now;
        // A tip counts as seen when shown, whatever button closes it.
        S.TipsSeen.Add(key); S.Save();
        ShowBubble(near, "Tip: " + step.Title, step.Text,
            new BarButton("Got it", () => { }),
            new BarButton("More in Help", () => OpenHelp(step.Title)),
            new BarButton("No more tips", () => { S.Tips = false; S.Save(); }));
    }

    /// <summary>A bubble drawn against the browser's own window, that moves and
    /// closes with it and never takes the focus. Closes by itself after twenty
    /// seconds for a tip, or two minutes otherwise.</summary>
    internal void ShowBubble(FrameworkElement near, string title, string text, params BarButton[] buttons)
    {
        // One bubble at a time.
        _bubble?.Close();
        var w = new Window { WindowStyle = WindowStyle.None, AllowsTransparency = true,
            Background = System.Windows.Media.Brushes.Transparent, ShowInTaskbar = false,
            Owner = this, SizeToContent = SizeToContent.WidthAndHeight, ShowActivated = false, ResizeMode = ResizeMode.NoResize };
        var card = Spotlight.MakeCard(title, text, null, out var cardButtons);
        // The first button is the main one. Every button closes the bubble before running its
        // action.
        foreach (var b in buttons) { var bb = Spotlight.CardButton(b.Label, b == buttons[0]); bb.Click += (_, _) => { w.Close(); b.Do(); }; cardButtons.Children.Add(bb); }
        // A close button at the corner, like the other surfaces have.
        var xclose = new Button { Content = "×", FontSize = 16, Width = 26, Height = 26, Background = System.Windows.Media.Brushes.Transparent,
            BorderThickness = new Thickness(0), Cursor = System.Windows.Input.Cursors.Hand, HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top, ToolTip = "Close" };
        xclose.Click += (_, _) => w.Close();
        w.Content = new Grid { Margin = new Thickness(8), Children = { card, xclose } };
        // The bubble sizes to its content, so it is placed once drawn and again on each size
        // change.
        w.ContentRendered += (_, _) => PlaceBubble(near);
        w.SizeChanged += (_, _) => PlaceBubble(near);
        EventHandler moved = (_, _) => PlaceBubble(near);
        LocationChanged += moved;
        SizeChangedEventHandler resized = (_, _) => PlaceBubble(near);
        SizeChanged += resized;
        // Unhooked on close, so the main window's events stop moving a closed bubble.
        w.Closed += (_, _) => { LocationChanged -= moved; SizeChanged -= resized; _bubble = null; };
        _bubble = w;
        w.Show();
        // MaybeTip's titles start "Tip: ", which picks the shorter 20-second life.
        var auto = new DispatcherTimer { Interval = TimeSpan.FromSeconds(title.StartsWith("Tip") ? 20 : 120) };
        // If the bubble was already closed or replaced, _bubble differs and nothing happens.
        auto.Tick += (_, _) => { auto.Stop(); if (_bubble == w) w.Close(); };
        auto.Start();
    }

    // --------------------------------------------------------- shared settings UI

    private void AddTourSettings(StackPanel sp)
    {
        sp.Children.Add(Ui.Heading("Tour and Help"));
        sp.Children.Add(Ui.Row(Ui.Btn(TourCarryOnLabel(), () => { CloseSettingsWindows(); TourCarryOnOrStart(); }),
            Ui.Btn("Start the tour from the beginning", () => { CloseSettingsWindows(); StartTourPart(1); }),
            Ui.Btn("Open Help (F1)", () => OpenHelp())));
        var tips = new CheckBox { Content = "Show a tip the first time I come near a feature", IsChecked = S.Tips, Margin = new Thickness(0, 4, 0, 4) };
        tips.Checked += (_, _) => { S.Tips = true; S.Save(); };
        tips.Unchecked += (_, _) => { S.Tips = false; S.Save(); };
        sp.Children.Add(tips);
        // Setting IsChecked raises Checked, which saves S.Tips again.
        sp.Children.Add(Ui.Row(Ui.Btn("Show the tips again", () => { S.TipsSeen.Clear(); S.Tips = true; S.Save(); tips.IsChecked = true; })));
    }
}
