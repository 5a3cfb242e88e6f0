/*
 * Builds a reporting page over all non-deleted bids. One background pass runs three queries on a
 * single connection: a headline aggregate row, one enriched row per bid, and an optional
 * project-to-office map. The office names are then joined onto the bid rows in memory. The bid
 * list in _allBids feeds the KPI tiles, five top-7 bar cards and a monthly trend chart, all built
 * once per load. It also feeds a grid that RefreshGrid rebuilds from the current toolbar
 * selections. The table shown in the grid is kept in _currentTable so the export button always
 * writes exactly what is on screen.
 */
using LordeNix.Controls;
using LordeNix.Data;
using LordeNix.Helpers;
using LordeNix.Theme;
using ClosedXML.Excel;
using Dapper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using IOPath = System.IO.Path;

namespace LordeNix.Views;

/// <summary>
/// Monthly bidding report. Pulls EVERY bid, enriched with the office (CompanyInfo.Name),
/// region and sector, then lets you browse it as a full list or as rolled-up summaries
/// (by office / region / sector / job type / status / estimator / month) — and export.
/// </summary>
public class ReportsView : BaseView
{
    /// <summary>
    /// One bid as read from the detail query; Dapper maps columns onto these properties by name, so
    /// the SQL aliases must match the property names. Office is not selected by that query and is
    /// filled in afterwards from the office map.
    /// </summary>
    private sealed class BidRow
    {
        public string ProjNum { get; set; } = "";
        /// <summary>
        /// Project key as a 36-character string; the office query casts the same column the same
        /// way, so the two sides can be matched with an ordinal string dictionary lookup.
        /// </summary>
        public string ProjectUid { get; set; } = "";
        public string Office { get; set; } = "";
        public string Project { get; set; } = "";
        public int BidNo { get; set; }
        public string BidName { get; set; } = "";
        public string Type { get; set; } = "";
        public string Status { get; set; } = "";
        public string Region { get; set; } = "";
        public string Sector { get; set; } = "";
        public string Estimator { get; set; } = "";
        /// <summary>
        /// yyyy-MM text from the project's creation date, so ordinal string order is also
        /// chronological order.
        /// </summary>
        public string Month { get; set; } = "";
        public bool IsWon { get; set; }
        public bool IsLost { get; set; }
        public bool IsActive { get; set; }
        public decimal Total { get; set; }
        public decimal Labor { get; set; }
        public decimal Material { get; set; }
        /// <summary>
        /// Due date already formatted by SQL style 101 as mm/dd/yyyy text, so it sorts and exports
        /// as a string, not a date.
        /// </summary>
        public string Due { get; set; } = "";
    }

    /// <summary>
    /// Declared with null! and assigned only inside BuildToolbar; RefreshGrid checks them for null
    /// before use.
    /// </summary>
    private ComboBox _cmbView = null!, _cmbStatus = null!, _cmbOffice = null!, _cmbRegion = null!, _cmbSector = null!, _cmbMonth = null!;
    private Panel _gridHost = null!;
    private Label _countLbl = null!;
    private List<BidRow> _allBids = new();
    /// <summary>
    /// The table currently bound to the grid; the export button's lambda reads this field at click
    /// time.
    /// </summary>
    private DataTable _currentTable = new();

    public ReportsView(DatabaseConnection db) : base(db) { }

    // ───────────────────────────── Load ─────────────────────────────
    public override async Task LoadAsync(Panel panel)
    {
        // Any previous content is replaced by a spinner while the queries run.
        panel.Controls.Clear();
        panel.Controls.Add(ViewHelper.CreateSpinner("Building reports…"));

        try
        {
            // The queries run on a pool thread; the continuation after this await resumes on the
            // caller's context, so the control work below happens on the UI thread.
            var (overviewRow, bids, companyTable) = await Task.Run(async () =>
            {
                using var conn = await _db.OpenConnectionAsync();

                // Five scalar subqueries in one row. Projects counts every BidProject row, while
                // the bid, pipeline and won/lost figures ignore deleted bids. ActivePipeline also
                // requires IsActive=1.
                var ov = (await conn.QueryAsync(@"
        SELECT
          (SELECT COUNT(*) FROM dbo.BidProject) AS Projects,
          (SELECT COUNT(*) FROM dbo.Bid WHERE IsDeleted=0) AS Bids,
          (SELECT ISNULL(SUM(bt.RealTotalAmount),0)
             FROM dbo.Bid b JOIN dbo.BidTotal bt ON b.Uid=bt.BidUid
             WHERE b.IsDeleted=0 AND b.IsActive=1) AS ActivePipeline,
          (SELECT COUNT(*) FROM dbo.Bid b JOIN dbo.BidStatus bs ON b.BidStatusUid=bs.Uid
             WHERE b.IsDeleted=0 AND bs.IsWon=1) AS Won,
          (SELECT COUNT(*) FROM dbo.Bid b JOIN dbo.BidStatus bs ON b.BidStatusUid=bs.Uid
             WHERE b.IsDeleted=0 AND bs.IsLost=1) AS Lost")).FirstOrDefault();

                // One row per non-deleted bid. Status, sector, totals and estimator come from left
                // joins and get placeholder text or zero when missing, so no mapped string is
                // null. The join to BidProject is an inner join, so a bid without a project is
                // dropped. BidTypeId is mapped to a label here; an unmapped id such as 12 becomes
                // "Other (12)".
                var rows = (await conn.QueryAsync<BidRow>(@"
        SELECT
            CAST(bp.ProjectNum AS varchar(20)) AS ProjNum,
            CAST(bp.Uid AS varchar(36)) AS ProjectUid,
            bp.Name        AS Project,
            b.BidNo        AS BidNo,
            b.BidName      AS BidName,
            CASE b.BidTypeId
            WHEN 0 THEN 'Base Bid' WHEN 1 THEN 'Revision' WHEN 2 THEN 'Alternate'
            WHEN 3 THEN 'Change Order' WHEN 4 THEN 'Unit Price' WHEN 5 THEN 'Add Alt'
            WHEN 6 THEN 'Deduct Alt' WHEN 7 THEN 'Bid Item' WHEN 8 THEN 'Allowance'
            ELSE 'Other (' + CAST(b.BidTypeId AS varchar(10)) + ')' END AS Type,
            ISNULL(bs.Name,'(No status)') AS Status,
            ISNULL(NULLIF(LTRIM(RTRIM(bp.State)),''),'(Unknown)') AS Region,
            ISNULL(bpc.Name,'(Uncategorized)') AS Sector,
            ISNULL(e.FirstName+' '+e.LastName,'(Unassigned)') AS Estimator,
            FORMAT(bp.CreatedDate,'yyyy-MM') AS Month,
            CAST(ISNULL(bs.IsWon,0)   AS bit) AS IsWon,
            CAST(ISNULL(bs.IsLost,0)  AS bit) AS IsLost,
            CAST(ISNULL(b.IsActive,0) AS bit) AS IsActive,
            ISNULL(bt.RealTotalAmount,0)  AS Total,
            ISNULL(bt.LRealTotalAmount,0) AS Labor,
            ISNULL(bt.MRealTotalAmount,0) AS Material,
            CONVERT(varchar(10), b.BidDueDate, 101) AS Due
        FROM dbo.Bid b
        JOIN dbo.BidProject bp        ON b.BidProjectUid=bp.Uid
        LEFT JOIN dbo.BidStatus bs    ON b.BidStatusUid=bs.Uid
        LEFT JOIN dbo.BidProjectClass bpc ON bp.BidProjectClassUid=bpc.Uid
        LEFT JOIN dbo.BidTotal bt     ON b.Uid=bt.BidUid
        LEFT JOIN dbo.Employee e      ON bp.LeadEstimatorUid=e.Uid
        WHERE b.IsDeleted=0
        ORDER BY TRY_CAST(bp.ProjectNum AS int) DESC, b.BidNo")).ToList();

                // Starts empty so that, when the office lookup fails or returns nothing, every bid
                // falls back to "(No office)".
                var comp = new List<dynamic>();

                try
                {
                    // The IF checks that the CompanyInfoUid column and the CompanyInfo table both
                    // exist before it selects. Projects without a matching company are left out by
                    // the inner join and later fall back to "(No office)".
                    comp = (await conn.QueryAsync(@"
        IF COL_LENGTH('dbo.BidProject','CompanyInfoUid') IS NOT NULL
           AND OBJECT_ID('dbo.CompanyInfo','U') IS NOT NULL
        BEGIN
            SELECT CAST(bp.Uid AS varchar(36)) AS ProjectUid,
                   ISNULL(c.Name,'(No office)')  AS Office
            FROM dbo.BidProject bp
            JOIN dbo.CompanyInfo c ON bp.CompanyInfoUid = c.Uid
        END")).ToList();
                }
                catch { /* CompanyInfo join unavailable — offices show as (No office) */ }

                return (ov, rows, comp);

            });

            // The list replaces the previous load's rows; everything built below reads from it.
            _allBids = bids;

            // attach office in memory
            var officeMap = new Dictionary<string, string>();
            // Dapper's untyped rows are read through IDictionary so that a missing column yields
            // an empty string rather than a runtime binder error.
            foreach (var r in companyTable)
            {
                var d = (IDictionary<string, object?>)r;
                string pid = d.TryGetValue("ProjectUid", out var p) ? p?.ToString() ?? "" : "";
                string off = d.TryGetValue("Office", out var o) ? o?.ToString() ?? "" : "";
                // Blank project keys are skipped and blank office names become "(No office)"; a
                // repeated key keeps the last office seen.
                if (!string.IsNullOrEmpty(pid)) officeMap[pid] = string.IsNullOrWhiteSpace(off) ? "(No office)" : off;
            }
            foreach (var bid in _allBids)
                bid.Office = officeMap.TryGetValue(bid.ProjectUid, out var o) ? o : "(No office)";

            // Layout is suspended while the whole body is rebuilt, then resumed with one forced
            // layout pass.
            panel.SuspendLayout();
            panel.Controls.Clear();

            // Body
            var body = new Panel { Dock = DockStyle.Fill, BackColor = AppTheme.BgMain, Padding = new Padding(20, 8, 20, 12) };
            _gridHost = new Panel { Dock = DockStyle.Fill, BackColor = AppTheme.BgCard };

            // These builders read _allBids, so they must run after the office names are attached
            // above; otherwise the Office combo and the office bar card would show only the
            // fallback text.
            var toolbar = BuildToolbar();
            var secLabel = BuildSectionLabel("Detailed bid list  -  filter by view / status, then export");
            var breakdowns = BuildBreakdowns();
            var monthTrend = BuildMonthTrend();
            var overviewPanel = BuildOverview(overviewRow);

            // Docking order: children of body are processed bottom-up — so we add the
            // fill grid FIRST, then the bottom items in order from the bottom up.
            body.Controls.Add(_gridHost);                      // fills the remaining middle
            body.Controls.Add(toolbar);                        // docked top
            body.Controls.Add(secLabel);                       // docked top (above toolbar)
            body.Controls.Add(Spacer(16));                     // gap before breakdowns
            body.Controls.Add(breakdowns);                     // docked top
            body.Controls.Add(Spacer(16));                     // gap before month trend
            body.Controls.Add(monthTrend);                     // docked top
            body.Controls.Add(Spacer(16));                     // gap below the overview
            body.Controls.Add(overviewPanel);                  // docked top (topmost)

            panel.Controls.Add(body);
            // Added after body, so with docking it takes the top edge of the panel and body fills
            // what is left.
            panel.Controls.Add(ViewHelper.CreatePageHeader("Reports", "Monthly bidding activity - what we're bidding, where, and for how much", AppTheme.Blue));
            panel.ResumeLayout(true);

            // The combos set their initial index before their change handler is attached, so
            // nothing has filled the grid yet; this first call does.
            RefreshGrid();
        }
        catch (Exception ex)
        {
            // Any failure outside the optional office query lands here and replaces the page with
            // an error message.
            panel.Controls.Clear();
            panel.Controls.Add(ViewHelper.CreateError("Reports failed to load:\n" + ex.Message + "\n\nCheck database connectivity."));
        }
    }

    // ───────────────────────────── Toolbar + filters ─────────────────────────────
    private static readonly string[] Views = { "All Bids", "Summary - by Office", "Summary - by Region", "Summary - by Sector",
                                               "Summary - by Job Type", "Summary - by Status", "Summary - by Estimator", "Summary - by Month" };
    /// <summary>
    /// The index order here is what the switch in ApplyFilters relies on; reordering these entries
    /// changes which filter each choice applies.
    /// </summary>
    private static readonly string[] StatusFilters = { "All statuses", "Active only", "Won", "Lost", "Open (undecided)" };

    /// <summary>
    /// Lays out label/combo pairs from left to right by absolute position. After each pair, x moves
    /// to the combo's right edge plus 16. For example, the View combo starts at 44 with width 150,
    /// so its Right is 194 and the Office label goes at x 210.
    /// </summary>
    private Panel BuildToolbar()
    {
        var bar = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = AppTheme.BgCard };
        // bottom divider line
        bar.Paint += (s, e) =>
            {
                using var pen = new Pen(AppTheme.CardBorder);
                // Drawn at Height - 1 so the one-pixel line stays inside the client area.
                e.Graphics.DrawLine(pen, 0, bar.Height - 1, bar.Width, bar.Height - 1);
            };

        Label Lbl(string t, int x) => new Label { Text = t, Location = new Point(x, 16), AutoSize = true, Font = AppTheme.BodyFont, ForeColor = AppTheme.TextMedium };

        int x = 0;

        // View
        bar.Controls.Add(Lbl("View:", x));
        // The index order of Views is what the switch in RefreshGrid relies on.
        _cmbView = Combo(Views, x + 44, 150); bar.Controls.Add(_cmbView);
        x = _cmbView.Right + 16;

        // Office
        bar.Controls.Add(Lbl("Office:", x));
        // Filter lists are taken from the loaded bids, so they only offer values that actually
        // occur.
        _cmbOffice = Combo(Distinct(b => b.Office, "All offices"), x + 50, 150); bar.Controls.Add(_cmbOffice);
        x = _cmbOffice.Right + 16;

        // Region
        bar.Controls.Add(Lbl("Region:", x));
        _cmbRegion = Combo(Distinct(b => b.Region, "All regions"), x + 54, 86); bar.Controls.Add(_cmbRegion);
        x = _cmbRegion.Right + 16;

        // Sector
        bar.Controls.Add(Lbl("Sector:", x));
        _cmbSector = Combo(Distinct(b => b.Sector, "All sectors"), x + 52, 150); bar.Controls.Add(_cmbSector);
        x = _cmbSector.Right + 16;

        // Month
        bar.Controls.Add(Lbl("Month:", x));
        _cmbMonth = Combo(DistinctMonths(), x + 50, 110); bar.Controls.Add(_cmbMonth);
        x = _cmbMonth.Right + 16;

        // Status
        bar.Controls.Add(Lbl("Status:", x));
        _cmbStatus = Combo(StatusFilters, x + 52, 130); bar.Controls.Add(_cmbStatus);
        x = _cmbStatus.Right + 16;

        // Placed after the last combo; RefreshGrid writes the row or group count into it.
        _countLbl = new Label { Location = new Point(x, 16), AutoSize = true, Font = AppTheme.SmallFont, ForeColor = AppTheme.TextLight };
        bar.Controls.Add(_countLbl);

        // Right-docked controls — the last one added sits at the far right.
        // Display order (left → right): [Clear filters] [spacer] [Export ▾]
        var clearBtn = AppTheme.MakeButton("✕  Clear filters", false, 118, false, 30);
        clearBtn.Dock = DockStyle.Right; clearBtn.ForeColor = AppTheme.TextMedium;
        clearBtn.Margin = new Padding(0);
        // Resets every filter to its "All" entry but leaves the View choice alone. Each index that
        // actually changes fires RefreshGrid, so one click can rebuild the grid up to five times.
        clearBtn.Click += (s, e) => { _cmbOffice.SelectedIndex = 0; _cmbRegion.SelectedIndex = 0; _cmbSector.SelectedIndex = 0; _cmbMonth.SelectedIndex = 0; _cmbStatus.SelectedIndex = 0; };

        var clearSpacer = new Panel { Dock = DockStyle.Right, Width = 8, BackColor = AppTheme.BgCard };

        // The table is passed as a lambda so the export reads _currentTable when clicked, not the
        // empty table that exists while the toolbar is built.
        var exportBtn = ExportHelper.MakeExportButton(() => _currentTable, "RenvaLin_Report", "Report");
        exportBtn.Dock = DockStyle.Right;

        // Right-docked controls are stacked from the edge in reverse add order, which puts the
        // last one added at the far right.
        bar.Controls.Add(clearBtn);       // leftmost (added first)
        bar.Controls.Add(clearSpacer);
        bar.Controls.Add(exportBtn);      // rightmost (added last)

        return bar;
    }

    /// <summary>
    /// Builds a fixed, non-editable drop-down list at vertical offset 12 and width w.
    /// </summary>
    private ComboBox Combo(string[] items, int x, int w)
    {
        var cb = new ComboBox { Location = new Point(x, 12), Width = w, DropDownStyle = ComboBoxStyle.DropDownList, Font = AppTheme.BodyFont, BackColor = AppTheme.InputBg, ForeColor = AppTheme.TextDark, FlatStyle = FlatStyle.Flat };
        foreach (var i in items) cb.Items.Add(i);
        // Set before the handler is attached, so building the toolbar does not trigger
        // RefreshGrid.
        cb.SelectedIndex = 0;
        AppTheme.StyleComboBox(cb);
        cb.SelectedIndexChanged += (s, e) => RefreshGrid();
        return cb;
    }

    /// <summary>
    /// Index 0 is always the "All" entry. The remaining values skip blanks, have duplicates removed
    /// and are sorted ascending. ApplyFilters treats index 0 as "no filter".
    /// </summary>
    private string[] Distinct(Func<BidRow, string> sel, string all)
        => new[] { all }.Concat(_allBids.Select(sel).Where(v => !string.IsNullOrWhiteSpace(v)).Distinct().OrderBy(v => v)).ToArray();

    /// <summary>
    /// Sorted descending so the newest month appears right under "All months".
    /// </summary>
    private string[] DistinctMonths()
        => new[] { "All months" }.Concat(_allBids.Select(b => b.Month).Where(m => !string.IsNullOrWhiteSpace(m)).Distinct().OrderByDescending(m => m)).ToArray();

    /// <summary>
    /// Every active filter narrows the rows further, so the filters combine as AND. The query stays
    /// deferred until the caller enumerates it.
    /// </summary>
    private IEnumerable<BidRow> ApplyFilters(IEnumerable<BidRow> rows)
    {
        // Index 4, "Open (undecided)", keeps bids that are neither won nor lost, whether or not
        // they are active.
        rows = _cmbStatus.SelectedIndex switch
        {
            1 => rows.Where(b => b.IsActive),
            2 => rows.Where(b => b.IsWon),
            3 => rows.Where(b => b.IsLost),
            4 => rows.Where(b => !b.IsWon && !b.IsLost),
            _ => rows
        };
        // The selected text is copied into a local before the lambda captures it, so the
        // comparison uses the selection made at this point.
        if (_cmbOffice.SelectedIndex > 0) { var v = _cmbOffice.SelectedItem!.ToString(); rows = rows.Where(b => b.Office == v); }
        if (_cmbRegion.SelectedIndex > 0) { var v = _cmbRegion.SelectedItem!.ToString(); rows = rows.Where(b => b.Region == v); }
        if (_cmbSector.SelectedIndex > 0) { var v = _cmbSector.SelectedItem!.ToString(); rows = rows.Where(b => b.Sector == v); }
        if (_cmbMonth.SelectedIndex > 0) { var v = _cmbMonth.SelectedItem!.ToString(); rows = rows.Where(b => b.Month == v); }

        return rows;
    }

    // ───────────────────────────── Grid (detail / summary) ─────────────────────────────
    private void RefreshGrid()
    {
        // guard: controls may not exist yet if LoadAsync hasn't finished building
        if (_cmbView == null || _cmbStatus == null || _cmbOffice == null || _cmbRegion == null ||
            _cmbSector == null || _cmbMonth == null || _gridHost == null) return;

        // Filtered once into a list so the summary builders do not rerun the filter chain for
        // every group.
        var filtered = ApplyFilters(_allBids).ToList();
        // Index 0 lists each bid; indexes 1 to 7 group by one column and follow the order of the
        // Views array.
        DataTable table = (_cmbView.SelectedIndex switch
        {
            1 => BuildSummary(filtered, b => b.Office, "Office"),
            2 => BuildSummary(filtered, b => b.Region, "Region"),
            3 => BuildSummary(filtered, b => b.Sector, "Sector"),
            4 => BuildSummary(filtered, b => b.Type, "Job Type"),
            5 => BuildSummary(filtered, b => b.Status, "Status"),
            6 => BuildSummary(filtered, b => b.Estimator, "Estimator"),
            7 => BuildSummary(filtered, b => b.Month, "Month"),
            _ => BuildAllBids(filtered)
        });

        _currentTable = table;

        // A new grid is created for each refresh and swapped in place of the old one inside the
        // host panel.
        var grid = GridHelper.CreateGridFromTable(table, maxRows: 100000);
        grid.Dock = DockStyle.Fill;
        _gridHost.Controls.Clear();
        _gridHost.Controls.Add(grid);
        if (AppTheme.IsDark) AppTheme.ApplyDarkScrollbars(grid);

        // A detail view counts bids; a summary counts groups.
        _countLbl.Text = _cmbView.SelectedIndex == 0 ? $"{table.Rows.Count:N0} bids" : $"{table.Rows.Count:N0} groups";
    }

    private static DataTable BuildAllBids(IEnumerable<BidRow> rows)
    {
        var t = new DataTable();
        t.Columns.Add("Proj #", typeof(string));
        t.Columns.Add("Project", typeof(string));
        t.Columns.Add("Bid #", typeof(int));
        t.Columns.Add("Bid Name", typeof(string));
        t.Columns.Add("Type", typeof(string));
        t.Columns.Add("Status", typeof(string));
        t.Columns.Add("Region", typeof(string));
        t.Columns.Add("Sector", typeof(string));
        t.Columns.Add("Estimator", typeof(string));
        t.Columns.Add("Total", typeof(decimal));
        t.Columns.Add("Labor", typeof(decimal));
        t.Columns.Add("Material", typeof(decimal));
        t.Columns.Add("Due", typeof(string));
        // Bid # is displayed as BidNo + 1, so a stored 0 shows as 1.
        foreach (var b in rows)
            t.Rows.Add(b.ProjNum, b.Project, b.BidNo + 1, b.BidName, b.Type, b.Status, b.Region, b.Sector, b.Estimator, b.Total, b.Labor, b.Material, b.Due);
        return t;
    }

    /// <summary>
    /// Groups rows by the given key and sorts the groups by total value, largest first. Projects
    /// counts distinct ProjNum values in the group. Active Value sums Total only over active bids.
    /// For example, three bids from projects 101, 101 and 102, with one active bid worth 500, give
    /// Projects 2, Bids 3 and Active Value 500.
    /// </summary>
    private static DataTable BuildSummary(IEnumerable<BidRow> rows, Func<BidRow, string> key, string keyCol)
    {
        var t = new DataTable();
        t.Columns.Add(keyCol, typeof(string));
        t.Columns.Add("Projects", typeof(int));
        t.Columns.Add("Bids", typeof(int));
        t.Columns.Add("Won", typeof(int));
        t.Columns.Add("Lost", typeof(int));
        t.Columns.Add("Active Value", typeof(decimal));
        t.Columns.Add("Total Value", typeof(decimal));

        foreach (var g in rows.GroupBy(key).Select(g => new
        {
            Key = string.IsNullOrWhiteSpace(g.Key) ? "(none)" : g.Key,
            Projects = g.Select(x => x.ProjNum).Distinct().Count(),
            Bids = g.Count(),
            Won = g.Count(x => x.IsWon),
            Lost = g.Count(x => x.IsLost),
            Active = g.Where(x => x.IsActive).Sum(x => x.Total),
            Total = g.Sum(x => x.Total)
        }).OrderByDescending(x => x.Total))
            t.Rows.Add(g.Key, g.Projects, g.Bids, g.Won, g.Lost, g.Active, g.Total);

        return t;
    }

    // ───────────────────────────── Overview KPI tiles ─────────────────────────────
    /// <summary>
    /// Nine KPI tiles laid out in a single-row, 9-column TableLayoutPanel (104 px high).
    /// </summary>
    private Panel BuildOverview(dynamic? o)
    {
        // Nine columns of 100/9 percent each give the tiles equal widths.
        var tbl = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 104,
            ColumnCount = 9,
            RowCount = 1,
            BackColor = Color.Transparent,
            Margin = new Padding(0, 4, 0, 12)
        };
        tbl.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        for (int i = 0; i < 9; i++)
            tbl.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 11.111111f));

        // Reduces flicker when the tiles repaint during a resize.
        EnableDoubleBuffer(tbl);

        // If the aggregate query returned no row, the panel is returned empty.
        if (o != null)
        {
            var d = (IDictionary<string, object>)o;
            int projects = ToInt(d, "Projects");
            int bids = ToInt(d, "Bids");
            int won = ToInt(d, "Won");
            int lost = ToInt(d, "Lost");
            decimal pipeline = ToDec(d, "ActivePipeline");
            // Win rate counts only decided bids. For example, 3 won and 1 lost gives 3 / 4 * 100 =
            // 75%; with none decided it shows 0%.
            int decided = won + lost;
            decimal winRate = decided > 0 ? (decimal)won / decided * 100m : 0m;
            // The counts above come from the aggregate query, while these value figures come from
            // the loaded bid rows. AVG BID divides the loaded total by the queried bid count, and
            // is 0 when that count is 0.
            decimal totalValue = _allBids.Sum(b => b.Total);
            int activeBids = _allBids.Count(b => b.IsActive);
            decimal avgBid = bids > 0 ? totalValue / bids : 0m;
            // Checked for an empty list because Max throws on an empty sequence.
            decimal topBid = _allBids.Count > 0 ? _allBids.Max(b => b.Total) : 0m;

            var cards = new[]
            {
            ("PROJECTS",     projects.ToString("N0"),     AppTheme.Blue),
            ("BIDS",         bids.ToString("N0"),         AppTheme.Teal),
            ("ACTIVE PIPELINE", FmtMoney(pipeline),       AppTheme.Green),
            ("TOTAL VALUE",  FmtMoney(totalValue),        AppTheme.Indigo),
            ("AVG BID",      FmtMoney(avgBid),            AppTheme.Teal),
            ("ACTIVE BIDS",  activeBids.ToString("N0"),   AppTheme.Blue),
            ("LARGEST BID",  FmtMoney(topBid),            AppTheme.Purple),
            ("WON / LOST",   $"{won} / {lost}",           AppTheme.Orange),
            ("WIN RATE",     $"{winRate:N0}%",            AppTheme.Green),
        };

            for (int i = 0; i < cards.Length; i++)
            {
                var card = Card(cards[i].Item1, cards[i].Item2, cards[i].Item3);
                card.Dock = DockStyle.Fill;
                // The outer edges get no margin and the inner edges 4 px each, so the tiles line
                // up with the card rows below and leave an 8 px gap between them.
                card.Margin = new Padding(i == 0 ? 0 : 4, 0, i == cards.Length - 1 ? 0 : 4, 0);
                tbl.Controls.Add(card, i, 0);
            }
        }

        return tbl;
    }

    private static StatCard Card(string label, string value, Color accent)
        => new StatCard { Label = label, Value = value, AccentColor = accent, Subtitle = "" };

    /// <summary>
    /// Uses the same money formatting as BidCompareView, so amounts look the same on both pages.
    /// </summary>
    private static string FmtMoney(decimal v) => BidCompareView.FmtMoney(v);

    /// <summary>
    /// Paints a 3 × 14 px accent bar at the left edge and draws the caption 10 px to its right.
    /// </summary>
    private static Panel BuildSectionLabel(string text)
    {
        var p = new Panel { Dock = DockStyle.Top, Height = 28, BackColor = AppTheme.BgMain };
        p.Paint += (s, e) =>
            {
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
                using (var bar = new SolidBrush(AppTheme.Blue))
                    AppTheme.FillRoundedRectangle(g, bar, 0, 8, 3, 14, 1);
                using var f = new Font("Segoe UI Semibold", 10f);
                using var b = new SolidBrush(AppTheme.TextMedium);
                g.DrawString(text, f, b, new PointF(10, 6));
            };
        return p;
    }

    // ───────────────────────────── Visual summaries (horizontal bars) ─────────────────────────────
    private List<(string Name, decimal Total, string Money, string Sub)> Agg(Func<BidRow, string> key, string noneLabel, int take = 7)
    {
        // Always works on every loaded bid, so the bar cards ignore the toolbar filters. Blank
        // keys are merged under noneLabel, groups are ranked by summed Total, and only the first
        // take entries, 7 by default, are kept.
        return _allBids.GroupBy(b => string.IsNullOrWhiteSpace(key(b)) ? noneLabel : key(b))
            .Select(g =>
            {
                decimal tot = g.Sum(x => x.Total);
                return (Name: g.Key, Total: tot, Money: FmtMoney(tot), Sub: $"{g.Count()} bids");
            })
            .OrderByDescending(x => x.Total)
            .Take(take)
            .ToList();
    }

    /// <summary>
    /// Five bar cards in equal 20% columns; the inner margins are 4 px and the outer edges have
    /// none.
    /// </summary>
    private Panel BuildBreakdowns()
    {
        var tbl = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 250,
            ColumnCount = 5,
            RowCount = 1,
            BackColor = Color.Transparent,
            Margin = new Padding(0, 4, 0, 4)
        };
        tbl.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        for (int i = 0; i < 5; i++)
            tbl.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20f));

        EnableDoubleBuffer(tbl);

        // Each card gets the placeholder text that the detail query uses for missing values in the
        // same column, so blank keys line up with that wording.
        tbl.Controls.Add(MakeBarCard("Pipeline by Office", AppTheme.Blue, Agg(b => b.Office, "(No office)"), new Padding(0, 0, 4, 0)), 0, 0);
        tbl.Controls.Add(MakeBarCard("Pipeline by Sector", AppTheme.Indigo, Agg(b => b.Sector, "(Uncategorized)"), new Padding(4, 0, 4, 0)), 1, 0);
        tbl.Controls.Add(MakeBarCard("Pipeline by Region", AppTheme.Teal, Agg(b => b.Region, "(Unknown)"), new Padding(4, 0, 4, 0)), 2, 0);
        tbl.Controls.Add(MakeBarCard("Bid Value by Type", AppTheme.Orange, Agg(b => b.Type, "(Other)"), new Padding(4, 0, 4, 0)), 3, 0);
        tbl.Controls.Add(MakeBarCard("Top Estimators", AppTheme.Purple, Agg(b => b.Estimator, "(Unassigned)"), new Padding(4, 0, 0, 0)), 4, 0);

        return tbl;
    }

    /// <summary>
    /// Shared static fonts are created once and reused by every paint, instead of being created on
    /// each repaint.
    /// </summary>
    private static readonly Font _fTitle = new Font("Segoe UI Semibold", 10.5f);
    private static readonly Font _fCardLabel = new Font("Segoe UI", 9f);
    private static readonly Font _fCardValue = new Font("Segoe UI Semibold", 9f);
    private static readonly Font _fCardSmall = new Font("Segoe UI", 7.5f);

    /// <summary>
    /// The rows list is captured by the paint handler, so a card always shows the figures it was
    /// built with. Each paint redraws the frame, a 3 px accent band, a shaded 35 px header and then
    /// one 26 px row per entry.
    /// </summary>
    private Panel MakeBarCard(string title, Color accent, List<(string Name, decimal Total, string Money, string Sub)> rows, Padding margin)
    {
        var card = new Panel { Dock = DockStyle.Fill, Margin = margin, BackColor = AppTheme.BgCard };
        // Invalidating on resize repaints the bars, whose widths depend on the card width.
        card.Resize += (s, e) => card.Invalidate();
        card.Paint += (s, e) =>
            {
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
                int w = card.Width, h = card.Height;
                using (var border = new Pen(AppTheme.CardBorder))
                    AppTheme.DrawRoundedRectangle(g, border, 0, 0, w - 1, h - 1, 6);
                using (var head = new SolidBrush(AppTheme.GridHeader))
                    g.FillRectangle(head, 1, 3, w - 2, 35);
                using (var band = new SolidBrush(accent))
                    AppTheme.FillRoundedRectangle(g, band, 0, 0, w, 3, 2);
                using (var lb = new LinearGradientBrush(new Rectangle(0, 3, w, 35),
                    Color.FromArgb(AppTheme.IsDark ? 16 : 12, accent), Color.Transparent, LinearGradientMode.Vertical))
                    g.FillRectangle(lb, 0, 3, w, 35);
                using (var sep = new Pen(AppTheme.CardBorder))
                    g.DrawLine(sep, 0, 37, w, 37);
                using (var tb = new SolidBrush(AppTheme.TextDark))
                    g.DrawString(title, _fTitle, tb, new PointF(12, 11));

                if (rows.Count == 0)
                {
                    using var lb = new SolidBrush(AppTheme.TextLight);
                    g.DrawString("No data", _fCardLabel, lb, new PointF(12, 52));
                }
                else
                {
                    int rowY = 46;
                    // The name column takes 34% of the width and the money column a fixed 82 px.
                    // For example, at w = 300, nameW is 102, barX is 114, barW is max(30, 300 -
                    // 114 - 82 - 18) = 86 and the money text starts at 206.
                    int nameW = (int)(w * 0.34f);
                    int barX = nameW + 12;
                    int sideW = 82;
                    int barW = Math.Max(30, w - barX - sideW - 12 - 6);
                    int right = barX + barW + 6;
                    decimal max = rows.Max(r => r.Total);
                    // Forcing max to 1 avoids dividing by zero when every total is zero or
                    // negative.
                    if (max <= 0) max = 1;

                    // Rows stop once the next one would cross h - 4. At the 250 px card height,
                    // rows start at 46, 72 and so on up to 202, so exactly seven fit, matching
                    // Agg's default take.
                    for (int i = 0; i < rows.Count && (rowY + 26) <= h - 4; rowY += 26, i++)
                    {
                        var (name, total, money, sub) = rows[i];
                        // Every row that ties the largest total is drawn in the full accent color;
                        // the others use a lighter 150-alpha tint.
                        bool best = (total == max);

                        // Row name
                        using (var nb = new SolidBrush(AppTheme.TextMedium))
                        using (var fmt = new StringFormat { Trimming = StringTrimming.EllipsisCharacter, LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.NoWrap })
                            g.DrawString(name, _fCardLabel, nb, new RectangleF(12, rowY, nameW - 6, 26), fmt);

                        int barHeight = 8;
                        int barY = rowY + (26 - barHeight) / 2;

                        using (var trackBrush = new SolidBrush(AppTheme.IsDark ? Color.FromArgb(38, 255, 255, 255) : Color.FromArgb(233, 236, 241)))
                            AppTheme.FillRoundedRectangle(g, trackBrush, barX, barY, barW, barHeight, 4);

                        // Bar length is proportional to the row's share of the top total. Fills
                        // under 4 px are skipped because they are smaller than the 4 px corner
                        // radius.
                        int fill = (int)Math.Round((double)(total / max) * barW);
                        if (fill >= 4)
                        {
                            using var fillBrush = new SolidBrush(best ? accent : Color.FromArgb(150, accent));
                            AppTheme.FillRoundedRectangle(g, fillBrush, barX, barY, fill, barHeight, 4);
                        }

                        if (!string.IsNullOrEmpty(sub))
                        {
                            using var sb = new SolidBrush(AppTheme.TextLight);
                            using var fmt = new StringFormat { LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.NoWrap };
                            // The "N bids" text starts 6 px past the end of the fill, but never
                            // further than 34 px before the end of the track, so long bars keep it
                            // inside the track.
                            g.DrawString(sub, _fCardSmall, sb, new RectangleF(barX + Math.Min(fill + 6, barW - 34), rowY, 56, 26), fmt);
                        }

                        // Money, right-aligned
                        using var mb = new SolidBrush(AppTheme.TextDark);
                        using var fmtR = new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.NoWrap };
                        g.DrawString(money, _fCardValue, mb, new RectangleF(right, rowY, w - right - 12, 26), fmtR);
                    }
                }
            };
        return card;
    }

    // ── Monthly bidding value, last 15 months — simple bars ──
    private Panel BuildMonthTrend()
    {
        // Bids with a blank Month are left out. Ascending yyyy-MM text is chronological, so Skip
        // keeps the latest 15 months.
        var months = _allBids.Where(b => !string.IsNullOrWhiteSpace(b.Month))
            .GroupBy(b => b.Month)
            .Select(g => (Month: g.Key, Value: g.Sum(x => x.Total), Count: g.Count()))
            .OrderBy(x => x.Month).ToList();
        if (months.Count > 15) months = months.Skip(months.Count - 15).ToList();

        var card = new Panel { Dock = DockStyle.Top, Height = 172, BackColor = AppTheme.BgCard, Margin = new Padding(0, 4, 0, 4) };
        card.Resize += (s, e) => card.Invalidate();

        card.Paint += (s, e) =>
            {
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
                int w = card.Width, h = card.Height;
                using (var border = new Pen(AppTheme.CardBorder))
                    AppTheme.DrawRoundedRectangle(g, border, 0, 0, w - 1, h - 1, 6);
                using (var head = new SolidBrush(AppTheme.GridHeader))
                    g.FillRectangle(head, 1, 3, w - 2, 35);
                using (var band = new SolidBrush(AppTheme.Green))
                    AppTheme.FillRoundedRectangle(g, band, 0, 0, w, 3, 2);
                using (var lb = new LinearGradientBrush(new Rectangle(0, 3, w, 35),
                    Color.FromArgb(AppTheme.IsDark ? 16 : 12, AppTheme.Green), Color.Transparent, LinearGradientMode.Vertical))
                    g.FillRectangle(lb, 0, 3, w, 35);
                using (var sep = new Pen(AppTheme.CardBorder))
                    g.DrawLine(sep, 0, 37, w, 37);
                using (var t = new SolidBrush(AppTheme.TextDark))
                    g.DrawString("Monthly Bidding Value", _fTitle, t, new PointF(16, 11));

                if (months.Count == 0)
                {
                    using var lb = new SolidBrush(AppTheme.TextLight);
                    g.DrawString("No dated bids", _fCardLabel, lb, new PointF(16, 52));
                    return;
                }

                // The plot area leaves 50 px on the left for axis labels and 16 px on the right.
                // For example, at the fixed height of 172 px, ch = 172 - 78 = 94 px.
                int left = 50, top = 52, cw = w - left - 16, ch = h - 38 - 40;
                if (cw < 20 || ch < 20) return;
                decimal max = months.Max(m => m.Value); if (max <= 0) max = 1;

                // Light horizontal gridlines + Y-axis labels
                for (int gL = 0; gL <= 2; gL++)
                {
                    double frac = gL / 2.0;
                    int gridY = top + ch - (int)(frac * ch);
                    using var pen = new Pen(Color.FromArgb(22, AppTheme.TextLight));
                    g.DrawLine(pen, left, gridY, left + cw, gridY);
                    using var lb = new SolidBrush(AppTheme.TextLight);
                    g.DrawString(FmtMoney((decimal)frac * max), _fCardSmall, lb,
                        new RectangleF(2, gridY - 7, left - 6, 14), new StringFormat { Alignment = StringAlignment.Far });
                }

                // Each month gets an equal slot. The bar takes 60% of the slot, capped at 46 px,
                // and is centred in it.
                float slot = (float)cw / months.Count;
                int barW = (int)Math.Min(46, slot * 0.6f);
                for (int i = 0; i < months.Count; i++)
                {
                    var m = months[i];
                    int x = (int)(left + slot * i + (slot - barW) / 2f);
                    int barH = (int)Math.Round((double)(m.Value / max) * ch);
                    int y = top + ch - barH;
                    using var brush = new SolidBrush(Color.FromArgb(210, AppTheme.Green));
                    // Drawn at least 2 px tall so a month with a tiny or zero value still shows a
                    // mark.
                    AppTheme.FillRoundedRectangle(g, brush, x, y, barW, Math.Max(2, barH), 3);
                    // A yyyy-MM key is shown as MM/yy; any shorter string is shown unchanged.
                    var lbl = m.Month.Length >= 7 ? m.Month.Substring(5) + "/" + m.Month.Substring(2, 2) : m.Month;
                    using var tb = new SolidBrush(AppTheme.TextLight);
                    using var fmt = new StringFormat { Alignment = StringAlignment.Center, FormatFlags = StringFormatFlags.NoWrap };
                    g.DrawString(lbl, _fCardSmall, tb, new RectangleF(x - slot / 2 + barW / 2, top + ch + 3, slot, 12), fmt);
                }
            };
        return card;
    }

    /// <summary>
    /// DoubleBuffered is a protected property, so it is set through reflection; if the property is
    /// missing or setting it fails, the control just stays unbuffered.
    /// </summary>
    private static void EnableDoubleBuffer(Control c)
    {
        try
        {
            typeof(Control).GetProperty("DoubleBuffered", BindingFlags.NonPublic | BindingFlags.Instance)
                ?.SetValue(c, true, null);
        }
        catch { }
    }

    /// <summary>
    /// A missing key, null or DBNull becomes 0; any other value goes through Convert, which throws
    /// if it cannot be converted.
    /// </summary>
    private static int ToInt(IDictionary<string, object> d, string k)
    {
        if (!d.TryGetValue(k, out var v) || v == null || v == DBNull.Value) return 0;
        return Convert.ToInt32(v);
    }

    private static decimal ToDec(IDictionary<string, object> d, string k)
    {
        if (!d.TryGetValue(k, out var v) || v == null || v == DBNull.Value) return 0m;
        return Convert.ToDecimal(v);
    }

    /// <summary>
    /// A fixed-height blank strip in the page background color, used to space out the top-docked
    /// sections.
    /// </summary>
    private static Panel Spacer(int h) => new Panel { Dock = DockStyle.Top, Height = h, BackColor = AppTheme.BgMain };
}
