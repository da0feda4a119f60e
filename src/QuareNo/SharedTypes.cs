/*
 * Shared types for the update and sign-in flow: a record for a prepared update's version and
 * folders, an approval token that binds a user's explicit yes to one release version, an embedded
 * base64 key string, two internal exception types, and categories of authentication failure. An
 * approval exists only when the choice was approved, and EnsureMatches lets later steps confirm it
 * still covers the version being handled.
 */
using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Runtime.CompilerServices;
using System.IO.Compression;
using CmlLib.Core;
using CmlLib.Core.Auth;
using CmlLib.Core.Auth.Microsoft;

namespace QuareNo
{
    internal sealed record PreparedUpdate(
        Version Version,
        string UpdateRoot,
        string PayloadDirectory);

    internal sealed class UpdateApproval
    {
        private readonly Version _version;
        /// <summary>
        /// The private constructor means an approval can only come from FromExplicitChoice.
        /// </summary>
        private UpdateApproval(Version version) => _version = version;

        /// <summary>
        /// Returns null on refusal, so holding a non-null approval proves a yes; approving release
        /// 1.2.0 yields a token for 1.2.0 only.
        /// </summary>
        internal static UpdateApproval? FromExplicitChoice(
            bool approved,
            ReleaseUpdate release)
            => approved ? new UpdateApproval(release.Version) : null;

        internal void EnsureMatches(Version version)
        {
            // Version equality decides, so a 1.2.0 approval throws for 1.2.1.
            if (_version != version)
                throw new InvalidOperationException(
                    "Explicit approval is required for this update.");
        }
    }

    internal static class UpdateSigningKey
    {
        internal const string SubjectPublicKeyInfoBase64 =
            "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEKounWXNTPbeWH0dEKijZHLm9fWgwRKuJbzEa/" +
            "YR7j0L3VWCqpUbkUpy5PXraIx54iTux4Mp15jcSSIId7qZTBw==";
    }

    internal sealed class InstallationAccessException : Exception
    {
        internal InstallationAccessException(string message)
            : base(message)
        {
        }

        internal InstallationAccessException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    internal sealed class UpdateException : Exception
    {
        internal UpdateException(string message)
            : base(message)
        {
        }
    }

    internal enum AuthenticationFailureKind
    {
        Network,
        MicrosoftSession,
        MicrosoftAuthentication,
        XboxLive,
        Xsts,
        MinecraftAuthentication,
        OwnershipOrProfile,
        AccountStorage,
        Unknown
    }
}
