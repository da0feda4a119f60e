using System.Text.Json.Nodes;
using CmlLib.Core.Auth.Microsoft;
using XboxAuthNet.OAuth;
using XboxAuthNet.XboxLive;
using Xunit;

namespace QuareNo.Tests;

public class AccountTests
{
    // Joined as MainWindow joins them: the account manager over JEGameAccount, the login handler over the manager.
    internal static (SecureXboxGameAccountManager Manager, JELoginHandler Login) Open(string storeFile)
    {
        var manager = new SecureXboxGameAccountManager(new PlainJsonStorage(storeFile), JEGameAccount.FromSessionStorage);
        return (manager, new JELoginHandlerBuilder().WithAccountManager(manager).Build());
    }

    private static string Store(params string[] players)
    {
        var store = new JsonObject();
        foreach (var player in players)
        {
            store["uuid-" + player] = new JsonObject
            {
                ["JEProfile"] = new JsonObject { ["UUID"] = "uuid-" + player, ["Username"] = player },
                ["JEAccessToken"] = "token-" + player
            };
        }
        return TestSupport.WriteFile(Path.Combine(TestSupport.NewDirectory(), "accounts.bin"), store.ToJsonString());
    }

    [Fact]
    public async Task AddAccount_SignsInATransientAccount_SavesAndReloadsIt()
    {
        var file = Path.Combine(TestSupport.NewDirectory(), "accounts.bin");
        var (manager, login) = Open(file);

        var session = await login.AuthenticateInteractively(manager.NewAccount());

        Assert.True(manager.SelectAccount(session.UUID));
        var account = Assert.IsType<JEGameAccount>(Assert.Single(Open(file).Manager.GetAccounts()));
        Assert.Equal(session.UUID, account.Identifier);
        Assert.Equal(Environment.UserName, account.Profile!.Username);
    }

    [Fact]
    public void AddAccount_AFailedSignInLeavesNoAccount()
    {
        var (manager, _) = Open(Store("Alex"));
        var transient = manager.NewAccount();

        manager.DiscardTransientAccount(transient);

        Assert.Equal(["uuid-Alex"], manager.GetAccounts().Select(account => account.Identifier));
    }

    [Fact]
    public void SelectAccount_ChoosesAStoredAccount_AndRefusesAnUnknownOne()
    {
        var (manager, _) = Open(Store("Alex", "Steve"));

        Assert.True(manager.SelectAccount("uuid-Steve"));
        Assert.False(manager.SelectAccount("uuid-Nobody"));

        Assert.Equal("uuid-Steve", manager.SelectedAccountId);
        Assert.Equal("uuid-Steve", manager.GetDefaultAccount().Identifier);
    }

    [Fact]
    public async Task SignOut_ClearsTheAccountsTokensAndRemovesIt()
    {
        var file = Store("Alex");
        var (manager, login) = Open(file);
        var account = manager.GetDefaultAccount();
        var identifier = account.Identifier;

        await login.Signout(account);
        manager.RemoveAccount(identifier);

        Assert.Empty(Open(file).Manager.GetAccounts());
        var error = await Assert.ThrowsAsync<MicrosoftOAuthException>(() => login.Authenticate(account));
        Assert.Equal(AuthenticationFailureKind.MicrosoftSession, AuthenticationFailure.Classify(error));
    }

    [Fact]
    public void RemoveAccount_RemovesTheSelectedAccountOnly_AndReportsAnUnknownOne()
    {
        var file = Store("Alex", "Steve");
        var (manager, _) = Open(file);
        manager.SelectAccount("uuid-Alex");

        Assert.True(manager.RemoveAccount("uuid-Alex"));
        Assert.False(manager.RemoveAccount("uuid-Alex"));

        Assert.Null(manager.SelectedAccountId);
        Assert.Equal(["uuid-Steve"], Open(file).Manager.GetAccounts().Select(account => account.Identifier));
    }

    [Fact]
    public void AccountStore_InAnotherFormatIsRefused()
    {
        var file = TestSupport.WriteFile(Path.Combine(TestSupport.NewDirectory(), "accounts.bin"), "[]");

        Assert.Throws<AccountStorageException>(() => Open(file).Manager.GetAccounts());
    }

    [Fact]
    public void MigrateAccountStore_FirstRunWritesTheMarker()
    {
        var directory = TestSupport.NewDirectory();
        var file = Path.Combine(directory, "auth", "accounts.bin");

        AccountStoreMigrator.Migrate(file, new PlainJsonStorage(file));

        Assert.True(File.Exists(Path.Combine(directory, "auth", "accounts-v2.ok")));
    }

    [Fact]
    public void MigrateAccountStore_BacksUpRewritesAndVerifiesAnExistingStore()
    {
        var file = Store("Alex");
        var original = File.ReadAllBytes(file);

        AccountStoreMigrator.Migrate(file, new PlainJsonStorage(file));

        Assert.Equal(original, File.ReadAllBytes(file + ".pre-multi-account.bak"));
        Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(file)!, "accounts-v2.ok")));
        Assert.Equal("uuid-Alex", Assert.Single(Open(file).Manager.GetAccounts()).Identifier);
    }

    [Fact]
    public void MigrateAccountStore_RestoresAndReportsAStoreInAnotherFormat()
    {
        var file = TestSupport.WriteFile(Path.Combine(TestSupport.NewDirectory(), "accounts.bin"), "[\"old\"]");

        var error = Assert.Throws<AccountStorageException>(() => AccountStoreMigrator.Migrate(file, new PlainJsonStorage(file)));

        Assert.Contains("unsupported format", error.Message);
        Assert.Equal("[\"old\"]", File.ReadAllText(file));
        Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(file)!, "accounts-v2.ok")));
    }
}

public class AuthenticationTests
{
    private static async Task<(string Result, int Refreshes)> Launch(Exception failure)
    {
        var refreshes = 0;
        var session = await AuthenticationCoordinator.AuthenticateForLaunchAsync(
            () => Task.FromException<CmlLib.Core.Auth.MSession>(failure),
            () =>
            {
                refreshes++;
                return Task.FromResult(new CmlLib.Core.Auth.MSession { AccessToken = "refreshed" });
            });
        return (session.AccessToken, refreshes);
    }

    [Fact]
    public async Task AuthenticateForLaunch_RefreshesOnceOnA401Or403()
    {
        Exception[] rejected =
        [
            new JEAuthException("Minecraft rejected the session", 401),
            new XboxAuthException("Xbox rejected the session", 403),
            new MicrosoftOAuthException("Microsoft rejected the refresh", 400) { Error = "invalid_grant" },
            new InvalidOperationException("wrapper", new HttpRequestException("Response status code: 401 (Unauthorized)"))
        ];
        foreach (var failure in rejected)
        {
            Assert.Equal(("refreshed", 1), await Launch(failure));
        }

        var stillRejected = new JEAuthException("Minecraft rejected the session", 403);
        await Assert.ThrowsAsync<JEAuthException>(() => AuthenticationCoordinator.AuthenticateForLaunchAsync(
            () => Task.FromException<CmlLib.Core.Auth.MSession>(new JEAuthException("Minecraft rejected the session", 401)),
            () => Task.FromException<CmlLib.Core.Auth.MSession>(stillRejected)));
    }

    [Fact]
    public async Task AuthenticateForLaunch_DoesNotRefreshOnOtherFailures()
    {
        foreach (var failure in new Exception[] { new HttpRequestException("No such host is known"), new JEAuthException("Not found", 404) })
        {
            Assert.Same(failure, await Assert.ThrowsAnyAsync<Exception>(() => Launch(failure)));
        }
    }

    [Fact]
    public void Classify_TellsTheFailureKindsApart()
    {
        var cases = new (Exception Failure, AuthenticationFailureKind Kind)[]
        {
            (new Exception("wrapper", new AccountStorageException("store")), AuthenticationFailureKind.AccountStorage),
            (new MicrosoftOAuthException("oauth", 400) { ErrorDescription = "The refresh token has expired" }, AuthenticationFailureKind.MicrosoftSession),
            (new MicrosoftOAuthException("oauth", 400) { Error = "access_denied" }, AuthenticationFailureKind.MicrosoftAuthentication),
            (new XboxAuthException("xbox", 401) { Error = "2148916233" }, AuthenticationFailureKind.Xsts),
            (new AggregateException(new XboxAuthException("xbox", 400)), AuthenticationFailureKind.XboxLive),
            (new JEAuthException("profile", 404), AuthenticationFailureKind.OwnershipOrProfile),
            (new JEAuthException("minecraft", 403), AuthenticationFailureKind.MinecraftAuthentication),
            (new Exception("The token was revoked; sign in again"), AuthenticationFailureKind.MicrosoftSession),
            (new Exception("XSTS answered XErr"), AuthenticationFailureKind.Xsts),
            (new Exception("Xbox Live is down"), AuthenticationFailureKind.XboxLive),
            (new Exception("The account does not own the game"), AuthenticationFailureKind.OwnershipOrProfile),
            (new Exception("Minecraft authentication answered 401"), AuthenticationFailureKind.MinecraftAuthentication),
            (new TaskCanceledException(), AuthenticationFailureKind.Network),
            (new Exception("Connection refused"), AuthenticationFailureKind.Network),
            (new Exception("Something else"), AuthenticationFailureKind.Unknown)
        };

        Assert.All(cases, item => Assert.Equal(item.Kind, AuthenticationFailure.Classify(item.Failure)));
    }

    [Fact]
    public void FriendlyMessage_FollowsTheKind()
    {
        Assert.StartsWith("Xbox Secure Token Service (XSTS) rejected", AuthenticationFailure.FriendlyMessage(new XboxAuthException("xsts", 401)));
        Assert.StartsWith("Zevrion Client could not reach", AuthenticationFailure.FriendlyMessage(new TimeoutException()));
        Assert.StartsWith("Zevrion Client could not complete", AuthenticationFailure.FriendlyMessage(new Exception("Something else")));
    }
}
