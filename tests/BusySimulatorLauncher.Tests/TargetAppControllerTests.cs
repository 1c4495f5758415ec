/*
 * Runs TargetAppController against a real companion app process, with no panicmode-app running at
 * the start of each test. Notices are captured as icon and text, and windows are checked through
 * user32. LaunchApp copies the app to the path the launcher tries first and waits until its window
 * shows.
 */
namespace BusySimulatorLauncher.Tests;

public class TargetAppControllerTests : IDisposable
{
    private readonly List<string> _notices = new();
    private readonly TargetAppController _controller;

    public TargetAppControllerTests()
    {
        TestSupport.StopApps();
        _controller = new TargetAppController(TestSupport.LoadStubConfig(), (_, _, text, icon) => _notices.Add($"{icon}: {text}"));
    }

    public void Dispose()
    {
        TestSupport.StopApps();
    }

    private System.Diagnostics.Process LaunchApp()
    {
        TestSupport.InstallApp();
        _controller.ToggleTargetApp();
        var app = TestSupport.WaitForApp();
        TestSupport.Until(() => TestSupport.IsWindowShown(app.Id));
        return app;
    }

    [Fact]
    public void Toggle_starts_the_app_full_screen_from_the_resolved_path()
    {
        var app = LaunchApp();

        Assert.Equal(TestSupport.InstalledAppPath, app.MainModule!.FileName);
        // /proc holds the command line as NUL-separated arguments, so a substring check finds the
        // flag.
        Assert.Contains("--busy-launch-fullscreen", File.ReadAllText($"/proc/{app.Id}/cmdline"));
    }

    [Fact]
    public void Toggle_hides_the_focused_app_and_shows_it_again()
    {
        var app = LaunchApp();

        // On a shown app, one toggle hides the window of that same process and the next toggle
        // shows it again.
        _controller.ToggleTargetApp();
        TestSupport.Until(() => !TestSupport.IsWindowShown(app.Id));
        _controller.ToggleTargetApp();
        TestSupport.Until(() => TestSupport.IsWindowShown(app.Id));
    }

    [Fact]
    public void Toggle_without_the_app_writes_the_trigger_and_names_the_diagnostics()
    {
        // With the app file gone, the launcher still writes show to the trigger file and raises
        // one warning naming the relative path and the diagnostics file. The diagnostics list the
        // missing path and no FOUND line.
        File.Delete(TestSupport.InstalledAppPath);
        var diagnosticsPath = Path.Combine(Path.GetTempPath(), "panicmode-launcher-diagnostics.txt");

        _controller.ToggleTargetApp();

        Assert.Equal("show", File.ReadAllText(Path.Combine(Path.GetTempPath(), "busy-simulator-launch.trigger")));
        Assert.Equal($"Warning: Could not find installer-resources/windows/app/panicmode-app.exe. Details: {diagnosticsPath}", Assert.Single(_notices));
        var diagnostics = File.ReadAllLines(diagnosticsPath);
        Assert.Contains($"missing {TestSupport.InstalledAppPath}", diagnostics);
        Assert.DoesNotContain(diagnostics, line => line.StartsWith("FOUND"));
    }

    [Fact]
    public void Terminate_closes_the_running_app()
    {
        var app = LaunchApp();

        _controller.TerminateTargetApp();

        Assert.True(app.WaitForExit(1000));
        Assert.Equal(0, app.ExitCode);
    }
}
