/*
 * Loading the settings file corrects the memory values: an xmx of 512 is raised to 1024 and an xms
 * of 8192 is brought down to 1024. The service also creates an install id and writes the corrected
 * values and id back to the file.
 */
using System.Text.Json;
using LANDELIX.Core.UserSettings;

namespace LANDELIX.Core.Tests;

public class SettingsTests
{
    [Fact]
    public void Load_ClampsMemory_GivesInstallId_AndWritesBack()
    {
        using var temp = new TempLauncher();
        var file = temp.Path.GetUserSettingFile();
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, """{"xmx":512,"xms":8192}""");

        var settings = new JsonUserSettingService(temp.Path);

        Assert.Equal(1024, settings.Value.Xmx);
        Assert.Equal(1024, settings.Value.Xms);
        Assert.False(string.IsNullOrEmpty(settings.Value.InstallId));
        using var saved = JsonDocument.Parse(File.ReadAllText(file));
        Assert.Equal(1024, saved.RootElement.GetProperty("xmx").GetInt32());
        Assert.Equal(1024, saved.RootElement.GetProperty("xms").GetInt32());
        Assert.Equal(settings.Value.InstallId, saved.RootElement.GetProperty("installId").GetString());
    }
}
