/*
 * Turns shortcut strings such as control+alt+b into modifier flags and a key code, and registers
 * them as system-wide hotkeys on the handle of a HotkeyWindow. HotkeyWindow reports each pressed
 * id to the callback given at construction. Only the ids that registered successfully are kept, so
 * presses can be checked and the registrations undone later. TryUpdate replaces every current
 * registration with a single shortcut. Dispose unregisters all of them before disposing the
 * window.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BusySimulatorLauncher;

internal sealed class HotkeyController : IDisposable
{
    private readonly HotkeyWindow _hotkeyWindow;
    /// <summary>
    /// Holds the ids that registered successfully; only these are unregistered later or accepted by
    /// IsRegistered.
    /// </summary>
    private readonly List<int> _registeredHotkeys = new();

    public HotkeyController(Action<int> onPressed)
    {
        _hotkeyWindow = new HotkeyWindow(onPressed);
    }

    public IntPtr Handle => _hotkeyWindow.Handle;

    public void Register(IEnumerable<string> hotkeys)
    {
        var configuredHotkeys = hotkeys.ToArray();

        for (var index = 0; index < configuredHotkeys.Length; index += 1)
        {
            if (!TryParseHotkey(configuredHotkeys[index], out var parsedModifiers, out var parsedKey))
            {
                continue;
            }

            // Each id is the 1-based position of the shortcut in the list, so a shortcut that
            // fails to parse leaves a gap. TryUpdate always registers one shortcut, which
            // therefore gets id 1.
            var id = index + 1;

            if (NativeMethods.RegisterHotKey(_hotkeyWindow.Handle, id, parsedModifiers, parsedKey))
            {
                _registeredHotkeys.Add(id);
                LauncherLog.Info($"Registered hotkey {configuredHotkeys[index]} with id {id}.");
            }
            else
            {
                LauncherLog.Info($"Failed to register hotkey {configuredHotkeys[index]} with id {id}.");
            }
        }
    }

    public bool TryUpdate(string hotkey)
    {
        // Parsing before unregistering means an unparsable shortcut returns false and leaves the
        // current registration in place.
        if (!TryParseHotkey(hotkey, out _, out _))
        {
            return false;
        }

        UnregisterAll();
        Register(new[] { hotkey });
        return _registeredHotkeys.Count > 0;
    }

    public bool IsRegistered(int id)
    {
        return _registeredHotkeys.Contains(id);
    }

    public void Dispose()
    {
        UnregisterAll();
        _hotkeyWindow.Dispose();
    }

    private void UnregisterAll()
    {
        foreach (var id in _registeredHotkeys)
        {
            NativeMethods.UnregisterHotKey(_hotkeyWindow.Handle, id);
        }

        _registeredHotkeys.Clear();
    }

    public static bool TryParseHotkey(string rawHotkey, out uint modifiers, out uint key)
    {
        modifiers = 0;
        key = 0;

        // For "control+alt+b" the parts are control, alt and b, which give MOD_CONTROL | MOD_ALT
        // and the key 'B'. Words longer than one character that are not modifiers are ignored, and
        // when several single characters appear, the last one wins.
        var parts = rawHotkey.Split('+', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);

        foreach (var part in parts)
        {
            switch (part.ToLowerInvariant())
            {
                case "ctrl":
                case "control":
                    modifiers |= NativeMethods.MOD_CONTROL;
                    break;
                case "alt":
                case "option":
                    modifiers |= NativeMethods.MOD_ALT;
                    break;
                case "shift":
                    modifiers |= NativeMethods.MOD_SHIFT;
                    break;
                default:
                    if (part.Length == 1)
                    {
                        key = char.ToUpperInvariant(part[0]);
                    }
                    break;
            }
        }

        return key != 0;
    }
}
