/*
 * Keeps a per-installation token in a file under the user's local application data, encrypted with
 * Windows DPAPI for the current user. A packaged JSON file can supply the token once:
 * ImportPackagedCredential reads it, saves it through SaveToken and deletes the package file.
 * LoadToken later decrypts the stored token and checks it against the same 43-character pattern.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace QuareNo;

internal static partial class InstallationCredentialStore
{
    private static readonly string CredentialPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "QuareNo",
        "installation.bin");

    /// <summary>
    /// Returns null instead of throwing when the file is missing or unreadable, cannot be decrypted
    /// by this user, or decrypts to text that fails the pattern, so callers see each of these as
    /// having no credential.
    /// </summary>
    internal static string? LoadToken()
    {
        try
        {
            if (!File.Exists(CredentialPath)) return null;
            var plaintext = ProtectedData.Unprotect(
                File.ReadAllBytes(CredentialPath),
                optionalEntropy: null,
                DataProtectionScope.CurrentUser);
            var token = Encoding.UTF8.GetString(plaintext);
            return TokenPattern().IsMatch(token) ? token : null;
        }
        catch (Exception exception) when (
            exception is IOException || exception is UnauthorizedAccessException || exception is CryptographicException)
        {
            return null;
        }
    }

    internal static void SaveToken(string token)
    {
        // Rejects a malformed token before anything is written, so an invalid value never replaces
        // a stored one.
        if (!TokenPattern().IsMatch(token))
            throw new InvalidDataException("The installation credential is invalid.");

        var directory = Path.GetDirectoryName(CredentialPath)!;
        Directory.CreateDirectory(directory);
        var protectedToken = ProtectedData.Protect(
            Encoding.UTF8.GetBytes(token),
            optionalEntropy: null,
            DataProtectionScope.CurrentUser);
        // A GUID in the temporary name keeps each save's partial file separate. The move replaces
        // the stored file, and the finally block deletes the temporary file if the move did not
        // happen.
        var temporaryPath = CredentialPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temporaryPath, protectedToken);
            File.Move(temporaryPath, CredentialPath, overwrite: true);
        }
        finally { try { File.Delete(temporaryPath); } catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException) { } }
    }

    internal static bool ImportPackagedCredential(string packageDirectory)
    {
        var file = Path.Combine(packageDirectory, "zevrion-license.json");
        if (!File.Exists(file)) return false;
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(file));
            var root = document.RootElement;
            // Only schema 1 is accepted. A missing property throws KeyNotFoundException and a
            // wrong JSON kind throws InvalidOperationException; both are caught below and return
            // false, as does a null token, which becomes "" and fails SaveToken's pattern.
            if (root.GetProperty("schema").GetInt32() != 1) return false;
            SaveToken(root.GetProperty("installationToken").GetString() ?? "");
            // The package file is deleted only after a successful save; a failed delete is ignored
            // and the import still counts as done.
            try { File.Delete(file); } catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException) { }
            return true;
        }
        catch (Exception exception) when (
            exception is IOException || exception is UnauthorizedAccessException ||
            exception is JsonException || exception is System.Collections.Generic.KeyNotFoundException ||
            exception is InvalidOperationException || exception is InvalidDataException ||
            exception is CryptographicException)
        {
            return false;
        }
    }

    /// <summary>
    /// Exactly 43 characters from A–Z, a–z, digits, underscore and hyphen, with nothing before or
    /// after.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9_-]{43}$", RegexOptions.CultureInvariant)]
    private static partial Regex TokenPattern();
}
