using LANDELIX.Core.Services;
using LANDELIX.UI.Wpf.Windows;

namespace LANDELIX.UI.Wpf.Services;

/// <summary>LauncherWindow 안의 페이지 전환과 그 위에 뜨는 창들.</summary>
public interface INavigationService
{
    /// <summary>
    /// Must run before any other call: every page is shown inside this window.
    /// </summary>
    void AttachWindow(LauncherWindow window);
    void ShowLogin();
    void ShowMain();
    void ShowSettings();
    void MinimizeWindow();

    /// <summary>업데이트 안내 창. 업데이트하지 않고 닫히면 로그인 화면으로 간다.</summary>
    void ShowUpdate(UpdateInfo info, string currentVersion);
}
