/*
 * Asks the configured API origin for the latest published version and reports it only when it is
 * newer than the running version. CheckAsync returns null for a missing version, an equal or older
 * version, or any failure, including the 8-second timeout, so callers treat null as nothing to
 * show.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace BusySimulatorLauncher;

internal sealed class UpdateChecker
{
    private readonly LauncherConfig _config;
    /// <summary>
    /// One client is kept for the lifetime of this instance and reused by every check.
    /// </summary>
    private readonly HttpClient _client = new()
    {
        Timeout = TimeSpan.FromSeconds(8),
    };

    public UpdateChecker(LauncherConfig config)
    {
        _config = config;
    }

    public async Task<VersionCheckResult?> CheckAsync()
    {
        try
        {
            // Trailing slashes are trimmed from the origin so the joined URL does not contain a
            // double slash.
            var latestVersion = (await _client.GetFromJsonAsync<LatestVersionResponse>($"{_config.ApiOrigin.TrimEnd('/')}/api/app/latest-version"))?.Version;
            if (string.IsNullOrEmpty(latestVersion))
            {
                return null;
            }

            return IsVersionNewer(latestVersion, _config.CurrentVersion)
                ? new VersionCheckResult(latestVersion, _config.CurrentVersion)
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Compares segment by segment, treating missing segments as zero: "1.10" against "1.9" is
    /// newer because 10 &gt; 9, while "1.2" against "1.2.0" is equal and gives false.
    /// </summary>
    private static bool IsVersionNewer(string candidate, string current)
    {
        var candidateParts = VersionParts(candidate);
        var currentParts = VersionParts(current);
        var length = Math.Max(candidateParts.Length, currentParts.Length);

        for (var index = 0; index < length; index++)
        {
            var candidatePart = index < candidateParts.Length ? candidateParts[index] : 0;
            var currentPart = index < currentParts.Length ? currentParts[index] : 0;
            if (candidatePart > currentPart)
            {
                return true;
            }

            if (candidatePart < currentPart)
            {
                return false;
            }
        }

        return false;
    }

    /// <summary>
    /// Keeps only the leading digits of each segment, so "2.0-beta" becomes [2, 0]; a segment with
    /// no leading digits, or too many digits to fit an int, becomes 0.
    /// </summary>
    private static int[] VersionParts(string version)
    {
        return version.Split('.', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Select(part =>
            {
                var digits = new string(part.TakeWhile(char.IsDigit).ToArray());
                return int.TryParse(digits, out var value) ? value : 0;
            })
            .ToArray();
    }

    /// <summary>
    /// Maps the JSON property "version" onto Version.
    /// </summary>
    private sealed record LatestVersionResponse([property: JsonPropertyName("version")] string Version);
}
