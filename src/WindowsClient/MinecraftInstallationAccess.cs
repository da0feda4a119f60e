/*
 * Passes a launch token to a child process through an environment variable. Attach checks the
 * token's shape, turns off shell execution so the environment block is used, writes the variable
 * and reads it back, and throws InstallationAccessException if either check fails.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace QuareNo;

internal static partial class MinecraftInstallationAccess
{
    private const string EnvironmentVariable = "ZALMEZA_INSTALL_TOKEN";

    internal static void Attach(ProcessStartInfo startInfo, string token)
    {
        ArgumentNullException.ThrowIfNull(startInfo);
        if (!TokenPattern().IsMatch(token))
        {
            throw new InstallationAccessException("Zalmeza Client could not pass installation access to Minecraft.");
        }

        // Environment entries only take effect when the process is created directly, not through
        // the shell.
        startInfo.UseShellExecute = false;
        startInfo.Environment[EnvironmentVariable] = token;
        if (!startInfo.Environment.TryGetValue(EnvironmentVariable, out string? configured) ||
            !string.Equals(configured, token, StringComparison.Ordinal))
        {
            throw new InstallationAccessException("Zalmeza Client could not pass installation access to Minecraft.");
        }
    }

    /// <summary>
    /// Exactly 43 characters from letters, digits, underscore and hyphen, with nothing before or
    /// after.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9_-]{43}$", RegexOptions.CultureInvariant)]
    private static partial Regex TokenPattern();
}
