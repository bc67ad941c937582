/*
 * Shows the current and new versions with optional release notes, then downloads and runs the
 * installer on request. A mandatory update hides the Later button. Update_Click locks the buttons,
 * downloads to the temp folder with live progress, and starts the installer with this process id.
 * It then sets Updating and shuts the application down. On failure it restores the buttons so the
 * user can retry, and callers read Updating after the window closes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;
using LANDELIX.Core.Services;

namespace LANDELIX.UI.Wpf.Windows;

/// <summary>업데이트 안내/진행 창.</summary>
public partial class UpdaterWindow : Window
{
    private readonly IUpdateService _update;
    private readonly UpdateInfo _info;

    /// <summary>설치 프로그램을 실행했으면 true — 앱을 종료해 설치를 이어받게 한다.</summary>
    public bool Updating { get; private set; }

    public UpdaterWindow(IUpdateService update, UpdateInfo info, string currentVersion)
    {
        InitializeComponent();
        _update = update;
        _info = info;
        runCur.Text = currentVersion;
        runNew.Text = info.Version;
        if (string.IsNullOrWhiteSpace(info.Notes)) notesBox.Visibility = Visibility.Collapsed;
        else txtNotes.Text = info.Notes;
        if (info.Mandatory) btnLater.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// DragMove is called only while the button is pressed, because WPF throws if it runs
    /// otherwise.
    /// </summary>
    private void Drag(object sender, MouseButtonEventArgs e) { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); }

    private void Later_Click(object sender, RoutedEventArgs e)
    {
        Updating = false;
        Close();
    }

    private async void Update_Click(object sender, RoutedEventArgs e)
    {
        btnUpdate.IsEnabled = false;
        btnLater.IsEnabled = false;
        progArea.Visibility = Visibility.Visible;
        // Progress is created on the UI thread, so reports come back to that thread. A report of
        // 0.42 sets the bar to 42 and the label to "42%". At 1 or above, the status switches to
        // install preparation.
        var progress = new Progress<double>(p =>
        {
            bar.Value = p * 100;
            lblPct.Text = $"{p * 100:0}%";
            lblStatus.Text = p >= 1 ? "설치 준비 중…" : "다운로드 중…";
        });
        try
        {
            var fileName = "PRILEVIA_Setup_" + _info.Version + ".exe";
            // The version comes straight from the update info. If it contains a character invalid
            // in file names, this throws before any download and ends in the catch below.
            if (fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                throw new InvalidDataException("잘못된 버전 정보입니다: " + _info.Version);
            var dest = Path.Combine(Path.GetTempPath(), fileName);
            await _update.DownloadAsync(_info.Url, dest, progress, default);
            // The arguments carry this process id, and the app shuts down right after the start.
            Process.Start(new ProcessStartInfo(dest, $"/silent /waitfor:{Environment.ProcessId}") { UseShellExecute = true });
            Updating = true;
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            // Re-enabling the buttons allows a retry. For a mandatory update, Later stays
            // collapsed.
            MessageBox.Show(this, "업데이트에 실패했습니다.\n" + ex.Message, "PRILEVIA", MessageBoxButton.OK, MessageBoxImage.Warning);
            btnUpdate.IsEnabled = true;
            btnLater.IsEnabled = true;
            progArea.Visibility = Visibility.Collapsed;
        }
    }
}
