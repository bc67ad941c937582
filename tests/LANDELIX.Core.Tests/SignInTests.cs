/*
 * Tests sign-in services. The mock session signs in offline with a fixed name, a 32-character uuid
 * and an avatar URL. Signing out clears all of these, and a pre-cancelled token yields false.
 * LoginMethods.Normalize ignores case, maps aliases, and falls back to browser login for unknown
 * or null input. CmlSessionService without a stored account fails silent sign-in quietly. Its
 * SignOut writes a signed-out marker that a fresh instance over the same directory also honors.
 */
using LANDELIX.Core.Services;
using LANDELIX.Core.UserSettings;
using Microsoft.Extensions.Logging.Abstractions;

namespace LANDELIX.Core.Tests;

public class SignInTests
{
    [Fact]
    public async Task MockSession_SignsInWithOfflineSession_AndOut()
    {
        var session = new MockSessionService();
        // The mock has no remembered session, so silent sign-in fails until an interactive one
        // succeeds.
        Assert.False(await session.AuthenticateSilentlyAsync());

        Assert.True(await session.AuthenticateInteractivelyAsync());
        Assert.True(session.IsAuthenticated);
        Assert.Equal("Kestrelfin", session.Username);
        Assert.Equal(32, session.Uuid!.Length);
        Assert.Equal($"https://mc-heads.net/avatar/{session.Uuid}/64", session.AvatarUrl);

        session.SignOut();
        Assert.False(session.IsAuthenticated);
        Assert.Null(session.Session);
        Assert.Null(session.AvatarUrl);
        // An already-cancelled token returns false instead of throwing.
        Assert.False(await session.AuthenticateInteractivelyAsync(new CancellationToken(true)));
    }

    [Fact]
    public void LoginMethods_Normalize_IgnoresCase_AndFallsBackToBrowser()
    {
        Assert.Equal(LoginMethods.DeviceCode, LoginMethods.Normalize("msaldevicecode"));
        // "WebView2" is an alias that maps to Embedded.
        Assert.Equal(LoginMethods.Embedded, LoginMethods.Normalize("WebView2"));
        Assert.Equal(LoginMethods.Browser, LoginMethods.Normalize("unknown"));
        Assert.Equal(LoginMethods.Browser, LoginMethods.Normalize(null));
    }

    private static CmlSessionService CmlSession(TempLauncher temp)
        => new(temp.Path, NullLogger<CmlSessionService>.Instance, new JsonUserSettingService(temp.Path), null!);

    [Fact]
    public async Task CmlSession_SilentWithoutAccount_IsFalse_AndSignOutHoldsAcrossInstances()
    {
        using var temp = new TempLauncher();
        var session = CmlSession(temp);

        Assert.False(await session.AuthenticateSilentlyAsync());
        Assert.False(session.IsAuthenticated);

        session.SignOut();
        // The marker lives under data/authentication.
        Assert.True(File.Exists(Path.Combine(temp.Path.GetDataDirectory(), "authentication", "signed-out")));
        Assert.False(await session.AuthenticateSilentlyAsync());
        Assert.Null(session.LastError);

        // The fresh instance reads the marker from disk, so silent sign-in stays off with no error
        // recorded.
        var restarted = CmlSession(temp);
        Assert.False(await restarted.AuthenticateSilentlyAsync());
        Assert.Null(restarted.LastError);
    }
}
