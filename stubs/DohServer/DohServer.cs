// Stand-in for a DNS-over-HTTPS provider (dns.quad9.net, cloudflare-dns.com) that SecureDnsRelay asks - not a real resolver.
using System.Net;

namespace AlnoLio.Stubs;

/// <summary>Answers RFC 8484 GET queries (?dns=base64url) on a loopback prefix: every A query gets
/// the one address it was made with, every other type an empty answer. Keeps the names asked.</summary>
public sealed class DohServer
{
    readonly HttpListener _listener = new();
    readonly IPAddress _answer;
    public List<string> Asked { get; } = new();

    public DohServer(IPAddress answer) => _answer = answer;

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
        lock (Asked) Asked.Add(string.Join('.', labels));
        var r = new List<byte>(query[..end]);
        r[2] = 0x81; r[3] = 0x80;                          // a reply, recursion available, no error
        bool a = type == 1 && _answer.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork;
        r[7] = (byte)(a ? 1 : 0);
        if (a) { r.AddRange(new byte[] { 0xC0, 12, 0, 1, 0, 1, 0, 0, 0, 60, 0, 4 }); r.AddRange(_answer.GetAddressBytes()); }
        return r.ToArray();
    }
}
