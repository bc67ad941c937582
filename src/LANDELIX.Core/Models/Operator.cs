/*
 * Plain data shapes for the operator API's JSON. Each property is mapped to a camelCase field
 * through JsonPropertyName. Every string except the whitelist username starts empty, so a field
 * missing from the response reads as "" rather than null, and a missing size reads as 0.
 */
using System.Text.Json.Serialization;

namespace LANDELIX.Core.Models;

/// <summary>운영 API(/api/op/*) 가 돌려주는 항목들.</summary>
public sealed class OpServerRef
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("displayName")] public string DisplayName { get; set; } = "";
}

public sealed class OpFileEntry
{
    [JsonPropertyName("path")] public string Path { get; set; } = "";
    [JsonPropertyName("size")] public long Size { get; set; }
}

public sealed class ModSearchResult
{
    [JsonPropertyName("slug")] public string Slug { get; set; } = "";
    [JsonPropertyName("title")] public string Title { get; set; } = "";
}

public sealed class WhitelistEntry
{
    [JsonPropertyName("uuid")] public string Uuid { get; set; } = "";
    /// <summary>
    /// Null when the backend knows only the UUID.
    /// </summary>
    [JsonPropertyName("username")] public string? Username { get; set; }
}
