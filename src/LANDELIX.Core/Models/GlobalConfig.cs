/*
 * Holds launcher-wide settings read from the global config JSON: donation details, the advertised
 * launcher version and a notice. Each property is mapped by its exact JSON key and stays null when
 * that key is absent.
 */
using System.Text.Json.Serialization;

namespace LANDELIX.Core.Models;

/// <summary>
/// GET /global-config.json - 런처 전체 공용 설정.
/// </summary>
public sealed class GlobalConfig
{
    [JsonPropertyName("donationUrl")] public string? DonationUrl { get; set; }
    [JsonPropertyName("donationKakaoQr")] public string? DonationKakaoQr { get; set; }
    [JsonPropertyName("donationTossQr")] public string? DonationTossQr { get; set; }
    [JsonPropertyName("donationAccount")] public string? DonationAccount { get; set; }
    [JsonPropertyName("launcherVersion")] public string? LauncherVersion { get; set; }
    [JsonPropertyName("launcherNotice")] public string? LauncherNotice { get; set; }
}
