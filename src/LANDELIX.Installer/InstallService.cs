/*
 * Installs, silently updates and uninstalls the PRILEVIA launcher for the current user, with no
 * elevation: every registry write goes under HKCU. Both the full and the silent path follow the
 * same order: extract the embedded payload.zip into <installDir>\launcher, write the icon, copy
 * the running executable in as uninstaller.exe, write the Uninstall registry key, then refresh
 * shell icons. The InstallLocation value written there is read back by ResolveInstallDir and
 * UninstallAsync to find the install root. UninstallAsync undoes shortcuts and registry entries
 * first, then deletes folders, ignoring any file that cannot be removed.
 */
using System.IO;
using System.IO.Compression;
using System.Reflection;
using Microsoft.Win32;

namespace LANDELIX.Installer;

public static class InstallService
{
    public const string AppName = "PRILEVIA";
    /// <summary>
    /// The format is four-digit year, month, day and a two-digit sequence, so 2026092001 would be
    /// the first build of that day.
    /// </summary>
    public const string AppVersion = "2026092001";   // yyyyMMddNN
    public const string Publisher = "PRILEVIA";
    public const string GameExe = "PRILEVIA.exe";

    /// <summary>
    /// Per-user uninstall entry; the same key name is written by WriteUninstallRegistry and deleted
    /// as a whole tree on uninstall.
    /// </summary>
    private const string RegUninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\PRILEVIA";
    private const string RegRun = @"Software\Microsoft\Windows\CurrentVersion\Run";

    // data\ 는 %APPDATA% 가 아닌 설치 루트 본체 안 — HKCU Uninstall\PRILEVIA 의 InstallLocation 이 경로의 권위.
    public static string DefaultInstallDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PRILEVIA");

    /// 설치 경로 해석: 레지스트리 InstallLocation 우선, 없으면 %APPDATA%\PRILEVIA (첫 설치 기본값).
    public static string ResolveInstallDir()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RegUninstall);
        var p = key?.GetValue("InstallLocation") as string;
        // A missing key, a missing value and a blank or whitespace-only value all fall back to
        // DefaultInstallDir.
        return string.IsNullOrWhiteSpace(p) ? DefaultInstallDir : p;
    }

    /// 소리 없는 자동 업데이트 — UI/안내 없이 새 payload 덮어쓰기.
    public static async Task SilentUpdateAsync(string installDir)
    {
        // Same extraction, icon, uninstaller copy and registry steps as InstallAsync, but
        // shortcuts and the Run value are left as they are.
        var launcherDir = Path.Combine(installDir, "launcher");
        Directory.CreateDirectory(launcherDir);
        // A Progress with no handler, so every report ExtractPayload makes is discarded.
        var noop = new Progress<(string, double)>();
        await Task.Run(() => ExtractPayload(launcherDir, noop, CancellationToken.None));

        var ico = Path.Combine(launcherDir, "icon.ico");
        SaveResourceTo("LANDELIX.Installer.Resources.icon.ico", ico);

        // 새 uninstaller.exe 로 교체
        var uninstaller = Path.Combine(installDir, "uninstaller.exe");
        try
        {
            var me = Environment.ProcessPath;
            // Only Environment.ProcessPath is tried here, with no assembly-location fallback; copy
            // failures, for example a locked uninstaller.exe, are swallowed so the update still
            // finishes.
            if (!string.IsNullOrEmpty(me) && File.Exists(me)) File.Copy(me, uninstaller, overwrite: true);
        }
        catch { }

        WriteUninstallRegistry(installDir, launcherDir, uninstaller);

        LANDELIX.WindowsIntegration.LauncherShellIcons.Repair(launcherDir, null, true);
    }

    public static async Task InstallAsync(InstallOptions opt, IProgress<(string, double)> progress, CancellationToken ct = default)
    {
        var launcherDir = Path.Combine(opt.InstallDir, "launcher");
        Directory.CreateDirectory(launcherDir);

        progress.Report(("설치 준비 중…", 0));
        // Cancellation is checked between zip entries, so a cancel stops after the current file
        // and leaves the files already extracted.
        await Task.Run(() => ExtractPayload(launcherDir, progress, ct), ct);

        // 아이콘 파일 (payload에 없을 경우 보충)
        var ico = Path.Combine(launcherDir, "icon.ico");
        SaveResourceTo("LANDELIX.Installer.Resources.icon.ico", ico);

        var exePath = Path.Combine(launcherDir, GameExe);

        progress.Report(("바로가기 생성 중…", 0.9));
        // Both shortcuts point at the extracted PRILEVIA.exe and use it as their icon source.
        if (opt.StartMenuShortcut)
            CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "PRILEVIA.lnk"),
                exePath, launcherDir, exePath);
        if (opt.DesktopShortcut)
            CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "PRILEVIA.lnk"),
                exePath, launcherDir, exePath);

        progress.Report(("등록 중…", 0.95));

        // 제거 도우미: 인스톨러 자신을 설치 루트로 복사
        var uninstaller = Path.Combine(opt.InstallDir, "uninstaller.exe");
        try
        {
            var me = Environment.ProcessPath ?? Assembly.GetExecutingAssembly().Location;
            if (!string.IsNullOrEmpty(me) && File.Exists(me)) File.Copy(me, uninstaller, overwrite: true);
        }
        catch { }

        WriteUninstallRegistry(opt.InstallDir, launcherDir, uninstaller);

        LANDELIX.WindowsIntegration.LauncherShellIcons.Repair(launcherDir, null, true);

        // When autorun is on, the Run value holds the quoted exe path; when off, any existing
        // value is removed, so reinstalling with the box cleared also turns autorun off.
        if (opt.Autorun)
            using (var run = Registry.CurrentUser.CreateSubKey(RegRun))
                run?.SetValue(AppName, $"\"{exePath}\"");
        else
        {
            using var run = Registry.CurrentUser.OpenSubKey(RegRun, writable: true);
            run?.DeleteValue(AppName, throwOnMissingValue: false);
        }

        progress.Report(("완료", 1.0));
    }

    /// payload.zip (런처 publish 결과) 을 launcher 폴더로 추출
    private static void ExtractPayload(string launcherDir, IProgress<(string, double)> progress, CancellationToken ct)
    {
        // When the resource is absent, a placeholder text file is written in place of the launcher
        // files and the install carries on.
        using var res = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip");
        if (res is null)
        {
            // payload가 없어도 UI 시연은 가능하도록 자리표시 파일 생성
            File.WriteAllText(Path.Combine(launcherDir, "README-payload.txt"),
                "payload.zip 이 임베드되지 않았습니다. 빌드 전 publish 결과를 payload.zip 으로 만들어 프로젝트에 두세요.");
            return;
        }
        using var zip = new ZipArchive(res, ZipArchiveMode.Read);
        // The total counts every entry, directories and skipped ones included, so the bar may stop
        // short of 0.85 before the next report at 0.9.
        var total = zip.Entries.Count;
        int done = 0;
        var root = Path.GetFullPath(launcherDir);
        foreach (var entry in zip.Entries)
        {
            ct.ThrowIfCancellationRequested();
            // payload 내부 중첩 launcher\ 폴더(`launcher\PRILEVIA.exe` 엔트리 구 포맷) 안전하게 벗기기
            // — `PRILEVIA\launcher\launcher\...` 같은 이중 경로 차단.
            var name = entry.FullName.Replace('\\', '/');
            if (name.StartsWith("launcher/", StringComparison.OrdinalIgnoreCase))
                name = name["launcher/".Length..];
            if (name.Length == 0) continue;
            var dest = Path.GetFullPath(Path.Combine(launcherDir, name));
            // Any entry whose resolved path lands outside the launcher folder, for example one
            // containing "../", is dropped without error.
            if (!dest.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue; // zip-slip 방지
            // An empty entry Name means the entry is a directory, so only the folder is created.
            if (string.IsNullOrEmpty(entry.Name)) { Directory.CreateDirectory(dest); continue; }
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            entry.ExtractToFile(dest, overwrite: true);
            done++;
            // Progress runs from 0.05 to 0.85 over the files; with 40 entries, after 20 files it
            // reports 0.05 + 0.8 × 20 / 40 = 0.45. Math.Max keeps an empty archive from dividing
            // by zero.
            progress.Report(("파일 복사 중… " + entry.Name, 0.05 + 0.8 * done / Math.Max(1, total)));
        }
    }

    /// <summary>
    /// Throws when the resource is missing, which fails the whole install or update; File.Create
    /// replaces any icon.ico the payload already extracted.
    /// </summary>
    private static void SaveResourceTo(string resourceName, string dst)
    {
        using var src = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);
        if (src is null) throw new InvalidOperationException("설치 아이콘 리소스가 없습니다.");
        using var fs = File.Create(dst);
        src.CopyTo(fs);
    }

    /// <summary>
    /// Builds the .lnk through the WScript.Shell COM object with late binding; if that ProgID is
    /// unavailable or any step throws, no shortcut is made and nothing is reported.
    /// </summary>
    private static void CreateShortcut(string lnkPath, string target, string workingDir, string iconPath)
    {
        try
        {
            var t = Type.GetTypeFromProgID("WScript.Shell");
            if (t is null) return;
            dynamic shell = Activator.CreateInstance(t)!;
            dynamic sc = shell.CreateShortcut(lnkPath);
            sc.TargetPath = target;
            sc.WorkingDirectory = workingDir;
            // ",0" selects the first icon resource inside the exe.
            sc.IconLocation = iconPath + ",0";
            sc.Description = "Streamer Minecraft Server Launcher";
            sc.Save();
            // 새 바로가기 아이콘 갱신 통지
            LANDELIX.WindowsIntegration.LauncherShellIcons.Notify(lnkPath);
        }
        catch { }
    }

    private static void WriteUninstallRegistry(string installDir, string launcherDir, string uninstaller)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RegUninstall);
        if (key is null) return;
        key.SetValue("DisplayName", AppName);
        key.SetValue("DisplayVersion", AppVersion);
        key.SetValue("Publisher", Publisher);
        key.SetValue("InstallLocation", installDir);
        key.SetValue("DisplayIcon", Path.Combine(launcherDir, GameExe) + ",0");
        // Both uninstall commands run the installer copy with /uninstall; the quiet form adds
        // /silent.
        key.SetValue("UninstallString", $"\"{uninstaller}\" /uninstall");
        key.SetValue("QuietUninstallString", $"\"{uninstaller}\" /uninstall /silent");
        // These DWORD flags tell Windows not to offer Modify or Repair for this entry.
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
    }

    public static async Task UninstallAsync(bool keepUserData, IProgress<(string, double)> progress, CancellationToken ct = default)
    {
        progress.Report(("제거 중…", 0.1));

        var installDir = DefaultInstallDir;
        using (var key = Registry.CurrentUser.OpenSubKey(RegUninstall))
            if ((key?.GetValue("InstallLocation") as string) is { Length: > 0 } p) installDir = p;
        var launcherDir = Path.Combine(installDir, "launcher");

        await Task.Run(() =>
        {
            SafeDelete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "PRILEVIA.lnk"));
            SafeDelete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "PRILEVIA.lnk"));

            using (var run = Registry.CurrentUser.OpenSubKey(RegRun, writable: true))
                run?.DeleteValue(AppName, throwOnMissingValue: false);
            // Removes the registry entries before the files, so the program no longer shows as
            // installed even if some files stay locked.
            Registry.CurrentUser.DeleteSubKeyTree(RegUninstall, throwOnMissingSubKey: false);

            progress.Report(("파일 삭제 중…", 0.5));
            SafeDeleteDir(launcherDir);

            if (!keepUserData)
            {
                // With keepUserData set, the data and games folders under the install root are
                // kept; only the launcher folder is removed.
                SafeDeleteDir(Path.Combine(installDir, "data"));
                SafeDeleteDir(Path.Combine(installDir, "games"));
            }
        }, ct);

        progress.Report(("완료", 1.0));
    }

    /// <summary>
    /// Both helpers ignore missing paths and any IO or access error, so a locked file simply stays
    /// behind.
    /// </summary>
    private static void SafeDelete(string p) { try { if (File.Exists(p)) File.Delete(p); } catch { } }
    private static void SafeDeleteDir(string p) { try { if (Directory.Exists(p)) Directory.Delete(p, recursive: true); } catch { } }
}
