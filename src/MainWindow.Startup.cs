using System.Collections;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Speech.Synthesis;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using NAudio.CoreAudioApi;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using NAudio.Wave;

namespace AlnoLio;

public partial class MainWindow
{
    // Each Windows user (and each profile) gets its own pipe - so opening an address
    // lands in that person's own running copy.
    static string PipeName => "AlnoLio-" + Environment.UserName + Profile.Suffix.Trim();

    /// <summary>The addresses on a command line - a file that exists (as its file://
    /// address) or a web address. Switches ("--x") are for us.</summary>
    internal static List<string> LinksFrom(IEnumerable<string> args)
    {
        var links = new List<string>();
        bool skipNext = false;
        foreach (var a in args)
        {
            // The value after "--after" is skipped here, so "--after 5" never turns "5" into a
            // file link, even when a file of that name exists.
            if (skipNext) { skipNext = false; continue; }
            if (a == "--after") { skipNext = true; continue; }                         // takes a value of its own
            if (a.StartsWith("--") || a.Length == 0) continue;
            if (a.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || a.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                links.Add(a);
            else if (File.Exists(a))
                links.Add(new Uri(Path.GetFullPath(a)).AbsoluteUri);
        }
        return links;
    }

    /// <summary>A copy is already running: send it the addresses and leave. True if somebody took it.</summary>
    internal static bool HandOverToRunningCopy(List<string> links)
    {
        try
        {
            using var pipe = new System.IO.Pipes.NamedPipeClientStream(".", PipeName, System.IO.Pipes.PipeDirection.Out);
            // Waits at most 800 ms for a running copy's listener. No pipe or a timeout throws into
            // the catch, and the false makes this process start on its own.
            pipe.Connect(800);
            var data = System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(links));
            pipe.Write(data);
            // True means the bytes were written, not that the other copy opened them.
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Runs on a pool thread for the life of the process. Each pass makes a fresh server, serves
    /// one client and disposes it. Any failure waits 500 ms and listens again, so one bad message
    /// never ends the loop.
    /// </summary>
    static void ListenForLinks() => Task.Run(async () =>
    {
        while (true)
        {
            try
            {
                using var pipe = new System.IO.Pipes.NamedPipeServerStream(PipeName,
                    System.IO.Pipes.PipeDirection.In, System.IO.Pipes.NamedPipeServerStream.MaxAllowedServerInstances,
                    System.IO.Pipes.PipeTransmissionMode.Byte, System.IO.Pipes.PipeOptions.Asynchronous);
                await pipe.WaitForConnectionAsync();
                using var ms = new MemoryStream();
                // Reads until the client disposes its end, so one connection carries exactly one
                // JSON list.
                await pipe.CopyToAsync(ms);
                // A JSON "null" gives a null list, which the Count test below treats like an empty
                // one and just brings the window forward.
                var list = JsonSerializer.Deserialize<List<string>>(System.Text.Encoding.UTF8.GetString(ms.ToArray()));
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // Only the first open MainWindow gets the addresses. With none open they are
                    // dropped.
                    var win = Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
                    if (win == null) return;
                    if (list is { Count: > 0 })
                    {
                        foreach (var u in list) _ = win.OpenHandedOverLink(u, true);    // fresh tabs - what click and search do with the new-tab setting
                        return;
                    }
                    // No address - just bring the running copy to the front (e.g. relaunching it straight away).
                    if (win.WindowState == WindowState.Minimized) win.WindowState = System.Windows.WindowState.Normal;
                    win.Activate();
                });
            }
            catch { await Task.Delay(500); }
        }
    });

    /// <summary>The address to show: the start page, or whatever page the person asked for.</summary>
    static string HomeUrl()
    {
        // "page" with a home page that isn't an absolute URI, such as an empty one or one with no
        // scheme, falls back to the start page.
        if (S.OpenWith == "page" && Uri.TryCreate(S.HomePage, UriKind.Absolute, out _))
            return S.HomePage;
        return StartUrl;
    }

    // ============================ keeping the previous pages =======================

    /// <summary>Saves every window's pages, so they can be put back the next time the
    /// browser is opened.</summary>
    static void SaveSession()
    {
        // Shutting down to install an update: keep the pages we have - the closing
        // windows would save a blank session over them.
        if (_appEnding) return;
        if (S.HistoryKeep == "close") { try { File.Delete(SessionFile); } catch { } return; } // last time's saving is not wanted
        var windows = WindowsNow(false);
        if (windows == null) return;                     // nothing to keep
        if (_offered != null && windows.Count == 0) return;  // they chose to drop the offered pages - keep them saved
        // A failed write is swallowed, and the file from last time stays as it was.
        try { Protected.Write(SessionFile, JsonSerializer.Serialize(windows)); } catch { }
    }

    /// <summary>The pages saved last time, each window's on its own - or empty.</summary>
    static List<SavedWindow> LastSession() => ReadSavedWindows(Protected.Read(SessionFile));

    /// <summary>Opens the first window with its saved tabs first; every other window the same.</summary>
    async Task OpenFirstTabsAsync()
    {
        var windows = PagesToReopen();
        // With nothing to reopen, the addresses from the command line make up the first window,
        // and the restore path below is skipped.
        if (windows.Count == 0 && LinksToOpen.Count > 0)
            windows = new List<SavedWindow> { new() { Urls = LinksToOpen.ToList() } };
        // The restore setting: open last time's pages, or offer them (the home page when
        // off). With somewhere else picked, the whole restore path is skipped.
        var offer = new List<SavedWindow>();
        if (windows.Count == 0 && S.HistoryKeep != "close")
        {
            if (S.OpenWith == "last") windows = LastSession();
            else offer = LastSession();
        }
        // Placement goes on before any tab opens, so the first window takes its saved size and
        // position.
        if (windows.Count > 0 && windows[0].Place != null)
            ApplyPlacement(windows[0].Place);
        var first = windows.Count > 0 ? windows[0].Urls : new List<string>();
        if (first.Count == 0) first = new List<string> { HomeUrl() };
        var opened = new List<BrowserTab>();
        // Tabs open one at a time and inactive, so the opened list matches the saved order.
        // RestoreLayout and ApplyRefresh rely on that order.
        foreach (var u in first) opened.Add(await NewTabAsync(u, makeActive: false));
        if (windows.Count > 0) RestoreLayout(windows[0].Layout, windows[0].Boxes, opened, windows[0].BoxTabs, windows[0].Full);
        if (windows.Count > 0) ApplyRefresh(opened, windows[0].Refresh);
        if (!InLayout) RestoreLayout(SavedLayoutShape(), null, opened, null, null);
        // Other windows open only after the first is filled.
        foreach (var w in windows.Skip(1)) OpenWindow(false, w.Urls, w.Place, w);
        OfferRestore(offer);
    }

    // ======================= one heartbeat an hour ===========================

    static void StartUserCount()
    {
        // Ticks every 5 minutes, but the hour key in PingIfDueAsync is the real limit. The short
        // interval catches a new hour within 5 minutes, and the direct call checks at startup.
        var t = new DispatcherTimer { Interval = TimeSpan.FromMinutes(5) };
        t.Tick += async (_, _) => await PingIfDueAsync();
        t.Start();
        _ = PingIfDueAsync();
    }

    static async Task PingIfDueAsync()
    {
        if (!S.CountUsers || Profile.Demo) return;                      // send nothing unless allowed
        // Local time to the hour: 13:05 and 13:55 share a key, and 14:00 starts a new one.
        var hour = DateTime.Now.ToString("yyyy-MM-ddTHH");              // the clock hour - one heartbeat an hour, not one an instant
        string last = "";
        try { last = File.ReadAllText(PingFile).Trim(); } catch { }
        if (last == hour) return;                                       // already heard this hour
        // A missing or unreadable file leaves last empty, so the very first heartbeat counts as
        // the first of its day.
        var firstToday = !last.StartsWith(DateTime.Now.ToString("yyyy-MM-dd"));   // every first heartbeat of a day is a new user
        var today = DateTime.Now.ToString("yyyy-MM-dd");
        // Captured before the await - counts added while this hour's send is in flight are carried, not dropped
        long sentBlocked = AdC.PendBlocked, sentThrough = AdC.PendThrough, sentSeen = AdC.PendSeen;
        var abUser = S.AdBlock && AdC.OnDay != today;                  // someone who had it on, just now - only the first time each day
        var body = JsonSerializer.Serialize(new
        {
            version = typeof(MainWindow).Assembly.GetName().Version?.ToString(3),
            firstToday,
            demo = false,
            adblock = new { on = S.AdBlock, fromUsers = abUser, blocked = sentBlocked, wentThrough = sentThrough, seen = sentSeen },
        });
        try
        {
            var res = await PingHttp.PostAsync("https://api.stats-host.example/api/browser/ping", new StringContent(body, Encoding.UTF8, "application/json"));
            if (!res.IsSuccessStatusCode) return;                       // not this time - the next hour has another go
            Directory.CreateDirectory(DataDir);
            // The hour is written only after a success status. A failed send leaves the file
            // alone, so the next 5-minute tick tries again.
            File.WriteAllText(PingFile, hour);
            // Forget what was sent - and only then: a send that fails doesn't lose the counts
            AdC.PendBlocked -= sentBlocked; AdC.PendThrough -= sentThrough; AdC.PendSeen -= sentSeen;
            // OnDay moves only on success, so fromUsers stays true on every try until one goes
            // through that day.
            if (abUser) AdC.OnDay = today;
            SaveAdCountsNow();
        }
        catch { }                                                       // no internet - the next hour has another go
    }

    // ===================== make this the default browser ===================

    /// <summary>Is Bothy what opens an address?</summary>
    internal static bool IsDefaultBrowser()
    {
        var p = Profile.HttpsAppName();
        if (p.StartsWith("Bothy") || p.StartsWith("CyvaVo Browser")) return true;
        // The UserChoiceLatest key decides when it holds a ProgId. Only when it is absent or empty
        // does the older UserChoice key decide.
        using (var uc = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\https\UserChoiceLatest\ProgId"))
        {
            var p2 = uc?.GetValue("ProgId") as string;
            if (p2 != null && p2.Length > 0) return p2 == ProgUrl;
        }
        using var choice = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\https\UserChoice");
        return (choice?.GetValue("ProgId") as string) == ProgUrl;
    }

    /// <summary>Writes our part by hand - the same keys every browser has since Vista.
    /// It's per person, so it asks no administrator and never touches anyone else's
    /// choice. Windows still has the last word - the Default apps page is opened after
    /// this, for that.</summary>
    static void RegisterAsBrowser()
    {
        var exe = Environment.ProcessPath!;
        // "%1" is quoted so an address or path with spaces reaches the program as one argument.
        var open = $"\"{exe}\" \"%1\"";
        void Prog(string id, string name, bool isUrl)
        {
            using var k = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + id);
            k.SetValue("", name);
            // An empty "URL Protocol" value marks the class as a scheme handler. The page class
            // serves files and gets none.
            if (isUrl) k.SetValue("URL Protocol", "");
            using (var ic = k.CreateSubKey(@"DefaultIcon")) ic!.SetValue("", $"\"{exe}\",0");
            using (var sc = k.CreateSubKey(@"shell\open\command")) sc!.SetValue("", open);
        }
        Prog(ProgUrl, "Bothy web address", true);
        Prog(ProgHtml, "Bothy web page", false);

        using (var c = Registry.CurrentUser.CreateSubKey(AppKey))
        {
            c.SetValue("", "Bothy");
            using (var ic = c.CreateSubKey(@"DefaultIcon")) ic!.SetValue("", $"\"{exe}\",0");
            using (var sc = c.CreateSubKey(@"shell\open\command")) sc!.SetValue("", $"\"{exe}\"");
            using var cap = c.CreateSubKey(@"Capabilities");
            cap!.SetValue("ApplicationName", "Bothy");
            cap.SetValue("ApplicationDescription", "Private browsing, made simple. Made by CyvaVo Commercial.");
            cap.SetValue("ApplicationIcon", $"\"{exe}\",0");
            using (var ua = cap.CreateSubKey(@"URLAssociations")) { ua!.SetValue("http", ProgUrl); ua.SetValue("https", ProgUrl); }
            using (var fa = cap.CreateSubKey(@"FileAssociations")) { fa!.SetValue(".htm", ProgHtml); fa.SetValue(".html", ProgHtml); }
            using var sm = cap.CreateSubKey(@"StartMenu");
            sm!.SetValue("StartMenuInternet", @"AlnoLio");
        }
        using (var ra = Registry.CurrentUser.CreateSubKey(@"Software\RegisteredApplications"))
        {
            // The entry points at the Capabilities key written above. That is what lists the
            // program on the Default apps page.
            ra!.SetValue("Bothy", @"Software\Clients\StartMenuInternet\AlnoLio\Capabilities");
            // With false, no error is raised when the value isn't there.
            ra.DeleteValue("CyvaVo Browser", false);                  // tidy the old name out, if we'd ever put it there
        }
        SHChangeNotify(0x08000000 /* SHCNE_ASSOCCHANGED */, 0, IntPtr.Zero, IntPtr.Zero);  // so the change shows up in the picker *now*
    }

    void MakeDefaultBrowser()
    {
        // A packaged copy writes no registry keys and only opens the Settings page.
        if (!Profile.IsPackaged)
        {
            try { RegisterAsBrowser(); }
            catch (Exception e) { MessageBox.Show(this, $"Windows didn't allow it: {e.Message}", "Default browser"); return; }
        }
        MessageBox.Show(this,
            "Windows will now open its Default apps page for Bothy.\n\n" +
            "Click \"Set default\" at the top of that page (on older Windows: click the Web browser and pick Bothy).",
            "Make Bothy your default");
        // The packaged copy has its own programs list - the Default apps page's deep link
        // takes the package's AUMID ("<PackageFamilyName>!<App Id>")
        string? fam = Profile.PackageFamily();
        string url = fam != null
            ? $"ms-settings:defaultapps?registeredAUMID={Uri.EscapeDataString(fam + "!AlnoLio")}"
            : "ms-settings:defaultapps?registeredAppUser=Bothy";
        // If the deep link won't launch, the plain Default apps page opens instead. A failure
        // there is not caught.
        try { Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true }); }
        catch { Process.Start(new ProcessStartInfo { FileName = "ms-settings:defaultapps", UseShellExecute = true }); }
    }
}
