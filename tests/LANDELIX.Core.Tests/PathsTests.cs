/*
 * Checks LauncherPath's template expansion: <APPDATA> becomes the OS app-data folder, <NAME> the
 * configured launcher name and <ID> the server id. A relative template is resolved against the
 * current directory, with a backslash treated as a separator. The user settings file is
 * settings.json inside the data directory.
 */
using LANDELIX.Core.Configs;
using LANDELIX.Core.Services;
using Microsoft.Extensions.Options;

namespace LANDELIX.Core.Tests;

public class PathsTests
{
    [Fact]
    public void LauncherPath_ExpandsPlaceholders_AndMakesRelativeTemplatesFull()
    {
        var path = new LauncherPath(Options.Create(new LauncherConfig { LauncherName = "PRILEVIA" }), Options.Create(new LauncherPathConfig
        {
            BaseDirectory = "<APPDATA>/<NAME>",
            GameDirectory = "<APPDATA>/<NAME>/games/<ID>",
            DataDirectory = "relative/<NAME>\\data",
        }));
        var appdata = LauncherPath.GetAppdataForCurrentOS();

        Assert.Equal(Path.Combine(appdata, "PRILEVIA"), path.GetBaseDirectory());
        Assert.Equal(Path.Combine(appdata, "PRILEVIA", "games", "free"), path.GetGameDirectory("free"));
        // "relative/<NAME>\data" ends up as CurrentDirectory/relative/<name>/data.
        Assert.Equal(Path.Combine(Environment.CurrentDirectory, "relative", "PRILEVIA", "data"), path.GetDataDirectory());
        Assert.Equal(Path.Combine(path.GetDataDirectory(), "settings.json"), path.GetUserSettingFile());
    }
}
