/*
 * Checks LauncherConfig.Load and LauncherSettingsStore against files in a fresh temp folder.
 * XDG_CONFIG_HOME makes that folder the application data folder, so the settings path built in the
 * constructor lands inside it.
 */
namespace BusySimulatorLauncher.Tests;

public class SettingsTests : IDisposable
{
    private readonly string _directory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    private readonly string _settingsPath;

    public SettingsTests()
    {
        Directory.CreateDirectory(_directory);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _directory);
        _settingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PanicMode", "launcher-settings.json");
    }

    public void Dispose()
    {
        Directory.Delete(_directory, true);
    }

    /// <summary>
    /// A valid file overrides only what it names, while a truncated one is ignored as a whole. Both
    /// cases keep the built-in hotkey, target path and version.
    /// </summary>
    [Theory]
    [InlineData("{\"ApiOrigin\": \"http://127.0.0.1:1\"}", "http://127.0.0.1:1")]
    [InlineData("{\"ApiOrigin\": ", "https://www.app-vendor.example")]
    public void Load_keeps_the_defaults_that_the_file_does_not_set(string json, string apiOrigin)
    {
        var path = Path.Combine(_directory, "launcher-config.json");
        File.WriteAllText(path, json);
        // The environment variable tells Load which config file to read.
        Environment.SetEnvironmentVariable("BUSY_SIMULATOR_LAUNCHER_CONFIG", path);

        var config = LauncherConfig.Load();

        Assert.Equal(apiOrigin, config.ApiOrigin);
        Assert.Equal(new[] { "control+alt+b" }, config.Hotkeys);
        Assert.Equal("installer-resources\\windows\\app\\panicmode-app.exe", config.TargetExecutableName);
        Assert.Equal("1.2.0", config.CurrentVersion);
    }

    [Fact]
    public void Saved_settings_load_back()
    {
        var store = new LauncherSettingsStore();
        store.Save(new LauncherSettings { Shortcut = "alt+shift+p", StartAtLogin = true, Language = "de", CoverMonitor = "primary" });

        var loaded = store.Load(new LauncherConfig(), false);

        Assert.Equal(("alt+shift+p", true, "de", "primary"), (loaded.Shortcut, loaded.StartAtLogin, loaded.Language, loaded.CoverMonitor));
    }

    [Fact]
    public void Load_mends_stored_values_from_the_config()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_settingsPath)!);
        // A blank shortcut takes the config's first hotkey, an empty language becomes en, and
        // current becomes primary. The file's StartAtLogin of false wins over the true passed to
        // Load.
        File.WriteAllText(_settingsPath, "{\"Shortcut\": \" \", \"StartAtLogin\": false, \"Language\": \"\", \"CoverMonitor\": \"current\"}");

        var loaded = new LauncherSettingsStore().Load(new LauncherConfig { Hotkeys = ["control+shift+q"] }, true);

        Assert.Equal(("control+shift+q", false, "en", "primary"), (loaded.Shortcut, loaded.StartAtLogin, loaded.Language, loaded.CoverMonitor));
    }

    [Fact]
    public void Without_a_file_the_defaults_carry_the_start_at_login_state()
    {
        // With no file, the second argument of Load alone sets StartAtLogin, beside the default
        // shortcut, language and monitor.
        var loaded = new LauncherSettingsStore().Load(new LauncherConfig(), true);

        Assert.Equal(("control+alt+b", true, "en", "primary"), (loaded.Shortcut, loaded.StartAtLogin, loaded.Language, loaded.CoverMonitor));
    }
}
