/*
 * Describes one server entry from the server list as three JSON-bound classes. ServerDetail
 * carries access and maintenance flags and nests a LauncherInfo with display, network and version
 * settings, plus a ManifestInfo holding the file list. The list properties start empty and
 * HashAlgorithm starts as sha1, so omitted keys keep those values.
 */
using System.Text.Json.Serialization;

namespace LANDELIX.Core.Models;

/// <summary>
/// GET /servers 의 서버 1건 - 상세 설정 + 매니페스트.
/// </summary>
public sealed class ServerDetail
{
    /// <summary>
    /// Allowed, Maintenance and IsOperator read as false when their keys are missing from the
    /// response.
    /// </summary>
    [JsonPropertyName("allowed")] public bool Allowed { get; set; }
    [JsonPropertyName("maintenance")] public bool Maintenance { get; set; }
    [JsonPropertyName("maintenanceMessage")] public string? MaintenanceMessage { get; set; }
    /// <summary>현재 유저가 이 서버의 운영자(어드민 메뉴 표시 여부).</summary>
    [JsonPropertyName("isOperator")] public bool IsOperator { get; set; }
    /// <summary>
    /// Launcher and Files have no initializer, so their values come only from the JSON.
    /// </summary>
    [JsonPropertyName("launcher")] public LauncherInfo Launcher { get; set; }
    [JsonPropertyName("files")] public ManifestInfo Files { get; set; }
}

public sealed class LauncherInfo
{
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("displayName")] public string DisplayName { get; set; } = "";
    [JsonPropertyName("discord")] public string? Discord { get; set; }
    [JsonPropertyName("excludes")] public List<string> Excludes { get; set; } = new();
    [JsonPropertyName("alwaysUpdates")] public List<string> AlwaysUpdates { get; set; } = new();
    [JsonPropertyName("broadcastUrl")] public string? BroadcastUrl { get; set; }
    /// <summary>강제 리소스팩의 상대경로 목록.</summary>
    [JsonPropertyName("forcedResourcePacks")] public List<string> ForcedResourcePacks { get; set; } = new();
    [JsonPropertyName("imgIcon")] public string? ImgIcon { get; set; }
    [JsonPropertyName("imgIcon2")] public string? ImgIcon2 { get; set; }
    [JsonPropertyName("imgBg")] public string? ImgBg { get; set; }
    [JsonPropertyName("gameServerIp")] public string? GameServerIp { get; set; }
    /// <summary>gameServerIp의 SRV 레코드 조회 사용 여부.</summary>
    [JsonPropertyName("enableSRVResolving")] public bool EnableSRVResolving { get; set; }
    /// <summary>시작 버전.</summary>
    [JsonPropertyName("startVersion")] public string StartVersion { get; set; }
    /// <summary>로더 종류.</summary>
    [JsonPropertyName("loader")] public string? Loader { get; set; }
    /// <summary>마인크래프트 버전 (예: "1.21.1").</summary>
    [JsonPropertyName("mcVersion")] public string? McVersion { get; set; }
}

public sealed class ManifestInfo
{
    [JsonPropertyName("lastUpdate")] public string? LastUpdate { get; set; }
    /// <summary>
    /// Defaults to sha1 when the manifest omits hashAlgorithm, so the hash name is always set even
    /// for older manifests.
    /// </summary>
    [JsonPropertyName("hashAlgorithm")] public string HashAlgorithm { get; set; } = "sha1";
    [JsonPropertyName("files")] public List<ManifestFile> Files { get; set; } = new();
}
