/*
 * Asks the started program whether an update exists, against a local Python server that announces
 * a given version and may offer an installer file, or against no server at all. Check starts that
 * server on a free port, waits until it answers, points the harness at it with --server, and
 * returns the state from update.check. It always kills the server and deletes the temporary file
 * afterwards.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;

namespace Organizator.Tests;

public class UpdateTests
{
    /// <summary>The state that update.check gives against the Révizator stand-in (or no server at all).</summary>
    static async Task<string> Check(string? version, bool installer = true)
    {
        Process? server = null;
        var args = new List<string>();
        var file = Path.GetTempFileName();
        try
        {
            if (version is not null)
            {
                // Binding to port 0 lets the system pick a free port. The listener is released at
                // once so the server can take that port.
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                var port = ((IPEndPoint)listener.LocalEndpoint).Port;
                listener.Stop();
                File.WriteAllText(file, "installateur");
                var start = new ProcessStartInfo("python3") { ArgumentList = { Path.Combine(Harness.Root, "stubs", "revizator"), "--port", port.ToString(), "--version", version } };
                if (installer) { start.ArgumentList.Add("--installer"); start.ArgumentList.Add(file); }
                server = Process.Start(start)!;
                using var http = new HttpClient();
                // Polls the server up to 50 times, 100 ms apart; on the last try the error is let
                // through and fails the test.
                for (var tries = 0; ; tries++)
                    try { (await http.GetAsync($"http://127.0.0.1:{port}/")).Dispose(); break; }
                    catch (HttpRequestException) when (tries < 50) { await Task.Delay(100); }
                args.AddRange(["--server", $"http://127.0.0.1:{port}"]);
            }
            await using var h = new Harness([.. args]);
            return (string)h.Send(new JsonObject { ["type"] = "update.check" })["result"]!["state"]!;
        }
        finally
        {
            server?.Kill();
            File.Delete(file);
        }
    }

    [Fact]
    public async Task The_update_check_tells_a_newer_version_from_the_same_one_and_from_no_server()
    {
        // A test run is not the installed copy: it is told, and downloads nothing.
        Assert.Equal("available", await Check("1.0.1"));
        // 1.0.0 counts as the same version as the running program.
        Assert.Equal("uptodate", await Check("1.0.0"));
        // A newer version offered without an installer still reads as up to date.
        Assert.Equal("uptodate", await Check("2.0.0", installer: false));
        Assert.Equal("noserver", await Check(null));
    }
}
