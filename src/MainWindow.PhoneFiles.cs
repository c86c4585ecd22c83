using System.Text;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;

namespace AlnoLio;

// "Send from my phone" for a page's file field: the phone uploads through the phone service, the files
// are fetched into PhoneFolder, and the start page's phone.html shows the code to scan and what has come.
public partial class MainWindow
{
    static string PhoneFolder => Path.Combine(Profile.DataDir, "phone");
    static readonly Dictionary<string, (PhonePick Pick, string Link)> _phonePicks = new();

    async Task SendFromPhoneAsync(PhonePick pick)
    {
        if (AccountToken() == null && !await SignInAsync()) return;
        try
        {
            var offer = await PhoneCall("/files/offer", new { id = pick.Id, multiple = pick.Multiple, site = pick.Site });
            _phonePicks[pick.Id] = (pick, Str(offer, "url"));
        }
        catch (Exception ex) { ShowBar(pick.Tab, "phone-files", "Couldn't reach the phone service: " + ex.Message); return; }
        await NewTabAsync(StartUrl + "phone.html?id=" + pick.Id);
    }

    /// <summary>phone/ID/qr.png (the code the phone scans), phone/ID/list.json (what has arrived) and the files.</summary>
    bool ServePhone(CoreWebView2 core, CoreWebView2WebResourceRequestedEventArgs e, string file)
    {
        if (!file.StartsWith("phone/")) return false;
        var parts = file.Split('/', 3);
        Stream? body = null;
        string type = "application/octet-stream";
        if (parts.Length == 3 && _phonePicks.TryGetValue(parts[1], out var p))
        {
            var dir = Path.Combine(PhoneFolder, parts[1]);
            if (parts[2] == "qr.png") { body = new MemoryStream(QrPng(p.Link)); type = "image/png"; }
            else if (parts[2] == "list.json")
            {
                var names = Directory.Exists(dir) ? Directory.GetFiles(dir).Select(Path.GetFileName).ToArray() : [];
                body = new MemoryStream(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(names)));
                type = "application/json";
            }
            else if (PhoneSafe(Path.Combine(dir, Uri.UnescapeDataString(parts[2]))) is { } path)
            {
                body = File.OpenRead(path);
                var ext = Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
                if (ext is "jpg" or "jpeg" or "png" or "gif" or "webp") type = "image/" + (ext == "jpg" ? "jpeg" : ext);
            }
        }
        e.Response = body != null
            ? core.Environment.CreateWebResourceResponse(body, 200, "OK", $"Content-Type: {type}\nCache-Control: no-store")
            : core.Environment.CreateWebResourceResponse(null, 404, "Not found", "");
        return true;
    }

    /// <summary>phone-check: fetch what the phone has sent; phone-use: put it in the page's file field; phone-cancel.</summary>
    void OnPhonePageMessage(JsonElement m)
    {
        var id = Str(m, "id");
        if (!_phonePicks.TryGetValue(id, out var p)) return;
        var dir = Path.Combine(PhoneFolder, id);
        switch (Str(m, "t"))
        {
            case "phone-check":
                _ = FetchPhoneFilesAsync(id, dir);
                break;
            case "phone-use":
                var files = Directory.Exists(dir) ? Directory.GetFiles(dir) : [];
                if (files.Length == 0 || !TabAlive(p.Pick.Tab)) return;
                _phonePicks.Remove(id);   // the files stay: the page reads them when its form is sent
                _ = FillFilePick(p.Pick, files);
                p.Pick.Tab.Win.Activate(p.Pick.Tab);
                break;
            case "phone-cancel":
                _phonePicks.Remove(id);
                try { Directory.Delete(dir, true); } catch { }
                break;
        }
    }

    static async Task FetchPhoneFilesAsync(string id, string dir)
    {
        try
        {
            var got = await PhoneCall("/files?id=" + Uri.EscapeDataString(id));
            Directory.CreateDirectory(dir);
            foreach (var f in got.GetProperty("files").EnumerateArray())
            {
                var name = Path.GetFileName(Str(f, "name"));
                var path = Path.Combine(dir, name);
                if (name.Trim('.').Length == 0 || File.Exists(path)) continue;   // no name, or "." / "..": not a file here
                await File.WriteAllBytesAsync(path, await ChatsHttp.GetByteArrayAsync(Str(f, "url")));
            }
        }
        catch { }   // the page asks again in a few seconds
    }

    /// <summary>A frame's own page (a meeting embedded in another site) uses the chosen camera too.</summary>
    static void WatchFramesForCamera(CoreWebView2 core) =>
        core.FrameCreated += (_, e) => e.Frame.DOMContentLoaded += async (_, _) =>
        {
            try { await e.Frame.ExecuteScriptAsync(CameraInjection()); } catch { }   // the frame may be gone
        };
}
