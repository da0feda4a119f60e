/*
 * A WPF launcher window that signs in Microsoft accounts through CmlLib, installs either vanilla
 * or Fabric-based Minecraft per version, and starts the game process. On load it checks for a
 * client update, installing and closing when a download matches its approval, then refreshes the
 * version list from the Minecraft manifest. Play runs a fixed pipeline: installation credential
 * (client mode only), account authentication, mod sync, then a fast local start or a full install.
 * The busy flag, the two selection-suppression flags and the stored account-store error are shared
 * across every handler and gate what they may do. Settings are rewritten to JSON on each selection
 * change.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using CmlLib.Core;
using CmlLib.Core.Auth;
using CmlLib.Core.Auth.Microsoft;
using CmlLib.Core.Auth.Microsoft.Sessions;
using CmlLib.Core.ModLoaders.FabricMC;
using CmlLib.Core.ProcessBuilder;
using CmlLib.Core.VersionLoader;
using XboxAuthNet.Game.Accounts;
using Microsoft.VisualBasic.Devices;

namespace QuareNo;

public partial class MainWindow : Window
{
    /// <summary>
    /// The default version keeps the original single-folder layout, the shared mods manifest and a
    /// fixed installed-marker name; every other version gets isolated paths.
    /// </summary>
    private const string DefaultMinecraftVersion = "1.21.11";
    private const string FallbackFabricLoaderVersion = "0.19.3";
    private static readonly Uri MinecraftVersionManifestUri = new("https://piston-meta.mojang.com/mc/game/version_manifest_v2.json");
    /// <summary>
    /// Remote version data is filtered against this list, so the manifest can only remove or
    /// reorder these entries, never add new ones.
    /// </summary>
    private static readonly string[] FallbackMinecraftVersions =
    [
        "1.21.11", "1.21.10", "1.21.9", "1.21.8", "1.21.7", "1.21.6",
        "1.21.5", "1.21.4", "1.21.3", "1.21.2", "1.21.1"
    ];
    private static readonly string ClientDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuareNo");
    private static readonly string GameDirectory = Path.Combine(ClientDirectory, "game");
    private static readonly string AuthFile = Path.Combine(ClientDirectory, "auth", "accounts.bin");
    private static readonly string SettingsFile = Path.Combine(ClientDirectory, "settings.json");
    /// <summary>
    /// Only this file's existence is checked; it changes the update messages and ends the load
    /// routine early when an update is found but not approved.
    /// </summary>
    private static readonly string OwnerLocalBuildMarker = Path.Combine(ClientDirectory, "owner-local-build.no-updates");

    private readonly HttpClient _httpClient = new();
    private readonly UpdateService _updateService;
    private readonly JELoginHandler _loginHandler;
    private readonly SecureXboxGameAccountManager _accountManager;
    /// <summary>
    /// Set by the migration in the constructor, by RefreshAccountList or by LoadSettings, and never
    /// cleared here. Once set, EnsureAccountStorageReady makes every account action fail for the
    /// life of the window.
    /// </summary>
    private AccountStorageException? _accountStartupError;
    /// <summary>
    /// True from the start of a launch until the game exits or the launch fails, so a running game
    /// keeps every input disabled.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Raised while the account list is rebuilt so that the SelectionChanged events caused by Clear
    /// and Add do not reselect accounts or write settings.
    /// </summary>
    private bool _updatingAccountSelection;
    private bool _updatingVersionSelection;
    /// <summary>
    /// Starts as the default and is overwritten by LoadSettings only when the saved name passes
    /// IsSafeVersionName.
    /// </summary>
    private string _savedMinecraftVersion = DefaultMinecraftVersion;

    public MainWindow()
    {
        InitializeComponent();
        // RAM items must exist before LoadSettings runs, because the saved RAM value is applied by
        // matching an existing item's tag.
        PopulateRamOptions();
        Directory.CreateDirectory(ClientDirectory);
        InstallationCredentialStore.ImportPackagedCredential(AppContext.BaseDirectory);
        _updateService = new UpdateService(_httpClient);
        var accountStore = new ProtectedJsonFileStorage(AuthFile);
        try
        {
            // A migration failure is stored, not thrown, so the window still opens; account
            // actions then report it through EnsureAccountStorageReady.
            AccountStoreMigrator.Migrate(AuthFile, accountStore);
        }
        catch (AccountStorageException error)
        {
            _accountStartupError = error;
        }
        _accountManager = new SecureXboxGameAccountManager(
            accountStore,
            JEGameAccount.FromSessionStorage);
        _loginHandler = new JELoginHandlerBuilder()
            .WithAccountManager(_accountManager)
            .Build();
        // The fallback list is shown first so the window works offline; the network list replaces
        // it later in MainWindow_Loaded.
        PopulateMinecraftVersions(FallbackMinecraftVersions);
        // LoadSettings puts the saved account into the manager before RefreshAccountList reads
        // SelectedAccountId, so the saved account is reselected.
        LoadSettings();
        // PopulateMinecraftVersions ran before settings were read and so used the default, so the
        // saved version is applied here.
        SelectSavedMinecraftVersion();
        RefreshAccountList();
        Loaded += MainWindow_Loaded;
    }

    /// <summary>
    /// Update handling runs first, and any failure other than an approved-update install falls
    /// through to the version refresh and the final ready status.
    /// </summary>
    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        CancellationTokenSource? updateCheckTimeout = null;
        try
        {
            SetStatus("Checking for Zalmeza Client updates...", 0);
            updateCheckTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            // Only a timeout of this source matches the cancellation filter below; a timeout of
            // the separate approval token falls into the generic catch instead.
            var update = await _updateService.FindUpdateAsync(updateCheckTimeout.Token);
            if (update is not null)
            {
                using var approvalTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                var approval = await _updateService.ReadApprovalAsync(approvalTimeout.Token);
                // An update is downloaded only when the fetched approval matches it; otherwise the
                // client keeps running its current build.
                if (UpdateService.ApprovalMatches(update, approval))
                {
                    SetStatus($"Downloading Zalmeza Client {update.Version.ToString(3)}...", 3);
                    // Download progress maps onto 3 to 93; if the reported value is a 0-100
                    // percentage, 50 becomes 3 + 45 = 48, and SetStatus clamps anything past 100.
                    var progress = new Progress<double>(percent =>
                        SetStatus($"Downloading Zalmeza Client {update.Version.ToString(3)}...", 3 + percent * 0.90));
                    var prepared = await _updateService.DownloadAndPrepareAsync(update, approval!, progress);

                    SetStatus("Restarting to install the update...", 96);
                    // The installer is started and the window closes at once, so the version
                    // refresh and final status below never run on this path.
                    UpdateService.StartInstaller(prepared, approval!);
                    Close();
                    return;
                }

                if (File.Exists(OwnerLocalBuildMarker))
                {
                    SetStatus("Zalmeza Client is running the local build. Automatic client updates are disabled for this localhost workflow.", 0);
                    // Returning from inside the try still disposes the timeout in finally, but it
                    // skips the version refresh and leaves this message on screen.
                    return;
                }

                SetStatus("Zalmeza Client update awaits maintainer approval.", 0);
            }
        }
        catch (OperationCanceledException) when (updateCheckTimeout?.IsCancellationRequested == true)
        {
            SetStatus("Update check timed out. Continuing offline...", 0);
        }
        catch (UpdateException)
        {
            // With the local-build marker present, a failed update-source check is reported as
            // expected rather than as blocked.
            if (File.Exists(OwnerLocalBuildMarker))
            {
                SetStatus("Zalmeza Client is running the local build. Update-source verification is disabled for this localhost workflow.", 0);
            }
            else
            {
                SetStatus("Update was blocked by the integrity verifier. Continuing with the current signed/current install...", 0);
            }
        }
        catch (Exception)
        {
            SetStatus("Update check could not be completed. Continuing offline...", 0);
        }
        finally
        {
            // Disposed in finally because the early returns above leave the method without
            // reaching later code.
            updateCheckTimeout?.Dispose();
        }

        try
        {
            await RefreshMinecraftVersionsAsync();
        }
        catch (ArgumentException)
        {
            // Keep the built-in known list when a manifest entry is unsafe or malformed.
        }

        // Status text doubles as a ready prompt that names the current launch mode.
        SetStatus(LaunchButtonText(), 0);
    }

    /// <summary>
    /// Runs the whole launch pipeline under the busy flag; on success the flag is cleared only by
    /// the game's Exited handler, and on failure by the catch block.
    /// </summary>
    private async void PlayButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }

        // Normal Minecraft mode remains available even if the update source is temporarily unavailable.
        // Protected Client launches still require an installation credential below.
        var normalMinecraft = IsNormalMinecraftSelected();
        SetBusy(true);
        // Tracks whether authentication succeeded so the catch block can tell sign-in failures
        // from install or start failures.
        var authenticationComplete = false;
        try
        {
            string? installationToken = null;
            if (!normalMinecraft)
            {
                using var installationTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                // Fetched before any account or install work so a missing credential fails fast
                // with its own message.
                installationToken = await _updateService.EnsureInstallationCredentialAsync(installationTimeout.Token);
            }

            EnsureAccountStorageReady();

            // AccountSelectionException exists only to pick the 'add and select an account'
            // message in the catch block.
            var account = SelectedAccount() ?? throw new AccountSelectionException();
            SetStatus("Validating the selected Minecraft session...", 4);
            // The coordinator receives a normal authenticate call and a forced-refresh fallback;
            // the status text changes only if the fallback is used.
            var session = await AuthenticationCoordinator.AuthenticateForLaunchAsync(
                () => _loginHandler.Authenticate(account),
                async () =>
                {
                    SetStatus("Refreshing Microsoft, Xbox, and Minecraft tokens...", 6);
                    return await AuthenticationCoordinator.ForceRefreshAsync(_loginHandler, account);
                });
            authenticationComplete = true;
            // The authenticated profile ID becomes the stored selection and is also passed to
            // RefreshAccountList, so the list follows the account that actually signed in.
            _accountManager.SelectAccount(session.UUID);
            AccountText.Text = session.Username ?? "Signed in";
            var minecraftVersion = SelectedMinecraftVersion();
            var gameDirectory = GameDirectoryFor(minecraftVersion);
            var launchProfile = LaunchProfileSelector.Select(minecraftVersion, normalMinecraft);
            var installedMarker = InstalledMarkerFor(minecraftVersion, launchProfile.UsesFabric);
            // Settings are saved after authentication so a failed sign-in does not persist a
            // changed selection.
            SaveSettings();
            RefreshAccountList(session.UUID);

            SetStatus(normalMinecraft
                ? "Preparing normal Minecraft with no mods..."
                : HasBundledMods(minecraftVersion)
                ? "Preparing your private mod set..."
                : $"Preparing isolated Minecraft {minecraftVersion} compatibility profile...", 8);
            if (launchProfile.SyncBundledMods)
            {
                SyncBundledMods(minecraftVersion, gameDirectory);
            }

            var minecraftPath = new MinecraftPath(gameDirectory);
            var launchOptions = CreateLaunchOptions(session);
            Process game;
            // Fast path: both the installed marker and the version JSON must exist before the
            // launcher builds from local metadata only, without verifying files.
            if (File.Exists(installedMarker) && File.Exists(VersionProfilePath(gameDirectory, launchProfile.VersionName)))
            {
                try
                {
                    SetStatus("Starting from the local installation...", 75);
                    var localLauncher = CreateLocalLauncher(minecraftPath);
                    // A local-only launcher is used so an intact installation can start without
                    // fetching remote version metadata.
                    game = await localLauncher.BuildProcessAsync(launchProfile.VersionName, launchOptions);
                }
                catch (Exception ex) when (ex is IOException or InvalidOperationException or KeyNotFoundException or ArgumentException)
                {
                    // Repair a damaged local metadata/library set through CmlLib's verification path.
                    File.Delete(installedMarker);
                    // A new option object is built for the full install instead of reusing the one
                    // passed to the failed local build.
                    launchOptions = CreateLaunchOptions(session);
                    // Deleting the marker first means that if the repair also fails, the next
                    // launch takes the full install path again.
                    game = await InstallAndPrepareGame(minecraftVersion, gameDirectory, launchProfile, installedMarker, minecraftPath, launchOptions);
                }
            }
            else
            {
                game = await InstallAndPrepareGame(minecraftVersion, gameDirectory, launchProfile, installedMarker, minecraftPath, launchOptions);
            }

            if (!normalMinecraft)
            {
                if (string.IsNullOrWhiteSpace(installationToken))
                {
                    throw new InstallationAccessException("Zalmeza Client could not pass installation access to Minecraft.");
                }

                // The credential is added to the process start info before Start, which is the
                // last point at which it can take effect.
                MinecraftInstallationAccess.Attach(game.StartInfo, installationToken);
            }
            game.EnableRaisingEvents = true;
            // Subscribed before Start so that even an immediate exit is seen; Dispatcher.Invoke is
            // needed because Exited is raised off the UI thread.
            game.Exited += (_, _) => Dispatcher.Invoke(() =>
            {
                SetStatus("Minecraft closed. Ready.", 0);
                SetBusy(false);
            });

            SetStatus(normalMinecraft ? "Starting normal Minecraft..." : "Starting Zalmeza Client...", 95);
            game.Start();
            SetStatus("Minecraft is running.", 100);
            WindowState = WindowState.Minimized;
        }
        catch (Exception ex)
        {
            // Busy is reset here rather than in finally, because on success it must stay set until
            // the game exits.
            SetStatus(normalMinecraft
                ? "Could not start normal Minecraft."
                : "Could not start Zalmeza Client.", 0);
            // Message precedence: installation errors show their own text, a missing account gets
            // a fixed prompt, and other errors are classified by whether authentication finished.
            MessageBox.Show(ex is InstallationAccessException
                ? ex.Message
                : ex is AccountSelectionException
                ? "Add and select a Microsoft account before launching."
                : authenticationComplete
                    ? FriendlyLaunchError(ex)
                    : AuthenticationFailure.FriendlyMessage(ex),
                "Zalmeza Client", MessageBoxButton.OK, MessageBoxImage.Error);
            SetBusy(false);
        }
    }

    /// <summary>
    /// Installs Fabric into the version profile when needed, lets CmlLib install or repair all
    /// files and Java, and writes the installed marker only after that succeeds.
    /// </summary>
    private async Task<Process> InstallAndPrepareGame(
        string minecraftVersion,
        string gameDirectory,
        LaunchProfile launchProfile,
        string installedMarker,
        MinecraftPath minecraftPath,
        MLaunchOption launchOptions)
    {
        // Fabric is installed only when the profile JSON is absent; an existing profile is reused
        // and repaired by the launcher below.
        if (launchProfile.UsesFabric && !File.Exists(VersionProfilePath(gameDirectory, launchProfile.VersionName)))
        {
            var loaderVersion = await ResolveFabricLoaderVersionAsync(minecraftVersion);
            var installer = new FabricInstaller(_httpClient);
            SetStatus($"Preparing Fabric {loaderVersion} for Minecraft {minecraftVersion}...", 12);
            await installer.Install(minecraftVersion, loaderVersion, minecraftPath, launchProfile.VersionName);
        }

        var launcher = new MinecraftLauncher(minecraftPath);
        AttachProgress(launcher);
        SetStatus(launchProfile.UsesFabric
            ? "Installing or repairing Minecraft and Java..."
            : "Installing or repairing normal Minecraft and Java...", 15);
        // This call installs or verifies every file of the profile before building the process, so
        // it also works as the repair path.
        var game = await launcher.InstallAndBuildProcessAsync(launchProfile.VersionName, launchOptions);
        // Only the marker's existence is checked elsewhere; the UTC timestamp is informational.
        File.WriteAllText(installedMarker, DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        return game;
    }

    /// <summary>
    /// Both handlers marshal to the UI thread and map progress into the 15-85 band left between the
    /// Fabric step and the start step.
    /// </summary>
    private void AttachProgress(MinecraftLauncher launcher)
    {
        launcher.FileProgressChanged += (_, progress) => Dispatcher.Invoke(() =>
        {
            // File progress sets the bar directly, for example 35 of 70 tasks gives 15 + 35 = 50;
            // with no known task count the current value is kept.
            var percent = progress.TotalTasks <= 0 ? DownloadProgress.Value : 15 + (70.0 * progress.ProgressedTasks / progress.TotalTasks);
            var name = string.IsNullOrWhiteSpace(progress.Name) ? "game files" : Path.GetFileName(progress.Name);
            SetStatus($"Installing {name}...", percent);
        });
        launcher.ByteProgressChanged += (_, progress) => Dispatcher.Invoke(() =>
        {
            if (progress.TotalBytes > 0)
            {
                // Byte progress can only move the bar forward, so byte events never pull back
                // progress set by file events.
                DownloadProgress.Value = Math.Max(DownloadProgress.Value, 15 + (70.0 * progress.ToRatio()));
            }
        });
    }

    /// <summary>
    /// The local JSON loader reads only version files already on disk, so a missing or damaged
    /// profile surfaces as one of the exceptions PlayButton_Click catches.
    /// </summary>
    private static MinecraftLauncher CreateLocalLauncher(MinecraftPath minecraftPath)
    {
        var parameters = MinecraftLauncherParameters.CreateDefault(minecraftPath);
        parameters.VersionLoader = new LocalJsonVersionLoader(minecraftPath);
        return new MinecraftLauncher(parameters);
    }

    /// <summary>
    /// Maximum RAM comes from the combo box, with a 4096 MB fallback when no item is selected,
    /// while the minimum and window size are fixed.
    /// </summary>
    private MLaunchOption CreateLaunchOptions(MSession session)
    {
        return new MLaunchOption
        {
            Session = session,
            MaximumRamMb = SelectedRamMb(),
            MinimumRamMb = 1024,
            ScreenWidth = 1280,
            ScreenHeight = 720,
            GameLauncherName = "Zalmeza Client",
            GameLauncherVersion = UpdateService.CurrentVersion.ToString(3)
        };
    }

    private static string VersionProfilePath(string gameDirectory, string profileName)
    {
        // For profile "p" this gives <gameDirectory>/versions/p/p.json, the profile file whose
        // existence decides between the fast path and Fabric installation.
        return Path.Combine(gameDirectory, "versions", profileName, profileName + ".json");
    }

    private async void SignOutButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }

        SetBusy(true);
        try
        {
            EnsureAccountStorageReady();
            var account = SelectedAccount() ?? throw new InvalidOperationException("Select an account to sign out.");
            // The identifier is captured before sign-out, then used to remove the entry from the
            // account manager.
            var identifier = account.Identifier;
            await _loginHandler.Signout(account);
            _accountManager.RemoveAccount(identifier);
            RefreshAccountList();
            SaveSettings();
            SetStatus("Signed out of that account and cleared its local tokens.", 0);
        }
        catch (Exception ex)
        {
            MessageBox.Show(AuthenticationFailure.FriendlyMessage(ex), "Zalmeza Client", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Adds an account through interactive sign-in and stores it only if a profile ID comes back.
    /// </summary>
    private async void AddAccountButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }

        SetBusy(true);
        IXboxGameAccount? transientAccount = null;
        try
        {
            EnsureAccountStorageReady();
            SetStatus("Opening Microsoft sign-in...", 3);
            // CmlLib generates fresh PKCE material during interactive authentication. Use a
            // transient account until the sign-in succeeds, so cancellation cannot leave a
            // ticketless orphan in the persisted account store.
            transientAccount = _accountManager.NewAccount();
            // ConfigureAwait(true) keeps the continuation on the UI thread, which the following
            // control updates require.
            var session = await _loginHandler.AuthenticateInteractively(transientAccount).ConfigureAwait(true);
            // A session without a UUID cannot be selected by identifier later, so it is treated as
            // a failed sign-in.
            if (string.IsNullOrWhiteSpace(session.UUID))
            {
                throw new InvalidOperationException("Microsoft returned a Minecraft session without a profile ID.");
            }
            _accountManager.SelectAccount(session.UUID);
            RefreshAccountList(session.UUID);
            SaveSettings();
            SetStatus($"Added {session.Username} and selected it.", 0);
        }
        catch (Exception ex)
        {
            if (transientAccount is not null)
            {
                // Discarding on any failure, including a missing UUID after sign-in, keeps a
                // partial account out of the list.
                _accountManager.DiscardTransientAccount(transientAccount);
            }
            MessageBox.Show(AuthenticationFailure.FriendlyMessage(ex), "Zalmeza Client", MessageBoxButton.OK, MessageBoxImage.Warning);
            SetStatus("Account was not added.", 0);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void SwitchAccountButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }

        try
        {
            EnsureAccountStorageReady();
            // Fails when nothing is selected and also when the manager rejects the identifier,
            // returning false.
            if (AccountBox.SelectedItem is not AccountListItem account || !_accountManager.SelectAccount(account.Identifier))
            {
                throw new InvalidOperationException("Select an account first.");
            }

            AccountText.Text = account.Username;
            SaveSettings();
            SetStatus($"{account.Username} will be used for the next launch.", 0);
        }
        catch (Exception ex)
        {
            // Storage errors get the friendly text; the other errors come from this method and
            // already carry readable messages.
            MessageBox.Show(ex is AccountStorageException ? AuthenticationFailure.FriendlyMessage(ex) : ex.Message,
                "Zalmeza Client", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// Selection changes persist immediately, except during list rebuilds where the flag suppresses
    /// them.
    /// </summary>
    private void AccountBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_updatingAccountSelection
            || AccountBox.SelectedItem is not AccountListItem account)
        {
            return;
        }

        _accountManager.SelectAccount(account.Identifier);
        AccountText.Text = account.Username;
        SaveSettings();
    }

    private void RemoveAccountButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || AccountBox.SelectedItem is not AccountListItem account)
        {
            return;
        }

        // Removal uses only the local account manager, with no Microsoft sign-out call, unlike
        // SignOutButton_Click.
        if (MessageBox.Show($"Remove {account.Username} from this PC? This clears only Zalmeza Client's saved sign-in.",
                "Remove account", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            EnsureAccountStorageReady();
            _accountManager.RemoveAccount(account.Identifier);
            RefreshAccountList();
            SaveSettings();
            SetStatus($"Removed {account.Username} from Zalmeza Client.", 0);
        }
        catch (Exception ex)
        {
            MessageBox.Show(AuthenticationFailure.FriendlyMessage(ex), "Zalmeza Client", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Opens the game folder of the selected version, creating it first so Explorer has an existing
    /// path; the quotes keep paths with spaces whole.
    /// </summary>
    private void FolderButton_Click(object sender, RoutedEventArgs e)
    {
        var gameDirectory = GameDirectoryFor(SelectedMinecraftVersion());
        Directory.CreateDirectory(gameDirectory);
        Process.Start(new ProcessStartInfo
        {
            FileName = "explorer.exe",
            Arguments = $"\"{gameDirectory}\"",
            UseShellExecute = true
        });
    }

    /// <summary>
    /// Copies the version's bundled mods into its mods folder; the source may be null when no
    /// bundle exists for that version and is passed through unchanged.
    /// </summary>
    private static void SyncBundledMods(string minecraftVersion, string gameDirectory)
    {
        var sourceDirectory = BundledModsDirectoryFor(minecraftVersion);
        var targetDirectory = Path.Combine(gameDirectory, "mods");
        // Keep the original sidecar path for the default installation so an upgrade can still
        // remove/replace mods materialized by an older Zalmeza Client release. Other Minecraft
        // profiles use isolated folders and therefore keep isolated managed-file metadata too.
        var manifestPath = string.Equals(minecraftVersion, DefaultMinecraftVersion, StringComparison.Ordinal)
            ? Path.Combine(ClientDirectory, "managed-mods.json")
            : Path.Combine(gameDirectory, ".ellaza-managed-mods.json");
        // The manifest path chosen above lets the synchronizer track which files in the mods
        // folder it manages, separately for each game directory.
        BundledModsSynchronizer.Sync(sourceDirectory, targetDirectory, manifestPath);
    }

    /// <summary>
    /// Disables every input, including the version, RAM and mode selectors, so nothing used by an
    /// ongoing launch can change under it.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _busy = busy;
        PlayButton.IsEnabled = !busy;
        SignOutButton.IsEnabled = !busy;
        AddAccountButton.IsEnabled = !busy;
        SwitchAccountButton.IsEnabled = !busy;
        RemoveAccountButton.IsEnabled = !busy;
        AccountBox.IsEnabled = !busy;
        VersionBox.IsEnabled = !busy;
        RamBox.IsEnabled = !busy;
        NormalMinecraftToggle.IsEnabled = !busy;
        PlayButton.Content = busy ? "WORKING..." : LaunchButtonText();
    }

    /// <summary>
    /// Offers RAM sizes in 2 GB steps up to physical memory minus 2 GB, with at least 2 GB. For 17
    /// GB the items are 2, 4 … 14 and then 15 (MAX); with 16 GB they stop at 14 (MAX).
    /// </summary>
    private void PopulateRamOptions()
    {
        var totalGb = 8;
        try
        {
            var totalMemory = new ComputerInfo().TotalPhysicalMemory;
            // Bytes are divided by 2^30 and rounded, so 15.6 GiB reported counts as 16.
            totalGb = Math.Max(2, (int)Math.Round(totalMemory / 1073741824d, MidpointRounding.AwayFromZero));
        }
        catch
        {
            // Use a conservative default if the OS blocks memory detection.
        }
        var maximumPhysicalGb = Math.Max(2, totalGb - 2);
        for (var gigabytes = 2; gigabytes <= maximumPhysicalGb; gigabytes += 2)
        {
            RamBox.Items.Add(new ComboBoxItem
            {
                Content = gigabytes == maximumPhysicalGb ? $"{gigabytes} GB (MAX)" : $"{gigabytes} GB",
                Tag = gigabytes * 1024
            });
        }

        // Only an odd maximum needs the extra item, because the loop reaches an even maximum
        // itself and labels it MAX.
        if (maximumPhysicalGb % 2 != 0)
        {
            // Include the exact maximum when it is odd, for example 15 on 16 GB.
            RamBox.Items.Add(new ComboBoxItem
            {
                Content = $"{maximumPhysicalGb} GB (MAX)",
                Tag = maximumPhysicalGb * 1024
            });
        }

        // New installations should start at the recommended 8 GB when the machine can spare it.
        // On smaller supported PCs this still selects the largest safe physical-memory option.
        var preferredMb = Math.Min(8, maximumPhysicalGb) * 1024;
        // Picks the largest item not above the preference: with a 14 GB maximum that is 8192 MB,
        // and with a 2 GB maximum it is 2048 MB.
        RamBox.SelectedItem = RamBox.Items.OfType<ComboBoxItem>()
            .LastOrDefault(item => Convert.ToInt32(item.Tag, CultureInfo.InvariantCulture) <= preferredMb)
            ?? RamBox.Items[0];
    }

    private void SetStatus(string message, double progress)
    {
        StatusText.Text = message;
        // Clamping lets callers pass raw progress arithmetic without range checks.
        DownloadProgress.Value = Math.Clamp(progress, 0, 100);
    }

    private int SelectedRamMb()
    {
        // Tags are stored as ints but compared as strings, so parsing the text form accepts
        // either.
        if (RamBox.SelectedItem is ComboBoxItem item &&
            int.TryParse(item.Tag?.ToString(), CultureInfo.InvariantCulture, out var mb))
        {
            return mb;
        }
        return 4096;
    }

    private string SelectedMinecraftVersion()
    {
        return VersionBox.SelectedItem is GameVersionItem item ? item.Version : DefaultMinecraftVersion;
    }

    /// <summary>
    /// Ignores the events that PopulateMinecraftVersions and SelectSavedMinecraftVersion cause
    /// while rebuilding or restoring the list.
    /// </summary>
    private void VersionBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_updatingVersionSelection)
        {
            return;
        }

        UpdateVersionStatus();
        SaveSettings();
    }

    private void NormalMinecraftToggle_Changed(object sender, RoutedEventArgs e)
    {
        // WPF can raise this while the window is still being constructed and settings are
        // being applied. Ignore every change that happens before the window has loaded.
        if (!IsLoaded)
        {
            return;
        }

        UpdateVersionStatus();
        SaveSettings();
    }

    private bool IsNormalMinecraftSelected()
    {
        return NormalMinecraftToggle.IsChecked == true;
    }

    private string LaunchButtonText()
    {
        return IsNormalMinecraftSelected() ? "PLAY NORMAL MINECRAFT" : "LOAD ZALMEZA CLIENT";
    }

    /// <summary>
    /// Rebuilds the version list while keeping the current selection if present, otherwise the
    /// saved version, then the default, then the first entry.
    /// </summary>
    private void PopulateMinecraftVersions(IEnumerable<string> versions)
    {
        var selectedVersion = (VersionBox.SelectedItem as GameVersionItem)?.Version ?? _savedMinecraftVersion;
        // Clearing the items raises SelectionChanged, and without this flag that would save the
        // default version over the user's choice.
        _updatingVersionSelection = true;
        try
        {
            VersionBox.Items.Clear();
            foreach (var version in versions.Distinct(StringComparer.Ordinal))
            {
                // Each item probes the bundled-mods folder once so its label can show whether a
                // mod set ships for that version.
                VersionBox.Items.Add(new GameVersionItem(version, HasBundledMods(version)));
            }

            VersionBox.SelectedItem = VersionBox.Items.OfType<GameVersionItem>()
                .FirstOrDefault(item => string.Equals(item.Version, selectedVersion, StringComparison.Ordinal))
                ?? VersionBox.Items.OfType<GameVersionItem>()
                    .FirstOrDefault(item => string.Equals(item.Version, DefaultMinecraftVersion, StringComparison.Ordinal))
                ?? VersionBox.Items.OfType<GameVersionItem>().FirstOrDefault();
        }
        finally
        {
            _updatingVersionSelection = false;
        }

        // Called once after the flag drops, because the suppressed handler skipped the status
        // refresh.
        UpdateVersionStatus();
    }

    private void SelectSavedMinecraftVersion()
    {
        _updatingVersionSelection = true;
        try
        {
            var saved = VersionBox.Items.OfType<GameVersionItem>()
                .FirstOrDefault(item => string.Equals(item.Version, _savedMinecraftVersion, StringComparison.Ordinal));
            // If the saved version is not in the list, the current selection is left as it is.
            if (saved is not null)
            {
                VersionBox.SelectedItem = saved;
            }
        }
        finally
        {
            _updatingVersionSelection = false;
        }

        UpdateVersionStatus();
    }

    /// <summary>
    /// Text priority: normal mode wins, then a bundled mod set, otherwise the version runs as an
    /// isolated Fabric profile.
    /// </summary>
    private void UpdateVersionStatus()
    {
        var version = SelectedMinecraftVersion();
        VersionStatusText.Text = IsNormalMinecraftSelected()
            ? $"Minecraft {version}  /  Normal Minecraft (no mods)"
            : HasBundledMods(version)
            ? $"Minecraft {version}  /  Zalmeza Client included"
            : $"Minecraft {version}  /  Isolated Fabric compatibility";
        // While busy, the Play button keeps its 'WORKING...' label.
        if (!_busy)
        {
            PlayButton.Content = LaunchButtonText();
        }
    }

    /// <summary>
    /// Reads the Minecraft version manifest and keeps releases that appear in the fallback list, in
    /// manifest order.
    /// </summary>
    private async Task RefreshMinecraftVersionsAsync()
    {
        using var remoteTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(8));
        try
        {
            using var response = await _httpClient.GetAsync(MinecraftVersionManifestUri, remoteTimeout.Token);
            response.EnsureSuccessStatusCode();
            await using var stream = await response.Content.ReadAsStreamAsync(remoteTimeout.Token);
            using var document = await JsonDocument.ParseAsync(stream, cancellationToken: remoteTimeout.Token);
            var versions = new List<string>();
            var foundOldestRelease = false;
            foreach (var entry in document.RootElement.GetProperty("versions").EnumerateArray())
            {
                if (!string.Equals(entry.GetProperty("type").GetString(), "release", StringComparison.Ordinal))
                {
                    continue;
                }

                var version = entry.GetProperty("id").GetString();
                if (IsSafeVersionName(version) &&
                    FallbackMinecraftVersions.Contains(version, StringComparer.Ordinal))
                {
                    versions.Add(version!);
                    // The loop stops at the oldest known release; reaching it is the only proof
                    // that the list was read far enough to be complete.
                    if (string.Equals(version, "1.21.1", StringComparison.Ordinal))
                    {
                        foundOldestRelease = true;
                        break;
                    }
                }
            }

            // A truncated or unexpected response must not shrink the version list.
            if (foundOldestRelease && versions.Count > 0)
            {
                PopulateMinecraftVersions(versions);
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException or KeyNotFoundException)
        {
            // Keep the built-in version list if Mojang metadata is unavailable.
        }
    }

    /// <summary>
    /// Returns the first stable loader reported for the version, otherwise the first named loader,
    /// otherwise the fallback. For entries [A unstable, B stable] it returns B; for [A unstable] it
    /// returns A; an empty array gives the fallback.
    /// </summary>
    private async Task<string> ResolveFabricLoaderVersionAsync(string minecraftVersion)
    {
        // The version is escaped because it becomes one path segment of the request URI.
        var requestUri = "https://meta.fabricmc.net/v2/versions/loader/" + Uri.EscapeDataString(minecraftVersion);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        try
        {
            using var response = await _httpClient.GetAsync(requestUri, timeout.Token);
            response.EnsureSuccessStatusCode();
            await using var stream = await response.Content.ReadAsStreamAsync(timeout.Token);
            using var document = await JsonDocument.ParseAsync(stream, cancellationToken: timeout.Token);
            string? firstCompatible = null;
            foreach (var entry in document.RootElement.EnumerateArray())
            {
                var loader = entry.GetProperty("loader");
                var version = loader.GetProperty("version").GetString();
                if (string.IsNullOrWhiteSpace(version))
                {
                    continue;
                }
                firstCompatible ??= version;
                if (loader.GetProperty("stable").GetBoolean())
                {
                    return version;
                }
            }
            if (!string.IsNullOrWhiteSpace(firstCompatible))
            {
                return firstCompatible;
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException
            or InvalidOperationException or KeyNotFoundException)
        {
            // Some Minecraft versions may not yet have Fabric metadata.
            // They then fall back to the validated Fabric loader version.
        }

        return FallbackFabricLoaderVersion;
    }

    /// <summary>
    /// Accepts at most 32 letters, digits, dots and hyphens, so "1.21.5" passes and "../x" fails;
    /// passing values contain no path separators and can be used in file and folder names.
    /// </summary>
    private static bool IsSafeVersionName(string? version)
    {
        return !string.IsNullOrWhiteSpace(version) &&
               version.Length <= 32 &&
               System.Text.RegularExpressions.Regex.IsMatch(version, @"^[0-9A-Za-z.-]+$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// For example "1.21.5" maps to &lt;client&gt;/game-versions/1.21.5, while the default version
    /// keeps &lt;client&gt;/game.
    /// </summary>
    private static string GameDirectoryFor(string minecraftVersion)
    {
        // Keep the exact single-version layout used by existing installations.
        return string.Equals(minecraftVersion, DefaultMinecraftVersion, StringComparison.Ordinal)
            ? GameDirectory
            : Path.Combine(ClientDirectory, "game-versions", minecraftVersion);
    }

    /// <summary>
    /// Marker names keep vanilla and Fabric installs of one version apart: "1.21.5" gives
    /// installed-1.21.5-vanilla.ok or installed-1.21.5.ok.
    /// </summary>
    private static string InstalledMarkerFor(string minecraftVersion, bool usesFabric)
    {
        if (!usesFabric)
        {
            // The vanilla profile has no Fabric loader dependency, so its marker records only
            // the Minecraft version.
            return Path.Combine(ClientDirectory, "installed-" + minecraftVersion + "-vanilla.ok");
        }

        // The default Fabric marker name is fixed, built from the default Minecraft version and
        // the fallback loader version.
        return string.Equals(minecraftVersion, DefaultMinecraftVersion, StringComparison.Ordinal)
            ? Path.Combine(ClientDirectory, "installed-1.21.11-0.19.3.ok")
            : Path.Combine(ClientDirectory, "installed-" + minecraftVersion + ".ok");
    }

    /// <summary>
    /// Looks under the bundled-mods folder next to the executable and returns null when no mod set
    /// matches the version.
    /// </summary>
    private static string? BundledModsDirectoryFor(string minecraftVersion)
    {
        return BundledModsResolver.FindSourceDirectory(
            Path.Combine(AppContext.BaseDirectory, "bundled-mods"),
            minecraftVersion,
            DefaultMinecraftVersion);
    }

    /// <summary>
    /// Probes the file system on every call; the version list and status text call it repeatedly.
    /// </summary>
    private static bool HasBundledMods(string minecraftVersion)
    {
        return BundledModsDirectoryFor(minecraftVersion) is not null;
    }

    private IXboxGameAccount? SelectedAccount()
    {
        // Resolves the live account object from the manager, so a list item whose account no
        // longer exists yields null.
        return AccountBox.SelectedItem is AccountListItem item
            && _accountManager.GetAccounts().TryGetAccount(item.Identifier, out var account)
            ? account
            : null;
    }

    /// <summary>
    /// Selection preference is the identifier passed in, then the manager's stored selection, then
    /// what the box showed before it was cleared.
    /// </summary>
    private void RefreshAccountList(string? preferredIdentifier = null)
    {
        _updatingAccountSelection = true;
        try
        {
            var selectedIdentifier = preferredIdentifier
                ?? _accountManager.SelectedAccountId
                ?? (AccountBox.SelectedItem as AccountListItem)?.Identifier;
            AccountBox.Items.Clear();
            // With a stored storage error the list stays empty and the error is shown; the early
            // return still resets the flag in finally.
            if (_accountStartupError is not null)
            {
                AccountText.Text = "Account store needs attention";
                SetStatus(AuthenticationFailure.FriendlyMessage(_accountStartupError), 0);
                return;
            }

            foreach (var account in _accountManager.GetAccounts().OfType<JEGameAccount>())
            {
                // Accounts without an identifier or username are left out, as they could be
                // neither selected nor labelled.
                if (!string.IsNullOrWhiteSpace(account.Identifier) &&
                    !string.IsNullOrWhiteSpace(account.Profile?.Username))
                {
                    AccountBox.Items.Add(new AccountListItem(account.Identifier, account.Profile.Username));
                }
            }

            var selected = AccountBox.Items.OfType<AccountListItem>().FirstOrDefault(account =>
                string.Equals(account.Identifier, selectedIdentifier, StringComparison.Ordinal))
                ?? AccountBox.Items.OfType<AccountListItem>().FirstOrDefault();
            if (selected is not null)
            {
                AccountBox.SelectedItem = selected;
                // The manager is kept in step with the box, so the fallback to the first account
                // also becomes the stored selection.
                _accountManager.SelectAccount(selected.Identifier);
                AccountText.Text = selected.Username;
            }
            else
            {
                AccountText.Text = "No account added";
            }
        }
        catch (AccountStorageException error)
        {
            _accountStartupError = error;
            AccountText.Text = "Account store needs attention";
            SetStatus(AuthenticationFailure.FriendlyMessage(error), 0);
        }
        finally
        {
            _updatingAccountSelection = false;
        }
    }

    /// <summary>
    /// Applies saved settings during construction. A missing, null or corrupt file leaves the
    /// defaults, and any field that matches nothing is ignored.
    /// </summary>
    private void LoadSettings()
    {
        try
        {
            if (!File.Exists(SettingsFile))
            {
                return;
            }
            var settings = JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(SettingsFile));
            if (settings is null)
            {
                return;
            }

            // An unmatched RAM value, including 0 from a file without that field, leaves the
            // preselected item in place.
            for (var index = 0; index < RamBox.Items.Count; index++)
            {
                if (RamBox.Items[index] is ComboBoxItem item &&
                    item.Tag?.ToString() == settings.MaximumRamMb.ToString(CultureInfo.InvariantCulture))
                {
                    RamBox.SelectedIndex = index;
                    break;
                }
            }

            if (!string.IsNullOrWhiteSpace(settings.SelectedAccountId))
            {
                _accountManager.SelectAccount(settings.SelectedAccountId);
            }

            if (IsSafeVersionName(settings.MinecraftVersion))
            {
                _savedMinecraftVersion = settings.MinecraftVersion!;
            }
            // Setting this before load is harmless because the toggle handler returns until
            // IsLoaded is true.
            NormalMinecraftToggle.IsChecked = settings.NormalMinecraft;
        }
        catch (JsonException)
        {
            // Ignore corrupt settings without blocking launch.
        }
        catch (AccountStorageException error)
        {
            _accountStartupError = error;
        }
    }

    /// <summary>
    /// Overwrites the whole file on every change with the current state of the controls; no account
    /// selected is saved as a null identifier.
    /// </summary>
    private void SaveSettings()
    {
        Directory.CreateDirectory(ClientDirectory);
        var selectedAccount = AccountBox.SelectedItem as AccountListItem;
        var settings = new LauncherSettings(
            SelectedRamMb(),
            selectedAccount?.Identifier,
            SelectedMinecraftVersion(),
            IsNormalMinecraftSelected());
        File.WriteAllText(SettingsFile, JsonSerializer.Serialize(settings));
    }

    /// <summary>
    /// Rethrows the stored storage exception so each account action reports it through its own
    /// catch block.
    /// </summary>
    private void EnsureAccountStorageReady()
    {
        if (_accountStartupError is not null)
        {
            throw _accountStartupError;
        }
    }

    private static string FriendlyLaunchError(Exception exception)
    {
        // CmlLib exceptions may include local paths or server/process details, so users
        // get a short actionable message instead.
        var root = exception.GetBaseException();
        // Order matters: DirectoryNotFoundException derives from IOException and would otherwise
        // get the generic file message.
        return root switch
        {
            DirectoryNotFoundException => "The Zalmeza Client mod bundle is missing. Reinstall this launcher build.",
            UnauthorizedAccessException => "Zalmeza Client could not access its game files. Close Minecraft and check folder permissions.",
            IOException => "Zalmeza Client could not update a required game file. Close Minecraft and try again.",
            System.ComponentModel.Win32Exception => "Java or Minecraft could not be started. Zalmeza Client may need to repair the Java runtime.",
            _ => "Minecraft could not be prepared or started. Try again; if it continues, reinstall the local client build."
        };
    }

    /// <summary>
    /// Default parameter values let System.Text.Json read files missing the later fields; a missing
    /// RAM value becomes 0.
    /// </summary>
    private sealed record LauncherSettings(
        int MaximumRamMb,
        string? SelectedAccountId = null,
        string? MinecraftVersion = DefaultMinecraftVersion,
        bool NormalMinecraft = false);

    private sealed class AccountSelectionException : Exception
    {
    }

    /// <summary>
    /// ToString supplies the text the combo box shows.
    /// </summary>
    private sealed record AccountListItem(string Identifier, string Username)
    {
        public override string ToString() => Username;
    }

    private sealed record GameVersionItem(string Version, bool HasBundledMods)
    {
        /// <summary>
        /// Versions with a bundled mod set get a suffix in the combo box label.
        /// </summary>
        public override string ToString() => HasBundledMods ? $"{Version}  (ZALMEZA CLIENT)" : Version;
    }
}
