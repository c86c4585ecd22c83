using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;

namespace AlnoLio;

// Where the session, placement and heartbeat are kept, links from other copies, the VPN's
// countries, and the shared state of sync.
public partial class MainWindow
{
    static string SessionFile => Path.Combine(DataDir, "session.dat");      // DPAPI: the pages say where you've been
    static string PingFile => Path.Combine(DataDir, "ping.txt");            // the clock hour of the last heartbeat
    static string PlaceFile => Path.Combine(DataDir, "placement.txt");      // one line per window
    static string VpnChoiceFile => Path.Combine(DataDir, "vpn-choice.txt"); // the chosen country's code, or "off"
    /// <summary>
    /// One client reused for every heartbeat. A request that takes longer than 20 s is cancelled.
    /// </summary>
    static readonly HttpClient PingHttp = new() { Timeout = TimeSpan.FromSeconds(20) };

    // The default-browser registration's names (Setup removes the same keys on uninstall).
    const string ProgUrl = "AlnoLioURL";
    const string ProgHtml = "AlnoLioHTML";
    const string AppKey = @"Software\Clients\StartMenuInternet\AlnoLio";

    static List<SavedWindow>? _offered;                 // last time's pages, offered on the "Reopen tabs" bar
    static readonly List<ClosedThing> _closedTabs = new(); // Ctrl+Shift+T, newest last
    bool _closeConfirmed;                               // this close was already agreed to

    // ---- VPN ----
    static Country? _vpn;       // the country in use this run; null = off
    static Process? _tunnel;    // the VPN helper carrying it
    static string VpnExe => Path.Combine(Setup.Folder, "cyvavo-vpn.exe");

    /// <summary>The countries the VPN offers; the helper listens for each on its own loopback port.</summary>
    static readonly Country[] Countries = { new("US", "USA", 10801), new("UK", "UK", 10802) };

    /// <summary>A country the account pays for but whose settings aren't on this computer yet:
    /// fetched from the account. False (nothing changes) if the plan doesn't include it.</summary>
    async Task<bool> SetUpCustomerVpnAsync(string code)
    {
        await RefreshAccountAsync();
        // Both the VPN flag and a ready entry for this exact code are required. Otherwise the
        // person is sent to upgrade and no file is written.
        if (_account?.vpn != true || !_account.countries.Any(c => c.code == code && c.ready))
        {
            await UpgradeAsync("vpn");
            return false;
        }
        try
        {
            string conf = Str(await CallAccount("/vpn/config", new { code }), "conf");
            // An empty answer counts as a failure, so an empty .conf never replaces a working one.
            if (conf.Length == 0) throw new InvalidOperationException("The VPN's settings didn't arrive. Please try again.");
            Directory.CreateDirectory(VpnDir);
            // One file per country, named by its code, overwriting any earlier copy.
            File.WriteAllText(Path.Combine(VpnDir, code + ".conf"), conf);
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "The VPN couldn't be set up: " + ex.Message, "VPN");
            return false;
        }
    }

    /// <summary>The shop's thank-you page: ask the account what is paid for now, so the plan (and
    /// its VPN countries) shows at once. Nothing is switched on here; the account says what is.</summary>
    void OnPaymentFinished(BrowserTab tab) => _ = PaymentFinishedAsync(tab);

    async Task PaymentFinishedAsync(BrowserTab tab)
    {
        await RefreshAccountAsync();
        SetUpVpnButton();
        // The refresh awaits the network and the tab may have closed meanwhile. The VPN button is
        // still updated, but the bar needs a live tab.
        if (!TabAlive(tab)) return;
        ShowBar(tab, "paid", _account?.live == true
            ? $"Thank you. {_account.planName} is on now."
            : "Thank you. Your plan starts as soon as the payment is confirmed; that can take a few minutes.");
    }

    // ---- links from another copy ----

    /// <summary>A link handed over from another start: it opens in a new tab of a normal window, which
    /// comes to the front so the person sees it (the callers always ask for a fresh tab).</summary>
    async Task OpenHandedOverLink(string url, bool fresh) => (await NewNormalTabAsync(url)).Win.BringForward();

    /// <summary>Links from the pipe (the older listener): as the newer one does, each in a fresh tab,
    /// and none just brings the browser forward.</summary>
    static void OpenHandedOverLinks(List<string> links)
    {
        // With no window yet there is nowhere to open the links, so they are dropped.
        if (Host is not { } w) return;
        if (links.Count == 0) { w.BringForward(); return; }
        // The links are not awaited: each starts opening without waiting for the previous tab.
        foreach (var u in links) _ = w.OpenHandedOverLink(u, true);
    }

    /// <summary>The start page's tiles are the bookmarks: bring in the synced ones when a window opens.</summary>
    Task FetchCloudTiles() => SyncNowAsync(false);

    // ---- sync ----
    static bool _syncing;                   // a round is running
    static DispatcherTimer? _syncSoon;      // a round shortly after a vault change
    static DispatcherTimer? _syncEvery;     // the five-minute round
    static bool _syncUnlockOffered;         // the unlock bar is up somewhere
    static string SyncStatus = "";          // what the last round said, for the settings

    // The older sync settings panel: its buttons.
    private sealed partial class SyncPanel
    {
        /// <summary>
        /// Refresh runs only after the round finishes, so the panel shows its outcome.
        /// </summary>
        internal async void TurnOnSync() { await Owner.TurnOnSyncAsync(Dialog); Refresh(); }
        internal async void SyncNow() { await Owner.SyncNowAsync(true); Refresh(); }
        internal async void DeleteSyncedCopy() { await Owner.DeleteSyncedCopyAsync(Dialog); Refresh(); }
    }
}
