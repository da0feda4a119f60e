using System.Net;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Xunit;

namespace QuareNo.Tests;

public class UpdateTests
{
    private const string ZipName = "Zalmeza-Client-Windows-x64.zip";
    private static readonly byte[] Package = TestSupport.Zip(("Zalmeza Client.exe", "new launcher"), ("bundled-mods/zevrion-client-core.jar", "mod"));

    private static JsonObject Release(string tag = "v9.0.0", string host = "launcher-access.example", bool? approved = null)
    {
        var release = new JsonObject
        {
            ["tag_name"] = tag,
            ["assets"] = new JsonArray(
                new JsonObject { ["name"] = ZipName, ["browser_download_url"] = $"https://{host}/{ZipName}", ["size"] = Package.Length },
                new JsonObject { ["name"] = ZipName + ".sha256", ["browser_download_url"] = $"https://{host}/{ZipName}.sha256" }),
            ["signature_algorithm"] = "ECDSA_P256_SHA256",
            ["signature"] = Convert.ToBase64String(new byte[64])
        };
        if (approved is not null) release["approved"] = approved;
        return release;
    }

    private static UpdateService Serve(Func<JsonObject> latest, string? checksum = null)
    {
        var handler = new FakeHandler(request => request.RequestUri!.AbsolutePath switch
        {
            "/api/latest" => FakeHandler.Json(latest().ToJsonString()),
            "/" + ZipName + ".sha256" => FakeHandler.Json((checksum ?? Convert.ToHexString(SHA256.HashData(Package))) + "  " + ZipName),
            _ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(Package) }
        });
        // No installation credential goes to this handler, so it answers no token.
        return new UpdateService(new HttpClient(handler), () => null);
    }

    // DownloadAndPrepareAsync made its folder here, so the folder of all updates is there.
    private static string[] UpdateFolders() =>
        Directory.GetFileSystemEntries(Path.Combine(TestSupport.LocalData, "QuareNo", "updates"));

    [Fact]
    public async Task UpdateJob_FindsAndApprovesARelease_ThenTheIntegrityVerifierBlocksAnUnsignedPackage()
    {
        var service = Serve(() => Release(approved: true));

        var update = await service.FindUpdateAsync();
        var approval = await service.ReadApprovalAsync();

        Assert.Equal(new Version(9, 0, 0), update!.Version);
        Assert.True(UpdateService.ApprovalMatches(update, approval));
        var error = await Assert.ThrowsAsync<UpdateException>(() => service.DownloadAndPrepareAsync(update, approval!));
        Assert.Contains("signature", error.Message);
        Assert.Empty(UpdateFolders());
    }

    [Fact]
    public async Task FindUpdate_IgnoresAReleaseThatIsNotNewer()
    {
        var service = Serve(() => Release(tag: "v" + UpdateService.CurrentVersion));

        Assert.Null(await service.FindUpdateAsync());
    }

    [Fact]
    public async Task Approval_IsMissingWhenNotApproved_AndDoesNotMatchAnotherVersion()
    {
        var unapproved = Serve(() => Release());
        var update = (await unapproved.FindUpdateAsync())!;
        Assert.False(UpdateService.ApprovalMatches(update, await unapproved.ReadApprovalAsync()));

        // The maintainer approved a newer release than the one that was found.
        var moved = Serve(() => Release(tag: "v10.0.0", approved: true));
        Assert.False(UpdateService.ApprovalMatches(update, await moved.ReadApprovalAsync()));
        await Assert.ThrowsAsync<InvalidOperationException>(async () => await moved.DownloadAndPrepareAsync(update, (await moved.ReadApprovalAsync())!));
    }

    [Fact]
    public async Task DownloadAndPrepare_AChecksumMismatchIsAnUpdateExceptionAndLeavesNoFolder()
    {
        var service = Serve(() => Release(approved: true), checksum: new string('0', 64));
        var update = (await service.FindUpdateAsync())!;

        var error = await Assert.ThrowsAsync<UpdateException>(async () => await service.DownloadAndPrepareAsync(update, (await service.ReadApprovalAsync())!));

        Assert.Contains("checksum", error.Message);
        Assert.Empty(UpdateFolders());
    }

    [Fact]
    public async Task DownloadAndPrepare_WritesAnAssetNameWithFolderPartsInsideItsOwnFolder()
    {
        var release = Release(approved: true);
        release["assets"]!.AsArray()[0]!["name"] = "../" + ZipName;
        release["assets"]!.AsArray()[1]!["name"] = "../" + ZipName + ".sha256";
        var service = Serve(() => release);
        var update = (await service.FindUpdateAsync())!;

        await Assert.ThrowsAsync<UpdateException>(async () => await service.DownloadAndPrepareAsync(update, (await service.ReadApprovalAsync())!));

        Assert.Empty(UpdateFolders());
    }

    [Fact]
    public void ParseLatestRelease_RefusesAnIncompleteOrForeignRelease()
    {
        var noZip = Release();
        noZip["assets"]!.AsArray()[0]!["name"] = "Zalmeza-Client-Linux.zip";
        var noChecksum = Release();
        noChecksum["assets"]!.AsArray().RemoveAt(1);
        var otherAlgorithm = Release();
        otherAlgorithm["signature_algorithm"] = "RSA_SHA256";
        var shortSignature = Release();
        shortSignature["signature"] = Convert.ToBase64String(new byte[32]);

        foreach (var release in new[] { noZip, Release(host: "downloads.example"), noChecksum, otherAlgorithm, shortSignature })
        {
            Assert.Throws<InvalidDataException>(() => UpdateService.ParseLatestRelease(release.ToJsonString()));
        }
    }

    private static string Extract(params (string Name, string Content)[] entries)
    {
        var directory = TestSupport.NewDirectory();
        var zip = Path.Combine(directory, ZipName);
        File.WriteAllBytes(zip, TestSupport.Zip(entries));
        return UpdateService.ExtractReleaseArchive(zip, Path.Combine(directory, "package"));
    }

    [Fact]
    public void ExtractReleaseArchive_GivesThePayloadFolderOfASafePackage()
    {
        var payload = Extract(("release/Zalmeza Client.exe", "exe"), ("release/bundled-mods/zevrion-client-core.jar", "mod"));

        Assert.Equal("release", Path.GetFileName(payload));
        Assert.True(File.Exists(Path.Combine(payload, "bundled-mods", "zevrion-client-core.jar")));
    }

    [Fact]
    public void ExtractReleaseArchive_RefusesAnEscapingEntry_MissingMods_AndAnExtraTopLevelFile()
    {
        var escaping = Assert.Throws<InvalidDataException>(() => Extract(("Zalmeza Client.exe", "exe"), ("../outside.txt", "x")));
        var noMods = Assert.Throws<InvalidDataException>(() => Extract(("Zalmeza Client.exe", "exe")));
        var extraFile = Assert.Throws<InvalidDataException>(() =>
            Extract(("Zalmeza Client.exe", "exe"), ("bundled-mods/zevrion-client-core.jar", "mod"), ("setup.bat", "x")));

        Assert.Contains("unsafe file path", escaping.Message);
        Assert.Contains("bundled mods", noMods.Message);
        Assert.Contains("single-file", extraFile.Message);
    }

    private static (string Payload, string Install) StagedUpdate(bool withMods)
    {
        var payload = TestSupport.NewDirectory();
        TestSupport.WriteFile(Path.Combine(payload, "Zalmeza Client.exe"), "new launcher");
        if (withMods) TestSupport.WriteFile(Path.Combine(payload, "bundled-mods", "zevrion-client-new.jar"), "new mod");
        var install = TestSupport.NewDirectory();
        TestSupport.WriteFile(Path.Combine(install, "Zalmeza Client.exe"), "old launcher");
        TestSupport.WriteFile(Path.Combine(install, "bundled-mods", "zevrion-client-old.jar"), "old mod");
        return (payload, install);
    }

    [Fact]
    public void ApplyStagedUpdate_ReplacesTheExecutableAndTheWholeModSet()
    {
        var (payload, install) = StagedUpdate(withMods: true);

        UpdateApplier.InstallStagedUpdate(payload, install, "Zalmeza Client.exe");

        Assert.Equal("new launcher", File.ReadAllText(Path.Combine(install, "Zalmeza Client.exe")));
        Assert.Equal(["zevrion-client-new.jar"], Directory.GetFiles(Path.Combine(install, "bundled-mods")).Select(Path.GetFileName));
        Assert.Equal(["bundled-mods", "Zalmeza Client.exe"], Directory.GetFileSystemEntries(install).Select(Path.GetFileName).Order());
    }

    [Fact]
    public void ApplyStagedUpdate_RefusesAnIncompletePayloadAndKeepsTheInstallation()
    {
        var (payload, install) = StagedUpdate(withMods: false);

        Assert.Throws<InvalidDataException>(() => UpdateApplier.InstallStagedUpdate(payload, install, "Zalmeza Client.exe"));

        Assert.Equal("old launcher", File.ReadAllText(Path.Combine(install, "Zalmeza Client.exe")));
        Assert.True(File.Exists(Path.Combine(install, "bundled-mods", "zevrion-client-old.jar")));
    }

    [Fact]
    public async Task ApplyAndRestart_RefusesArgumentsInTheWrongNumberOrForm()
    {
        var root = TestSupport.NewDirectory();
        string[] tooFew = ["--apply-update", "1", root, root, "Zalmeza Client.exe"];
        string[] notAProcessId = ["--apply-update", "launcher", Path.Combine(root, "package"), root, "Zalmeza Client.exe", root];
        string[] payloadOutsideRoot = ["--apply-update", "1", TestSupport.NewDirectory(), root, "Zalmeza Client.exe", root];

        foreach (var arguments in new[] { tooFew, notAProcessId, payloadOutsideRoot })
        {
            await Assert.ThrowsAsync<InvalidDataException>(() => UpdateApplier.ApplyAndRestartAsync(arguments));
        }
    }

    [Fact]
    public void CleanupAfterUpdate_DeletesTheUpdateFolder()
    {
        var root = TestSupport.NewDirectory();
        TestSupport.WriteFile(Path.Combine(root, "runner", "Zalmeza Client Updater.exe"), "runner");

        UpdateService.TryDeleteDirectory(root);

        Assert.False(Directory.Exists(root));
    }
}
