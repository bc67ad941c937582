/*
 * Holds the launcher's user settings, stored as JSON, and loads them on construction. Load falls
 * back to defaults on a missing or corrupt file, normalises the values through Validate, and
 * writes them back at once. Save swallows I/O errors, so the in-memory Value stays authoritative.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LANDELIX.Core.UserSettings;

public sealed class UserSetting
{
    [JsonPropertyName("screenWidth")] public int ScreenWidth { get; set; } = 1024;
    [JsonPropertyName("screenHeight")] public int ScreenHeight { get; set; } = 576;
    [JsonPropertyName("fullscreen")] public bool Fullscreen { get; set; }
    [JsonPropertyName("xmx")] public int Xmx { get; set; } = 8192;
    [JsonPropertyName("xms")] public int Xms { get; set; } = 8192;
    [JsonPropertyName("jvm")] public string JVMArguments { get; set; } = "";
    [JsonPropertyName("useQuickMultiplay")] public bool UseQuickMultiplay { get; set; } = true;
    [JsonPropertyName("reportError")] public bool ReportError { get; set; } = true;
    [JsonPropertyName("useResourcePacks")] public bool UseResourcePacks { get; set; } = true;
    [JsonPropertyName("patchServerDat")] public bool PatchServerDat { get; set; } = true;
    [JsonPropertyName("authenticationHandler")] public string? AuthenticationHandler { get; set; }
    [JsonPropertyName("installId")] public string? InstallId { get; set; }

    /// <summary>
    /// Clamps memory values in order. Example: Xmx 512 and Xms 8192 on 64-bit give Xmx 1024, then
    /// Xms 1024. A 32-bit OS caps Xmx at 1024. InstallId is generated once and kept by the
    /// following Save.
    /// </summary>
    public void Validate()
    {
        if (Xmx < 1024) Xmx = 1024;
        if (!Environment.Is64BitOperatingSystem && Xmx > 1024) Xmx = 1024;
        if (Xms < 512) Xms = 512;
        if (Xms > Xmx) Xms = Xmx;
        if (string.IsNullOrEmpty(InstallId)) InstallId = Guid.NewGuid().ToString();
    }
}

public sealed class JsonUserSettingService : IUserSettingService
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };
    private readonly Services.ILauncherPath _path;

    public UserSetting Value { get; private set; } = new();

    public JsonUserSettingService(Services.ILauncherPath path)
    {
        _path = path;
        // Loaded in the constructor, so Value is ready as soon as the service exists.
        Load();
    }

    public void Load()
    {
        var file = _path.GetUserSettingFile();
        try
        {
            if (File.Exists(file))
                Value = JsonSerializer.Deserialize<UserSetting>(File.ReadAllText(file)) ?? new UserSetting();
        }
        catch { Value = new UserSetting(); }
        Value.Validate();
        // Writes the validated values and any new InstallId back immediately.
        Save();
    }

    public void Save()
    {
        var file = _path.GetUserSettingFile();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, JsonSerializer.Serialize(Value, Json));
        }
        catch { /* settings I/O must never crash the launcher */ }
    }
}
