/*
 * Wraps the backend operator API for one server at a time: listing, uploading, deleting and
 * downloading files, rebuilding the manifest, updating, searching and adding mods, editing the
 * whitelist and toggling maintenance. Each call gets a fresh client from Client, which attaches
 * the bearer token, and builds its URL with Op. Except for the file download, the response goes to
 * ReadAsync, which turns an ok=false or unparsable body into an InvalidOperationException.
 * GetMyServersAsync instead swallows every failure and returns an empty list.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Options;
using LANDELIX.Core.Configs;
using LANDELIX.Core.Models;

namespace LANDELIX.Core.Services;

/// <summary>
/// 백엔드 운영 API(/api/op/*) 용 HTTP 클라이언트.
/// 로그인한 사용자 세션(JWT)을 그대로 사용하며,
/// 환경변수로 토큰을 지정하면 그것을 우선 사용한다.
/// </summary>
public sealed class HttpOperatorService : IOperatorService
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading for every request
    /// body sent and response parsed here.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly IHttpClientFactory _factory;
    private readonly ISessionService _session;
    private readonly string _baseUrl;

    public HttpOperatorService(IHttpClientFactory factory, ISessionService session, IOptions<BackendConfig> backend)
    {
        _factory = factory;
        _session = session;
        // The trailing slash is trimmed because every URL below appends its own leading slash;
        // otherwise an endpoint ending in '/' would produce a doubled '//api/...'.
        _baseUrl = backend.Value.Endpoint.TrimEnd('/');
    }

    private HttpClient Client(TimeSpan? timeout = null)
    {
        var c = _factory.CreateClient("backend-op");
        // The client comes from the factory on every call, so this timeout and the Authorization
        // header apply to this request only. The default is 30 seconds; uploads, downloads and
        // batch operations pass longer values.
        c.Timeout = timeout ?? TimeSpan.FromSeconds(30);
        // 환경변수가 있으면 그것을 우선, 없으면 런처에 로그인한 사람의 JWT.
        var token = Environment.GetEnvironmentVariable("PRILEVIA_OP_TOKEN");
        // The environment variable wins. The logged-in session's access token is used only when it
        // is unset or empty, and with neither the request goes out with no Authorization header.
        if (string.IsNullOrEmpty(token)) token = _session.Session?.AccessToken;
        if (!string.IsNullOrEmpty(token))
            c.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        return c;
    }

    /// <summary>
    /// Only serverId is escaped; sub is inserted as is, so multi-segment paths such as files/delete
    /// or mods/search keep their slash.
    /// </summary>
    private string Op(string serverId, string sub) =>
        $"{_baseUrl}/api/op/servers/{Uri.EscapeDataString(serverId)}/{sub}";

    /// <summary>공통 응답.</summary>
    private class OpResponse
    {
        /// <summary>
        /// Every operator response shares ok and error; each subclass below adds the payload field
        /// of one endpoint.
        /// </summary>
        [JsonPropertyName("ok")] public bool Ok { get; set; }
        [JsonPropertyName("error")] public string? Error { get; set; }
    }

    private sealed class OpServersResponse : OpResponse
    {
        [JsonPropertyName("servers")] public List<OpServerRef> Servers { get; set; } = new();
    }
    private sealed class OpFilesResponse : OpResponse
    {
        [JsonPropertyName("files")] public List<OpFileEntry> Files { get; set; } = new();
    }
    private sealed class OpManifestResponse : OpResponse
    {
        /// <summary>
        /// Here files is a count, not a list as in OpFilesResponse.
        /// </summary>
        [JsonPropertyName("files")] public int Files { get; set; }
    }
    private sealed class OpModUpdateResponse : OpResponse
    {
        [JsonPropertyName("updated")] public int Updated { get; set; }
        [JsonPropertyName("total")] public int Total { get; set; }
    }
    private sealed class OpModSearchResponse : OpResponse
    {
        [JsonPropertyName("results")] public List<ModSearchResult> Results { get; set; } = new();
    }
    private sealed class OpWhitelistResponse : OpResponse
    {
        [JsonPropertyName("users")] public List<WhitelistEntry> Users { get; set; } = new();
    }
    private sealed class OpWhitelistAddResponse : OpResponse
    {
        [JsonPropertyName("added")] public WhitelistEntry? Added { get; set; }
    }

    /// <summary>실패(ok=false)면 백엔드가 준 사유를 메시지로 던진다.</summary>
    private static async Task<T> ReadAsync<T>(HttpResponseMessage res, CancellationToken ct) where T : OpResponse
    {
        // The HTTP status is not checked first. A non-2xx reply whose JSON body has ok=false
        // surfaces the backend's error text, and a 2xx reply without ok=true still throws.
        var body = await res.Content.ReadAsStringAsync(ct);
        T? parsed = null;
        try { parsed = JsonSerializer.Deserialize<T>(body, Json); }
        catch { /* 비-JSON 응답은 아래 조건에서 HTTP 상태로 처리 */ }
        if (parsed == null || !parsed.Ok)
            throw new InvalidOperationException(parsed?.Error ?? $"요청 실패 (HTTP {(int)res.StatusCode})");
        return parsed;
    }

    // ---------- 서버 목록 ----------

    public async Task<IReadOnlyList<OpServerRef>> GetMyServersAsync(CancellationToken ct = default)
    {
        // 조용한 배경 조회 - 실패하면 빈 목록.
        try
        {
            // A non-success status returns an empty list before the body is read. The catch below
            // also absorbs timeouts, network errors, cancellation and ok=false, so callers cannot
            // tell no servers from a failed lookup.
            var res = await Client().GetAsync($"{_baseUrl}/api/op/servers", ct);
            if (!res.IsSuccessStatusCode) return Array.Empty<OpServerRef>();
            return (await ReadAsync<OpServersResponse>(res, ct)).Servers;
        }
        catch { return Array.Empty<OpServerRef>(); }
    }

    // ---------- 파일 ----------

    public async Task<IReadOnlyList<OpFileEntry>> GetFilesAsync(string serverId, CancellationToken ct = default)
    {
        var res = await Client().GetAsync(Op(serverId, "files"), ct);
        return (await ReadAsync<OpFilesResponse>(res, ct)).Files;
    }

    public async Task UploadFileAsync(string serverId, string remotePath, string localFile, CancellationToken ct = default)
    {
        // The file is streamed rather than loaded into memory. The form field path names the
        // remote destination and the field file carries the bytes under the local file name.
        await using var fs = File.OpenRead(localFile);
        using var content = new MultipartFormDataContent
        {
            { new StringContent(remotePath), "path" },
            { new StreamContent(fs), "file", Path.GetFileName(localFile) }
        };
        var res = await Client(TimeSpan.FromMinutes(10)).PostAsync(Op(serverId, "files"), content, ct);
        await ReadAsync<OpResponse>(res, ct);
    }

    public async Task DeleteFileAsync(string serverId, string remotePath, CancellationToken ct = default)
    {
        // Deletion is a POST with a JSON body holding only path, not an HTTP DELETE.
        var res = await Client().PostAsJsonAsync(Op(serverId, "files/delete"), new { path = remotePath }, Json, ct);
        await ReadAsync<OpResponse>(res, ct);
    }

    public async Task DownloadFileAsync(string serverId, string remotePath, string localFile, CancellationToken ct = default)
    {
        // 경로 조각마다 인코딩해 파일 엔드포인트로 GET.
        var encoded = string.Join('/', remotePath.Split('/').Select(Uri.EscapeDataString));
        // This is the plain file path, not /api/op, and its reply is raw bytes, so ReadAsync is
        // not used. A failure status throws HttpRequestException from EnsureSuccessStatusCode
        // instead.
        var url = $"{_baseUrl}/files/{Uri.EscapeDataString(serverId)}/{encoded}";
        // ResponseHeadersRead returns once the headers arrive, so the body is copied straight to
        // disk instead of being buffered in memory.
        using var res = await Client(TimeSpan.FromMinutes(10)).GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        res.EnsureSuccessStatusCode();
        Directory.CreateDirectory(Path.GetDirectoryName(localFile)!);
        // File.Create overwrites any existing local file at that path.
        await using var fs = File.Create(localFile);
        await res.Content.CopyToAsync(fs, ct);
    }

    public async Task<int> RegenerateManifestAsync(string serverId, CancellationToken ct = default)
    {
        // The POST has no body; the result is the file count the backend reports for the rebuilt
        // manifest.
        var res = await Client(TimeSpan.FromMinutes(5)).PostAsync(Op(serverId, "manifest"), null, ct);
        return (await ReadAsync<OpManifestResponse>(res, ct)).Files;
    }

    // ---------- 모드 ----------

    public async Task<(int Updated, int Total)> UpdateModsAsync(string serverId, CancellationToken ct = default)
    {
        var res = await Client(TimeSpan.FromMinutes(10)).PostAsync(Op(serverId, "mods/update"), null, ct);
        var r = await ReadAsync<OpModUpdateResponse>(res, ct);
        return (r.Updated, r.Total);
    }

    public async Task<IReadOnlyList<ModSearchResult>> SearchModsAsync(string serverId, string query, CancellationToken ct = default)
    {
        // The query is escaped so that spaces, '&' and '#' stay inside the q parameter.
        var url = Op(serverId, "mods/search") + "?q=" + Uri.EscapeDataString(query);
        var res = await Client().GetAsync(url, ct);
        return (await ReadAsync<OpModSearchResponse>(res, ct)).Results;
    }

    public async Task AddModAsync(string serverId, string slug, CancellationToken ct = default)
    {
        var res = await Client(TimeSpan.FromMinutes(3)).PostAsJsonAsync(Op(serverId, "mods/add"), new { slug }, Json, ct);
        await ReadAsync<OpResponse>(res, ct);
    }

    // ---------- 화이트리스트 ----------

    public async Task<IReadOnlyList<WhitelistEntry>> GetWhitelistAsync(string serverId, CancellationToken ct = default)
    {
        var res = await Client().GetAsync(Op(serverId, "whitelist"), ct);
        return (await ReadAsync<OpWhitelistResponse>(res, ct)).Users;
    }

    public async Task<WhitelistEntry> AddWhitelistAsync(string serverId, string nickOrUuid, CancellationToken ct = default)
    {
        // Add and remove share one endpoint and differ only by the action field; remove passes its
        // uuid under the nickOrUuid key.
        var res = await Client().PostAsJsonAsync(Op(serverId, "whitelist"),
            new { action = "add", nickOrUuid }, Json, ct);
        var r = await ReadAsync<OpWhitelistAddResponse>(res, ct);
        // If the backend reports success but omits added, an empty WhitelistEntry is returned
        // instead of null.
        return r.Added ?? new WhitelistEntry();
    }

    public async Task RemoveWhitelistAsync(string serverId, string uuid, CancellationToken ct = default)
    {
        var res = await Client().PostAsJsonAsync(Op(serverId, "whitelist"),
            new { action = "remove", nickOrUuid = uuid }, Json, ct);
        await ReadAsync<OpResponse>(res, ct);
    }

    // ---------- 점검 ----------

    public async Task SetMaintenanceAsync(string serverId, bool enabled, string? message, CancellationToken ct = default)
    {
        // A null message is sent as an empty string, so the body always carries the field.
        var res = await Client().PostAsJsonAsync(Op(serverId, "maintenance"),
            new { enabled, message = message ?? "" }, Json, ct);
        await ReadAsync<OpResponse>(res, ct);
    }
}
