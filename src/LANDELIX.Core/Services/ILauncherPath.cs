/*
 * Resolves launcher paths; GameSessionTracker keeps its running/ PID files under GetDataDirectory.
 */
namespace LANDELIX.Core.Services;

public interface ILauncherPath
{
    string GetBaseDirectory();
    string GetGameDirectory(string id);
    string GetDataDirectory();
    string GetUserSettingFile();
    string GetResourceFile(string name);
}
