/*
 * Runs the tray launcher by loading configuration and saved settings, wiring the tray menu, hotkey
 * and target-app controller together, and starting a background update check. A hotkey press and
 * the tray toggle both reach TargetAppController.ToggleTargetApp. The settings form saves through
 * SaveSettings, which registers the new hotkey before anything is persisted. Quitting terminates
 * the target app and ends the message loop, and ExitThreadCore then disposes the tray icon and the
 * hotkeys.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BusySimulatorLauncher;

internal sealed class LauncherApplicationContext : ApplicationContext
{
    /// <summary>
    /// Field initializers run before the constructor body, so the config is already loaded when the
    /// settings are read from it.
    /// </summary>
    private readonly LauncherConfig _config = LauncherConfig.Load();
    private readonly LauncherSettingsStore _settingsStore = new();
    private readonly StartupManager _startupManager = new();
    private readonly TrayIconController _trayIconController;
    private readonly HotkeyController _hotkeyController;
    private readonly TargetAppController _targetAppController;
    private readonly UpdateChecker _updateChecker;

    private LauncherSettings _settings;
    private VersionCheckResult? _updateResult;
    private LauncherSettingsForm? _settingsForm;

    public LauncherApplicationContext()
    {
        LauncherLog.Info("Creating launcher context.");
        _settings = _settingsStore.Load(_config, _startupManager.IsEnabled());

        _trayIconController = new TrayIconController(
            new[] { _settings.Shortcut },
            ToggleTargetApp,
            OpenSettings,
            OpenDownloadPage,
            QuitLauncher);

        _targetAppController = new TargetAppController(
            _config,
            (timeout, title, text, icon) => _trayIconController.ShowBalloonTip(timeout, title, text, icon));

        _updateChecker = new UpdateChecker(_config);
        _hotkeyController = new HotkeyController(HandleHotkeyPressed);
        _hotkeyController.Register(new[] { _settings.Shortcut });
        // The check is started without awaiting. A non-null result is stored for the settings form
        // and shown in the tray; a null result changes nothing.
        _ = CheckForUpdatesAsync();

        LauncherLog.Info("Launcher context ready.");
        _trayIconController.ShowBalloonTip(1500, "PanicMode", "Launcher is running.", ToolTipIcon.Info);
    }

    private async Task CheckForUpdatesAsync()
    {
        var result = await _updateChecker.CheckAsync();
        if (result is null)
        {
            return;
        }

        _updateResult = result;
        _trayIconController.ShowUpdateAvailable(result);
    }

    private void HandleHotkeyPressed(int id)
    {
        LauncherLog.Info($"Hotkey pressed: {id}");
        // Only ids in the current registration list toggle the app; any other id is logged and
        // ignored.
        if (_hotkeyController.IsRegistered(id))
        {
            ToggleTargetApp();
        }
    }

    private void ToggleTargetApp()
    {
        LauncherLog.Info("Toggle requested.");
        _targetAppController.ToggleTargetApp();
    }

    private void QuitLauncher()
    {
        LauncherLog.Info("Quit requested.");
        _targetAppController.TerminateTargetApp();
        ExitThread();
    }

    private void OpenSettings()
    {
        // Keeps a single settings window by bringing a live form forward instead of opening a
        // second one. FormClosed clears the field, so the next call builds a fresh form with the
        // current settings and update result.
        if (_settingsForm is not null && !_settingsForm.IsDisposed)
        {
            _settingsForm.BringToFront();
            _settingsForm.Focus();
            return;
        }

        _settingsForm = new LauncherSettingsForm(
            _settings,
            _updateResult,
            SaveSettings,
            OpenDownloadPage);

        _settingsForm.FormClosed += (_, _) => _settingsForm = null;
        _settingsForm.Show();
    }

    private void OpenDownloadPage()
    {
        // Trailing slashes on ApiOrigin are trimmed so that exactly one slash comes before
        // "download".
        var downloadUrl = $"{_config.ApiOrigin.TrimEnd('/')}/download";
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = downloadUrl,
                UseShellExecute = true,
            });
        }
        catch (Exception ex)
        {
            LauncherLog.Error(ex);
        }
    }

    /// <summary>
    /// Returns null on success or a message for the form to show. The new hotkey is registered
    /// before anything is saved, and on any failure the previous shortcut is registered again.
    /// </summary>
    private string? SaveSettings(LauncherSettings newSettings)
    {
        if (!HotkeyController.TryParseHotkey(newSettings.Shortcut, out _, out _))
        {
            return "Shortcut format is invalid. Example: control+alt+b";
        }

        if (!_hotkeyController.TryUpdate(newSettings.Shortcut))
        {
            _hotkeyController.TryUpdate(_settings.Shortcut);
            return "Shortcut could not be registered. It may be reserved or already in use.";
        }

        try
        {
            _startupManager.SetEnabled(newSettings.StartAtLogin);

            // The saved object is a separate copy, so later edits to the object the form passed in
            // do not change the launcher's current settings.
            var savedSettings = new LauncherSettings
            {
                Shortcut = newSettings.Shortcut,
                StartAtLogin = newSettings.StartAtLogin,
                Language = newSettings.Language,
                CoverMonitor = newSettings.CoverMonitor,
            };
            _settingsStore.Save(savedSettings);
            _settings = savedSettings;
            _trayIconController.UpdateShortcut(_settings.Shortcut);
            return null;
        }
        catch (Exception ex)
        {
            LauncherLog.Error(ex);
            _hotkeyController.TryUpdate(_settings.Shortcut);
            return ex.Message;
        }
    }

    protected override void ExitThreadCore()
    {
        _trayIconController.Dispose();
        _hotkeyController.Dispose();
        base.ExitThreadCore();
    }
}
