/*
 * Finds, shows, hides, launches and closes a separate target executable on behalf of a tray
 * launcher. ToggleTargetApp picks one running copy through GetTargetProcesses and GetTargetProcess
 * and waits up to 1.5 s for its window. It then writes a "hide" or "show" word into a command file
 * in the temp folder rather than acting on the window itself, and if no copy is running it
 * launches the executable from ResolveTargetExecutablePath instead. That path comes from the first
 * existing entry that GetExecutableCandidates produces lazily; when none exists, a diagnostics
 * listing is written and the notify callback is raised. TerminateTargetApp asks each matching
 * process to close before killing it.
 */
using System.Diagnostics;

namespace BusySimulatorLauncher;

internal sealed class TargetAppController
{
    /// <summary>
    /// Both trigger files are written into the system temp folder; the launch trigger always
    /// receives "show", while the command trigger receives "show" or "hide".
    /// </summary>
    private const string LaunchTriggerFilename = "busy-simulator-launch.trigger";
    private const string CommandTriggerFilename = "busy-simulator-command.trigger";
    /// <summary>
    /// Used as the WaitForWindowHandle limit in ToggleTargetApp, polled every 50 ms, so a toggle
    /// can block the calling thread for about 1.5 s.
    /// </summary>
    private const uint WaitWindowTimeoutMs = 1500;
    private readonly LauncherConfig _config;
    /// <summary>
    /// Takes a timeout in milliseconds, a title, a text and an icon, in the same order as a balloon
    /// tip call; it is invoked only when launching finds no executable.
    /// </summary>
    private readonly Action<int, string, string, System.Windows.Forms.ToolTipIcon> _notify;

    public TargetAppController(
        LauncherConfig config,
        Action<int, string, string, System.Windows.Forms.ToolTipIcon> notify)
    {
        _config = config;
        _notify = notify;
    }

    /// <summary>
    /// Running copy in the foreground with a visible window gives "hide"; any other running copy,
    /// including one whose window did not appear within the wait, gives "show"; no running copy
    /// starts a launch.
    /// </summary>
    public void ToggleTargetApp()
    {
        var process = GetTargetProcess();
        if (process is not null)
        {
            var windowHandle = WaitForWindowHandle(process, WaitWindowTimeoutMs);
            if (windowHandle != IntPtr.Zero)
            {
                // Both conditions are required, so a visible window behind another app, or a
                // foreground process whose window is hidden, still leads to "show".
                if (IsForegroundProcess(process) && NativeMethods.IsWindowVisible(windowHandle))
                {
                    WriteLaunchCommand("hide");
                    return;
                }

                WriteLaunchCommand("show");
                return;
            }

            WriteLaunchCommand("show");
            return;
        }

        LaunchTargetApp();
    }

    /// <summary>
    /// Exceptions are swallowed per process, so a failure on one copy does not stop the loop from
    /// reaching the remaining copies.
    /// </summary>
    public void TerminateTargetApp()
    {
        foreach (var process in GetTargetProcesses())
        {
            try
            {
                var windowHandle = GetWindowHandle(process);
                if (windowHandle != IntPtr.Zero)
                {
                    NativeMethods.PostMessage(windowHandle, NativeMethods.WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
                    // If the process exits within 1.5 s of the close request, the kill below is
                    // skipped.
                    if (process.WaitForExit(1500))
                    {
                        continue;
                    }
                }

                // Reached when no window was found or the close request did not end the process in
                // time; child processes are killed as well.
                process.Kill(entireProcessTree: true);
                process.WaitForExit(1500);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Copies with a window sort first (true orders above false), then the newest start time wins;
    /// with an older windowed copy and a newer windowless one, the older is chosen.
    /// </summary>
    private Process? GetTargetProcess()
    {
        return GetTargetProcesses()
            .OrderByDescending(process => GetWindowHandle(process) != IntPtr.Zero)
            .ThenByDescending(process => process.StartTime)
            .FirstOrDefault();
    }

    /// <summary>
    /// Matches by file name without extension and leaves out the launcher's own process ID; when an
    /// executable path resolves, only processes whose main module is that exact file count.
    /// </summary>
    private IEnumerable<Process> GetTargetProcesses()
    {
        var processName = Path.GetFileNameWithoutExtension(_config.TargetExecutableName);
        var executablePath = ResolveTargetExecutablePath();
        var currentProcessId = Environment.ProcessId;

        return Process.GetProcessesByName(processName)
            .Where(process => !process.HasExited)
            .Where(process => process.Id != currentProcessId)
            .Where(process => executablePath is null || IsProcessExecutable(process, executablePath));
    }

    /// <summary>
    /// Compares the owner process of the current foreground window; no foreground window means not
    /// foreground.
    /// </summary>
    private bool IsForegroundProcess(Process process)
    {
        var foregroundWindow = NativeMethods.GetForegroundWindow();
        if (foregroundWindow == IntPtr.Zero)
        {
            return false;
        }

        NativeMethods.GetWindowThreadProcessId(foregroundWindow, out var foregroundProcessId);
        return foregroundProcessId == process.Id;
    }

    /// <summary>
    /// Checks once before the loop, so even a zero timeout returns a handle that already exists;
    /// IntPtr.Zero means no window appeared before the deadline.
    /// </summary>
    private static IntPtr WaitForWindowHandle(Process process, uint timeoutMs)
    {
        var deadline = Environment.TickCount64 + timeoutMs;
        var windowHandle = GetWindowHandle(process);
        while (windowHandle == IntPtr.Zero && Environment.TickCount64 < deadline)
        {
            Thread.Sleep(50);
            windowHandle = GetWindowHandle(process);
        }

        return windowHandle;
    }

    private static IntPtr GetWindowHandle(Process process)
    {
        try
        {
            // Refresh discards the cached process information, so each poll in WaitForWindowHandle
            // sees a newly created main window.
            process.Refresh();
            if (process.MainWindowHandle != IntPtr.Zero)
            {
                return process.MainWindowHandle;
            }

            // When the process reports no main window, its top-level windows are enumerated
            // instead.
            return FindTopLevelWindow(process.Id);
        }
        catch
        {
            return IntPtr.Zero;
        }
    }

    /// <summary>
    /// Returns the first visible top-level window of the process, otherwise the first window of it
    /// in enumeration order, otherwise IntPtr.Zero; returning false from the callback ends the
    /// enumeration early.
    /// </summary>
    private static IntPtr FindTopLevelWindow(int processId)
    {
        var visibleWindow = IntPtr.Zero;
        var fallbackWindow = IntPtr.Zero;

        NativeMethods.EnumWindows((windowHandle, _) =>
        {
            NativeMethods.GetWindowThreadProcessId(windowHandle, out var windowProcessId);
            if (windowProcessId != processId)
            {
                return true;
            }

            if (fallbackWindow == IntPtr.Zero)
            {
                fallbackWindow = windowHandle;
            }

            if (!NativeMethods.IsWindowVisible(windowHandle))
            {
                return true;
            }

            visibleWindow = windowHandle;
            return false;
        }, IntPtr.Zero);

        return visibleWindow == IntPtr.Zero ? fallbackWindow : visibleWindow;
    }

    private void LaunchTargetApp()
    {
        // The launch trigger is written before the path is resolved, so it is written even when
        // the executable turns out to be missing.
        WriteLaunchTrigger();
        var executablePath = ResolveTargetExecutablePath();
        if (executablePath is null)
        {
            var diagnosticsPath = WriteMissingTargetDiagnostics();
            LauncherLog.Info($"Target app not found. Diagnostics={diagnosticsPath}");
            _notify(2500, "PanicMode", $"Could not find {_config.TargetExecutableName}. Details: {diagnosticsPath}", System.Windows.Forms.ToolTipIcon.Warning);
            return;
        }

        LauncherLog.Info($"Launching target app: {executablePath}");
        // The target starts through the shell with its own folder as working directory and the
        // fullscreen launch argument.
        Process.Start(new ProcessStartInfo
        {
            FileName = executablePath,
            Arguments = "--busy-launch-fullscreen",
            UseShellExecute = true,
            WorkingDirectory = Path.GetDirectoryName(executablePath) ?? GetLauncherDirectory(),
        });
    }

    /// <summary>
    /// Because candidates are produced lazily, the recursive directory searches run only after
    /// every fixed location has missed.
    /// </summary>
    private string? ResolveTargetExecutablePath()
    {
        var launcherDir = GetLauncherDirectory();
        return GetExecutableCandidates(launcherDir)
            .FirstOrDefault(File.Exists);
    }

    private string WriteMissingTargetDiagnostics()
    {
        var launcherDir = GetLauncherDirectory();
        var diagnosticsPath = Path.Combine(Path.GetTempPath(), "panicmode-launcher-diagnostics.txt");
        // Candidates are deduplicated case-insensitively and capped at 50, each marked FOUND or
        // missing; recursive searches can repeat fixed paths, which Distinct collapses.
        var candidates = GetExecutableCandidates(launcherDir)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(50)
            .Select(path => $"{(File.Exists(path) ? "FOUND" : "missing")} {path}");
        File.WriteAllLines(diagnosticsPath, new[]
        {
            $"ProcessPath: {Environment.ProcessPath ?? "(unknown)"}",
            $"AppContextBaseDirectory: {AppContext.BaseDirectory}",
            $"LauncherDirectory: {launcherDir}",
            $"ConfiguredTarget: {_config.TargetExecutableName}",
            "Candidates:",
        }.Concat(candidates));
        return diagnosticsPath;
    }

    /// <summary>
    /// Falls back to the app base directory when the process path is blank or has no directory
    /// part.
    /// </summary>
    private static string GetLauncherDirectory()
    {
        var processPath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(processPath))
        {
            return AppContext.BaseDirectory;
        }

        return Path.GetDirectoryName(processPath) ?? AppContext.BaseDirectory;
    }

    /// <summary>
    /// First yields three fixed paths for the launcher folder and each ancestor, up to five levels;
    /// a folder two levels below a drive root gives three levels and nine paths. Then it searches
    /// recursively under the launcher folder, its resources folder and its installer-resources
    /// folder.
    /// </summary>
    private IEnumerable<string> GetExecutableCandidates(string launcherDir)
    {
        var directory = new DirectoryInfo(launcherDir);
        for (var depth = 0; depth < 5 && directory is not null; depth++)
        {
            yield return Path.Combine(directory.FullName, _config.TargetExecutableName);
            yield return Path.Combine(directory.FullName, "installer-resources", "windows", "app", "panicmode-app.exe");
            yield return Path.Combine(directory.FullName, "resources", "installer-resources", "windows", "app", "panicmode-app.exe");
            directory = directory.Parent;
        }

        foreach (var found in FindTargetExecutableUnder(launcherDir))
        {
            yield return found;
        }

        var resourcesDir = Path.Combine(launcherDir, "resources");
        foreach (var found in FindTargetExecutableUnder(resourcesDir))
        {
            yield return found;
        }

        var installerResourcesDir = Path.Combine(launcherDir, "installer-resources");
        foreach (var found in FindTargetExecutableUnder(installerResourcesDir))
        {
            yield return found;
        }
    }

    /// <summary>
    /// Yields nothing when the root is missing or enumeration cannot start, and skips a match that
    /// is the launcher's own executable path.
    /// </summary>
    private static IEnumerable<string> FindTargetExecutableUnder(string rootDir)
    {
        if (!Directory.Exists(rootDir))
        {
            yield break;
        }

        IEnumerable<string> files;
        try
        {
            files = Directory.EnumerateFiles(rootDir, "panicmode-app.exe", SearchOption.AllDirectories);
        }
        catch
        {
            yield break;
        }

        foreach (var file in files)
        {
            if (!string.Equals(Path.GetFullPath(file), Environment.ProcessPath, StringComparison.OrdinalIgnoreCase))
            {
                yield return file;
            }
        }
    }

    private static bool IsProcessExecutable(Process process, string executablePath)
    {
        try
        {
            // A missing or unreadable module ends in the catch below, so such a process counts as
            // not matching.
            return string.Equals(Path.GetFullPath(process.MainModule?.FileName ?? string.Empty), Path.GetFullPath(executablePath), StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    private static void WriteLaunchCommand(string command)
    {
        // Overwrites the whole file, so only the latest command is stored.
        File.WriteAllText(Path.Combine(Path.GetTempPath(), CommandTriggerFilename), command);
    }

    private static void WriteLaunchTrigger()
    {
        File.WriteAllText(Path.Combine(Path.GetTempPath(), LaunchTriggerFilename), "show");
    }
}
