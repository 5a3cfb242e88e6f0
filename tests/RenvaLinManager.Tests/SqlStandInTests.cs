using Dapper;
using LordeNix.Data;
using Xunit;

namespace RenvaLinManager.Tests;

[Collection("SqlStandIn")]
public class SqlStandInTests(SqlStandInFixture sql)
{
    [Fact]
    public async Task QueryWithoutParameters_ReturnsSampleProjects()
    {
        using var conn = await sql.Db.OpenConnectionAsync();
        var rows = (await conn.QueryAsync(SqlQueries.RecentProjects)).ToList();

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

        Assert.Equal(new[] { "Foreman", "Journeyman" }, rows.Select(r => (string)r.ClassName));
        Assert.Equal(58.00m, (decimal)rows[0].RTRate);
        Assert.Equal("North", (string)rows[1].Region);
    }
}
