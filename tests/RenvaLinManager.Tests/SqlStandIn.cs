/*
 * Starts the database server for the tests on a free port and waits until it accepts TCP
 * connections. It then builds an AppConfig that points one default connection at that port and
 * loads it into a shared DatabaseConnection. The collection definition at the end makes xunit
 * create this fixture once for every class marked SqlStandIn and dispose of it, killing the
 * process, afterwards.
 */
using System.Diagnostics;
using System.Net.Sockets;
using LordeNix.Data;
using Xunit;

namespace RenvaLinManager.Tests;

/// <summary>
/// Starts PostgreSQL and the SQL Server stand-in (stubs/SqlServerStandIn/start.sh) on a free port of its own, with
/// freshly created sample databases, and gives a <see cref="DatabaseConnection"/> configured for both known databases.
/// </summary>
public sealed class SqlStandInFixture : IDisposable
{
    /// <summary>
    /// A property initializer, so the port is already chosen when the constructor passes it to
    /// start.sh.
    /// </summary>
    public int Port { get; } = Licensing.LicenseStandIn.FreePort();
    public DatabaseConnection Db { get; } = new();
    public AppConfig Config { get; }
    readonly Process _standIn;

    public SqlStandInFixture()
    {
        // Searches upward from the test binaries first, then from the working directory.
        var root = FindRoot(AppContext.BaseDirectory) ?? FindRoot(Environment.CurrentDirectory)
                   ?? throw new DirectoryNotFoundException("stubs/SqlServerStandIn not found above the test folder.");
        // exec makes start.sh take over the bash process, so the Process handle and Kill in
        // Dispose reach the script itself; its stdout is discarded.
        _standIn = Process.Start(new ProcessStartInfo("bash", $"-c \"exec stubs/SqlServerStandIn/start.sh {Port} >/dev/null\"")
        {
            WorkingDirectory = root,
            UseShellExecute = false,
        })!;
        // the stand-in listens once its databases are loaded
        var deadline = DateTime.UtcNow.AddMinutes(5);
        // Polls every 250 ms and gives up after five minutes, or at once if the process has
        // exited.
        while (!Listening(Port))
        {
            if (_standIn.HasExited || DateTime.UtcNow > deadline)
                throw new InvalidOperationException("The SQL Server stand-in did not start (see stubs/SqlServerStandIn/start.sh).");
            Thread.Sleep(250);
        }

        Config = new AppConfig
        {
            ServerConnections =
            {
                new AppConfig.ServerConnection
                {
                    IsDefault = true, Name = "Local", Location = "Local",
                    ConnectionString = $"Server=127.0.0.1,{Port};User Id=sa;Password=renvalin;Encrypt=False;TrustServerCertificate=True;Connect Timeout=15",
                },
            },
            KnownDatabases = { "RenvaLin", "RenvaLin_Archive" },
            FavoriteDatabase = "RenvaLin",
        };
        Db.LoadFromConfig(Config);
    }

    static string? FindRoot(string? dir)
    {
        while (dir != null && !Directory.Exists(Path.Combine(dir, "stubs", "SqlServerStandIn"))) dir = Path.GetDirectoryName(dir);
        return dir;
    }

    static bool Listening(int port)
    {
        using var client = new TcpClient();
        // A completed connect means the server is listening; a refused one raises SocketException
        // and counts as not yet.
        try { client.Connect("127.0.0.1", port); return true; }
        catch (SocketException) { return false; }
    }


    public void Dispose()
    {
        // The process can exit between the HasExited check and Kill, which then throws
        // InvalidOperationException; that is ignored.
        try { if (!_standIn.HasExited) _standIn.Kill(); } catch (InvalidOperationException) { }
        _standIn.Dispose();
    }
}

[CollectionDefinition("SqlStandIn")]
public sealed class SqlStandInCollection : ICollectionFixture<SqlStandInFixture> { }
