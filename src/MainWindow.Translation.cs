/*
 * Adds on-device page translation to the browser window. A manifest of language pairs is fetched,
 * with a saved copy for offline use. Per-pair model files are downloaded and SHA-256 checked, and
 * a hidden WebView2 host runs the engine. Page script reports a page's language ("tr-lang") and
 * sends batches of paragraphs ("tr-batch"). OnTranslateMessage decides whether to skip, auto-start
 * or offer translation, and relays batches through TranslateAsync, which posts them to the host
 * and awaits a reply matched by id. The static manifest cache, in-flight downloads, the host's
 * readiness task and waiting batches tie these together, and EnsureTranslatorAsync must finish
 * before anything is posted to the host.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using System.Globalization;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Automation;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using NAudio.CoreAudioApi;
using System.Collections.Concurrent;
using QRCoder;
using System.Windows.Shapes;

namespace AlnoLio;

public partial class MainWindow : Window
{
    /// <summary>
    /// ToList takes a snapshot first, so the loop does not walk OwnedWindows while windows in it
    /// are being closed.
    /// </summary>
    private void CloseSettingsWindows()
    {
        foreach (var w in OwnedWindows.OfType<Window>().ToList())
            if (w.Title.StartsWith("Settings")) w.Close();
    }

    // ----------------------------------------------- Page translation (Google-style, on-device)
    //
    // The translation engine runs inside a hidden WebView2 and is fed per-pair
    // models that are downloaded once and checked against the manifest. Pairs
    // without a direct model are chained through English (e.g. French→German =
    // French→English→German).

    static string TrDir => System.IO.Path.Combine(DataDir, "translate");

    /// <summary>
    /// Returns the cached manifest unless a refresh is asked for; otherwise it downloads, parses
    /// and saves it. Any failure in network, parsing or disk goes to the catch, which reads the
    /// saved file only when nothing is cached yet, so a failed refresh keeps the older cached
    /// manifest. The result can be null when neither source works.
    /// </summary>
    static async Task<TrManifest> TrManifestAsync(bool refresh = false)
    {
        var local = System.IO.Path.Combine(TrDir, "languages.json");
        if (_trMan != null && !refresh) return _trMan;
        try
        {
            var raw = await TrHttp.GetStringAsync("https://models.example/translate/languages.json");
            _trMan = System.Text.Json.JsonSerializer.Deserialize<TrManifest>(raw);
            System.IO.Directory.CreateDirectory(TrDir);
            // Reached only after Deserialize did not throw, so malformed JSON never overwrites the
            // saved copy.
            System.IO.File.WriteAllText(local, raw); // good copy for offline use
        }
        catch
        {
            // No / bad network: fall back to the last good copy, if any.
            try { if (_trMan == null) _trMan = System.Text.Json.JsonSerializer.Deserialize<TrManifest>(System.IO.File.ReadAllText(local)); } catch { }
        }
        return _trMan;
    }

    // Synchronous peek at whatever manifest we have (for UI and file checks).
    static TrManifest TrManifestNow() { if (_trMan == null) try { _trMan = System.Text.Json.JsonSerializer.Deserialize<TrManifest>(System.IO.File.ReadAllText(System.IO.Path.Combine(TrDir, "languages.json"))); } catch { } return _trMan; }

    /// <summary>
    /// Falls through the manifest names, then the built-in table, then the code itself, so an
    /// unknown code such as "xx" is shown as "xx".
    /// </summary>
    static string TrName(string code) => TrManifestNow()?.languages.GetValueOrDefault(code) ?? TrNamesBuiltIn.GetValueOrDefault(code) ?? code;

    /// <summary>
    /// The user's chosen target wins; otherwise the UI culture's two-letter code is used, with "zh"
    /// mapped to "zh-Hans" and "no" to "nb", while "de" stays "de".
    /// </summary>
    static string TrTarget()
    {
        if (!string.IsNullOrEmpty(S.TranslateTo)) return S.TranslateTo;
        var c = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        return c == "zh" ? "zh-Hans" : (c == "no" ? "nb" : c);
    }

    /// <summary>
    /// Each pair gets its own folder, e.g. translate/files/fr-en.
    /// </summary>
    static string PairDir(string pair) => System.IO.Path.Combine(TrDir, "files", pair);

    // Every file the manifest lists for the pair must be on disk at its listed size.
    static bool PairInstalled(string pair)
    {
        var m = TrManifestNow();
        // False without a manifest or for an unknown pair. Only sizes are compared here, because
        // hashes are checked when the file is downloaded. A pair listing no files counts as
        // installed, since All over an empty set is true.
        if (m == null || !m.pairs.TryGetValue(pair, out var p)) return false;
        return p.files.Values.All(f =>
        {
            var fi = new System.IO.FileInfo(System.IO.Path.Combine(PairDir(pair), f.file));
            return fi.Exists && fi.Length == f.size;
        });
    }

    /// <summary>
    /// English is the pivot and always counts as installed. Any other language needs at least one
    /// checked pair, and every such pair must be present.
    /// </summary>
    static bool LangInstalled(string lang) =>
        lang == "en" || (TrPairsFor(lang) is { Count: > 0 } ps && ps.All(PairInstalled));

    // Every pair a language needs: its legs to and from English.
    static List<string> TrPairsFor(string lang)
    {
        var m = TrManifestNow();
        if (m == null || lang == "en") return new();
        // Keeps only legs present in the manifest with a non-null checked value. For example, "de"
        // yields ["de-en", "en-de"] when both are checked, and fewer otherwise.
        return new[] { lang + "-en", "en-" + lang }.Where(p => m.pairs.ContainsKey(p) && m.pairs[p].@checked != null).ToList();
    }

    /// <summary>
    /// Without a manifest TrPairsFor returns an empty list, so the sum is 0 and the pairs indexer
    /// is never reached.
    /// </summary>
    static long LangSize(string lang) => TrPairsFor(lang).Sum(p => TrManifestNow().pairs[p].size);

    /// <summary>
    /// Empty when there is no manifest.
    /// </summary>
    static List<string> InstalledLangs() => TrManifestNow()?.languages.Keys.Where(l => l != "en" && LangInstalled(l)).ToList() ?? new();

    // Can `from` be translated into `to` using whatever pairs are installed?
    static bool CanTranslate(string from, string to)
    {
        // The same language on both sides is reported as not translatable. ("fr","de") needs fr-en
        // and en-de, ("en","de") needs only en-de, and ("fr","en") needs only fr-en. Unlike
        // TrPairsFor, the checked flag is not consulted here.
        if (from == to) return false;
        var need = new List<string>();
        if (from != "en") need.Add(from + "-en");
        if (to != "en") need.Add("en-" + to);
        return need.All(PairInstalled);
    }

    // Download every file of a language (all chained pairs). Per-file SHA-256
    // verified; skips files already present and correct. De-duplicated: a language already downloading
    // joins the same task instead of starting a second one. Reports progress 0..1
    // via the optional callback (never called on the UI thread).
    internal static Task<bool> DownloadLangAsync(string lang, Action<double> progress = null) =>
        _trDownloads.GetOrAdd(lang, k => Task.Run(async () =>
        {
            // The whole download runs on the thread pool inside the task stored in _trDownloads.
            // The finally below removes that entry on success and on failure, so a later call
            // starts a fresh attempt instead of reusing a finished task.
            try
            {
                // Uses the cached manifest when there is one, so after the first load no manifest
                // request is made here.
                var man = await TrManifestAsync();
                if (man == null) return false;
                var pairs = TrPairsFor(lang);
                // total comes from the manifest's pair sizes, and got also counts files already on
                // disk, so progress includes skipped files. With 40 MB of 100 MB present, the
                // first reported value is about 0.4.
                long total = pairs.Sum(p => man.pairs[p].size), got = 0;
                foreach (var pair in pairs)
                {
                    System.IO.Directory.CreateDirectory(PairDir(pair));
                    foreach (var f in man.pairs[pair].files.Values)
                    {
                        var path = System.IO.Path.Combine(PairDir(pair), f.file);
                        // A file of the listed size is accepted without rehashing.
                        if (System.IO.File.Exists(path) && new System.IO.FileInfo(path).Length == f.size) { got += f.size; continue; }
                        // Bytes go to a ".part" file that is moved into place only after its hash
                        // matches. The final path therefore never holds a partial or mismatched
                        // file that PairInstalled's size check could accept.
                        var tmp = path + ".part";
                        // ResponseHeadersRead lets the body stream in 64 KB chunks instead of
                        // being buffered whole in memory.
                        using var res = await TrHttp.GetAsync("https://models.example/translate/files/" + pair + "/" + f.file, System.Net.Http.HttpCompletionOption.ResponseHeadersRead);
                        res.EnsureSuccessStatusCode();
                        using (var src = await res.Content.ReadAsStreamAsync())
                        using (var dst = System.IO.File.Create(tmp))
                        {
                            var buf = new byte[65536]; int n;
                            // Progress is reported after every chunk from a pool thread; total of
                            // 0 reports 0 rather than dividing by zero.
                            while ((n = await src.ReadAsync(buf)) > 0) { await dst.WriteAsync(buf.AsMemory(0, n)); got += n; progress?.Invoke(total > 0 ? (double)got / total : 0); }
                        }
                        string hash;
                        // Produces lower-case hex. The != below is an ordinal, case-sensitive
                        // comparison, so it matches only a lower-case sha256 in the manifest.
                        using (var check = System.IO.File.OpenRead(tmp)) hash = Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(check)).ToLowerInvariant();
                        // The thrown error reaches the catch, which logs it and returns false.
                        // Files already moved into place earlier in the loop stay on disk.
                        if (hash != f.sha256) { System.IO.File.Delete(tmp); throw new System.IO.IOException("A language file didn't arrive correctly. Please try again."); }
                        System.IO.File.Move(tmp, path, true);
                    }
                }
                return true;
            }
            catch (Exception ex) { LogError("translate download: " + ex.Message); return false; }
            finally { _trDownloads.TryRemove(lang, out _); }
        }));

    /// <summary>
    /// Deletes both English legs of the language and ignores any failure, then clears _trHostKey.
    /// Because every pair has English on one side, these folders belong to this language alone.
    /// </summary>
    internal static void RemoveLang(string lang)
    {
        foreach (var pair in TrPairsFor(lang)) { try { System.IO.Directory.Delete(PairDir(pair), true); } catch { } }
        _trHostKey = ""; // force a fresh host next time
    }

    // --- The translator: a hidden WebView2 running the engine ----
    static async Task EnsureTranslatorAsync(MainWindow owner)
    {
        // Callers that arrive while startup is pending await the same task, so they share one
        // startup and its outcome.
        if (_trReady != null) { await _trReady.Task; return; }
        // Assigned before the first await, so a call arriving mid-startup takes the early-return
        // branch above.
        _trReady = new TaskCompletionSource();
        try
        {
            // The host has to live in the realized visual tree, parked far off-screen.
            _trWin = new Window { Width = 1, Height = 1, Left = -10000, Top = -10000, ShowInTaskbar = false,
                WindowStyle = WindowStyle.None, ShowActivated = false, Title = "CyvaVo translator" };
            _trView = new Microsoft.Web.WebView2.Wpf.WebView2();
            _trWin.Content = _trView;
            // Show followed by Hide realizes the window without leaving it visible.
            _trWin.Show();
            _trWin.Hide();
            var env = await GetEnvironmentAsync();
            await _trView.EnsureCoreWebView2Async(env);
            var core = _trView.CoreWebView2;
            core.Settings.AreDevToolsEnabled = false;
            // Every request the engine makes is answered from inside the app.
            core.AddWebResourceRequestedFilter(StartUrl + "translate/*", CoreWebView2WebResourceContext.All);
            core.WebResourceRequested += (_, e) => ServeTranslator(core, e);
            // Messages are JSON objects with a "t" field. "ready" completes startup. "done"
            // carries an id and a results array, whose non-string entries become null, and
            // completes the batch removed from _trWaiting. Unknown ids and malformed messages are
            // dropped by the empty catch.
            core.WebMessageReceived += (_, e) => {
                try
                {
                    using var doc = JsonDocument.Parse(e.WebMessageAsJson);
                    var msg = doc.RootElement; var t = msg.GetProperty("t").GetString();
                    if (t == "ready") _trReady.TrySetResult();
                    else if (t == "done"
                             && _trWaiting.TryRemove(msg.GetProperty("id").GetInt32(), out var tcs))
                        tcs.TrySetResult(msg.TryGetProperty("results", out var r) ? r.EnumerateArray().Select(
                            x => x.ValueKind == JsonValueKind.String ? x.GetString() : null).ToArray() : null);
                }
                catch { }
            };
            core.Navigate(StartUrl + "translate/host.html");
            // Waits at most 30 seconds for "ready"; a timeout throws into the catch below.
            await Task.WhenAny(_trReady.Task, Task.Delay(TimeSpan.FromSeconds(30)));
            if (!_trReady.Task.IsCompleted) throw new TimeoutException("The translator didn't start.");
        }
        catch (Exception ex)
        {
            LogError("translator: " + ex.Message);
            // Keeping the old source in d lets callers already awaiting it see the failure, while
            // setting the field to null lets the next call start over.
            var d = _trReady; _trReady = null; // allow a retry next time
            d.TrySetException(ex);
            throw;
        }
    }

    static void ServeTranslator(CoreWebView2 core, CoreWebView2WebResourceRequestedEventArgs e)
    {
        var path = new Uri(e.Request.Uri).AbsolutePath.TrimStart('/');
        Stream stream = null; var mime = "application/octet-stream";
        // The registry is always answered with an empty JSON object.
        if (path == "translate/registry.json") { stream = new MemoryStream("{}"u8.ToArray()); mime = "application/json"; }
        else if (path.StartsWith("translate/models/")) { // translate/models/<pair>/<file>, for pairs the manifest knows
            var bits = path.Split('/');
            if (bits.Length == 4
                && (TrManifestNow()?.pairs.ContainsKey(bits[2]) ?? false)
                && bits[3].All(c => char.IsLetterOrDigit(c) || c is '-' or '.' or '_'))
            { var f = System.IO.Path.Combine(PairDir(bits[2]), bits[3]); if (System.IO.File.Exists(f)) stream = System.IO.File.OpenRead(f); }
        } else { // everything else comes from the embedded resources
            // Looks up a manifest resource named exactly by the path; an absent one returns null
            // and becomes a 404. The MIME type is chosen from the extension and otherwise stays
            // octet-stream.
            stream = typeof(MainWindow).Assembly.GetManifestResourceStream(path);
            mime = path.EndsWith(".wasm") ? "application/wasm" : path.EndsWith(".js") ? "application/javascript" : path.EndsWith(".html") ? "text/html; charset=utf-8" : mime;
        }
        // Every served file carries Cache-Control: no-store.
        e.Response = stream != null
            ? core.Environment.CreateWebResourceResponse(stream, 200, "OK", $"Content-Type: {mime}\nCache-Control: no-store")
            : core.Environment.CreateWebResourceResponse(null, 404, "Not found", "");
    }

    /// <summary>
    /// Lists only checked, fully installed pairs. Each file gets a translate/models URL that
    /// ServeTranslator answers, plus its hash. A manifest is assumed to be loaded.
    /// </summary>
    static object TrPairsForHost() => // tell the host which pairs/URLs are in play
        TrManifestNow().pairs.Where(kv => kv.Value.@checked != null && PairInstalled(kv.Key))
            .Select(kv => new {
                from = kv.Value.from, to = kv.Value.to,
                files = kv.Value.files.ToDictionary(f => f.Key, f => new { url = $"{StartUrl}translate/models/{kv.Key}/{f.Value.file}", f.Value.sha256 })
            }).ToList();

    // Translate a batch of strings (one page's visible paragraphs).
    async Task<string[]> TranslateAsync(string from, string to, string[] items)
    {
        await EnsureTranslatorAsync(this);
        // Interlocked gives each request a unique id, and the waiter is registered before posting,
        // so a quick "done" always finds it.
        int id = Interlocked.Increment(ref _trSeq);
        var tcs = new TaskCompletionSource<string[]>();
        _trWaiting[id] = tcs;
        // The installed pair list goes with every batch, so the host sees pairs downloaded since
        // it started.
        _trView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new { t = "translate", id, from, to, items, pairs = TrPairsForHost() }));
        // Allows two minutes. On timeout the waiter is removed and null is returned, and a late
        // "done" for that id is then dropped.
        var first = await Task.WhenAny(tcs.Task, Task.Delay(TimeSpan.FromMinutes(2)));
        _trWaiting.TryRemove(id, out _);
        return first == tcs.Task ? tcs.Task.Result : null;
    }

    /// <summary>
    /// The translation script is injected into every document the tab creates. Non-redirect
    /// navigations clear the tab's language and translated state, and refresh the button only when
    /// the tab is its window's active one.
    /// </summary>
    async Task SetUpTranslateAsync(BrowserTab tab)
    {
        await tab.View.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(TranslatePageScript.Value);
        tab.View.CoreWebView2.NavigationStarting += (_, e) => {
            if (!e.IsRedirected) { tab.TrLang = ""; tab.TrOn = false; if (tab == tab.Win._active) tab.Win.UpdateTranslateButton(); }
        };
    }

    /// <summary>
    /// async void, so every failure is caught and logged here rather than escaping.
    /// </summary>
    internal async void OnTranslateMessage(BrowserTab tab, string kind, JsonElement msg)
    {   // tr-lang / tr-batch
        try
        {
            if (kind == "tr-lang")
            {   // The page identified its language — decide what to do about it.
                // A missing or null "lang" becomes "".
                var lang = msg.TryGetProperty("lang", out var l) ? l.GetString() ?? "" : "";
                tab.TrLang = lang; if (tab == _active) UpdateTranslateButton();
                var to = TrTarget();
                // The button is already updated. An unknown language, one equal to the target, or
                // translation switched off stops here.
                if (lang.Length == 0 || lang == to || !S.TranslateOn) return;
                var man = await TrManifestAsync();
                if (man == null || !man.languages.ContainsKey(lang)) return; // no model for this language
                var host = tab.View.CoreWebView2?.Source ?? "";
                // Never-lists by language and by site both suppress any offer.
                if (S.TranslateNever.Contains(lang) || S.TranslateNeverSites.Contains(SiteKey(host))) return;
                // Auto-translation needs the pairs already present. Otherwise the bar appears once
                // per language while _trAskedLangs holds it, because Add returns false on repeats.
                if (S.TranslateAlways.Contains(lang) && CanTranslate(lang, to))
                    await StartTranslateAsync(tab, lang, to);
                else if (_trAskedLangs.Add(lang))
                    OfferTranslate(tab, lang, to);
            }
            else if (kind == "tr-batch")
            {
                var id = msg.GetProperty("id").GetInt32();
                var from = msg.GetProperty("from").GetString();
                var to = msg.GetProperty("to").GetString();
                // Null entries become empty strings so the batch keeps its length.
                var items = msg.GetProperty("items").EnumerateArray().Select(x => x.GetString() ?? "").ToArray();
                var translated = await TranslateAsync(from, to, items);
                var core = tab.View.CoreWebView2; if (core == null) return;
                // The page's hooks are called only if defined. The batch id goes back so the page
                // can match results, and a null result reports failure instead.
                await core.ExecuteScriptAsync(translated == null
                    ? $"window.__ptTrFailed && window.__ptTrFailed({id})"
                    : $"window.__ptTrApply && window.__ptTrApply({id}, {JsonSerializer.Serialize(translated)})");
            }
        }
        catch (Exception ex) { LogError("translate: " + ex.Message); }
    }

    /// <summary>
    /// Shows the "tr" bar in one of two forms: immediate translation with always/never choices, or
    /// a download offer when a needed language is missing.
    /// </summary>
    void OfferTranslate(BrowserTab tab, string lang, string to)
    {
        var fromName = TrName(lang);
        // src is captured now, so "Never for this site" uses the address shown when the offer was
        // made.
        string toName = TrName(to), src = tab.View.CoreWebView2?.Source ?? "";
        // Pairs we already have (including via English) can be translated right away.
        if (CanTranslate(lang, to))
        {
            ShowBar(tab, "tr", $"This page is in {fromName}. Translate it into {toName}?",
                new BarButton("Translate", () => StartTranslateAsync(tab, lang, to)),
                new BarButton("Always translate " + fromName, () => { S.TranslateAlways.Add(lang); S.TranslateNever.Remove(lang); S.Save(); StartTranslateAsync(tab, lang, to); }),
                new BarButton("Never translate " + fromName, () => { S.TranslateNever.Add(lang); S.TranslateAlways.Remove(lang); S.TranslateNeverLang[lang] = DateTime.Now.ToString("o"); S.Save(); ClearBar(tab, "tr"); }),
                new BarButton("Never for this site", () => { var h = SiteKey(src); if (!string.IsNullOrEmpty(h)) { S.TranslateNeverSites.Add(h); S.Save(); } ClearBar(tab, "tr"); }));
        }
        else
        {   // We need one or two languages we don't have yet — offer to fetch them.
            // For example, a French page with German as target and neither installed gives [fr,
            // de]; English is never downloaded.
            var need = new[] { lang, to }.Where(x => x != "en" && !LangInstalled(x)).ToList();
            // 1,999,999 bytes shows as 1 MB, and anything under 1,000,000 bytes shows as 0.
            long mb = need.Sum(LangSize) / 1_000_000; // decimal megabytes, rounded down
            string what = string.Join(" and ", need.Select(TrName));
            ShowBar(tab, "tr", $"This page is in {fromName}. Download {what} (about {mb} MB, once) and translate it into {toName}?",
                new BarButton("Download and translate", async () => {
                    ClearBar(tab, "tr"); ShowBar(tab, "tr", "Downloading the languages…");
                    var ok = true;
                    // Downloads one after another; &= still awaits every language after a failure,
                    // then reports failure if any failed.
                    foreach (var l in need) ok &= await DownloadLangAsync(l);   // the page's language and the target both
                    if (!ok) { ShowBar(tab, "tr", "The download didn't finish. Check your connection and try again."); return; }
                    await StartTranslateAsync(tab, lang, to);
                }),
                new BarButton("Never translate " + fromName, () => { S.TranslateNever.Add(lang); S.TranslateAlways.Remove(lang); S.TranslateNeverLang[lang] = DateTime.Now.ToString("o"); S.Save(); ClearBar(tab, "tr"); }),
                new BarButton("Never for this site", () => { var h = SiteKey(src); if (!string.IsNullOrEmpty(h)) { S.TranslateNeverSites.Add(h); S.Save(); } ClearBar(tab, "tr"); }));
        }
    }


    /// <summary>
    /// Clears the bar and starts the host; if that fails it shows an error bar and leaves the tab
    /// untranslated. Otherwise the tab is marked translated from 'from' and the page's start hook
    /// is called.
    /// </summary>
    async Task StartTranslateAsync(BrowserTab tab, string from, string to)
    {
        ClearBar(tab, "tr");
        try { await EnsureTranslatorAsync(this); }
        catch { ShowBar(tab, "tr", "Sorry, the translator couldn't start. Please try again."); return; }
        tab.TrOn = true; tab.TrFrom = from;
        await tab.View.CoreWebView2.ExecuteScriptAsync(
            $"window.__ptTrStart && window.__ptTrStart({JsonSerializer.Serialize(from)}, {JsonSerializer.Serialize(to)})");
        if (tab == _active) UpdateTranslateButton();
    }

    /// <summary>
    /// Marks the tab untranslated and calls the page's restore hook if defined.
    /// </summary>
    async Task ShowOriginalAsync(BrowserTab tab)
    {
        tab.TrOn = false;
        await tab.View.CoreWebView2.ExecuteScriptAsync("window.__ptTrRestore && window.__ptTrRestore()");
        if (tab == _active) UpdateTranslateButton();
    }

    /// <summary>
    /// Shown only when translation is enabled and the tab is either translated or has a detected
    /// language that differs from the target and appears in the manifest. It is fully opaque while
    /// translated and 0.7 otherwise, and the tooltip follows the same three cases.
    /// </summary>
    internal void UpdateTranslateButton()
    {
        var t = _active;
        bool canShow = S.TranslateOn
            && (t?.TrOn == true
                || (t?.TrLang?.Length > 0 && t.TrLang != TrTarget() && (TrManifestNow()?.languages.ContainsKey(t.TrLang) ?? false)));
        TranslateButton.Visibility = canShow ? Visibility.Visible : Visibility.Collapsed;
        TranslateButton.Opacity = (t?.TrOn == true) ? 1.0 : 0.7;
        var tip = t?.TrOn == true ? "Translated from " + TrName(t.TrFrom) + ". Click to show the original."
            : t?.TrLang?.Length > 0 ? "This page is in " + TrName(t.TrLang) + ". Click to translate it."
            : "Translate this page";
        TranslateButton.ToolTip = tip;
    }

    async void TranslateButton_Click(object sender, RoutedEventArgs e)
    {
        var tab = _active; if (tab == null) return;
        // A translated tab toggles back to the original without opening the menu.
        if (tab.TrOn) { await ShowOriginalAsync(tab); return; }
        var to = TrTarget();
        var menu = new ContextMenu { PlacementTarget = TranslateButton, Placement = PlacementMode.Bottom };
        // Assumes TrLang is non-null; it is set to "" on navigation and from "tr-lang".
        if (tab.TrLang.Length > 0 && tab.TrLang != to)
        {
            var item = new MenuItem { Header = "Translate from " + TrName(tab.TrLang) + " into " + TrName(to), FontWeight = FontWeights.SemiBold };
            item.Click += (_, _) => {
                // Rechecked at click time; without the pairs, the download offer bar is shown
                // instead.
                if (CanTranslate(tab.TrLang, to))
                    StartTranslateAsync(tab, tab.TrLang, to);
                else
                    OfferTranslate(tab, tab.TrLang, to);
            };
            menu.Items.Add(item);
        }
        var other = new MenuItem { Header = "The page is really in…" };
        // Lists installed languages other than the target, sorted by display name. Choosing one
        // starts translation only when its pairs allow it, and does nothing otherwise.
        foreach (var lang in InstalledLangs().Where(l => l != to).OrderBy(TrName))
        {
            var item = new MenuItem { Header = TrName(lang) };
            item.Click += (_, _) => { if (CanTranslate(lang, to)) StartTranslateAsync(tab, lang, to); };
            other.Items.Add(item);
        }
        // The submenu is added only when it has entries.
        if (other.Items.Count > 0) menu.Items.Add(other);
        menu.Items.Add(new Separator());
        var settings = new MenuItem { Header = "Translation languages…" };
        settings.Click += (_, _) => ShowSettings();
        menu.Items.Add(settings);
        menu.IsOpen = true;
    }
}
