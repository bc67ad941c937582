/*
 * Fetches launcher config, the server list, per-server details, status and notices from the
 * backend as JSON over HTTP. Metadata and notices go through GetConditionalAsync, which
 * revalidates with ETags and reuses the cached body on a 304. Status and notice lookups turn any
 * failure into an empty default; config, list and detail calls let exceptions propagate to the
 * caller.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Threading;
using Microsoft.Extensions.Options;
using LANDELIX.Core.Configs;
using LANDELIX.Core.Models;

namespace LANDELIX.Core.Services;

public interface IServerSource
{
    Task<GlobalConfig> GetConfigAsync(CancellationToken ct = default);
    Task<IReadOnlyList<ServerSummary>> GetServersAsync(CancellationToken ct = default);
    Task<ServerDetail?> GetServerDetailAsync(string id, string userId, CancellationToken ct = default);
    /// <summary>
    /// Default interface implementation: a source without a separate metadata call serves the full
    /// detail instead.
    /// </summary>
    Task<ServerDetail?> GetServerMetadataAsync(string id, string userId, CancellationToken ct = default)
        => GetServerDetailAsync(id, userId, ct);
    Task<ServerStatus> GetStatusAsync(string id, CancellationToken ct = default);
    Task<string> GetNoticeAsync(string id, CancellationToken ct = default);
}

public sealed class HttpServerSource : IServerSource
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly IHttpClientFactory _factory;
    private readonly string _baseUrl;
    /// <summary>
    /// Keyed by full request URL, including the query string; each entry holds the ETag and the
    /// body it validates.
    /// </summary>
    private readonly ConcurrentDictionary<string, (string ETag, string Json)> _responses = new(StringComparer.Ordinal);

    public HttpServerSource(IHttpClientFactory factory, IOptions<BackendConfig> backend)
    {
        _factory = factory;
        // Trailing slashes are trimmed because every path below is appended with a leading slash.
        _baseUrl = backend.Value.Endpoint.TrimEnd('/');
    }

    /// <summary>
    /// A fresh factory client per call with a 30-second timeout and no-cache/no-store headers, so
    /// intermediaries do not serve stale data.
    /// </summary>
    private HttpClient Client() { var client = _factory.CreateClient("backend"); client.Timeout = TimeSpan.FromSeconds(30); client.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true }; return client; }
    public async Task<GlobalConfig> GetConfigAsync(CancellationToken ct = default)
        => await Client().GetFromJsonAsync<GlobalConfig>($"{_baseUrl}/api/config", Json, ct) ?? new GlobalConfig();

    public async Task<IReadOnlyList<ServerSummary>> GetServersAsync(CancellationToken ct = default)
        => await Client().GetFromJsonAsync<List<ServerSummary>>($"{_baseUrl}/api/servers", Json, ct) ?? new();

    public async Task<ServerDetail?> GetServerDetailAsync(string id, string userId, CancellationToken ct = default)
    {
        var url = $"{_baseUrl}/api/servers/{Uri.EscapeDataString(id)}?userId={Uri.EscapeDataString(userId)}";
        // A JSON null body yields an empty ServerDetail rather than null.
        return JsonSerializer.Deserialize<ServerDetail>(await Client().GetStringAsync(url, ct), Json) ?? new ServerDetail();
    }

    public async Task<ServerDetail?> GetServerMetadataAsync(string id, string userId, CancellationToken ct = default)
    {
        var url = $"{_baseUrl}/api/servers/{Uri.EscapeDataString(id)}?userId={Uri.EscapeDataString(userId)}&metadata=1";
        // The metadata variant adds metadata=1 and goes through the conditional cache, unlike the
        // full detail call.
        return JsonSerializer.Deserialize<ServerDetail>(await GetConditionalAsync(url, ct), Json) ?? new ServerDetail();
    }

    private async Task<string> GetConditionalAsync(string url, CancellationToken ct)
    {
        var hasCached = _responses.TryGetValue(url, out var cached);
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        if (hasCached) request.Headers.TryAddWithoutValidation("If-None-Match", cached.ETag);
        using var client = Client();
        using var response = await client.SendAsync(request, ct);
        // A 304 is honoured only with a cached entry; without one, EnsureSuccessStatusCode throws
        // because 304 is not a success code.
        if (response.StatusCode == HttpStatusCode.NotModified && hasCached) return cached.Json;
        response.EnsureSuccessStatusCode();
        var body = await response.Content.ReadAsStringAsync(ct);
        var eTag = response.Headers.ETag;
        if (eTag is not null)
        {
            // Keep only a bounded response set.
            if (_responses.Count >= 64) _responses.Clear();
            _responses[url] = (eTag.ToString(), body);
        }
        else _responses.TryRemove(url, out _);
        return body;
    }

    public async Task<ServerStatus> GetStatusAsync(string id, CancellationToken ct = default)
    {
        try
        {
            return await Client().GetFromJsonAsync<ServerStatus>($"{_baseUrl}/api/servers/{Uri.EscapeDataString(id)}/status", Json, ct) ?? new();
        }
        catch { return new ServerStatus(); } // status is non-critical: never break launch
    }

    public async Task<string> GetNoticeAsync(string id, CancellationToken ct = default)
    {
        // Any failure, including cancellation, yields an empty notice.
        try { return await GetConditionalAsync($"{_baseUrl}/api/notices/{Uri.EscapeDataString(id)}", ct); }
        catch { return ""; }
    }
}
