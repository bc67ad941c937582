// Stand-in for CmlLib.Core.Auth.Microsoft (not served by any registry). The Minecraft services are
// not rebuilt: the JE step makes the session of the login hint's name, with that name's
// offline-player UUID and the Xbox token as its access token.
using System.Text.Json;
using CmlLib.Core.Auth;
using XboxAuthNet.Game;
using XboxAuthNet.Game.Accounts;
using XboxAuthNet.Game.Authenticators;
using XboxAuthNet.Game.OAuth;
using XboxAuthNet.Game.XboxAuth;

namespace CmlLib.Core.Auth.Microsoft;

public sealed class JELoginHandlerBuilder
{
    private string _accountsFile = "accounts.json";

    public JELoginHandlerBuilder WithAccountManager(string filePath)
    {
        _accountsFile = filePath;
        return this;
    }

    public JELoginHandler Build() => new(new XboxGameAccountManager(_accountsFile));
}

public sealed class JELoginHandler(XboxGameAccountManager accountManager)
{
    public XboxGameAccountManager AccountManager { get; } = accountManager;

    public NestedAuthenticator CreateAuthenticatorWithNewAccount(CancellationToken cancellationToken = default)
        => new(AccountManager.NewAccount(), AccountManager, cancellationToken);

    public NestedAuthenticator CreateAuthenticator(XboxGameAccount account, CancellationToken cancellationToken = default)
        => new(account, AccountManager, cancellationToken);
}

public static class JEAuthenticatorExtensions
{
    private const string SessionKey = "session";

    public static void AddForceMicrosoftOAuthForJE(this NestedAuthenticator authenticator, Func<MicrosoftOAuthBuilder, Authenticator> build)
        => authenticator.AddAuthenticator(build(new MicrosoftOAuthBuilder()));

    public static void AddForceXboxAuthForJE(this NestedAuthenticator authenticator, Func<XboxAuthBuilder, Authenticator> build)
        => authenticator.AddAuthenticator(build(new XboxAuthBuilder()));

    public static void AddForceJEAuthenticator(this NestedAuthenticator authenticator)
        => authenticator.AddAuthenticator(new Authenticator(context =>
        {
            var storage = context.SessionStorage;
            var token = storage.Get(XboxAuthBuilder.TokenKey);
            var hint = MicrosoftOAuthLoginHintSource.Default.Get(storage);
            if (string.IsNullOrEmpty(token) || string.IsNullOrEmpty(hint))
                throw new InvalidOperationException("Minecraft sign-in needs an Xbox token and a login hint.");
            var session = MSession.CreateOfflineSession(hint.Split('@')[0]);
            session.AccessToken = token;
            storage.Set(SessionKey, JsonSerializer.Serialize(session));
            return Task.CompletedTask;
        }));

    /// <summary>Runs the steps, keeps the account as the default one and returns its session.</summary>
    public static async Task<MSession> ExecuteForLauncherAsync(this NestedAuthenticator authenticator)
    {
        await authenticator.ExecuteAsync();
        authenticator.AccountManager.SaveAsDefault(authenticator.Account);
        return authenticator.Account.SessionStorage.Get(SessionKey) is { } json
            ? JsonSerializer.Deserialize<MSession>(json) ?? new MSession()
            : new MSession();
    }
}
