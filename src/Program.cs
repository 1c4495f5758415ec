/*
 * Starts the launcher's Windows Forms message loop around LauncherApplicationContext and logs at
 * start and at exit. Exceptions on the UI thread and unhandled exceptions on other threads are
 * written to LauncherLog. Any exception that escapes startup or the loop is logged and reported in
 * an error box that points to the log file.
 */
namespace BusySimulatorLauncher;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        try
        {
            LauncherLog.Info($"Starting. ProcessPath={Environment.ProcessPath ?? "(unknown)"} BaseDirectory={AppContext.BaseDirectory}");

            // Must run before any form or control is created; CatchException sends UI-thread
            // exceptions to the ThreadException handler below instead of the default error dialog.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (_, args) => LauncherLog.Error(args.Exception);
            AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            {
                if (args.ExceptionObject is Exception ex)
                {
                    LauncherLog.Error(ex);
                }
                else
                {
                    // The thrown object need not derive from Exception, so such objects are logged
                    // through their text.
                    LauncherLog.Info($"Unhandled non-exception: {args.ExceptionObject}");
                }
            };

            ApplicationConfiguration.Initialize();
            Application.Run(new LauncherApplicationContext());
            LauncherLog.Info("Exited.");
        }
        catch (Exception ex)
        {
            LauncherLog.Error(ex);
            MessageBox.Show(
                $"PanicMode Launcher failed to start. Details: {LauncherLog.Path}",
                "PanicMode",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }
}
