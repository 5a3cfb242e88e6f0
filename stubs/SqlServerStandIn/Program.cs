// SQL Server stand-in for RenvaLin Manager: a TDS 7.4 server on 127.0.0.1 (the part Microsoft.Data.SqlClient 5.1 uses)
// that rewrites each T-SQL statement for PostgreSQL and runs it there, one PostgreSQL database per SQL Server database.
//   SqlServerStandIn [port] [--reset Db1,Db2,...] [--sql dir] [--prefix p] [--pg "<Npgsql connection string>"]
// --reset (re)creates the named sample databases from every sql/*.sql file (name order), and "master" from the
// sql/0*.sql files (the T-SQL compatibility layer), before listening. With --prefix the PostgreSQL databases are named
// prefix + database, so stand-ins on other ports (tests) keep databases of their own.
using System.Net;
using System.Net.Sockets;
using Npgsql;

namespace SqlServerStandIn;

public static class Program
{
    public static string PgBase = "Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres";
    public static string Prefix = "";

    public static async Task<int> Main(string[] args)
    {
        var port = 1433;
        string? reset = null;
        var sqlDir = Path.Combine(AppContext.BaseDirectory, "sql");
        for (var i = 0; i < args.Length; i++)
        {
            if (args[i] == "--reset") reset = args[++i];
            else if (args[i] == "--pg") PgBase = args[++i];
            else if (args[i] == "--prefix") Prefix = args[++i];
            else if (args[i] == "--sql") sqlDir = args[++i];
            else port = int.Parse(args[i]);
        }
        if (reset != null)
        {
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
        await DropStaleAsync();
        foreach (var db in databases.Append("master"))
        {
            var pgName = Prefix + db;
            await using (var admin = new NpgsqlConnection(PgBase + ";Database=postgres;Pooling=false"))
            {
                await admin.OpenAsync();
                await new NpgsqlCommand($"DROP DATABASE IF EXISTS \"{pgName}\" WITH (FORCE)", admin).ExecuteNonQueryAsync();
                await new NpgsqlCommand($"CREATE DATABASE \"{pgName}\"", admin).ExecuteNonQueryAsync();
                // the SQL Server name, for DB_NAME() and the sql files
                await new NpgsqlCommand($"ALTER DATABASE \"{pgName}\" SET tsql.database_name = '{db}'", admin).ExecuteNonQueryAsync();
                await new NpgsqlCommand($"ALTER DATABASE \"{pgName}\" SET tsql.database_prefix = '{Prefix}'", admin).ExecuteNonQueryAsync();
            }
            await using var conn = new NpgsqlConnection(PgBase + $";Database={pgName};Pooling=false");
            await conn.OpenAsync();
            foreach (var f in files.Where(f => db != "master" || Path.GetFileName(f).StartsWith('0')))
            {
                try { await new NpgsqlCommand(File.ReadAllText(f), conn).ExecuteNonQueryAsync(); }
                catch (Exception ex) { throw new Exception($"{Path.GetFileName(f)} in {db}: {ex.Message}", ex); }
            }
            Console.WriteLine($"database {db} ready");
        }
    }

    /// <summary>Drops the databases of test stand-ins (prefix p&lt;port&gt;_) that no longer listen (and are not being loaded).</summary>
    static async Task DropStaleAsync()
    {
        await using var admin = new NpgsqlConnection(PgBase + ";Database=postgres;Pooling=false");
        await admin.OpenAsync();
        var names = new List<string>();
        await using (var r = await new NpgsqlCommand(
            "SELECT datname FROM pg_database d WHERE datname ~ '^p[0-9]+_' " +
            "AND (pg_stat_file('base/' || d.oid || '/PG_VERSION')).modification < now() - interval '10 minutes'", admin).ExecuteReaderAsync())
            while (await r.ReadAsync()) names.Add(r.GetString(0));
        foreach (var name in names.Where(n => n[..(n.IndexOf('_') + 1)] != Prefix))
        {
            var port = int.Parse(name[1..name.IndexOf('_')]);
            using var probe = new TcpClient();
            try { await probe.ConnectAsync(IPAddress.Loopback, port); continue; }
            catch (SocketException) { }
            try { await new NpgsqlCommand($"DROP DATABASE IF EXISTS \"{name}\" WITH (FORCE)", admin).ExecuteNonQueryAsync(); }
            catch (PostgresException) { }   // another stand-in dropped it first
        }
    }
}
