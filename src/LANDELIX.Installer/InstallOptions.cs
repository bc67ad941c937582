namespace LANDELIX.Installer;

/// <summary>설치 옵션 페이지에서 고른 값.</summary>
public sealed record InstallOptions(string InstallDir, bool DesktopShortcut, bool StartMenuShortcut, bool Autorun);
