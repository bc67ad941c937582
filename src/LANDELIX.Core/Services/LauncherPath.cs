/*
 * Turns configured path templates into absolute paths for the launcher's base, per-game and data
 * directories. Each getter passes its template to Interpolate, which fills the <APPDATA>, <NAME>
 * and <ID> placeholders, normalizes separators and resolves the result with Path.GetFullPath. The
 * per-user folder is looked up once per instance and kept in _appdata. The settings and resource
 * file paths are built on top of the data directory.
 */
using Microsoft.Extensions.Options;
using LANDELIX.Core.Configs;

namespace LANDELIX.Core.Services;

public sealed class LauncherPath(IOptions<LauncherConfig> launcherConfig, IOptions<LauncherPathConfig> pathConfig) : ILauncherPath
{
    private readonly IOptions<LauncherConfig> _launcherConfig = launcherConfig;
    private readonly IOptions<LauncherPathConfig> _pathConfig = pathConfig;

    /// <summary>
    /// Filled on the first Interpolate call and never reset afterwards, even when it fell back to
    /// the current directory.
    /// </summary>
    private string _appdata;

    public static string GetAppdataForCurrentOS()
    {
        if (OperatingSystem.IsWindows())
        {
            // Prefer .NET's known-folder API over the raw %APPDATA% env var: when the
            // launcher is started from an elevated/mixed process, the environment block
            // APPDATA can be stale or pinned to another user, while SpecialFolder.ApplicationData
            // resolves the real current-user roaming profile via SHGetKnownFolderPath.
            string known = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            if (!string.IsNullOrWhiteSpace(known))
                return known;

            return Environment.GetEnvironmentVariable("APPDATA");
        }
        else if (OperatingSystem.IsLinux())
        {
            return Environment.GetEnvironmentVariable("HOME");
        }
        else if (OperatingSystem.IsMacOS())
        {
            // On macOS the per-user folder is a subfolder of HOME. If HOME is unset, or on an OS
            // matched by none of these branches, the method returns null.
            string home = Environment.GetEnvironmentVariable("HOME");
            if (!string.IsNullOrEmpty(home))
                return Path.Combine(home, "Library", "Application Support");
        }

        return null;
    }

    public string GetBaseDirectory()
        => Interpolate(_pathConfig.Value.BaseDirectory, string.Empty);

    public string GetGameDirectory(string id)
        => Interpolate(_pathConfig.Value.GameDirectory, id);

    public string GetDataDirectory()
        => Interpolate(_pathConfig.Value.DataDirectory, string.Empty);

    public string GetUserSettingFile()
        => Path.Combine(GetDataDirectory(), "settings.json");

    public string GetResourceFile(string name)
        => Path.Combine(GetDataDirectory(), "resources", name);

    private string Interpolate(string input, string id)
    {
        _appdata ??= GetAppdataForCurrentOS();
        if (string.IsNullOrEmpty(_appdata))
            _appdata = Environment.CurrentDirectory;

        // Example: the template "<APPDATA>/<NAME>/<ID>" on Linux, with HOME "/home/u", name
        // "landelix" and id "free", gives "/home/u/landelix/free". The base and data getters pass
        // an empty id, so <ID> simply disappears.
        string result = input
            .Replace("<APPDATA>", _appdata)
            .Replace("<NAME>", _launcherConfig.Value.LauncherName)
            .Replace("<ID>", id)
            .Replace('/', Path.DirectorySeparatorChar)
            .Replace('\\', Path.DirectorySeparatorChar);

        return Path.GetFullPath(result);
    }
}
