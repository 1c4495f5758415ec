/*
 * Shows a fixed-size dialog for editing launcher settings: a key-combination shortcut,
 * start-at-login, interface language, cover monitor and update status. The constructor builds
 * every control inside one TableLayoutPanel and localizes labels through a local lookup chosen by
 * the saved language. Clicking Set Shortcut puts the form into capture mode. Because KeyPreview is
 * on, the form-level KeyDown handler sees each key first, and HandleShortcutKey turns the next
 * valid combination into text through BuildShortcut and NormalizeKey. Save reads the controls back
 * into a new LauncherSettings and hands it to the caller's callback, whose returned string decides
 * between a success box and a warning box.
 */
namespace BusySimulatorLauncher;

internal sealed class LauncherSettingsForm : Form
{
    /// <summary>
    /// Caller-supplied save step: it returns null when saving succeeded, otherwise an error message
    /// that SaveSettings shows in a warning box.
    /// </summary>
    private readonly Func<LauncherSettings, string?> _onSave;
    /// <summary>
    /// Invoked by the download button, which is only visible when an update result was passed in.
    /// </summary>
    private readonly Action _onOpenDownload;
    /// <summary>
    /// Read-only, so the shortcut changes only through key capture; while capturing, it also shows
    /// the capture prompt.
    /// </summary>
    private readonly TextBox _shortcutTextBox = new();
    private readonly Button _captureShortcutButton = new() { AutoSize = true };
    private readonly CheckBox _startupCheckBox = new() { Text = "Start PanicMode at login", AutoSize = true };
    private readonly ComboBox _languageComboBox = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox _coverMonitorComboBox = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly Label _updateLabel = new() { AutoSize = true };
    private readonly Button _downloadButton = new() { Text = "Open Download Page", AutoSize = true };
    private readonly Button _saveButton = new() { Text = "Save", AutoSize = true };
    /// <summary>
    /// True from a Set Shortcut click until either Esc or a valid combination; while it is false,
    /// HandleShortcutKey ignores every key.
    /// </summary>
    private bool _capturingShortcut;

    public LauncherSettingsForm(LauncherSettings settings, VersionCheckResult? updateResult, Func<LauncherSettings, string?> onSave, Action onOpenDownload)
    {
        _onSave = onSave;
        _onOpenDownload = onOpenDownload;
        // Any language other than the three translated ones falls back to English, so "it" or null
        // become "en". This code also decides which language entry is preselected below.
        var languageCode = settings.Language is "fr" or "es" or "de" ? settings.Language : "en";
        // Local lookup that shadows the class-level T inside the constructor. Each language maps
        // the same keys, and an unknown key is returned unchanged.
        string T(string key) => languageCode switch
        {
            "fr" => key switch
            {
                "launcher_settings" => "Paramètres du lanceur",
                "shortcut" => "Raccourci",
                "set_shortcut" => "Définir le raccourci",
                "capturing_shortcut" => "Appuyez sur une combinaison (Échap pour annuler)",
                "invalid_shortcut" => "Utilisez au moins Ctrl, Alt ou Maj avec une touche.",
                "start_at_login" => "Démarrer PanicMode à la connexion",
                "language" => "Langue",
                "cover_monitor" => "Écran de couverture",
                "primary_display" => "Écran principal",
                "update" => "Mise à jour",
                "open_download" => "Ouvrir la page de téléchargement",
                "save" => "Enregistrer",
                "up_to_date" => "Vous êtes à jour.",
                "updated" => "Les paramètres du lanceur ont été mis à jour.",
                "could_not_save" => "Impossible d’enregistrer les paramètres",
                _ => key
            },
            "es" => key switch
            {
                "launcher_settings" => "Configuración del lanzador",
                "shortcut" => "Atajo",
                "set_shortcut" => "Configurar atajo",
                "capturing_shortcut" => "Pulsa una combinación (Esc para cancelar)",
                "invalid_shortcut" => "Usa al menos Ctrl, Alt o Shift con una tecla.",
                "start_at_login" => "Iniciar PanicMode al iniciar sesión",
                "language" => "Idioma",
                "cover_monitor" => "Monitor de cobertura",
                "primary_display" => "Monitor principal",
                "update" => "Actualización",
                "open_download" => "Abrir página de descarga",
                "save" => "Guardar",
                "up_to_date" => "Estás al día.",
                "updated" => "La configuración del lanzador se actualizó.",
                "could_not_save" => "No se pudo guardar la configuración",
                _ => key
            },
            "de" => key switch
            {
                "launcher_settings" => "Launcher-Einstellungen",
                "shortcut" => "Tastenkürzel",
                "set_shortcut" => "Tastenkürzel festlegen",
                "capturing_shortcut" => "Tastenkombination drücken (Esc zum Abbrechen)",
                "invalid_shortcut" => "Nutze mindestens Strg, Alt oder Umschalt mit einer Taste.",
                "start_at_login" => "PanicMode beim Anmelden starten",
                "language" => "Sprache",
                "cover_monitor" => "Abdeckmonitor",
                "primary_display" => "Primärer Bildschirm",
                "update" => "Update",
                "open_download" => "Download-Seite öffnen",
                "save" => "Speichern",
                "up_to_date" => "Du bist auf dem neuesten Stand.",
                "updated" => "Launcher-Einstellungen wurden aktualisiert.",
                "could_not_save" => "Einstellungen konnten nicht gespeichert werden",
                _ => key
            },
            _ => key switch
            {
                "launcher_settings" => "PanicMode Launcher Settings",
                "shortcut" => "Shortcut",
                "set_shortcut" => "Set Shortcut",
                "capturing_shortcut" => "Press a key combination (Esc to cancel)",
                "invalid_shortcut" => "Use at least Ctrl, Alt, or Shift with a key.",
                "start_at_login" => "Start PanicMode at login",
                "language" => "Language",
                "cover_monitor" => "Cover Monitor",
                "primary_display" => "Primary display",
                "update" => "Update",
                "open_download" => "Open Download Page",
                "save" => "Save",
                "up_to_date" => "You are up to date.",
                "updated" => "Launcher settings were updated.",
                "could_not_save" => "Could not save settings",
                _ => key
            }
        };
        Text = T("launcher_settings");
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        Width = 460;
        Height = 320;
        // Lets the form receive KeyDown before the focused control, so capture works whichever
        // control has focus.
        KeyPreview = true;
        // The handler gets the shortcut passed to the constructor as its Esc fallback, not the
        // latest captured one.
        KeyDown += (_, eventArgs) => HandleShortcutKey(eventArgs, settings.Shortcut, T);

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 12,
            Padding = new Padding(16),
            AutoSize = true
        };

        layout.Controls.Add(new Label { Text = T("shortcut"), AutoSize = true });
        _shortcutTextBox.Width = 320;
        _shortcutTextBox.ReadOnly = true;
        _shortcutTextBox.Text = settings.Shortcut;
        layout.Controls.Add(_shortcutTextBox);
        _captureShortcutButton.Text = T("set_shortcut");
        // Starting capture replaces the text with a prompt and disables the button, so capture
        // cannot be restarted until it ends.
        _captureShortcutButton.Click += (_, _) =>
        {
            _capturingShortcut = true;
            _shortcutTextBox.Text = T("capturing_shortcut");
            _captureShortcutButton.Enabled = false;
        };
        layout.Controls.Add(_captureShortcutButton);

        _startupCheckBox.Text = T("start_at_login");
        layout.Controls.Add(_startupCheckBox);
        _startupCheckBox.Checked = settings.StartAtLogin;

        layout.Controls.Add(new Label { Text = T("language"), AutoSize = true });
        // SaveSettings matches these display names literally, so renaming one here needs the same
        // change there.
        _languageComboBox.Items.AddRange(["English", "Français", "Español", "Deutsch"]);
        _languageComboBox.SelectedItem = languageCode switch
        {
            "fr" => "Français",
            "es" => "Español",
            "de" => "Deutsch",
            _ => "English"
        };
        layout.Controls.Add(_languageComboBox);

        layout.Controls.Add(new Label { Text = T("cover_monitor"), AutoSize = true });
        _coverMonitorComboBox.Items.AddRange([T("primary_display")]);
        _coverMonitorComboBox.SelectedItem = settings.CoverMonitor == "primary"
            ? T("primary_display")
            : T("primary_display");
        layout.Controls.Add(_coverMonitorComboBox);

        layout.Controls.Add(new Label { Text = T("update"), AutoSize = true });
        // With no update result, the label shows the up-to-date text and the download button stays
        // hidden.
        _updateLabel.Text = updateResult?.Message ?? T("up_to_date");
        layout.Controls.Add(_updateLabel);

        _downloadButton.Text = T("open_download");
        _downloadButton.Visible = updateResult is not null;
        _downloadButton.Click += (_, _) => _onOpenDownload();
        layout.Controls.Add(_downloadButton);

        _saveButton.Text = T("save");
        _saveButton.Click += (_, _) => SaveSettings();
        layout.Controls.Add(_saveButton);

        Controls.Add(layout);
    }

    /// <summary>
    /// Class-level lookup used outside the constructor, by SaveSettings; it maps only three keys to
    /// English text and returns any other key as is.
    /// </summary>
    private string T(string key)
    {
        return key switch
        {
            "primary_display" => "Primary display",
            "updated" => "Launcher settings were updated.",
            "could_not_save" => "Could not save settings",
            _ => key
        };
    }

    /// <summary>
    /// Runs for every key the form previews, but acts only in capture mode.
    /// </summary>
    private void HandleShortcutKey(KeyEventArgs eventArgs, string originalShortcut, Func<string, string> localize)
    {
        if (!_capturingShortcut)
        {
            return;
        }

        // Once capturing, every key is consumed, so it neither types into nor triggers the focused
        // control.
        eventArgs.SuppressKeyPress = true;
        eventArgs.Handled = true;

        // Esc cancels and restores the shortcut the form opened with.
        if (eventArgs.KeyCode == Keys.Escape)
        {
            _capturingShortcut = false;
            _captureShortcutButton.Enabled = true;
            _shortcutTextBox.Text = originalShortcut;
            return;
        }

        // A lone Ctrl, Shift or Alt press is skipped, so the user can hold modifiers and then
        // press the main key.
        if (IsModifierKey(eventArgs.KeyCode))
        {
            return;
        }

        var candidate = BuildShortcut(eventArgs);
        // An invalid combination keeps capture mode on, so the user can try another key after
        // dismissing the message.
        if (candidate is null)
        {
            MessageBox.Show(localize("invalid_shortcut"), "PanicMode", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        _shortcutTextBox.Text = candidate;
        _capturingShortcut = false;
        _captureShortcutButton.Enabled = true;
    }

    /// <summary>
    /// Builds a lowercase, plus-joined shortcut string with modifiers always in the order control,
    /// alt, shift, whatever order they were pressed; Shift+Ctrl+P gives "control+shift+p". It
    /// returns null when there is no modifier or when NormalizeKey does not name the key.
    /// </summary>
    private static string? BuildShortcut(KeyEventArgs eventArgs)
    {
        if (IsModifierKey(eventArgs.KeyCode))
        {
            return null;
        }

        var parts = new List<string>();
        if (eventArgs.Control) parts.Add("control");
        if (eventArgs.Alt) parts.Add("alt");
        if (eventArgs.Shift) parts.Add("shift");
        if (parts.Count == 0)
        {
            return null;
        }

        var key = NormalizeKey(eventArgs.KeyCode);
        if (key is null)
        {
            return null;
        }

        parts.Add(key);
        return string.Join("+", parts);
    }

    private static bool IsModifierKey(Keys keyCode)
    {
        // Covers the generic and the left/right key codes for Ctrl, Shift and Alt (Menu).
        return keyCode is Keys.ControlKey or Keys.LControlKey or Keys.RControlKey
            or Keys.ShiftKey or Keys.LShiftKey or Keys.RShiftKey
            or Keys.Menu or Keys.LMenu or Keys.RMenu;
    }

    /// <summary>
    /// Maps a key code to its shortcut name, or to null for keys outside these groups, such as
    /// numpad or punctuation keys.
    /// </summary>
    private static string? NormalizeKey(Keys keyCode)
    {
        if (keyCode is >= Keys.A and <= Keys.Z)
        {
            return keyCode.ToString().ToLowerInvariant();
        }

        if (keyCode is >= Keys.D0 and <= Keys.D9)
        {
            // The top-row digit codes are contiguous, so the offset from D0 gives the digit; D7
            // gives '0' + 7, which is "7".
            return ((char)('0' + (keyCode - Keys.D0))).ToString();
        }

        if (keyCode is >= Keys.F1 and <= Keys.F24)
        {
            // The enum name gives the function-key text; F12 becomes "f12".
            return keyCode.ToString().ToLowerInvariant();
        }

        return keyCode switch
        {
            Keys.Space => "space",
            Keys.Tab => "tab",
            Keys.Enter => "enter",
            Keys.Back => "backspace",
            Keys.Delete => "delete",
            Keys.Insert => "insert",
            Keys.Home => "home",
            Keys.End => "end",
            Keys.PageUp => "pageup",
            Keys.PageDown => "pagedown",
            Keys.Up => "up",
            Keys.Down => "down",
            Keys.Left => "left",
            Keys.Right => "right",
            _ => null
        };
    }

    /// <summary>
    /// Builds fresh settings from the controls rather than editing the ones passed in. The language
    /// display name maps back to its code, and anything unmatched becomes "en". The dialog stays
    /// open whether saving succeeds or fails.
    /// </summary>
    private void SaveSettings()
    {
        var settings = new LauncherSettings
        {
            Shortcut = _shortcutTextBox.Text.Trim(),
            StartAtLogin = _startupCheckBox.Checked,
            Language = _languageComboBox.SelectedItem?.ToString() switch
            {
                "Français" => "fr",
                "Español" => "es",
                "Deutsch" => "de",
                _ => "en"
            },
            CoverMonitor = _coverMonitorComboBox.SelectedItem?.ToString() == T("primary_display")
                ? "primary"
                : "primary"
        };

        // A null result from the callback means success; any other value is shown as the warning
        // text under the could_not_save caption.
        var error = _onSave(settings);
        if (error is null)
        {
            MessageBox.Show(T("updated"), "PanicMode", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        MessageBox.Show(error, T("could_not_save"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }
}
