/*
 * Runs the shared SQL queries through Dapper against the sample databases from the fixture.
 * Results come back as dynamic rows and are checked by column name against known sample values.
 * Every test opens its own connection from the shared DatabaseConnection.
 */
using Dapper;
using LordeNix.Data;
using Xunit;

namespace RenvaLinManager.Tests;

/// <summary>
/// Shares the single fixture instance with every other class in the SqlStandIn collection.
/// </summary>
[Collection("SqlStandIn")]
public class SqlStandInTests(SqlStandInFixture sql)
{
    [Fact]
    public async Task QueryWithoutParameters_ReturnsSampleProjects()
    {
        using var conn = await sql.Db.OpenConnectionAsync();
        var rows = (await conn.QueryAsync(SqlQueries.RecentProjects)).ToList();

        // Row 0 is checked as County Library Renovation, so the query's ordering decides which
        // project comes first.
        Assert.Equal(4, rows.Count);
        Assert.Equal("County Library Renovation", (string)rows[0].Project);
        Assert.Equal("Dana Ruiz", (string)rows[0].Estimator);
        Assert.Equal(1, (int)rows[0].Bids);
    }

    [Fact]
    public async Task QueryWithParameters_ReturnsTheBidsCrewRates()
    {
        using var conn = await sql.Db.OpenConnectionAsync();
        var rows = (await conn.QueryAsync(SqlQueries.CrewRatesForBid,
            new { bidUid = Guid.Parse("b0000000-0000-0000-0000-000000000001") })).ToList();

        // The order is checked as well: Foreman before Journeyman.
        Assert.Equal(new[] { "Foreman", "Journeyman" }, rows.Select(r => (string)r.ClassName));
        Assert.Equal(58.00m, (decimal)rows[0].RTRate);
        Assert.Equal("North", (string)rows[1].Region);
    }

    [Fact]
    public async Task CostCodesFromRows_SumEachItemsLaborAndMaterialRowsOnce()
    {
        using var conn = await sql.Db.OpenConnectionAsync();
        var rows = (await conn.QueryAsync(SqlQueries.CostCodeFromRows,
            new { bidUid = Guid.Parse("b0000000-0000-0000-0000-000000000001") })).ToList();

        // 03-300 Slab on grade: one labor row (31,000) and two material rows (8,700 + 3,570)
        var slab = rows.Single(r => (string)r.Code == "03-300");
        Assert.Equal(31000m, (decimal)slab.Labor);
        // Two material rows summed: 8,700 + 3,570 = 12,270.
        Assert.Equal(12270m, (decimal)slab.Material);
        // Total is labor plus material: 31,000 + 12,270 = 43,270.
        Assert.Equal(43270m, (decimal)slab.Total);
    }

    [Fact]
    public async Task SchemaDumpAndTableInventory_CountEachTablesRowsOnce()
    {
        using var conn = await sql.Db.OpenConnectionAsync();
        var dump = (await conn.QueryAsync(SqlQueries.SchemaDump)).ToList();
        var inventory = (await conn.QueryAsync(SqlQueries.TableInventory)).ToList();

        // SchemaDump yields one row per column, so the Bid table appears 10 times.
        Assert.Equal(10, dump.Count(r => (string)r.TableName == "Bid"));
        // Convert.ToInt64 accepts whichever integer type RowCount comes back as.
        Assert.Equal(8L, Convert.ToInt64(dump.First(r => (string)r.TableName == "Bid").RowCount));
        var bid = inventory.Single(r => (string)r.TableName == "Bid");
        // The inventory holds one row per table, with the columns counted in ColumnCount.
        Assert.Equal(10, (int)bid.ColumnCount);
        Assert.Equal(8L, Convert.ToInt64(bid.RowCount));   // not once per column
    }
}
