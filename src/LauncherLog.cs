namespace BusySimulatorLauncher;

/// <summary>
/// Appends time-stamped lines to a log file in the temp folder, beside the diagnostics file.
/// </summary>
internal static class LauncherLog
{
    private static readonly object Sync = new();

    public static string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "panicmode-launcher.log");

    public static void Info(string message)
    {
        lock (Sync)
        {
            File.AppendAllText(Path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
        }
    }

    public static void Error(Exception exception)
    {
        Info($"ERROR {exception}");
    }
}
