/*
 * Tests LeadRepository against a SQLite file in its own temporary folder. The tests cover upserts
 * that merge repeated leads, rows dropped for a blank source, name or address, source URLs
 * rewritten to their html form, purging by age, and opening a database that DbInit prepared, with
 * or without a unique SourceUrl index. Each test builds leads with the Lead helper and reads them
 * back through GetLatestAsync or CountAllAsync.
 */
using Dapper;
using Evtavan.BidRadar.Core.Models;
using Evtavan.BidRadar.Data.Db;
using Evtavan.BidRadar.Data.Repositories;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Evtavan.Tests.BidRadar;

public sealed class LeadRepositoryTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets a fresh folder and an empty
    /// database.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("bidradar-").FullName;
    private string DbPath => Path.Combine(_dir, "leads.db");

    public void Dispose()
    {
        // Pooled SQLite connections can keep the database file open, so the pools are cleared
        // first to let the recursive delete succeed.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// SeenUtc is now minus daysAgo days. Source and address have fixed defaults, so unless a test
    /// overrides them, leads differ only by name.
    /// </summary>
    private static ProjectLead Lead(string name, int score = 0, int daysAgo = 0, string? url = null,
        string source = "Permits", string address = "1 Main St") =>
        new() { Source = source, Name = name, Address = address, Score = score, SourceUrl = url,
                SeenUtc = DateTime.UtcNow.AddDays(-daysAgo) };

    [Fact]
    public async Task Upsert_merges_duplicates_and_keeps_the_newest()
    {
        var repo = new LeadRepository(DbPath);
        // Two Roof leads and one Deck go in, then " Roof " with score 3. A count of 2 and a Roof
        // score of 3 show that the padded name matched the stored Roof and its later write won.
        await repo.UpsertManyAsync([Lead("Roof", score: 1, daysAgo: 2), Lead("Roof", score: 2, daysAgo: 1), Lead("Deck")]);
        await repo.UpsertManyAsync([Lead(" Roof ", score: 3)]);

        var latest = await repo.GetLatestAsync(10);
        Assert.Equal(2, await repo.CountAllAsync());
        Assert.Equal(3, latest.Single(l => l.Name == "Roof").Score);
    }

    [Fact]
    public async Task Upsert_drops_rows_without_source_name_or_address()
    {
        var repo = new LeadRepository(DbPath);
        // The whitespace source, the empty name and the null address each drop their lead, leaving
        // only Kept.
        await repo.InsertManyAsync([Lead("Roof", source: " "), Lead(""), Lead("Deck", address: null!), Lead("Kept")]);

        Assert.Equal("Kept", Assert.Single(await repo.GetLatestAsync(10)).Name);
    }

    /// <summary>
    /// An existing f value becomes f=html, a missing f is added with ? or &amp;, surrounding spaces
    /// are trimmed, and a blank URL is stored as null.
    /// </summary>
    [Theory]
    [InlineData("https://gis.example/rest/0/query?f=pjson", "https://gis.example/rest/0/query?f=html")]
    [InlineData("https://gis.example/rest/0/query?where=1&f=geojson", "https://gis.example/rest/0/query?where=1&f=html")]
    [InlineData(" https://gis.example/permit?id=7 ", "https://gis.example/permit?id=7&f=html")]
    [InlineData("https://gis.example/permit", "https://gis.example/permit?f=html")]
    [InlineData("  ", null)]
    public async Task Upsert_normalises_source_url_to_html(string url, string? expected)
    {
        var repo = new LeadRepository(DbPath);
        await repo.UpsertManyAsync([Lead("Roof", url: url)]);

        Assert.Equal(expected, Assert.Single(await repo.GetLatestAsync(1)).SourceUrl);
    }

    [Theory]
    [InlineData(14)]
    [InlineData(0)] // below 1 means the default 14 days
    public async Task Purge_removes_leads_older_than_the_retention(int days)
    {
        var repo = new LeadRepository(DbPath);
        await repo.UpsertManyAsync([Lead("Old", daysAgo: 20), Lead("Recent", daysAgo: 3)]);

        // Old, at 20 days, is past both 14 days and the default. Recent, at 3 days, stays, so
        // exactly one row is removed.
        Assert.Equal(1, await repo.PurgeOlderThanAsync(days));
        Assert.Equal("Recent", Assert.Single(await repo.GetLatestAsync(10)).Name);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)] // a file the first DbInit prepared, with its unique SourceUrl index
    public async Task Repository_opens_a_database_DbInit_prepared(bool sourceUrlUnique)
    {
        await DbInit.EnsureAsync(DbPath);
        await using (var con = new SqliteConnection($"Data Source={DbPath}"))
        {
            if (sourceUrlUnique)
                await con.ExecuteAsync("CREATE UNIQUE INDEX IF NOT EXISTS IX_Leads_SourceUrl ON Leads(SourceUrl);");
            // These rows are written with raw SQL, not through the repository; Roof's has an
            // f=json URL.
            await con.ExecuteAsync(@"INSERT INTO Leads (Source, Name, Address, SeenUtc, SourceUrl) VALUES
('Permits', 'Roof', '1 Main St', '2026-01-01T00:00:00.0000000Z', 'https://gis.example/q?f=json'),
('Permits', 'Deck', '1 Main St', '2026-01-02T00:00:00.0000000Z', 'https://gis.example/q?f=html');");
        }

        var repo = new LeadRepository(DbPath);
        await repo.UpsertManyAsync([new ProjectLead { Source = "Permits", Name = "Roof", Address = "1 Main St",
            StatusReason = "Issued", SeenUtc = DateTime.UtcNow }]);

        var latest = await repo.GetLatestAsync(10);
        // The upsert updates the existing Roof row, setting StatusReason, and its newer SeenUtc
        // puts it ahead of Deck.
        Assert.Equal(["Roof", "Deck"], latest.Select(l => l.Name));
        Assert.Equal("Issued", latest[0].StatusReason);
        Assert.Equal("https://gis.example/q?f=html", latest[1].SourceUrl);
    }
}
