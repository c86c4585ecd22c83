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
    /// <summary>
    /// Serves the signing page's own addresses: its scripts and stylesheets, the PDF
    /// kept for a tab (?t=...), and the requests to save, e-mail, keep signatures and
    /// keep details. False when the address isn't one of these.
    /// </summary>
    bool ServeSign(CoreWebView2 core, CoreWebView2WebResourceRequestedEventArgs e, string name)
    {
        // Every address below answers only while this view's current page is the signing page.
        // Another page asking for the same names gets 403 or 404, never the data.
        bool ours = (core.Source ?? "").StartsWith(SignUrl);
        // The page's JS and stylesheets
        if (name.StartsWith("sign/"))
        {
            // Only extensions listed in SignTypes are served. Any other file under "sign/" gets
            // 404 even if it is embedded in the assembly.
            var ext = Path.GetExtension(name).ToLowerInvariant();
            var asm = typeof(MainWindow).Assembly;
            var s = SignTypes.TryGetValue(ext, out var mime) ? asm.GetManifestResourceStream(name) : null;
            // A 404 still returns true, so a "sign/" address is never handed on to other handlers.
            // The cache time of 86400 seconds is one day.
            e.Response = s != null && ours
                ? core.Environment.CreateWebResourceResponse(s, 200, "OK", $"Content-Type: {mime}\nCache-Control: max-age=86400")
                : core.Environment.CreateWebResourceResponse(null, 404, "Not found", "");
            return true;
        }
        if (name == "sign-file")
        {
            // "t" is the key under which the tab's PDF was kept. A missing or unknown key falls
            // through to 404.
            var t = System.Web.HttpUtility.ParseQueryString(new Uri(e.Request.Uri).Query)["t"] ?? "";
            byte[]? data = null;
            var fname = "form.pdf";
            var from = "";
            if (ours && _signFiles.TryGetValue(t, out var f))
            {
                fname = f.Name;
                // Bytes kept in memory win. Otherwise the file is read from disk, and a failed
                // read leaves data null, which gives 404.
                try { data = f.Bytes ?? File.ReadAllBytes(f.Path); } catch { }
                // Where it came from - for the page's "where" text.
                if (TabAlive(f.Tab))
                {
                    try { from = new Uri(f.Tab!.View.CoreWebView2.Source).Host.Replace("www.", ""); } catch { }
                }
            }
            // File name and origin are escaped because header values can't carry arbitrary
            // characters. The page has to unescape them. no-store keeps the PDF out of the cache.
            e.Response = data == null
                ? core.Environment.CreateWebResourceResponse(null, 404, "Not found", "")
                : core.Environment.CreateWebResourceResponse(new MemoryStream(data), 200, "OK",
                    "Content-Type: application/pdf\nCache-Control: no-store\n"
                    + $"X-File-Name: {Uri.EscapeDataString(fname)}\nX-From: {Uri.EscapeDataString(from)}");
            return true;
        }
        // Save the filled-in PDF (the body is the PDF; the file's name is in the URL)
        if (name == "sign-save")
        {
            // Saving needs a POST with a body, sent from the signing page itself.
            if (!ours || e.Request.Method != "POST" || e.Request.Content == null)
            {
                e.Response = SignReply(403, new { error = "Not allowed" });
                return true;
            }
            try
            {
                var nm = ChatFileName(System.Web.HttpUtility.ParseQueryString(new Uri(e.Request.Uri).Query)["name"] ?? "signed.pdf");
                // The saved file always ends in ".pdf", whatever name the page asked for.
                if (!nm.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) nm += ".pdf";
                var dest = UniquePath(DownloadsFolder(), nm);
                // CreateNew never overwrites. If a file with that name appears after UniquePath
                // picked it, this throws and the reply is 500.
                using (var fs = new FileStream(dest, FileMode.CreateNew, FileAccess.Write))
                    e.Request.Content.CopyTo(fs);
                // _signSaved is the allow-list for sign-email and for the open, show and print
                // messages. Only paths saved here can be used there.
                _signSaved.Add(dest);
                _lastSigned = (dest, DateTime.Now);
                e.Response = SignReply(200, new { path = dest, name = Path.GetFileName(dest) });
            }
            catch (Exception ex)
            {
                LogError("Sign: " + ex.Message);
                e.Response = SignReply(500, new { error = "Couldn't save it on this computer." });
            }
            return true;
        }
        // E-mail a spare copy. We need the file to be an *attachment*: `mailto:` can't
        // do that. MAPI opens the mail program's own new-message window; it takes a
        // second to appear, so this runs in the background and frees the page straight away.
        if (name == "sign-email")
        {
            var path = System.Web.HttpUtility.ParseQueryString(new Uri(e.Request.Uri).Query)["path"] ?? "";
            // Only a copy saved by this page in this run, still on disk, can be mailed.
            if (!ours || !_signSaved.Contains(path) || !File.Exists(path))
            {
                e.Response = SignReply(403, new { error = "Not allowed" });
                return true;
            }
            // The deferral holds the request open until deferral.Complete() below. Without it, the
            // page would get a reply before the mail call ends.
            var deferral = e.GetDeferral();
            // Stays -1 if EmailWithAttachment throws, so the page is told "app" rather than "ok".
            int mapiResult = -1;
            var th = new Thread(() =>
            {
                try { mapiResult = EmailWithAttachment(path); }
                catch (Exception ex) { LogError("Sign: e-mail: " + ex.Message); }
            })
            { IsBackground = true };
            // MAPI runs on its own STA thread, so the UI thread is never blocked by it.
            th.SetApartmentState(ApartmentState.STA);
            th.Start();
            // No deadline: MAPI opens the mail and then waits until the mail client says
            // "sent" or "discarded".
            Task.Run(() => { th.Join(); return true; }).ContinueWith(_ =>
            {
                // The response and the deferral are completed on the window's thread, which owns
                // the WebView2 objects.
                Dispatcher.Invoke(() =>
                {
                    // Any nonzero MAPI result, or -1, is reported as {email:"app"}. Only 0 counts
                    // as sent.
                    e.Response = SignReply(200, mapiResult != 0
                        ? (object)new { email = "app" }
                        : new { email = "ok", name = Path.GetFileName(path) });
                    deferral.Complete();
                });
            });
            return true;
        }
        // A place to keep signatures - on this computer. This only lets a signature be
        // drawn again in one click, here and on every other PDF.
        if (name == "sign-sigs" || name == "sign-sigs-save" || name == "sign-sigs-delete")
        {
            if (!ours) { e.Response = SignReply(403, new { error = "Not allowed" }); return true; }
            // Reading the list needs no POST. Only saving and deleting do, below.
            var sigs = LoadSigs();
            if (name == "sign-sigs")
            {
                e.Response = SignReply(200, new { sigs });
                return true;
            }
            if (e.Request.Method != "POST" || e.Request.Content == null)
            {
                e.Response = SignReply(403, new { error = "Not allowed" });
                return true;
            }
            try
            {
                string body;
                using (var sr = new StreamReader(e.Request.Content)) body = sr.ReadToEnd();
                // 3,000,000 characters leaves room for a couple of PNG data URLs.
                if (body.Length > 3_000_000) { e.Response = SignReply(413, new { error = "Too big" }); return true; }
                var msg = JsonDocument.Parse(body).RootElement;
                if (name == "sign-sigs-save")
                {
                    var kind = Str(msg, "kind");
                    var png = Str(msg, "png");
                    // Only "sig" or "ini" entries holding a PNG data URL are kept.
                    if ((kind != "sig" && kind != "ini") || !png.StartsWith("data:image/png;base64,"))
                    { e.Response = SignReply(400, new { error = "Not a signature" }); return true; }
                    // The same image saved again moves to the front instead of being listed twice.
                    sigs.RemoveAll(s => s.png == png);
                    // The id is the first 12 hex digits of a new GUID.
                    sigs.Insert(0, new SavedSig(Guid.NewGuid().ToString("N")[..12], kind, png));      // the most recent of a kind goes first
                    // At most 6 of each kind, the newest first, so no more than 12 in all. All
                    // "sig" entries come before all "ini" entries.
                    sigs = sigs.Where(s => s.kind == "sig").Take(6).Concat(sigs.Where(s => s.kind == "ini").Take(6)).ToList();
                }
                else
                {
                    var id = Str(msg, "id");
                    // An unknown id removes nothing, and the unchanged list is saved again.
                    sigs.RemoveAll(s => s.id == id);
                }
                SaveSigs(sigs);
                e.Response = SignReply(200, new { ok = true });
            }
            catch (Exception ex)
            {
                LogError("Sign (saved signatures): " + ex.Message);
                e.Response = SignReply(500, new { error = "Couldn't save it." });
            }
            return true;
        }
        // The sign page's panel "Your details". Like the signatures: on this computer,
        // or nowhere, so an answer is typed once.
        if (name == "sign-details" || name == "sign-details-save")
        {
            if (!ours) { e.Response = SignReply(403, new { error = "Not allowed" }); return true; }
            if (name == "sign-details")
            {
                e.Response = SignReply(200, new { items = LoadDetails() });
                return true;
            }
            if (e.Request.Method != "POST" || e.Request.Content == null)
            { e.Response = SignReply(403, new { error = "Not allowed" }); return true; }
            try
            {
                string body;
                using (var sr = new StreamReader(e.Request.Content)) body = sr.ReadToEnd();
                // Caps: 100,000 characters of body and at most 40 items. Each label is 1–80
                // characters and each value 1–600, after trimming.
                if (body.Length > 100_000) { e.Response = SignReply(413, new { error = "Too big" }); return true; }
                var items = new List<DetailItem>();
                // A body with no "items" array counts as an empty list, which deletes the file.
                if (JsonDocument.Parse(body).RootElement.TryGetProperty("items", out var arr)
                    && arr.ValueKind == JsonValueKind.Array)
                {
                    foreach (var o in arr.EnumerateArray().Take(40))
                    {
                        var l = Str(o, "label").Trim();
                        var v = Str(o, "value").Trim();
                        // Items outside these limits are dropped silently. The rest are still
                        // saved.
                        if (l.Length == 0 || l.Length > 80 || v.Length == 0 || v.Length > 600) continue;
                        items.Add(new DetailItem(l, v));
                    }
                }
                if (items.Count == 0)
                {
                    try { File.Delete(DetailsDat); } catch { }    // nothing left to keep - remove the file, don't leave it empty
                }
                else
                {
                    Directory.CreateDirectory(DataDir);
                    // DataDir may not exist yet on a first save.
                    File.WriteAllBytes(DetailsDat, Protected.Protect(JsonSerializer.SerializeToUtf8Bytes(items)));
                }
                e.Response = SignReply(200, new { ok = true });
            }
            catch (Exception ex)
            {
                LogError("Sign (my details): " + ex.Message);
                e.Response = SignReply(500, new { error = "Couldn't save them." });
            }
            return true;
        }
        return false;
    }

    // ===================== signature pad's "my details" ======================

    static string DetailsDat => Path.Combine(DataDir, "sign-details.dat");
    static List<DetailItem> LoadDetails()
    {
        // Any failure counts as "no details": a missing file, one that won't unprotect, or bad
        // JSON. A JSON null also gives an empty list.
        try { return JsonSerializer.Deserialize<List<DetailItem>>(Protected.Unprotect(File.ReadAllBytes(DetailsDat))) ?? new(); }
        catch { return new(); }
    }

    // ===================== my signatures, kept for every document ============

    static string SigsFile => Path.Combine(DataDir, "signatures.dat");
    static List<SavedSig> LoadSigs()
    {
        // The same rule as LoadDetails: any failure, or a JSON null, gives an empty list.
        try { return JsonSerializer.Deserialize<List<SavedSig>>(Protected.Unprotect(File.ReadAllBytes(SigsFile))) ?? new(); }
        catch { return new(); }
    }
    static void SaveSigs(List<SavedSig> list)
    {
        // An empty list deletes the file instead of writing an empty one.
        if (list.Count == 0) { try { File.Delete(SigsFile); } catch { } return; }
        File.WriteAllBytes(SigsFile, Protected.Protect(JsonSerializer.SerializeToUtf8Bytes(list)));
    }

    // ===================== signature page's buttons ==========================

    void OnSignPageMessage(JsonElement msg)
    {
        if (Str(msg, "t") == "sign-back")
        {
            // "sign-back" doesn't need a saved path. It returns to the tab the PDF came from, if
            // that tab is still open.
            if (_signFiles.TryGetValue(Str(msg, "file"), out var f) && f.Tab != null && TabAlive(f.Tab))
            {
                FocusTab(f.Tab!);
                // The tab steps back only while it is still showing that PDF as its page. A tab
                // that has moved on is left where it is.
                try { if (f.Tab!.View.CoreWebView2.CanGoBack && ShowsPdf(f.Tab)) f.Tab.View.CoreWebView2.GoBack(); } catch { }
            }
            return;
        }
        var path = Str(msg, "path");
        // Open, show and print accept only paths saved through sign-save, and only while the file
        // still exists.
        if (!_signSaved.Contains(path) || !File.Exists(path)) return;                  // only our own saved copies
        try
        {
            switch (Str(msg, "t"))
            {
                case "sign-open": Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); break;
                // /select opens the folder with the file highlighted.
                case "sign-show": Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true }); break;
                case "sign-print": _ = PrintPdfAsync(path); break;
            }
        }
        catch (Exception ex)
        {
            LogError("Sign: " + ex.Message);
        }
    }

    /// <summary>Whether the tab is showing a PDF of its own.</summary>
    static bool ShowsPdf(BrowserTab t) => _showingPdf.Contains(t);

    /// <summary>Opens the saved PDF in a background tab of our own and prints it
    /// from there once it has loaded.</summary>
    async Task PrintPdfAsync(string path)
    {
        // The PDF is opened in a background tab, so the current tab stays active.
        var tab = await NewTabAsync(new Uri(path).AbsoluteUri, makeActive: false);
        var core = tab.View.CoreWebView2;
        void Done(object? _, CoreWebView2NavigationCompletedEventArgs __)
        {
            core.NavigationCompleted -= Done;   // print once, not at every later page in this tab
            // The print call is started, not awaited.
            try { core.ExecuteScriptAsync("window.print()"); LogEvent("PDF: opened for printing."); }
            catch (Exception ex) { LogError("PDF: " + ex.Message); }
        }
        core.NavigationCompleted += Done;
    }

    // ==== e-mail, by building the message ourselves (MAPISendMail) ====
    // A `mailto:` can't attach a file, so this is the door into Outlook, the Mail app,
    // or whatever mail program the person already uses. It runs on a thread of its own.

    /// <summary>Starts the ordinary new-mail box, with the file attached. Waits on MAPI
    /// for as long as the mail client keeps the call open - it opens the message first.</summary>
    static int EmailWithAttachment(string path)
    {
        var file = new MapiFileDescW { pathName = path, fileName = Path.GetFileName(path) };
        // The message points at the file descriptor, so the descriptor has to sit in unmanaged
        // memory for the whole call.
        var ptr = Marshal.AllocHGlobal(Marshal.SizeOf<MapiFileDescW>());
        try
        {
            Marshal.StructureToPtr(file, ptr, false);
            var msg = new MapiMessageW
            {
                subject = Path.GetFileNameWithoutExtension(path),
                noteText = "Please find the signed form attached.\r\n",
                fileCount = 1, files = ptr,
            };
            // Returns MAPI's own result code, and 0 means success. This call blocks for as long as
            // the mail client keeps the message open.
            return MAPISendMailW(IntPtr.Zero, IntPtr.Zero, msg, 13 /* log on if needed + modeless mail dialog */, 0);
        }
        catch { return -1; }
        finally { Marshal.DestroyStructure<MapiFileDescW>(ptr); Marshal.FreeHGlobal(ptr); }
    }

    // ================= a PDF on a page: find it, then let you edit it =========

    /// <summary>Watching a tab: finds a PDF the tab is showing as its page and offers to
    /// fill it in and sign it - *for that tab*. And the download path, for a PDF the site
    /// offers as a file: once it's saved, the same offer.</summary>
    void WatchForPdfs(BrowserTab tab)
    {
        var core = tab.View.CoreWebView2;

        // Navigating away from a PDF's own page ends that
        core.NavigationStarting += (_, _) => _showingPdf.Remove(tab);

        core.WebResourceResponseReceived += async (_, e) =>
        {
            try
            {
                // Only the page's main document
                if (e.Request.Uri != core.Source || e.Response.StatusCode != 200) return;
                if (!(e.Response.Headers.GetHeader("Content-Type") ?? "").StartsWith("application/pdf", StringComparison.OrdinalIgnoreCase)) return;
                // The tab is marked as showing a PDF before the body is read. It stays marked even
                // when the file turns out too big to offer.
                _showingPdf.Add(tab);
                var uri = e.Request.Uri;
                // The name is the last path segment, unescaped. ".pdf" is added below if it is
                // missing.
                var name = ChatFileName(Uri.UnescapeDataString(new Uri(uri).Segments.LastOrDefault() ?? "form.pdf"));
                if (!name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) name += ".pdf";
                using var body = await e.Response.GetContentAsync();
                if (body == null) return;
                using var ms = new MemoryStream();
                await body.CopyToAsync(ms);
                if (ms.Length > FileMax) return;       // too big to serve from memory - left as-is
                var data = ms.ToArray();
                // The offer carries the bytes, so sign-file serves them from memory.
                ShowBar(tab, "sign", "This is a PDF. Want to fill it in or sign it?",
                    new BarButton("✍ Fill in and sign", () => tab.Win.OpenInSignAsync(name, data, null, tab)));
            }
            catch (Exception ex) { LogError("Sign (PDF in tab): " + ex.Message); }
        };

        // A PDF the site offers as a file: once it's downloaded, offer to fill it in from disk.
        core.DownloadStarting += (_, e) =>
        {
            var op = e.DownloadOperation;
            op.StateChanged += (_, _) =>
            {
                // Only a finished download counts. Other state changes are ignored.
                if (op.State != CoreWebView2DownloadState.Completed) return;
                var path = op.ResultFilePath;
                if (!path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) return;
                // This offer carries a path and no bytes, so sign-file reads the file from disk.
                Dispatcher.Invoke(() => ShowBar(tab, "sign",
                    $"Downloaded {Path.GetFileName(path)}. Want to fill it in or sign it?",
                    new BarButton("✍ Fill in and sign", () => tab.Win.OpenInSignAsync(Path.GetFileName(path), null, path, tab))));
            };
        };
    }
}
