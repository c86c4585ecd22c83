using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace AlnoLio;

/// <summary>Secure DNS without a VPN: a small SOCKS5 relay on the loopback that the page engine
/// is pointed at. Chromium hands SOCKS5 the site's name, so every name is looked up here over
/// DNS-over-HTTPS with the chosen provider, and the network's own DNS never sees it.</summary>
public static class SecureDnsRelay
{
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(8) };

    /// <summary>The provider's DNS-over-HTTPS address for a secure-DNS choice; a choice that is
    /// itself an address is used as it is.</summary>
    internal static string ProviderUrl(string mode) => mode switch
    {
        "quad9" => "https://dns.quad9.net/dns-query",
        _ when mode.StartsWith("https://") || mode.StartsWith("http://") => mode,
        _ => "https://cloudflare-dns.com/dns-query",
    };

    /// <summary>Starts the relay for this choice and returns the loopback port it listens on.</summary>
    public static int Start(string mode)
    {
        string doh = ProviderUrl(mode);
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                TcpClient c;
                try { c = await listener.AcceptTcpClientAsync(); } catch { return; }
                _ = Task.Run(() => ServeAsync(c, doh));
            }
        });
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    // One SOCKS5 connection: no-auth greeting, a CONNECT request, then bytes both ways.
    static async Task ServeAsync(TcpClient client, string doh)
    {
        using (client)
        {
            try
            {
                var s = client.GetStream();
                var head = await ReadAsync(s, 2);
                if (head[0] != 5) return;                                   // not SOCKS5: nothing to say
                var methods = await ReadAsync(s, head[1]);
                bool noAuth = Array.IndexOf(methods, (byte)0) >= 0;
                await s.WriteAsync(new byte[] { 5, (byte)(noAuth ? 0 : 0xFF) });
                if (!noAuth) return;

                var req = await ReadAsync(s, 4);
                if (req[0] != 5 || req[1] != 1) { await ReplyAsync(s, 7); return; }   // only CONNECT
                IPAddress? ip;
                switch (req[3])
                {
                    case 1: ip = new IPAddress(await ReadAsync(s, 4)); break;
                    case 4: ip = new IPAddress(await ReadAsync(s, 16)); break;
                    case 3:
                        var len = await ReadAsync(s, 1);
                        string name = Encoding.ASCII.GetString(await ReadAsync(s, len[0]));
                        ip = IPAddress.TryParse(name, out var lit) ? lit : await ResolveAsync(name, doh);
                        break;
                    default: await ReplyAsync(s, 8); return;                // unknown address type
                }
                int port = BinaryPrimitives.ReadUInt16BigEndian(await ReadAsync(s, 2));
                if (ip == null) { await ReplyAsync(s, 4); return; }          // the name has no address
                using var remote = new TcpClient(ip.AddressFamily);
                try { await remote.ConnectAsync(ip, port); }
                catch { await ReplyAsync(s, 5); return; }
                await ReplyAsync(s, 0);
                var r = remote.GetStream();
                // Either side closing ends both.
                await Task.WhenAny(s.CopyToAsync(r), r.CopyToAsync(s));
            }
            catch { }   // the page or the site went away
        }
    }

    static Task ReplyAsync(NetworkStream s, byte code) =>
        s.WriteAsync(new byte[] { 5, code, 0, 1, 0, 0, 0, 0, 0, 0 }).AsTask();

    static async Task<byte[]> ReadAsync(Stream s, int n)
    {
        var b = new byte[n];
        await s.ReadExactlyAsync(b);
        return b;
    }

    /// <summary>The name's address over DNS-over-HTTPS (RFC 8484): IPv4 first, then IPv6.</summary>
    internal static async Task<IPAddress?> ResolveAsync(string name, string doh)
    {
        foreach (ushort type in new ushort[] { 1, 28 })
        {
            string q = Convert.ToBase64String(Query(name, type)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            using var req = new HttpRequestMessage(HttpMethod.Get, doh + "?dns=" + q);
            req.Headers.Accept.ParseAdd("application/dns-message");
            using var res = await Http.SendAsync(req);
            if (!res.IsSuccessStatusCode) continue;
            if (FirstAddress(await res.Content.ReadAsByteArrayAsync(), type) is { } ip) return ip;
        }
        return null;
    }

    static byte[] Query(string name, ushort type)
    {
        var b = new List<byte> { 0, 0, 1, 0, 0, 1, 0, 0, 0, 0, 0, 0 };   // id 0, recursion wanted, one question
        foreach (var label in name.TrimEnd('.').Split('.'))
        {
            b.Add((byte)label.Length);
            b.AddRange(Encoding.ASCII.GetBytes(label));
        }
        b.AddRange(new byte[] { 0, (byte)(type >> 8), (byte)type, 0, 1 });
        return b.ToArray();
    }

    // The first answer of the type asked for, or null (an error, no answer, or a reply cut short).
    static IPAddress? FirstAddress(byte[] m, ushort type)
    {
        try
        {
            if ((m[3] & 0x0F) != 0) return null;
            int qd = m[4] << 8 | m[5], an = m[6] << 8 | m[7], i = 12;
            for (int k = 0; k < qd; k++) i = SkipName(m, i) + 4;
            for (int k = 0; k < an; k++)
            {
                i = SkipName(m, i);
                int t = m[i] << 8 | m[i + 1], len = m[i + 8] << 8 | m[i + 9];
                i += 10;
                if (t == type && len == (type == 1 ? 4 : 16)) return new IPAddress(m.AsSpan(i, len));
                i += len;   // a CNAME on the way: read on
            }
        }
        catch (Exception e) when (e is IndexOutOfRangeException or ArgumentOutOfRangeException) { }
        return null;
    }

    static int SkipName(byte[] m, int i)
    {
        while (true)
        {
            int len = m[i];
            if (len == 0) return i + 1;
            if ((len & 0xC0) == 0xC0) return i + 2;   // a pointer ends the name
            i += len + 1;
        }
    }
}
