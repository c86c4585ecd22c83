using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Media;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Web.WebView2.Core;
using AlnoLio.AdBlock;
namespace AlnoLio;

public partial class MainWindow : Window
{
    // Chrome JSON bookmarks. Links are collected, folders are walked with their own name as the folder.
    private static void WalkBookmarks(JsonNode? node, string folder, List<Bookmark> found)
    {
        // A missing or null node counts as having no children, so the walk ends there.
        JsonArray kids = node?["children"]?.AsArray() ?? new JsonArray();
        foreach (JsonNode? k in kids)
        {
            // Any node that is not a link is walked as a folder; one without a name keeps the
            // parent's folder.
            if (k?["type"]?.GetValue<string>() == "url")
            {
                found.Add(new Bookmark
                {
                    Title = k["name"]?.GetValue<string>() ?? "",
                    Url = k["url"]?.GetValue<string>() ?? "",
                    Folder = folder
                });
            }
            else
            {
                WalkBookmarks(k, k?["name"]?.GetValue<string>() ?? folder, found);
            }
        }
    }

    /// <summary>
    /// Null becomes empty; quotes, backslashes and HTML-sensitive characters are escaped so the
    /// text can go inside a script string.
    /// </summary>
    internal static string JsQ(string s) => JavaScriptEncoder.Default.Encode(s ?? "");

    // Trimmed field i of a row, or empty when i is out of range
    internal static string FieldAt(List<string> r, int i)
        => i < 0 || i >= r.Count ? "" : r[i].Trim();

    // Small inline control used on related-tab buttons (close, open)
    internal static Button SmallBtn(string t, Action a)
    {
        Button b = new() { Content = t, Padding = new Thickness(6, 1, 6, 1), Margin = new Thickness(4, 0, 0, 0) };
        b.Click += (_, __) => a();
        return b;
    }

    // Container colour picker. The current one is ticked, pick one to change
    internal static void ShowContainerMenu(string current, Action<string> chosen)
    {
        ContextMenu m = new();
        foreach (var (name, hex) in ContainerColours)
        {
            System.Windows.Shapes.Ellipse dot = new()
            {
                Width = 12,
                Height = 12,
                Fill = new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex))
            };
            MenuItem i = new()
            {
                Header = name,
                Icon = dot,
                IsChecked = hex == current
            };
            i.Click += (_, __) => chosen(hex);
            m.Items.Add(i);
        }
        m.IsOpen = true;
    }

    // A close from the system menu or the title bar lets the window really close
    private nint OnSysMessage(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        const int WmSysCommand = 0x0112, ScClose = 0xF060;
        // The low four bits of the command carry system data and are masked off before comparing.
        if (msg == WmSysCommand && ((int)wParam & 0xFFF0) == ScClose) _closeAllowed = true;
        // Returning zero without setting handled lets the window handle the message as usual.
        return IntPtr.Zero;
    }

    // One menu entry
    internal static MenuItem MenuEntry(string label, Action a, bool enabled = true)
    {
        MenuItem x = new() { Header = label, IsEnabled = enabled };
        x.Click += (_, __) => a();
        return x;
    }

    // Reply to the webpage. Fields: t, token, ws (meeting), error.
    internal static string PhoneReply(string? token, string? error)
        => JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["t"] = "meet-phone-token",
            ["token"] = token,
            ["ws"] = token == null ? null : "ws://localhost:7100/ws?share=" + token,
            ["error"] = error
        });

    private static TextBlock Cell(string s, int col, [Optional, DefaultParameterValue(false)] bool mono, Grid g)
    {
        TextBlock t = new()
        {
            Text = s,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(6, 0, 6, 0),
            ToolTip = s
        };
        if (mono) t.FontFamily = new System.Windows.Media.FontFamily("Consolas");
        Grid.SetColumn(t, col);
        g.Children.Add(t);
        return t;
    }

    // A button with a tooltip and a hand cursor
    internal static Button MarkBtn(string text, string tip, Action a)
    {
        Button b = new()
        {
            Content = text,
            ToolTip = tip,
            Padding = new Thickness(8, 2, 8, 2),
            Margin = new Thickness(0, 3, 4, 3),
            Cursor = Cursors.Hand
        };
        b.Click += (_, __) => a();
        return b;
    }

    // Only an existing file inside the phone folder
    internal static string? PhoneSafe(string p)
    {
        try
        {
            string full = Path.GetFullPath(p);
            // The separator is added so a folder whose name only begins like the phone folder's
            // does not match; any path that cannot be resolved gives null.
            return full.StartsWith(Path.GetFullPath(PhoneFolder) + Path.DirectorySeparatorChar,
                       StringComparison.OrdinalIgnoreCase) && File.Exists(full) ? full : null;
        }
        catch { return null; }
    }

    // A small inline button with a tooltip
    internal static Button IconBtn(string t, string tip, Action a)
    {
        Button b = new() { Content = t, ToolTip = tip, Padding = new Thickness(6, 1, 6, 1), Margin = new Thickness(4, 0, 0, 0) };
        b.Click += (_, __) => a();
        return b;
    }

    // Settings checkbox wired to a save
    internal static CheckBox Check(string label, bool v, Action<bool> set)
    {
        CheckBox c = new() { Content = label, IsChecked = v, Margin = new Thickness(0, 2, 12, 2) };
        // Every change is saved at once.
        c.Checked += (_, __) => { set(true); S.Save(); };
        c.Unchecked += (_, __) => { set(false); S.Save(); };
        return c;
    }

    private record AdList(string Name, string Url, bool Annoyance);

    private class AdMeta
    {
        public DateTime Checked { get; set; }
        public string? ETag { get; set; }
        public string? Modified { get; set; }
    }

    internal class AdCounts
    {
        public string Day { get; set; } = "";
        public long Today { get; set; }
        public long AllTime { get; set; }
        public string OnDay { get; set; } = "";
        public long PendBlocked { get; set; }     // not yet reported to the website
        public long PendThrough { get; set; }
        public long PendSeen { get; set; }
    }

    // Exposed to the page: the cosmetic rules for the current page
    [ComVisible(true), ClassInterface(ClassInterfaceType.AutoDual)]
    public class AdBridge
    {
        // Off for any trouble, so a broken rule never breaks the page.
        public string Page(string url)
        {
            try
            {
                FilterEngine? e = _adEngine;
                if (!S.AdBlock || e == null || !_adHasCosmetic || url.StartsWith(MainWindow.StartUrl)
                    || !url.StartsWith("http"))
                    return "{\"off\":true}";
                if (MainWindow.AdSiteAllowed(url)) return "{\"off\":true}";
                // Query and fragment are dropped, so visits that differ only there share one
                // entry; whether the page is off is part of the key.
                string key = url.Split('?', '#')[0] + "|" + (e.PageIsOff(url) ? "off" : "on");   // by page, not host: exceptions can name a path
                // The cache is shared, so each read and write is done under its lock.
                lock (_adPageCache) { if (_adPageCache.TryGetValue(key, out string? hit)) return hit; }
                PageRules r = e.RulesFor(url);
                string json = r.Off
                    ? "{\"off\":true}"
                    : JsonSerializer.Serialize(new
                    {
                        css = r.Css,
                        procedural = r.Procedural,
                        scriptlets = r.Scriptlets,
                        generic = r.GenericHide
                    });
                lock (_adPageCache)
                {
                    // Past 200 entries the whole cache is dropped rather than trimmed, and pages
                    // fill it again as they are visited.
                    if (_adPageCache.Count > 200) _adPageCache.Clear();
                    _adPageCache[key] = json;
                }
                return json;
            }
            catch (Exception ex)
            {
                LogError("ad page: " + ex.Message);
                // Any failure answers "off", so the page gets no rules.
                return "{\"off\":true}";
            }
        }

        // keysJson is an array of the tokens the page found.
        public string Generic(string url, string keysJson)
        {
            try
            {
                FilterEngine? e = _adEngine;
                if (e == null || !S.AdBlock) return "";
                // A JSON null gives an empty token list.
                string[] keys = JsonSerializer.Deserialize<string[]>(keysJson) ?? [];
                return e.GenericFor(url, keys);
            }
            catch { return ""; }
        }
    }

    // The page to share, as the content script replies it
    private record PageInfo(string url, string title, string text, string selection);

    // ---- Call captions: the other side (speaker loopback) and your microphone, one feed each ----

    internal sealed class CallListener
    {
        private readonly string _key;
        private readonly Action<string, string, bool> _onCaption;
        private readonly Action<string> _onStatus;
        private readonly CancellationTokenSource _cts = new();
        private readonly List<Feed> _feeds = [];
        private double _unreported;                 // seconds of listening not yet reported to the website
        private Task? _reporter;
        public string TheirLanguage = "en";
        private readonly List<(string text, DateTime at)> _recentThem = [];
        private (string? text, DateTime at) _themPartial = (null, default);
        private readonly object _lock = new();

        public CallListener(string key, Action<string, string, bool> onCaption, Action<string> onStatus)
        {
            _key = key; _onCaption = onCaption; _onStatus = onStatus;
        }

        public void Start()
        {
            // The other side's feed is required, so a failure here leaves Start; the microphone
            // below is optional.
            _feeds.Add(new Feed(this, "Them", new NAudio.Wave.WasapiLoopbackCapture()) { Language = TheirLanguage });
            string note = "";
            try
            {
                _feeds.Add(new Feed(this, "You", new NAudio.CoreAudioApi.WasapiCapture()));
            }
            catch (Exception ex)
            {
                note = " (No microphone found, so only the other side is captioned.)";
                LogError("Call captions: no microphone: " + ex.Message);
            }
            // Feeds start only once both have been tried, so a missing microphone never leaves a
            // feed half made.
            foreach (Feed f in _feeds) f.Start(_cts.Token);
            _reporter = ReportLoopAsync(_cts.Token);
            _onStatus("Listening. Captions appear when someone speaks. Them = the other side, " +
                      "You = your microphone. Headphones give the best captions." + note);
        }

        public async Task StopAsync()
        {
            // Cancelling first ends the report loop and the feeds; the last report then sends what
            // is left.
            _cts.Cancel();
            foreach (Feed f in _feeds) await f.StopAsync();
            // The loop ends by cancellation, and anything it throws is ignored.
            try { if (_reporter != null) await _reporter; } catch { }
            await ReportAsync();
        }

        public void Status(string msg) => _onStatus(msg);

        // Changing language means a new provider connection. Reconnect drops the open one, the feed opens a fresh one.
        public void SetTheirLanguage(string code)
        {
            TheirLanguage = code;
            // Only the other side's feed changes language; the microphone feed keeps its own.
            foreach (Feed f in _feeds.Where(f => f.Who == "Them"))
            {
                f.Language = code;
                f.Reconnect();
            }
        }

        // Listening time still to report
        public void AddSeconds(double s)
        {
            lock (_lock) _unreported += s;
        }

        // A caption from either feed, passed on to the window
        public void Caption(string who, string text, bool final)
        {
            text = text.Trim();
            // What the Them side is hearing right now, kept so a microphone copy of the same words can be recognised
            if (who == "Them" && text.Length > 0)
                lock (_lock)
                {
                    if (final)
                    {
                        _recentThem.Add((text, DateTime.UtcNow));
                        if (_recentThem.Count > 20) _recentThem.RemoveAt(0);
                    }
                    else _themPartial = (text, DateTime.UtcNow);
                }
            // A microphone line that repeats the other side's words is speaker echo, so it is blanked
            if (final && who == "You" && IsEcho(text)) { _onCaption(who, "", true); return; }
            _onCaption(who, text, final);
        }

        // Lower case words, punctuation dropped
        private static string[] Words(string t)
            => Regex.Matches(t.ToLowerInvariant(), @"[a-z0-9']+").Select(m => m.Value).ToArray();

        // True when the line repeats what the other side said lately: within 6 seconds for lines under three words,
        // all of them matching, otherwise within 20 seconds with at least 60% of the words matching
        private bool IsEcho(string text)
        {
            string[] mine = Words(text);
            // A line with no words is never an echo.
            if (mine.Length == 0) return false;
            lock (_lock)
            {
                DateTime now = DateTime.UtcNow;
                // The partial joins the finals; before any partial its text is null and it is
                // filtered out.
                return _recentThem.Append(_themPartial)
                    .Where(g => g.text != null
                                && now - g.at < TimeSpan.FromSeconds(mine.Length < 3 ? 6 : 20))
                    .Any(g =>
                    {
                        var theirs = new HashSet<string>(Words(g.text!));
                        // Repeats count each time. Example: "see you at ten" against a line
                        // holding three of its words is 0.75, an echo; a line under three words
                        // needs every word.
                        double share = (double)mine.Count(theirs.Contains) / mine.Length;
                        return mine.Length >= 3 ? share >= 0.6 : share == 1.0;
                    });
            }
        }

        // Report listening time every five minutes until stopped
        private async Task ReportLoopAsync(CancellationToken ct)
        {
            try
            {
                while (true)
                {
                    // The first report goes five minutes after start; a cancel during the wait
                    // ends the loop.
                    await Task.Delay(TimeSpan.FromMinutes(5), ct);
                    await ReportAsync();
                }
            }
            catch (OperationCanceledException) { }
        }

        private async Task ReportAsync()
        {
            double secs;
            // Under one second nothing is sent and it stays counted; taking and zeroing under the
            // lock keeps time added meanwhile from being lost or sent twice.
            lock (_lock) { secs = _unreported; if (secs < 1) return; _unreported = 0; }
            try
            {
                using HttpRequestMessage req = new(HttpMethod.Post,
                    "https://api.captions.example/api/browser/listen/used")
                { Content = new StringContent(
                    JsonSerializer.Serialize(new { seconds = Math.Round(secs) }),
                    Encoding.UTF8, "application/json") };
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _key);
                using HttpResponseMessage resp = await Http.SendAsync(req);
                if (!resp.IsSuccessStatusCode) lock (_lock) _unreported += secs;   // refused: kept for the next try
            }
            catch
            {
                lock (_lock) _unreported += secs;   // keep it for the next try
            }
        }

        public async Task<string?> GetPassAsync(CancellationToken ct)
        {
            try
            {
                using HttpRequestMessage req = new(HttpMethod.Post,
                    "https://api.captions.example/api/browser/listen");
                req.Content = new StringContent("{}", Encoding.UTF8, "application/json");
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _key);
                using HttpResponseMessage resp = await Http.SendAsync(req, ct);
                using JsonDocument doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
                // Gives the token when the reply has one; otherwise null, after showing any error
                // the reply names.
                if (doc.RootElement.TryGetProperty("token", out JsonElement tk))
                    return tk.GetString();
                if (doc.RootElement.TryGetProperty("error", out JsonElement er))
                    _onStatus("Captions: " + er.GetString());
            }
            catch (OperationCanceledException) { }
            catch (Exception)
            {
                _onStatus("Captions: can't reach CyvaVo. Check the internet connection. Trying again...");
            }
            return null;
        }
    }

    // One audio source streamed for captions, 16 kHz out
    internal sealed partial class Feed
    {
        private const int OutRate = 16000;
        /// <summary>
        /// At 16000 samples a second, 3200 bytes in 100 ms is 1600 samples, 2 bytes each.
        /// </summary>
        private const int ChunkBytes = 3200;   // 100 ms

        private readonly CallListener _owner;
        public readonly string Who;
        private readonly NAudio.CoreAudioApi.WasapiCapture _capture;
        private double _sum; private int _n;   // level meter, written by the audio callback
        private long _phase;                    // resample position across capture chunks
        private ClientWebSocket? _ws;
        private DateTime _lineSince = DateTime.MinValue;
        private DateTime _nextTry;
        private int _fails;
        private Task? _sender;
    }
}
