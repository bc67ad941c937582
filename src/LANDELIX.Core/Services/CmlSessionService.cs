/*
 * Signs a player into Minecraft Java Edition with a Microsoft account and keeps the resulting
 * session in memory. Silent and interactive logins both go through RunLoginAsync, which admits one
 * operation at a time through _operation and bounds it with a timeout. It stores the session under
 * _commit only if no sign-out has bumped _generation in the meantime. Each login chain adds
 * Microsoft OAuth through a lazily built MSAL application with an on-disk token cache, then Xbox,
 * then Java Edition authenticators. SignOut drops the session and writes a marker file that blocks
 * later silent logins. It also cancels any running login and clears the account caches once the
 * semaphore is free.
 */
using System.Threading;
using CmlLib.Core.Auth;
using CmlLib.Core.Auth.Microsoft;
using Microsoft.Extensions.Logging;
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Extensibility;
using LANDELIX.Core.UserSettings;
using XboxAuthNet.Game;
using XboxAuthNet.Game.Accounts;
using XboxAuthNet.Game.Authenticators;
using XboxAuthNet.Game.Msal;
using XboxAuthNet.Game.OAuth;
using XboxAuthNet.Game.SessionStorages;
using XboxAuthNet.Game.XboxAuth;

namespace LANDELIX.Core.Services;

public sealed class CmlSessionService : ISessionService
{
    private const string MicrosoftClientId = "YOUR_MICROSOFT_CLIENT_ID";

    private readonly ILauncherPath _path;
    private readonly ILogger<CmlSessionService> _logger;
    private readonly IUserSettingService _settings;
    private readonly ICustomWebUi _embeddedWebUi;
    /// <summary>
    /// Built on first use of Handler, not in the constructor.
    /// </summary>
    private JELoginHandler? _handler;
    /// <summary>
    /// Holds the pending build so later calls await the same task; GetMsalApplicationAsync resets
    /// it to null when the build faults, so the next call rebuilds.
    /// </summary>
    private Task<IPublicClientApplication>? _msalApplication;
    /// <summary>
    /// The linked token source of the login in progress, kept so SignOut can cancel it; null when
    /// no login is running.
    /// </summary>
    private CancellationTokenSource? _activeLogin;
    /// <summary>
    /// Admits one login or cache-clearing pass at a time.
    /// </summary>
    private readonly SemaphoreSlim _operation = new(1, 1);
    // Held by SignOut's state change and by a login's generation check through storing its
    // session, so a sign-out lands either before that check or after the session is stored.
    private readonly object _commit = new();
    private MSession? _session;
    /// <summary>
    /// Bumped by every sign-out; a login that snapshotted an older value discards its result.
    /// </summary>
    private int _generation;
    /// <summary>
    /// Volatile because it is read outside _commit, both by the silent-login gate and by the
    /// cancellation message choice.
    /// </summary>
    private volatile bool _signedOut;
    private string AuthenticationDirectory => Path.Combine(_path.GetDataDirectory(), "authentication");
    /// <summary>
    /// Persists sign-out across restarts: while the file exists, silent login returns false until
    /// an interactive login deletes it.
    /// </summary>
    private string SignedOutMarker => Path.Combine(AuthenticationDirectory, "signed-out");

    private JELoginHandler Handler => _handler ??= CreateHandler();

    public CmlSessionService(ILauncherPath path, ILogger<CmlSessionService> logger, IUserSettingService settings, ICustomWebUi embeddedWebUi)
    {
        _path = path; _logger = logger; _settings = settings; _embeddedWebUi = embeddedWebUi;
    }

    private JELoginHandler CreateHandler()
    {
        // The directory must exist before the account manager writes accounts.json inside it.
        Directory.CreateDirectory(_path.GetBaseDirectory());
        return new JELoginHandlerBuilder()
            .WithAccountManager(Path.Combine(_path.GetBaseDirectory(), "accounts.json"))
            .Build();
    }

    /// <summary>
    /// False both when there is no session and when the stored session fails CheckIsValid.
    /// </summary>
    public bool IsAuthenticated => _session?.CheckIsValid() == true;
    public string? Username => _session?.Username;
    public string? Uuid => _session?.UUID;
    /// <summary>
    /// Derived from the UUID, so both image URLs are null whenever no session is held.
    /// </summary>
    public string? AvatarUrl => Uuid is { } u ? $"https://mc-heads.net/avatar/{u}/64" : null;
    public string? CharacterUrl => Uuid is { } u ? $"https://mc-heads.net/body/{u}/128" : null;
    public MSession? Session => _session;
    public string? LastError { get; private set; }

    public Task<bool> AuthenticateSilentlyAsync(CancellationToken ct = default)
        => RunLoginAsync(AuthenticateCachedAsync, ct, TimeSpan.FromSeconds(25), false, LoginMethods.Browser);

    public Task<bool> AuthenticateInteractivelyAsync(CancellationToken ct = default, IProgress<LoginProgress>? progress = null)
    {
        var method = LoginMethods.Normalize(_settings.Value.AuthenticationHandler);
        // Device-code login gets 10 minutes because the code is entered elsewhere; the embedded
        // and browser methods get 5.
        var timeout = TimeSpan.FromMinutes(method == LoginMethods.DeviceCode ? 10 : 5);
        return RunLoginAsync(token => AuthenticateNewAsync(method, progress, token), ct, timeout, interactive: true, method);
    }

    private async Task<bool> RunLoginAsync(Func<CancellationToken, Task<MSession>> authenticate, CancellationToken cancellationToken, TimeSpan timeout, bool interactive, string method)
    {
        bool entered = false;
        CancellationTokenSource? linked = null;
        try
        {
            // A zero timeout means no queueing: a second click during a login, or a call during
            // the post-sign-out cache clear, is rejected at once with the busy message.
            entered = await _operation.WaitAsync(0, cancellationToken).ConfigureAwait(false);
            if (!entered)
            {
                LastError = "이전 로그인 처리를 마무리하고 있습니다. 잠시 후 다시 시도해 주세요.";
                return false;
            }
            LastError = null;
            // Only silent logins honour the sign-out flag or marker; an interactive login is how
            // the user leaves the signed-out state.
            if (!interactive && (_signedOut || File.Exists(SignedOutMarker))) return false;
            linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The timeout lives on the linked source, so the catch below can tell a timeout from a
            // caller cancellation.
            linked.CancelAfter(timeout);
            _activeLogin = linked;
            // Snapshot taken before the long await; compared under _commit to detect a sign-out
            // that happened meanwhile.
            var generation = Volatile.Read(ref _generation);
            var next = await authenticate(linked.Token).ConfigureAwait(false);
            // Catches a timeout or cancellation that fired just as authentication finished, so a
            // late result is not stored.
            linked.Token.ThrowIfCancellationRequested();
            lock (_commit)
            {
                // A sign-out happened during the await; the result is dropped silently, leaving
                // LastError unset.
                if (generation != Volatile.Read(ref _generation)) return false;
                if (!next.CheckIsValid())
                {
                    LastError = "Minecraft 계정 정보를 확인하지 못했습니다. Java Edition을 보유한 계정으로 다시 로그인해 주세요.";
                    return false;
                }
                // Only an interactive success deletes the marker and remembers the chosen method,
                // so the next interactive login defaults to it.
                if (interactive)
                {
                    File.Delete(SignedOutMarker);
                    _settings.Value.AuthenticationHandler = method;
                    _settings.Save();
                    _signedOut = false;
                }
                _session = next;
                return true;
            }
        }
        catch (OperationCanceledException)
        {
            // Caller cancellation or a sign-out gives the cancelled message; otherwise a cancelled
            // linked source means the timeout fired. Example: a 5-minute browser login expires
            // with the caller token untouched and no sign-out, so the timeout message is shown.
            LastError = cancellationToken.IsCancellationRequested || _signedOut
                ? "로그인이 취소되었습니다."
                : linked?.IsCancellationRequested == true
                ? "로그인 대기 시간이 지났습니다. 로그인 방식을 선택해 다시 시도해 주세요."
                : "로그인이 취소되었습니다.";
            return false;
        }
        catch (Exception ex)
        {
            // Only the exception type and method are logged, never the message.
            _logger.LogWarning("Microsoft login failed ({ExceptionType}, {LoginMethod})", ex.GetType().Name, method);
            LastError = DescribeFailure(ex, method);
            return false;
        }
        finally
        {
            // Only the call that entered the semaphore cleans up, so a rejected call cannot
            // release or dispose another login's state.
            if (entered)
            {
                _activeLogin = null;
                linked?.Dispose();
                _operation.Release();
            }
        }
    }

    private async Task<IPublicClientApplication> GetMsalApplicationAsync()
    {
        Directory.CreateDirectory(AuthenticationDirectory);
        _msalApplication ??= MsalClientHelper.BuildApplicationWithCache(MicrosoftClientId, new MsalCacheSettings
        {
            CacheDir = AuthenticationDirectory,
            CacheFileName = "microsoft-account-cache.bin"
        });
        // A faulted build is forgotten and rethrown, so a transient failure is not cached forever.
        try { return await _msalApplication.ConfigureAwait(false); }
        catch { _msalApplication = null; throw; }
    }

    /// <summary>
    /// Builds a chain for a new account: MSAL OAuth through the chosen method, then Xbox and Java
    /// Edition, and returns the launcher session.
    /// </summary>
    private async Task<MSession> AuthenticateNewAsync(string method, IProgress<LoginProgress>? progress, CancellationToken ct)
    {
        var application = await GetMsalApplicationAsync().ConfigureAwait(false);
        NestedAuthenticator authenticator = Handler.CreateAuthenticatorWithNewAccount(ct);
        // Reported before the browser, web view or code request opens, so the UI has text while
        // MSAL waits.
        progress?.Report(new LoginProgress(method switch
        {
            LoginMethods.Embedded => "런처 내 Microsoft 로그인창을 여는 중입니다…",
            LoginMethods.DeviceCode => "Microsoft 로그인 코드를 요청하고 있습니다…",
            _ => "기본 웹브라우저에서 Microsoft 로그인을 완료해 주세요."
        }));
        authenticator.AddMsalOAuth(application, msal =>
        {
            return method switch
            {
                LoginMethods.Embedded => msal.Interactive(builder => builder.WithCustomWebUi(_embeddedWebUi)),
                LoginMethods.DeviceCode => msal.DeviceCode(result =>
                {
                    // Only an absolute https verification address reaches the UI; anything else
                    // throws, which RunLoginAsync turns into the device-code failure message.
                    if (!Uri.TryCreate(result.VerificationUrl, UriKind.Absolute, out var verificationUrl)
                        || verificationUrl.Scheme != Uri.UriSchemeHttps)
                        throw new InvalidOperationException("Microsoft device-code verification address is invalid.");
                    progress?.Report(new LoginProgress(
                        "표시된 주소에서 로그인 코드를 입력해 주세요.",
                        new DeviceCodeInfo(result.UserCode, verificationUrl.AbsoluteUri, result.ExpiresOn)));
                    return Task.CompletedTask;
                }),
                _ => msal.Interactive(builder => builder
                    .WithUseEmbeddedWebView(false)
                    .WithSystemWebViewOptions(new SystemWebViewOptions
                    {
                        HtmlMessageSuccess = "<html lang='ko'><head><meta charset='utf-8'></head><body><h1>Microsoft 로그인 완료</h1><p>PRILEVIA 런처로 돌아가세요. Xbox 및 Minecraft 계정 확인을 마무리하고 있습니다.</p></body></html>",
                        HtmlMessageError = "<html lang='ko'><head><meta charset='utf-8'></head><body><h1>로그인을 완료하지 못했습니다.</h1><p>PRILEVIA 런처에서 다시 시도해 주세요.</p></body></html>"
                    }))
            };
        });
        AddXboxAndMinecraft(authenticator);
        var result = await authenticator.ExecuteForLauncherAsync().ConfigureAwait(false);
        // Reached only after the whole chain succeeds; the session's validity is still checked by
        // RunLoginAsync.
        progress?.Report(new LoginProgress("Minecraft 계정 확인을 완료했습니다."));
        return result;
    }

    /// <summary>
    /// Tries a forced MSAL refresh for the stored default account first, then falls back to the
    /// library's silent OAuth over the account's own cache.
    /// </summary>
    private async Task<MSession> AuthenticateCachedAsync(CancellationToken ct)
    {
        // Fast path: silently acquire through MSAL.
        var account = Handler.AccountManager.GetDefaultAccount();
        // The login hint stored with the account selects the MSAL account; a blank hint skips
        // straight to the fallback path.
        var hint = MicrosoftOAuthLoginHintSource.Default.Get(account.SessionStorage);
        if (!string.IsNullOrWhiteSpace(hint))
        {
            try
            {
                var application = await GetMsalApplicationAsync().ConfigureAwait(false);
                var msalAccount = (await application.GetAccountsAsync().ConfigureAwait(false))
                    .FirstOrDefault(candidate => string.Equals(candidate.Username, hint, StringComparison.OrdinalIgnoreCase));
                if (msalAccount is not null)
                {
                    // WithForceRefresh(true) makes MSAL fetch a fresh token instead of returning a
                    // cached access token.
                    var result = await application.AcquireTokenSilent(MsalClientHelper.XboxScopes, msalAccount)
                        .WithForceRefresh(true)
                        .ExecuteAsync(ct)
                        .ConfigureAwait(false);
                    var cached = Handler.CreateAuthenticator(account, ct);
                    // The acquired MSAL result is fed into the chain, so no interactive step is
                    // added.
                    cached.AddMsalOAuth(application, msal => msal.FromResult(result));
                    AddXboxAndMinecraft(cached);
                    return await cached.ExecuteForLauncherAsync().ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // Any non-cancellation failure is only logged, and execution continues to the
                // fallback below.
                _logger.LogInformation("Cached Microsoft account refresh unavailable ({ExceptionType}); checking legacy account cache", ex.GetType().Name);
            }
        }

        // Last-resort cache path only; silent must never open a browser.
        var authenticator = Handler.CreateAuthenticator(account, ct);
        authenticator.AddForceMicrosoftOAuthForJE(oauth => oauth.Silent());
        AddXboxAndMinecraft(authenticator);
        return await authenticator.ExecuteForLauncherAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// StaticValidator.Invalid makes the fallback block run every time; it holds the Full Xbox
    /// authenticator followed by the Basic one, and Java Edition authentication is added after it.
    /// </summary>
    private static void AddXboxAndMinecraft(NestedAuthenticator authenticator)
    {
        authenticator.AddFallbackAuthenticator(StaticValidator.Invalid, fallback =>
        {
            fallback.AddForceXboxAuthForJE(xbox => xbox.WithXuiClaimsAuth(false).Full());
            fallback.AddForceXboxAuthForJE(xbox => xbox.WithXuiClaimsAuth(false).Basic());
        });
        authenticator.AddForceJEAuthenticator();
    }

    public void SignOut()
    {
        // Changed under _commit, so a concurrent login either sees the new generation and discards
        // its result, or has already stored a session that is cleared here.
        lock (_commit)
        {
            Interlocked.Increment(ref _generation);
            _signedOut = true;
            _session = null;
        }
        LastError = null;
        // If the marker cannot be written, the in-memory sign-out still holds, but after a restart
        // silent login would run again; LastError reports this.
        try { Directory.CreateDirectory(AuthenticationDirectory); File.WriteAllText(SignedOutMarker, "signed-out"); }
        catch (Exception ex)
        {
            LastError = "로그아웃 상태를 저장하지 못했습니다. 런처 폴더의 쓰기 권한을 확인해 주세요.";
            _logger.LogWarning("Could not persist sign-out marker ({ExceptionType})", ex.GetType().Name);
        }
        // The login's finally may have disposed its source already, which is why
        // ObjectDisposedException is ignored.
        try { _activeLogin?.Cancel(); } catch (ObjectDisposedException) { }
        // Fire-and-forget; it waits on the semaphore, so it runs after the cancelled login has
        // released it.
        _ = ClearSignedOutCachesAsync();
    }

    private async Task ClearSignedOutCachesAsync()
    {
        // Unlike RunLoginAsync this waits, and while it holds the semaphore, new logins are
        // rejected as busy.
        await _operation.WaitAsync().ConfigureAwait(false);
        try
        {
            // Clears both the launcher's account list and every account in the MSAL token cache.
            Handler.AccountManager.ClearAccounts();
            var application = await GetMsalApplicationAsync().ConfigureAwait(false);
            var accounts = await application.GetAccountsAsync().ConfigureAwait(false);
            foreach (var account in accounts)
                await application.RemoveAsync(account).ConfigureAwait(false);
        }
        catch (Exception ex) { _logger.LogWarning("Could not clear a signed-out account cache ({ExceptionType})", ex.GetType().Name); }
        finally { _operation.Release(); }
    }
    private static string DescribeFailure(Exception exception, string method)
    {
        // Never expose raw MSAL/network details because Microsoft responses
        // and proxy errors can contain account hints or sensitive URLs. Keep
        // actionable categories only.
        if (exception is MsalException { ErrorCode: "authentication_canceled" or "user_canceled" or "access_denied" })
            return "Microsoft 로그인이 취소되었거나 허용되지 않았습니다. 다시 로그인해 주세요.";
        // Checked in order: explicit cancellation or denial first, then storage, network and
        // Minecraft-side failures.
        if (exception is UnauthorizedAccessException or IOException)
            return "로그인 정보를 저장하지 못했습니다. 런처 폴더의 쓰기 권한과 저장 공간을 확인해 주세요.";
        if (exception is HttpRequestException)
            return "Microsoft 또는 Minecraft 서버에 연결하지 못했습니다. 인터넷 연결을 확인하고 다시 시도해 주세요.";
        // Minecraft-side errors are recognised by exception type name alone.
        if (exception.GetType().Name.Contains("Minecraft", StringComparison.OrdinalIgnoreCase)
            || exception.GetType().Name.Contains("JEAuth", StringComparison.OrdinalIgnoreCase))
            return "Minecraft Java Edition 계정을 확인하지 못했습니다. 게임을 보유한 Microsoft 계정인지 확인해 주세요.";

        // Anything unmatched gets a message for the method used, suggesting a different method.
        return method switch
        {
            LoginMethods.Embedded => "내장 로그인창에서 로그인을 완료하지 못했습니다. 기본 웹브라우저 또는 기기 코드로 다시 로그인해 주세요.",
            LoginMethods.DeviceCode => "기기 코드 로그인을 완료하지 못했습니다. 새 코드를 요청하거나 기본 웹브라우저로 다시 로그인해 주세요.",
            _ => "웹브라우저 로그인을 완료하지 못했습니다. 기기 코드 방식으로 다시 시도해 주세요."
        };
    }
}
