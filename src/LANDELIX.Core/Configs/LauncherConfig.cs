/*
 * Holds launcher identity settings: whether to use an app mutex, its name, and the launcher's
 * name, display name and version strings.
 */
namespace LANDELIX.Core.Configs;

public sealed class LauncherConfig
{
    public const string Name = "Launcher";

    public bool UseAppMutex { get; set; } = true;
    public string AppMutex { get; set; } = "";
    public string LauncherName { get; set; } = "PRILEVIA";
    public string LauncherVersion { get; set; } = "";
    public string? CodeCommitVersion { get; set; }
    public string LauncherDisplayName { get; set; } = "PRILEVIA";
}
