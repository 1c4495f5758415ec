/*
 * Supplies launcher configuration from a JSON file, with built-in defaults for every property. A
 * file named by an environment variable takes precedence. Otherwise the first existing file among
 * three locations under the launcher's directory is used. A missing file, unreadable JSON or a
 * null result falls back to a default instance, and properties absent from the JSON keep their
 * initializer values.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BusySimulatorLauncher;

internal sealed class LauncherConfig
{
    public string TargetAppName { get; init; } = "PanicMode";
    public string BundleIdentifier { get; init; } = "app.panicmode.desktop";
    public string TargetExecutableName { get; init; } = "installer-resources\\windows\\app\\panicmode-app.exe";
    /// <summary>
    /// Ignored by JSON, so the version always comes from the assembly and a config file cannot
    /// change it.
    /// </summary>
    [JsonIgnore]
    public string CurrentVersion { get; init; } = GetAssemblyVersion();
    public string ApiOrigin { get; init; } = "https://www.app-vendor.example";
    public string[] Hotkeys { get; init; } = ["control+alt+b"];

    public static LauncherConfig Load()
    {
        var overridePath = Environment.GetEnvironmentVariable("BUSY_SIMULATOR_LAUNCHER_CONFIG");
        if (!string.IsNullOrWhiteSpace(overridePath) && File.Exists(overridePath))
        {
            try
            {
                // If the override file exists but fails to load, defaults are returned and the
                // search paths are not tried.
                return JsonSerializer.Deserialize<LauncherConfig>(File.ReadAllText(overridePath)) ?? new LauncherConfig();
            }
            catch
            {
                return new LauncherConfig();
            }
        }

        var configPath = GetConfigPath();
        if (configPath is null)
        {
            return new LauncherConfig();
        }

        try
        {
            return JsonSerializer.Deserialize<LauncherConfig>(File.ReadAllText(configPath)) ?? new LauncherConfig();
        }
        catch
        {
            return new LauncherConfig();
        }
    }

    private static string? GetConfigPath()
    {
        var launcherDirectory = GetLauncherDirectory();
        var searchPaths = new[]
        {
            Path.Combine(launcherDirectory, "launcher-config.json"),
            Path.Combine(launcherDirectory, "installer-resources", "windows", "launcher-config.json"),
            Path.Combine(launcherDirectory, "resources", "installer-resources", "windows", "launcher-config.json"),
        };

        return searchPaths.FirstOrDefault(File.Exists);
    }

    private static string GetLauncherDirectory()
    {
        // Uses the directory of the running executable, or the application base directory when no
        // process path is available.
        var processPath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(processPath))
        {
            return AppContext.BaseDirectory;
        }

        return Path.GetDirectoryName(processPath) ?? AppContext.BaseDirectory;
    }

    private static string GetAssemblyVersion()
    {
        // Build metadata after the first plus sign is dropped, so "1.4.0+abc123" becomes "1.4.0".
        // A missing or blank value uses the built-in fallback.
        var informationalVersion = Assembly
            .GetExecutingAssembly()
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion
            ?.Split('+', 2)[0];

        return string.IsNullOrWhiteSpace(informationalVersion) ? "1.2.0" : informationalVersion;
    }
}
