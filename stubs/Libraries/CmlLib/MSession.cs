// Stand-in for CmlLib.Core.Auth's MSession (not served by any registry): the signed-in player.
using System.Security.Cryptography;
using System.Text;

namespace CmlLib.Core.Auth;

public class MSession
{
    public string? Username { get; set; }
    public string? UUID { get; set; }
    public string? AccessToken { get; set; }

    public bool CheckIsValid()
        => !string.IsNullOrEmpty(Username) && !string.IsNullOrEmpty(UUID) && !string.IsNullOrEmpty(AccessToken);

    /// <summary>
    /// The game gives an offline name the version-3 UUID of "OfflinePlayer:" + name, so the same
    /// name always maps to the same player.
    /// </summary>
    public static MSession CreateOfflineSession(string username)
    {
        var hash = MD5.HashData(Encoding.UTF8.GetBytes("OfflinePlayer:" + username));
        hash[6] = (byte)((hash[6] & 0x0f) | 0x30);
        hash[8] = (byte)((hash[8] & 0x3f) | 0x80);
        return new MSession
        {
            Username = username,
            UUID = Convert.ToHexStringLower(hash),
            AccessToken = "access_token",
        };
    }
}
