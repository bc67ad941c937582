using System.Windows;
using System.Windows.Controls;
using LANDELIX.Core.Services;
using LANDELIX.UI.Wpf.ViewModels;
using LANDELIX.UI.Wpf.Windows;
using Microsoft.Extensions.DependencyInjection;

namespace LANDELIX.UI.Wpf.Services;

public sealed class NavigationService(IServiceProvider services) : INavigationService
{
    private LauncherWindow? _window;
    private UserControl? _page;

    private LauncherWindow Window => _window ?? throw new InvalidOperationException("LauncherWindow가 연결되지 않았습니다.");

    public void AttachWindow(LauncherWindow window) => _window = window;

    public void ShowLogin() => SetPage(services.GetRequiredService<Pages.LoginPage>());

    public void ShowMain() => SetPage(services.GetRequiredService<Pages.MainShellPage>());

    /// <summary>
    /// The page being replaced stops its work first, so a pending sign-in or the main screen's
    /// timers don't outlive it.
    /// </summary>
    private void SetPage(UserControl page)
    {
        switch (_page?.DataContext)
        {
            case LoginViewModel login: login.Deactivate(); break;
            case MainShellViewModel main: main.Teardown(); break;
        }
        _page = page;
        Window.SetPage(page);
    }

    public void ShowSettings()
    {
        var settings = services.GetRequiredService<SettingsWindow>();
        settings.Owner = Window;
        settings.ShowDialog();
    }

    public void MinimizeWindow() => Window.WindowState = WindowState.Minimized;

    public void ShowUpdate(UpdateInfo info, string currentVersion)
    {
        var updater = new UpdaterWindow(services.GetRequiredService<IUpdateService>(), info, currentVersion) { Owner = Window };
        // Updating is set before the app shuts down for the installer, so only "later" reaches the login page.
        updater.Closed += (_, _) => { if (!updater.Updating) ShowLogin(); };
        updater.Show();
    }
}
