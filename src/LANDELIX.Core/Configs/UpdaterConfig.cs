/*
 * Optional update server address plus an enabled flag defaulting to true.
 */
namespace LANDELIX.Core.Configs;

public sealed class UpdaterConfig
{
    public const string Name = "Updater";

    public string? UpdateServer { get; set; }
    public bool IsEnabled { get; set; } = true;
}
