/*
 * Holds the latest and installed version strings and builds an update notice from them.
 */
namespace BusySimulatorLauncher;

internal sealed record VersionCheckResult(string LatestVersion, string CurrentVersion)
{
    public string Message => $"Update available: {LatestVersion} (installed {CurrentVersion})";
}
