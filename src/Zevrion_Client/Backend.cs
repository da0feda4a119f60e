/*
 * Supports a Minecraft launcher's sign-in and mod setup with three jobs: a one-time migration of
 * the saved account file, recovery and user-facing messages for failed authentication, and copying
 * bundled mod JARs into a mods folder. AccountStoreMigrator uses a marker file so it runs once per
 * account directory. It reports storage failures as AccountStorageException, which
 * AuthenticationFailure.Classify maps to its own failure kind. AuthenticationCoordinator tries a
 * normal sign-in and falls back to a forced token refresh only when ShouldForceRefresh sees an
 * expired or rejected session. BundledModsResolver picks the source folder for a game version, and
 * BundledModsSynchronizer uses it with a JSON manifest of last installed names to delete stale
 * JARs and copy changed ones.
 */
using CmlLib.Core;
using CmlLib.Core.Auth;
using CmlLib.Core.Auth.Microsoft;
using Microsoft.VisualBasic;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace QuareNo
{
    /// <summary>
    /// Marks account store failures so that Classify reports them as AccountStorage, however deeply
    /// they are wrapped in inner or aggregate exceptions.
    /// </summary>
    internal sealed class AccountStorageException : Exception
    {
        internal AccountStorageException(string message, Exception? innerException = null)
            : base(message, innerException) { }
    }

    internal static class AccountStoreMigrator
    {
        /// <summary>
        /// Passes AccountStorageException through unchanged and wraps only IO, access and
        /// cryptographic errors in it; any other exception type escapes as it is.
        /// </summary>
        internal static void Migrate(string authFile, XboxAuthNet.Game.Accounts.JsonStorage.IJsonStorage storage)
        {
            try { MigrateCore(authFile, storage); }
            catch (AccountStorageException) { throw; }
            catch (Exception exception) when (
                exception is IOException || exception is UnauthorizedAccessException || exception is System.Security.Cryptography.CryptographicException)
            {
                throw new AccountStorageException("The account store could not be migrated safely.", exception);
            }
        }

        /// <summary>
        /// Order matters here. The original bytes are read first, then backed up and the backup
        /// checked by hash. The data is then rewritten through storage and read back, and only
        /// after a match is the marker written. Any failure inside that sequence writes the
        /// original bytes back to authFile before rethrowing.
        /// </summary>
        private static void MigrateCore(string authFile, XboxAuthNet.Game.Accounts.JsonStorage.IJsonStorage storage)
        {
            var directory = Path.GetDirectoryName(authFile)
                ?? throw new AccountStorageException("The account directory is invalid.");
            Directory.CreateDirectory(directory);
            // Once the marker file exists, every later call returns here without touching the
            // account file.
            var marker = Path.Combine(directory, "accounts-v2.ok");
            if (File.Exists(marker)) return;

            // With no account file there is nothing to migrate, so the marker is written at once
            // and later launches skip this path.
            if (!File.Exists(authFile)) { WriteTextAtomically(marker, "secure-multi-account-v2"); return; }

            byte[] sourceBytes;
            // The raw bytes stay in memory so the catch block below can restore them; if they
            // cannot be read, migration stops before anything is changed.
            try { sourceBytes = File.ReadAllBytes(authFile); }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
                throw new AccountStorageException("The existing account file could not be backed up.", exception);
            }
            var backup = authFile + ".pre-multi-account.bak";

            try
            {
                // Storage must parse the current content as a JSON object; any other shape, such
                // as an array, is rejected before a backup or rewrite happens.
                if (storage.ReadAsJsonNode() is not System.Text.Json.Nodes.JsonObject source)
                    throw new AccountStorageException("The existing account data has an unsupported format.");

                // A backup left by an earlier attempt is kept, not overwritten, so it must still
                // match the current file byte for byte; if the account file changed since then,
                // the hash check below fails and migration stops.
                if (!File.Exists(backup)) WriteBytesAtomically(backup, sourceBytes);
                var backupBytes = File.ReadAllBytes(backup);
                var hash = System.Security.Cryptography.SHA256.HashData(sourceBytes);
                var backupHash = System.Security.Cryptography.SHA256.HashData(backupBytes);
                // Compares the two 32-byte SHA-256 digests.
                if (!System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(hash, backupHash))
                    throw new AccountStorageException("The account backup could not be verified.");

                // Writes the same JSON object back through storage and then re-reads it;
                // DeepEquals must find the read-back object identical to the source, or the
                // migration counts as failed.
                storage.Write(source, XboxAuthNet.Game.Accounts.JsonStorage.JsonXboxGameAccountManager.DefaultSerializerOption);
                var migrated = storage.ReadAsJsonNode() as System.Text.Json.Nodes.JsonObject;
                if (migrated is null || !System.Text.Json.Nodes.JsonNode.DeepEquals(source, migrated))
                    throw new AccountStorageException("The migrated account data could not be verified.");
                // The marker is written last, so a run interrupted before this point repeats the
                // whole migration next time.
                WriteTextAtomically(marker, "secure-multi-account-v2");
            }
            catch (Exception exception)
            {
                // Restores the bytes read at the start. If restoring also fails, both errors
                // travel together in an AggregateException, which Flatten unpacks when
                // classifying.
                try { WriteBytesAtomically(authFile, sourceBytes); }
                catch (Exception restoreException)
                {
                    throw new AccountStorageException(
                        "Account migration failed and the original file could not be restored automatically.",
                        new AggregateException(exception, restoreException));
                }
                // An AccountStorageException is rethrown as it is to keep its specific message;
                // any other exception is wrapped with a note that the file was restored.
                throw exception as AccountStorageException
                    ?? new AccountStorageException("Account migration failed. The original file was restored.", exception);
            }
        }

        private static void WriteTextAtomically(string path, string value) =>
            WriteBytesAtomically(path, System.Text.Encoding.UTF8.GetBytes(value));

        /// <summary>
        /// Writes a sibling .tmp file first, then swaps it in with File.Replace when the target
        /// exists or File.Move when it does not, so an interrupted write leaves the target with its
        /// old content instead of a partial one.
        /// </summary>
        private static void WriteBytesAtomically(string path, byte[] value)
        {
            var temporary = path + ".tmp";
            File.WriteAllBytes(temporary, value);
            if (File.Exists(path)) File.Replace(temporary, path, null);
            else File.Move(temporary, path);
        }
    }

    internal static class AuthenticationCoordinator
    {
        /// <summary>
        /// Runs the normal sign-in once. If it throws and ShouldForceRefresh accepts the exception,
        /// forceRefresh is called once and its result or exception is returned; other exceptions
        /// propagate unchanged.
        /// </summary>
        internal static async System.Threading.Tasks.Task<MSession> AuthenticateForLaunchAsync(
            Func<System.Threading.Tasks.Task<MSession>> authenticate,
            Func<System.Threading.Tasks.Task<MSession>> forceRefresh)
        {
            try { return await authenticate(); }
            catch (Exception exception) when (AuthenticationFailure.ShouldForceRefresh(exception))
            {
                return await forceRefresh();
            }
        }

        /// <summary>
        /// Builds an authenticator for the stored account that forces each stage anew: Microsoft
        /// OAuth through a silent refresh, Xbox authentication through the basic flow, then the
        /// Java Edition token, and runs them to produce a launcher session.
        /// </summary>
        internal static async System.Threading.Tasks.Task<MSession> ForceRefreshAsync(
            JELoginHandler loginHandler,
            XboxAuthNet.Game.Accounts.IXboxGameAccount account,
            System.Threading.CancellationToken cancellationToken = default)
        {
            var authenticator = loginHandler.CreateAuthenticator(account, cancellationToken);
            authenticator.AddForceMicrosoftOAuthForJE(builder => builder.Silent());
            authenticator.AddForceXboxAuthForJE(builder => builder.Basic());
            authenticator.AddForceJEAuthenticator();
            return await authenticator.ExecuteForLauncherAsync();
        }
    }

    internal static class AuthenticationFailure
    {
        /// <summary>
        /// Walks the exception and every inner or aggregated exception, returning true at the first
        /// one that shows a rejected or expired session. That is a 401 or 403 status from the Java
        /// Edition, Microsoft OAuth or Xbox layer, an OAuth error code naming invalid_grant, expiry
        /// or revocation, or any message containing a listed word. The message test is broad: an
        /// HttpRequestException whose text contains "401" also triggers a refresh.
        /// </summary>
        internal static bool ShouldForceRefresh(Exception exception)
        {
            foreach (var candidate in Flatten(exception))
            {
                if (candidate is JEAuthException jeException &&
                    (jeException.StatusCode == 401 || jeException.StatusCode == 403))
                {
                    return true;
                }

                if (candidate is XboxAuthNet.OAuth.MicrosoftOAuthException oauthException &&
                    ((oauthException.StatusCode == 401 || oauthException.StatusCode == 403)
                     || ContainsAny(oauthException.Error, "invalid_grant", "expired", "revoked")))
                {
                    return true;
                }

                if (candidate is XboxAuthNet.XboxLive.XboxAuthException xboxException &&
                    (xboxException.StatusCode == 401 || xboxException.StatusCode == 403))
                {
                    return true;
                }

                if (ContainsAny(candidate.Message, "unauthorized", "401", "403", "expired", "invalid_grant", "refresh token"))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Rules run in a fixed priority, and the first rule that any flattened exception meets
        /// wins. Storage errors come first, then typed Microsoft, Xbox and Java Edition exceptions,
        /// then keyword searches over all messages, and finally network types and network words.
        /// For example, an aggregate holding both an AccountStorageException and a TimeoutException
        /// is reported as AccountStorage, not Network.
        /// </summary>
        internal static AuthenticationFailureKind Classify(Exception exception)
        {
            var candidates = Flatten(exception).ToArray();

            if (candidates.Any(item => item is AccountStorageException))
            {
                return AuthenticationFailureKind.AccountStorage;
            }

            // An OAuth error that names an invalid grant, required interaction, or an expired or
            // revoked token means the saved session itself is unusable; any other OAuth exception
            // falls to the general Microsoft case below.
            if (candidates.Any(item =>
                    item is XboxAuthNet.OAuth.MicrosoftOAuthException microsoftException &&
                    (ContainsAny(microsoftException.Error, "invalid_grant", "interaction_required") ||
                     ContainsAny(microsoftException.ErrorDescription, "expired", "revoked", "sign in again", "refresh token"))))
            {
                return AuthenticationFailureKind.MicrosoftSession;
            }

            if (candidates.Any(item => item is XboxAuthNet.OAuth.MicrosoftOAuthException))
            {
                return AuthenticationFailureKind.MicrosoftAuthentication;
            }

            // XSTS failures are told apart from other Xbox errors by keywords anywhere in the
            // combined message, error, error message and redirect text.
            if (candidates.Any(item =>
                    item is XboxAuthNet.XboxLive.XboxAuthException xboxException &&
                    ContainsAny(CombinedXboxMessage(xboxException), "xsts", "xerr", "214891")))
            {
                return AuthenticationFailureKind.Xsts;
            }

            if (candidates.Any(item => item is XboxAuthNet.XboxLive.XboxAuthException))
            {
                return AuthenticationFailureKind.XboxLive;
            }

            // Ownership or profile is tested before the 401/403 rule, so a Java Edition exception
            // with status 404 or profile wording is reported as ownership even if it also carries
            // an authorization word.
            if (candidates.Any(item =>
                    item is JEAuthException jeException &&
                    (jeException.StatusCode == 404 ||
                     ContainsAny(CombinedJeMessage(jeException), "doesn't own", "does not own", "ownership", "profile", "empty uuid", "empty username", "not_found"))))
            {
                return AuthenticationFailureKind.OwnershipOrProfile;
            }

            if (candidates.Any(item =>
                    item is JEAuthException jeException &&
                    (jeException.StatusCode == 401 || jeException.StatusCode == 403 ||
                     ContainsAny(CombinedJeMessage(jeException), "unauthorized", "forbidden"))))
            {
                return AuthenticationFailureKind.MinecraftAuthentication;
            }

            // Fallback for untyped exceptions: all messages are joined with spaces so one keyword
            // search covers the whole chain.
            var message = string.Join(" ", candidates.Select(item => item.Message));
            if (ContainsAny(message, "invalid_grant", "refresh token", "token has expired", "token was revoked", "sign in again"))
            {
                return AuthenticationFailureKind.MicrosoftSession;
            }
            if (ContainsAny(message, "xsts", "xerr", "214891"))
            {
                return AuthenticationFailureKind.Xsts;
            }
            if (ContainsAny(message, "xbox live", "xbox authentication"))
            {
                return AuthenticationFailureKind.XboxLive;
            }
            if (ContainsAny(message, "doesn't own", "does not own", "ownership", "minecraft profile", "empty uuid", "empty username"))
            {
                return AuthenticationFailureKind.OwnershipOrProfile;
            }
            // Needs both a Minecraft mention and an authentication word, so a bare "401" in an
            // unrelated message does not land here.
            if (ContainsAny(message, "minecraft") && ContainsAny(message, "unauthorized", "401", "403", "authentication"))
            {
                return AuthenticationFailureKind.MinecraftAuthentication;
            }
            // TaskCanceledException is grouped with the network types, which covers HttpClient
            // request timeouts.
            if (candidates.Any(item =>
                    item is System.Net.Http.HttpRequestException ||
                    item is System.Threading.Tasks.TaskCanceledException ||
                    item is TimeoutException))
            {
                return AuthenticationFailureKind.Network;
            }
            if (ContainsAny(message, "no such host", "name resolution", "dns", "connection refused", "network is unreachable", "timed out"))
            {
                return AuthenticationFailureKind.Network;
            }

            return AuthenticationFailureKind.Unknown;
        }

        /// <summary>
        /// Maps Classify's result to the text shown to the user. The MinecraftAuthentication text
        /// says a refresh was already tried, matching the single retry in
        /// AuthenticateForLaunchAsync, and any kind without its own case gets the generic message.
        /// </summary>
        internal static string FriendlyMessage(Exception exception)
        {
            var kind = Classify(exception);

            return kind switch
            {
                AuthenticationFailureKind.Network =>
                    "Zevrion Client could not reach Microsoft or Minecraft. Check your connection and try again.",
                AuthenticationFailureKind.MicrosoftSession =>
                    "This Microsoft sign-in has expired or was revoked. Select the account, sign out, then add it again.",
                AuthenticationFailureKind.MicrosoftAuthentication =>
                    "Microsoft sign-in could not be completed. Try Add Account again and finish the Microsoft sign-in window.",
                AuthenticationFailureKind.XboxLive =>
                    "Microsoft sign-in succeeded, but Xbox Live authentication failed. Check the account's Xbox profile and try again.",
                AuthenticationFailureKind.Xsts =>
                    "Xbox Secure Token Service (XSTS) rejected this account. Check Xbox privacy/family settings, then try again.",
                AuthenticationFailureKind.MinecraftAuthentication =>
                    "Minecraft rejected the saved session. Zevrion Client refreshed it once, but authentication still failed. Sign in again.",
                AuthenticationFailureKind.OwnershipOrProfile =>
                    "This account has no usable Minecraft: Java Edition ownership or profile. Check the selected account in the official launcher.",
                AuthenticationFailureKind.AccountStorage =>
                    "Zevrion Client could not safely read or update the encrypted account store. Your original account file was left in place.",
                _ => "Zevrion Client could not complete authentication. Try again; if it continues, sign out and add the account again."
            };
        }

        /// <summary>
        /// Yields the exception and then its InnerException chain. An AggregateException itself is
        /// not yielded; only its flattened inner exceptions are, each followed recursively along
        /// its own inner chain.
        /// </summary>
        private static IEnumerable<Exception> Flatten(Exception exception)
        {
            if (exception is AggregateException aggregate)
            {
                foreach (var inner in aggregate.Flatten().InnerExceptions)
                {
                    foreach (var candidate in Flatten(inner)) yield return candidate;
                }
                yield break;
            }

            var current = exception;
            while (current != null)
            {
                yield return current;
                current = current.InnerException;
            }
        }

        /// <summary>
        /// string.Join treats null parts as empty strings, so ContainsAny gets one searchable
        /// string even when some Xbox fields are missing.
        /// </summary>
        private static string CombinedXboxMessage(XboxAuthNet.XboxLive.XboxAuthException exception) =>
            string.Join(" ", new[]
            {
                exception.Message,
                exception.Error,
                exception.ErrorMessage,
                exception.Redirect
            });

        private static string CombinedJeMessage(JEAuthException exception) =>
            string.Join(" ", new[]
            {
                exception.Message,
                exception.Error,
                exception.ErrorType,
                exception.ErrorMessage
            });

        /// <summary>
        /// Case-insensitive substring match; null, empty or whitespace input never matches.
        /// </summary>
        private static bool ContainsAny(string? value, params string[] candidates) =>
            !string.IsNullOrWhiteSpace(value) &&
            candidates.Any(candidate => value.Contains(candidate, StringComparison.OrdinalIgnoreCase));
    }

    internal static class BundledModsResolver
    {
        /// <summary>
        /// Uses the bundle root itself only when the requested version equals the default and the
        /// root holds at least one JAR; otherwise it looks for a subfolder named exactly after the
        /// version. Example: version 1.20.1 with default 1.21 checks only bundleRoot/1.20.1, and
        /// null is returned if that folder holds no JAR.
        /// </summary>
        internal static string? FindSourceDirectory(
            string bundleRoot,
            string minecraftVersion,
            string defaultMinecraftVersion)
        {
            if (string.Equals(minecraftVersion, defaultMinecraftVersion, StringComparison.Ordinal) && ContainsJar(bundleRoot))
            {
                return bundleRoot;
            }

            var exactVersionDirectory = Path.Combine(bundleRoot, minecraftVersion);
            return ContainsJar(exactVersionDirectory) ? exactVersionDirectory : null;
        }

        /// <summary>
        /// Only JARs directly in the folder count; subfolders are not searched.
        /// </summary>
        private static bool ContainsJar(string directory) =>
            Directory.Exists(directory) && Directory.EnumerateFiles(directory, "*.jar", SearchOption.TopDirectoryOnly).Any();
    }

    internal static class BundledModsSynchronizer
    {
        /// <summary>
        /// A null source means no bundled mods apply. currentFiles is then empty, so every name
        /// from the old manifest and every client-owned JAR in modsDirectory is deleted, and an
        /// empty manifest is written.
        /// </summary>
        internal static void Sync(string? sourceDirectory, string modsDirectory, string manifestPath)
        {
            Directory.CreateDirectory(modsDirectory);

            // Names are sorted case-insensitively so the manifest lists them in a stable order.
            var currentFiles = sourceDirectory is null
                ? Array.Empty<string>()
                : Directory.GetFiles(sourceDirectory, "*.jar")
                    .Select(Path.GetFileName)
                    .Where(name => !string.IsNullOrWhiteSpace(name))
                    .Cast<string>()
                    .Order(StringComparer.OrdinalIgnoreCase)
                    .ToArray();
            var currentFileSet = new HashSet<string>(currentFiles, StringComparer.OrdinalIgnoreCase);
            var staleFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (File.Exists(manifestPath))
            {
                // The manifest holds exactly the names installed last time; any of them not
                // bundled now is removed, while JARs the user added, which are in neither list,
                // stay untouched.
                var previousFiles = JsonSerializer.Deserialize<string[]>(File.ReadAllText(manifestPath)) ?? Array.Empty<string>();
                staleFiles.UnionWith(previousFiles.Where(file => !currentFileSet.Contains(file)));
            }

            // Also remove older client-owned JARs even if an interrupted run skipped its manifest.
            foreach (var installedPath in Directory.GetFiles(modsDirectory, "*.jar"))
            {
                var installedName = Path.GetFileName(installedPath);
                if (IsZevrionClientJar(installedName) && !currentFileSet.Contains(installedName))
                {
                    staleFiles.Add(installedName);
                }
            }

            foreach (var staleFile in staleFiles)
            {
                // Path.GetFileName strips any directory part from manifest entries, so deletions
                // stay inside modsDirectory.
                var stalePath = Path.Combine(modsDirectory, Path.GetFileName(staleFile));
                if (File.Exists(stalePath))
                {
                    File.Delete(stalePath);
                }
            }

            foreach (var fileName in currentFiles)
            {
                if (sourceDirectory is null) break;
                var source = Path.Combine(sourceDirectory, fileName);
                var destination = Path.Combine(modsDirectory, fileName);
                if (!NeedsCopy(source, destination, fileName)) continue;

                // Replace through a temporary file so an interrupted copy cannot leave a half-written
                // JAR in the release's stable mods directory.
                var temporaryDestination = destination + ".tmp";
                File.Copy(source, temporaryDestination, overwrite: true);
                File.Move(temporaryDestination, destination, overwrite: true);
            }

            // The manifest is written only after every deletion and copy has succeeded, so an
            // exception earlier leaves the previous manifest in place for the next run.
            File.WriteAllText(manifestPath, JsonSerializer.Serialize(currentFiles));
        }

        /// <summary>
        /// Copies when the destination is missing or differs in size; with equal sizes,
        /// client-owned JARs are compared by SHA-256 and other JARs by last-write time.
        /// </summary>
        private static bool NeedsCopy(string source, string destination, string fileName)
        {
            var sourceInfo = new FileInfo(source);
            var destinationInfo = new FileInfo(destination);
            if (!destinationInfo.Exists) return true;
            if (destinationInfo.Length != sourceInfo.Length) return true;

            // Zevrion Client JARs keep stable names, so matching size is not enough to prove
            // a mod update.
            return IsZevrionClientJar(fileName)
                ? !FilesHaveSameSha256(source, destination)
                : destinationInfo.LastWriteTimeUtc != sourceInfo.LastWriteTimeUtc;
        }

        /// <summary>
        /// Reads both files fully to hash them; only equal-size client-owned JARs reach this check.
        /// </summary>
        private static bool FilesHaveSameSha256(string firstPath, string secondPath)
        {
            using var firstStream = File.OpenRead(firstPath);
            using var secondStream = File.OpenRead(secondPath);
            var firstHash = System.Security.Cryptography.SHA256.HashData(firstStream);
            var secondHash = System.Security.Cryptography.SHA256.HashData(secondStream);
            return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(firstHash, secondHash);
        }

        /// <summary>
        /// Identifies the JARs this synchronizer owns by three fixed name prefixes; only these are
        /// deleted without a manifest entry and compared by content.
        /// </summary>
        private static bool IsZevrionClientJar(string fileName) =>
            fileName.EndsWith(".jar", StringComparison.OrdinalIgnoreCase) &&
            (fileName.StartsWith("zevrion-client-", StringComparison.OrdinalIgnoreCase) ||
             fileName.StartsWith("deaths-call-", StringComparison.OrdinalIgnoreCase) ||
             fileName.StartsWith("jojobot-", StringComparison.OrdinalIgnoreCase));
    }
}
