// Stand-in for the sign-in of CmlLib.Core.Auth.Microsoft and XboxAuthNet, which no registry here serves.
// Microsoft's, Xbox Live's and Minecraft's sign-in services are not rebuilt: an account is signed in
// as the local user, with a fresh random access token, and no server is called.
using System.Security.Cryptography;
using System.Text;
using CmlLib.Core.Auth;
using CmlLib.Core.Auth.Microsoft.Sessions;
using XboxAuthNet.Game.Accounts;
using XboxAuthNet.Game.SessionStorages;
using XboxAuthNet.OAuth;

namespace CmlLib.Core.Auth
{
    public sealed class MSession
    {
        public string UUID { get; init; } = "";

        public string? Username { get; init; }

        public string AccessToken { get; init; } = "";
    }
}

namespace CmlLib.Core.Auth.Microsoft.Sessions
{
    public sealed class JEProfile
    {
        public string UUID { get; set; } = "";

        public string Username { get; set; } = "";
    }
}

namespace CmlLib.Core.Auth.Microsoft
{
    public sealed class JEGameAccount : IXboxGameAccount
    {
        internal const string ProfileKey = "JEProfile";
        internal const string TokenKey = "JEAccessToken";

        private JEGameAccount(ISessionStorage sessionStorage) => SessionStorage = sessionStorage;

        public static JEGameAccount FromSessionStorage(ISessionStorage sessionStorage) => new(sessionStorage);

        public ISessionStorage SessionStorage { get; }

        public JEProfile? Profile => SessionStorage.Get<JEProfile>(ProfileKey);

        public string Identifier => Profile?.UUID ?? "";
    }

    public sealed class JEAuthException : Exception
    {
        public JEAuthException(string message, int statusCode) : base(message) => StatusCode = statusCode;

        public int StatusCode { get; }

        public string? Error { get; init; }

        public string? ErrorType { get; init; }

        public string? ErrorMessage { get; init; }
    }

    public sealed class JELoginHandlerBuilder
    {
        private IXboxGameAccountManager? _accountManager;

        public JELoginHandlerBuilder WithAccountManager(IXboxGameAccountManager accountManager)
        {
            _accountManager = accountManager;
            return this;
        }

        public JELoginHandler Build() =>
            new(_accountManager ?? throw new InvalidOperationException("An account manager is required."));
    }

    public sealed class JELoginHandler
    {
        private readonly IXboxGameAccountManager _accountManager;

        internal JELoginHandler(IXboxGameAccountManager accountManager) => _accountManager = accountManager;

        public Task<MSession> AuthenticateInteractively(IXboxGameAccount account)
        {
            var username = Environment.UserName;
            // The UUID is an MD5 hash of the local user name, so the same user gets the same UUID
            // on every sign-in, whereas the library opens a Microsoft sign-in and takes the UUID
            // and name from the player's Minecraft profile.
            var uuid = new Guid(MD5.HashData(Encoding.UTF8.GetBytes("local-player:" + username))).ToString("N");
            account.SessionStorage.Set(JEGameAccount.ProfileKey, new JEProfile { UUID = uuid, Username = username });
            return Task.FromResult(IssueSession(account));
        }

        /// <summary>
        /// Only the stored session is returned, keeping its existing token with no refresh, and
        /// with nothing stored this throws the interaction_required exception, whereas the library
        /// refreshes tokens through the sign-in services.
        /// </summary>
        public Task<MSession> Authenticate(IXboxGameAccount account) => Task.FromResult(StoredSession(account));

        public JEAuthenticator CreateAuthenticator(IXboxGameAccount account, CancellationToken cancellationToken) =>
            new(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                StoredSession(account);
                return IssueSession(account);
            });

        public Task Signout(IXboxGameAccount account)
        {
            account.SessionStorage.Set<JEProfile>(JEGameAccount.ProfileKey, null);
            account.SessionStorage.Set<string>(JEGameAccount.TokenKey, null);
            _accountManager.SaveAccounts();
            return Task.CompletedTask;
        }

        private MSession IssueSession(IXboxGameAccount account)
        {
            account.SessionStorage.Set(JEGameAccount.TokenKey, Convert.ToHexString(RandomNumberGenerator.GetBytes(32)));
            var session = StoredSession(account);
            _accountManager.SaveAccounts();
            return session;
        }

        private static MSession StoredSession(IXboxGameAccount account)
        {
            var profile = account.SessionStorage.Get<JEProfile>(JEGameAccount.ProfileKey);
            var token = account.SessionStorage.Get<string>(JEGameAccount.TokenKey);
            if (profile is null || string.IsNullOrEmpty(token))
                throw new MicrosoftOAuthException("This account has no stored session.", 400) { Error = "interaction_required" };
            return new MSession { UUID = profile.UUID, Username = profile.Username, AccessToken = token };
        }
    }

    // Runs a forced refresh of the stored session; the steps only name which sign-in stages are forced.
    public sealed class JEAuthenticator
    {
        private readonly Func<MSession> _refresh;

        internal JEAuthenticator(Func<MSession> refresh) => _refresh = refresh;

        public void AddForceMicrosoftOAuthForJE(Action<MicrosoftOAuthStep> configure) => configure(new MicrosoftOAuthStep());

        public void AddForceXboxAuthForJE(Action<XboxAuthStep> configure) => configure(new XboxAuthStep());

        public void AddForceJEAuthenticator()
        {
        }

        public Task<MSession> ExecuteForLauncherAsync() => Task.FromResult(_refresh());
    }

    public sealed class MicrosoftOAuthStep
    {
        public void Silent()
        {
        }
    }

    public sealed class XboxAuthStep
    {
        public void Basic()
        {
        }
    }
}

namespace XboxAuthNet.OAuth
{
    public sealed class MicrosoftOAuthException : Exception
    {
        public MicrosoftOAuthException(string message, int statusCode) : base(message) => StatusCode = statusCode;

        public int StatusCode { get; }

        public string? Error { get; init; }

        public string? ErrorDescription { get; init; }
    }
}

namespace XboxAuthNet.XboxLive
{
    public sealed class XboxAuthException : Exception
    {
        public XboxAuthException(string message, int statusCode) : base(message) => StatusCode = statusCode;

        public int StatusCode { get; }

        public string? Error { get; init; }

        public string? ErrorMessage { get; init; }

        public string? Redirect { get; init; }
    }
}
