/*
 * Checks one release endpoint for a newer launcher build, then downloads, verifies and unpacks it.
 * FindUpdateAsync and ReadApprovalAsync both turn the endpoint's JSON into a ReleaseUpdate through
 * ParseLatestRelease. DownloadAndPrepareAsync fetches the checksum and ZIP into a fresh folder,
 * checks the hash and the ECDSA signature, and extracts the payload. StartInstaller then launches
 * a copy of the running executable to apply it. An UpdateApproval must match the release version
 * at both the prepare and the install step. Most requests go through CreateRequest, which reads
 * the installation credential anew each time and attaches it only for the one protected host.
 */
using System;
using System.Buffers;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace QuareNo;

/// <summary>
/// Signature holds the raw 64-byte r||s value checked in ParseLatestRelease; SizeBytes is the size
/// the release listing publishes, and it is part of the signed payload.
/// </summary>
internal sealed record ReleaseUpdate(Version Version, string AssetName, Uri DownloadUri, Uri ChecksumUri, long SizeBytes, byte[] Signature);

internal sealed class UpdateService
{
    internal static readonly Version CurrentVersion = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0);
    private const string ProtectedUpdateHost = "launcher-access.example";
    /// <summary>
    /// 400 MiB, that is 419,430,400 bytes; it caps both the size the listing publishes and the
    /// bytes actually streamed.
    /// </summary>
    private const long MaximumDownloadBytes = 400L * 1024L * 1024L;
    /// <summary>
    /// 1 GiB (1,073,741,824 bytes) of declared uncompressed size, summed over all archive entries.
    /// </summary>
    private const long MaximumExtractedBytes = 1024L * 1024L * 1024L;
    private const int MaximumArchiveEntries = 2000;
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Called on every request rather than cached, so a credential stored later is picked up
    /// without building a new service.
    /// </summary>
    private readonly Func<string?> _installationCredential;
    private static readonly Uri LatestReleaseUri = new("https://launcher-access.example/api/latest");

    internal UpdateService(HttpClient httpClient, Func<string?>? installationCredential = null)
    {
        _httpClient = httpClient;
        // When no delegate is given, the credential comes from
        // InstallationCredentialStore.LoadToken.
        _installationCredential = installationCredential ?? InstallationCredentialStore.LoadToken;
    }

    internal async Task<string> EnsureInstallationCredentialAsync(CancellationToken cancellationToken = default)
    {
        // Blank or missing credentials fall through to the "missing access" exception; only a
        // non-blank one is checked with the server.
        var existing = _installationCredential();
        if (!string.IsNullOrWhiteSpace(existing))
        {
            try
            {
                // A 401 or 403 makes the check return false, which leads to the "no longer
                // authorized" exception below; any other failure status raises
                // HttpRequestException from EnsureSuccessStatusCode and is caught next.
                if (await IsInstallationCredentialAcceptedAsync(existing, cancellationToken)) return existing;
            }
            catch (HttpRequestException)
            {
                // Preserve a stored installation during a temporary verification-service outage.
                return existing;
            }

            throw new InstallationAccessException(
                "This Zalmeza Client installation is no longer authorized. Ask for a new download code.");
        }

        throw new InstallationAccessException(
            "This copy is missing its installation access. Reinstall it using a Zalmeza download code.");
    }

    internal async Task<ReleaseUpdate?> FindUpdateAsync(CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(LatestReleaseUri);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
        var release = ParseLatestRelease(await response.Content.ReadAsStringAsync(cancellationToken));
        return release.Version > CurrentVersion ? release : null;
    }

    internal async Task<UpdateApproval?> ReadApprovalAsync(CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(LatestReleaseUri);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
        var json = await response.Content.ReadAsStringAsync(cancellationToken);
        using var document = JsonDocument.Parse(json);
        // Only a JSON literal true counts as approval; a missing property, false, or a string such
        // as "true" all yield false.
        var approved = document.RootElement.TryGetProperty("approved", out var approvedElement) && approvedElement.ValueKind == JsonValueKind.True;
        // ParseLatestRelease runs on the same JSON, so a malformed release fails here even when
        // approval is false.
        return UpdateApproval.FromExplicitChoice(approved, ParseLatestRelease(json));
    }

    internal static bool ApprovalMatches(ReleaseUpdate release, UpdateApproval? approval)
    {
        if (approval is null) return false;
        // A mismatch is signalled by EnsureMatches throwing InvalidOperationException, which this
        // turns into false; other exception types still propagate.
        try { approval.EnsureMatches(release.Version); }
        catch (InvalidOperationException) { return false; }
        return true;
    }

    internal async Task<PreparedUpdate> DownloadAndPrepareAsync(ReleaseUpdate release, UpdateApproval approval, IProgress<double>? progress = null, CancellationToken cancellationToken = default)
    {
        // Checked before anything is written to disk, so an approval for another version creates
        // no folder.
        approval.EnsureMatches(release.Version);
        // Each attempt gets its own folder named by a 32-digit hex GUID, so parallel or repeated
        // attempts never share files.
        var updateRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuareNo", "updates", Guid.NewGuid().ToString("N"));
        // GetFileName drops any directory parts in the published asset name, keeping the ZIP
        // inside updateRoot.
        var zipPath = Path.Combine(updateRoot, Path.GetFileName(release.AssetName));
        var extractDirectory = Path.Combine(updateRoot, "package");
        Directory.CreateDirectory(updateRoot);

        try
        {
            // The expected hash is fetched before the large download, so a missing or malformed
            // checksum file fails fast.
            var expectedHash = await DownloadExpectedHashAsync(release.ChecksumUri, cancellationToken);
            await DownloadFileAsync(release.DownloadUri, zipPath, progress, cancellationToken);
            var actualHash = await ComputeSha256Async(zipPath, cancellationToken);
            // Both strings are hex; comparing the decoded bytes makes letter case irrelevant,
            // since the published hash is upper-cased and ComputeSha256Async also returns
            // upper-case.
            if (!CryptographicOperations.FixedTimeEquals(Convert.FromHexString(expectedHash), Convert.FromHexString(actualHash))) throw new UpdateException("The update checksum did not match the published release.");
            // The signature is checked against the locally computed hash, so it binds the version,
            // asset name, published size and the actual downloaded bytes.
            if (!VerifyReleaseSignature(release, actualHash)) throw new UpdateException("The update signature is invalid.");

            var payloadDirectory = ExtractReleaseArchive(zipPath, extractDirectory);
            return new PreparedUpdate(release.Version, updateRoot, payloadDirectory);
        }
        catch
        {
            // Any failure, including cancellation, removes the whole attempt folder before the
            // exception is rethrown unchanged.
            TryDeleteDirectory(updateRoot);
            throw;
        }
    }

    internal static void StartInstaller(PreparedUpdate update, UpdateApproval approval)
    {
        // The approval is checked again here because the prepared update may reach this method
        // separately from the download step.
        approval.EnsureMatches(update.Version);
        var currentExecutable = Environment.ProcessPath ?? throw new InvalidOperationException("The launcher executable path is unavailable.");
        var appDirectory = Path.GetFullPath(AppContext.BaseDirectory);
        var runnerDirectory = Path.Combine(update.UpdateRoot, "runner");
        var runner = Path.Combine(runnerDirectory, "Zalmeza Client Updater.exe");
        Directory.CreateDirectory(runnerDirectory);
        // The installer runs from a copy inside the update folder, not from the application
        // directory that is about to be replaced.
        File.Copy(currentExecutable, runner, overwrite: true);

        // The arguments form a fixed positional list: mode flag, this process id, extracted
        // payload folder, application folder, executable file name, and update root, so the
        // receiving side must read them in this same order.
        var startInfo = new ProcessStartInfo
        {
            FileName = runner,
            UseShellExecute = false,
            WorkingDirectory = runnerDirectory,
            ArgumentList =
            {
                "--apply-update",
                Environment.ProcessId.ToString(CultureInfo.InvariantCulture),
                update.PayloadDirectory,
                appDirectory,
                Path.GetFileName(currentExecutable),
                update.UpdateRoot
            }
        };

        if (Process.Start(startInfo) is null) throw new InvalidOperationException("The update installer could not be started.");
    }

    internal static ReleaseUpdate ParseLatestRelease(string json)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        var tag = root.GetProperty("tag_name").GetString() ?? throw new InvalidDataException("The latest release has no version tag.");
        var version = ParseVersion(tag);
        // Assets are kept only if they have a name and an absolute HTTPS URL on the allowed host;
        // a missing size becomes 0, which the size check below rejects for the chosen ZIP.
        var assets = root.GetProperty("assets").EnumerateArray()
            .Select(asset => new
            {
                Name = asset.GetProperty("name").GetString(),
                Url = asset.GetProperty("browser_download_url").GetString(),
                Size = asset.TryGetProperty("size", out var size) ? size.GetInt64() : 0
            })
            .Where(asset => !string.IsNullOrWhiteSpace(asset.Name)
                && Uri.TryCreate(asset.Url, UriKind.Absolute, out var uri)
                && uri.Scheme == Uri.UriSchemeHttps
                && IsAllowedUpdateHost(uri.Host))
            .Select(asset => (Name: asset.Name!, Uri: new Uri(asset.Url!), asset.Size))
            .ToArray();

        // Three name patterns are tried in turn, each requiring a .zip ending and a Windows-x64
        // marker; the first pattern that matches any asset wins, and within a pattern the first
        // matching asset in listing order wins.
        var zip = assets.FirstOrDefault(asset => asset.Name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)
            && asset.Name.Contains("Zalmeza-Client", StringComparison.OrdinalIgnoreCase)
            && asset.Name.Contains("Windows-x64", StringComparison.OrdinalIgnoreCase));

        // A default tuple has a null Name, so IsNullOrWhiteSpace detects "no match" here.
        if (string.IsNullOrWhiteSpace(zip.Name))
            zip = assets.FirstOrDefault(asset => asset.Name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)
                && asset.Name.Contains("Deaths-Call", StringComparison.OrdinalIgnoreCase)
                && asset.Name.Contains("Windows-x64", StringComparison.OrdinalIgnoreCase));
        if (string.IsNullOrWhiteSpace(zip.Name))
            zip = assets.FirstOrDefault(asset => asset.Name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)
                && asset.Name.Contains("QuareNo", StringComparison.OrdinalIgnoreCase)
                && asset.Name.Contains("Windows-x64", StringComparison.OrdinalIgnoreCase));
        if (string.IsNullOrWhiteSpace(zip.Name))
            throw new InvalidDataException("The release is missing the Windows x64 update ZIP.");
        if (zip.Size <= 0 || zip.Size > MaximumDownloadBytes)
            throw new InvalidDataException("The published update size is invalid.");

        // The checksum must be an asset named exactly as the ZIP plus ".sha256", ignoring case,
        // for example Pkg-Windows-x64.zip.sha256.
        var checksum = assets.FirstOrDefault(asset => asset.Name.Equals(zip.Name + ".sha256", StringComparison.OrdinalIgnoreCase));
        if (string.IsNullOrWhiteSpace(checksum.Name))
            throw new InvalidDataException("The release is missing its SHA-256 checksum file.");
        // A missing or null algorithm becomes an empty string and is rejected, so only this exact,
        // case-sensitive name is accepted.
        var algorithm = root.TryGetProperty("signature_algorithm", out var algorithmElement) ? algorithmElement.GetString() ?? "" : "";
        if (!algorithm.Equals("ECDSA_P256_SHA256", StringComparison.Ordinal))
            throw new InvalidDataException("The release signature algorithm is invalid.");
        var encodedSignature = root.TryGetProperty("signature", out var signatureElement) ? signatureElement.GetString() ?? "" : "";
        byte[] signature;
        try { signature = Convert.FromBase64String(encodedSignature); }
        catch (FormatException ex) { throw new InvalidDataException("The release signature is invalid.", ex); }
        // ECDSA over P-256 in IEEE P1363 format is r and s concatenated as two 32-byte fields, so
        // any other length is rejected before verification.
        if (signature.Length != 64) throw new InvalidDataException("The release signature is invalid.");

        return new ReleaseUpdate(version, zip.Name, zip.Uri, checksum.Uri, zip.Size, signature);
    }

    internal static bool VerifyReleaseSignature(ReleaseUpdate release, string sha256)
    {
        // Returns false rather than throwing for anything other than exactly 64 hex digits, the
        // SHA-256 length.
        if (!Regex.IsMatch(sha256, "^[0-9a-fA-F]{64}$", RegexOptions.CultureInvariant)) return false;
        // The hash is lower-cased so the signed text matches whatever case the caller passed.
        var payload = BuildSignaturePayload(release, sha256.ToLowerInvariant());
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(UpdateSigningKey.SubjectPublicKeyInfoBase64), out var consumed);
            // A count of 0 means no key bytes were read, which is treated as a failed
            // verification.
            if (consumed == 0) return false;
            return ecdsa.VerifyData(Encoding.UTF8.GetBytes(payload), release.Signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (CryptographicException) { return false; }
    }

    /// <summary>
    /// Each field ends with a newline and the version uses exactly three parts; for example version
    /// 1.4.2 with a 1048576-byte asset yields the prefix line, 1.4.2, the asset name, 1048576 and
    /// the lowercase hash.
    /// </summary>
    private static string BuildSignaturePayload(ReleaseUpdate release, string sha256) =>
        $"ZALMEZA-UPDATE\n{release.Version.ToString(3)}\n{release.AssetName}\n{release.SizeBytes}\n{sha256}\n";

    internal static string ExtractReleaseArchive(string zipPath, string destinationDirectory)
    {
        Directory.CreateDirectory(destinationDirectory);
        // The trailing separator makes the prefix test below exact, so a sibling folder such as
        // package2 does not pass as being inside package.
        var destinationRoot = Path.GetFullPath(destinationDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        using var archive = ZipFile.OpenRead(zipPath);
        // An empty archive, or one with more than 2000 entries, is rejected before any file is
        // written.
        if (archive.Entries.Count == 0 || archive.Entries.Count > MaximumArchiveEntries) throw new InvalidDataException("The update archive has an invalid number of files.");
        var totalExtractedBytes = 0L;
        foreach (var entry in archive.Entries)
        {
            // Uses the declared uncompressed length of each entry; checked arithmetic throws
            // OverflowException rather than wrapping, and the running total stops extraction once
            // it passes the 1 GiB cap.
            totalExtractedBytes = checked(totalExtractedBytes + entry.Length);
            if (totalExtractedBytes > MaximumExtractedBytes) throw new InvalidDataException("The update archive is too large when extracted.");
            // Resolving the full path collapses any ".." segments, so an entry that would land
            // outside the destination fails the prefix test.
            var destination = Path.GetFullPath(Path.Combine(destinationDirectory, entry.FullName));
            if (!destination.StartsWith(destinationRoot, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("The update archive contains an unsafe file path.");
            // An entry with an empty Name is a directory entry, whose FullName ends in a
            // separator.
            if (string.IsNullOrEmpty(entry.Name))
                Directory.CreateDirectory(destination);
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                using var source = entry.Open();
                // File.Create overwrites a file if two entries resolve to the same path.
                using var output = File.Create(destination);
                source.CopyTo(output);
            }
        }

        // The search is recursive and falls back through three executable names; only the first
        // name that finds any file is used, and it must find exactly one.
        var candidates = Directory.GetFiles(destinationDirectory, "Zalmeza Client.exe", SearchOption.AllDirectories);
        if (candidates.Length == 0) candidates = Directory.GetFiles(destinationDirectory, "Deaths Call.exe", SearchOption.AllDirectories);
        if (candidates.Length == 0) candidates = Directory.GetFiles(destinationDirectory, "QuareNo.exe", SearchOption.AllDirectories);
        if (candidates.Length != 1) throw new InvalidDataException("The update must contain exactly one Zalmeza Client executable.");
        // The executable's folder becomes the payload, and it must hold a bundled-mods folder with
        // at least one .jar.
        var payload = Path.GetDirectoryName(candidates[0])!;
        if (!Directory.Exists(Path.Combine(payload, "bundled-mods")) || Directory.GetFiles(Path.Combine(payload, "bundled-mods"), "*.jar").Length == 0)
            throw new InvalidDataException("The update is missing its bundled mods.");
        var payloadFiles = Directory.GetFiles(payload, "*", SearchOption.TopDirectoryOnly);
        // Besides subfolders, the payload folder may contain only the executable itself at its top
        // level.
        if (payloadFiles.Length != 1 || !Path.GetFullPath(payloadFiles[0]).Equals(Path.GetFullPath(candidates[0]), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The update must contain a safe single-file launcher.");
        return payload;
    }

    private async Task<string> DownloadExpectedHashAsync(Uri checksumUri, CancellationToken cancellationToken)
    {
        using var request = CreateRequest(checksumUri);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
        var checksumText = await response.Content.ReadAsStringAsync(cancellationToken);
        // Takes the first 64-digit hex run in the text, so a "hash  filename" line format also
        // works.
        var match = Regex.Match(checksumText, @"\b[0-9a-fA-F]{64}\b", RegexOptions.CultureInvariant);
        if (!match.Success) throw new InvalidDataException("The published checksum file is invalid.");
        return match.Value.ToUpperInvariant();
    }

    private async Task DownloadFileAsync(Uri uri, string destination, IProgress<double>? progress, CancellationToken cancellationToken)
    {
        using var request = CreateRequest(uri);
        // ResponseHeadersRead starts streaming before the body arrives, so the size limits apply
        // while reading instead of after buffering everything.
        using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        var totalBytes = response.Content.Headers.ContentLength;
        // Only a declared length above the cap is rejected here; a missing length is allowed, and
        // the running count below still enforces the cap.
        if (totalBytes is > MaximumDownloadBytes) throw new InvalidDataException("The update download is larger than allowed.");
        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
        await using var destinationFile = File.Create(destination);
        var buffer = new byte[128 * 1024];
        long downloaded = 0;

        while (true)
        {
            var read = await source.ReadAsync(buffer, cancellationToken);
            if (read == 0) break;
            downloaded += read;
            if (downloaded > MaximumDownloadBytes) throw new InvalidDataException("The update download is larger than allowed.");
            await destinationFile.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            // Progress is a percentage and is reported only when the server gave a positive
            // length; for example 64 MiB read of 128 MiB reports 50.
            if (totalBytes is > 0) progress?.Report(100d * downloaded / totalBytes.Value);
        }
    }

    private static async Task<string> ComputeSha256Async(string path, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(stream, cancellationToken);
        // Convert.ToHexString yields 64 upper-case digits.
        return Convert.ToHexString(hash);
    }

    private static Version ParseVersion(string tag)
    {
        // For example "v1.4.2-beta+7" becomes "1.4.2-beta+7", is cut at the first '-' or '+' to
        // "1.4.2", and parses as version 1.4.2.
        var trimmed = tag.Trim().TrimStart('v', 'V');
        var separatorIndex = trimmed.IndexOfAny(['-', '+']);
        if (separatorIndex >= 0) trimmed = trimmed[..separatorIndex];
        if (!Version.TryParse(trimmed, out var version)) throw new InvalidDataException("The latest release version is invalid.");
        return version;
    }

    private HttpRequestMessage CreateRequest(Uri uri)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, uri);
        // The user agent carries this build's three-part version.
        request.Headers.UserAgent.Add(new ProductInfoHeaderValue("Zalmeza-Client", CurrentVersion.ToString(3)));
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        var token = _installationCredential();
        // The bearer token is attached only for the protected host; since IsAllowedUpdateHost
        // accepts only that host, asset and checksum downloads carry it too.
        if (uri.Host.Equals(ProtectedUpdateHost, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(token))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return request;
    }

    private async Task<bool> IsInstallationCredentialAcceptedAsync(string token, CancellationToken cancellationToken)
    {
        // Builds its own request so the candidate token is always sent, independent of what the
        // credential delegate currently returns.
        using var request = new HttpRequestMessage(HttpMethod.Get, LatestReleaseUri);
        request.Headers.UserAgent.Add(new ProductInfoHeaderValue("Zalmeza-Client", CurrentVersion.ToString(3)));
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        using var response = await _httpClient.SendAsync(request, cancellationToken);
        if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden) return false;
        response.EnsureSuccessStatusCode();
        return true;
    }

    /// <summary>
    /// A case-insensitive exact match against the one protected host; subdomains and other hosts
    /// are refused.
    /// </summary>
    private static bool IsAllowedUpdateHost(string host) =>
        host.Equals(ProtectedUpdateHost, StringComparison.OrdinalIgnoreCase);

    internal static void TryDeleteDirectory(string path)
    {
        try
        {
            // IO and access errors are swallowed, so cleanup can never hide the exception that
            // triggered it.
            if (Directory.Exists(path)) Directory.Delete(path, recursive: true);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
