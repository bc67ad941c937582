/*
 * Queries a Minecraft server's status over a raw TCP connection and reduces the reply to a
 * ServerStatus. PingAsync splits the address, sends a handshake and a status request framed by
 * WritePacketAsync, then reads the reply header with ReadVarIntAsync, followed by the JSON body,
 * which ParseStatusJson turns into player counts and a message. Network errors, timeouts and
 * malformed framing all produce a default ServerStatus instead of an exception.
 */
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using LANDELIX.Core.Models;

namespace LANDELIX.Core.Services;

public sealed class McPingService : IMcPingService
{
    private const int DefaultPort = 25565;
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(3);

    /// <summary>
    /// 마인크래프트 서버 목록 핑 (Server List Ping, 프로토콜 1.7+).
    /// 세션 락 없이 직접 TCP로 수행하므로 게임 실행 중에도 호출 가능합니다.
    /// 실패 시 Online=false.
    /// </summary>
    public async Task<ServerStatus> PingAsync(
        string hostPort, bool enableSrv = false, CancellationToken ct = default)
    {
        var offline = new ServerStatus();
        if (string.IsNullOrWhiteSpace(hostPort))
            return offline;

        var (host, port) = ParseHostPort(hostPort);
        // SRV lookup is only tried for a bare host name. An explicit port, even 25565, skips it.
        if (enableSrv && port == DefaultPort && !hostPort.Contains(':'))
        {
            var srv = await ResolveSrvAsync(host, ct);
            if (srv.HasValue)
                (host, port) = srv.Value;
        }

        try
        {
            using var client = new TcpClient();
            // Linked so that either the caller's token or the three-second timeout cancels the
            // whole exchange, from connect through the last read.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(Timeout);
            await client.ConnectAsync(host, port, cts.Token);

            await using var stream = client.GetStream();

            // Handshake body: packet id 0, protocol version -1, host, the port as two big-endian
            // bytes, and next state 1, which asks for status. The version goes out as five VarInt
            // bytes because WriteVarInt casts to unsigned.
            var handshake = new List<byte> { 0 };
            WriteVarInt(handshake, -1);
            WriteString(handshake, host);
            handshake.Add((byte)(port >> 8));
            handshake.Add((byte)(port & 0xFF));
            WriteVarInt(handshake, 1);
            await WritePacketAsync(stream, handshake.ToArray(), cts.Token);
            await WritePacketAsync(stream, [0x00], cts.Token);

            await ReadVarIntAsync(stream, cts.Token);            // length
            // ReadVarIntAsync returns -1 at end of stream or on an over-long VarInt, which fails
            // this check and the length check below.
            if (await ReadVarIntAsync(stream, cts.Token) != 0x00)// packet id
                return offline;

            int jsonLen = await ReadVarIntAsync(stream, cts.Token);
            // Caps the allocation at two million bytes, so a bogus length cannot request a huge
            // buffer.
            if (jsonLen <= 0 || jsonLen > 2_000_000)
                return offline;

            var buf = new byte[jsonLen];
            int read = 0;
            // ReadAsync may return fewer bytes than requested, so the loop keeps reading until the
            // whole body is in. A zero-byte read means the peer closed early.
            while (read < jsonLen)
            {
                int n = await stream.ReadAsync(buf.AsMemory(read, jsonLen - read), cts.Token);
                if (n <= 0) return offline;
                read += n;
            }

            return ParseStatusJson(Encoding.UTF8.GetString(buf));
        }
        catch
        {
            return offline;
        }
    }

    private static ServerStatus ParseStatusJson(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            var status = new ServerStatus { Online = true };

            if (root.TryGetProperty("players", out var players))
            {
                if (players.TryGetProperty("online", out var o))
                    status.Players = o.GetInt32();
                if (players.TryGetProperty("max", out var m))
                    status.MaxPlayers = m.GetInt32();
            }

            if (root.TryGetProperty("description", out var desc))
            {
                // string이거나 { "text": ... }
                status.Motd = desc.ValueKind == JsonValueKind.String
                    ? desc.GetString()
                    : desc.TryGetProperty("text", out var t) ? t.GetString() : null;
            }

            return status;
        }
        catch
        {
            // The server did answer, so a body that is not valid JSON, or has mistyped fields,
            // still counts as online, just without counts or message.
            return new ServerStatus { Online = true };
        }
    }

    private static (string Host, int Port) ParseHostPort(string hostPort)
    {
        int colon = hostPort.LastIndexOf(':');
        // Requiring colon > 0 stops a leading colon from producing an empty host. A suffix that
        // does not parse as an int leaves the whole string as the host. Example:
        // "mc.example:39600" gives ("mc.example", 39600), while "mc.example" gets port 25565.
        if (colon > 0 && int.TryParse(hostPort[(colon + 1)..], out int p))
            return (hostPort[..colon], p);
        return (hostPort, DefaultPort);
    }

    private static async Task<(string Host, int Port)?> ResolveSrvAsync(string host, CancellationToken ct)
    {
        await Task.CompletedTask;
        return null;
    }

    private static void WriteVarInt(List<byte> buf, int value)
    {
        // Casting to uint lets negative values shift down to zero instead of sign-extending. Each
        // byte carries seven bits, low bits first, with 0x80 marking that more follow: 300 becomes
        // 0xAC 0x02.
        uint v = (uint)value;
        while (true)
        {
            if ((v & ~0x7Fu) == 0)
            {
                buf.Add((byte)v);
                return;
            }
            buf.Add((byte)((v & 0x7F) | 0x80));
            v >>= 7;
        }
    }

    private static void WriteString(List<byte> buf, string s)
    {
        var bytes = Encoding.UTF8.GetBytes(s);
        // The prefix counts UTF-8 bytes, not characters.
        WriteVarInt(buf, bytes.Length);
        buf.AddRange(bytes);
    }

    private static async Task WritePacketAsync(NetworkStream stream, byte[] data, CancellationToken ct)
    {
        var framed = new List<byte>();
        WriteVarInt(framed, data.Length);
        framed.AddRange(data);
        await stream.WriteAsync(framed.ToArray(), ct);
    }

    private static async Task<int> ReadVarIntAsync(NetworkStream stream, CancellationToken ct)
    {
        int value = 0;
        int pos = 0;
        var one = new byte[1];
        while (true)
        {
            int n = await stream.ReadAsync(one.AsMemory(0, 1), ct);
            if (n <= 0) return -1;
            // Mirrors WriteVarInt: 0xAC then 0x02 gives 44 + (2 << 7) = 300. A fifth byte that
            // still has the continuation bit set pushes pos to 35 and returns -1.
            value |= (one[0] & 0x7F) << pos;
            if ((one[0] & 0x80) == 0) return value;
            pos += 7;
            if (pos >= 35) return -1;
        }
    }
}
