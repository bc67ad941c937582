/*
 * Backs the operator management window for one server, and every action goes through
 * IOperatorService with ServerId as the key. Each command runs its work through RunAsync, which
 * sets Busy and StatusText, ignores a call made while another is running, and shows any exception
 * in a warning message box. Uploads and deletes regenerate the manifest and then reload Files,
 * while mod updates and additions only reload Files. Whitelist changes reload Whitelist.
 * InitializeAsync fills both collections after the window opens.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using LANDELIX.Core.Models;
using LANDELIX.Core.Services;

namespace LANDELIX.UI.Wpf.ViewModels;

/// <summary>
/// 서버 운영자용 관리 화면의 ViewModel. 선택한 서버의 파일·화이트리스트·
/// 점검모드를 다룬다.
/// </summary>
public partial class OperatorViewModel : ObservableObject
{
    /// <summary>
    /// Every server operation goes through this service, and each call passes ServerId.
    /// </summary>
    private readonly IOperatorService _op;

    public string ServerId { get; }
    public string ServerDisplayName { get; }
    public string Title => "운영자 관리 — " + ServerDisplayName;

    // ---- 파일 ----
    public ObservableCollection<OpFileEntry> Files { get; } = new();

    /// <summary>
    /// RunAsync holds this true for the length of one operation, and it doubles as the guard that
    /// makes a second command return without doing anything.
    /// </summary>
    [ObservableProperty] private bool _busy;
    [ObservableProperty] private string _statusText = "";
    /// <summary>
    /// This is the remote folder relative to the server root, and Upload normalises it before use.
    /// </summary>
    [ObservableProperty] private string _uploadFolder = "mods";

    [RelayCommand]
    private Task RefreshFiles() => RunAsync("새로고침 중…", async () =>
    {
        await ReloadFilesAsync();
        StatusText = "";
    });

    [RelayCommand]
    private async Task Upload()
    {
        var dlg = new OpenFileDialog { Title = "업로드할 파일 선택", Multiselect = true, Filter = "모든 파일 (*.*)|*.*" };
        // If the dialog is cancelled or nothing is selected, the method returns before Busy or
        // StatusText change.
        if (dlg.ShowDialog() != true || dlg.FileNames.Length == 0) return;
        // Backslashes become slashes and outer slashes and spaces are removed, so " \mods\client\
        // " becomes "mods/client". An empty result means the files go to the root.
        var folder = UploadFolder.Trim().Replace('\\', '/').Trim('/');
        await RunAsync("업로드 준비…", async () =>
        {
            var files = dlg.FileNames;
            // Files upload one at a time. If one fails, RunAsync gets the exception, the rest are
            // skipped and the manifest is not regenerated, but earlier uploads stay on the server.
            for (var i = 0; i < files.Length; i++)
            {
                var path = files[i];
                var name = Path.GetFileName(path);
                StatusText = $"업로드 중 ({i + 1}/{files.Length}): {name}";
                // For example, folder "mods" and file "a.jar" give the remote path "mods/a.jar".
                var remote = string.IsNullOrEmpty(folder) ? name : folder + "/" + name;
                await _op.UploadFileAsync(ServerId, remote, path);
            }
            StatusText = "매니페스트 재생성 중…";
            // The manifest is regenerated once after all uploads rather than once per file.
            await _op.RegenerateManifestAsync(ServerId);
            await ReloadFilesAsync();
            StatusText = $"업로드 완료 ({files.Length}개) — 유저 런처에 반영됩니다";
        });
    }

    [RelayCommand]
    private async Task Download(object? selected)
    {
        // The selection is expected to be a list such as a list control's selected items. Null or
        // a non-list gives an empty list, and items that are not OpFileEntry are dropped.
        var items = (selected as System.Collections.IList)?.OfType<OpFileEntry>().ToList() ?? [];
        if (items.Count == 0) { StatusText = "내려받을 파일을 선택하세요"; return; }
        var dlg = new OpenFolderDialog { Title = "저장할 폴더 선택" };
        if (dlg.ShowDialog() != true) return;
        await RunAsync("다운로드 준비…", async () =>
        {
            for (var i = 0; i < items.Count; i++)
            {
                StatusText = $"다운로드 중 ({i + 1}/{items.Count}): {items[i].Path}";
                // Slashes in the remote path are turned into the local separator, so "mods/a.jar"
                // is saved as mods\a.jar under the chosen folder.
                var dest = Path.Combine(dlg.FolderName, items[i].Path.Replace('/', Path.DirectorySeparatorChar));
                await _op.DownloadFileAsync(ServerId, items[i].Path, dest);
            }
            StatusText = $"다운로드 완료 ({items.Count}개) → {dlg.FolderName}";
        });
    }

    [RelayCommand]
    private async Task Delete(object? selected)
    {
        var items = (selected as System.Collections.IList)?.OfType<OpFileEntry>().ToList() ?? [];
        if (items.Count == 0) { StatusText = "삭제할 파일을 선택하세요"; return; }
        // The confirmation lists at most 10 paths, so with 13 selected it shows 10 and then a line
        // counting the other 3.
        var names = string.Join("\n", items.Take(10).Select(f => "  · " + f.Path));
        if (items.Count > 10) names += $"\n  … 외 {items.Count - 10}개";
        if (System.Windows.MessageBox.Show($"서버에서 {items.Count}개 파일을 삭제할까요?\n\n{names}",
                "PRILEVIA 운영자", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning)
            != System.Windows.MessageBoxResult.Yes) return;
        await RunAsync("삭제 중…", async () =>
        {
            // Deletion is sequential, and the first failure stops the loop before the manifest is
            // regenerated.
            for (var i = 0; i < items.Count; i++)
            {
                StatusText = $"삭제 중 ({i + 1}/{items.Count}): {items[i].Path}";
                await _op.DeleteFileAsync(ServerId, items[i].Path);
            }
            StatusText = "매니페스트 재생성 중…";
            await _op.RegenerateManifestAsync(ServerId);
            await ReloadFilesAsync();
            StatusText = $"삭제 완료 ({items.Count}개)";
        });
    }

    [RelayCommand]
    private Task Regen() => RunAsync("매니페스트 재생성 중…", async () =>
    {
        // The status shows the count that the service returns.
        var count = await _op.RegenerateManifestAsync(ServerId);
        StatusText = $"매니페스트 재생성 완료 ({count}개 파일)";
    });

    /// <summary>다운로드 검색창을 연다(유저 런처와 동일). 추가가 있으면 파일 목록을 새로고침.</summary>
    [RelayCommand]
    private async Task AddMod()
    {
        // The search window uses the same service and server, so anything it adds lands on this
        // server.
        var search = new ModSearchViewModel(_op, ServerId, ServerDisplayName);
        var win = new Windows.ModSearchWindow(search) { Owner = System.Windows.Application.Current.MainWindow };
        win.ShowDialog();
        // AnyAdded is read after the modal dialog closes, and the list is refreshed only if
        // something was added.
        if (search.AnyAdded)
        {
            await RunAsync("새로고침 중…", async () =>
            {
                await ReloadFilesAsync();
                StatusText = "모드가 추가되었습니다.";
            });
        }
    }

    /// <summary>서버 모드를 이 버전에 맞는 최신으로 일괄 업데이트한 뒤 목록을 새로고침한다.</summary>
    [RelayCommand]
    private async Task UpdateMods()
    {
        if (System.Windows.MessageBox.Show(
                "설치된 모드를 이 서버 버전에 맞는 최신 버전으로 업데이트합니다.\n"
                + "Modrinth에서 받은 모드만 대상이며, 수동으로 올린 모드는 그대로 유지됩니다.\n\n계속할까요?",
                "PRILEVIA 운영자 · 모드 업데이트", System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes) return;
        await RunAsync("모드 업데이트 중… (모드 수에 따라 시간이 걸릴 수 있습니다)", async () =>
        {
            // The service returns how many mods changed and how many were checked. When none
            // changed, the status reports that everything is already current.
            var (updated, total) = await _op.UpdateModsAsync(ServerId);
            await ReloadFilesAsync();
            StatusText = updated == 0
                ? $"모든 모드가 이미 최신입니다 (검사 {total}개)"
                : $"모드 {updated}개 업데이트 완료 (검사 {total}개) — 유저 런처에 반영됩니다";
        });
    }

    // ---- 화이트리스트 ----
    public ObservableCollection<WhitelistEntry> Whitelist { get; } = new();
    [ObservableProperty] private string _newWhitelistNick = "";

    [RelayCommand]
    private async Task AddWhitelist()
    {
        // 쉼표/줄바꿈으로 여러 닉을 한 번에 입력할 수 있다.
        var nicks = NewWhitelistNick.Split(new[] { ',', '\n', '\r' },
                StringSplitOptions.RemoveEmptyEntries)
            .Select(n => n.Trim()).Where(n => n.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Input that is empty or holds only separators returns before Busy is set.
        if (nicks.Count == 0) return;
        await RunAsync("추가 중…", async () =>
        {
            var ok = new List<string>();
            var fail = new List<string>();
            for (var i = 0; i < nicks.Count; i++)
            {
                StatusText = $"추가 중 ({i + 1}/{nicks.Count}): {nicks[i]}";
                // Each nick is tried on its own and its failure is caught here, so one bad name
                // does not stop the others. A success is recorded by Username, or by Uuid when
                // that is null.
                try { var e = await _op.AddWhitelistAsync(ServerId, nicks[i]); ok.Add(e.Username ?? e.Uuid); }
                catch { fail.Add(nicks[i]); }
            }
            // The input is cleared even when some adds failed, because the failed names appear in
            // the status instead.
            NewWhitelistNick = "";
            await ReloadWhitelistAsync();
            StatusText = fail.Count == 0
                ? $"화이트리스트 {ok.Count}명 추가 완료"
                : $"{ok.Count}명 추가, 실패 {fail.Count}명: {string.Join(", ", fail)}";
        });
    }

    [RelayCommand]
    private async Task RemoveWhitelist(WhitelistEntry entry)
    {
        // A null entry means no row was bound, so the method does nothing.
        if (entry == null) return;
        if (System.Windows.MessageBox.Show(
                (entry.Username ?? entry.Uuid) + " 님을 화이트리스트에서 삭제할까요?",
                "PRILEVIA 운영자", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question)
            != System.Windows.MessageBoxResult.Yes) return;
        await RunAsync("삭제 중…", async () =>
        {
            // Removal is keyed by Uuid, not by the displayed name.
            await _op.RemoveWhitelistAsync(ServerId, entry.Uuid);
            await ReloadWhitelistAsync();
            StatusText = "화이트리스트에서 삭제했습니다";
        });
    }

    // ---- 점검모드 ----
    [ObservableProperty] private bool _maintenanceEnabled;
    [ObservableProperty] private string _maintenanceMessage = "";

    [RelayCommand]
    private Task ApplyMaintenance() => RunAsync("점검모드 적용 중…", async () =>
    {
        // The current toggle and message are sent as they are, and nothing is reloaded afterwards.
        await _op.SetMaintenanceAsync(ServerId, MaintenanceEnabled, MaintenanceMessage);
        StatusText = MaintenanceEnabled ? "점검모드를 켰습니다 — 운영자만 접속할 수 있습니다" : "점검모드를 껐습니다";
    });

    public OperatorViewModel(IOperatorService op, string serverId, string displayName,
        bool maintenanceEnabled, string? maintenanceMessage = null)
    {
        _op = op;
        ServerId = serverId;
        ServerDisplayName = displayName;
        MaintenanceEnabled = maintenanceEnabled;
        // A null message is stored as empty so the bound text is never null.
        MaintenanceMessage = maintenanceMessage ?? "";
    }

    /// <summary>창이 열린 직후 1회 — 파일과 화이트리스트를 차례로 불러온다.</summary>
    public Task InitializeAsync() => RunAsync("불러오는 중…", async () =>
    {
        // Files load first. If that throws, the whitelist is not loaded.
        await ReloadFilesAsync();
        await ReloadWhitelistAsync();
        StatusText = "";
    });

    [ObservableProperty] private string _filesSummary = "";

    private async Task ReloadFilesAsync()
    {
        var list = await _op.GetFilesAsync(ServerId);
        // The contents are replaced inside the same collection instance, so bindings to Files keep
        // working.
        Files.Clear();
        foreach (var f in list) Files.Add(f);
        // Bytes are divided by 1048576 and shown with one decimal, so three files totalling
        // 5242880 bytes show 3 files and 5.0 MB.
        FilesSummary = $"{Files.Count}개 파일 · {Files.Sum(f => f.Size) / 1048576.0:0.0} MB";
    }

    private async Task ReloadWhitelistAsync()
    {
        var list = await _op.GetWhitelistAsync(ServerId);
        Whitelist.Clear();
        foreach (var e in list) Whitelist.Add(e);
    }

    private async Task RunAsync(string status, Func<Task> work)
    {
        // While another operation runs, the call returns silently and the new work never starts.
        if (Busy) return;
        Busy = true;
        StatusText = status;
        try
        {
            await work();
        }
        catch (Exception ex)
        {
            // On failure the status is cleared and the error goes to a message box. The finally
            // block still resets Busy.
            StatusText = "";
            System.Windows.MessageBox.Show(ex.Message, "PRILEVIA 운영자",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
        finally
        {
            Busy = false;
        }
    }
}
