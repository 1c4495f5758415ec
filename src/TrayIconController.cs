/*
 * Owns the launcher's notification-area icon and its context menu, turning menu clicks and icon
 * double-clicks into the callbacks supplied by the caller. The menu is built from current state,
 * the hotkey list and any pending update result. ShowUpdateAvailable and UpdateShortcut therefore
 * change that state, dispose the old menu and build a new one. Dispose hides the icon before
 * releasing the menu and the icon.
 */
using System.Drawing;
using WinFormsApplication = System.Windows.Forms.Application;
using ContextMenuStrip = System.Windows.Forms.ContextMenuStrip;
using NotifyIcon = System.Windows.Forms.NotifyIcon;
using ToolStripMenuItem = System.Windows.Forms.ToolStripMenuItem;
using ToolStripSeparator = System.Windows.Forms.ToolStripSeparator;

namespace BusySimulatorLauncher;

internal sealed class TrayIconController : IDisposable
{
    private readonly NotifyIcon _notifyIcon;
    /// <summary>
    /// Copied to an array in the constructor, so later changes to the caller's sequence do not
    /// reach the menu; left non-readonly because UpdateShortcut replaces it.
    /// </summary>
    private IEnumerable<string> _hotkeys;
    private readonly Action _onToggle;
    private readonly Action _onSettings;
    private readonly Action _onOpenDownload;
    private readonly Action _onQuit;
    /// <summary>
    /// Null until ShowUpdateAvailable runs and never cleared afterwards, so every later menu
    /// rebuild keeps the update entries.
    /// </summary>
    private VersionCheckResult? _updateResult;

    public TrayIconController(
        IEnumerable<string> hotkeys,
        Action onToggle,
        Action onSettings,
        Action onOpenDownload,
        Action onQuit)
    {
        _hotkeys = hotkeys.ToArray();
        _onToggle = onToggle;
        _onSettings = onSettings;
        _onOpenDownload = onOpenDownload;
        _onQuit = onQuit;

        _notifyIcon = new NotifyIcon
        {
            Icon = LoadLauncherIcon(),
            Text = "PanicMode Launcher",
            Visible = true,
            ContextMenuStrip = BuildMenu(),
        };

        // A double-click runs the same toggle callback as the menu item.
        _notifyIcon.DoubleClick += (_, _) => onToggle();
    }

    private static Icon LoadLauncherIcon()
    {
        // Falls back to the generic application icon when extraction returns null.
        return Icon.ExtractAssociatedIcon(WinFormsApplication.ExecutablePath)
            ?? SystemIcons.Application;
    }

    public void ShowBalloonTip(int timeout, string title, string text, System.Windows.Forms.ToolTipIcon icon)
    {
        _notifyIcon.ShowBalloonTip(timeout, title, text, icon);
    }

    /// <summary>
    /// Changes the tooltip text and rebuilds the menu so it gains the update message and download
    /// entry, then shows a 6-second balloon.
    /// </summary>
    public void ShowUpdateAvailable(VersionCheckResult result)
    {
        _updateResult = result;
        _notifyIcon.Text = "PanicMode update available";
        // The previous menu is disposed before the replacement is assigned, so its resources are
        // released.
        _notifyIcon.ContextMenuStrip?.Dispose();
        _notifyIcon.ContextMenuStrip = BuildMenu();
        ShowBalloonTip(6000, "PanicMode update available", result.Message, System.Windows.Forms.ToolTipIcon.Info);
    }

    public void UpdateShortcut(string shortcut)
    {
        // Stores and shows only this one shortcut in place of the hotkey list, so later rebuilds
        // keep it.
        _hotkeys = [shortcut];
        _notifyIcon.ContextMenuStrip?.Dispose();
        _notifyIcon.ContextMenuStrip = BuildMenu();
    }

    public void Dispose()
    {
        _notifyIcon.Visible = false;
        _notifyIcon.ContextMenuStrip?.Dispose();
        _notifyIcon.Dispose();
    }

    /// <summary>
    /// Layout from top: disabled title, the optional update block, the toggle, one disabled line
    /// per hotkey, Settings and Quit, with separators between groups; an empty hotkey list leaves
    /// two separators next to each other.
    /// </summary>
    private ContextMenuStrip BuildMenu()
    {
        var menu = new ContextMenuStrip();
        var root = new ToolStripMenuItem("PanicMode Launcher") { Enabled = false };
        var toggle = new ToolStripMenuItem("Toggle PanicMode", null, (_, _) => _onToggle());

        menu.Items.Add(root);
        menu.Items.Add(new ToolStripSeparator());
        if (_updateResult is not null)
        {
            menu.Items.Add(new ToolStripMenuItem(_updateResult.Message) { Enabled = false });
            menu.Items.Add(new ToolStripMenuItem("Download Update", null, (_, _) => _onOpenDownload()));
            menu.Items.Add(new ToolStripSeparator());
        }

        menu.Items.Add(toggle);
        menu.Items.Add(new ToolStripSeparator());

        foreach (var hotkey in _hotkeys)
        {
            menu.Items.Add(new ToolStripMenuItem($"Hotkey: {PrettyHotkey(hotkey)}") { Enabled = false });
        }

        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(new ToolStripMenuItem("Settings", null, (_, _) => _onSettings()));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(new ToolStripMenuItem("Quit Launcher", null, (_, _) => _onQuit()));
        return menu;
    }

    /// <summary>
    /// Splits on "+" and drops blank parts, so "ctrl+shift+k" becomes "Control + Shift + K" and
    /// "cmd + + a" becomes "Command + A"; unknown keys are upper-cased.
    /// </summary>
    private static string PrettyHotkey(string rawHotkey)
    {
        return string.Join(" + ", rawHotkey.Split('+', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Select(token => token.ToLowerInvariant() switch
            {
                "ctrl" or "control" => "Control",
                "alt" or "option" => "Alt",
                "shift" => "Shift",
                "command" or "cmd" => "Command",
                _ => token.ToUpperInvariant(),
            }));
    }
}
