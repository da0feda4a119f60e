using System.Text.Json;
using CmlLib.Core;
using CmlLib.Core.Auth.Microsoft;
using CmlLib.Core.ModLoaders.FabricMC;
using CmlLib.Core.ProcessBuilder;
using Xunit;

namespace QuareNo.Tests;

public class PlayTests
{
    // Starts behind the installation credential check (AccessTests), with a token of the right form that no server has seen.
    [Fact]
    public async Task Play_ModdedLaunchBuildsTheGameWithARefreshedSessionModsAndInstallationAccess()
    {
        var (manager, login) = AccountTests.Open(Path.Combine(TestSupport.NewDirectory(), "accounts.bin"));
        var signedIn = await login.AuthenticateInteractively(manager.NewAccount());
        var account = manager.GetDefaultAccount();
        var bundle = TestSupport.NewDirectory();
        TestSupport.WriteFile(Path.Combine(bundle, "zevrion-client-core.jar"), "client mod");
        var gameDirectory = TestSupport.NewDirectory();
        var token = new string('t', 43);

        var session = await AuthenticationCoordinator.AuthenticateForLaunchAsync(
            () => Task.FromException<CmlLib.Core.Auth.MSession>(new JEAuthException("Minecraft rejected the session", 401)),
            () => AuthenticationCoordinator.ForceRefreshAsync(login, account));
        var profile = LaunchProfileSelector.Select("1.21.11", normalMinecraft: false);
        BundledModsSynchronizer.Sync(
            BundledModsResolver.FindSourceDirectory(bundle, "1.21.11", "1.21.11"),
            Path.Combine(gameDirectory, "mods"),
            Path.Combine(gameDirectory, "managed-mods.json"));
        var path = new MinecraftPath(gameDirectory);
        await new FabricInstaller(new HttpClient()).Install("1.21.11", "0.19.3", path, profile.VersionName);
        var game = await new MinecraftLauncher(path).InstallAndBuildProcessAsync(profile.VersionName, new MLaunchOption { Session = session, MaximumRamMb = 4096, MinimumRamMb = 1024 });
        MinecraftInstallationAccess.Attach(game.StartInfo, token);

        Assert.Equal(signedIn.UUID, session.UUID);
        Assert.NotEqual(signedIn.AccessToken, session.AccessToken);
        Assert.True(File.Exists(Path.Combine(gameDirectory, "mods", "zevrion-client-core.jar")));
        Assert.Contains(session.AccessToken, game.StartInfo.ArgumentList);
        Assert.Contains("net.fabricmc.loader.impl.launch.knot.KnotClient", game.StartInfo.ArgumentList);
        Assert.Equal(token, game.StartInfo.Environment["ZALMEZA_INSTALL_TOKEN"]);
    }

    [Fact]
    public void LaunchProfile_ModdedUsesFabricAndBundledMods_NormalUsesNeither()
    {
        Assert.Equal(new LaunchProfile("ellaza-fabric-1.21.4", UsesFabric: true, SyncBundledMods: true), LaunchProfileSelector.Select("1.21.4", false));
        Assert.Equal(new LaunchProfile("1.21.4", UsesFabric: false, SyncBundledMods: false), LaunchProfileSelector.Select("1.21.4", true));
    }

    [Fact]
    public void BundledModsResolver_UsesTheRootForTheDefaultVersionAndAFolderForOthers()
    {
        var bundle = TestSupport.NewDirectory();
        TestSupport.WriteFile(Path.Combine(bundle, "zevrion-client-core.jar"), "default");
        TestSupport.WriteFile(Path.Combine(bundle, "1.21.4", "zevrion-client-core.jar"), "1.21.4");

        Assert.Equal(bundle, BundledModsResolver.FindSourceDirectory(bundle, "1.21.11", "1.21.11"));
        Assert.Equal(Path.Combine(bundle, "1.21.4"), BundledModsResolver.FindSourceDirectory(bundle, "1.21.4", "1.21.11"));
        Assert.Null(BundledModsResolver.FindSourceDirectory(bundle, "1.21.5", "1.21.11"));
    }

    [Fact]
    public void BundledModsSynchronizer_ReplacesAndRemovesClientJarsButKeepsThePlayersOwn()
    {
        var source = TestSupport.NewDirectory();
        TestSupport.WriteFile(Path.Combine(source, "zevrion-client-core.jar"), "new");
        TestSupport.WriteFile(Path.Combine(source, "fabric-api.jar"), "api");
        var mods = TestSupport.NewDirectory();
        TestSupport.WriteFile(Path.Combine(mods, "zevrion-client-core.jar"), "old");
        // Same size and time as the new jar: only its hash tells them apart.
        File.SetLastWriteTimeUtc(Path.Combine(mods, "zevrion-client-core.jar"), File.GetLastWriteTimeUtc(Path.Combine(source, "zevrion-client-core.jar")));
        TestSupport.WriteFile(Path.Combine(mods, "deaths-call-legacy.jar"), "stale");
        TestSupport.WriteFile(Path.Combine(mods, "listed-before.jar"), "stale");
        TestSupport.WriteFile(Path.Combine(mods, "players-own.jar"), "mine");
        var manifest = TestSupport.WriteFile(Path.Combine(TestSupport.NewDirectory(), "managed-mods.json"), "[\"listed-before.jar\"]");

        BundledModsSynchronizer.Sync(source, mods, manifest);

        Assert.Equal("new", File.ReadAllText(Path.Combine(mods, "zevrion-client-core.jar")));
        Assert.Equal(["fabric-api.jar", "players-own.jar", "zevrion-client-core.jar"], Directory.GetFiles(mods).Select(Path.GetFileName).Order());
        Assert.Equal(["fabric-api.jar", "zevrion-client-core.jar"], JsonSerializer.Deserialize<string[]>(File.ReadAllText(manifest))!);
    }
}
