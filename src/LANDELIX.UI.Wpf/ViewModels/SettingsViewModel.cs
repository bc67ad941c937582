/*
 * Edits the user's launcher settings. The constructor copies the stored values into observable
 * fields, turning megabytes into gigabytes rounded to one decimal. Persist writes them back with
 * clamping and minimums, then validates and saves. Editing a property does not save anything; only
 * Persist does, and Logout calls it before ending the session. It also shows session and launcher
 * details and has commands that open the game folder and external links.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Options;
using LANDELIX.Core.Configs;
using LANDELIX.Core.Services;
using LANDELIX.Core.UserSettings;
using LANDELIX.UI.Wpf.Services;
using LANDELIX.UI.Wpf.Util;

namespace LANDELIX.UI.Wpf.ViewModels;

/// <summary>
/// Settings: reads / writes <c>UserSetting</c> directly.
/// </summary>
public partial class SettingsViewModel : ObservableObject
{
    private readonly IUserSettingService _settings;
    private readonly ISessionService _session;
    private readonly INavigationService _nav;
    private readonly ILauncherPath _path;
    /// <summary>
    /// The options value is read once here, so the launcher details shown do not follow later
    /// configuration changes.
    /// </summary>
    private readonly LauncherConfig _launcher;

    public SettingsViewModel(IUserSettingService settings, ISessionService session, INavigationService nav,
                             ILauncherPath path, IOptions<LauncherConfig> launcher)
    {
        _settings = settings; _session = session; _nav = nav; _path = path; _launcher = launcher.Value;

        var s = settings.Value;
        _screenWidth = s.ScreenWidth; _screenHeight = s.ScreenHeight; _fullscreen = s.Fullscreen;
        // For example, 4096 MB gives 4.0 and 3000 MB gives 2.9296… which rounds to 2.9.
        _xmxGb = System.Math.Round(s.Xmx / 1024.0, 1); _xmsGb = System.Math.Round(s.Xms / 1024.0, 1);
        _jvmArguments = s.JVMArguments ?? ""; _useQuickMultiplay = s.UseQuickMultiplay;
        _useResourcePacks = s.UseResourcePacks; _patchServerDat = s.PatchServerDat;
        _reportError = s.ReportError;
        // Passed through LoginMethods.Normalize, the same call Persist makes when writing the
        // value back.
        _selectedLoginMethodId = LoginMethods.Normalize(s.AuthenticationHandler);
    }

    /// <summary>로그인 방식 드롭다운 목록.</summary>
    public IReadOnlyList<LoginMethod> AvailableLoginMethods => LoginMethods.All;

    // ==== sliders ====
    
    [ObservableProperty] private int _screenWidth;
    [ObservableProperty] private int _screenHeight;
    [ObservableProperty] private bool _fullscreen;
    [ObservableProperty] private bool _useQuickMultiplay;
    [ObservableProperty] private bool _useResourcePacks;
    [ObservableProperty] private bool _patchServerDat;
    /// <summary>메모리 슬라이더(GB).</summary>
    [ObservableProperty] private double _xmxGb;
    [ObservableProperty] private double _xmsGb;

    /// <summary>JVM 인수.</summary>
    
    [ObservableProperty] private string _jvmArguments;

    [ObservableProperty] private bool _reportError;

    /// <summary>
    /// Holds the id of the chosen entry from AvailableLoginMethods.
    /// </summary>
    [ObservableProperty] private string _selectedLoginMethodId;

    [RelayCommand]
    private void OpenGameFolder() => Shell.OpenFolder(_path.GetBaseDirectory());

    [RelayCommand]
    private void OpenSkin() => Shell.OpenUrl("https://www.minecraft.net/ko-kr/msaprofile/mygames/editskin");

    [RelayCommand]
    private void OpenDiscord() => Shell.OpenUrl("https://invite.example/community");

    [RelayCommand]
    private void Logout()
    {
        // Saves first so edits made on this screen are not lost when the session ends and the view
        // changes to login.
        Persist();
        _session.SignOut();
        _nav.ShowLogin();
    }

    public bool IsAuthenticated => _session.IsAuthenticated;
    /// <summary>
    /// When there is no username, shows a prompt asking the user to log in.
    /// </summary>
    public string AccountName => _session.Username ?? "로그인을 해 주세요.";
    public string AccountUuid => _session.Uuid ?? "";

    public string LauncherName => _launcher.LauncherName;
    public string LauncherVersion => _launcher.LauncherVersion;
    public string CodeVersion => _launcher.CodeCommitVersion ?? "";

    public void Persist()
    {
        var s = _settings.Value;
        // Width and height are kept within 1 to 8192 whatever the inputs hold.
        s.ScreenWidth = System.Math.Clamp(ScreenWidth, 1, 8192);
        s.ScreenHeight = System.Math.Clamp(ScreenHeight, 1, 8192);
        s.Fullscreen = Fullscreen;
        // Turns gigabytes back into megabytes with lower limits: 2.9 GB gives 2969.6, which rounds
        // to 2970 MB, and 0.5 GB gives 512, which is raised to 1024 for Xmx but kept for Xms,
        // whose lower limit is 512.
        s.Xmx = System.Math.Max(1024, (int)System.Math.Round(XmxGb * 1024)); s.Xms = System.Math.Max(512, (int)System.Math.Round(XmsGb * 1024));
        s.JVMArguments = JvmArguments;
        s.UseQuickMultiplay = UseQuickMultiplay;
        s.UseResourcePacks = UseResourcePacks;
        s.PatchServerDat = PatchServerDat;
        s.ReportError = ReportError;
        s.AuthenticationHandler = LoginMethods.Normalize(SelectedLoginMethodId);
        // Runs after every field has been assigned and before Save, so the saved data is what has
        // passed Validate.
        s.Validate();
        _settings.Save();
    }
}
