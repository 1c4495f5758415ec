/*
 * Drives LauncherApplicationContext and LauncherSettingsForm through their private members by
 * reflection. One test uses the save callback that the context hands to the settings form; the
 * other uses the form's shortcut capture, fed simulated key presses. Pointing XDG_CONFIG_HOME at a
 * fresh temp folder keeps the settings file inside that folder.
 */
namespace BusySimulatorLauncher.Tests;

public class LauncherApplicationContextTests : IDisposable
{
    private readonly string _directory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

    public LauncherApplicationContextTests()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _directory);
        TestSupport.LoadStubConfig();
    }

    /// <summary>
    /// The folder exists only if a save wrote the settings file, hence the check.
    /// </summary>
    public void Dispose()
    {
        if (Directory.Exists(_directory))
        {
            Directory.Delete(_directory, true);
        }
    }

    [Fact]
    public void Saving_settings_registers_the_shortcut_before_writing_the_file()
    {
        var context = new LauncherApplicationContext();
        using var otherClient = new HotkeyController(_ => { });
        // The other client holds control+alt+j, so saving that shortcut fails at registration, not
        // at parsing.
        otherClient.Register(new[] { "control+alt+j" });
        TestSupport.Call(context, "OpenSettings");
        var form = TestSupport.Field<LauncherSettingsForm>(context, "_settingsForm");
        var save = TestSupport.Field<Func<LauncherSettings, string?>>(form, "_onSave");
        var hotkeys = TestSupport.Field<HotkeyController>(context, "_hotkeyController");
        var settingsPath = Path.Combine(_directory, "PanicMode", "launcher-settings.json");
        try
        {
            Assert.Equal("Shortcut format is invalid. Example: control+alt+b", save(new LauncherSettings { Shortcut = "control+alt" }));

            // A failed registration keeps the old grab, which still blocks control+alt+b for the
            // other client, and writes no file, because registration comes before the write.
            Assert.Equal("Shortcut could not be registered. It may be reserved or already in use.", save(new LauncherSettings { Shortcut = "control+alt+j" }));
            Assert.True(hotkeys.IsRegistered(1));
            Assert.False(otherClient.TryUpdate("control+alt+b"));
            Assert.False(File.Exists(settingsPath));

            // Null means success: the new shortcut is both saved and grabbed, and control+alt+b is
            // released.
            Assert.Null(save(new LauncherSettings { Shortcut = "control+shift+k", Language = "fr" }));
            Assert.Equal("control+shift+k", new LauncherSettingsStore().Load(new LauncherConfig(), false).Shortcut);
            Assert.False(otherClient.TryUpdate("control+shift+k"));
            Assert.True(otherClient.TryUpdate("control+alt+b"));
        }
        finally
        {
            form.Close();
            context.ExitThread();
        }
    }

    [Fact]
    public void The_settings_window_captures_a_shortcut_and_escape_restores_the_original()
    {
        using var form = new LauncherSettingsForm(new LauncherSettings(), null, _ => null, () => { });
        form.Show();
        var shortcut = TestSupport.Field<TextBox>(form, "_shortcutTextBox");
        var capture = TestSupport.Field<Button>(form, "_captureShortcutButton");

        capture.PerformClick();
        // A modifier key alone does not end the capture; the first press with a real key does,
        // here giving control+shift+k.
        TestSupport.Call(form, "OnKeyDown", new KeyEventArgs(Keys.ControlKey | Keys.Control));
        TestSupport.Call(form, "OnKeyDown", new KeyEventArgs(Keys.K | Keys.Control | Keys.Shift));
        Assert.Equal("control+shift+k", shortcut.Text);

        capture.PerformClick();
        // Escape cancels a new capture and puts back the text from before it, control+alt+b for
        // default settings. It also leaves the capture button enabled.
        TestSupport.Call(form, "OnKeyDown", new KeyEventArgs(Keys.Escape));
        Assert.Equal("control+alt+b", shortcut.Text);
        Assert.True(capture.Enabled);
    }
}
