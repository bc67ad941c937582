/*
 * Gives tests a LauncherPath rooted in a new temp directory, with game folders under games/<ID>
 * and data under data, and deletes that whole tree on dispose.
 */
using LANDELIX.Core.Configs;
using LANDELIX.Core.Services;
using Microsoft.Extensions.Options;

namespace LANDELIX.Core.Tests;

/// <summary>A LauncherPath whose folders live in a fresh temp folder, removed on dispose.</summary>
public sealed class TempLauncher : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("landelix-").FullName;
    public LauncherPath Path { get; }

    public TempLauncher()
    {
        Path = new LauncherPath(Options.Create(new LauncherConfig()), Options.Create(new LauncherPathConfig
        {
            BaseDirectory = Root,
            GameDirectory = Root + "/games/<ID>",
            DataDirectory = Root + "/data",
        }));
    }

    public void Dispose()
    {
        // Recursive delete; any exception is swallowed so disposing never fails a test.
        try { Directory.Delete(Root, true); } catch { }
    }
}
