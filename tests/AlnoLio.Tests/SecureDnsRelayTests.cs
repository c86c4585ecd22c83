using System.Net;
using System.Net.Sockets;
using System.Text;
using AlnoLio.Stubs;
using Xunit;

namespace AlnoLio.Tests;

// The secure-DNS relay: a SOCKS5 CONNECT by name, the name looked up over DNS-over-HTTPS.
public class SecureDnsRelayTests
{
    static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    // Connects and agrees "no sign-in", as Chromium does.
    static async Task<NetworkStream> GreetAsync(int port)
    {
        var c = new TcpClient();
        await c.ConnectAsync(IPAddress.Loopback, port);
        var s = c.GetStream();
        await s.WriteAsync(new byte[] { 5, 1, 0 });
        var r = new byte[2];
        await s.ReadExactlyAsync(r);
        Assert.Equal(new byte[] { 5, 0 }, r);
        return s;
    }

    static async Task<byte> ConnectByNameAsync(NetworkStream s, string name, int port)
    {
        var n = Encoding.ASCII.GetBytes(name);
        byte[] req = [5, 1, 0, 3, (byte)n.Length, .. n, (byte)(port >> 8), (byte)port];
        await s.WriteAsync(req);
        var reply = new byte[10];
        await s.ReadExactlyAsync(reply);
        return reply[1];
    }

    [Fact]
    public async Task A_connect_by_name_reaches_the_address_the_provider_gives()
    {
        var echo = new TcpListener(IPAddress.Loopback, 0);
        echo.Start();
        int echoPort = ((IPEndPoint)echo.LocalEndpoint).Port;
        _ = Task.Run(async () =>
        {
            using var c = await echo.AcceptTcpClientAsync();
            var b = new byte[5];
            await c.GetStream().ReadExactlyAsync(b);
            await c.GetStream().WriteAsync(b);
        });
        var doh = new DohServer();
        string prefix = $"http://127.0.0.1:{FreePort()}/";
        doh.Start(prefix);
        try
        {
            var s = await GreetAsync(SecureDnsRelay.Start(prefix + "dns-query"));
            Assert.Equal(0, await ConnectByNameAsync(s, "localhost", echoPort));
            await s.WriteAsync("hello"u8.ToArray());
            var back = new byte[5];
            await s.ReadExactlyAsync(back);
            Assert.Equal("hello", Encoding.ASCII.GetString(back));
            Assert.Contains("localhost", doh.Asked);
        }
        finally { doh.Stop(); echo.Stop(); }
    }

    [Fact]
    public async Task A_name_the_provider_has_no_address_for_is_refused_as_unreachable()
    {
        var doh = new DohServer();
        string prefix = $"http://127.0.0.1:{FreePort()}/";
        doh.Start(prefix);
        try
        {
            var s = await GreetAsync(SecureDnsRelay.Start(prefix + "dns-query"));
            Assert.Equal(4, await ConnectByNameAsync(s, "nowhere.invalid", 80));
        }
        finally { doh.Stop(); }
    }

    [Fact]
    public async Task A_request_other_than_connect_is_refused()
    {
        var s = await GreetAsync(SecureDnsRelay.Start("quad9"));
        await s.WriteAsync(new byte[] { 5, 2, 0, 1, 127, 0, 0, 1, 0, 80 });   // BIND: never looked up
        var reply = new byte[10];
        await s.ReadExactlyAsync(reply);
        Assert.Equal(7, reply[1]);
    }
}
