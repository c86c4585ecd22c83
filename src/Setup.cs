using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;

namespace AlnoLio;

/// <summary>
/// First run: installs the browser into %LocalAppData%\Programs\CyvaVo Browser and puts
/// shortcuts on the Start menu and the desktop, the way any other program gets installed.
/// After that: quietly fetches a new version from the release server every six hours, and when
/// one is there, swaps it in at the next start. A bad update puts back the version that worked.
/// </summary>
internal static class Setup
{
    /// <summary>
    /// The trailing slash matters: DownloadAsync resolves each part's url against this, and without
    /// it the last segment would be replaced instead of kept.
    /// </summary>
    private const string Release = "https://api.vendor-site.example/browser/release/";
    private const string ExeName = "AlnoLio.exe";
    private const string VpnName = "cyvavo-vpn.exe";

    /// <summary>Packaged copies have their own updates: this never touches them.</summary>
    public static bool Enabled => !Profile.IsPackaged;

    /// <summary>
    /// Profile.Suffix goes into the folder, the shortcut names and the uninstall key, so copies
    /// with different suffixes keep apart.
    /// </summary>
    public static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "CyvaVo Browser" + Profile.Suffix);
    private static string InstalledExe => Path.Combine(Folder, ExeName);
    private static string NewExe => InstalledExe + ".new";
    private static string OldExe => InstalledExe + ".old";
    private static string OkFile => Path.Combine(Folder, "update-ok.txt");
    private static string SkipFile => Path.Combine(Folder, "skip-version.txt");
    private static string UninstallKey => @"Software\Microsoft\Windows\CurrentVersion\Uninstall\AlnoLio" + Profile.Suffix.Trim();
    private static string ShortcutName => "Bothy" + Profile.Suffix + ".lnk";
    private static string OldShortcutName => "CyvaVo Browser" + Profile.Suffix + ".lnk";
    private static string DemoArg => Profile.Demo ? "--demo" : "";
    /// <summary>
    /// 0.0 when the assembly carries no version, so any release above 0.0 counts as newer.
    /// </summary>
    private static Version Current => typeof(Setup).Assembly.GetName().Version ?? new Version(0, 0);
    private static string Me => Environment.ProcessPath!;

    /// <summary>True when this copy is the one that's installed (runs it, updates it, can update from it).</summary>
    public static bool RunningInstalled => string.Equals(Path.GetFullPath(Me), Path.GetFullPath(InstalledExe), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Handles setup, the installer's own commands, and finishing an update at startup.
    /// Returns true when the main window mustn't open.
    /// </summary>
    public static bool HandleStartup(string[] args)
    {
        if (!Enabled) return false;
        if (args.Contains("--uninstall")) { Uninstall(); return true; }
        // Must come before the RunningInstalled test: FinishUpdate runs from the .new file, whose
        // path isn't InstalledExe, and would otherwise start Install.
        if (args.Contains("--finish-update")) { FinishUpdate(args); return true; }
        if (!RunningInstalled) { Install(); return true; }
        return ApplyWaitingUpdate(args);
    }

    private static bool AlreadyOpen()
    {
        // Only a probe: the handle is disposed on return, so created is false only while another
        // process keeps a mutex of this name open in this session.
        using var m = new Mutex(false, "Local\\AlnoLio-" + Environment.UserName + Profile.Suffix, out var created);
        return !created;
    }

    private static void Install()
    {
        try
        {
            // Throws when no WebView2 runtime is installed; the version string itself is not used.
            CoreWebView2Environment.GetAvailableBrowserVersionString(null, null);
        }
        catch
        {
            if (MessageBox.Show(
                "Bothy needs a free Windows part called \"Microsoft Edge WebView2\", and this computer doesn't " +
                "have it yet.\n\nClick OK to open Microsoft's download page. Install it, then run this setup again.",
                "Bothy setup", MessageBoxButton.OKCancel, MessageBoxImage.Information) == MessageBoxResult.OK)
                Open("https://developer.microsoft.com/microsoft-edge/webview2/");
            return;
        }

        // Demo copies skip this check, so they install even where the owner file exists.
        if (!Profile.Demo && File.Exists(Path.Combine(DataDir, "owner-key.txt")))
        {
            MessageBox.Show("This computer has the owner's own copy of Bothy, so setup has stopped " +
                            "instead of replacing it.",
                "Bothy setup", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (MessageBox.Show(File.Exists(InstalledExe)
                ? "Put this version of Bothy on this computer, in place of the one already here?\n\n" +
                  "Your bookmarks, passwords and settings are kept."
                : "Install Bothy on this computer?\n\n" +
                  "It's installed just for you (no administrator needed), with a shortcut on your desktop and in the Start menu.",
                "Bothy setup", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

        // Asks again after each OK until no copy is open; Cancel ends setup with nothing changed.
        while (AlreadyOpen())
            if (MessageBox.Show("Bothy is open. Please close it first (if it's in the system tray by the clock, right-click it and choose Exit), then click OK.",
                    "Bothy setup", MessageBoxButton.OKCancel, MessageBoxImage.Information) != MessageBoxResult.OK) return;

        try
        {
            Directory.CreateDirectory(Folder);
            // Leftovers of an earlier install are cleared, so an old .new, a skip mark or an OK
            // file can't act on this one.
            foreach (var f in new[] { NewExe, OldExe, OkFile, SkipFile }) TryDelete(f);
            File.Copy(Me, InstalledExe, overwrite: true);
            // Task.Run keeps the await off the WPF thread, so blocking here with GetResult can't
            // deadlock on the dispatcher.
            try { Task.Run(() => GetVpnAsync()).GetAwaiter().GetResult(); }
            catch (Exception ex) { Log("Setup: VPN part not fetched yet: " + ex.Message); } // the updater gets it later
            MakeShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), ShortcutName));
            MakeShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), ShortcutName));
            WriteUninstallEntry();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Sorry, Bothy couldn't be installed:\n\n" + ex.Message, "Bothy setup", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Started only after every step above succeeded; the demo flag goes along.
        Process.Start(new ProcessStartInfo(InstalledExe, DemoArg) { UseShellExecute = false, WorkingDirectory = Folder });
    }

    private static void MakeShortcut(string path)
    {
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!)!;
        dynamic s = shell.CreateShortcut(path);
        s.TargetPath = InstalledExe;
        s.Arguments = DemoArg;
        s.WorkingDirectory = Folder;
        // ",0" picks the first icon inside the exe.
        s.IconLocation = InstalledExe + ",0";
        s.Description = "Bothy";
        s.Save();
    }

    private static void WriteUninstallEntry()
    {
        using var k = Registry.CurrentUser.CreateSubKey(UninstallKey)!;
        k.SetValue("DisplayName", "Bothy" + Profile.Suffix);
        k.SetValue("DisplayVersion", Current.ToString(3));
        k.SetValue("Publisher", "CyvaVo Commercial");
        k.SetValue("DisplayIcon", InstalledExe + ",0");
        k.SetValue("InstallLocation", Folder);
        // Trim drops the trailing space left when DemoArg is empty.
        k.SetValue("UninstallString", ("\"" + InstalledExe + "\" --uninstall " + DemoArg).Trim());
        k.SetValue("URLInfoAbout", "https://vendor-site.example");
        k.SetValue("HelpLink", "mailto:help@vendor-site.example");
        k.SetValue("NoModify", 1, RegistryValueKind.DWord);
        k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        // The value is in kilobytes: a 150 MB file of 157,286,400 bytes gives 153,600. A failure
        // here only leaves the size out.
        try { k.SetValue("EstimatedSize", (int)(new FileInfo(InstalledExe).Length / 1024), RegistryValueKind.DWord); } catch { }
    }

    private static void Uninstall()
    {
        if (MessageBox.Show("Remove Bothy from this computer?", "Remove Bothy", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        while (AlreadyOpen())
            if (MessageBox.Show("Bothy is open. Please close it first (if it's in the system tray by the clock, right-click it and choose Exit), then click OK.",
                    "Remove Bothy", MessageBoxButton.OKCancel, MessageBoxImage.Information) != MessageBoxResult.OK) return;
        // True on Yes, the answer that deletes the data folder below.
        var keepData = MessageBox.Show(
            "Also delete what Bothy keeps on this computer (bookmarks, saved passwords, history and settings)?\n\n" +
            "Choose No to keep them, so they're still there if you install it again. Anything synced to your CyvaVo " +
            "account stays in your account either way.",
            "Remove Bothy", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

        TryDelete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), ShortcutName));
        TryDelete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), ShortcutName));
        try { Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, throwOnMissingSubKey: false); } catch { }
        // Entries that register Bothy as a handler for web addresses and as a default-app candidate.
        if (!Profile.Demo)
        {
            try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\AlnoLioURL", throwOnMissingSubKey: false); } catch { }
            try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\AlnoLioHTML", throwOnMissingSubKey: false); } catch { }
            try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\Clients\StartMenuInternet\AlnoLio", throwOnMissingSubKey: false); } catch { }
            try
            {
                using var reg = Registry.CurrentUser.OpenSubKey(@"Software\RegisteredApplications", writable: true);
                reg?.DeleteValue("Bothy", throwOnMissingValue: false);
                reg?.DeleteValue("CyvaVo Browser", throwOnMissingValue: false); // left there by the older install
            }
            catch { }
        }
        // The folder is locked by this running process, so a short-lived helper process removes
        // it once this one has let go, along with the settings folder when that was asked for.
        var kept = "\"" + Folder + "\"" + (keepData ? " \"" + DataDir + "\"" : "");
        // ping -n 4 waits about three seconds, one second between its four echoes, before rmdir
        // runs; a single % is right because cmd /c runs this as a command line, not a batch file.
        var cmd = "/c ping -n 4 127.0.0.1 >nul & for %d in (" + kept + ") do rmdir /s /q %d";
        MessageBox.Show("Bothy has been removed.", "Remove Bothy", MessageBoxButton.OK, MessageBoxImage.Information);
        // Started after the message is dismissed, so the wait counts from then.
        Process.Start(new ProcessStartInfo("cmd.exe", cmd) { CreateNoWindow = true, UseShellExecute = false, WorkingDirectory = Path.GetTempPath() });
    }

    // ---------------------------------------------------------------- updates

    private sealed record Latest(string version, Part exe, Part? vpn);
    /// <summary>
    /// Lower-case names match the keys in latest.json, since System.Text.Json compares property
    /// names case-sensitively by default.
    /// </summary>
    private sealed record Part(string url, string sha256, long size);

    /// <summary>
    /// Shared by all checks and downloads; ten minutes leaves room for a whole executable on a slow
    /// line.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };

    private static async Task<Latest?> LatestAsync()
    {
        // Each check sends this copy's three-part version in the query.
        var text = await Http.GetStringAsync(Release + "latest.json?v=" + Current.ToString(3));
        return JsonSerializer.Deserialize<Latest>(text);
    }

    /// <summary>Downloads straight to this PC, checks the SHA-256, and only then keeps it.</summary>
    private static async Task DownloadAsync(Part p, string to)
    {
        var part = to + ".part";
        // ResponseHeadersRead streams the body to disk instead of holding the whole file in memory
        // first.
        using (var res = await Http.GetAsync(new Uri(new Uri(Release), p.url), HttpCompletionOption.ResponseHeadersRead))
        {
            res.EnsureSuccessStatusCode();
            await using var file = File.Create(part);
            await res.Content.CopyToAsync(file);
        }
        string actual;
        await using (var f = File.OpenRead(part))
            actual = Convert.ToHexString(await SHA256.HashDataAsync(f));
        // Both size and hash must match the manifest; case is ignored because ToHexString gives
        // upper case.
        if (new FileInfo(part).Length != p.size || !actual.Equals(p.sha256, StringComparison.OrdinalIgnoreCase))
        {
            TryDelete(part);
            throw new InvalidDataException("download didn't match (size or SHA-256)");
        }
        // Only a checked file reaches the target name; a failed transfer leaves at most the .part
        // file.
        File.Move(part, to, overwrite: true);
    }

    private static string Sha(string file)
    {
        using var f = File.OpenRead(file);
        return Convert.ToHexString(SHA256.HashData(f));
    }

    /// <summary>
    /// The VPN's own part: fetched (or refreshed) separately from the browser. When a copy is
    /// already there, the newer one waits beside it and is moved in at the next start.
    /// </summary>
    private static async Task GetVpnAsync(Latest? latest = null)
    {
        latest ??= await LatestAsync();
        // A manifest without a VPN part changes nothing.
        if (latest?.vpn is not { } vp) return;
        var cur = Path.Combine(Folder, VpnName);
        if (File.Exists(cur) && Sha(cur).Equals(vp.sha256, StringComparison.OrdinalIgnoreCase)) return;
        if (!File.Exists(cur)) { await DownloadAsync(vp, cur); return; }
        // An existing copy is never overwritten here: the new one is staged and ApplyWaitingUpdate
        // moves it in at the next start.
        var next = cur + ".new";
        // Already staged with the right hash, so there is no second download.
        if (File.Exists(next) && Sha(next).Equals(vp.sha256, StringComparison.OrdinalIgnoreCase)) return;
        await DownloadAsync(vp, next);
    }

    public static void StartChecking()
    {
        if (!Enabled || !RunningInstalled) return;
        // A DispatcherTimer ticks on the thread that created it, so this has to run on the UI
        // thread.
        var t = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromHours(6) };
        t.Tick += async (_, _) => await CheckAsync();
        t.Start();
        // The first check comes three minutes after start, then every six hours. This one runs on
        // the thread pool, not the UI thread.
        _ = Task.Delay(TimeSpan.FromMinutes(3)).ContinueWith(_ => CheckAsync());
    }

    private static int _checking;

    private static async Task CheckAsync()
    {
        // Only one check runs at a time; a tick that lands during another check just returns.
        if (Interlocked.Exchange(ref _checking, 1) == 1) return;
        try
        {
            var latest = await LatestAsync();
            if (latest is null) return;
            // The VPN part is refreshed even when the browser is already current, and its failure
            // doesn't stop the browser check.
            try { await GetVpnAsync(latest); } catch (Exception ex) { Log("Update (VPN part): " + ex.Message); }
            if (!Version.TryParse(latest.version, out var v) || v <= Current) return;
            var skip = ""; try { skip = File.ReadAllText(SkipFile).Trim(); } catch { }
            // A version marked in the skip file is not fetched again.
            if (skip == latest.version) return;

            if (File.Exists(NewExe) && Sha(NewExe).Equals(latest.exe.sha256, StringComparison.OrdinalIgnoreCase)) return;
            await DownloadAsync(latest.exe, NewExe);

            // Posted to the dispatcher because this may run on a thread-pool thread; nothing
            // happens when there is no WPF application.
            Application.Current?.Dispatcher.BeginInvoke(() => MainWindow.OnUpdateReady(latest.version));
        }
        catch (Exception ex) { Log("Update check: " + ex.Message); }
        finally { Interlocked.Exchange(ref _checking, 0); }
    }

    /// <summary>Run first thing at startup: swap a downloaded update in and start it.</summary>
    private static bool ApplyWaitingUpdate(string[] args)
    {
        if (args.Contains("--updated")) return false; // this is the new version starting up: don't loop
        // A staged VPN part is moved in before anything else; if the move fails, it stays staged
        // for the next start.
        try { var p = Path.Combine(Folder, "cyvavo-vpn.exe.new"); if (File.Exists(p)) { try { File.Move(p, Path.Combine(Folder, VpnName), true); } catch { } } } catch { }
        if (!File.Exists(NewExe))
            return false;
        if (AlreadyOpen()) return false; // two copies at once: the next one to start picks this up
        // "?" when the version can't be read, which then fails to parse, so the file is deleted.
        var waiting = VersionOf(NewExe);
        var skip = ""; try { skip = File.ReadAllText(SkipFile).Trim(); } catch { }
        // Compared as text with the skip file, which FinishUpdate fills with a three-part version,
        // so a match needs ProductVersion in that same form.
        if (waiting == skip || !Version.TryParse(waiting, out var v) || v <= Current) { TryDelete(NewExe); return false; }
        try
        {
            // The new copy sees --finish-update and runs FinishUpdate; the original arguments
            // follow, quoted.
            Process.Start(new ProcessStartInfo(NewExe, ("--finish-update " + PassOn(args)).Trim()) { UseShellExecute = false, WorkingDirectory = Folder });
            return true; // the new copy does the rest
        }
        catch (Exception e)
        {
            Log("Update start: " + e.Message);
            TryDelete(NewExe);
            return false;
        }
    }

    /// <summary>Runs as the new .new copy: waits out the old one, moves files around, starts the installed copy.</summary>
    private static void FinishUpdate(string[] args)
    {
        // Drops the flag so it isn't handed on to the installed copy.
        var rest = args.Where(a => a != "--finish-update").ToArray();
        // This process is the new version, so this is the version being installed.
        var version = Current.ToString(3);
        try
        {
            // Windows holds the old copy's running image for a moment after it's been closed.
            var giveUp = DateTime.Now.AddSeconds(30);
            // Retries every 300 ms until the file opens exclusively; after 30 seconds the filter
            // fails and the exception reaches the catch below.
            while (true)
            {
                try { using (File.Open(InstalledExe, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { } break; }
                catch when (DateTime.Now < giveUp) { Thread.Sleep(300); }
            }
            // Removed before the new copy starts, so an OK file from an earlier update can't pass
            // as this one's.
            TryDelete(OkFile);
            TryDelete(OldExe);
            // The old copy is kept as .old for the rollback below.
            File.Move(InstalledExe, OldExe);
            // Copied, not moved, because this process is running from the .new file.
            File.Copy(Me, InstalledExe);
        }
        catch (Exception ex)
        {
            Log("Update swap: " + ex.Message);
            // Puts the old copy back only when the move went through and the copy didn't.
            try { if (!File.Exists(InstalledExe) && File.Exists(OldExe)) File.Move(OldExe, InstalledExe); } catch { }
            try { File.WriteAllText(SkipFile, version); } catch { }
            StartInstalled(PassOn(rest));
            return;
        }
        // --updated stops the new copy from applying an update again and makes it write the OK
        // file.
        var fresh = StartInstalled(("--updated " + PassOn(rest)).Trim());
        // Waits up to 90 seconds, checking every 250 ms, for the OK file or for the new copy to
        // exit.
        var until = DateTime.Now.AddSeconds(90);
        while (fresh is not null && DateTime.Now < until && !File.Exists(OkFile) && !fresh.HasExited) Thread.Sleep(250);

        if (fresh is not null && File.Exists(OkFile))
        {
            // The new version has opened its window and run its first moments: from now on it is the one "Remove Bothy" lists.
            try { using var k = Registry.CurrentUser.OpenSubKey(UninstallKey, writable: true); k?.SetValue("DisplayVersion", version); } catch { }
            return;
        }

        // It never properly opened: put back what worked before, and don't offer this version again.
        Log($"Update to {version} didn't open properly; the previous version was put back.");
        // Kills the whole process tree and allows five seconds for it to end, so the files are
        // free to move back.
        try { if (fresh is not null && !fresh.HasExited) fresh.Kill(entireProcessTree: true); fresh?.WaitForExit(5000); } catch { }
        try
        {
            TryDelete(InstalledExe);
            File.Move(OldExe, InstalledExe);
            File.WriteAllText(SkipFile, version);
        }
        catch (Exception ex) { Log("Update undo: " + ex.Message); }
        StartInstalled(PassOn(rest));
    }

    private static Process? StartInstalled(string arguments)
    {
        try { return Process.Start(new ProcessStartInfo(InstalledExe, arguments) { UseShellExecute = false, WorkingDirectory = Folder }); }
        catch (Exception e) { Log("Start: " + e.Message); return null; }
    }

    /// <summary>
    /// Each argument is quoted, with its own quote marks stripped: a and b"c become "a" "bc". No
    /// arguments give an empty string.
    /// </summary>
    private static string PassOn(IEnumerable<string> args) => string.Join(" ", args.Select(a => "\"" + a.Replace("\"", "") + "\""));

    private static string VersionOf(string exe)
    {
        // Anything after + is cut: 1.5.0+abc gives 1.5.0.
        try { return FileVersionInfo.GetVersionInfo(exe).ProductVersion?.Split('+')[0] ?? "?"; } catch { return "?"; }
    }

    /// <summary>
    /// Moves any previously installed CyvaVo Browser shortcut to the new Bothy name
    /// (installs after this one already are), and refreshes the uninstaller entry.
    /// Only the name changes: the install folder and saved settings stay where they are.
    /// </summary>
    public static void RenameToBothy()
    {
        if (!RunningInstalled) return;
        try
        {
            foreach (var folder in new[] { Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                                           Environment.GetFolderPath(Environment.SpecialFolder.Programs) })
            {
                var old = Path.Combine(folder, OldShortcutName);
                if (!File.Exists(old)) continue;
                MakeShortcut(Path.Combine(folder, ShortcutName));
                TryDelete(old);
            }
            using var key = Registry.CurrentUser.OpenSubKey(UninstallKey);
            // Rewritten only when an entry exists and still carries a different name.
            if (key is not null && key.GetValue("DisplayName") as string != "Bothy" + Profile.Suffix) WriteUninstallEntry();
        }
        catch (Exception ex) { Log("Rename to Bothy: " + ex.Message); }
    }

    /// <summary>Called with the main window on screen: after an update, tells the waiting updater that this version opened OK.</summary>
    public static void ReportOpenedFine(string[] args)
    {
        if (!args.Contains("--updated")) return;
        // The OK file appears eight seconds after the window is shown.
        _ = Task.Delay(TimeSpan.FromSeconds(8)).ContinueWith(_ =>
        {
            try { File.WriteAllText(OkFile, Current.ToString(3)); } catch { }
            // The 30 seconds give FinishUpdate, which polls every 250 ms and runs from the .new
            // file, time to see the OK file and exit before both files go.
            Thread.Sleep(TimeSpan.FromSeconds(30));
            TryDelete(OkFile);
            TryDelete(NewExe);
        });
    }

    private static string DataDir => Profile.DataDir;

    private static void Log(string text)
    {
        try { Directory.CreateDirectory(DataDir); File.AppendAllText(Path.Combine(DataDir, "setup.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {text}{Environment.NewLine}"); }
        catch { }
    }

    private static void TryDelete(string f) { try { File.Delete(f); } catch { } }

    private static void Open(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
    }
}
