/*
 * Holds default base, game and data directory path strings, each rooted under the same <APPDATA>
 * prefix.
 */
namespace LANDELIX.Core.Configs;

public sealed class LauncherPathConfig
{
    public const string Name = "LauncherPath";

    public string BaseDirectory { get; set; } = "<APPDATA>/PRILEVIA";
    public string GameDirectory { get; set; } = "<APPDATA>/PRILEVIA/games/<ID>";
    public string DataDirectory { get; set; } = "<APPDATA>/PRILEVIA/data";
}
