// SQL Server stand-in for RenvaLin Manager: a TDS 7.4 server on 127.0.0.1 (the part Microsoft.Data.SqlClient 5.1 uses)
// that rewrites each T-SQL statement for PostgreSQL and runs it there, one PostgreSQL database per SQL Server database.
//   SqlServerStandIn [port] [--reset Db1,Db2,...] [--pg "<Npgsql connection string>"]
// --reset (re)creates the named sample databases from every sql/*.sql file (name order), and "master" from the
// sql/0*.sql files (the T-SQL compatibility layer), before listening.
using System.Net;
using System.Net.Sockets;
using Npgsql;

namespace SqlServerStandIn;

public static class Program
{
    public static string PgBase = "Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres";

    public static async Task<int> Main(string[] args)
    {
        var port = 1433;
        string? reset = null;
        for (var i = 0; i < args.Length; i++)
        {
            if (args[i] == "--reset") reset = args[++i];
            else if (args[i] == "--pg") PgBase = args[++i];
            else port = int.Parse(args[i]);
        }
        if (reset != null)
        {
            var sqlDir = Path.Combine(AppContext.BaseDirectory, "sql");
            await ResetDatabasesAsync(reset.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries), sqlDir);
        }

        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{port}");
        while (true)
        {
            var client = await listener.AcceptTcpClientAsync();
            _ = Task.Run(() => new TdsSession(client).RunAsync());
        }
    }

    /// <summary>Drops and creates each database, then loads the sql files into it.</summary>
    static async Task ResetDatabasesAsync(string[] databases, string sqlDir)
    {
        var files = Directory.GetFiles(sqlDir, "*.sql").OrderBy(f => Path.GetFileName(f), StringComparer.Ordinal).ToList();
        foreach (var db in databases.Append("master"))
        {
            await using (var admin = new NpgsqlConnection(PgBase + ";Database=postgres;Pooling=false"))
            {
                await admin.OpenAsync();
                await new NpgsqlCommand($"DROP DATABASE IF EXISTS \"{db}\" WITH (FORCE)", admin).ExecuteNonQueryAsync();
                await new NpgsqlCommand($"CREATE DATABASE \"{db}\"", admin).ExecuteNonQueryAsync();
            }
            await using var conn = new NpgsqlConnection(PgBase + $";Database={db};Pooling=false");
            await conn.OpenAsync();
            foreach (var f in files.Where(f => db != "master" || Path.GetFileName(f).StartsWith('0')))
            {
                try { await new NpgsqlCommand(File.ReadAllText(f), conn).ExecuteNonQueryAsync(); }
                catch (Exception ex) { throw new Exception($"{Path.GetFileName(f)} in {db}: {ex.Message}", ex); }
            }
            Console.WriteLine($"database {db} ready");
        }
    }
}
