/*
 * Keeps project leads in a local SQLite file through Dapper, opening a new connection for each
 * call. The constructor builds the connection string and runs EnsureSchema. EnsureSchema creates
 * or migrates the Leads table, cleans and dedupes stored rows, then adds the unique (Source,
 * Address, Name) index that the ON CONFLICT clause in UpsertManyAsync relies on. Writes go through
 * UpsertManyAsync, which normalizes and dedupes a batch before writing it in one transaction.
 * Dates are stored as round-trip ISO UTC text, so comparing and ordering the strings follows time
 * order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.Sqlite;
using Evtavan.BidRadar.Core.Models;

namespace Evtavan.BidRadar.Data.Repositories
{
    public sealed class LeadRepository
    {
        /// <summary>
        /// Connection string built once from the database path. Each method opens its own
        /// connection with it, so no connection is shared between calls.
        /// </summary>
        private readonly string _cs;

        public LeadRepository(string dbPath)
        {
            // GetDirectoryName gives empty or null for a bare file name; then no directory is
            // created and the file is resolved against the working directory.
            var dir = Path.GetDirectoryName(dbPath);
            if (!string.IsNullOrWhiteSpace(dir))
                Directory.CreateDirectory(dir);

            _cs = $"Data Source={dbPath}";
            // Runs synchronously in the constructor, so schema changes and data cleanup finish
            // before any method can use the table.
            EnsureSchema();
        }

        /// <summary>
        /// Delegates to UpsertManyAsync, so a lead whose key already exists updates that row
        /// instead of adding a second one.
        /// </summary>
        public Task InsertManyAsync(IReadOnlyList<ProjectLead> leads, CancellationToken ct = default)
            => UpsertManyAsync(leads, ct);

        public async Task ClearAllLeadsAsync(CancellationToken ct = default)
        {
            await using var con = new SqliteConnection(_cs);
            await con.OpenAsync(ct);

            await con.ExecuteAsync(new CommandDefinition(
                "DELETE FROM Leads;",
                cancellationToken: ct));

            // Shrink file so it "acts" cleared
            await con.ExecuteAsync(new CommandDefinition("VACUUM;", cancellationToken: ct));
        }

        /// <summary>
        /// Deletes rows whose SeenUtc text sorts before the cutoff and returns how many were
        /// removed. Values below 1 fall back to 14 days, so 0 or -5 both purge rows older than 14
        /// days.
        /// </summary>
        public async Task<int> PurgeOlderThanAsync(int retentionDays, CancellationToken ct = default)
        {
            if (retentionDays < 1) retentionDays = 14;

            // Uses the same round-trip format as ToIsoUtc and ends in Z, so the text comparison in
            // the SQL matches time order.
            var cutoff = DateTime.UtcNow.AddDays(-retentionDays)
                .ToString("o", CultureInfo.InvariantCulture);

            await using var con = new SqliteConnection(_cs);
            await con.OpenAsync(ct);

            var deleted = await con.ExecuteAsync(new CommandDefinition(
                "DELETE FROM Leads WHERE SeenUtc < @cutoff;",
                new { cutoff },
                cancellationToken: ct));

            // VACUUM rewrites the whole file, so it runs only when more than 50 rows were deleted.
            if (deleted > 50)
                await con.ExecuteAsync(new CommandDefinition("VACUUM;", cancellationToken: ct));

            return deleted;
        }

        public async Task<int> CountAllAsync(CancellationToken ct = default)
        {
            await using var con = new SqliteConnection(_cs);
            await con.OpenAsync(ct);

            return await con.ExecuteScalarAsync<int>(new CommandDefinition(
                "SELECT COUNT(*) FROM Leads;",
                cancellationToken: ct));
        }

        /// <summary>
        /// Order matters here. Columns must exist before the normalizing updates touch them, and
        /// blank and duplicate rows must be gone before the unique index is built, because building
        /// it over duplicates fails.
        /// </summary>
        private void EnsureSchema()
        {
            using var con = new SqliteConnection(_cs);
            con.Open();

            con.Execute("PRAGMA foreign_keys=ON;");
            // WAL mode is recorded in the database file and persists for later connections.
            // foreign_keys and synchronous apply only to this connection.
            con.Execute("PRAGMA journal_mode=WAL;");
            con.Execute("PRAGMA synchronous=NORMAL;");

            con.Execute(@"
CREATE TABLE IF NOT EXISTS Leads (
    Id        INTEGER PRIMARY KEY AUTOINCREMENT,
    Source    TEXT NOT NULL,
    Name      TEXT,
    Address   TEXT,
    City      TEXT,
    State     TEXT,
    County    TEXT,

    Valuation REAL,
    Stage     TEXT,
    StatusReason TEXT,

    SeenUtc   TEXT NOT NULL,

    Score     INTEGER NOT NULL DEFAULT 0,
    Why       TEXT,

    SourceUrl TEXT,

    -- extra permit fields (optional)
    PermitNumber      TEXT,
    ApplicationNumber TEXT,
    ProcessNumber     TEXT,

    PropertyType TEXT,
    ScopeOfWork  TEXT,
    WorkItems    TEXT,

    TotalCost        REAL,
    NewAdditionCost  REAL,
    RemodelingCost   REAL,

    AppliedUtc      TEXT,
    PlanAcceptedUtc TEXT,
    IssuedUtc       TEXT,

    Latitude  REAL,
    Longitude REAL,

    CompanyName    TEXT,
    CompanyAddress TEXT,
    CompanyCity    TEXT,
    CompanyZip     TEXT,
    CompanyLicense TEXT
);");

            // Ensure columns exist for older installs
            EnsureColumn(con, "StatusReason", "TEXT");

            // Each call re-reads the column list, so on a freshly created table every call finds
            // its column and changes nothing.
            EnsureColumn(con, "PermitNumber", "TEXT");
            EnsureColumn(con, "ApplicationNumber", "TEXT");
            EnsureColumn(con, "ProcessNumber", "TEXT");

            EnsureColumn(con, "PropertyType", "TEXT");
            EnsureColumn(con, "ScopeOfWork", "TEXT");
            EnsureColumn(con, "WorkItems", "TEXT");

            EnsureColumn(con, "TotalCost", "REAL");
            EnsureColumn(con, "NewAdditionCost", "REAL");
            EnsureColumn(con, "RemodelingCost", "REAL");

            EnsureColumn(con, "AppliedUtc", "TEXT");
            EnsureColumn(con, "PlanAcceptedUtc", "TEXT");
            EnsureColumn(con, "IssuedUtc", "TEXT");

            EnsureColumn(con, "Latitude", "REAL");
            EnsureColumn(con, "Longitude", "REAL");

            EnsureColumn(con, "CompanyName", "TEXT");
            EnsureColumn(con, "CompanyAddress", "TEXT");
            EnsureColumn(con, "CompanyCity", "TEXT");
            EnsureColumn(con, "CompanyZip", "TEXT");
            EnsureColumn(con, "CompanyLicense", "TEXT");

            // Runs before the key index is created, so a unique index on SourceUrl alone no longer
            // exists when upserts start.
            DropLegacyUniqueSourceUrlIndexes(con);

            // Normalize existing values (trim + safe SourceUrl)
            con.Execute(@"UPDATE Leads
SET
    Source  = TRIM(COALESCE(Source,'')),
    Name    = TRIM(COALESCE(Name,'')),
    Address = TRIM(COALESCE(Address,'')),
    SourceUrl = TRIM(COALESCE(SourceUrl,''));");

            // Migrate ArcGIS JSON endpoints -> HTML
            con.Execute(@"UPDATE Leads
SET SourceUrl = REPLACE(SourceUrl, 'f=pjson', 'f=html')
WHERE SourceUrl LIKE '%f=pjson%';");
            con.Execute(@"UPDATE Leads
SET SourceUrl = REPLACE(SourceUrl, 'f=json', 'f=html')
WHERE SourceUrl LIKE '%f=json%';");
            con.Execute(@"UPDATE Leads
SET SourceUrl = REPLACE(SourceUrl, 'f=geojson', 'f=html')
WHERE SourceUrl LIKE '%f=geojson%';");

            // Remove junk rows
            con.Execute(@"DELETE FROM Leads
WHERE (Source IS NULL OR TRIM(Source) = '')
   OR (Name IS NULL OR TRIM(Name) = '')
   OR (Address IS NULL OR TRIM(Address) = '');");

            // Dedupe: keep newest row per (Source, Address, Name)
            con.Execute(@"DELETE FROM Leads
WHERE Id NOT IN (
    SELECT MAX(Id)
    FROM Leads
    GROUP BY Source, Address, Name
);");

            // SQLite rejects an upsert whose ON CONFLICT target matches no unique index, so
            // UpsertManyAsync depends on this index. The dedupe above keeps MAX(Id), which is the
            // newest row because AUTOINCREMENT ids only grow.
            TryCreateUniqueKeyIndex(con);

            // Serves the SeenUtc ordering in GetLatestAsync and the range delete in
            // PurgeOlderThanAsync.
            con.Execute(@"CREATE INDEX IF NOT EXISTS IX_Leads_SeenUtc
ON Leads(SeenUtc);");

            con.Execute(@"CREATE INDEX IF NOT EXISTS IX_Leads_Source
ON Leads(Source);");

            con.Execute(@"CREATE INDEX IF NOT EXISTS IX_Leads_SourceUrl
ON Leads(SourceUrl);");
        }

        private static void EnsureColumn(SqliteConnection con, string colName, string colDef)
        {
            var cols = con.Query<string>("SELECT name FROM pragma_table_info('Leads');")
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            if (cols.Contains(colName)) return;

            con.Execute($"ALTER TABLE Leads ADD COLUMN {colName} {colDef};");
        }

        /// <summary>
        /// Drops unique indexes whose only column is SourceUrl or whose name contains SourceUrl. An
        /// upsert resolves conflicts only on its named target, so a second unique index would make
        /// an insert of a new key that shares a URL abort instead of updating.
        /// </summary>
        private static void DropLegacyUniqueSourceUrlIndexes(SqliteConnection con)
        {
            var indexes = con.Query<(string name, int unique)>(
                "SELECT name, [unique] FROM pragma_index_list('Leads');"
            ).ToList();

            foreach (var ix in indexes)
            {
                var name = ix.name;
                if (ix.unique != 1) continue;

                // The index name sits inside a string literal here, so single quotes are doubled.
                // The DROP below quotes it as an identifier, so double quotes are doubled there.
                var cols = con.Query<string>($"SELECT name FROM pragma_index_info('{name.Replace("'", "''")}');")
                    .ToList();

                bool unsafeSingleColUnique =
                    cols.Count == 1 && cols[0].Equals("SourceUrl", StringComparison.OrdinalIgnoreCase);

                bool knownBad =
                    name.Contains("SourceUrl", StringComparison.OrdinalIgnoreCase) ||
                    name.Equals("UX_Leads_SourceUrl", StringComparison.OrdinalIgnoreCase);

                if (!unsafeSingleColUnique && !knownBad) continue;

                con.Execute($"DROP INDEX IF EXISTS \"{name.Replace("\"", "\"\"")}\";");
            }
        }

        /// <summary>
        /// Builds the key index. If SQLite reports a constraint error because duplicates remain, it
        /// keeps the highest Id per key and tries once more; a second failure propagates.
        /// </summary>
        private static void TryCreateUniqueKeyIndex(SqliteConnection con)
        {
            try
            {
                con.Execute(@"CREATE UNIQUE INDEX IF NOT EXISTS UX_Leads_Source_Address_Name
ON Leads(Source, Address, Name);");
            }
            catch (SqliteException ex) when (ex.SqliteErrorCode == SQLitePCL.raw.SQLITE_CONSTRAINT)
            {
                con.Execute(@"DELETE FROM Leads
WHERE Id NOT IN (
    SELECT MAX(Id)
    FROM Leads
    GROUP BY Source, Address, Name
);");

                con.Execute(@"CREATE UNIQUE INDEX IF NOT EXISTS UX_Leads_Source_Address_Name
ON Leads(Source, Address, Name);");
            }
        }

        /// <summary>
        /// Trims the key fields, drops leads with any blank key part and dedupes before writing.
        /// Grouping uses the lowercased key joined by a unit separator, so "ab"+"c" and "a"+"bc"
        /// stay apart. The latest SeenUtc in each group wins, and on a tie the first in input order
        /// is kept. On a key clash the stored row keeps its Id and key columns and takes every
        /// other column from the lead.
        /// </summary>
        public async Task UpsertManyAsync(IReadOnlyList<ProjectLead> leads, CancellationToken ct = default)
        {
            if (leads is null || leads.Count == 0) return;

            // Normalize key fields
            var batch = leads
                .Where(l => l != null)
                .Select(l =>
                {
                    // Assigns back to the caller's objects, so their key fields stay trimmed after
                    // the call. Null becomes empty first, so the blank filter below catches
                    // missing values.
                    l.Source = (l.Source ?? "").Trim();
                    l.Name = (l.Name ?? "").Trim();
                    l.Address = (l.Address ?? "").Trim();

                    var url = NormalizeSourceUrl(l.SourceUrl);
                    // A blank normalized URL is stored as NULL rather than an empty string.
                    l.SourceUrl = string.IsNullOrWhiteSpace(url) ? null : url;
                    return l;
                })
                .Where(l => !string.IsNullOrWhiteSpace(l.Source)
                         && !string.IsNullOrWhiteSpace(l.Name)
                         && !string.IsNullOrWhiteSpace(l.Address))
                // Client-side dedupe to avoid inserting the same key repeatedly per run
                .GroupBy(l => $"{l.Source}\u001F{l.Address}\u001F{l.Name}".ToLowerInvariant())
                .Select(g => g.OrderByDescending(x => x.SeenUtc).First())
                .ToList();

            // Every lead may have been null or blank, which leaves nothing to write and no reason
            // to open a connection.
            if (batch.Count == 0) return;

            await using var con = new SqliteConnection(_cs);
            await con.OpenAsync(ct);

            // One transaction for the whole batch, so rows become visible together at commit. If
            // cancellation or an error stops the loop, disposing the uncommitted transaction rolls
            // back every row.
            await using var tx = await con.BeginTransactionAsync(ct);

            const string sql = @"
INSERT INTO Leads
(
    Source, Name, Address, City, State, County,
    Valuation, Stage, StatusReason,
    SeenUtc, Score, Why, SourceUrl,

    PermitNumber, ApplicationNumber, ProcessNumber,
    PropertyType, ScopeOfWork, WorkItems,
    TotalCost, NewAdditionCost, RemodelingCost,
    AppliedUtc, PlanAcceptedUtc, IssuedUtc,
    Latitude, Longitude,
    CompanyName, CompanyAddress, CompanyCity, CompanyZip, CompanyLicense
)
VALUES
(
    @Source, @Name, @Address, @City, @State, @County,
    @Valuation, @Stage, @StatusReason,
    @SeenUtc, @Score, @Why, @SourceUrl,

    @PermitNumber, @ApplicationNumber, @ProcessNumber,
    @PropertyType, @ScopeOfWork, @WorkItems,
    @TotalCost, @NewAdditionCost, @RemodelingCost,
    @AppliedUtc, @PlanAcceptedUtc, @IssuedUtc,
    @Latitude, @Longitude,
    @CompanyName, @CompanyAddress, @CompanyCity, @CompanyZip, @CompanyLicense
)
ON CONFLICT(Source, Address, Name) DO UPDATE SET
    City      = excluded.City,
    State     = excluded.State,
    County    = excluded.County,

    Valuation = excluded.Valuation,
    Stage     = excluded.Stage,
    StatusReason = excluded.StatusReason,

    SeenUtc   = excluded.SeenUtc,
    Score     = excluded.Score,
    Why       = excluded.Why,
    SourceUrl = excluded.SourceUrl,

    PermitNumber      = excluded.PermitNumber,
    ApplicationNumber = excluded.ApplicationNumber,
    ProcessNumber     = excluded.ProcessNumber,

    PropertyType = excluded.PropertyType,
    ScopeOfWork  = excluded.ScopeOfWork,
    WorkItems    = excluded.WorkItems,

    TotalCost        = excluded.TotalCost,
    NewAdditionCost  = excluded.NewAdditionCost,
    RemodelingCost   = excluded.RemodelingCost,

    AppliedUtc      = excluded.AppliedUtc,
    PlanAcceptedUtc = excluded.PlanAcceptedUtc,
    IssuedUtc       = excluded.IssuedUtc,

    Latitude  = excluded.Latitude,
    Longitude = excluded.Longitude,

    CompanyName    = excluded.CompanyName,
    CompanyAddress = excluded.CompanyAddress,
    CompanyCity    = excluded.CompanyCity,
    CompanyZip     = excluded.CompanyZip,
    CompanyLicense = excluded.CompanyLicense;";

            foreach (var l in batch)
            {
                ct.ThrowIfCancellationRequested();

                // Dapper binds parameters by member name. The date members are replaced by ISO
                // text, matching what PurgeOlderThanAsync compares against.
                var p = new
                {
                    l.Source,
                    l.Name,
                    l.Address,
                    l.City,
                    l.State,
                    l.County,
                    l.Valuation,
                    l.Stage,
                    l.StatusReason,

                    SeenUtc = ToIsoUtc(l.SeenUtc),
                    l.Score,
                    l.Why,
                    l.SourceUrl,

                    l.PermitNumber,
                    l.ApplicationNumber,
                    l.ProcessNumber,

                    l.PropertyType,
                    l.ScopeOfWork,
                    l.WorkItems,

                    l.TotalCost,
                    l.NewAdditionCost,
                    l.RemodelingCost,

                    AppliedUtc = ToIsoUtcNullable(l.AppliedUtc),
                    PlanAcceptedUtc = ToIsoUtcNullable(l.PlanAcceptedUtc),
                    IssuedUtc = ToIsoUtcNullable(l.IssuedUtc),

                    l.Latitude,
                    l.Longitude,

                    l.CompanyName,
                    l.CompanyAddress,
                    l.CompanyCity,
                    l.CompanyZip,
                    l.CompanyLicense
                };

                await con.ExecuteAsync(new CommandDefinition(sql, p, transaction: tx, cancellationToken: ct));
            }

            await tx.CommitAsync(ct);
        }

        /// <summary>
        /// Returns up to take rows, newest SeenUtc first, with higher Id breaking ties; Dapper maps
        /// columns to ProjectLead by name. SQLite treats a negative LIMIT as no limit, so take of
        /// -1 returns every row.
        /// </summary>
        public async Task<List<ProjectLead>> GetLatestAsync(int take, CancellationToken ct = default)
        {
            await using var con = new SqliteConnection(_cs);
            await con.OpenAsync(ct);

            const string sql = @"SELECT
    Id, Source, Name, Address, City, State, County,
    Valuation, Stage, StatusReason,
    SeenUtc, Score, Why, SourceUrl,

    PermitNumber, ApplicationNumber, ProcessNumber,
    PropertyType, ScopeOfWork, WorkItems,
    TotalCost, NewAdditionCost, RemodelingCost,
    AppliedUtc, PlanAcceptedUtc, IssuedUtc,
    Latitude, Longitude,
    CompanyName, CompanyAddress, CompanyCity, CompanyZip, CompanyLicense
FROM Leads
ORDER BY SeenUtc DESC, Id DESC
LIMIT @take;";

            var rows = await con.QueryAsync<ProjectLead>(
                new CommandDefinition(sql, new { take }, cancellationToken: ct)
            );

            return rows.ToList();
        }

        /// <summary>
        /// Utc values are formatted as they are. Local and Unspecified values are converted as if
        /// they were local time. The result always ends in Z, for example
        /// 2024-03-02T09:05:00.0000000Z.
        /// </summary>
        private static string ToIsoUtc(DateTime dt)
            => dt.Kind == DateTimeKind.Utc
                ? dt.ToString("o", CultureInfo.InvariantCulture)
                : dt.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);

        private static string? ToIsoUtcNullable(DateTime? dt)
            => dt is null ? null : ToIsoUtc(dt.Value);

        /// <summary>
        /// Returns null for blank input. Otherwise it trims the URL, rewrites pjson, json and
        /// geojson format values to html in any letter case, and appends f=html when the text f= is
        /// absent. It uses &amp; if a query string already exists, so .../query?where=1 becomes
        /// .../query?where=1&amp;f=html and .../query becomes .../query?f=html.
        /// </summary>
        private static string? NormalizeSourceUrl(string? url)
        {
            if (string.IsNullOrWhiteSpace(url)) return null;

            var u = url.Trim();

            // If someone stored pjson/json/geojson, convert to html for user opens
            u = u.Replace("f=pjson", "f=html", StringComparison.OrdinalIgnoreCase);
            // f=json is not a substring of f=pjson or f=geojson, so each replacement changes only
            // its own value whatever their order.
            u = u.Replace("f=json", "f=html", StringComparison.OrdinalIgnoreCase);
            u = u.Replace("f=geojson", "f=html", StringComparison.OrdinalIgnoreCase);

            // If the URL has no f parameter, default to html
            if (!u.Contains("f=", StringComparison.OrdinalIgnoreCase))
            {
                u = u.Contains("?") ? (u + "&f=html") : (u + "?f=html");
            }

            return u;
        }
    }
}
