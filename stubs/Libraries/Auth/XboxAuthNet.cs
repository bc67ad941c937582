// Stand-in for XboxAuthNet.Game (not served by any registry). Xbox Live is a sign-in service that
// is not rebuilt: the steps here keep each account's tokens in a JSON file, MSAL (a served package)
// does the Microsoft sign-in for real, and the Xbox step takes the Microsoft token as its own.
using System.Text.Json;
using Microsoft.Identity.Client;
using XboxAuthNet.Game.Accounts;
using XboxAuthNet.Game.Authenticators;
using XboxAuthNet.Game.OAuth;
using XboxAuthNet.Game.SessionStorages;

namespace XboxAuthNet.Game
{
    public sealed class AuthenticateContext(SessionStorage sessionStorage, CancellationToken cancellationToken)
    {
        public SessionStorage SessionStorage { get; } = sessionStorage;
        public CancellationToken CancellationToken { get; } = cancellationToken;
    }

    /// <summary>One step of a sign-in.</summary>
    public sealed class Authenticator(Func<AuthenticateContext, Task> execute)
    {
        public Task ExecuteAsync(AuthenticateContext context) => execute(context);
    }
}

namespace XboxAuthNet.Game.SessionStorages
{
    public sealed class SessionStorage
    {
        public Dictionary<string, string> Values { get; init; } = new();

        public string? Get(string key) => Values.GetValueOrDefault(key);

        public void Set(string key, string? value)
        {
            if (value is null) Values.Remove(key);
            else Values[key] = value;
        }
    }
}

namespace XboxAuthNet.Game.Accounts
{
    public sealed class XboxGameAccount(string identifier, SessionStorage sessionStorage)
    {
        public string Identifier { get; } = identifier;
        public SessionStorage SessionStorage { get; } = sessionStorage;
    }

    /// <summary>Accounts kept in one JSON file: {"default": id, "accounts": {id: {key: value}}}.</summary>
    public sealed class XboxGameAccountManager(string filePath)
    {
        private sealed class AccountsFile
        {
            public string? Default { get; set; }
            public Dictionary<string, Dictionary<string, string>> Accounts { get; set; } = new();
        }

        private readonly object _lock = new();

        private AccountsFile Read()
        {
            try { return File.Exists(filePath) ? JsonSerializer.Deserialize<AccountsFile>(File.ReadAllText(filePath)) ?? new() : new(); }
            catch (JsonException) { return new(); }
        }

        private void Write(AccountsFile accounts)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(filePath))!);
            File.WriteAllText(filePath, JsonSerializer.Serialize(accounts));
        }

        public XboxGameAccount NewAccount() => new(Guid.NewGuid().ToString("N"), new SessionStorage());

        /// <summary>The default account, or a new empty one when none is stored.</summary>
        public XboxGameAccount GetDefaultAccount()
        {
            lock (_lock)
            {
                var accounts = Read();
                return accounts.Default is { } id && accounts.Accounts.TryGetValue(id, out var values)
                    ? new XboxGameAccount(id, new SessionStorage { Values = values })
                    : NewAccount();
            }
        }

        public void SaveAsDefault(XboxGameAccount account)
        {
            lock (_lock)
            {
                var accounts = Read();
                accounts.Accounts[account.Identifier] = account.SessionStorage.Values;
                accounts.Default = account.Identifier;
                Write(accounts);
            }
        }

        public void ClearAccounts()
        {
            lock (_lock) Write(new AccountsFile());
        }
    }
}

namespace XboxAuthNet.Game.Authenticators
{
    public sealed class StaticValidator(bool valid)
    {
        public static StaticValidator Invalid { get; } = new(false);

        public Task<bool> Validate(AuthenticateContext context) => Task.FromResult(valid);
    }

    /// <summary>
    /// Runs its steps in the order they were added. A fallback tries its steps in turn until one
    /// succeeds.
    /// </summary>
    public class NestedAuthenticator(XboxGameAccount account, XboxGameAccountManager accountManager, CancellationToken cancellationToken)
    {
        private readonly List<Authenticator> _steps = [];
        private bool _untilSuccess;

        public XboxGameAccount Account { get; } = account;
        public XboxGameAccountManager AccountManager { get; } = accountManager;
        public AuthenticateContext Context { get; } = new(account.SessionStorage, cancellationToken);

        public void AddAuthenticator(Authenticator authenticator) => _steps.Add(authenticator);

        public void AddFallbackAuthenticator(StaticValidator validator, Action<NestedAuthenticator> configure)
        {
            var fallback = new NestedAuthenticator(Account, AccountManager, Context.CancellationToken) { _untilSuccess = true };
            configure(fallback);
            _steps.Add(new Authenticator(async context =>
            {
                if (!await validator.Validate(context)) await fallback.ExecuteAsync();
            }));
        }

        public async Task ExecuteAsync()
        {
            for (var i = 0; i < _steps.Count; i++)
            {
                Context.CancellationToken.ThrowIfCancellationRequested();
                try
                {
                    await _steps[i].ExecuteAsync(Context);
                    if (_untilSuccess) return;
                }
                catch (Exception ex) when (_untilSuccess && i < _steps.Count - 1 && ex is not OperationCanceledException)
                {
                }
            }
        }
    }
}

namespace XboxAuthNet.Game.OAuth
{
    /// <summary>Where the Microsoft sign-in keeps its login hint and token in an account's storage.</summary>
    public sealed class MicrosoftOAuthLoginHintSource
    {
        public const string TokenKey = "microsoftToken";
        private const string HintKey = "loginHint";

        public static MicrosoftOAuthLoginHintSource Default { get; } = new();

        public string? Get(SessionStorage storage) => storage.Get(HintKey);

        public void Set(SessionStorage storage, string? loginHint) => storage.Set(HintKey, loginHint);
    }

    public sealed class MicrosoftOAuthBuilder
    {
        /// <summary>Uses the stored Microsoft token; never prompts.</summary>
        public Authenticator Silent() => new(context =>
            string.IsNullOrEmpty(context.SessionStorage.Get(MicrosoftOAuthLoginHintSource.TokenKey))
                ? throw new InvalidOperationException("No stored Microsoft token.")
                : Task.CompletedTask);
    }
}

namespace XboxAuthNet.Game.XboxAuth
{
    public sealed class XboxAuthBuilder
    {
        public const string TokenKey = "xboxToken";

        /// <summary>
        /// The argument is ignored, unlike in XboxAuthNet.Game, whose Xbox step uses it to request
        /// XUI claims. Here the step is the same whether or not the claims are asked for.
        /// </summary>
        public XboxAuthBuilder WithXuiClaimsAuth(bool enabled) => this;

        /// <summary>
        /// Full and Basic are identical here, and both copy the Microsoft access token as the Xbox
        /// token. In XboxAuthNet.Game these steps call Xbox Live for a user token and an XSTS
        /// token, so no Xbox Live call is ever made in this stub.
        /// </summary>
        public Authenticator Full() => TakeMicrosoftToken();

        public Authenticator Basic() => TakeMicrosoftToken();

        private static Authenticator TakeMicrosoftToken() => new(context =>
        {
            var token = context.SessionStorage.Get(MicrosoftOAuthLoginHintSource.TokenKey);
            if (string.IsNullOrEmpty(token)) throw new InvalidOperationException("Xbox sign-in needs a Microsoft token.");
            context.SessionStorage.Set(TokenKey, token);
            return Task.CompletedTask;
        });
    }
}

namespace XboxAuthNet.Game.Msal
{
    public sealed class MsalCacheSettings
    {
        public string CacheDir { get; set; } = "";
        public string CacheFileName { get; set; } = "";
    }

    public static class MsalClientHelper
    {
        public static readonly string[] XboxScopes = ["XboxLive.signin"];

        /// <summary>A real MSAL public client whose token cache lives in CacheDir/CacheFileName.</summary>
        public static Task<IPublicClientApplication> BuildApplicationWithCache(string clientId, MsalCacheSettings settings)
        {
            var app = PublicClientApplicationBuilder.Create(clientId)
                .WithAuthority(AzureCloudInstance.AzurePublic, "consumers")
                .WithRedirectUri("http://localhost")
                .Build();
            var file = Path.Combine(settings.CacheDir, settings.CacheFileName);
            app.UserTokenCache.SetBeforeAccess(args =>
            {
                if (File.Exists(file)) args.TokenCache.DeserializeMsalV3(File.ReadAllBytes(file));
            });
            app.UserTokenCache.SetAfterAccess(args =>
            {
                if (!args.HasStateChanged) return;
                Directory.CreateDirectory(settings.CacheDir);
                File.WriteAllBytes(file, args.TokenCache.SerializeMsalV3());
            });
            return Task.FromResult(app);
        }

        public static NestedAuthenticator AddMsalOAuth(this NestedAuthenticator authenticator, IPublicClientApplication app, Func<MsalOAuthBuilder, Authenticator> build)
        {
            authenticator.AddAuthenticator(build(new MsalOAuthBuilder(app)));
            return authenticator;
        }
    }

    public sealed class MsalOAuthBuilder(IPublicClientApplication app)
    {
        public Authenticator Interactive(Func<AcquireTokenInteractiveParameterBuilder, AcquireTokenInteractiveParameterBuilder> configure)
            => Store(ct => configure(app.AcquireTokenInteractive(MsalClientHelper.XboxScopes)).ExecuteAsync(ct));

        public Authenticator DeviceCode(Func<DeviceCodeResult, Task> callback)
            => Store(ct => app.AcquireTokenWithDeviceCode(MsalClientHelper.XboxScopes, callback).ExecuteAsync(ct));

        public Authenticator FromResult(AuthenticationResult result) => Store(_ => Task.FromResult(result));

        private static Authenticator Store(Func<CancellationToken, Task<AuthenticationResult>> acquire) => new(async context =>
        {
            var result = await acquire(context.CancellationToken);
            context.SessionStorage.Set(MicrosoftOAuthLoginHintSource.TokenKey, result.AccessToken);
            MicrosoftOAuthLoginHintSource.Default.Set(context.SessionStorage, result.Account?.Username);
        });
    }
}
