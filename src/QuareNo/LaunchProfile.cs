/*
 * Picks a launch profile: non-normal launches get a prefixed Fabric name with bundled-mod syncing,
 * normal launches use the plain version.
 */
namespace QuareNo;

internal readonly record struct LaunchProfile(
    string VersionName,
    bool UsesFabric,
    bool SyncBundledMods);

internal static class LaunchProfileSelector
{
    internal static LaunchProfile Select(string minecraftVersion, bool normalMinecraft)
    {
        // For example, version 1.20 with normalMinecraft false yields "ellaza-fabric-1.20".
        if (!normalMinecraft)
            return new LaunchProfile("ellaza-fabric-" + minecraftVersion, UsesFabric: true, SyncBundledMods: true);
        return new LaunchProfile(minecraftVersion, UsesFabric: false, SyncBundledMods: false);
    }
}
