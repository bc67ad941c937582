/*
 * Main launcher window. Its title and version label come from LauncherConfig, so LauncherVersion
 * "1.2.0" shows as "v1.2.0". Callers swap pages into PageHost and show or hide the loading
 * overlay.
 */
using System.Windows;
using Microsoft.Extensions.Options;
using LANDELIX.Core.Configs;

namespace LANDELIX.UI.Wpf.Windows;

public partial class LauncherWindow : Window
{
    public LauncherWindow(IOptions<LauncherConfig> config)
    {
        InitializeComponent();
        Title = config.Value.LauncherName;
        VersionText.Text = "v" + config.Value.LauncherVersion;
    }

    public void SetPage(System.Windows.Controls.UserControl page) => PageHost.Content = page;
    public void ShowLoading() => LoadingOverlay.Visibility = Visibility.Visible;
    public void ClearLoading() => LoadingOverlay.Visibility = Visibility.Collapsed;
}
