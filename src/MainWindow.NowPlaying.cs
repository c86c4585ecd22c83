using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace AlnoLio;

// Picture-in-picture state and the now-playing card in the side bar.
public partial class MainWindow
{
    /// <summary>Page script (pip.js): tells the browser when the page's video enters or leaves
    /// picture-in-picture, and puts a "⧉ Pop out" button on videos.</summary>
    static readonly Lazy<string> PipScript = new(() =>
    {
        using var s = typeof(MainWindow).Assembly.GetManifestResourceStream("pip.js")!;
        return new StreamReader(s).ReadToEnd();
    });

    static readonly HashSet<BrowserTab> _pipTabs = new();
    static DispatcherTimer? _pipWatch;
    static Rect? _pipLast;

    // The tab whose video the card plays; one card for all windows.
    static BrowserTab? _nowTab;
    DispatcherTimer? _nowTimer;
    TextBlock? _nowTitle;
    Button? _nowPlay;

    // The video's element, found as PopOutVideoAsync finds it.
    const string NowVideoJs = "(() => { const vs = [...document.querySelectorAll('video')].filter(v => v.readyState > 0 || v.currentSrc); return document.pictureInPictureElement || vs.find(v => !v.paused) || vs.sort((a, b) => b.clientWidth * b.clientHeight - a.clientWidth * a.clientHeight)[0] || null; })()";

    /// <summary>The card: what plays (click: go to its tab), play/pause, and stop.</summary>
    void BuildNowCard()
    {
        _nowTitle = new TextBlock
        {
            FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 0, 0, 6), Cursor = System.Windows.Input.Cursors.Hand, ToolTip = "Go to its tab",
        };
        _nowTitle.MouseLeftButtonUp += (_, _) => { if (_nowTab is { } t && TabAlive(t)) FocusTab(t); };
        _nowPlay = Ui.Btn("⏸ Pause", () => _ = NowPlayPauseAsync(), "Play or pause the video");
        NowHost.Children.Add(new TextBlock { Text = "🎵 Now playing", Foreground = Ui.Muted, FontSize = 11 });
        NowHost.Children.Add(_nowTitle);
        NowHost.Children.Add(Ui.Row(_nowPlay, Ui.Btn("⏹ Stop", () => CloseNowPlaying(stop: true), "Stop the video and close this card")));
    }

    async Task NowPlayPauseAsync()
    {
        if (_nowTab is not { } tab || !TabAlive(tab)) { CloseNowPlaying(stop: false); return; }
        await PageEval(tab.View.CoreWebView2, "(() => { const v = " + NowVideoJs + "; if (v) { if (v.paused) v.play().catch(() => {}); else v.pause(); } return 1; })()", gesture: true);
        NowTick(null, EventArgs.Empty);
    }

    /// <summary>Every 1.5 s: the card shows the tab's title and whether its video plays; a closed tab closes it.</summary>
    async void NowTick(object? s, EventArgs e)
    {
        var tab = _nowTab;
        if (tab == null || !TabAlive(tab)) { CloseNowPlaying(stop: false); return; }
        string title = "";
        try { title = tab.View.CoreWebView2?.DocumentTitle ?? ""; } catch { }
        bool playing = await IsPlayingAsync(tab);
        if (_nowTitle != null) _nowTitle.Text = title.Length > 0 ? title : "Video";
        if (_nowPlay != null) _nowPlay.Content = playing ? "⏸ Pause" : "▶ Play";
    }
}
