using System.Diagnostics;
using System.IO;
using System.Windows;

namespace LANDELIX.Installer;

/// <summary>
/// 설치 프로그램의 시작. /silent 는 런처의 자동 업데이트, /uninstall /silent 는 레지스트리의 조용한 제거,
/// 그 밖에는 설치(또는 /uninstall 이면 제거) 화면을 띄운다.
/// </summary>
public partial class App : Application
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        bool Has(string flag) => e.Args.Contains(flag, StringComparer.OrdinalIgnoreCase);

        if (Has("/silent") && Has("/uninstall"))
        {
            // Keeps user data, as the uninstall page does by default.
            await InstallService.UninstallAsync(keepUserData: true, new Progress<(string, double)>());
            Shutdown();
            return;
        }

        if (Has("/silent"))
        {
            // The launcher that downloaded this update passes its own pid and exits; its files
            // can be replaced only once it is gone.
            var waitFor = e.Args.FirstOrDefault(a => a.StartsWith("/waitfor:", StringComparison.OrdinalIgnoreCase))?["/waitfor:".Length..];
            if (int.TryParse(waitFor, out var pid))
            {
                try
                {
                    using var launcher = Process.GetProcessById(pid);
                    await launcher.WaitForExitAsync();
                }
                catch (ArgumentException) { /* already exited */ }
            }

            var installDir = InstallService.ResolveInstallDir();
            try { await InstallService.SilentUpdateAsync(installDir); }
            catch (Exception ex)
            {
                // A failed update is shown instead of ending the installer with no message; the
                // launcher is still started again below.
                MessageBox.Show("업데이트 중 오류가 발생했습니다.\n" + ex.Message, "PRILEVIA", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            // The update closed the running launcher, so it is started again.
            var exe = Path.Combine(installDir, "launcher", InstallService.GameExe);
            try { if (File.Exists(exe)) Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true }); }
            catch { }
            Shutdown();
            return;
        }

        new MainWindow(uninstall: Has("/uninstall")).Show();
    }
}
