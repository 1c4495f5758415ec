using System.Diagnostics;
using System.Reflection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BusySimulatorLauncher.Tests;

/// <summary>
/// What the tests share: the repository's stand-ins, private members of the program's classes,
/// and waiting for the X display and the companion app stand-in.
/// </summary>
internal static class TestSupport
{
    public static readonly string RepositoryRoot = FindRepositoryRoot();

    /// <summary>Where the launcher looks first for the companion app, beside itself.</summary>
    public static readonly string InstalledAppPath = Path.Combine(AppContext.BaseDirectory, "installer-resources", "windows", "app", "panicmode-app.exe");

    private static string FindRepositoryRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(directory.FullName, "stubs")))
        {
            directory = directory.Parent ?? throw new DirectoryNotFoundException("stubs/ not found above the tests.");
        }

        return directory.FullName;
    }

    /// <summary>Loads the config as the launcher does, from the file that the start command uses.</summary>
    public static LauncherConfig LoadStubConfig()
    {
        Environment.SetEnvironmentVariable("BUSY_SIMULATOR_LAUNCHER_CONFIG", Path.Combine(RepositoryRoot, "stubs", "launcher-config.json"));
        return LauncherConfig.Load();
    }

    public static void InstallApp()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(InstalledAppPath)!);
        File.Copy(Path.Combine(RepositoryRoot, "stubs", "panicmode-app", "panicmode-app.exe"), InstalledAppPath, true);
    }

    public static void StopApps()
    {
        foreach (var process in Process.GetProcessesByName("panicmode-app"))
        {
            process.Kill();
            process.WaitForExit(2000);
        }
    }

    public static Process WaitForApp()
    {
        Process? app = null;
        Until(() => (app = Process.GetProcessesByName("panicmode-app").FirstOrDefault()) is not null);
        return app!;
    }

    /// <summary>The top-level window of the process and whether it is shown, through user32.</summary>
    public static bool IsWindowShown(int processId)
    {
        var shown = false;
        NativeMethods.EnumWindows((window, _) =>
        {
            NativeMethods.GetWindowThreadProcessId(window, out var windowProcessId);
            shown |= windowProcessId == processId && NativeMethods.IsWindowVisible(window);
            return true;
        }, IntPtr.Zero);
        return shown;
    }

    /// <summary>Pumps the UI thread's messages until the condition holds, failing after 5 s.</summary>
    public static void Until(Func<bool> condition)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(watch.ElapsedMilliseconds < 5000, "Timed out waiting.");
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    public static void PressKeys(string keys)
    {
        using var xdotool = Process.Start(new ProcessStartInfo("xdotool", $"key {keys}") { UseShellExecute = false })!;
        xdotool.WaitForExit();
    }

    public static T Field<T>(object owner, string name)
    {
        return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(owner)!;
    }

    public static void Call(object owner, string name, params object[] arguments)
    {
        owner.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(owner, arguments);
    }
}
