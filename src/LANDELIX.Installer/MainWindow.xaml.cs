/*
 * Runs the installer and uninstaller window as a wizard of five panels, of which Show keeps
 * exactly one visible. The constructor picks the install folder, first from the
 * PRILEVIA_INSTALLDIR environment variable and otherwise from the default, and reads two
 * command-line switches: --autoinstall, which installs as soon as the window loads, and --page:,
 * which opens a single panel directly. The Install and Uninstall handlers switch to the progress
 * panel, call InstallService with a progress sink that updates the bar, then show either the
 * finish panel or an error. Finish_Click can launch the installed exe before closing.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Microsoft.Win32;

namespace LANDELIX.Installer;

public partial class MainWindow : Window
{
    /// <summary>
    /// Set from the caller's flag and fixed for the window's lifetime; it chooses the starting
    /// panel and turns off the launch-on-finish step.
    /// </summary>
    private readonly bool _uninstall;
    private string _installDir = InstallService.DefaultInstallDir;

    public MainWindow(bool uninstall)
    {
        InitializeComponent();
        _uninstall = uninstall;

        // PRILEVIA_INSTALLDIR 로 기존 InstallLocation 을 받는다.
        var envDir = Environment.GetEnvironmentVariable("PRILEVIA_INSTALLDIR");
        if (!string.IsNullOrWhiteSpace(envDir)) _installDir = envDir;
        txtPath.Text = _installDir;

        // 개발/검증: --autoinstall이면 바로 설치
        if (Environment.GetCommandLineArgs().Contains("--autoinstall"))
        {
            // The auto install runs with no shortcuts and no autorun, so it also deletes any
            // existing Run value.
            Loaded += async (_, _) =>
            {
                lblProgTitle.Text = "설치 중…";
                Show(pnlProgress);
                try
                {
                    await InstallService.InstallAsync(new InstallOptions(_installDir, false, false, false),
                        BuildProgress());
                    Show(pnlFinish);
                }
                catch (Exception ex)
                {
                    // As with a manual install, the failure is shown and the options page returns.
                    MessageBox.Show(this, "설치 중 오류가 발생했습니다.\n" + ex.Message, "PRILEVIA",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    Show(pnlOptions);
                }
            };
        }

        // --page 로 특정 화면만 띄우기 (UI 시연/검증용)
        var page = Environment.GetCommandLineArgs().FirstOrDefault(a => a.StartsWith("--page:"))?[7..];
        switch (page)
        {
            case "options": Show(pnlOptions); break;
            case "finish": Show(pnlFinish); break;
            // Fills the progress panel with fixed example values, because no install is running on
            // this path.
            case "progress": lblProgStatus.Text = "AlphabetLauncher.UI.Wpf.dll 복사 중…"; lblProgPct.Text = "64%"; bar.Value = 64; Show(pnlProgress); break;
            case "uninstall": Show(pnlUninstall); break;
            default: Show(_uninstall ? pnlUninstall : pnlWelcome); break;
        }
    }

    private void Show(Grid panel)
    {
        // A panel not in this array would leave every panel collapsed.
        foreach (var p in new[] { pnlWelcome, pnlOptions, pnlUninstall, pnlProgress, pnlFinish })
            p.Visibility = p == panel ? Visibility.Visible : Visibility.Collapsed;
    }

    private void TitleBar_Drag(object sender, MouseButtonEventArgs e)
    {
        // DragMove is called only while the button is pressed, since WPF throws if it is called
        // with the mouse button up.
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void ToOptions_Click(object sender, RoutedEventArgs e) => Show(pnlOptions);
    private void BackToWelcome_Click(object sender, RoutedEventArgs e) => Show(pnlWelcome);

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        // The dialog opens in the parent of the current path, since that path already ends in
        // PRILEVIA.
        var dlg = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "설치 위치 선택",
            InitialDirectory = Path.GetDirectoryName(_installDir)
        };
        if (dlg.ShowDialog() == true)
        {
            // 폴더 선택 시 그 안에 PRILEVIA 폴더를 생성해 설치
            _installDir = Path.Combine(dlg.FolderName, "PRILEVIA");
            txtPath.Text = _installDir;
        }
    }

    /// <summary>
    /// The Progress is created on the UI thread and so captures its synchronization context;
    /// reports made from the worker thread in ExtractPayload run back on the UI thread. A report of
    /// 0.45 shows "45%" and sets the bar to 45.
    /// </summary>
    private Progress<(string, double)> BuildProgress() => new(p =>
    {
        lblProgStatus.Text = p.Item1;
        lblProgPct.Text = $"{p.Item2 * 100:0}%";
        bar.Value = p.Item2 * 100;
    });

    /// <summary>
    /// async void event handler, so every exception has to be caught here; otherwise it would be
    /// raised on the UI thread.
    /// </summary>
    private async void Install_Click(object sender, RoutedEventArgs e)
    {
        // IsChecked is a nullable bool, so "== true" treats both null and false as not selected.
        var opt = new InstallOptions(_installDir,
            chkDesktop.IsChecked == true, chkStart.IsChecked == true, chkAutorun.IsChecked == true);

        lblProgTitle.Text = "설치 중…";
        Show(pnlProgress);
        try
        {
            await InstallService.InstallAsync(opt, BuildProgress());
            lblFinishTitle.Text = "설치가 완료되었습니다";
            lblFinishText.Text = "PRILEVIA 런처가 성공적으로 설치되었습니다. 이제 스트리머 서버에 접속할 수 있습니다.";
            chkRun.Content = "PRILEVIA 런처를 지금 실행";
            chkRun.Visibility = Visibility.Visible;
            chkRun.IsChecked = true;
            Show(pnlFinish);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "설치 중 오류가 발생했습니다.\n" + ex.Message, "PRILEVIA",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            Show(pnlOptions);
        }
    }

    private async void Uninstall_Click(object sender, RoutedEventArgs e)
    {
        lblProgTitle.Text = "제거 중…";
        Show(pnlProgress);
        try
        {
            // UninstallAsync finds the folder from the registry itself, not from _installDir.
            await InstallService.UninstallAsync(chkKeepData.IsChecked == true, BuildProgress());
            lblFinishTitle.Text = "제거가 완료되었습니다";
            lblFinishText.Text = "PRILEVIA 런처가 컴퓨터에서 제거되었습니다.";
            chkRun.Visibility = Visibility.Collapsed;
            Show(pnlFinish);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "제거 중 오류가 발생했습니다.\n" + ex.Message, "PRILEVIA",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            Show(pnlUninstall);
        }
    }

    private void Finish_Click(object sender, RoutedEventArgs e)
    {
        // After an uninstall nothing is launched, whatever the checkbox state.
        if (!_uninstall && chkRun.IsChecked == true)
        {
            var exe = Path.Combine(_installDir, "launcher", InstallService.GameExe);
            // Shell execute starts the exe as its own process; a missing file or a failed start is
            // ignored, and the window still closes.
            try { if (File.Exists(exe)) Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true }); }
            catch { }
        }
        Close();
    }
}
