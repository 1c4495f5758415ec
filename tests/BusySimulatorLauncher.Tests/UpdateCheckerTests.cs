/*
 * Serves one HTTP response from a local HttpListener and checks that UpdateChecker.CheckAsync
 * returns a result, with its message, only for a strictly newer version.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace BusySimulatorLauncher.Tests;

public class UpdateCheckerTests
{
    /// <summary>
    /// 1.10 beats 1.9, so the parts compare as numbers. 1.2 against 1.2.0 gives null, as do an
    /// older version, a 500 status and a body that is not JSON.
    /// </summary>
    [Theory]
    [InlineData(200, "{\"version\": \"1.3.0\"}", "1.2.0", "1.3.0")]
    [InlineData(200, "{\"version\": \"1.10\"}", "1.9", "1.10")]
    [InlineData(200, "{\"version\": \"1.2\"}", "1.2.0", null)]
    [InlineData(200, "{\"version\": \"1.1.9\"}", "1.2.0", null)]
    [InlineData(500, "{\"version\": \"9.0.0\"}", "1.2.0", null)]
    [InlineData(200, "version 9.0.0", "1.2.0", null)]
    public async Task CheckAsync_reports_only_a_newer_version(int status, string body, string currentVersion, string? expected)
    {
        // Binding port 0 picks a free port, which is released again so HttpListener can claim it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var origin = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add(origin);
        listener.Start();
        var served = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            var data = Encoding.UTF8.GetBytes(context.Request.Url.AbsolutePath == "/api/app/latest-version" ? body : "");
            context.Response.StatusCode = status;
            context.Response.OutputStream.Write(data, 0, data.Length);
            context.Response.Close();
        });

        var result = await new UpdateChecker(new LauncherConfig { ApiOrigin = origin, CurrentVersion = currentVersion }).CheckAsync();
        // Awaiting the server task confirms the request was answered.
        await served;

        Assert.Equal(expected, result?.LatestVersion);
        if (expected is not null)
        {
            Assert.Equal($"Update available: {expected} (installed {currentVersion})", result!.Message);
        }
    }
}
