// Stand-in for the account sync server (accounts.example/api/browser/account/sync) that SyncCore talks to - not the real service.
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlnoLio.Stubs;

/// <summary>Keeps one opaque blob and its version per bearer token, in memory.
/// GET gives {version, blob}; POST {baseVersion, blob} stores it, or 409 when someone saved first;
/// POST .../delete drops the blob but keeps the version counting.</summary>
public sealed class SyncServer
{
    readonly HttpListener _listener = new();
    readonly Dictionary<string, (int version, string? blob)> _accounts = new();
    static readonly JsonSerializerOptions _json = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    /// <summary>Listens on a loopback prefix such as "http://127.0.0.1:5099/"; any path under it is the sync address.</summary>
    public void Start(string prefix)
    {
        _listener.Prefixes.Add(prefix);
        _listener.Start();
        _ = ServeAsync();
    }

    public void Stop() => _listener.Close();

    async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException) { return; }   // stopped
            var (status, body) = Answer(ctx.Request);
            var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body, _json));
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            await ctx.Response.OutputStream.WriteAsync(bytes);
            ctx.Response.Close();
        }
    }

    // One request at a time, so no locking is needed.
    (int, object) Answer(HttpListenerRequest req)
    {
        var token = req.Headers["Authorization"] ?? "";
        if (!token.StartsWith("Bearer ")) return (401, new { error = "Please sign in again." });
        _accounts.TryGetValue(token, out var acc);
        if (req.HttpMethod == "GET") return (200, new { acc.version, acc.blob });
        if (req.HttpMethod != "POST") return (405, new { error = "Not here." });
        if (req.Url!.AbsolutePath.EndsWith("/delete"))
        {
            _accounts[token] = (acc.version, null);
            return (200, new { });
        }
        using var reader = new StreamReader(req.InputStream, Encoding.UTF8);
        var j = JsonDocument.Parse(reader.ReadToEnd()).RootElement;
        if (j.GetProperty("baseVersion").GetInt32() != acc.version) return (409, new { error = "Someone else saved first." });
        _accounts[token] = (acc.version + 1, j.GetProperty("blob").GetString());
        return (200, new { version = acc.version + 1 });
    }
}
