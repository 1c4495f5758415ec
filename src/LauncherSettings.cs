/*
 * Holds the user's editable launcher settings and stores them as indented JSON in a folder under
 * the roaming application data directory. Load starts from defaults built from the first
 * configured hotkey and the current startup state. It then overlays whatever a readable settings
 * file provides. Save writes the whole object back.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace BusySimulatorLauncher;

internal sealed class LauncherSettings
{
    public string Shortcut { get; set; } = "control+alt+b";
    public bool StartAtLogin { get; set; }
    public string Language { get; set; } = "en";
    public string CoverMonitor { get; set; } = "primary";
}

internal sealed class LauncherSettingsStore
{
    private readonly string _filePath;

    public LauncherSettingsStore()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        _filePath = Path.Combine(appData, "PanicMode", "launcher-settings.json");
    }

    public LauncherSettings Load(LauncherConfig config, bool startupEnabled)
    {
        // An empty hotkey list falls back to the built-in shortcut.
        var shortcut = config.Hotkeys.FirstOrDefault() ?? "control+alt+b";
        var defaultSettings = new LauncherSettings
        {
            Shortcut = shortcut,
            StartAtLogin = startupEnabled,
            Language = "en",
            CoverMonitor = "primary",
        };

        if (!File.Exists(_filePath))
        {
            return defaultSettings;
        }

        try
        {
            var savedSettings = JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(_filePath));
            if (savedSettings is null)
            {
                return defaultSettings;
            }

            // Saved values are normalised: a blank shortcut or language reverts to its default,
            // and a blank or "current" cover monitor becomes "primary". StartAtLogin is taken from
            // the file, not from the startup state passed in.
            return new LauncherSettings
            {
                Shortcut = string.IsNullOrWhiteSpace(savedSettings.Shortcut) ? defaultSettings.Shortcut : savedSettings.Shortcut,
                StartAtLogin = savedSettings.StartAtLogin,
                Language = string.IsNullOrWhiteSpace(savedSettings.Language) ? "en" : savedSettings.Language,
                CoverMonitor = string.IsNullOrWhiteSpace(savedSettings.CoverMonitor) || savedSettings.CoverMonitor == "current"
                    ? "primary"
                    : savedSettings.CoverMonitor
            };
        }
        catch
        {
            return defaultSettings;
        }
    }

    public void Save(LauncherSettings settings)
    {
        // The settings folder is created first so that the first save succeeds on a new profile.
        Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
        File.WriteAllText(_filePath, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
    }
}
