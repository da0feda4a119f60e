// Stand-in for CmlLib.Core's installer and launcher, which no registry here serves.
// Minecraft, Java, Fabric's metadata server and their downloads are not rebuilt and nothing is downloaded:
// "installing" writes the version profile, and the launch builds the java process from it.
using System.Diagnostics;
using System.Text.Json.Nodes;
using CmlLib.Core.ProcessBuilder;
using CmlLib.Core.VersionLoader;

namespace CmlLib.Core
{
    public sealed class MinecraftPath
    {
        public MinecraftPath(string basePath) => BasePath = Path.GetFullPath(basePath);

        internal string BasePath { get; }

        internal string VersionProfile(string versionName) =>
            Path.Combine(BasePath, "versions", versionName, versionName + ".json");
    }

    public sealed class MinecraftLauncherParameters
    {
        private MinecraftLauncherParameters(MinecraftPath path)
        {
            MinecraftPath = path;
            VersionLoader = new LocalJsonVersionLoader(path);
        }

        public static MinecraftLauncherParameters CreateDefault(MinecraftPath path) => new(path);

        internal MinecraftPath MinecraftPath { get; }

        public LocalJsonVersionLoader VersionLoader { get; set; }
    }

    public readonly record struct FileProgress(string Name, int ProgressedTasks, int TotalTasks);

    public readonly record struct ByteProgress(long ProgressedBytes, long TotalBytes)
    {
        public double ToRatio() => TotalBytes <= 0 ? 0 : (double)ProgressedBytes / TotalBytes;
    }

    public sealed class MinecraftLauncher
    {
        private readonly MinecraftLauncherParameters _parameters;

        public MinecraftLauncher(MinecraftPath path) : this(MinecraftLauncherParameters.CreateDefault(path))
        {
        }

        public MinecraftLauncher(MinecraftLauncherParameters parameters) => _parameters = parameters;

        public event EventHandler<FileProgress>? FileProgressChanged;

        public event EventHandler<ByteProgress>? ByteProgressChanged;

        public async Task<Process> InstallAndBuildProcessAsync(string versionName, MLaunchOption option)
        {
            var profilePath = _parameters.MinecraftPath.VersionProfile(versionName);
            if (!File.Exists(profilePath))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(profilePath)!);
                var profile = new JsonObject
                {
                    ["id"] = versionName,
                    ["type"] = "release",
                    ["mainClass"] = "net.minecraft.client.main.Main"
                };
                await File.WriteAllTextAsync(profilePath, profile.ToJsonString());
                FileProgressChanged?.Invoke(this, new FileProgress(profilePath, 1, 1));
            }

            return await BuildProcessAsync(versionName, option);
        }

        public async Task<Process> BuildProcessAsync(string versionName, MLaunchOption option)
        {
            // The profile is used as raw JSON and its inheritsFrom is never followed, so a Fabric
            // profile launches with only its own main class and none of the parent's libraries,
            // unlike CmlLib, which merges the parent version into the child.
            var profile = await _parameters.VersionLoader.GetVersionAsync(versionName);
            var mainClass = profile["mainClass"]?.GetValue<string>()
                ?? throw new InvalidOperationException($"The version profile {versionName} has no main class.");
            var session = option.Session ?? throw new InvalidOperationException("A session is required to launch.");
            var gameDirectory = _parameters.MinecraftPath.BasePath;
            // The command runs whichever java is found on PATH and passes no classpath, natives or
            // asset arguments, while CmlLib resolves or installs a Java runtime and puts the
            // version's libraries on the classpath.
            var startInfo = new ProcessStartInfo("java")
            {
                WorkingDirectory = gameDirectory,
                UseShellExecute = false,
                ArgumentList =
                {
                    $"-Xmx{option.MaximumRamMb}m", $"-Xms{option.MinimumRamMb}m",
                    $"-Dminecraft.launcher.brand={option.GameLauncherName}",
                    $"-Dminecraft.launcher.version={option.GameLauncherVersion}",
                    mainClass,
                    "--username", session.Username ?? "", "--uuid", session.UUID, "--accessToken", session.AccessToken,
                    "--version", versionName, "--gameDir", gameDirectory,
                    "--width", option.ScreenWidth.ToString(), "--height", option.ScreenHeight.ToString()
                }
            };
            return new Process { StartInfo = startInfo };
        }
    }
}

namespace CmlLib.Core.ProcessBuilder
{
    public sealed class MLaunchOption
    {
        public CmlLib.Core.Auth.MSession? Session { get; set; }

        public int MaximumRamMb { get; set; }

        public int MinimumRamMb { get; set; }

        public int ScreenWidth { get; set; }

        public int ScreenHeight { get; set; }

        public string? GameLauncherName { get; set; }

        public string? GameLauncherVersion { get; set; }
    }
}

namespace CmlLib.Core.VersionLoader
{
    // Reads only the version profiles that are already in the game directory.
    public sealed class LocalJsonVersionLoader
    {
        private readonly MinecraftPath _path;

        public LocalJsonVersionLoader(MinecraftPath path) => _path = path;

        internal async Task<JsonObject> GetVersionAsync(string versionName)
        {
            var profilePath = _path.VersionProfile(versionName);
            if (!File.Exists(profilePath))
                throw new KeyNotFoundException($"The version {versionName} is not installed.");
            return JsonNode.Parse(await File.ReadAllTextAsync(profilePath)) as JsonObject
                ?? throw new InvalidOperationException($"The version profile {versionName} is invalid.");
        }
    }
}

namespace CmlLib.Core.ModLoaders.FabricMC
{
    // Stands in for Fabric's metadata server: writes the Fabric version profile that inherits from Minecraft.
    public sealed class FabricInstaller
    {
        /// <summary>
        /// The HttpClient is ignored here, whereas the library uses it to fetch the loader profile.
        /// </summary>
        public FabricInstaller(HttpClient httpClient)
        {
        }

        public async Task Install(string minecraftVersion, string loaderVersion, MinecraftPath path, string versionName)
        {
            var profilePath = path.VersionProfile(versionName);
            Directory.CreateDirectory(Path.GetDirectoryName(profilePath)!);
            var profile = new JsonObject
            {
                ["id"] = versionName,
                ["inheritsFrom"] = minecraftVersion,
                ["type"] = "release",
                ["mainClass"] = "net.fabricmc.loader.impl.launch.knot.KnotClient",
                ["libraries"] = new JsonArray(new JsonObject { ["name"] = "net.fabricmc:fabric-loader:" + loaderVersion })
            };
            await File.WriteAllTextAsync(profilePath, profile.ToJsonString());
        }
    }
}
