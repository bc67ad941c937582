// Stand-ins for CmlLib's Fabric, Forge and NeoForge installers (not served by any registry). The
// loaders' servers are not rebuilt: each writes a version JSON named <flavor>-<mcVersion> that
// inherits from mcVersion, and returns that id.
using System.Text.Json.Nodes;
using CmlLib.Core;

namespace CmlLib.Core.ModLoaders.FabricMC
{
    public class FabricInstaller
    {
        // The loader's meta server is not rebuilt, so the client goes unused.
        public FabricInstaller(HttpClient httpClient) { }

        public Task<string> Install(string gameVersion, MinecraftPath path)
            => Task.FromResult(LoaderVersion.Write(path, "fabric", gameVersion));
    }
}

namespace CmlLib.Core.Installer.Forge
{
    public class ForgeInstaller(MinecraftLauncher launcher)
    {
        public Task<string> Install(string gameVersion)
            => Task.FromResult(LoaderVersion.Write(launcher.MinecraftPath, "forge", gameVersion));
    }
}

namespace CmlLib.Core.Installer.NeoForge
{
    public class NeoForgeInstaller(MinecraftLauncher launcher)
    {
        public Task<string> Install(string gameVersion)
            => Task.FromResult(LoaderVersion.Write(launcher.MinecraftPath, "neoforge", gameVersion));
    }
}

namespace CmlLib.Core
{
    internal static class LoaderVersion
    {
        public static string Write(MinecraftPath path, string flavor, string gameVersion)
        {
            var id = flavor + "-" + gameVersion;
            var file = path.GetVersionJsonPath(id);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, new JsonObject { ["id"] = id, ["inheritsFrom"] = gameVersion }.ToJsonString());
            return id;
        }
    }
}
