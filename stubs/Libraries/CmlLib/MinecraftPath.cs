// Stand-in for CmlLib.Core's MinecraftPath (not served by any registry): the game folder layout.
namespace CmlLib.Core;

public class MinecraftPath
{
    public MinecraftPath(string basePath)
    {
        BasePath = Path.GetFullPath(basePath);
        Versions = Path.Combine(BasePath, "versions");
        Libraries = Path.Combine(BasePath, "libraries");
        Assets = Path.Combine(BasePath, "assets");
        Runtime = Path.Combine(BasePath, "runtime");
    }

    public string BasePath { get; }
    public string Versions { get; }
    public string Libraries { get; }
    public string Assets { get; set; }
    public string Runtime { get; set; }

    public void CreateDirs()
    {
        foreach (var dir in new[] { BasePath, Versions, Libraries, Assets, Runtime })
            Directory.CreateDirectory(dir);
    }

    public string GetVersionJsonPath(string id) => Path.Combine(Versions, id, id + ".json");

    public string GetVersionJarPath(string id) => Path.Combine(Versions, id, id + ".jar");

    public virtual string GetNativePath(string id) => Path.Combine(Versions, id, "natives");

    public virtual string GetLogConfigFilePath(string configId) => Path.Combine(Assets, "log_configs", configId);

    /// <summary>The folder the game itself uses by default on this OS.</summary>
    public static string GetOSDefaultPath()
    {
        if (OperatingSystem.IsWindows())
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".minecraft");
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return OperatingSystem.IsMacOS()
            ? Path.Combine(home, "Library", "Application Support", "minecraft")
            : Path.Combine(home, ".minecraft");
    }
}
