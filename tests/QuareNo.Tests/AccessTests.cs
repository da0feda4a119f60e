using System.Diagnostics;
using System.Net;
using Xunit;

namespace QuareNo.Tests;

// The installation credential check: no handler here accepts a token.
public class AccessTests
{
    private static UpdateService Service(string? storedToken, Func<HttpRequestMessage, HttpResponseMessage> respond) =>
        new(new HttpClient(new FakeHandler(respond)), () => storedToken);

    [Fact]
    public async Task ModdedLaunch_IsRefusedWithoutAStoredCredential()
    {
        var service = Service(null, _ => throw new InvalidOperationException("No request is expected."));

        var error = await Assert.ThrowsAsync<InstallationAccessException>(() => service.EnsureInstallationCredentialAsync());

        Assert.Contains("missing its installation access", error.Message);
    }

    [Fact]
    public async Task ModdedLaunch_IsRefusedWhenTheServerRefusesTheCredential()
    {
        HttpRequestMessage? sent = null;
        var service = Service("stored-token", request =>
        {
            sent = request;
            return new HttpResponseMessage(HttpStatusCode.Unauthorized);
        });

        var error = await Assert.ThrowsAsync<InstallationAccessException>(() => service.EnsureInstallationCredentialAsync());

        Assert.Contains("no longer authorized", error.Message);
        Assert.Equal("Bearer stored-token", sent!.Headers.Authorization?.ToString());
    }

    [Fact]
    public async Task Credential_IsKeptDuringAVerificationOutage()
    {
        var service = Service("stored-token", _ => throw new HttpRequestException("Connection refused"));

        Assert.Equal("stored-token", await service.EnsureInstallationCredentialAsync());
    }

    [Fact]
    public void Attach_PassesAWellFormedTokenToMinecraft_AndRefusesAMalformedOne()
    {
        var startInfo = new ProcessStartInfo("java") { UseShellExecute = true };
        var token = new string('x', 43);

        MinecraftInstallationAccess.Attach(startInfo, token);

        Assert.False(startInfo.UseShellExecute);
        Assert.Equal(token, startInfo.Environment["ZALMEZA_INSTALL_TOKEN"]);
        Assert.Throws<InstallationAccessException>(() => MinecraftInstallationAccess.Attach(new ProcessStartInfo("java"), "short token"));
    }

    [Fact]
    public void ImportPackagedCredential_RefusesAMissingFile_AnotherSchema_AndAMalformedToken()
    {
        var missing = TestSupport.NewDirectory();
        var otherSchema = TestSupport.NewDirectory();
        TestSupport.WriteFile(Path.Combine(otherSchema, "zevrion-license.json"), $$"""{"schema":2,"installationToken":"{{new string('x', 43)}}"}""");
        var malformed = TestSupport.NewDirectory();
        TestSupport.WriteFile(Path.Combine(malformed, "zevrion-license.json"), """{"schema":1,"installationToken":"not a token"}""");

        Assert.False(InstallationCredentialStore.ImportPackagedCredential(missing));
        Assert.False(InstallationCredentialStore.ImportPackagedCredential(otherSchema));
        Assert.False(InstallationCredentialStore.ImportPackagedCredential(malformed));
        Assert.True(File.Exists(Path.Combine(otherSchema, "zevrion-license.json")));
        Assert.Null(InstallationCredentialStore.LoadToken());
    }
}
