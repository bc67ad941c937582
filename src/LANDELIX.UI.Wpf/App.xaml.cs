/*
 * Boots the WPF launcher. It reads the embedded launcher.json into configuration and registers
 * options, services, view models, pages and windows in a DI container. When the config enables it,
 * a named mutex allows only one running instance. After repairing shortcut icons, it attaches the
 * singleton LauncherWindow to navigation and shows it. The --main, --settings or --operator flags
 * force interactive sign-in and jump to the main view, plus optional extra windows; without them,
 * an update check picks between the update view and the login view. On exit the mutex and
 * container are released and the process ends with the app's exit code.
 */
using System.Reflection;
using System.Windows;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using LANDELIX.Core.Configs;
using LANDELIX.Core.Game;
using LANDELIX.Core.Models;
using LANDELIX.Core.Services;
using LANDELIX.Core.UserSettings;
using LANDELIX.UI.Wpf.Services;
using LANDELIX.UI.Wpf.ViewModels;
using LANDELIX.UI.Wpf.Windows;
using Microsoft.Identity.Client.Extensibility;
using LANDELIX.WindowsIntegration;

namespace LANDELIX.UI.Wpf;

/// <summary>
/// App.xaml에 대한 상호 작용 논리
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Built once in OnStartup; StartWithUpdateCheckAsync resolves services from it and OnExit
    /// disposes it, so both rely on OnStartup having run first.
    /// </summary>
    private ServiceProvider? _services;
    /// <summary>
    /// Kept for the app's lifetime so the named mutex stays owned by this process until OnExit
    /// releases it.
    /// </summary>
    private Mutex? _mutex;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var assembly = Assembly.GetExecutingAssembly();
        // The stream is disposed when OnStartup returns, which is after Build has already loaded
        // the JSON from it.
        using var stream = assembly.GetManifestResourceStream("LANDELIX.UI.Wpf.launcher.json")!;

        var configure = new ConfigurationBuilder().AddJsonStream(stream).Build();

        // DI 세팅
        var services = new ServiceCollection();

        services.AddLogging();

        services.AddSingleton<IConfiguration>(configure);
        // Each section is located by the options type's Name constant, so consumers read these
        // values through IOptions<T>.
        services.Configure<LauncherConfig>(configure.GetSection(LauncherConfig.Name));
        services.Configure<LauncherPathConfig>(configure.GetSection(LauncherPathConfig.Name));
        services.Configure<UpdaterConfig>(configure.GetSection(UpdaterConfig.Name));
        services.Configure<BackendConfig>(configure.GetSection(BackendConfig.Name));
        services.AddSingleton<ILauncherPath, LauncherPath>();

        services.AddSingleton<ICustomWebUi, WpfLoginWebUi>();

        // HttpClient / 서비스
        services.AddHttpClient(); // IHttpClientFactory

        // 개발자용: PRILEVIA_BACKEND 환경변수가 있으면 라이브 적용 (launcher.json에는 포함하지 않음)
        string? backendOverride = Environment.GetEnvironmentVariable("PRILEVIA_BACKEND");
        // PostConfigure runs after the values bound from launcher.json, so a non-blank variable
        // replaces the file's endpoint.
        if (!string.IsNullOrWhiteSpace(backendOverride))
        {
            services.PostConfigure<BackendConfig>(b => b.Endpoint = backendOverride);
        }

        // Only the exact string "1" enables mock mode; it swaps in the mock server and session
        // services and later skips the update check.
        bool mock = Environment.GetEnvironmentVariable("PRILEVIA_MOCK") == "1";

        if (mock)
        {
            services.AddSingleton<IServerSource, MockServerSource>();
            services.AddSingleton<ISessionService, MockSessionService>();
        }
        else
        {
            services.AddSingleton<IServerSource, HttpServerSource>();
            services.AddSingleton<ISessionService, CmlSessionService>();
        }
        services.AddSingleton<IUpdateService, UpdateService>();
        services.AddSingleton<IOperatorService, HttpOperatorService>();
        services.AddSingleton<IReportService, HttpReportService>();
        services.AddSingleton<IMcPingService, McPingService>();
        services.AddSingleton<IUserSettingService, JsonUserSettingService>();
        services.AddSingleton<IGameSessionTracker, GameSessionTracker>();
        services.AddSingleton<IGameLauncher, GameLauncher>();

        // 내비게이션 서비스
        services.AddSingleton<INavigationService, NavigationService>();

        // ViewModel들
        services.AddTransient<LoginViewModel>();
        services.AddTransient<MainShellViewModel>();
        services.AddTransient<SettingsViewModel>();

        // Page들 (네비게이션 통해서 표시됨)
        services.AddTransient<Pages.LoginPage>();
        services.AddTransient<Pages.MainShellPage>();

        // Setting Window (LauncherWindow의 설정 버튼)
        services.AddTransient<SettingsWindow>();

        // LauncherWindow는 앱 전체의 Shell — 네비게이션 대상으로 Singleton
        services.AddSingleton<LauncherWindow>();

        // Provider 생성
        _services = services.BuildServiceProvider();

        // Bound straight from the section, before any service is resolved; a missing section falls
        // back to a default LauncherConfig.
        var launcherConfig =
            configure.GetSection(LauncherConfig.Name).Get<LauncherConfig>() ?? new LauncherConfig();

        // 중복 실행 확인 - local mutex
        if (launcherConfig.UseAppMutex && !string.IsNullOrEmpty(launcherConfig.AppMutex))
        {
            // With initiallyOwned true, acquired comes back false when another process already
            // holds a mutex of this name, which is how a second instance is detected.
            _mutex = new Mutex(true, launcherConfig.AppMutex, out bool acquired);
            if (!acquired)
            {
                MessageBox.Show("이미 실행중입니다");
                // 이미 실행 중인 인스턴스가 있음을 사용자에게 알리는 등의 처리
                Shutdown();
                // Returning here skips all window creation; Shutdown leads to OnExit, which
                // performs the cleanup.
                return;
            }
        }

        // 탐색기 아이콘 보정(쇼트컷이 항상 실행파일 아이콘을 가리키도록)
        LauncherShellIcons.Repair(AppContext.BaseDirectory);

        // Navigation 서비스에 LauncherWindow를 attach
        var nav = _services.GetRequiredService<INavigationService>();
        var launcherWindow = _services.GetRequiredService<LauncherWindow>();
        // Attached before Show and before any ShowMain or ShowLogin call, since navigation targets
        // this window.
        nav.AttachWindow(launcherWindow);
        launcherWindow.Show();

        // Any of these three flags takes this path, which skips the update check entirely.
        if (e.Args.Contains("--main") || e.Args.Contains("--settings") || e.Args.Contains("--operator")) // 강제 로그인
        {
            var authService = _services.GetRequiredService<ISessionService>();
            // Blocks the UI thread until sign-in completes, so ShowMain only runs after
            // authentication.
            authService.AuthenticateInteractivelyAsync()
                .GetAwaiter().GetResult();

            nav.ShowMain();

            if (e.Args.Contains("--settings"))
            {
                var settingsWindow = _services.GetRequiredService<SettingsWindow>();
                // Setting Owner keeps the settings window above the launcher and closes it along
                // with the launcher.
                settingsWindow.Owner = launcherWindow;
                settingsWindow.Show();
            }

            if (e.Args.Contains("--operator"))
            {
                // Fixed sample arguments open the operator window without a real server selection.
                var vm = new OperatorViewModel(
                    _services.GetRequiredService<IOperatorService>(),
                    "free", "테스트 서버", false);
                new OperatorWindow(vm) { Owner = launcherWindow }.Show();
            }

            // Checked only inside this branch, so --donation takes effect only together with
            // --main, --settings or --operator.
            if (e.Args.Contains("--donation")) // 강제 기부 모달
            {
                var config = new GlobalConfig
                {
                    DonationKakaoQr = Environment.GetEnvironmentVariable("PRILEVIA_DEV_QR_KAKAO"),
                    DonationTossQr = Environment.GetEnvironmentVariable("PRILEVIA_DEV_QR_TOSS"),
                    DonationAccount = "카카오뱅크 3333-01-1234567 홍길동",
                    DonationUrl = "https://example.com/donate",
                };
                var win = new DonationWindow(config) { Owner = launcherWindow };
                win.Show();
                return;
            }
        }
        else
        {
            // The returned Task is not awaited, so OnStartup returns right away while the check
            // continues on the UI thread's context after each await.
            StartWithUpdateCheckAsync(nav, mock);  // fire-and-forget
        }
    }

    /// <summary>
    /// Picks the first page: the update view when CheckAsync returns info, otherwise the login
    /// view.
    /// </summary>
    private async Task StartWithUpdateCheckAsync(INavigationService nav, bool mock)
    {
        if (!mock)
        {
            try
            {
                var updateService = _services!.GetRequiredService<IUpdateService>();
                var info = await updateService.CheckAsync();
                if (info is not null)
                {
                    // The version bound from configuration is handed to the update view alongside
                    // the found update info.
                    string currentVersion = _services!.GetRequiredService<IOptions<LauncherConfig>>().Value.LauncherVersion;
                    nav.ShowUpdate(info, currentVersion);
                    return;
                }
            }
            catch { }
        }
        // Reached in mock mode, when no update is found, or after any exception from the check.
        nav.ShowLogin();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Each cleanup step has its own try, so a failure in one does not skip the ones after it.
        try { _mutex?.ReleaseMutex(); } catch { }
        try { _mutex?.Dispose(); } catch { }
        try { _services?.Dispose(); } catch { }
        base.OnExit(e);

        // Ends the process with WPF's exit code once cleanup is done, which also stops any
        // foreground threads still running.
        Environment.Exit(e.ApplicationExitCode);
    }
}
