/*
 * Tests McPingService against a loopback TcpListener that plays a minimal Server List Ping server.
 * ServeOnce skips two length-prefixed packets, the handshake and the status request. It then
 * writes one packet holding id 0 and the JSON text prefixed by its VarInt length, with the whole
 * packet prefixed by its own VarInt length. The tests cover a plain-string and an object
 * description, a closed port reading as offline, and a non-numeric port. In that last case the
 * whole text is kept as the host, while a bare host falls back to port 25565.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using LANDELIX.Core.Services;

namespace LANDELIX.Core.Tests;

public class PingTests
{
    /// <summary>Answers one Server List Ping on loopback: reads the handshake and status request, writes the status JSON.</summary>
    private static async Task ServeOnce(TcpListener listener, string json)
    {
        using var client = await listener.AcceptTcpClientAsync();
        var stream = client.GetStream();
        // Each packet starts with its VarInt length, so reading exactly that many bytes skips it
        // without parsing.
        for (var packet = 0; packet < 2; packet++)
        {
            var length = ReadVarInt(stream);
            stream.ReadExactly(new byte[length]);
        }
        var body = Encoding.UTF8.GetBytes(json);
        var payload = new List<byte> { 0 };
        payload.AddRange(VarInt(body.Length));
        payload.AddRange(body);
        stream.Write([.. VarInt(payload.Count), .. payload]);
    }

    private static int ReadVarInt(Stream stream)
    {
        int value = 0, shift = 0, b;
        // Seven bits per byte, low group first, with the high bit meaning more follows. For
        // example, 0xAC 0x02 gives 44 + (2 << 7) = 300.
        do { b = stream.ReadByte(); value |= (b & 0x7f) << shift; shift += 7; } while ((b & 0x80) != 0);
        return value;
    }

    private static byte[] VarInt(int value)
    {
        var bytes = new List<byte>();
        // VarInt(300) gives 300 & 0x7f = 44 with the continue bit set, which is 0xAC. The value
        // 300 >> 7 = 2 then gives the last byte, 0x02.
        do { var b = (byte)(value & 0x7f); value >>= 7; bytes.Add(value != 0 ? (byte)(b | 0x80) : b); } while (value != 0);
        return [.. bytes];
    }

    private static async Task<Models.ServerStatus?> Ping(string json)
    {
        // Port 0 lets the OS choose a free port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            // Serving starts before the ping so the accept is waiting. It is awaited afterwards so
            // server-side errors fail the test.
            var served = ServeOnce(listener, json);
            var status = await new McPingService().PingAsync($"127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}");
            await served;
            return status;
        }
        finally { listener.Stop(); }
    }

    [Fact]
    public async Task Ping_ReadsPlayersAndMotd()
    {
        var status = await Ping("""{"players":{"online":3,"max":20},"description":"어서 오세요"}""");
        Assert.True(status!.Online);
        Assert.Equal(3, status.Players);
        Assert.Equal(20, status.MaxPlayers);
        Assert.Equal("어서 오세요", status.Motd);

        Assert.Equal("공지", (await Ping("""{"players":{"online":0,"max":5},"description":{"text":"공지"}}"""))!.Motd);
    }

    [Fact]
    public async Task Ping_ClosedPortIsOffline_AndANonNumericPortKeepsTheWholeHost()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // Stopping after reading the port leaves a port where the connection is refused.
        listener.Stop();
        Assert.False((await new McPingService().PingAsync($"127.0.0.1:{port}"))!.Online);

        // Binds the default port, so this test fails if something else on the machine already uses
        // it.
        var defaultPort = new TcpListener(IPAddress.Loopback, 25565);
        defaultPort.Start();
        try
        {
            var served = ServeOnce(defaultPort, """{"players":{"online":1,"max":2}}""");
            Assert.False((await new McPingService().PingAsync("127.0.0.1:abc"))!.Online);
            Assert.True((await new McPingService().PingAsync("127.0.0.1"))!.Online);
            await served;
        }
        finally { defaultPort.Stop(); }
    }
}
