/*
 * Tests the consented telemetry path. An install with consent writes telemetry-report.json into
 * the session log folder and posts it to the endpoint named by WELT_REPORT_ENDPOINT. It writes
 * telemetry-sent.txt, holding the report id, only when the server's reply confirms that id. The
 * first test builds and starts the stub report server on a free port and checks both sides; the
 * second answers every post with a random id. InstallWithConsent sets and clears the variable and
 * puts back the locale that the install changes.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Xunit;

namespace WeltInstaller.Tests;

public class TelemetryTests
{
    [Fact]
    public void ConsentedInstallSavesTheReportAndTheServerConfirmsIt()
    {
        string reports = Directory.CreateTempSubdirectory("welt-reports-").FullName;
        int port = FreePort();
        string bin = Path.Combine(Unit.Repo, "stubs", "reportserver", ".run", "bin");
        // The build must exit with 0 before the server starts. Its output is read fully before
        // WaitForExit so the pipe cannot block it.
        using (var build = Process.Start(new ProcessStartInfo("dotnet") {
            ArgumentList = { "build", Path.Combine(Unit.Repo, "stubs", "reportserver", "ReportServer.csproj"), "-o", bin },
            RedirectStandardOutput = true })!)
        {
            string output = build.StandardOutput.ReadToEnd();
            build.WaitForExit();
            Assert.True(build.ExitCode == 0, output);
        }
        using var server = Process.Start(new ProcessStartInfo("dotnet") {
            ArgumentList = { Path.Combine(bin, "ReportServer.dll"), reports, port.ToString() },
            RedirectStandardOutput = true })!;
        try
        {
            // Reading the first printed line waits until the server is listening, so the report
            // post does not reach a port with nothing bound.
            server.StandardOutput.ReadLine(); // listening
            string session = InstallWithConsent(port);

            using var report = JsonDocument.Parse(File.ReadAllText(Path.Combine(session, "telemetry-report.json")));
            string id = report.RootElement.GetProperty("reportId").GetString()!;
            var vehicle = report.RootElement.GetProperty("vehicle");
            // The report must carry the vehicle's vin, equal to the unit's
            // persist.welt.vehicle.vin property.
            Assert.True(vehicle.TryGetProperty("vin", out var vin), vehicle.ToString());
            Assert.Equal(Unit.Prop("persist.welt.vehicle.vin"), vin.GetString());
            // The sent marker holds exactly the id, and the server stored the report under that
            // id.
            Assert.Equal(id, File.ReadAllText(Path.Combine(session, "telemetry-sent.txt")));
            using var received = JsonDocument.Parse(File.ReadAllText(Path.Combine(reports, id + ".json")));
            Assert.Equal(id, received.RootElement.GetProperty("reportId").GetString());
        }
        finally { server.Kill(); }
    }

    [Fact]
    public void ServerConfirmingAnotherIdLeavesNoSentMarkerAndTheInstallSucceeds()
    {
        int port = FreePort(), posts = 0;
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // The background loop never ends: each request body is drained, the post counter is
        // incremented atomically, and the reply carries a fresh GUID that never matches the report
        // id.
        _ = Task.Run(() =>
        {
            while (true)
            {
                var context = listener.GetContext();
                context.Request.InputStream.CopyTo(Stream.Null);
                Interlocked.Increment(ref posts);
                var data = Encoding.UTF8.GetBytes("{\"id\": \"" + Guid.NewGuid().ToString("D") + "\"}");
                context.Response.OutputStream.Write(data);
                context.Response.Close();
            }
        });

        string session = InstallWithConsent(port);

        Assert.True(posts > 0);
        Assert.True(File.Exists(Path.Combine(session, "telemetry-report.json")));
        Assert.False(File.Exists(Path.Combine(session, "telemetry-sent.txt")));
        // An unconfirmed report must not fail the install.
        Assert.Contains("INSTALL END: success", File.ReadAllText(Path.Combine(session, "session.log")));
    }

    /// <summary>Installs a cheap selection with consent and returns the session log folder.</summary>
    static string InstallWithConsent(int port)
    {
        string locale = Unit.Prop("persist.sys.locale");
        Environment.SetEnvironmentVariable("WELT_REPORT_ENDPOINT", $"http://127.0.0.1:{port}/cgi-bin/installer-report.cgi");
        // Closing the session log makes the next install open a fresh folder, which DirectoryPath
        // then names.
        SessionLog.Close(); // a fresh session folder for this install
        try
        {
            using var bundle = new Bundle(null);
            using var service = InstallTests.Connect(bundle, []);
            // The locale step changes persist.sys.locale, which is why the finally block restores
            // it.
            service.Install(new[] { "skip-backup", "locale" }, true);
            return SessionLog.DirectoryPath!;
        }
        finally
        {
            Environment.SetEnvironmentVariable("WELT_REPORT_ENDPOINT", null);
            Unit.SetProp("persist.sys.locale", locale);
        }
    }

    static int FreePort()
    {
        // Port 0 lets the system pick a free loopback port. The probe is stopped so the server can
        // bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
