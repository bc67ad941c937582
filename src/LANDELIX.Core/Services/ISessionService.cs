/*
 * Exposes the account's name, UUID, image URLs, CmlLib MSession and LastError; silent and
 * interactive sign-in each return a bool, and only interactive sign-in takes LoginProgress.
 */
using CmlLib.Core.Auth;

namespace LANDELIX.Core.Services;

public interface ISessionService
{
    bool IsAuthenticated { get; }
    string? Username { get; }
    string? Uuid { get; }

    /// <summary>로그인한 계정 얼굴 이미지 URL.</summary>
    string? AvatarUrl { get; }

    /// <summary>계정 전신 이미지 URL.</summary>
    string? CharacterUrl { get; }

    MSession? Session { get; }
    string? LastError { get; }

    Task<bool> AuthenticateSilentlyAsync(CancellationToken ct = default);
    Task<bool> AuthenticateInteractivelyAsync(CancellationToken ct = default,
        IProgress<LoginProgress>? progress = null);
    void SignOut();
}
