// Stand-in for the launcher's backend (BackendConfig.Endpoint; the launcher reaches it through
// PRILEVIA_BACKEND), with only the endpoints the launcher calls. It serves and writes the data
// folder beside this file, and answers the Server List Ping for each listed server whose
// gameServerIp is on 127.0.0.1. Modrinth is not reached: data/catalog stands in for it.
// Start: dotnet run --project stubs/Backend -- --urls http://127.0.0.1:5080
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using CmlLib.Core.Auth;

var builder = WebApplication.CreateBuilder(args);
var store = new Store(builder.Configuration["data"] ?? Path.Combine(builder.Environment.ContentRootPath, "data"));
builder.Services.AddSingleton(store);
builder.Services.AddHostedService<StatusListeners>();
var app = builder.Build();

app.MapGet("/api/config", () => Results.Text(File.ReadAllText(store.DataFile("config.json")), "application/json"));

app.MapGet("/api/version", (HttpRequest request) =>
{
    var version = JsonNode.Parse(File.ReadAllText(store.DataFile("version.json")))!;
    version["url"] = Absolute(request, (string?)version["url"] ?? "");
    return Results.Json(version);
});
app.MapGet("/downloads/{file}", (string file) => store.SafeFile("downloads", file) is { } path ? Results.File(path) : Results.NotFound());

app.MapGet("/api/servers", () => store.Servers().Select(s => new
{
    s.Id, s.DisplayName, s.GameServerIp, s.Order, s.Visible, s.ImgIcon, s.EnableSRVResolving,
    s.Status.Online, Players = s.Status.Players, MaxPlayers = s.Status.Max,
}));

app.MapGet("/api/servers/{id}", (string id, string? userId, string? metadata, HttpContext context) =>
{
    if (store.Find(id) is not { } server) return Results.NotFound();
    var launcher = server.Launcher.DeepClone().AsObject();
    launcher["name"] = server.Id;
    launcher["displayName"] = server.DisplayName;
    launcher["gameServerIp"] = server.GameServerIp;
    launcher["enableSRVResolving"] = server.EnableSRVResolving;
    var detail = new JsonObject
    {
        ["allowed"] = server.Whitelist.Count == 0 || server.Whitelist.Any(u => u.Uuid == userId),
        ["isOperator"] = userId is not null && server.Operators.Contains(userId),
        ["maintenance"] = server.Maintenance,
        ["maintenanceMessage"] = server.MaintenanceMessage,
        ["launcher"] = launcher,
    };
    if (metadata != "1")
    {
        var manifest = store.Manifest(id);
        foreach (var file in manifest["files"]!.AsArray())
            file!["url"] = Absolute(context.Request, "/files/" + Uri.EscapeDataString(id) + "/" + string.Join('/', ((string)file["path"]!).Split('/').Select(Uri.EscapeDataString)));
        detail["files"] = manifest;
    }
    return Conditional(context, detail.ToJsonString(), "application/json");
});

app.MapGet("/api/notices/{id}", (string id, HttpContext context)
    => store.SafeFile("notices", id + ".md") is { } path ? Conditional(context, File.ReadAllText(path), "text/markdown; charset=utf-8") : Results.NotFound());

app.MapPost("/api/report/{kind}", async (string kind, HttpRequest request, ILogger<Store> log) =>
{
    log.LogInformation("report {Kind}: {Body}", kind, await new StreamReader(request.Body).ReadToEndAsync());
    return Results.Json(new { ok = true });
});

app.MapGet("/files/{id}/{**path}", (string id, string path) => store.SafeFile(Path.Combine("files", id), path) is { } file ? Results.File(file) : Results.NotFound());

// The operator API: every call needs a Bearer token and a listed server.
var op = app.MapGroup("/api/op/servers/{id}").AddEndpointFilter(async (context, next) =>
{
    var authorization = context.HttpContext.Request.Headers.Authorization.ToString();
    if (!authorization.StartsWith("Bearer ") || authorization.Length <= "Bearer ".Length) return Fail("운영자 로그인이 필요합니다.", 401);
    if (store.Find((string)context.HttpContext.Request.RouteValues["id"]!) is null) return Fail("서버를 찾을 수 없습니다.", 404);
    return await next(context);
});

op.MapGet("/files", (string id) => Results.Json(new { ok = true, files = store.ListFiles(id).Select(f => new { path = f.Path, size = f.Size }) }));

op.MapPost("/files", async (string id, HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    if (form.Files["file"] is not { } upload || store.SafeFile(Path.Combine("files", id), form["path"].ToString(), mustExist: false) is not { } target)
        return Fail("업로드할 파일과 경로가 필요합니다.");
    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
    await using (var stream = File.Create(target)) await upload.CopyToAsync(stream);
    return Ok();
});

op.MapPost("/files/delete", (string id, JsonObject body) =>
{
    if (store.SafeFile(Path.Combine("files", id), (string?)body["path"] ?? "") is not { } file) return Fail("파일이 없습니다.");
    File.Delete(file);
    return Ok();
});

op.MapPost("/manifest", (string id) => Results.Json(new { ok = true, files = store.WriteManifest(id) }));

op.MapGet("/mods/search", (string id, string? q) => Results.Json(new
{
    ok = true,
    results = store.Catalog()
        .Where(m => m.Slug.Contains(q ?? "", StringComparison.OrdinalIgnoreCase) || m.Title.Contains(q ?? "", StringComparison.OrdinalIgnoreCase))
        .Select(m => new { slug = m.Slug, title = m.Title }),
}));

op.MapPost("/mods/add", (string id, JsonObject body) =>
{
    if (store.Catalog().FirstOrDefault(m => m.Slug == (string?)body["slug"]) is not { } mod) return Fail("카탈로그에 없는 모드입니다.");
    store.CopyMod(id, mod);
    store.WriteManifest(id);
    return Ok();
});

// Each jar in mods/ that the catalog knows counts as checked; an older version is replaced by the newest.
op.MapPost("/mods/update", (string id) =>
{
    int updated = 0, total = 0;
    var mods = store.ServerFile(id, "mods");
    var catalog = store.Catalog();
    foreach (var jar in Directory.Exists(mods) ? Directory.GetFiles(mods, "*.jar") : [])
    {
        var name = Path.GetFileName(jar);
        if (catalog.FirstOrDefault(m => m.Versions.Any(v => m.JarName(v) == name)) is not { } mod) continue;
        total++;
        if (name == mod.JarName(mod.Versions[^1])) continue;
        File.Delete(jar);
        store.CopyMod(id, mod);
        updated++;
    }
    store.WriteManifest(id);
    return Results.Json(new { ok = true, updated, total });
});

op.MapGet("/whitelist", (string id) => Results.Json(new { ok = true, users = store.Find(id)!.Whitelist }));

op.MapPost("/whitelist", (string id, JsonObject body) =>
{
    var input = ((string?)body["nickOrUuid"] ?? "").Trim();
    if (input.Length == 0) return Fail("닉네임 또는 UUID가 필요합니다.");
    // Mojang's name lookup is not reached: a nick gets its offline-player UUID.
    var uuid = input.Replace("-", "");
    var user = uuid.Length == 32 && uuid.All(Uri.IsHexDigit)
        ? new WhitelistUser(uuid.ToLowerInvariant(), null)
        : new WhitelistUser(MSession.CreateOfflineSession(input).UUID!, input);
    WhitelistUser? added = null;
    store.Update(id, server =>
    {
        if ((string?)body["action"] == "remove") server.Whitelist.RemoveAll(u => u.Uuid == user.Uuid);
        else added = server.Whitelist.FirstOrDefault(u => u.Uuid == user.Uuid) ?? Add(server.Whitelist, user);
    });
    return Results.Json(new { ok = true, added });
});

op.MapPost("/maintenance", (string id, JsonObject body) =>
{
    store.Update(id, server =>
    {
        server.Maintenance = (bool?)body["enabled"] ?? false;
        server.MaintenanceMessage = (string?)body["message"];
    });
    return Ok();
});

app.Run();

static WhitelistUser Add(List<WhitelistUser> list, WhitelistUser user) { list.Add(user); return user; }

static IResult Ok() => Results.Json(new { ok = true });

static IResult Fail(string error, int status = 400) => Results.Json(new { ok = false, error }, statusCode: status);

static string Absolute(HttpRequest request, string url)
    => url.StartsWith('/') ? $"{request.Scheme}://{request.Host}{url}" : url;

/// <summary>Answers with an ETag of the body, and 304 when the client already holds it.</summary>
static IResult Conditional(HttpContext context, string body, string contentType)
{
    var etag = "\"" + Convert.ToHexStringLower(SHA1.HashData(Encoding.UTF8.GetBytes(body))) + "\"";
    context.Response.Headers.ETag = etag;
    return context.Request.Headers.IfNoneMatch.Contains(etag) ? Results.StatusCode(304) : Results.Text(body, contentType);
}

public sealed record WhitelistUser(string Uuid, string? Username);

public sealed record ServerStatusData(bool Online, int Players, int Max, string? Motd);

public sealed record Mod(string Slug, string Title, List<string> Versions)
{
    public string JarName(string version) => $"{Slug}-{version}.jar";
}

public sealed class ServerData
{
    public string Id { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string GameServerIp { get; set; } = "";
    public int Order { get; set; }
    public bool Visible { get; set; } = true;
    public string? ImgIcon { get; set; }
    public bool EnableSRVResolving { get; set; }
    public bool Maintenance { get; set; }
    public string? MaintenanceMessage { get; set; }
    public ServerStatusData Status { get; set; } = new(true, 0, 20, null);
    public List<WhitelistUser> Whitelist { get; set; } = [];
    public List<string> Operators { get; set; } = [];
    public JsonObject Launcher { get; set; } = [];
}

/// <summary>The data folder: servers.json, each server's files and manifest, notices and the mod catalog.</summary>
public sealed class Store(string root)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private readonly object _lock = new();

    public string DataFile(string name) => Path.Combine(root, name);

    public string ServerFile(string id, string path) => Path.Combine(root, "files", id, path);

    /// <summary>A file under the given data subfolder, or null when the path leaves it (or is missing).</summary>
    public string? SafeFile(string folder, string path, bool mustExist = true)
    {
        var baseDir = Path.GetFullPath(Path.Combine(root, folder)) + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(Path.Combine(baseDir, path));
        return full.StartsWith(baseDir) && (!mustExist || File.Exists(full)) ? full : null;
    }

    public List<ServerData> Servers()
    {
        lock (_lock) return JsonSerializer.Deserialize<List<ServerData>>(File.ReadAllText(DataFile("servers.json")), Json)!;
    }

    public ServerData? Find(string id) => Servers().FirstOrDefault(s => s.Id == id);

    public void Update(string id, Action<ServerData> change)
    {
        lock (_lock)
        {
            var servers = Servers();
            change(servers.First(s => s.Id == id));
            File.WriteAllText(DataFile("servers.json"), JsonSerializer.Serialize(servers, Json));
        }
    }

    public IEnumerable<(string Path, long Size)> ListFiles(string id)
    {
        var dir = Path.Combine(root, "files", id);
        return Directory.Exists(dir)
            ? Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).Order()
                .Select(f => (Path.GetRelativePath(dir, f).Replace('\\', '/'), new FileInfo(f).Length))
            : [];
    }

    /// <summary>The server's manifest, made from its files on first need.</summary>
    public JsonObject Manifest(string id)
    {
        var file = Path.Combine(root, "manifests", id + ".json");
        if (!File.Exists(file)) WriteManifest(id);
        return JsonNode.Parse(File.ReadAllText(file))!.AsObject();
    }

    public int WriteManifest(string id)
    {
        var files = ListFiles(id).Select(f =>
        {
            using var stream = File.OpenRead(ServerFile(id, f.Path));
            return new { path = f.Path, hash = Convert.ToHexStringLower(SHA1.HashData(stream)), size = f.Size };
        }).ToList();
        var file = Path.Combine(root, "manifests", id + ".json");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, JsonSerializer.Serialize(new { lastUpdate = DateTimeOffset.Now, hashAlgorithm = "sha1", files }, Json));
        return files.Count;
    }

    public List<Mod> Catalog() => JsonSerializer.Deserialize<List<Mod>>(File.ReadAllText(Path.Combine(root, "catalog", "catalog.json")), Json)!;

    public void CopyMod(string id, Mod mod)
    {
        var name = mod.JarName(mod.Versions[^1]);
        Directory.CreateDirectory(ServerFile(id, "mods"));
        File.Copy(Path.Combine(root, "catalog", name), ServerFile(id, "mods/" + name), overwrite: true);
    }
}

/// <summary>Stands in for the game servers: answers the Server List Ping status exchange.</summary>
public sealed class StatusListeners(Store store, ILogger<StatusListeners> log) : BackgroundService
{
    protected override Task ExecuteAsync(CancellationToken ct)
        => Task.WhenAll(store.Servers().Select(s => ListenAsync(s.Id, s.GameServerIp, ct)));

    private async Task ListenAsync(string id, string address, CancellationToken ct)
    {
        var parts = address.Split(':');
        if (parts.Length != 2 || parts[0] is not ("127.0.0.1" or "localhost") || !int.TryParse(parts[1], out var port)) return;
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        log.LogInformation("Server List Ping for {Id} on 127.0.0.1:{Port}", id, port);
        try
        {
            while (true) _ = AnswerAsync(id, await listener.AcceptTcpClientAsync(ct), ct);
        }
        catch (OperationCanceledException) { }
        finally { listener.Stop(); }
    }

    /// <summary>Reads the handshake and the status request, then writes the status JSON.</summary>
    private async Task AnswerAsync(string id, TcpClient client, CancellationToken ct)
    {
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                // A vanilla server reads the handshake's next state and checks each packet id, and
                // it goes to login when the next state is 2. This stub only reads each of the two
                // packets' length prefixes and skips their bytes, so any two length-prefixed
                // packets, a login handshake included, get the status answer.
                for (var packet = 0; packet < 2; packet++)
                    await stream.ReadExactlyAsync(new byte[await ReadVarIntAsync(stream, ct)], ct);
                var status = store.Find(id)!.Status;
                // A real server reports its own version, protocol number and MOTD, and may add a
                // player sample. Here the version and protocol are fixed, and the counts and text
                // come from the Status stored in servers.json, which is read again for each
                // connection.
                var json = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
                {
                    version = new { name = "1.21.1", protocol = 767 },
                    players = new { max = status.Max, online = status.Players },
                    description = new { text = status.Motd ?? "" },
                }));
                var payload = new List<byte> { 0 };
                payload.AddRange(VarInt(json.Length));
                payload.AddRange(json);
                // After the status response, a vanilla server waits for the ping packet and echoes
                // its 8-byte payload as the pong. This stub closes the connection once the status
                // is written, so a client that measures latency gets no pong.
                await stream.WriteAsync(VarInt(payload.Count).Concat(payload).ToArray(), ct);
            }
            catch (Exception ex) { log.LogDebug(ex, "ping answer failed"); }
        }
    }

    private static async Task<int> ReadVarIntAsync(Stream stream, CancellationToken ct)
    {
        int value = 0, shift = 0;
        var one = new byte[1];
        do
        {
            await stream.ReadExactlyAsync(one, ct);
            value |= (one[0] & 0x7f) << shift;
            shift += 7;
        } while ((one[0] & 0x80) != 0 && shift < 35);
        return value;
    }

    private static byte[] VarInt(int value)
    {
        var bytes = new List<byte>();
        var v = (uint)value;
        do
        {
            var b = (byte)(v & 0x7f);
            v >>= 7;
            bytes.Add(v != 0 ? (byte)(b | 0x80) : b);
        } while (v != 0);
        return [.. bytes];
    }
}
