/*
 * Backs the login screen. At startup, TrySilentAsync makes one attempt to restore a saved account;
 * on request, LoginAsync signs in interactively and shows a device code when the session reports
 * one. Both share the _attempt token source, so CancelLogin and Deactivate can stop whichever
 * attempt is running. The chosen login method is normalized and written back to user settings
 * whenever it changes.
 */
using System.ComponentModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LANDELIX.Core.Services;
using LANDELIX.Core.UserSettings;
using LANDELIX.UI.Wpf.Services;
using LANDELIX.UI.Wpf.Util;

namespace LANDELIX.UI.Wpf.ViewModels;

public partial class LoginViewModel : ObservableObject
{
    private readonly ISessionService _session;
    private readonly INavigationService _nav;
    private readonly IUserSettingService _settings;
    /// <summary>
    /// Token source of the attempt now running. Each attempt clears it in finally only if it still
    /// points to its own source, so it never clears another attempt's source.
    /// </summary>
    private CancellationTokenSource? _attempt;
    private bool _initialized;
    /// <summary>
    /// Set only by CancelLogin, which lets a cancelled attempt tell a user cancel apart from a
    /// timeout or a Deactivate call.
    /// </summary>
    private bool _userCancelled;

    [ObservableProperty] private string _selectedLoginMethodId;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _loginText = "Microsoft로 로그인";
    [ObservableProperty] private string _statusText = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasError))]
    private string _errorText = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasDeviceCode), nameof(DeviceUserCode), nameof(DeviceUrl), nameof(DeviceExpiry))]
    private DeviceCodeInfo? _deviceCode;

    public LoginViewModel(ISessionService session, INavigationService nav, IUserSettingService settings)
    {
        _session = session;
        _nav = nav;
        _settings = settings;
        // Stores the normalized id back into settings, so an unrecognized or missing stored
        // handler is replaced on disk from the first load.
        _selectedLoginMethodId = LoginMethods.Normalize(settings.Value.AuthenticationHandler);
        settings.Value.AuthenticationHandler = _selectedLoginMethodId;
        settings.Save();
    }

    public IReadOnlyList<LoginMethod> AvailableLoginMethods => LoginMethods.All;
    public bool HasError => !string.IsNullOrWhiteSpace(ErrorText);
    public bool HasDeviceCode => DeviceCode is not null;
    public string DeviceUserCode => DeviceCode?.UserCode ?? "";
    public string DeviceUrl => DeviceCode?.VerificationUri ?? "";
    public string DeviceExpiry => DeviceCode is null ? "" : $"{DeviceCode.ExpiresOn.LocalDateTime:HH:mm}까지 입력하세요.";
    public string MethodDescription => AvailableLoginMethods.FirstOrDefault(method => method.Id == SelectedLoginMethodId)?.Description
                                       ?? AvailableLoginMethods[0].Description;

    /// <summary>앱 시작 직후 브라우저 없이 저장된 MSAL 계정으로의 복원을 1회 시도한다.</summary>
    public async Task TrySilentAsync()
    {
        if (_initialized || IsBusy) return;
        // Marked before any await, so later calls do nothing even if this attempt fails or times
        // out.
        _initialized = true;
        if (_session.IsAuthenticated) { _nav.ShowMain(); return; }

        // Gives up after 45 seconds. The catch below treats a timeout like any other restore
        // failure.
        using var attempt = new CancellationTokenSource(TimeSpan.FromSeconds(45));
        try
        {
            _attempt = attempt;
            _userCancelled = false;
            IsBusy = true;
            LoginText = "자동 로그인 확인 중…";
            StatusText = "저장된 계정을 확인하고 있습니다.";
            // A success that arrives after cancellation, for example after Deactivate, does not
            // navigate.
            if (await _session.AuthenticateSilentlyAsync(attempt.Token) && !attempt.IsCancellationRequested)
                _nav.ShowMain();
        }
        catch
        {
            // 저장된 계정 복원 실패는 조용히 수동 로그인 화면을 유지한다.
        }
        finally
        {
            if (ReferenceEquals(_attempt, attempt)) _attempt = null;
            IsBusy = false;
            LoginText = "Microsoft로 로그인";
            StatusText = "";
        }
    }

    [RelayCommand]
    private async Task LoginAsync()
    {
        if (IsBusy)
            return;

        // Device code login gets 10 minutes, because the user enters the code on another device.
        // Every other method gets 5 minutes.
        using var attempt = new CancellationTokenSource(TimeSpan.FromMinutes(SelectedLoginMethodId == LoginMethods.DeviceCode ? 10 : 5));
        try
        {
            _attempt = attempt;
            _userCancelled = false;
            IsBusy = true;
            LoginText = "로그인 중…";
            ErrorText = "";
            DeviceCode = null;
            StatusText = "Microsoft 로그인을 준비하고 있습니다.";
            // Progress<T> posts updates to the context it was created on, so updates can arrive
            // after the attempt ends. The check below drops those late or cancelled updates.
            var progress = new Progress<LoginProgress>(update =>
            {
                if (!ReferenceEquals(_attempt, attempt) || attempt.IsCancellationRequested) return;
                StatusText = update.Message;
                if (update.DeviceCode is not null) DeviceCode = update.DeviceCode;
            });

            // Cancellation is checked before LastError, so a cancelled attempt shows a status
            // message rather than the session's error.
            if (await _session.AuthenticateInteractivelyAsync(attempt.Token, progress) && !attempt.IsCancellationRequested)
            {
                _nav.ShowMain();
            }
            else if (attempt.IsCancellationRequested)
            {
                // If the user did not cancel, the timeout is the cause, since Deactivate also
                // leaves the flag unset.
                StatusText = _userCancelled ? "로그인을 취소했습니다." : "로그인 시간이 만료되었습니다. 다시 시도하세요.";
            }
            else if (!string.IsNullOrWhiteSpace(_session.LastError))
            {
                ErrorText = _session.LastError!;
            }
            else
            {
                StatusText = "로그인을 취소했습니다. 다른 방식으로 다시 시도할 수 있습니다.";
            }
        }
        catch (OperationCanceledException)
        {
            StatusText = _userCancelled ? "로그인을 취소했습니다." : "로그인이 종료되었습니다. 다시 시도하세요.";
        }
        catch (Exception)
        {
            ErrorText = "로그인하지 못했습니다. 기본 브라우저 또는 기기 코드로 다시 시도해 주세요.";
        }
        finally
        {
            if (ReferenceEquals(_attempt, attempt)) _attempt = null;
            // The device code is hidden after every outcome, including success and failure.
            DeviceCode = null;
            IsBusy = false;
            LoginText = "Microsoft로 로그인";
        }
    }

    [RelayCommand]
    private void CancelLogin()
    {
        // The flag is set before Cancel so the awaiting LoginAsync sees it when its cancellation
        // handling runs.
        _userCancelled = true;
        _attempt?.Cancel();
    }

    /// <summary>
    /// Cancels without setting the user flag, so the message reads as a timeout or an ended
    /// attempt.
    /// </summary>
    public void Deactivate()
    {
        _attempt?.Cancel();
    }

    [RelayCommand]
    private async Task LoginInBrowserAsync()
    {
        if (IsBusy) return;
        // Setting the property runs OnSelectedLoginMethodIdChanged, which saves the choice.
        // LoginAsync then uses the 5-minute limit for this method.
        SelectedLoginMethodId = LoginMethods.Browser;
        await LoginAsync();
    }

    [RelayCommand]
    private void CopyDeviceCode()
    {
        if (DeviceCode is null) return;
        try
        {
            Clipboard.SetText(DeviceCode.UserCode);
            StatusText = "코드를 복사했습니다. Microsoft 페이지에 입력하세요.";
        }
        catch
        {
            ErrorText = "코드를 복사하지 못했습니다. 표시된 코드를 직접 입력해 주세요.";
        }
    }

    [RelayCommand]
    private void OpenDeviceLogin()
    {
        // Only absolute https addresses are opened; any other verification URI is ignored.
        if (DeviceCode is not null && Uri.TryCreate(DeviceCode.VerificationUri, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps)
            Shell.OpenUrl(uri.AbsoluteUri);
    }

    partial void OnSelectedLoginMethodIdChanged(string value)
    {
        string normalized = LoginMethods.Normalize(value);
        // A value that is not normalized is reassigned. This runs the handler again with the
        // normalized value, which does the saving; the return stops a second save.
        if (value != normalized)
        {
            SelectedLoginMethodId = normalized;
            return;
        }

        _settings.Value.AuthenticationHandler = normalized;
        _settings.Save();
        OnPropertyChanged(nameof(MethodDescription));
    }

    [RelayCommand]
    private void OpenInquiry()
    {
        // Clipboard errors are ignored, and the message box is still shown.
        try { Clipboard.SetText("helpdesk_user"); } catch { }
        MessageBox.Show(
            "런처 사용 문의는 디스코드에서 'helpdesk_user'에게 DM으로 보내주세요.\n닉네임을 클립보드에 복사했습니다.",
            "런처 사용 문의", MessageBoxButton.OK, MessageBoxImage.Information);
    }
}
