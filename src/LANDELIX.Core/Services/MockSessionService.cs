/*
 * Stands in for real sign-in by creating an offline session, so login screens and state changes
 * can be exercised without an account service. IsAuthenticated and Session are always set and
 * cleared together.
 */
using CmlLib.Core.Auth;

namespace LANDELIX.Core.Services;

/// <summary>
/// 가짜 세션.
/// 전체 로그인 UI/상태 흐름 검증 목적이며 실제 인증을 수행하지 않습니다.
/// 세션은 <see cref="MSession.CreateOfflineSession"/> 으로 만듭니다.
/// </summary>
public sealed class MockSessionService : ISessionService
{
    public bool IsAuthenticated { get; private set; }
    public string? Username => Session?.Username;
    public string? Uuid => Session?.UUID;
    /// <summary>
    /// The avatar and body URLs are built from the session's UUID and stay null until a sign-in
    /// succeeds.
    /// </summary>
    public string? AvatarUrl => Uuid is null ? null : $"https://mc-heads.net/avatar/{Uuid}/64";
    public string? CharacterUrl => Uuid is null ? null : $"https://mc-heads.net/body/{Uuid}/128";
    public MSession? Session { get; private set; }
    public string? LastError => null;

    public Task<bool> AuthenticateSilentlyAsync(CancellationToken ct = default)
        => Task.FromResult(false); // 저장 세션 없음으로 가정

    public Task<bool> AuthenticateInteractivelyAsync(
        CancellationToken ct = default,
        IProgress<LoginProgress>? progress = null)
    {
        // A token that is already cancelled leaves the state untouched. Progress is never
        // reported.
        if (ct.IsCancellationRequested)
            return Task.FromResult(false);
        Session = MSession.CreateOfflineSession("Kestrelfin");
        IsAuthenticated = true;
        return Task.FromResult(true);
    }

    public void SignOut()
    {
        IsAuthenticated = false;
        Session = null;
    }
}
