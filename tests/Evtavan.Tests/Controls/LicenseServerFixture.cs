using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Evtavan.Tests.Controls;

/// <summary>Runs the licence-server stand-in (stubs/LicenseServerStandIn, built with this project) on a free
/// port of 127.0.0.1 for the tests of a class; <see cref="Url"/> is the ApiBaseUrl to give the licence options.</summary>
public sealed class LicenseServerFixture : IDisposable
{
    private readonly Process _server;

    public string Url { get; }

    public LicenseServerFixture()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        // The test runs from <repo>/tests/Evtavan.Tests/bin/<Configuration>/net10.0.
        var bin = new DirectoryInfo(AppContext.BaseDirectory);
        var repo = bin.Parent!.Parent!.Parent!.Parent!.Parent!.FullName;
        var dll = Path.Combine(repo, "stubs", "LicenseServerStandIn", "bin", bin.Parent.Name, "net10.0", "LicenseServerStandIn.dll");

        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
        psi.ArgumentList.Add(dll);
        psi.ArgumentList.Add(port.ToString());
        _server = Process.Start(psi)!;
        // It prints one line once it listens.
        var ready = _server.StandardOutput.ReadLineAsync();
        if (!ready.Wait(TimeSpan.FromSeconds(30)) || ready.Result is null)
            throw new InvalidOperationException("The licence-server stand-in did not start: " + dll);
        Url = $"http://127.0.0.1:{port}";
    }

    public void Dispose()
    {
        _server.Kill();
        _server.Dispose();
    }
}
