/*
 * Opens the SQLite file at dbPath and brings its Leads table to the current column set. The table
 * and its unique index are created if absent. The existing column names are then read, and an
 * ALTER TABLE is queued for each listed column not yet present. The queued statements run in one
 * transaction, so a database made with fewer columns is upgraded in place. Calling it again
 * changes nothing.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using Evtavan.BidRadar.Core;

namespace Evtavan.BidRadar.Data.Db;

public static class DbInit
{
    public static async Task EnsureAsync(string dbPath)
    {
        var cs = new SqliteConnectionStringBuilder
        {
            DataSource = dbPath
        }.ToString();

        await using var con = new SqliteConnection(cs);
        await con.OpenAsync();

        // IF NOT EXISTS leaves an older Leads table untouched even when it lacks newer columns,
        // which is why the column check below is still needed.
        const string sqlCreate = @"
CREATE TABLE IF NOT EXISTS Leads (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Source TEXT NOT NULL,
    Name TEXT NOT NULL,
    Address TEXT NULL,
    City TEXT NULL,
    State TEXT NULL,
    County TEXT NULL,

    Valuation REAL NULL,
    TotalCost REAL NULL,
    NewAdditionCost REAL NULL,
    RemodelingCost REAL NULL,

    Stage TEXT NULL,
    StatusReason TEXT NULL,
    SeenUtc TEXT NOT NULL,

    Score INTEGER NOT NULL DEFAULT 0,
    Why TEXT NULL,

    SourceUrl TEXT NULL,

    PermitNumber TEXT NULL,
    ApplicationNumber TEXT NULL,
    ProcessNumber TEXT NULL,

    PropertyType TEXT NULL,
    ScopeOfWork TEXT NULL,
    WorkItems TEXT NULL,

    AppliedUtc TEXT NULL,
    PlanAcceptedUtc TEXT NULL,
    IssuedUtc TEXT NULL,

    Latitude REAL NULL,
    Longitude REAL NULL,

    CompanyName TEXT NULL,
    CompanyAddress TEXT NULL,
    CompanyCity TEXT NULL,
    CompanyZip TEXT NULL,
    CompanyLicense TEXT NULL
);

CREATE UNIQUE INDEX IF NOT EXISTS UX_Leads_Source_Address_Name ON Leads(Source, Address, Name);
";

        await using (var cmd = con.CreateCommand())
        {
            cmd.CommandText = sqlCreate;
            await cmd.ExecuteNonQueryAsync();
        }

        // SQLite column names are case-insensitive, so a stored "latitude" must count as a match
        // for "Latitude" to avoid a duplicate-column error.
        var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        await using (var cmd = con.CreateCommand())
        {
            cmd.CommandText = "PRAGMA table_info(Leads);";
            await using var r = await cmd.ExecuteReaderAsync();

            while (await r.ReadAsync())
            {
                // Each table_info row describes one column, and its "name" field holds the column
                // name.
                existing.Add(r.GetString(r.GetOrdinal("name")));
            }
        }

        var addSql = new List<string>();

        // Queues an ALTER only for a missing column; the added columns are nullable with no
        // default, so existing rows read NULL for them.
        void Add(string name, string type)
        {
            if (!existing.Contains(name))
            {
                addSql.Add($"ALTER TABLE Leads ADD COLUMN {name} {type} NULL;");
            }
        }

        Add("StatusReason", "TEXT");

        Add("TotalCost", "REAL");
        Add("NewAdditionCost", "REAL");
        Add("RemodelingCost", "REAL");

        Add("PermitNumber", "TEXT");
        Add("ApplicationNumber", "TEXT");
        Add("ProcessNumber", "TEXT");

        Add("PropertyType", "TEXT");
        Add("ScopeOfWork", "TEXT");
        Add("WorkItems", "TEXT");

        Add("AppliedUtc", "TEXT");
        Add("PlanAcceptedUtc", "TEXT");
        Add("IssuedUtc", "TEXT");

        Add("Latitude", "REAL");
        Add("Longitude", "REAL");

        Add("CompanyName", "TEXT");
        Add("CompanyAddress", "TEXT");
        Add("CompanyCity", "TEXT");
        Add("CompanyZip", "TEXT");
        Add("CompanyLicense", "TEXT");

        // A table just built by sqlCreate already has every listed column, so addSql is empty and
        // no transaction is opened.
        if (addSql.Count > 0)
        {
            using var tx = con.BeginTransaction();

            foreach (var sql in addSql)
            {
                using var cmd = con.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = sql;
                await cmd.ExecuteNonQueryAsync();
            }

            tx.Commit();
        }

        await using (var cmd = con.CreateCommand())
        {
            // IF NOT EXISTS makes this a no-op when sqlCreate already built the index.
            cmd.CommandText = "CREATE UNIQUE INDEX IF NOT EXISTS UX_Leads_Source_Address_Name ON Leads(Source, Address, Name);";
            await cmd.ExecuteNonQueryAsync();
        }
    }
}
