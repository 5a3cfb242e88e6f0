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
    public int Port { get; } = FreePort();
    public DatabaseConnection Db { get; } = new();
    public AppConfig Config { get; }
    readonly Process _standIn;

    public SqlStandInFixture()
    {
        var root = FindRoot(AppContext.BaseDirectory) ?? FindRoot(Environment.CurrentDirectory)
                   ?? throw new DirectoryNotFoundException("stubs/SqlServerStandIn not found above the test folder.");
        _standIn = Process.Start(new ProcessStartInfo("bash", $"stubs/SqlServerStandIn/start.sh {Port}")
        {
            WorkingDirectory = root,
            UseShellExecute = false,
            RedirectStandardOutput = true,
        })!;
        var ready = new TaskCompletionSource<bool>();
        _standIn.OutputDataReceived += (_, e) =>
        {
            if (e.Data == null) ready.TrySetResult(false);
            else if (e.Data.Contains("listening")) ready.TrySetResult(true);
        };
        _standIn.BeginOutputReadLine();
        if (!ready.Task.Wait(TimeSpan.FromMinutes(5)) || !ready.Task.Result)
            throw new InvalidOperationException("The SQL Server stand-in did not start (see stubs/SqlServerStandIn/start.sh).");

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

    internal static int FreePort()
    {
        var l = new TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start();
        var port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public void Dispose()
    {
        try { if (!_standIn.HasExited) _standIn.Kill(); } catch (InvalidOperationException) { }
        _standIn.Dispose();
    }
}

[CollectionDefinition("SqlStandIn")]
public sealed class SqlStandInCollection : ICollectionFixture<SqlStandInFixture> { }
