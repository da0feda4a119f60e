/*
 * Applies a staged launcher update and restarts the launcher. ApplyAndRestartAsync reads arguments
 * 1 to 5 as parent process id, payload directory, install directory, executable name and update
 * root. It waits up to 30 seconds for the parent to exit, installs the update, then starts the new
 * executable with --updated and the update root. InstallStagedUpdate copies the payload's
 * bundled-mods tree and executable into uniquely named staging entries inside the install
 * directory and swaps both into place. On failure it restores the previous pair.
 */
using System.Diagnostics;
using System.IO;

namespace QuareNo;

internal static class UpdateApplier
{
    internal static async Task ApplyAndRestartAsync(string[] arguments)
    {
        // Requires exactly six entries, and entry 1 must parse as an int process id.
        if (arguments.Length != 6 || !int.TryParse(arguments[1], out int parentProcessId))
        {
            throw new InvalidDataException("The update installer arguments are invalid.");
        }

        string payloadDirectory = Path.GetFullPath(arguments[2]);
        string installDirectory = Path.GetFullPath(arguments[3]);
        // GetFileName drops any directory part, so "..\\x.exe" becomes "x.exe" and the restart
        // target stays inside the install directory.
        string executableName = Path.GetFileName(arguments[4]);
        string updateRoot = Path.GetFullPath(arguments[5]);
        if (!payloadDirectory.StartsWith(updateRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
            string.IsNullOrWhiteSpace(executableName))
        {
            throw new InvalidDataException("The update installer paths are invalid.");
        }

        // Wait only for the specific parent process this updater was started by.
        try
        {
            using var parent = Process.GetProcessById(parentProcessId);
            // GetProcessById throws ArgumentException when the process is gone. A timeout raises
            // TimeoutException, which is not caught, so a parent that stays running aborts the
            // update.
            await parent.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(30));
        }
        catch (ArgumentException)
        {
            // The launcher has already exited; a parent PID can later be reused by
            // another executable, so never terminate processes by executable name.
        }

        InstallStagedUpdate(payloadDirectory, installDirectory, executableName);
        string updatedExecutable = Path.Combine(installDirectory, executableName);
        // ArgumentList keeps the update root a single argument even when it contains spaces.
        var restart = new ProcessStartInfo
        {
            FileName = updatedExecutable,
            WorkingDirectory = installDirectory,
            UseShellExecute = true,
            ArgumentList = { "--updated", updateRoot }
        };
        // With shell execution, Start returns null when no new process was created.
        if (Process.Start(restart) is null)
        {
            throw new InvalidOperationException("The updated Zalmeza Client could not be restarted.");
        }
    }

    internal static void InstallStagedUpdate(string payloadDirectory, string installDirectory, string executableName)
    {
        // Normalized again because callers can reach this method without ApplyAndRestartAsync.
        payloadDirectory = Path.GetFullPath(payloadDirectory);
        installDirectory = Path.GetFullPath(installDirectory);
        executableName = Path.GetFileName(executableName);
        Directory.CreateDirectory(installDirectory);
        string payloadExecutable = Path.Combine(payloadDirectory, "Zalmeza Client.exe");
        if (!File.Exists(payloadExecutable))
        {
            // Accept the previous payload name for public asset transitions.
            payloadExecutable = Path.Combine(payloadDirectory, "Deaths Call.exe");
        }
        if (!File.Exists(payloadExecutable))
        {
            // Accept the original project name for already-signed rollback assets.
            payloadExecutable = Path.Combine(payloadDirectory, "QuareNo.exe");
        }
        string payloadMods = Path.Combine(payloadDirectory, "bundled-mods");
        // A usable payload needs an executable under one of the accepted names and a bundled-mods
        // folder holding at least one top-level .jar.
        if (!File.Exists(payloadExecutable) ||
            !Directory.Exists(payloadMods) ||
            Directory.GetFiles(payloadMods, "*.jar").Length == 0)
        {
            throw new InvalidDataException("The staged update is incomplete.");
        }

        // Only top-level files are counted, so folders such as bundled-mods don't count. Any
        // second file rejects the package.
        string[] payloadFiles = Directory.GetFiles(payloadDirectory, "*", SearchOption.TopDirectoryOnly);
        if (payloadFiles.Length != 1 ||
            !Path.GetFullPath(payloadFiles[0]).Equals(Path.GetFullPath(payloadExecutable), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The staged update is not a safe single-file launcher package.");
        }

        // A fresh GUID makes every staging and backup name unique to this run, so leftovers from
        // earlier runs cannot collide.
        string operationId = Guid.NewGuid().ToString("N");
        string destinationExecutable = Path.Combine(installDirectory, executableName);
        string destinationMods = Path.Combine(installDirectory, "bundled-mods");
        string incomingExecutable = Path.Combine(installDirectory, ".zalmeza-client-update-" + operationId + ".exe");
        string incomingMods = Path.Combine(installDirectory, ".zalmeza-client-mods-new-" + operationId);
        string oldExecutable = Path.Combine(installDirectory, ".zalmeza-client-exe-old-" + operationId + ".bak");
        string oldMods = Path.Combine(installDirectory, ".zalmeza-client-mods-old-" + operationId);
        // Staging inside the install directory keeps the later Directory.Move and File.Replace on
        // one volume. Both copies fail rather than overwrite existing entries.
        CopyDirectory(payloadMods, incomingMods);
        File.Copy(payloadExecutable, incomingExecutable, overwrite: false);

        // These flags record how far the swap got, so the catch block undoes only the steps that
        // finished.
        bool movedOldMods = false;
        bool placedNewMods = false;
        bool replacedExecutable = false;
        try
        {
            if (Directory.Exists(destinationMods))
            {
                Directory.Move(destinationMods, oldMods);
                movedOldMods = true;
            }
            Directory.Move(incomingMods, destinationMods);
            placedNewMods = true;
            if (File.Exists(destinationExecutable))
            {
                // The displaced executable is kept as the .bak backup so the catch block can put
                // it back.
                File.Replace(incomingExecutable, destinationExecutable, oldExecutable, ignoreMetadataErrors: true);
                replacedExecutable = true;
            }
            else
            {
                File.Move(incomingExecutable, destinationExecutable);
            }
            // Backups are removed only after both components are in place.
            UpdateService.TryDeleteDirectory(oldMods);
            TryDeleteFile(oldExecutable);
        }
        catch
        {
            // Restore the two complete top-level components rather than leaving a
            // newly placed jar tree paired with a different launcher executable.
            if (replacedExecutable && File.Exists(oldExecutable))
            {
                // Copy is used because the new executable now occupies the destination.
                File.Copy(oldExecutable, destinationExecutable, overwrite: true);
            }
            if (movedOldMods && Directory.Exists(oldMods))
            {
                UpdateService.TryDeleteDirectory(destinationMods);
                Directory.Move(oldMods, destinationMods);
            }
            else if (placedNewMods)
            {
                // When there was no earlier mods folder, the new one is simply removed.
                UpdateService.TryDeleteDirectory(destinationMods);
            }
            throw;
        }
        finally
        {
            // Runs on both success and failure. After a successful move these paths no longer
            // exist, so only staging copies that were never placed get removed.
            UpdateService.TryDeleteDirectory(incomingMods);
            if (File.Exists(incomingExecutable))
            {
                TryDeleteFile(incomingExecutable);
            }
        }
    }

    private static void TryDeleteFile(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Creates every folder first so empty ones are copied too. It then copies each file, failing
    /// if a destination file already exists.
    /// </summary>
    private static void CopyDirectory(string sourceDirectory, string destinationDirectory)
    {
        Directory.CreateDirectory(destinationDirectory);
        foreach (string directory in Directory.GetDirectories(sourceDirectory, "*", SearchOption.AllDirectories))
        {
            string relative = Path.GetRelativePath(sourceDirectory, directory);
            Directory.CreateDirectory(Path.Combine(destinationDirectory, relative));
        }
        foreach (string file in Directory.GetFiles(sourceDirectory, "*", SearchOption.AllDirectories))
        {
            string relative = Path.GetRelativePath(sourceDirectory, file);
            string destinationFile = Path.Combine(destinationDirectory, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(destinationFile)!);
            File.Copy(file, destinationFile, overwrite: false);
        }
    }
}
