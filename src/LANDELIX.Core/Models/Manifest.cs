/*
 * JSON shapes received from a server: a manifest entry that SyncAsync turns into a file to sync,
 * and a status snapshot; each property binds to the lowercase key named in its attribute.
 */
using System.Text.Json.Serialization;

namespace LANDELIX.Core.Models;

/// <summary>
/// "files": [{ "path": "mods/a.jar", "url": "https://...", "hash": "aa", "size": 123 }] <br/>
/// hash는 선택.
/// </summary>
public sealed class ManifestFile
{
    [JsonPropertyName("path")] public string Path { get; set; } = "";
    [JsonPropertyName("url")] public string Url { get; set; } = "";
    [JsonPropertyName("hash")] public string? Hash { get; set; }
    /// <summary>
    /// Passed to the sync metadata as the expected file size.
    /// </summary>
    [JsonPropertyName("size")] public long Size { get; set; }
}

public sealed class ServerStatus
{
    [JsonPropertyName("online")] public bool Online { get; set; }
    [JsonPropertyName("players")] public int Players { get; set; }
    [JsonPropertyName("maxPlayers")] public int MaxPlayers { get; set; }
    [JsonPropertyName("motd")] public string? Motd { get; set; }
}
