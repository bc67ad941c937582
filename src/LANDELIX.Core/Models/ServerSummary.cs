using System.Text.Json.Serialization;

namespace LANDELIX.Core.Models;

/// <summary>
/// GET /servers 목록의 서버 1건. Online/Players/MaxPlayers 는 핑 결과를 담는다.
/// </summary>
public sealed class ServerSummary
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("displayName")] public string DisplayName { get; set; } = "";
    [JsonPropertyName("gameServerIp")] public string GameServerIp { get; set; } = "";
    [JsonPropertyName("order")] public int Order { get; set; }
    /// <summary>
    /// Defaults to true: a server the backend does not hide is listed.
    /// </summary>
    [JsonPropertyName("visible")] public bool Visible { get; set; } = true;
    [JsonPropertyName("imgIcon")] public string? ImgIcon { get; set; }
    [JsonPropertyName("enableSRVResolving")] public bool EnableSRVResolving { get; set; }
    [JsonPropertyName("online")] public bool Online { get; set; }
    [JsonPropertyName("players")] public int Players { get; set; }
    [JsonPropertyName("maxPlayers")] public int MaxPlayers { get; set; }
}
