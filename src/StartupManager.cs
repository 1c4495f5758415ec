/*
 * Turns launching at Windows login on or off by creating or deleting a shortcut named
 * PanicMode.lnk in the current user's Startup folder. The enabled state is just whether that file
 * exists. The shortcut is written through the WScript.Shell COM object and points at the running
 * executable.
 */
namespace BusySimulatorLauncher;

internal sealed class StartupManager
{
    private const string ShortcutName = "PanicMode.lnk";

    public bool IsEnabled()
    {
        return File.Exists(GetStartupShortcutPath());
    }

    public void SetEnabled(bool enabled)
    {
        if (enabled)
        {
            // Enabling always writes the shortcut again, so re-enabling points it at the current
            // executable path.
            CreateStartupShortcut();
            return;
        }

        var shortcutPath = GetStartupShortcutPath();
        if (File.Exists(shortcutPath))
        {
            File.Delete(shortcutPath);
        }
    }

    private static string GetStartupShortcutPath()
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), ShortcutName);
    }

    private static void CreateStartupShortcut()
    {
        var shortcutPath = GetStartupShortcutPath();
        // Without a known process path there is no target, so enabling throws for the caller to
        // handle.
        var launcherExecutable = Environment.ProcessPath ?? throw new InvalidOperationException("Missing launcher executable path.");

        // Late-bound COM through dynamic; failing to find or to create the shell object raises
        // InvalidOperationException.
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell") ?? throw new InvalidOperationException("WScript.Shell is unavailable."))
            ?? throw new InvalidOperationException("Could not create WScript.Shell.");
        dynamic shortcut = shell.CreateShortcut(shortcutPath);
        shortcut.TargetPath = launcherExecutable;
        // The working directory is the executable's folder, or the app base directory when no
        // folder can be taken from the path.
        shortcut.WorkingDirectory = Path.GetDirectoryName(launcherExecutable) ?? AppContext.BaseDirectory;
        shortcut.Description = "Start PanicMode";
        shortcut.Save();
    }
}
