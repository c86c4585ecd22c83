using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;

namespace AlnoLio;

// The PDF sign page: where it is, what it may load, the PDFs handed to it and the copies it saved.
public partial class MainWindow
{
    /// <summary>The sign page (sign.html, an embedded page); its scripts are under sign/.</summary>
    internal const string SignUrl = StartUrl + "sign.html";

    /// <summary>What the sign page may load from sign/, by extension.</summary>
    static readonly Dictionary<string, string> SignTypes = new()
    {
        [".js"] = "text/javascript", [".mjs"] = "text/javascript", [".css"] = "text/css",
    };

    // App-wide: the page may be in another window by the time it asks.
    static readonly Dictionary<string, SignFile> _signFiles = new();   // token in the page's address -> the PDF
    static readonly HashSet<string> _signSaved = new(StringComparer.OrdinalIgnoreCase);   // our saved copies: only these are opened, printed, mailed
    static (string Path, DateTime At) _lastSigned;
    static readonly HashSet<BrowserTab> _showingPdf = new();   // tabs whose page is a PDF

    /// <summary>A JSON answer to the sign page.</summary>
    static CoreWebView2WebResourceResponse SignReply(int status, object body) =>
        _env!.Result.CreateWebResourceResponse(new MemoryStream(JsonSerializer.SerializeToUtf8Bytes(body)), status,
            status == 200 ? "OK" : "Error", "Content-Type: application/json\nCache-Control: no-store");

    /// <summary>Opens the sign page in a new tab beside the PDF, with a token that lets it fetch that PDF.</summary>
    internal async Task OpenInSignAsync(string name, byte[]? data, string? path, BrowserTab from)
    {
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant();
        _signFiles[token] = new SignFile(name, data, path ?? "", from);
        ClearBar(from, "sign");
        await NewTabAsync(SignUrl + "?t=" + token, from.IsPrivate);
    }

    /// <summary>A path in dir for name that is not taken yet: "form.pdf", then "form (2).pdf" and so on.</summary>
    static string UniquePath(string dir, string name)
    {
        var path = Path.Combine(dir, name);
        var stem = Path.GetFileNameWithoutExtension(name);
        var ext = Path.GetExtension(name);
        for (int i = 2; File.Exists(path); i++)
            path = Path.Combine(dir, $"{stem} ({i}){ext}");
        return path;
    }

    static string DownloadsFolder()
    {
        var d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        Directory.CreateDirectory(d);
        return d;
    }

    /// <summary>A log of ordinary events, beside the error log, kept as short.</summary>
    internal static void LogEvent(string text)
    {
        try
        {
            string path = Path.Combine(DataDir, "events.log");
            Directory.CreateDirectory(DataDir);
            if (File.Exists(path) && new FileInfo(path).Length > 200_000) File.Delete(path);
            File.AppendAllText(path, $"{DateTime.Now:u} {text}\n");
        }
        catch { }
    }
}
