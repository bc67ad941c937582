using CmlLib.Core;
using Microsoft.Extensions.Logging;

namespace LANDELIX.Core.Game;

/// <summary>
/// LANDELIX 기본 MinecraftPath. native 파일은 실행마다 NativeRoot 아래 새 임시 폴더에 두고,
/// LogConfig 가 지정되면 로그 설정 파일을 그 폴더에서 찾는다.
/// </summary>
public sealed class PrileviaMinecraftPath : MinecraftPath
{
    private readonly ILogger _logger;
    private string? _nativePath;

    public string NativeRoot { get; set; }
    public string? LogConfig { get; set; }

    public PrileviaMinecraftPath(string gameDir, string nativeRoot, ILogger logger) : base(gameDir)
    {
        _logger = logger;
        NativeRoot = nativeRoot;
    }

    private string DecideNativePath()
    {
        Directory.CreateDirectory(NativeRoot);

        // 이전 실행의 native 임시 폴더만 정리한다. Versions/Libraries/Assets는 기존 플레이어 실행과 겹칠 수 있으므로 건드리지 않는다.
        foreach (DirectoryInfo dir in new DirectoryInfo(NativeRoot).EnumerateDirectories())
        {
            try { DeleteDirectory(dir.FullName); }
            catch (Exception ex) { _logger.LogWarning(ex, "Failed clearing native dir {Dir}", dir.FullName); }
        }

        // A six-digit random folder name. A collision with a surviving folder just reuses it,
        // because CreateDirectory doesn't fail on an existing directory.
        string folder = Random.Shared.Next(100_000, 999_999).ToString();
        string path = Path.Combine(NativeRoot, folder);
        Directory.CreateDirectory(path);
        _logger.LogInformation("Native directory: {Path}", path);
        return path;
    }

    /// <summary>
    /// Decided once per path object, so every native file of one launch lands in the same folder.
    /// </summary>
    public override string GetNativePath(string id) => _nativePath ??= DecideNativePath();

    /// <summary>
    /// An empty LogConfig counts as unset and falls back to the library default.
    /// </summary>
    public override string GetLogConfigFilePath(string configId)
        => !string.IsNullOrEmpty(LogConfig)
            ? Path.Combine(LogConfig, configId)
            : base.GetLogConfigFilePath(configId);

    private static void DeleteDirectory(string path)
    {
        foreach (string file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
        {
            // Read-only attributes are cleared first, because Directory.Delete fails on read-only
            // files.
            try { File.SetAttributes(file, FileAttributes.Normal); }
            catch { /* 실패해도 DeleteDirectory 가 최종 처리 */ }
        }
        Directory.Delete(path, true);
    }
}
