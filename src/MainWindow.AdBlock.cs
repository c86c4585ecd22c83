using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Threading;
using AlnoLio.AdBlock;
using Microsoft.Web.WebView2.Core;

namespace AlnoLio;

// The ad blocker joined to the browser: lists fetched and compiled, each tab wired, counts kept.
public partial class MainWindow
{
    static FilterEngine? _adEngine;                  // swapped whole on each rebuild
    static bool _adHasCosmetic;
    static string _adBuiltWith = "";           // which lists the engine holds
    static readonly Dictionary<string, string> _adPageCache = new();
    static readonly SemaphoreSlim _adGate = new(1, 1);
    static bool _adCountsDirty;
    static readonly IFormatProvider UkNum = new CultureInfo("en-GB");
    static readonly HttpClient AdHttp = new() { Timeout = TimeSpan.FromMinutes(2) };
    static readonly HttpClient ReportHttp = new() { Timeout = TimeSpan.FromSeconds(20) };
    bool _adButtonQueued, _adWatchingWidth;

    static string AdDir => Path.Combine(DataDir, "adblock");
    static string AdMetaFile => Path.Combine(AdDir, "lists.json");
    static string AdCountsFile => Path.Combine(DataDir, "adblock-counts.json");

    static readonly AdCounts AdC = ReadJsonFile<AdCounts>(AdCountsFile) ?? new AdCounts();

    // The page script: element hiding and scriptlets, asking the AdBridge host object.
    static readonly Lazy<string> AdPageScript = new(() =>
        new StreamReader(typeof(MainWindow).Assembly.GetManifestResourceStream("adblock-page.js")!).ReadToEnd());

    static readonly AdList[] AdLists =
    [
        new("EasyList", "https://easylist.to/easylist/easylist.txt", false),
        new("EasyPrivacy", "https://easylist.to/easylist/easyprivacy.txt", false),
        new("uBlock filters", "https://ublockorigin.github.io/uAssets/filters/filters.txt", false),
        new("uBlock privacy", "https://ublockorigin.github.io/uAssets/filters/privacy.txt", false),
        new("uBlock unbreak", "https://ublockorigin.github.io/uAssets/filters/unbreak.txt", false),
        new("uBlock quick fixes", "https://ublockorigin.github.io/uAssets/filters/quick-fixes.txt", false),
        new("EasyList annoyances", "https://secure.fanboy.co.nz/fanboy-annoyance.txt", true),
        new("uBlock annoyances", "https://ublockorigin.github.io/uAssets/filters/annoyances.txt", true),
    ];

    static IEnumerable<AdList> AdListsWanted() => AdLists.Where(l => !l.Annoyance || S.AdAnnoyances);
    static string AdListFile(AdList l) => Path.Combine(AdDir, Regex.Replace(l.Name.ToLowerInvariant(), "[^a-z0-9]+", "-") + ".txt");
    // uBO's own lists may use trusted scriptlets and !#include; the others may not
    static bool AdListIsUbo(AdList l) => l.Url.StartsWith("https://ublockorigin.github.io/");

    static T? ReadJsonFile<T>(string path) where T : class
    {
        try { return JsonSerializer.Deserialize<T>(File.ReadAllText(path)); } catch { return null; }
    }

    // At start: the engine from the lists on disk at once, then fresh lists when due; counts kept on disk.
    static void StartAdBlock()
    {
        _ = Task.Run(() => UpdateAdListsAsync(false));
        var save = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        save.Tick += (_, _) => { if (_adCountsDirty) SaveAdCountsNow(); };
        save.Start();
        var lists = new DispatcherTimer { Interval = TimeSpan.FromHours(3) };   // each list is fetched at most once in 23 hours
        lists.Tick += (_, _) => _ = Task.Run(() => UpdateAdListsAsync(false));
        lists.Start();
    }

    static void SaveAdCountsNow()
    {
        try
        {
            Directory.CreateDirectory(DataDir);
            File.WriteAllText(AdCountsFile, JsonSerializer.Serialize(AdC));
            _adCountsDirty = false;
        }
        catch (Exception ex) { LogError("ad counts: " + ex.Message); }
    }

    static void RollAdDay()
    {
        string today = DateTime.Now.ToString("yyyy-MM-dd");
        if (AdC.Day == today) return;
        AdC.Day = today; AdC.Today = 0; _adCountsDirty = true;
    }

    // When the lists were last checked with their servers; null before the first download.
    static DateTime? AdListsUpdated()
    {
        var meta = ReadJsonFile<Dictionary<string, AdMeta>>(AdMetaFile);
        var mine = AdLists.Where(l => File.Exists(AdListFile(l)) && meta != null && meta.ContainsKey(l.Url)).Select(l => meta![l.Url].Checked).ToList();
        return mine.Count == 0 ? null : mine.Max().ToLocalTime();
    }

    // Fetch the lists that are due (all of them when forced) and rebuild the engine when anything changed.
    // The rule count on success; 0 when a forced update couldn't reach every list.
    static Task<int> UpdateAdListsAsync(bool force) => Task.Run(async () =>   // compiling ~100k rules stays off the UI thread
    {
        await _adGate.WaitAsync();
        try
        {
            Directory.CreateDirectory(AdDir);
            var meta = ReadJsonFile<Dictionary<string, AdMeta>>(AdMetaFile) ?? new();
            var wanted = AdListsWanted().ToList();
            string key = string.Join("|", wanted.Select(l => l.Url));
            if (_adEngine == null || _adBuiltWith != key) BuildAdEngine(wanted, key);   // what's on disk first, so blocking starts at once
            var started = DateTime.UtcNow;
            var fetch = new AdListFetch { meta = meta, force = force };
            bool changed = false;
            foreach (var l in wanted)
                if (await fetch.UpdateListAsync(l.Url, AdListFile(l), AdListIsUbo(l))) changed = true;
            File.WriteAllText(AdMetaFile, JsonSerializer.Serialize(meta));
            if (changed) BuildAdEngine(wanted, key);
            bool reached = wanted.All(l => meta.TryGetValue(l.Url, out var m) && m.Checked >= started);
            return force && !reached ? 0 : (_adEngine == null ? 0 : _adEngine.NetworkCount + _adEngine.CosmeticCount);
        }
        catch (Exception ex)
        {
            LogError("ad lists: " + ex.Message);
            return 0;
        }
        finally { _adGate.Release(); }
    });

    static void BuildAdEngine(List<AdList> wanted, string key)
    {
        var e = new FilterEngine();
        int lists = 0;
        foreach (var l in wanted)
        {
            string file = AdListFile(l);
            if (!File.Exists(file)) continue;
            e.AddList(File.ReadAllText(file), trusted: AdListIsUbo(l));
            lists++;
        }
        e.Finish();
        _adEngine = e;
        _adHasCosmetic = e.CosmeticCount > 0;
        _adBuiltWith = lists == 0 ? "" : key;   // nothing downloaded yet: rebuild as soon as a list is on disk
        lock (_adPageCache) _adPageCache.Clear();
    }

    // uBO lists pull in sibling files with "!#include name"; only files beside the list are fetched, as uBO does.
    static async Task<string> ExpandIncludesAsync(string url, string body)
    {
        var baseUri = new Uri(url);
        var sb = new System.Text.StringBuilder();
        foreach (var line in body.Split('\n'))
        {
            var t = line.Trim();
            if (!t.StartsWith("!#include ")) { sb.Append(line).Append('\n'); continue; }
            var inc = new Uri(baseUri, t[10..].Trim());
            if (inc.Host != baseUri.Host || !inc.AbsolutePath.StartsWith(baseUri.AbsolutePath[..(baseUri.AbsolutePath.LastIndexOf('/') + 1)]))
                continue;
            sb.Append(await AdHttp.GetStringAsync(inc)).Append('\n');   // a failed include fails the list, so the old copy stays
        }
        return sb.ToString();
    }

    // Each tab: network blocking per request, the page script and its host object, per-page counts.
    async Task SetUpAdBlockAsync(BrowserTab tab)
    {
        var core = tab.View.CoreWebView2;
        core.AddHostObjectToScript("adBridge", new AdBridge());
        core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
        core.WebResourceRequested += (_, e) => tab.Win.OnAdRequest(tab, core, e);
        core.NavigationStarting += (_, e) =>
        {
            tab.AdPageUrl = e.Uri;
            tab.AdPageOff = _adEngine?.PageIsOff(e.Uri) ?? false;
            if (!e.IsRedirected) tab.AdPageCount = 0;
            if (tab == tab.Win._active) tab.Win.UpdateAdButtonSoon();
        };
        if (S.AdBlock) tab.AdScriptId = await core.AddScriptToExecuteOnDocumentCreatedAsync(AdPageScript.Value);
    }
}
