/*
 * Checks the backend for a newer launcher build and downloads it. CheckAsync fetches the version
 * record, prefers its url over exe, normalizes both version strings and returns an UpdateInfo only
 * when the remote version sorts higher. DownloadAsync then streams the chosen URL to disk while
 * reporting progress. CheckAsync never throws, whereas DownloadAsync lets HTTP and IO errors reach
 * the caller.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Options;
using LANDELIX.Core.Configs;

namespace LANDELIX.Core.Services;

public sealed record UpdateInfo(string Version, string Url, string? Notes, bool Mandatory);

/// <summary>런처 자동 업데이트 - 백엔드(/api/version)에서 최신 버전을 확인해 내려받는다.</summary>
public sealed class UpdateService : IUpdateService
{
    /// <summary>/api/version 응답. url·exe 중 url을 우선 사용.</summary>
    private sealed class VersionDto
    {
        [JsonPropertyName("version")] public string Version { get; set; } = "";
        [JsonPropertyName("url")] public string? Url { get; set; }
        [JsonPropertyName("exe")] public string? Exe { get; set; }
        [JsonPropertyName("notes")] public string? Notes { get; set; }
        [JsonPropertyName("mandatory")] public bool Mandatory { get; set; }
    }

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly IHttpClientFactory _factory;
    private readonly string _baseUrl;
    private readonly string _currentVersion;

    public UpdateService(IHttpClientFactory factory, IOptions<BackendConfig> backend, IOptions<LauncherConfig> launcher)
    {
        _factory = factory;
        _baseUrl = backend.Value.Endpoint.TrimEnd('/');
        _currentVersion = launcher.Value.LauncherVersion;
    }

    /// <summary>새 버전이 있으면 <see cref="UpdateInfo"/>, 최신이거나 확인 불가면 null.</summary>
    public async Task<UpdateInfo?> CheckAsync(CancellationToken ct = default)
    {
        try
        {
            var http = _factory.CreateClient("update");
            http.Timeout = TimeSpan.FromSeconds(15);
            var json = await http.GetStringAsync(_baseUrl + "/api/version", ct);
            var dto = JsonSerializer.Deserialize<VersionDto>(json, Json);
            // A missing version or download link leaves nothing usable to offer, so it is treated
            // the same as being up to date.
            if (dto is null || string.IsNullOrWhiteSpace(dto.Version)) return null;
            var url = dto.Url ?? dto.Exe;
            if (string.IsNullOrWhiteSpace(url)) return null;
            // 자릿수를 맞춘 뒤 순서로 비교.
            if (string.CompareOrdinal(NormalizeVersion(dto.Version), NormalizeVersion(_currentVersion)) <= 0) return null;   // 이미 최신
            return new UpdateInfo(dto.Version, url, dto.Notes, dto.Mandatory);
        }
        catch
        {
            return null;   // 업데이트 확인 실패여도 게임 실행은 계속
        }
    }

    /// <summary>8자리 버전이면 "00"을 붙여 자릿수를 맞춘다.</summary>
    internal static string NormalizeVersion(string v)
    {
        v = v.Trim();
        // Only an exact length of 8 is padded; other lengths and non-digit content pass through
        // unchanged.
        return v.Length == 8 ? v + "00" : v;
    }

    /// <summary>업데이트 파일을 destPath로 내려받는다. 진행률은 0~1.</summary>
    public async Task DownloadAsync(string url, string destPath, IProgress<double> progress, CancellationToken ct = default)
    {
        var http = _factory.CreateClient("update");
        http.Timeout = TimeSpan.FromMinutes(10);
        using var res = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        res.EnsureSuccessStatusCode();
        // -1 marks an unknown length, and in that case no intermediate progress is reported.
        var total = res.Content.Headers.ContentLength ?? -1;
        Directory.CreateDirectory(Path.GetDirectoryName(destPath)!);
        await using var src = await res.Content.ReadAsStreamAsync(ct);
        await using var dst = File.Create(destPath);
        var buffer = new byte[81920];
        long read = 0;
        int n;
        while ((n = await src.ReadAsync(buffer, ct)) > 0)
        {
            await dst.WriteAsync(buffer.AsMemory(0, n), ct);
            read += n;
            // For example, with a 200000-byte body the first 81920-byte read reports 0.4096.
            if (total > 0) progress.Report((double)read / total);
        }
        // Progress always ends at 1, and that is the only report when the length was unknown.
        progress.Report(1);
    }
}
