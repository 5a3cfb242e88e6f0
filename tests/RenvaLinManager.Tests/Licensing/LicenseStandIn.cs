using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace RenvaLinManager.Tests.Licensing;

/// <summary>
/// Starts the licence-server stand-in (stubs/LicenseServerStandIn, built with the tests, run with dotnet)
/// on a free 127.0.0.1 port for the "Licensing" collection, and stops it afterwards.
/// </summary>
public sealed class LicenseStandIn : IDisposable
{
    private readonly Process _server;

    public string Url { get; }

    public LicenseStandIn()
    {
        // <repo>/tests/RenvaLinManager.Tests/bin/<Configuration>/net48 → the stand-in's build of the same configuration.
        var bin = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\'));
        // Five levels up from .../bin/<Configuration>/net48 is the repo root, and bin.Parent names
        // the configuration (e.g. Debug), so both projects must be built in the same
        // configuration.
        var dll = Path.GetFullPath(Path.Combine(bin.FullName, "../../../../..",
            "stubs/LicenseServerStandIn/bin", bin.Parent!.Name, "net10.0/LicenseServerStandIn.dll"));
        var port = FreePort();
        _server = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" {port}")
        {
            UseShellExecute = false, RedirectStandardOutput = true,
        })!;
        // The first line of output is the readiness signal. Null means the output ended, so the
        // process exited before writing anything.
        if (_server.StandardOutput.ReadLine() is null)
            throw new InvalidOperationException("The license server stand-in did not start: " + dll);
        Url = $"http://127.0.0.1:{port}";
    }

    /// <summary>A 127.0.0.1 port nothing listens on.</summary>
    public static int FreePort()
    {
        // Port 0 lets the OS pick a free port. The listener is stopped again so the caller can
        // bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Dispose()
    {
        _server.Kill();
        _server.Dispose();
    }
}

/// <summary>Licensing tests change process environment variables, so they run alone.</summary>
[CollectionDefinition("Licensing", DisableParallelization = true)]
public class LicensingCollection : ICollectionFixture<LicenseStandIn>;
