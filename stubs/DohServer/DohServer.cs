// Stand-in for a DNS-over-HTTPS provider (dns.quad9.net, cloudflare-dns.com) that SecureDnsRelay asks: it answers
// from this machine's own resolver.
using System.Net;

namespace AlnoLio.Stubs;

/// <summary>Answers RFC 8484 GET queries (?dns=base64url) on a loopback prefix: an A query gets the
/// name's IPv4 addresses (NXDOMAIN when it has none), every other type an empty answer. Keeps the names asked.</summary>
public sealed class DohServer
{
    readonly HttpListener _listener = new();
    public List<string> Asked { get; } = new();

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
            HttpListenerContext c;
            try { c = await _listener.GetContextAsync(); } catch { return; }
            string q = (c.Request.QueryString["dns"] ?? "").Replace('-', '+').Replace('_', '/');
            byte[] query = Convert.FromBase64String(q.PadRight((q.Length + 3) / 4 * 4, '='));
            byte[] reply = Reply(query);
            c.Response.ContentType = "application/dns-message";
            await c.Response.OutputStream.WriteAsync(reply);
            c.Response.Close();
        }
    }

    byte[] Reply(byte[] query)
    {
        int i = 12;
        var labels = new List<string>();
        while (query[i] != 0) { labels.Add(System.Text.Encoding.ASCII.GetString(query, i + 1, query[i])); i += query[i] + 1; }
        int end = i + 5;                                   // the name's 0, type, class
        int type = query[i + 1] << 8 | query[i + 2];
        string name = string.Join('.', labels);
        lock (Asked) Asked.Add(name);
        IPAddress[] found = [];
        if (type == 1)
            try { found = Dns.GetHostAddresses(name, System.Net.Sockets.AddressFamily.InterNetwork); } catch { }
        var r = new List<byte>(query[..end]);
        r[2] = 0x81;                                       // a reply, recursion desired
        r[3] = (byte)(type == 1 && found.Length == 0 ? 0x83 : 0x80);   // recursion available; no such name
        r[7] = (byte)found.Length;
        foreach (var ip in found) { r.AddRange(new byte[] { 0xC0, 12, 0, 1, 0, 1, 0, 0, 0, 60, 0, 4 }); r.AddRange(ip.GetAddressBytes()); }
        return r.ToArray();
    }
}
