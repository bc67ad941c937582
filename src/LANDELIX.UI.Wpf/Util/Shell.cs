using System.Diagnostics;
using System.IO;

namespace LANDELIX.UI.Wpf.Util;

/// <summary>기본 브라우저와 탐색기로 여는 도우미.</summary>
public static class Shell
{
    /// <summary>A blank address does nothing.</summary>
    public static void OpenUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return;
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    /// <summary>The folder is created first, so a game folder that was never launched still opens.</summary>
    public static void OpenFolder(string path)
    {
        Directory.CreateDirectory(path);
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }
}
