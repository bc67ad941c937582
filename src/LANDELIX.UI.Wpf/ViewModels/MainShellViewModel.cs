/*
 * Drives the launcher's main screen. It keeps the server list in sync with the server source,
 * pings each server's status, tracks whether the game is running, loads the selected server's
 * details and notice, and runs the sign-in, recheck and launch flow. InitializeAsync starts three
 * dispatcher timers: game state every 2 s, status every 5 s and catalog every 30 s. Every
 * background task checks _stopped and passes the _lifetime token, so Teardown ends them all. A
 * selection change resets all per-server state, and the _detailRequest counter drops responses
 * that belong to an older selection. After a launch, a watcher may reconnect once if the game
 * records an authentication rejection.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LANDELIX.Core.Configs;
using LANDELIX.Core.Game;
using LANDELIX.Core.Models;
using LANDELIX.Core.Services;
using LANDELIX.UI.Wpf.Services;
using LANDELIX.UI.Wpf.Util;
using LANDELIX.UI.Wpf.Windows;
using LANDELIX.Core.UserSettings;
using Microsoft.Extensions.Options;

namespace LANDELIX.UI.Wpf.ViewModels;

/// <summary>
/// 메인 화면 뷰모델.
/// 이미지 URL 은 서버가 돌려준 절대 URL 을 그대로 사용한다.
/// </summary>
public partial class MainShellViewModel : ObservableObject
{
    /// <summary>
    /// Shared fallback background. It is shown before details arrive, when a server has no
    /// background URL, and when an image cannot be created.
    /// </summary>
    private static readonly ImageSource DefaultBg = new BitmapImage(new Uri("pack://application:,,,/PRILEVIA;component/Resources/default-server-bg.png"));

    private readonly IServerSource _source;
    private readonly ISessionService _session;
    private readonly INavigationService _nav;
    private readonly ILauncherPath _path;
    private readonly IUserSettingService _settings;
    private readonly IGameLauncher _gameLauncher;
    private readonly LauncherConfig _launcher;
    private readonly IOperatorService _operator;
    private readonly IReportService _report;
    private readonly IMcPingService _ping;
    private readonly IGameSessionTracker _sessions;
    private readonly DispatcherTimer _gameStateTimer;
    private readonly DispatcherTimer _statusTimer;
    private readonly DispatcherTimer _catalogTimer;
    /// <summary>
    /// Cancelled only by Teardown. Every service call takes this token, so requests still pending
    /// end in OperationCanceledException, which each caller catches and ignores.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Background images keyed by URL. LoadBg caps this at 8 entries and drops entries whose
    /// download fails.
    /// </summary>
    private readonly Dictionary<string, BitmapImage> _backgroundImages = [];
    private bool _initialized;
    private bool _stopped;
    /// <summary>
    /// Re-entrancy guards. A timer tick or a selection change that arrives while the same refresh
    /// is still awaiting returns at once instead of overlapping it.
    /// </summary>
    private bool _refreshingStatus;
    private bool _refreshingCatalog;
    /// <summary>
    /// Generation counter for detail loads. It is bumped on a selection change, on each
    /// LoadServerAsync call, on a launch's own detail apply, and by Teardown. Example: selecting A
    /// takes it to 1 and A's load to 2; selecting B takes it to 3 and B's load to 4. A's late reply
    /// still holds 2, so it is discarded.
    /// </summary>
    private int _detailRequest;
    /// <summary>
    /// The last applied background URL. ApplyDetail rebuilds BgImage only when this changes, so
    /// periodic detail reloads do not reset the image.
    /// </summary>
    private string? _backgroundUrl;
    /// <summary>
    /// Starts as a default object so OpenDonation works before the catalog loads. It is replaced
    /// only after a later catalog refresh fetches the config without error.
    /// </summary>
    private GlobalConfig _config = new();
    /// <summary>
    /// Null until details for the current selection arrive. The error path in LoadServerAsync uses
    /// it to show a failure notice only when nothing has been shown yet.
    /// </summary>
    private ServerDetail? _currentDetail;

    public ObservableCollection<ServerItemViewModel> Servers { get; } = [];

    [ObservableProperty] private ImageSource? _avatar;
    [ObservableProperty] private ImageSource? _character;
    [ObservableProperty] private ServerItemViewModel? _selectedServer;
    [ObservableProperty] private string _serverName = "";
    [ObservableProperty] private string _playersText = "";
    [ObservableProperty] private bool _online;
    [ObservableProperty] private string _noticeMarkdown = "";
    [ObservableProperty] private bool _hasNotice;
    [ObservableProperty] private ImageSource? _bgImage;
    /// <summary>
    /// Both game flags feed PlayButtonText and CanConnect, so each change re-evaluates the button
    /// text and the command.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PlayButtonText)), NotifyCanExecuteChangedFor(nameof(ConnectCommand))] private bool _isGameRunning;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PlayButtonText)), NotifyCanExecuteChangedFor(nameof(ConnectCommand))] private bool _isGameLingering;
    [ObservableProperty] private bool _hasBroadcast;
    [ObservableProperty] private bool _isOperator;
    [ObservableProperty] private bool _maintenanceBlocked;
    [ObservableProperty] private bool _maintenanceOperatorNotice;
    [ObservableProperty] private string _maintenanceText = "";
    private string? _discordUrl;
    private string? _broadcastUrl;
    private string? _currentServerId;
    /// <summary>
    /// Starts true, but every selection change sets it false until that server's details arrive, so
    /// Connect stays disabled in between.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ConnectCommand))] private bool _allowed = true;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ConnectCommand))] private bool _isPatching;
    [ObservableProperty] private string _progressTitle = "준비";
    [ObservableProperty] private double _progressValue;
    [ObservableProperty] private string _progressPercent = "0.00 %";

    public MainShellViewModel(IServerSource source, ISessionService session, INavigationService nav, ILauncherPath path, IUserSettingService settings, IGameLauncher gameLauncher, IOptions<LauncherConfig> launcher, IOperatorService @operator, IReportService report, IMcPingService ping, IGameSessionTracker sessions)
    {
        _source = source;
        _session = session;
        _nav = nav;
        _path = path;
        _settings = settings;
        _gameLauncher = gameLauncher;
        _launcher = launcher.Value;
        _operator = @operator;
        _report = report;
        _ping = ping;
        _sessions = sessions;
        BgImage = DefaultBg;
        // The event is removed in Teardown.
        _sessions.Changed += OnGameSessionChanged;
        _gameStateTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(2)
        };
        // Polling backs up the Changed event, which only refreshes when the event names the
        // selected server.
        _gameStateTimer.Tick += (_, _) => RefreshGameRunning();
        _statusTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(5)
        };
        // An exception in a ping cannot escape this async lambda, because RefreshStatusesAsync
        // catches every exception.
        _statusTimer.Tick += async (_, _) => await RefreshStatusesAsync();
        _catalogTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(30)
        };
        _catalogTimer.Tick += async (_, _) => await RefreshCatalogAsync();
    }

    private void OnGameSessionChanged(object? sender, string instanceId)
    {
        // Events for other instances are ignored; ids are compared without regard to case.
        if (!string.Equals(instanceId, _currentServerId, StringComparison.OrdinalIgnoreCase)) return;
        // The refresh is queued on the UI dispatcher so the bound properties change on the UI
        // thread.
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(RefreshGameRunning);
    }

    private void RefreshGameRunning()
    {
        var id = _currentServerId;
        IsGameRunning = id is not null && _sessions.IsRunning(id);
        // Lingering is only reported while the game is running, and only for the selected server.
        IsGameLingering = IsGameRunning && _sessions.IsLingering(id!);
    }
    public string Username => _session.Username ?? "게스트";
    public string LauncherTitle => $"{_launcher.LauncherDisplayName} Launcher";

    /// <summary>
    /// 메인 버튼은 실행 상태 전용이다.
    /// 후원·폴더·설정의 개별 색 및 hover/pressed 동작은 XAML에서 유지하고,
    /// 여기서는 중앙 버튼의 Content만 바꾼다.
    /// </summary>
    public string PlayButtonText => !IsGameLingering
        ? (IsGameRunning ? "게임 실행중" : "서버 접속")
        : "게임 종료";

    /// <summary>부팅 시 1회 호출.</summary>
    public async Task InitializeAsync()
    {
        // Later calls do nothing, and so does a call made after Teardown.
        if (_initialized) return;
        if (_stopped) return;
        _initialized = true;
        Avatar = LoadRemoteImage(_session.AvatarUrl);
        Character = LoadRemoteImage(_session.CharacterUrl);
        _gameStateTimer.Start();
        _statusTimer.Start();
        _catalogTimer.Start();
        // The first catalog load runs now instead of waiting for the first 30-second tick.
        await RefreshCatalogAsync();
    }

    private async Task RefreshCatalogAsync()
    {
        if (_stopped || _refreshingCatalog) return;
        _refreshingCatalog = true;
        try
        {
            var list = await _source.GetServersAsync(_lifetime.Token);
            if (_stopped) return;
            // Only visible servers are kept, sorted by their Order value.
            var visible = list.Where(s => s.Visible).OrderBy(s => s.Order).ToArray();

            // Stale items are removed first, from a snapshot, so the loop below can place items by
            // index without changing a collection it is enumerating.
            foreach (var removed in Servers.Where(s => !visible.Any(v => v.Id == s.Id)).ToArray())
                Servers.Remove(removed);

            // Existing item view models are kept and moved rather than replaced, so bindings and
            // the selected item survive a refresh. Example: with [B, A] and visible [A, C, B], A
            // moves from 1 to 0 giving [A, B], C is inserted at 1 giving [A, C, B], and B already
            // sits at 2.
            for (var index = 0; index < visible.Length; index++)
            {
                var model = visible[index];
                var vm = Servers.FirstOrDefault(s => s.Id == model.Id);
                if (vm is null)
                {
                    vm = new ServerItemViewModel(model);
                    Servers.Insert(index, vm);
                }
                else
                {
                    vm.ApplySummary(model);
                    var current = Servers.IndexOf(vm);
                    if (current != index) Servers.Move(current, index);
                }
            }

            // Setting SelectedServer runs OnSelectedServerChanged, which loads the details. When
            // the selection survives, its details are reloaded in the background so maintenance
            // and permission changes show up.
            if (SelectedServer is null || !Servers.Contains(SelectedServer))
                SelectedServer = Servers.FirstOrDefault();
            else
                _ = LoadServerAsync(SelectedServer.Id);

            await RefreshStatusesAsync();
            // The config is fetched after the statuses. If this call throws, the generic catch
            // keeps the previous _config.
            var config = await _source.GetConfigAsync(_lifetime.Token);
            if (!_stopped) _config = config;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
            // 첫 화면에서는 기본 배경을 그대로 보여주되 영구 로딩으로 남기지 않는다.
            if (Servers.Count == 0 && !_stopped) ProgressTitle = "서버 목록을 불러오지 못했습니다. 자동으로 다시 시도합니다.";
        }
        finally
        {
            _refreshingCatalog = false;
        }
    }

    /// <summary>
    /// Pings every listed server, at most six at a time, on a snapshot of the list.
    /// </summary>
    private async Task RefreshStatusesAsync()
    {
        if (_stopped || _refreshingStatus) return;
        _refreshingStatus = true;
        try
        {
            var items = Servers.ToArray();
            using var slots = new SemaphoreSlim(6);
            await Task.WhenAll(items.Select(async vm =>
            {
                await slots.WaitAsync(_lifetime.Token);
                try
                {
                    var address = vm.GameServerIp;
                    var srv = vm.EnableSrv;
                    var status = await _ping.PingAsync(address, srv, _lifetime.Token);
                    // The result is dropped if the server was removed or its address or SRV flag
                    // changed during the ping, because ApplySummary may rewrite them.
                    if (_stopped || !Servers.Contains(vm) || address != vm.GameServerIp || srv != vm.EnableSrv) return;
                    vm.ApplyStatus(status);
                    // Keeps the header in step with the selected row.
                    if (SelectedServer == vm) ApplySelectedStatus(vm);
                }
                finally { slots.Release(); }
            }));
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
        }
        finally
        {
            _refreshingStatus = false;
        }
    }

    /// <summary>
    /// Example: a resolved, online server with 12 of 100 players shows "12 / 100 접속중". An
    /// unresolved one shows the checking text, and a resolved, offline one shows offline.
    /// </summary>
    private void ApplySelectedStatus(ServerItemViewModel vm)
    {
        Online = vm.Online;
        PlayersText = !vm.StatusResolved
            ? "확인 중…"
            : vm.Online
                ? $"{vm.Players} / {vm.MaxPlayers} 접속중"
                : "오프라인";
    }

    /// <summary>
    /// Resets every per-server value to a locked default before loading: Connect is disallowed,
    /// maintenance and notice are cleared, and the default background returns. It bumps
    /// _detailRequest so loads still running for the old server are discarded.
    /// </summary>
    partial void OnSelectedServerChanged(ServerItemViewModel? oldValue, ServerItemViewModel? newValue)
    {
        if (oldValue is not null) oldValue.IsSelected = false;
        _detailRequest++;
        _currentServerId = newValue?.Id;
        _currentDetail = null;
        Allowed = false;
        IsOperator = false;
        MaintenanceBlocked = false;
        MaintenanceOperatorNotice = false;
        HasNotice = false;
        NoticeMarkdown = "";
        _backgroundUrl = null;
        _discordUrl = _broadcastUrl = null;
        HasBroadcast = false;
        BgImage = DefaultBg;
        ServerName = newValue?.DisplayName ?? "";
        Online = false;
        PlayersText = "";
        RefreshGameRunning();
        if (newValue is not null)
        {
            newValue.IsSelected = true;
            ApplySelectedStatus(newValue);
            _ = LoadServerAsync(newValue.Id);
            // Pings again so the new header gets a fresh status. If a round is already running,
            // this call returns at once.
            _ = RefreshStatusesAsync();
        }
    }

    /// <summary>서버 선택 시 상세·공지를 다시 불러온다.</summary>
    private async Task LoadServerAsync(string id)
    {
        // Only the selected server is loaded, and nothing after Teardown.
        if (_stopped || _currentServerId != id) return;
        var request = ++_detailRequest;
        try
        {
            // Metadata and notice are fetched one after the other. If either fails, the method
            // goes to the catch and applies neither.
            var detail = await _source.GetServerMetadataAsync(id, _session.Uuid ?? "", _lifetime.Token);
            var notice = await _source.GetNoticeAsync(id, _lifetime.Token);
            // The result is applied only if no newer load, selection change or teardown happened
            // while it was awaited.
            if (_stopped || request != _detailRequest || _currentServerId != id) return;
            ApplyDetail(id, detail);
            HasNotice = !string.IsNullOrWhiteSpace(notice);
            NoticeMarkdown = HasNotice ? notice! : "";
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
            // The failure notice appears only when no details have been applied for this
            // selection; a failed background reload keeps the current content.
            if (!_stopped && request == _detailRequest && _currentDetail is null)
            {
                HasNotice = true;
                NoticeMarkdown = "서버 정보를 불러오지 못했습니다. 자동으로 다시 시도합니다.";
            }
        }
    }

    private void ApplyDetail(string id, ServerDetail detail)
    {
        _currentDetail = detail;
        Allowed = detail.Allowed;
        IsOperator = detail.IsOperator;
        // Maintenance blocks non-operators; operators only get a notice and can still connect if
        // allowed.
        MaintenanceBlocked = detail.Maintenance && !detail.IsOperator;
        MaintenanceOperatorNotice = detail.Maintenance && detail.IsOperator;
        MaintenanceText = string.IsNullOrWhiteSpace(detail.MaintenanceMessage) ? "서버 점검 중입니다.\n잠시 후 다시 접속해 주세요." : detail.MaintenanceMessage!;
        var li = detail.Launcher;
        // Falls back to the server id when the details carry no launcher section.
        ServerName = li?.DisplayName ?? id;
        _discordUrl = li?.Discord;
        _broadcastUrl = li?.BroadcastUrl;
        HasBroadcast = !string.IsNullOrWhiteSpace(_broadcastUrl);
        if (_backgroundUrl != li?.ImgBg)
        {
            _backgroundUrl = li?.ImgBg;
            BgImage = LoadBg(_backgroundUrl);
        }
    }

    private ImageSource LoadBg(string? url)
    {
        // A blank URL gives the default; a cached URL reuses its image.
        if (string.IsNullOrWhiteSpace(url)) return DefaultBg;
        if (_backgroundImages.TryGetValue(url, out var cached)) return cached;
        try
        {
            var image = new BitmapImage(new Uri(url));
            // When 8 images are cached, one existing key is removed before the new one is added.
            if (_backgroundImages.Count >= 8) _backgroundImages.Remove(_backgroundImages.Keys.First());
            _backgroundImages[url] = image;
            // A failed download removes the entry, so the next request for that URL tries again.
            image.DownloadFailed += (_, _) => _backgroundImages.Remove(url);
            return image;
        }
        catch { return DefaultBg; }
    }

    /// <summary>
    /// Returns null for a blank or unparsable URL, so the bound image simply shows nothing.
    /// </summary>
    private static ImageSource? LoadRemoteImage(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.UriSource = new Uri(url);
            // CacheNone 은 다이얼로그를 다시 열 때마다 원격 이미지를 새로 다운로드해 닫기가 멈춘 것처럼 보일 수 있다.
            image.CacheOption = BitmapCacheOption.OnLoad;
            // Skips WPF's shared image cache, so each call downloads the image again.
            image.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            image.EndInit();
            return image;
        }
        catch { return null; }
    }

    /// <summary>
    /// Also true while a lingering game runs, because the button then offers to end that game
    /// rather than connect.
    /// </summary>
    private bool CanConnect() => !_stopped && !IsPatching && Allowed && (!IsGameRunning || IsGameLingering);
    [RelayCommand(CanExecute = nameof(CanConnect))]
    private Task ConnectAsync() => ConnectToAsync(_currentServerId, 0);

    /// <summary>
    /// authenticationRetry is 0 for a user click and 1 for the single automatic retry from
    /// WatchAuthenticationFailureAsync.
    /// </summary>
    private async Task ConnectToAsync(string? targetId, int authenticationRetry)
    {
        if (_stopped || IsPatching || !Allowed || targetId is null) return;

        // Rechecks the running state before acting. A running game that is not lingering leaves
        // the click with no effect.
        RefreshGameRunning();
        if (IsGameRunning)
        {
            if (IsGameLingering) StopLingeringGame(targetId);
            return;
        }

        var id = targetId;
        // Checks the target id itself, because IsGameRunning only reflects the selected server.
        if (_sessions.IsRunning(id)) return;
        // IsPatching disables ConnectCommand and makes later calls return at the top until the
        // finally block clears it.
        IsPatching = true;
        ProgressValue = 0;
        ProgressTitle = "준비";
        ProgressPercent = "0.00 %";

        // Progress objects created here post their callbacks back to the UI thread that created
        // them.
        var status = new Progress<string>(s => ProgressTitle = s);
        var percent = new Progress<double>(v => { ProgressValue = v; ProgressPercent = $"{v:0.00} %"; });

        try
        {
            // 마지막 실행 계정이 바뀌었거나 로그인이 끊겼으면 실행/패치 전에 먼저 로그인한다.
            ProgressTitle = authenticationRetry > 0 ? "로그인을 갱신하고 다시 접속합니다…" : "로그인 정보를 갱신하는 중…";
            // A silent sign-in is tried first and the interactive one only if it fails. If both
            // fail, the method throws, which leads to the warning box.
            if (!await _session.AuthenticateSilentlyAsync(_lifetime.Token) && !await _session.AuthenticateInteractivelyAsync(_lifetime.Token))
                throw new InvalidOperationException(_session.LastError ?? "로그인을 갱신하지 못했습니다.");

            // 시작 시 받은 허용 정보가 오래될 수 있으므로 실행 직전에 다시 확인한다.
            ProgressTitle = "최신 서버 패치 확인 중…";
            var detail = await _source.GetServerDetailAsync(id, _session.Uuid ?? "", _lifetime.Token);
            _lifetime.Token.ThrowIfCancellationRequested();
            // The fresh details update the screen only if the server is still selected. The
            // counter bump keeps an older load from overwriting them.
            if (_currentServerId == id) { _detailRequest++; ApplyDetail(id, detail); }
            if (!detail.Allowed) throw new InvalidOperationException("허용되지 않은 유저입니다.\n관리자에게 문의해주세요.");
            if (detail.Maintenance && !detail.IsOperator) throw new InvalidOperationException(string.IsNullOrWhiteSpace(detail.MaintenanceMessage) ? "서버 점검 중입니다.\n잠시 후 다시 접속해 주세요." : detail.MaintenanceMessage!);
            var process = await _gameLauncher.LaunchAsync(id, detail, _settings.Value, status, percent, _lifetime.Token, authenticationRetry);
            // Not awaited; the watcher lives on after this method returns.
            _ = WatchAuthenticationFailureAsync(process, id, _session.Uuid ?? "", authenticationRetry);
            _report.ReportLaunch(id, true);
            _nav.MinimizeWindow();
            ProgressTitle = "게임이 실행되었습니다";
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Any failure is reported and then shown in a message box, using FriendlyMessage for
            // the text.
            _report.ReportLaunch(id, false);
            _report.ReportError(id, ex);
            System.Windows.MessageBox.Show(FriendlyMessage(ex), "PRILEVIA", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
        finally
        {
            // Always clears IsPatching so Connect is enabled again, even after a cancellation.
            IsPatching = false;
            RefreshGameRunning();
        }
    }

    /// <summary>
    /// Retries only when the launch set the nonce variable, the exited process left a rejection
    /// record that Consume accepts for that nonce and pid, and this is the first attempt. The same
    /// account must still be signed in. Each condition is checked again after a 5-second pause
    /// before reconnecting with retry + 1.
    /// </summary>
    private async Task WatchAuthenticationFailureAsync(System.Diagnostics.Process process, string id, string account, int retry)
    {
        try
        {
            if (!process.StartInfo.Environment.TryGetValue(AuthenticationRecovery.NonceVariable, out var nonce) || nonce is null) return;
            var pid = process.Id;
            await process.WaitForExitAsync(_lifetime.Token);
            if (!AuthenticationRecovery.Consume(_path.GetGameDirectory(id), nonce, pid, DateTimeOffset.UtcNow)
                || retry >= 1 || _stopped || _session.Uuid != account || !_session.IsAuthenticated)
                return;

            // 같은 실행에서 기록된 인증 거절만 자동 재시도한다.
            if (IsPatching || _currentServerId != id) return;
            ProgressTitle = "인증 연결을 다시 준비합니다. 잠시 후 자동으로 접속합니다…";
            await Task.Delay(TimeSpan.FromSeconds(5), _lifetime.Token);
            // The user may have switched servers, started a launch or run the game during the
            // delay, so every condition is checked again.
            if (!_stopped && !IsPatching && _currentServerId == id && _session.Uuid == account && !_sessions.IsRunning(id))
                await ConnectToAsync(id, retry + 1);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
            // 재시도 판단 실패는 사용자 확인 창을 추가로 띄우지 않고 현재 화면의 자동 복구 문구를 유지한다.
        }
    }

    /// <summary>
    /// Asks before force-stopping a game whose window closed but whose process remains, then
    /// refreshes the button state.
    /// </summary>
    private void StopLingeringGame(string id)
    {
        var answer = System.Windows.MessageBox.Show(
            "게임 창은 닫혔지만 게임 프로세스가 아직 종료되지 않았습니다.\n(모드가 종료를 끝내지 못하면 생길 수 있습니다)\n\n남아 있는 게임을 강제로 종료할까요?\n저장되지 않은 진행 상황이 있다면 사라질 수 있습니다.",
            "PRILEVIA",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Question);
        if (answer != System.Windows.MessageBoxResult.Yes) return;

        if (_sessions.TryStop(id))
            ProgressTitle = "게임을 종료했습니다";
        else
            System.Windows.MessageBox.Show("게임 프로세스를 종료하지 못했습니다.\n작업 관리자에서 javaw.exe 를 종료한 뒤 다시 시도해 주세요.", "PRILEVIA", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        RefreshGameRunning();
    }

    private static string FriendlyMessage(Exception ex)
    {
        // The full exception text, including the inner exception, is searched for the English or
        // Korean file-in-use message, so a locked game file gets a clearer explanation.
        if (ex is IOException || ex.InnerException is IOException)
        {
            var text = ex.ToString();
            if (text.Contains("being used by another process", StringComparison.OrdinalIgnoreCase) ||
                text.Contains("다른 프로세스가 사용", StringComparison.Ordinal))
                return "게임이 이미 실행 중이라 패치를 적용할 수 없습니다.\n게임을 완전히 종료한 뒤 다시 시도해주세요.";
        }
        return ex.Message;
    }

    [RelayCommand] private void OpenDiscord() => Shell.OpenUrl(_discordUrl);

    [RelayCommand] private void OpenBroadcast() => Shell.OpenUrl(_broadcastUrl);

    /// <summary>QR 이미지나 계좌 정보가 있으면 전용 창을 띄우고, 없으면 후원 URL로 보낸다.</summary>
    [RelayCommand]
    private void OpenDonation()
    {
        // The donation window opens only when at least one QR image or account field is set;
        // otherwise the donation URL is opened.
        if (string.IsNullOrWhiteSpace(_config.DonationKakaoQr) &&
            string.IsNullOrWhiteSpace(_config.DonationTossQr) &&
            string.IsNullOrWhiteSpace(_config.DonationAccount))
        {
            Shell.OpenUrl(_config.DonationUrl);
            return;
        }

        new DonationWindow(_config) { Owner = System.Windows.Application.Current.MainWindow }.ShowDialog();
    }

    [RelayCommand]
    private void OpenFolder()
    {
        if (_currentServerId is not null) Shell.OpenFolder(_path.GetGameDirectory(_currentServerId));
    }

    [RelayCommand] private void OpenSettings() => _nav.ShowSettings();

    [RelayCommand]
    private void OpenOperator()
    {
        // Opens only for an operator of the selected server, seeded with the current maintenance
        // state.
        if (_currentServerId is null || !IsOperator) return;
        var window = new OperatorWindow(new OperatorViewModel(_operator, _currentServerId, ServerName, _currentDetail?.Maintenance == true, _currentDetail?.MaintenanceMessage)) { Owner = Application.Current.MainWindow };
        // Closing the window reloads the details so maintenance edits show up on the main screen.
        window.Closed += (_, _) => { if (_currentServerId is not null) _ = LoadServerAsync(_currentServerId); };
        window.Show();
    }

    [RelayCommand]
    private void Logout()
    {
        // Background work is stopped before signing out, so no refresh runs with a signed-out
        // session.
        Teardown();
        _session.SignOut();
        _nav.ShowLogin();
    }

    /// <summary>백그라운드 작업을 멈춘다.</summary>
    public void Teardown()
    {
        // Repeat calls do nothing. The counter bump makes pending detail loads discard their
        // results.
        if (_stopped) return;
        _stopped = true;
        _detailRequest++;
        _gameStateTimer.Stop();
        _statusTimer.Stop();
        _catalogTimer.Stop();
        _lifetime.Cancel();
        _sessions.Changed -= OnGameSessionChanged;
        // CanConnect reads _stopped, which raises no change notification, so the command is told
        // to re-query.
        ConnectCommand.NotifyCanExecuteChanged();
    }
}
