/*
 * Points Windows shortcut icons at the launcher executable's first icon. Repair uses the
 * WScript.Shell COM object to scan shortcut folders recursively for .lnk files. By default these
 * are the desktop, Start menu programs and the pinned taskbar and Start locations. It rewrites
 * IconLocation only on shortcuts whose target resolves to the launcher executable and whose icon
 * differs. Optionally it also sets the DisplayIcon of the current user's uninstall entry, then
 * sends shell change notifications so Explorer refreshes its cached icons. Errors are swallowed
 * per shortcut and overall, and the result counts only shortcuts that were saved.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace LANDELIX.WindowsIntegration;

/// <summary>
/// 쇼트컷 아이콘(IconLocation=실행파일,0)을 보정한다.
/// </summary>
public static class LauncherShellIcons
{
    /// <summary>
    /// Notify is the only caller; the path is passed as a wide string to match CharSet.Unicode.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern void SHChangeNotify(uint eventId, uint flags, string path, nint unused);

    /// <summary>
    /// 쇼트컷 아이콘을 실행파일 아이콘(IconLocation=실행파일,0)으로 보정.
    /// </summary>
    /// <param name="launcherDirectory">대상 런처(launcher) 디렉토리</param>
    /// <param name="shortcutDirectories">스캔할 쇼트컷 디렉토리(생략 시 사용자 기본 위치)</param>
    /// <param name="updateRegistry">HKCU 설치 항목 DisplayIcon도 보정할지</param>
    /// <returns>아이콘을 보정한 쇼트컷 개수</returns>
    public static int Repair(
        string launcherDirectory,
        IEnumerable<string>? shortcutDirectories = null,
        bool updateRegistry = true)
    {
        // The path is made absolute so later comparisons with shortcut targets and the registry
        // path work on absolute paths. If the executable is absent, the method returns 0 without
        // touching the registry or sending notifications.
        string exe = Path.GetFullPath(Path.Combine(launcherDirectory, "PRILEVIA.exe"));
        if (!File.Exists(exe))
        {
            return 0;
        }

        // This default set is used only when the caller passes no directories; duplicates
        // differing only in case are removed below.
        IEnumerable<string> directories = shortcutDirectories ?? new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            Environment.GetFolderPath(Environment.SpecialFolder.Programs),
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Microsoft", "Internet Explorer", "Quick Launch", "User Pinned", "TaskBar"),
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Microsoft", "Internet Explorer", "Quick Launch", "User Pinned", "StartMenu")
        };

        int repaired = 0;
        object? shell = null;
        try
        {
            // Late-bound COM: the ProgID is resolved at runtime and members are called by name. If
            // it is unavailable, shell stays null and no shortcut is scanned, but the registry
            // step and notifications still run.
            Type? shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType is not null)
            {
                shell = Activator.CreateInstance(shellType);
            }

            if (shell is not null)
            {
                foreach (string dir in directories.Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    if (!Directory.Exists(dir))
                    {
                        continue;
                    }

                    // The recursive walk skips unreadable folders and reparse points, so junctions
                    // and symbolic links are not followed.
                    var options = new EnumerationOptions
                    {
                        RecurseSubdirectories = true,
                        IgnoreInaccessible = true,
                        AttributesToSkip = FileAttributes.ReparsePoint
                    };

                    foreach (string lnk in Directory.EnumerateFiles(dir, "*.lnk", options))
                    {
                        object? shortcut = null;
                        try
                        {
                            // CreateShortcut loads the existing .lnk into an editable object;
                            // nothing is written to disk until Save.
                            shortcut = shell.GetType().InvokeMember(
                                "CreateShortcut",
                                System.Reflection.BindingFlags.InvokeMethod,
                                null, shell, new object[] { lnk });

                            string target = (string)shortcut!.GetType()
                                .InvokeMember("TargetPath",
                                    System.Reflection.BindingFlags.GetProperty,
                                    null, shortcut, null)!;

                            // Shortcuts with an empty target or one resolving to another file are
                            // skipped; paths differing only in letter case still match. A target
                            // that GetFullPath rejects throws, is caught, and the shortcut is
                            // skipped.
                            if (string.IsNullOrWhiteSpace(target)
                                || !string.Equals(
                                    Path.GetFullPath(target),
                                    exe,
                                    StringComparison.OrdinalIgnoreCase))
                            {
                                continue;
                            }

                            string currentIcon = (string)shortcut.GetType()
                                .InvokeMember("IconLocation",
                                    System.Reflection.BindingFlags.GetProperty,
                                    null, shortcut, null)!;

                            // 정책: IconLocation은 명시적으로 실행파일,0 를 가리킨다(첫 아이콘 규칙).
                            if (string.Equals(
                                    currentIcon,
                                    exe + ",0",
                                    StringComparison.OrdinalIgnoreCase))
                            {
                                // An icon already equal to exe + ",0", ignoring case, is left
                                // unsaved and uncounted, so a second run over the same shortcuts
                                // returns 0.
                                continue;
                            }

                            // The value takes the form "full exe path,0", where index 0 selects
                            // the first icon resource in the executable.
                            shortcut.GetType().InvokeMember(
                                "IconLocation",
                                System.Reflection.BindingFlags.SetProperty,
                                null, shortcut, new object[] { exe + ",0" });
                            // Save writes the change to disk; Notify and the counter are reached
                            // only if Save does not throw.
                            shortcut.GetType().InvokeMember(
                                "Save",
                                System.Reflection.BindingFlags.InvokeMethod,
                                null, shortcut, null);

                            // Tells the shell this .lnk changed so Explorer redraws it with the
                            // new icon.
                            Notify(lnk);
                            repaired++;
                        }
                        catch
                        {
                        }
                        finally
                        {
                            // Each shortcut's COM object is released in finally, even when an
                            // exception skipped the remaining steps, so references do not build up
                            // across many files.
                            if (shortcut is not null && Marshal.IsComObject(shortcut))
                            {
                                Marshal.FinalReleaseComObject(shortcut);
                            }
                        }
                    }
                }
            }
        }
        catch
        {
        }
        finally
        {
            // The shell object is released once, after all folders have been scanned.
            if (shell is not null && Marshal.IsComObject(shell))
            {
                Marshal.FinalReleaseComObject(shell);
            }
        }

        // This step runs whatever the scan found, including when WScript.Shell could not be
        // created.
        if (updateRegistry)
        {
            try
            {
                using Microsoft.Win32.RegistryKey? key =
                    Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                        @"Software\Microsoft\Windows\CurrentVersion\Uninstall\PRILEVIA", true);
                // The key is opened writable; a missing key gives null, which leaves
                // installLocation null so nothing is written.
                string? installLocation = key?.GetValue("InstallLocation") as string;
                // DisplayIcon is written only when the uninstall entry's InstallLocation plus
                // "launcher\PRILEVIA.exe" is this same executable, so a second copy run from
                // another folder does not redirect the installed entry.
                if (!string.IsNullOrWhiteSpace(installLocation)
                    && string.Equals(
                        Path.GetFullPath(Path.Combine(installLocation, "launcher", "PRILEVIA.exe")),
                        exe,
                        StringComparison.OrdinalIgnoreCase))
                {
                    // Uses the same "exe,0" form that is written to shortcut IconLocation values.
                    key!.SetValue("DisplayIcon", exe + ",0");
                }
            }
            catch
            {
            }
        }

        // Whenever the executable exists, notifications are sent for it and for icon.ico if
        // present, even when no shortcut changed.
        Notify(exe);
        string ico = Path.Combine(launcherDirectory, "icon.ico");
        if (File.Exists(ico))
        {
            Notify(ico);
        }

        // Counts only the shortcuts that were saved; the registry write is not counted.
        return repaired;
    }

    /// <summary>
    /// 아이콘 캐시 갱신 알림.
    /// </summary>
    public static void Notify(string path)
    {
        // The call does not wait for Explorer to process the event.
        SHChangeNotify(0x00002000, 0x0005 | 0x2000, path, nint.Zero); // SHCNE_UPDATEITEM, SHCNF_PATHW | SHCNF_FLUSHNOWAIT
    }
}
