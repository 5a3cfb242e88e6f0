/*
 * Loads each bid analytics view into a shown form against the shared SQL fixture database, then
 * checks its grids, cards, charts and Excel exports against figures the test works out from the
 * same bid rows. SampleBids reads every non-deleted bid with its project, status, totals, lead
 * estimator, sector and office. WinRate and SizeBucket reproduce the rate and size banding the
 * views must show. Every test body runs through UiThread.Run, controls are found by walking the
 * host's descendants, and AssertExportMatches answers the save prompt with a temporary path and
 * reads the saved workbook back.
 */
using ClosedXML.Excel;
using Dapper;
using LordeNix;
using LordeNix.Controls;
using LordeNix.Helpers;
using LordeNix.Views;
using Xunit;

namespace RenvaLinManager.Tests;

/// <summary>
/// The read-only bid analytics views (All Bids, Bid Comparison, Reports, Win Rate Analytics, Estimators)
/// against the sample database: what each shows must follow from the sample bid rows.
/// </summary>
[Collection("SqlStandIn")]
public class AnalyticsViewsTests(SqlStandInFixture sql)
{
    // ── The sample rows, read plainly ─────────────────────────────────────
    sealed record SampleBid(string Project, string ProjectNum, string BidNo, string BidName, string Status,
        bool IsWon, bool IsLost, bool IsActive, decimal Total, decimal L, decimal M, decimal E, decimal S, decimal O,
        string Estimator, string Sector, string Office, string Month);

    /// <summary>
    /// Missing joined rows become placeholders so grouping never meets null: no lead estimator
    /// gives "(Unassigned)", no class "(Uncategorized)" and no company "(No office)", while missing
    /// totals read as 0 through Dec. Month is the project's creation date as yyyy-MM, the key the
    /// month summary groups by.
    /// </summary>
    async Task<List<SampleBid>> SampleBids()
    {
        using var conn = await sql.Db.OpenConnectionAsync();
        return (await conn.QueryAsync(@"
            SELECT bp.Name AS Project, bp.ProjectNum, b.BidNo, b.BidName, bs.Name AS Status, bs.IsWon, bs.IsLost, b.IsActive,
                   bt.RealTotalAmount AS Total, bt.LRealTotalAmount AS L, bt.MRealTotalAmount AS M, bt.ERealTotalAmount AS E,
                   bt.SRealTotalAmount AS S, bt.ORealTotalAmount AS O, e.FirstName, e.LastName, bpc.Name AS Sector,
                   c.Name AS Office, bp.CreatedDate
            FROM dbo.Bid b
            JOIN dbo.BidProject bp ON b.BidProjectUid=bp.Uid
            LEFT JOIN dbo.BidStatus bs ON b.BidStatusUid=bs.Uid
            LEFT JOIN dbo.BidTotal bt ON b.Uid=bt.BidUid
            LEFT JOIN dbo.Employee e ON bp.LeadEstimatorUid=e.Uid
            LEFT JOIN dbo.BidProjectClass bpc ON bp.BidProjectClassUid=bpc.Uid
            LEFT JOIN dbo.CompanyInfo c ON bp.CompanyInfoUid=c.Uid
            WHERE b.IsDeleted=0")).Select(r => new SampleBid(
                (string)r.Project, Convert.ToString(r.ProjectNum), Convert.ToString(r.BidNo), (string)r.BidName, (string)r.Status,
                (bool)r.IsWon, (bool)r.IsLost, (bool)r.IsActive, Dec(r.Total), Dec(r.L), Dec(r.M), Dec(r.E), Dec(r.S), Dec(r.O),
                r.FirstName == null ? "(Unassigned)" : $"{r.FirstName} {r.LastName}", (string?)r.Sector ?? "(Uncategorized)",
                (string?)r.Office ?? "(No office)", ((DateTime)r.CreatedDate).ToString("yyyy-MM"))).ToList();
    }

    /// <summary>
    /// Null, as for a bid with no total row, counts as zero; anything else goes through
    /// Convert.ToDecimal.
    /// </summary>
    static decimal Dec(object? v) => v == null ? 0m : Convert.ToDecimal(v);

    /// <summary>
    /// Undecided bids are ignored: 3 won and 1 lost give 3 ÷ 4 × 100 = 75, and a set with nothing
    /// decided gives 0 instead of dividing by zero.
    /// </summary>
    static decimal WinRate(IEnumerable<SampleBid> bids)
    {
        int won = bids.Count(b => b.IsWon), decided = won + bids.Count(b => b.IsLost);
        return decided > 0 ? (decimal)won / decided * 100m : 0m;
    }

    /// <summary>
    /// Upper bounds are exclusive, so exactly 100,000 falls in "$100K–$500K", as 250,000 does, and
    /// 10,000,000 and above land in "&gt; $10M".
    /// </summary>
    static string SizeBucket(decimal total) =>
        total < 100000m ? "< $100K" : total < 500000m ? "$100K–$500K" : total < 1000000m ? "$500K–$1M" :
        total < 5000000m ? "$1M–$5M" : total < 10000000m ? "$5M–$10M" : "> $10M";

    // ── All Bids ──────────────────────────────────────────────────────────
    [Fact]
    public void AllBids_ListsEveryBidByStatus_ColoursStatus_AndExportsTheGrid() => UiThread.Run(async () =>
    {
        var bids = await SampleBids();
        using var form = HostForm(out var host);
        await new BidsView(sql.Db).LoadAsync(host);

        var grid = Find<DataGridView>(host).Single();
        var statuses = grid.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells["Status"].Value).ToList();
        // Status counts are compared as dictionaries, so the grid may list bids in any order as
        // long as each status appears as often as in the sample.
        Assert.Equal(bids.GroupBy(b => b.Status).ToDictionary(g => g.Key, g => g.Count()),
                     statuses.GroupBy(s => s).ToDictionary(g => g.Key, g => g.Count()));
        // The Total column, read through Dec, must add up to the sample's sum, so no bid is
        // dropped or counted twice.
        Assert.Equal(bids.Sum(b => b.Total), grid.Rows.Cast<DataGridViewRow>().Sum(r => Dec(r.Cells["Total"].Value)));

        var wonRow = grid.Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells["Status"].Value == "Won");
        Color fore = Color.Empty;
        // Reading FormattedValue makes the grid raise CellFormatting for that cell. The handler
        // captures the fore colour set for the Won row, which must equal the theme's Won badge
        // colour.
        grid.CellFormatting += (s, e) => { if (e.RowIndex == wonRow.Index) fore = e.CellStyle.ForeColor; };
        _ = wonRow.Cells["Status"].FormattedValue;
        Assert.Equal(LordeNix.Theme.AppTheme.StatusBadge["Won"].Fg, fore);

        // The exported workbook must carry the same header and rows as the grid's own table.
        AssertExportMatches(Find<Button>(host).Single(b => b.Text == "Export"), ExportHelper.TableFromGrid(grid));
    });

    // ── Bid Comparison ────────────────────────────────────────────────────
    [Fact]
    public void BidComparison_ShowsTheLmesoSplitOfTwoChosenBids_AndAsksForTwo() => UiThread.Run(async () =>
    {
        var bids = await SampleBids();
        using var form = HostForm(out var host);
        await new BidCompareView(sql.Db).LoadAsync(host);
        // Ordering by Left makes combos[0] the leftmost picker, so the indices below name the
        // first, second and third choice.
        var combos = Find<ComboBox>(host).OrderBy(c => c.Left).ToList();
        string Placeholder() => Find<Label>(host).SingleOrDefault(l => l.Text.Contains("Select 2 or more bids"))?.Text ?? "";

        combos[0].SelectedIndex = 1;
        // One chosen bid is not enough, so the prompt label must still be there.
        Assert.NotEmpty(Placeholder());

        combos[1].SelectedIndex = 2;
        // DoEvents lets queued UI messages run before the prompt is checked again.
        Application.DoEvents();
        Assert.Empty(Placeholder());
        // A picker item reads Project, two spaces, a dash, two spaces, BidName, two spaces, then
        // (#BidNo), and each must match exactly one sample bid.
        var chosen = new[] { combos[0].SelectedItem!.ToString(), combos[1].SelectedItem!.ToString() }
            .Select(text => bids.Single(b => text == $"{b.Project}  -  {b.BidName}  (#{b.BidNo})")).ToList();

        // Rows top to bottom: Total, L, M, E, S, O amounts, then L/M/E/S shares; one cell per chosen bid.
        var rows = Find<TableLayoutPanel>(host).Where(t => t.Controls.Cast<Control>().Any(c => c.Tag is string))
            .OrderBy(t => t.Top)
            .Select(t => t.Controls.Cast<Control>().Where(c => c.Tag is string)
                .OrderBy(c => t.GetColumn(c)).Select(c => (string)c.Tag).ToList()).ToList();
        // Shares to one decimal, with 0 for a zero total: a part of 25 on a total of 200 gives
        // "12.5%".
        string Pct(decimal part, decimal total) => $"{(total > 0 ? part / total * 100 : 0):N1}%";
        // Each function is applied to both chosen bids, giving one expected list per row with the
        // first pick's value before the second's, so rows and columns must both line up.
        var expected = new[] { (Func<SampleBid, string>)(b => BidCompareView.FmtMoney(b.Total)),
            b => BidCompareView.FmtMoney(b.L), b => BidCompareView.FmtMoney(b.M), b => BidCompareView.FmtMoney(b.E),
            b => BidCompareView.FmtMoney(b.S), b => BidCompareView.FmtMoney(b.O),
            b => Pct(b.L, b.Total), b => Pct(b.M, b.Total), b => Pct(b.E, b.Total), b => Pct(b.S, b.Total) }
            .Select(f => chosen.Select(f).ToList()).ToList();
        Assert.Equal(expected, rows);

        // A new choice rebuilds the grid and releases the one it replaces.
        List<Control> Grid() => Find<TableLayoutPanel>(host).Where(t => t.Controls.Cast<Control>().Any(c => c.Tag is string))
            .SelectMany(t => UiThread.Descendants(t).Prepend(t)).ToList();
        // Captured before the third choice so the old controls can be checked for disposal after
        // the rebuild.
        var shown = Grid();
        combos[2].SelectedIndex = 3;
        Assert.NotEmpty(Grid());
        Assert.All(shown, c => Assert.True(c.IsDisposed));

        // Resetting the third and then the second picker to their first entry leaves fewer than
        // two bids chosen, so the prompt must come back.
        combos[2].SelectedIndex = 0;
        combos[1].SelectedIndex = 0;
        Assert.NotEmpty(Placeholder());
    });

    // ── Reports ───────────────────────────────────────────────────────────
    [Fact]
    public void Reports_ShowsOverviewAndSummaryByOffice_AndExportsIt() => UiThread.Run(async () =>
    {
        var bids = await SampleBids();
        using var form = HostForm(out var host);
        await new ReportsView(sql.Db).LoadAsync(host);

        // Cards are keyed by label. BIDS uses N0 grouping, and WIN RATE rounds WinRate to a whole
        // percent.
        var cards = Find<StatCard>(host).ToDictionary(c => c.Label, c => c.Value);
        Assert.Equal(bids.Count.ToString("N0"), cards["BIDS"]);
        Assert.Equal($"{bids.Count(b => b.IsWon)} / {bids.Count(b => b.IsLost)}", cards["WON / LOST"]);
        Assert.Equal($"{WinRate(bids):N0}%", cards["WIN RATE"]);

        // Combo finds a picker by its first item, so "All Bids" picks the report-kind selector.
        Combo(host, "All Bids").SelectedItem = "Summary - by Office";
        // One expected row per office, largest total first: office, distinct project numbers, bid
        // count, won, lost, total of active bids, total of all bids, with amounts formatted 0.##
        // as Cell formats the grid's values.
        var expected = bids.GroupBy(b => b.Office).OrderByDescending(g => g.Sum(b => b.Total)).Select(g =>
            $"{g.Key}|{g.Select(b => b.ProjectNum).Distinct().Count()}|{g.Count()}|{g.Count(b => b.IsWon)}|{g.Count(b => b.IsLost)}|" +
            $"{g.Where(b => b.IsActive).Sum(b => b.Total):0.##}|{g.Sum(b => b.Total):0.##}");
        var grid = Find<DataGridView>(host).Single();
        Assert.Equal(expected, Rows(ExportHelper.TableFromGrid(grid)));

        AssertExportMatches(Find<Button>(host).Single(b => b.Text == "Export"), ExportHelper.TableFromGrid(grid));
    });

    [Theory]
    [InlineData("All statuses", null)]
    [InlineData("Won", null)]
    [InlineData("Lost", null)]
    [InlineData("Open (undecided)", "(No office)")]
    [InlineData("Active only", "Contoso Construction")]
    public void Reports_FiltersNarrowTheBidList(string status, string? office) => UiThread.Run(async () =>
    {
        var bids = await SampleBids();
        using var form = HostForm(out var host);
        await new ReportsView(sql.Db).LoadAsync(host);

        Combo(host, "All statuses").SelectedItem = status;
        // An office is chosen only in the cases that supply one; the others test the status filter
        // over all offices.
        if (office != null) Combo(host, "All offices").SelectedItem = office;

        // Open means neither won nor lost, and "All statuses" falls to the default and keeps every
        // bid. Both sides are sorted by bid name, so only which bids are listed is checked, not
        // the grid's order.
        var expected = bids.Where(b => status switch
            {
                "Won" => b.IsWon, "Lost" => b.IsLost, "Open (undecided)" => !b.IsWon && !b.IsLost,
                "Active only" => b.IsActive, _ => true
            })
            .Where(b => office == null || b.Office == office)
            .Select(b => b.BidName).OrderBy(n => n);
        var table = ExportHelper.TableFromGrid(Find<DataGridView>(host).Single());
        Assert.Equal(expected, table.Rows.Cast<System.Data.DataRow>().Select(r => (string)r["Bid Name"]).OrderBy(n => n));
    });

    [Fact]
    public void Reports_SummaryByMonth_GroupsBidsByTheProjectsMonth() => UiThread.Run(async () =>
    {
        var bids = await SampleBids();
        using var form = HostForm(out var host);
        await new ReportsView(sql.Db).LoadAsync(host);

        Combo(host, "All Bids").SelectedItem = "Summary - by Month";
        // Month keys are yyyy-MM from the project's creation date, ordered by total value, largest
        // first.
        var expected = bids.GroupBy(b => b.Month).OrderByDescending(g => g.Sum(b => b.Total))
            .Select(g => $"{g.Key}|{g.Count()}|{g.Sum(b => b.Total):0.##}");
        var table = ExportHelper.TableFromGrid(Find<DataGridView>(host).Single());
        // Cells are read by column name, and Total Value is formatted 0.## to match the expected
        // sums.
        Assert.Equal(expected, table.Rows.Cast<System.Data.DataRow>().Select(r => $"{r["Month"]}|{r["Bids"]}|{r["Total Value"]:0.##}"));
    });

    // ── Win Rate Analytics ────────────────────────────────────────────────
    [Fact]
    public void WinRate_ShowsWonLostRate_AndRatesByEstimatorSectorAndSize() => UiThread.Run(async () =>
    {
        var bids = await SampleBids();
        using var form = HostForm(out var host);
        await new WinRateView(sql.Db).LoadAsync(host);

        var kpi = Find<StatCard>(host).ToDictionary(c => c.Label);
        int won = bids.Count(b => b.IsWon), lost = bids.Count(b => b.IsLost);
        // The overall card shows WinRate to one decimal, and its subtitle gives won, lost and
        // their sum.
        Assert.Equal($"{WinRate(bids):N1}%", kpi["OVERALL WIN RATE"].Value);
        Assert.Equal($"{won}W / {lost}L of {won + lost}", kpi["OVERALL WIN RATE"].Subtitle);
        Assert.Equal(bids.Count.ToString("N0"), kpi["TOTAL BIDS"].Value);

        // Chart cards are the panels whose Tag is a list of (name, value, sub1, sub2) tuples,
        // keyed by the panel's Text title.
        var cards = Find<Panel>(host).Where(p => p.Tag is List<(string, decimal, string, string)>)
            .ToDictionary(p => p.Text, p => (List<(string Name, decimal Value, string Sub1, string Sub2)>)p.Tag);

        // Estimators with no decided bid show no rate; the others won ÷ (won + lost).
        Assert.Equal(bids.GroupBy(b => b.Estimator).OrderByDescending(g => g.Sum(b => b.Total))
                .Select(g => (g.Key, g.Sum(b => b.Total), g.Any(b => b.IsWon || b.IsLost) ? $"{WinRate(g):N0}% win" : "")),
            cards["Pipeline by Estimator"].Select(r => (r.Name, r.Value, r.Sub2)));
        // Sector counts are compared after sorting by name, so the card's own order is not
        // checked.
        Assert.Equal(bids.GroupBy(b => b.Sector).Select(g => (g.Key, (decimal)g.Count())).OrderBy(x => x.Key),
            cards["Bids by Market Sector"].Select(r => (r.Name, r.Value)).OrderBy(x => x.Name));

        var order = new[] { "< $100K", "$100K–$500K", "$500K–$1M", "$1M–$5M", "$5M–$10M", "> $10M" };
        // Buckets must appear smallest first in this fixed order, only where they hold at least
        // one bid, and a bucket with wins notes "N won" in its second subtitle.
        Assert.Equal(bids.GroupBy(b => SizeBucket(b.Total)).OrderBy(g => Array.IndexOf(order, g.Key))
                .Select(g => (g.Key, (decimal)g.Count(), g.Any(b => b.IsWon) ? $"{g.Count(b => b.IsWon)} won" : "")),
            cards["Bid Volume by Size"].Select(r => (r.Name, r.Value, r.Sub2)));
    });

    [Fact]
    public void WinRate_TrendEndsWithThisMonth_AndChartRowsRunTopToBottom() => UiThread.Run(async () =>
    {
        // One bid a month across the 18-month look-back, this month included: 19 calendar months in all.
        var projects = Enumerable.Range(0, 19).Select(k => new
        {
            Uid = Guid.NewGuid(), Name = $"Trend month {k}",
            CreatedDate = k < 18 ? DateTime.Today.AddMonths(-k) : DateTime.Today.AddMonths(-k).AddDays(1).AddSeconds(-1),
        }).ToList();
        // Kept so the finally block removes exactly the rows this test inserted, whatever fails in
        // between.
        var ids = projects.Select(p => p.Uid).ToList();
        using (var conn = await sql.Db.OpenConnectionAsync())
        {
            // Dapper runs the INSERT once per list element. The project for k = 18 sits at the
            // last second of its day, 18 months back, and the month assertion below requires it to
            // stay out of the trend.
            await conn.ExecuteAsync("INSERT INTO dbo.BidProject (Uid, Name, CreatedDate) VALUES (@Uid, @Name, @CreatedDate)", projects);
            // Each project gets one non-deleted bid named after it, so every month has a bid to
            // count.
            await conn.ExecuteAsync("INSERT INTO dbo.Bid (BidName, BidProjectUid, IsDeleted) VALUES (@Name, @Uid, 0)", projects);
        }
        try
        {
            using var form = HostForm(out var host);
            await new WinRateView(sql.Db).LoadAsync(host);

            // The trend shows the latest 18 months, oldest first, ending with this month.
            var trend = (System.Collections.IList)Find<Panel>(host)
                .Single(p => p.Tag is System.Collections.IList l && l.GetType().GetGenericArguments()[0].Name == "TrendRow").Tag;
            // The trend list is found by its element type name, TrendRow, and each row's Month
            // field is read by reflection.
            var months = trend.Cast<object>().Select(r => (string)r.GetType().GetField("Month").GetValue(r)).ToList();
            // k runs from 17 down to 0, so the expected months go from 17 months back to the
            // current month, oldest first.
            Assert.Equal(Enumerable.Range(0, 18).Reverse().Select(k => DateTime.Today.AddMonths(-k).ToString("yyyy-MM")), months);

            // Chart rows 1, 2 and 3 from top to bottom.
            var rowsInOrder = new[] { "Avg Bid Value by Estimator", "Bid Volume by Size", "Pipeline by Estimator" };
            // A card's chart row is its parent container, so sorting by the parents' Top gives the
            // row order.
            int Top(string card) => Find<Panel>(host).Single(p => p.Text == card).Parent.Top;
            Assert.Equal(rowsInOrder, rowsInOrder.OrderBy(Top));
        }
        finally
        {
            using var conn = await sql.Db.OpenConnectionAsync();
            // Dapper expands @ids into one parameter per Guid. Bids are deleted first because they
            // point at the projects through BidProjectUid.
            await conn.ExecuteAsync("DELETE FROM dbo.Bid WHERE BidProjectUid IN @ids", new { ids });
            await conn.ExecuteAsync("DELETE FROM dbo.BidProject WHERE Uid IN @ids", new { ids });
        }
    });

    // ── Estimators ────────────────────────────────────────────────────────
    [Theory]
    [InlineData("All", "")]
    [InlineData("Active", "")]
    [InlineData("New", "")]
    [InlineData("All", "patel")]
    public void Estimators_ExportsTheShownTeamWithBidsWonLostAndWinRate(string tab, string search) => UiThread.Run(async () =>
    {
        var bids = await SampleBids();
        List<dynamic> employees;
        using (var conn = await sql.Db.OpenConnectionAsync())
            employees = (await conn.QueryAsync("SELECT FirstName, LastName, EMail, Position FROM dbo.Employee")).ToList();
        using var form = HostForm(out var host);
        await new EstimatorsView(sql.Db).LoadAsync(host);

        Find<Button>(host).Single(b => b.Text == tab).PerformClick();
        if (search != "") Find<TextBox>(host).Single().Text = search;

        // Active keeps employees with at least one bid and New those with none. The search must
        // appear, ignoring case, in name, e-mail and position joined by spaces, and an empty
        // search matches everyone. The rate is WinRate rounded to one decimal: 2 won and 1 lost
        // give 66.666…, shown as "66.7".
        var expected = employees.Select(e => (Name: $"{e.FirstName} {e.LastName}", Text: $"{e.FirstName} {e.LastName} {e.EMail} {e.Position}"))
            .Select(e => (e.Name, e.Text, Bids: bids.Where(b => b.Estimator == e.Name).ToList()))
            .Where(e => tab != "Active" || e.Bids.Count > 0)
            .Where(e => tab != "New" || e.Bids.Count == 0)
            .Where(e => e.Text.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0)
            .OrderByDescending(e => e.Bids.Sum(b => b.Total))
            .Select(e => $"{e.Name}|{e.Bids.Count}|{e.Bids.Count(b => b.IsWon)}|{e.Bids.Count(b => b.IsLost)}|" +
                         $"{Math.Round(WinRate(e.Bids), 1):0.##}|{e.Bids.Sum(b => b.Total):0.##}");

        // No shown table is passed, so only the saved rows come back, and they are checked on the
        // next line.
        var saved = AssertExportMatches(Find<Button>(host).Single(b => b.Text == "Export"), null);
        // Only exported columns 0, 3, 5, 6, 7 and 8 are compared, in the same order as the
        // expected name, bids, won, lost, rate and total.
        Assert.Equal(expected, saved.Select(r => string.Join("|", r[0], r[3], r[5], r[6], r[7], r[8])));
    });

    [Fact]
    public void Estimators_RebuildingTheCardsReleasesThePreviousOnes() => UiThread.Run(async () =>
    {
        using var form = HostForm(out var host);
        await new EstimatorsView(sql.Db).LoadAsync(host);
        // The cards are the controls whose type name is DoubleBuffered.
        List<Control> Cards() => Find<Control>(host).Where(c => c.GetType().Name == "DoubleBuffered").ToList();

        // A search, a tab click and a layout switch each rebuild the cards. Every card shown
        // before the change must be disposed afterwards, and new ones must appear.
        foreach (var change in new Action[]
        {
            () => Find<TextBox>(host).Single().Text = "a",
            () => Find<Button>(host).Single(b => b.Text == "Active").PerformClick(),
            () => Find<Button>(host).Single(b => b.Text == "List").PerformClick(),
        })
        {
            var shown = Cards();
            Assert.NotEmpty(shown);
            change();
            Assert.NotEmpty(Cards());
            Assert.All(shown, c => Assert.True(c.IsDisposed));
        }
    });

    // ── Navigation ────────────────────────────────────────────────────────
    [Fact]
    public void MainForm_NavigationOpensEachAnalyticsView() => UiThread.Run(async () =>
    {
        using var form = new MainForm();
        form.Database.LoadFromConfig(sql.Config);
        var opened = new List<BaseView>();
        foreach (var title in new[] { "All Bids", "Bid Comparison", "Reports", "Win Rate Analytics", "Estimators" })
            opened.Add(await form.OpenViewAsync(title));
        Assert.Equal(new[] { "BidsView", "BidCompareView", "ReportsView", "WinRateView", "EstimatorsView" },
                     opened.Select(v => v.GetType().Name));
        Assert.All(opened.Take(4), v => Assert.True(v.IsDisposed));   // each view left is disposed
    });

    // ── Helpers ───────────────────────────────────────────────────────────
    static Form HostForm(out Panel host)
    {
        // The form is shown at 1280 by 800 so layout sizes and positions are real. The caller owns
        // the form and disposes it with using.
        var form = new Form { Size = new Size(1280, 800) };
        host = new Panel { Dock = DockStyle.Fill };
        form.Controls.Add(host);
        form.Show();
        return form;
    }

    /// <summary>
    /// Searches every descendant below root, not only its direct children.
    /// </summary>
    static IEnumerable<T> Find<T>(Control root) where T : Control => UiThread.Descendants(root).OfType<T>();

    /// <summary>
    /// Pickers are told apart by their first item text, which must match exactly one combo box.
    /// </summary>
    static ComboBox Combo(Control root, string firstItem) =>
        Find<ComboBox>(root).Single(c => c.Items.Count > 0 && c.Items[0].ToString() == firstItem);

    /// <summary>
    /// Numbers are written 0.## so grid values and workbook numbers compare as the same text:
    /// 1500.50 becomes "1500.5" and 3.00 becomes "3". Null and DBNull become empty.
    /// </summary>
    static string Cell(object? v) => v switch
    {
        null or DBNull => "",
        decimal or double or float or int or long => Convert.ToDecimal(v).ToString("0.##"),
        _ => v.ToString()!
    };

    /// <summary>
    /// Gives one pipe-joined string per data row, in the table's order.
    /// </summary>
    static IEnumerable<string> Rows(System.Data.DataTable t) =>
        t.Rows.Cast<System.Data.DataRow>().Select(r => string.Join("|", r.ItemArray.Select(Cell)));

    /// <summary>
    /// Clicks an Export button with the save dialog answered, and returns the workbook's data rows; when
    /// <paramref name="shown"/> is given, the header and rows must be those of the shown table.
    /// </summary>
    static List<string[]> AssertExportMatches(Button export, System.Data.DataTable? shown)
    {
        // A new name for each call, so no test reads another's workbook.
        var path = Path.Combine(Path.GetTempPath(), $"analytics-{Guid.NewGuid():N}.xlsx");
        // The responder answers the save prompt with this path in place of a dialog.
        ExportHelper.SavePathResponder = _ => path;
        try
        {
            export.PerformClick();
            using var wb = new XLWorkbook(path);
            var ws = wb.Worksheet(1);
            // Reads every used row of the first sheet, header included. Numeric cells go through
            // Cell so a stored 12 reads "12", as on the grid side.
            var all = ws.RangeUsed()!.Rows().Select(r => r.Cells().Select(c =>
                c.Value.IsNumber ? Cell(c.Value.GetNumber()) : c.GetString()).ToArray()).ToList();
            if (shown != null)
            {
                Assert.Equal(shown.Columns.Cast<System.Data.DataColumn>().Select(c => c.ColumnName), all[0]);
                Assert.Equal(Rows(shown), all.Skip(1).Select(r => string.Join("|", r)));
            }
            return all.Skip(1).ToList();
        }
        finally
        {
            // Reset in finally so a failed assertion does not leave later exports answered with a
            // deleted path.
            ExportHelper.SavePathResponder = null;
            File.Delete(path);
        }
    }
}
