/*
 * Builds a win-rate analytics screen from one batched SQL command run on a worker thread. The
 * command returns five result sets, read in the same order as its SELECTs: per estimator, per
 * project class (shown as market sector), per bid-size bucket, per month over the last 18 months,
 * and overall totals. Each set is mapped into a small row class. BuildUI then assembles a header,
 * five KPI cards, five bar charts, a trend chart and an estimator leaderboard docked on the right,
 * each drawn in a Paint handler that captures its row list. The KPI totals come only from the last
 * result set. A spinner shows while loading, and any exception replaces the content with an error
 * label.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;
using Dapper;
using LordeNix.Controls;
using LordeNix.Data;
using LordeNix.Helpers;
using LordeNix.Theme;

namespace LordeNix.Views
{
    /// <summary>
    /// Renders win-rate analytics into a panel it is given; the connection comes from the base view
    /// through the constructor.
    /// </summary>
    public class WinRateView : BaseView
    {
        public WinRateView(DatabaseConnection db) : base(db) { }

        /// <summary>
        /// One estimator's aggregates. Value is the summed bid total and WonValue the part of it
        /// from won bids.
        /// </summary>
        private sealed class EstRow
        {
            public string Name = "";
            public int Bids;
            public int Won;
            public int Lost;
            public decimal Value, WonValue;
            /// <summary>
            /// The rate uses only decided bids (won plus lost), so open bids do not pull it down.
            /// For example, Won 3 and Lost 1 give 3 / 4 * 100 = 75. With nothing decided it returns
            /// 0, which callers show as "-" or leave blank.
            /// </summary>
            public decimal WinRate => Decided > 0 ? (decimal)Won / Decided * 100m : 0m;
            public int Decided => Won + Lost;
        }
        /// <summary>
        /// Per-sector aggregates. The WinRate rule is the same as EstRow's: won over decided, and 0
        /// when nothing is decided.
        /// </summary>
        private sealed class SectorRow
        {
            public string Name = "";
            public int Bids;
            public int Won;
            public int Lost;
            public decimal Value;
            public decimal WinRate => Decided > 0 ? (decimal)Won / Decided * 100m : 0m;
            public int Decided => Won + Lost;
        }
        /// <summary>
        /// One bid-size bucket. Bucket must match one of the labels produced by the SQL CASE so it
        /// can be sorted by sizeOrder.
        /// </summary>
        private sealed class SizeRow
        {
            public string Bucket = "";
            public int Bids;
            public int Won;
            /// <summary>
            /// Unlike EstRow, this rate is set by the loader as won over all bids in the bucket,
            /// including undecided ones.
            /// </summary>
            public decimal WinRate;
        }
        /// <summary>
        /// One calendar month. Month holds the "yyyy-MM" text from the query, which sorts
        /// chronologically as a plain string.
        /// </summary>
        private sealed class TrendRow
        {
            public string Month = "";
            public int Bids;
            public int Won;
            public decimal WinRate;
        }

        /// <summary>
        /// Shared fonts used by every paint handler, so each repaint does not have to allocate
        /// fonts.
        /// </summary>
        private static readonly Font _fSectionTitle = new Font("Segoe UI Semibold", 10.5f);
        private static readonly Font _fLabel        = new Font("Segoe UI",          9f);
        private static readonly Font _fValue        = new Font("Segoe UI Semibold", 13f);
        private static readonly Font _fSmall        = new Font("Segoe UI",          7.5f);
        private static readonly Font _fBadge        = new Font("Segoe UI Semibold", 7.5f);
        private static readonly Font _fBarLabel     = new Font("Segoe UI",          8.5f);
        private static readonly Font _fBarValue     = new Font("Segoe UI Semibold", 8.5f);

        // ── LoadAsync ─────────────────────────────────────────────────────────
        public override async Task LoadAsync(Panel panel)
        {
            // The spinner is the only child until the data arrives; it is disposed before the real
            // UI is built.
            panel.Controls.Clear();
            panel.Controls.Add(ViewHelper.CreateSpinner("Loading win rate analytics…"));

            // Any failure, whether opening the connection, running the query or building the
            // controls, falls through to the catch, which shows the message instead of the charts.
            try
            {
                // The query and the reading of its result sets run on a thread-pool thread. Only
                // the plain lists come back, and the control work below relies on the await
                // resuming on the calling UI context.
                var (ests, sectors, sizes, trend, overall) = await Task.Run(async () =>
                {
                    // The connection is disposed in the finally below, so it is released even if
                    // the query throws. The value 8 is passed through as the open timeout,
                    // separately from the 30 given to the command.
                    var conn = await _db.OpenConnectionWithTimeoutAsync(_db.CurrentDatabase, 8);
                    try
                    {
                        // Five statements go out in one round trip. The estimator set keeps only
                        // employees with at least one non-deleted bid and is sorted by pipeline
                        // value, so the leaderboard shows that order. The sector set keeps the 12
                        // highest-value classes. The size set buckets a missing total as 0, so
                        // bids without a BidTotal row land in "< $100K". The trend set takes the
                        // 18 newest months, newest first, and the final set is a single totals
                        // row.
                        using var multi = await conn.QueryMultipleAsync(@"
                    SELECT e.FirstName+' '+e.LastName AS Name,
                        COUNT(DISTINCT b.Uid) AS Bids,
                        SUM(CASE WHEN bs.IsWon=1 THEN 1 ELSE 0 END) AS Won,
                        SUM(CASE WHEN bs.IsLost=1 THEN 1 ELSE 0 END) AS Lost,
                        ISNULL(SUM(bt.RealTotalAmount),0) AS Value,
                        ISNULL(SUM(CASE WHEN bs.IsWon=1 THEN bt.RealTotalAmount ELSE 0 END),0) AS WonValue
                    FROM dbo.Employee e
                    LEFT JOIN dbo.BidProject bp ON e.Uid=bp.LeadEstimatorUid
                    LEFT JOIN dbo.Bid b ON bp.Uid=b.BidProjectUid AND b.IsDeleted=0
                    LEFT JOIN dbo.BidStatus bs ON b.BidStatusUid=bs.Uid
                    LEFT JOIN dbo.BidTotal bt ON b.Uid=bt.BidUid
                    GROUP BY e.Uid,e.FirstName,e.LastName
                    HAVING COUNT(DISTINCT b.Uid)>0
                    ORDER BY ISNULL(SUM(bt.RealTotalAmount),0) DESC;

                    SELECT TOP 12 ISNULL(bpc.Name,'Uncategorized') AS Name,
                        COUNT(DISTINCT b.Uid) AS Bids,
                        SUM(CASE WHEN bs.IsWon=1 THEN 1 ELSE 0 END) AS Won,
                        SUM(CASE WHEN bs.IsLost=1 THEN 1 ELSE 0 END) AS Lost,
                        ISNULL(SUM(bt.RealTotalAmount),0) AS Value
                    FROM dbo.Bid b
                    JOIN dbo.BidProject bp ON b.BidProjectUid=bp.Uid
                    LEFT JOIN dbo.BidProjectClass bpc ON bp.BidProjectClassUid=bpc.Uid
                    LEFT JOIN dbo.BidStatus bs ON b.BidStatusUid=bs.Uid
                    LEFT JOIN dbo.BidTotal bt ON b.Uid=bt.BidUid
                    WHERE b.IsDeleted=0
                    GROUP BY bpc.Name
                    ORDER BY ISNULL(SUM(bt.RealTotalAmount),0) DESC;

                    SELECT
                        CASE
                            WHEN ISNULL(bt.RealTotalAmount,0)<100000       THEN '< $100K'
                            WHEN ISNULL(bt.RealTotalAmount,0)<500000       THEN '$100K–$500K'
                            WHEN ISNULL(bt.RealTotalAmount,0)<1000000      THEN '$500K–$1M'
                            WHEN ISNULL(bt.RealTotalAmount,0)<5000000      THEN '$1M–$5M'
                            WHEN ISNULL(bt.RealTotalAmount,0)<10000000     THEN '$5M–$10M'
                            ELSE '> $10M'
                        END AS Bucket,
                        COUNT(*) AS Bids,
                        SUM(CASE WHEN bs.IsWon=1 THEN 1 ELSE 0 END) AS Won
                    FROM dbo.Bid b
                    LEFT JOIN dbo.BidStatus bs ON b.BidStatusUid=bs.Uid
                    LEFT JOIN dbo.BidTotal bt ON b.Uid=bt.BidUid
                    WHERE b.IsDeleted=0
                    GROUP BY
                        CASE
                            WHEN ISNULL(bt.RealTotalAmount,0)<100000   THEN '< $100K'
                            WHEN ISNULL(bt.RealTotalAmount,0)<500000   THEN '$100K–$500K'
                            WHEN ISNULL(bt.RealTotalAmount,0)<1000000  THEN '$500K–$1M'
                            WHEN ISNULL(bt.RealTotalAmount,0)<5000000  THEN '$1M–$5M'
                            WHEN ISNULL(bt.RealTotalAmount,0)<10000000 THEN '$5M–$10M'
                            ELSE '> $10M'
                        END;

                    SELECT TOP 18 FORMAT(bp.CreatedDate,'yyyy-MM') AS Month,
                        COUNT(DISTINCT b.Uid) AS Bids,
                        SUM(CASE WHEN bs.IsWon=1 THEN 1 ELSE 0 END) AS Won
                    FROM dbo.Bid b
                    JOIN dbo.BidProject bp ON b.BidProjectUid=bp.Uid
                    LEFT JOIN dbo.BidStatus bs ON b.BidStatusUid=bs.Uid
                    WHERE b.IsDeleted=0 AND bp.CreatedDate >= DATEADD(month,-18,GETDATE())
                    GROUP BY FORMAT(bp.CreatedDate,'yyyy-MM')
                    ORDER BY FORMAT(bp.CreatedDate,'yyyy-MM') DESC;

                    SELECT
                        COUNT(DISTINCT b.Uid) AS TotalBids,
                        SUM(CASE WHEN bs.IsWon=1 THEN 1 ELSE 0 END) AS Won,
                        SUM(CASE WHEN bs.IsLost=1 THEN 1 ELSE 0 END) AS Lost,
                        ISNULL(SUM(CASE WHEN bs.IsWon=1 THEN bt.RealTotalAmount ELSE 0 END),0) AS WonValue,
                        ISNULL(SUM(bt.RealTotalAmount),0) AS TotalValue
                    FROM dbo.Bid b
                    LEFT JOIN dbo.BidStatus bs ON b.BidStatusUid=bs.Uid
                    LEFT JOIN dbo.BidTotal bt ON b.Uid=bt.BidUid
                    WHERE b.IsDeleted=0", commandTimeout: 30);

                        // The sets must be read in the same order as the SELECTs above. Reading
                        // them out of order would map the wrong columns, and every column lookup
                        // would fall back to 0 through ToI and ToD.
                        var estData = (await multi.ReadAsync()).ToList();
                        var secData = (await multi.ReadAsync()).ToList();
                        var sizeData = (await multi.ReadAsync()).ToList();
                        var trendData = (await multi.ReadAsync()).ToList();
                        // The totals query has no GROUP BY, so it yields one row even when no bids
                        // exist; in that case its SUM columns are NULL. The row is cast to object
                        // so the tuple has a fixed element type.
                        var w = (await multi.ReadAsync()).FirstOrDefault();
                        return (estData, secData, sizeData, trendData, (object)w);
                    }
                    finally { conn.Dispose(); }
                });

                // Dapper's untyped rows implement IDictionary<string, object>, which lets the ToI
                // and ToD helpers read columns by alias and turn a missing or NULL value into 0.
                var estRows = ests.Select(r =>
                {
                    var d = (IDictionary<string, object>)r;
                    return new EstRow
                    {
                        Name = d["Name"]?.ToString() ?? "",
                        Bids = ToI(d, "Bids"),
                        Won = ToI(d, "Won"),
                        Lost = ToI(d, "Lost"),
                        Value = ToD(d, "Value"),
                        WonValue = ToD(d, "WonValue")
                    };
                }).ToList();
                var secRows = sectors.Select(r =>
                {
                    var d = (IDictionary<string, object>)r;
                    return new SectorRow
                    {
                        Name = d["Name"]?.ToString() ?? "",
                        Bids = ToI(d, "Bids"),
                        Won = ToI(d, "Won"),
                        Lost = ToI(d, "Lost"),
                        Value = ToD(d, "Value")
                    };
                }).ToList();
                // These labels must match the SQL CASE text exactly, including the en dashes. A
                // bucket not found here gets index -1 and would sort before "< $100K".
                var sizeOrder = new[] { "< $100K", "$100K–$500K", "$500K–$1M", "$1M–$5M", "$5M–$10M", "> $10M" };
                // Buckets arrive in no set order because the GROUP BY has no ORDER BY. Sorting by
                // position in sizeOrder puts them from smallest to largest. Empty buckets produce
                // no row, so they are simply absent from the chart.
                var szRows = sizes.Select(r =>
                {
                    var d = (IDictionary<string, object>)r;
                    var b = ToI(d, "Bids"); var w = ToI(d, "Won");
                    return new SizeRow
                    {
                        Bucket = d["Bucket"]?.ToString() ?? "",
                        Bids = b,
                        Won = w,
                        WinRate = b > 0 ? (decimal)w / b * 100m : 0m
                    };
                }).OrderBy(r => Array.IndexOf(sizeOrder, r.Bucket)).ToList();
                // The query returns the newest months first so that TOP 18 keeps the most recent
                // ones. Re-sorting ascending makes the trend line run left to right in time.
                var trendRows = trend.Select(r =>
                {
                    var d = (IDictionary<string, object>)r;
                    var b = ToI(d, "Bids"); var w = ToI(d, "Won");
                    return new TrendRow
                    {
                        Month = d["Month"]?.ToString() ?? "",
                        Bids = b,
                        Won = w,
                        WinRate = b > 0 ? (decimal)w / b * 100m : 0m
                    };
                }).OrderBy(r => r.Month).ToList();

                // The totals default to 0 when no row comes back, and ToI and ToD also turn NULL
                // sums into 0. For example, an empty Bid table gives TotalBids 0 and every KPI
                // shows 0.
                int totBids = 0, totWon = 0, totLost = 0;
                decimal wonVal = 0, totVal = 0;
                if (overall != null)
                {
                    var w = (IDictionary<string, object>)overall;
                    totBids = ToI(w, "TotalBids");
                    totWon  = ToI(w, "Won");
                    totLost = ToI(w, "Lost");
                    wonVal  = ToD(w, "WonValue");
                    totVal  = ToD(w, "TotalValue");
                }
                int decidedTotal = totWon + totLost;
                // Like EstRow.WinRate, this rate is won over decided bids. For example, 40 won and
                // 60 lost give 40%, however many bids are still open.
                decimal overallWR = decidedTotal > 0 ? (decimal)totWon / decidedTotal * 100m : 0m;

                while (panel.Controls.Count > 0) panel.Controls[0].Dispose();
                // By this point the spinner has already been disposed by the loop above; disposing
                // a child removes it from the collection, which is how that loop ends. Layout is
                // suspended so the many docked children are arranged once, on ResumeLayout.
                panel.SuspendLayout();
                BuildUI(panel, estRows, secRows, szRows, trendRows, totBids, totWon, totLost, wonVal, totVal, overallWR);
                panel.ResumeLayout(true);
            }
            catch (Exception ex)
            {
                while (panel.Controls.Count > 0) panel.Controls[0].Dispose();
                // The error view replaces everything in the panel, so a failed load leaves no
                // half-built charts behind.
                panel.Controls.Add(new Panel
                {
                    Dock      = DockStyle.Fill,
                    BackColor = AppTheme.BgMain,
                    Controls  =
                    {
                        new Label
                        {
                            // Only the exception message is shown; the stack trace is not.
                            Text      = "⚠  Win Rate Analytics error\n\n" + ex.Message,
                            Dock      = DockStyle.Fill,
                            TextAlign = ContentAlignment.MiddleCenter,
                            ForeColor = AppTheme.Red,
                            Font      = new Font("Segoe UI", 11)
                        }
                    }
                });
            }
        }

        // ── BuildUI ───────────────────────────────────────────────────────────
        private void BuildUI(Panel panel,
            List<EstRow>    ests,
            List<SectorRow> sectors,
            List<SizeRow>   sizes,
            List<TrendRow>  trend,
            int totBids, int totWon, int totLost,
            decimal wonVal, decimal totVal, decimal overallWR)
        {
            // ── Main scrollable page ──────────────────────────────────────────
            var page = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = AppTheme.BgMain };
            // The page scrolls vertically while the KPI row and header, which are added to the
            // outer panel later, stay fixed above it.
            AppTheme.ApplyDarkScrollbars(page);

            // The body grows to the height of its docked sections, so the page's AutoScroll gets a
            // real content height to scroll through.
            var body = new Panel
            {
                Dock      = DockStyle.Top,
                AutoSize  = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = AppTheme.BgMain,
                Padding   = new Padding(20, 12, 8, 20)
            };

            // 1. Page header
            var header = ViewHelper.CreatePageHeader(
                "Win Rate Analytics", "Win rate, pipeline and bid distribution by estimator, sector and size",
                AppTheme.Blue);

            // 2. KPI row
            int decided = totWon + totLost;
            // The KPI row is docked to the outer panel rather than to the scrolling body, so it
            // stays visible while the charts scroll.
            var kpRow = new TableLayoutPanel
            {
                Dock        = DockStyle.Top,
                Height      = 96,
                ColumnCount = 5,
                RowCount    = 1,
                BackColor   = AppTheme.BgMain,
                Padding     = new Padding(20, 10, 20, 6)
            };
            kpRow.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            // Five equal 20% columns hold the five KPI cards placed below at column indexes 0 to
            // 4.
            for (int i = 0; i < 5; i++) kpRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20f));

            // The subtitle shows the raw counts behind the rate. For example, "40W / 60L of 100"
            // sits under "40.0%".
            kpRow.Controls.Add(MakeKpi("OVERALL WIN RATE", $"{overallWR:N1}%",
                $"{totWon}W / {totLost}L of {decided}", AppTheme.Green), 0, 0);
            kpRow.Controls.Add(MakeKpi("TOTAL BIDS",       totBids.ToString("N0"), "all active bids", AppTheme.Blue),   1, 0);
            kpRow.Controls.Add(MakeKpi("PIPELINE VALUE",   FmtM(totVal),           "total bid value", AppTheme.Purple), 2, 0);
            kpRow.Controls.Add(MakeKpi("WON VALUE",        FmtM(wonVal),           "revenue secured", AppTheme.Teal),   3, 0);

            // This is the value-weighted counterpart of the win rate. For example, $2M won out of
            // a $10M pipeline gives 20.0%, and an empty pipeline gives 0 instead of dividing by
            // zero.
            decimal valueWR = totVal > 0 ? wonVal / totVal * 100m : 0m;
            kpRow.Controls.Add(MakeKpi("VALUE HIT RATE", $"{valueWR:N1}%",
                "won value ÷ total pipeline", AppTheme.Orange), 4, 0);

            AddSpacer(body, 4);

            // 3. Chart row 1: estimator + sector
            var chartRow1 = new TableLayoutPanel
            {
                Dock = DockStyle.Top, Height = 300, ColumnCount = 2, RowCount = 1,
                BackColor = Color.Transparent
            };
            chartRow1.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            chartRow1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            chartRow1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));

            // Average bid value is Value / Bids, so estimators with zero bids are filtered out
            // first to avoid dividing by zero. The ten highest averages are kept.
            chartRow1.Controls.Add(MakeBarCard("Avg Bid Value by Estimator", AppTheme.Purple,
                ests.Where(e => e.Bids > 0)
                    .OrderByDescending(e => e.Value / e.Bids)
                    .Take(10)
                    .Select(e => (e.Name, e.Value / e.Bids,
                        FmtM(e.Value / e.Bids),
                        $"{e.Bids} bids"))
                    .ToList(), new Padding(0, 0, 6, 0)), 0, 0);

            // The query already cut the sectors to the 12 highest by value. This chart re-ranks
            // those 12 by bid count and keeps 10, so a sector with many small bids can still be
            // missing.
            chartRow1.Controls.Add(MakeBarCard("Bids by Market Sector", AppTheme.Green,
                sectors.OrderByDescending(s => s.Bids).Take(10)
                    .Select(s => (s.Name, (decimal)s.Bids,
                        $"{s.Bids} bids",
                        FmtM(s.Value)))
                    .ToList(), new Padding(6, 0, 0, 0)), 1, 0);

            ViewHelper.Add(body, chartRow1);
            AddSpacer(body, 10);

            // 4. Chart row 2: size distribution + trend
            var chartRow2 = new TableLayoutPanel
            {
                Dock = DockStyle.Top, Height = 260, ColumnCount = 2, RowCount = 1,
                BackColor = Color.Transparent
            };
            chartRow2.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            chartRow2.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40f));
            chartRow2.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 60f));

            // Bars follow the small-to-large bucket order set while loading. The won count is
            // shown beside a bar only when it is above zero.
            chartRow2.Controls.Add(MakeBarCard("Bid Volume by Size", AppTheme.Orange,
                sizes.Select(r => (r.Bucket, (decimal)r.Bids,
                    $"{r.Bids} bids", r.Won > 0 ? $"{r.Won} won" : "")).ToList(),
                new Padding(0, 0, 6, 0)), 0, 0);

            // The trend card takes the rows in ascending month order; it needs at least two of
            // them to draw a line.
            chartRow2.Controls.Add(MakeTrendCard("Monthly Bid Volume (18 months)", trend), 1, 0);

            ViewHelper.Add(body, chartRow2);
            AddSpacer(body, 10);

            // 5. Chart row 3: pipeline by estimator + sector
            var chartRow3 = new TableLayoutPanel
            {
                Dock = DockStyle.Top, Height = 320, ColumnCount = 2, RowCount = 1,
                BackColor = Color.Transparent
            };
            chartRow3.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            chartRow3.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            chartRow3.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));

            // The win-rate label is left empty when an estimator has no decided bids, so no
            // misleading "0% win" appears.
            chartRow3.Controls.Add(MakeBarCard("Pipeline by Estimator", AppTheme.Blue,
                ests.OrderByDescending(e => e.Value).Take(10)
                    .Select(e => (e.Name, e.Value,
                        FmtM(e.Value),
                        e.Decided > 0 ? $"{e.WinRate:N0}% win" : ""))
                    .ToList(), new Padding(0, 0, 6, 0)), 0, 0);

            chartRow3.Controls.Add(MakeBarCard("Pipeline by Market Sector", AppTheme.Teal,
                sectors.OrderByDescending(s => s.Value).Take(10)
                    .Select(s => (s.Name, s.Value,
                        FmtM(s.Value),
                        s.Decided > 0 ? $"{s.WinRate:N0}% win" : ""))
                    .ToList(), new Padding(6, 0, 0, 0)), 1, 0);

            ViewHelper.Add(body, chartRow3);
            AddSpacer(body, 4);

            // Charts are added to the body in top-to-bottom order through ViewHelper.Add and
            // spacers. Only after that is the body placed in the scrolling page.
            page.Controls.Add(body);

            // 6. Estimator table panel (Dock.Right, needs title + column header + scroll)
            var estTableWrapper = new Panel
            {
                Dock      = DockStyle.Right,
                Width     = 520,
                BackColor = AppTheme.BgMain,
                Padding   = new Padding(6, 12, 20, 20)
            };
            // The leaderboard gets a fixed 520 px column on the right, and the chart page takes
            // whatever width is left.
            estTableWrapper.Controls.Add(MakeEstimatorTable(ests));

            // Charts and table side by side
            var mainRow = new Panel { Dock = DockStyle.Fill, BackColor = AppTheme.BgMain, Size = panel.ClientSize };
            // Controls added later are docked first. The Right-docked table wrapper, added second,
            // claims its width before the Fill page takes the rest.
            mainRow.Controls.Add(page);
            mainRow.Controls.Add(estTableWrapper);

            // The same rule applies here: the header, added last, docks at the very top, the KPI
            // row docks below it, and mainRow, added first, fills the remaining space.
            panel.Controls.Add(mainRow);
            panel.Controls.Add(kpRow);
            panel.Controls.Add(header);
        }

        // ── KPI card ──────────────────────────────────────────────────────────
        private static Panel MakeKpi(string label, string value, string sub, Color accent) =>
            new StatCard { Label = label, Value = value, Subtitle = sub, AccentColor = accent };

        // ── Bar chart card ────────────────────────────────────────────────────
        private Panel MakeBarCard(string title, Color accent,
            List<(string Name, decimal Value, string Sub1, string Sub2)> rows,
            Padding margin)
        {
            // Rows are given as (name, bar value, text at the right edge, text beside the bar
            // end), and the card draws itself from these on every repaint.
            var card = new Panel
            {
                Dock      = DockStyle.Fill,
                Margin    = margin,
                BackColor = AppTheme.BgCard,
                Text      = title,
                Tag       = rows,
            };
            // The handler reads the card's current size on each paint, so the bars resize with the
            // layout without rebuilding any data.
            card.Paint += (s, e) =>
            {
                var g = e.Graphics;
                g.SmoothingMode     = SmoothingMode.AntiAlias;
                g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
                int w = card.Width, h = card.Height;

                using var cardBdr = new Pen(AppTheme.CardBorder);
                // The sizes are one less than the width and height so the right and bottom border
                // pixels fall inside the card.
                AppTheme.DrawRoundedRectangle(g, cardBdr, 0, 0, w - 1, h - 1, 6);
                using var titleBgBr = new SolidBrush(AppTheme.GridHeader);
                g.FillRectangle(titleBgBr, 1, 3, w - 2, 37);
                using var accentBr = new SolidBrush(accent);
                AppTheme.FillRoundedRectangle(g, accentBr, 0, 0, w, 3, 2);
                using var gradeBr = new LinearGradientBrush(
                    new Rectangle(0, 3, w, 37),
                    Color.FromArgb(AppTheme.IsDark ? 16 : 12, accent),
                    Color.Transparent, LinearGradientMode.Vertical);
                g.FillRectangle(gradeBr, 0, 3, w, 37);
                using var divPen = new Pen(AppTheme.CardBorder);
                g.DrawLine(divPen, 0, 39, w, 39);
                using var titleBr = new SolidBrush(AppTheme.TextDark);
                g.DrawString(title, _fSectionTitle, titleBr, new PointF(12, 13));

                // An empty list shows "No data" under the title, and the bar scaling below is
                // never reached.
                if (rows.Count == 0)
                {
                    using var noDataBr = new SolidBrush(AppTheme.TextLight);
                    g.DrawString("No data", _fLabel, noDataBr, new PointF(12, 56));
                    return;
                }

                // Layout for a card 400 px wide: labelW = 120, barX = 132, barMaxW = max(40, 400 -
                // 132 - 96 - 20) = 152, barRight = 132 + 152 + 8 = 292, and the value column runs
                // from 292 with width 96.
                int rowH      = 24;
                int labelW    = (int)(w * 0.30f);
                int barX      = labelW + 12;
                int barValLeft = 96; // right-aligned value column
                int barMaxW   = Math.Max(40, w - barX - barValLeft - 12 - 8);
                int barRight  = barX + barMaxW + 8;
                int barY      = 48;
                // Bars are scaled against the largest value. If every value is zero or less, the
                // divisor becomes 1, so nothing divides by zero and the bars come out empty.
                decimal maxVal = rows.Max(r => r.Value);
                if (maxVal <= 0) maxVal = 1;

                // Rows stop once the next one would cross the bottom 4 px. In a card 300 px tall,
                // rows start at 48 with a step of 24, so ten rows fit (the last one ends at 288),
                // which matches the Take(10) used by the callers.
                for (int i = 0; i < rows.Count && barY + rowH <= h - 4; barY += rowH, i++)
                {
                    var (name, val, sub1, sub2) = rows[i];
                    // Every row equal to the maximum, including ties, gets the solid accent; the
                    // others get a translucent version of it.
                    bool isMax = val == maxVal;

                    using var lblBr = new SolidBrush(AppTheme.TextMedium);
                    using var lblFmt = new StringFormat
                    {
                        Trimming    = StringTrimming.EllipsisCharacter,
                        LineAlignment = StringAlignment.Center,
                        FormatFlags = StringFormatFlags.NoWrap
                    };
                    g.DrawString(name, _fBarLabel, lblBr,
                        new RectangleF(12, barY, labelW - 6, rowH), lblFmt);

                    int bh  = 8;
                    int by2 = barY + (rowH - bh) / 2;
                    using var bgBr = new SolidBrush(AppTheme.IsDark
                        ? Color.FromArgb(38, 255, 255, 255)
                        : Color.FromArgb(233, 236, 241));
                    AppTheme.FillRoundedRectangle(g, bgBr, barX, by2, barMaxW, bh, 4);

                    // Bar width is proportional: a value at half the maximum with barMaxW 152
                    // gives 76 px. Bars narrower than 4 px are skipped, leaving only the grey
                    // track.
                    int barW = (int)Math.Round((double)(val / maxVal) * barMaxW);
                    if (barW >= 4)
                    {
                        using var fBr = new SolidBrush(isMax ? accent : Color.FromArgb(150, accent));
                        AppTheme.FillRoundedRectangle(g, fBr, barX, by2, barW, bh, 4);
                    }

                    // Sub2 label next to bar end
                    if (!string.IsNullOrEmpty(sub2))
                    {
                        using var s2Br = new SolidBrush(accent);
                        using var s2Fmt = new StringFormat
                        {
                            LineAlignment = StringAlignment.Center,
                            FormatFlags = StringFormatFlags.NoWrap
                        };
                        // This label follows the bar end, but it is capped at barMaxW - 40 so a
                        // full bar does not push it onto the value column. With barW 152 the
                        // offset is min(158, 112) = 112.
                        int sub2X = barX + Math.Min(barW + 6, barMaxW - 40);
                        g.DrawString(sub2, _fSmall, s2Br,
                            new RectangleF(sub2X, barY, 64, rowH), s2Fmt);
                    }

                    // Value
                    using var vBr = new SolidBrush(AppTheme.TextDark);
                    using var vFmt = new StringFormat
                    {
                        Alignment     = StringAlignment.Far,
                        LineAlignment = StringAlignment.Center,
                        FormatFlags   = StringFormatFlags.NoWrap
                    };
                    // The value text is right-aligned inside the fixed column that starts at
                    // barRight, so it lines up across rows whatever the bar lengths.
                    g.DrawString(sub1, _fBarValue, vBr,
                        new RectangleF(barRight, barY, w - barRight - 12, rowH), vFmt);
                }
            };
            return card;
        }

        // ── Trend line chart card ─────────────────────────────────────────────
        private Panel MakeTrendCard(string title, List<TrendRow> rows)
        {
            // The card draws bid counts per month as a filled line chart in the blue accent; it
            // does not draw the win-rate values.
            var card = new Panel
            {
                Dock      = DockStyle.Fill,
                Margin    = new Padding(6, 0, 0, 0),
                BackColor = AppTheme.BgCard,
                Tag       = rows,
            };
            card.Paint += (s, e) =>
            {
                var g = e.Graphics;
                g.SmoothingMode     = SmoothingMode.AntiAlias;
                g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
                int w = card.Width, h = card.Height;

                using var cardBdr = new Pen(AppTheme.CardBorder);
                g.DrawRectangle(cardBdr, 0, 0, w - 1, h - 1);
                using var titleBgBr = new SolidBrush(AppTheme.GridHeader);
                g.FillRectangle(titleBgBr, 0, 0, w, 40);
                using var accentBr = new SolidBrush(AppTheme.Blue);
                g.FillRectangle(accentBr, 0, 0, w, 3);
                using var gradeBr = new LinearGradientBrush(
                    new Rectangle(0, 3, w, 37),
                    Color.FromArgb(AppTheme.IsDark ? 16 : 12, AppTheme.Blue),
                    Color.Transparent, LinearGradientMode.Vertical);
                g.FillRectangle(gradeBr, 0, 3, w, 37);
                using var divPen2 = new Pen(AppTheme.CardBorder);
                g.DrawLine(divPen2, 0, 39, w, 39);
                using var titleBr2 = new SolidBrush(AppTheme.TextDark);
                g.DrawString(title, _fSectionTitle, titleBr2, new PointF(16, 13));

                // At least two points are needed because the x step below divides by rows.Count -
                // 1.
                if (rows.Count < 2)
                {
                    using var noDataBr = new SolidBrush(AppTheme.TextLight);
                    g.DrawString("Not enough data", _fLabel, noDataBr,
                        new PointF(16, 56));
                    return;
                }

                // The plot starts 46 px from the left to leave room for the axis numbers, and it
                // is 80 px shorter than the card to fit the title band and the month labels.
                int chartX = 46, chartY = 56;
                int chartW = w - chartX - 16;
                int chartH = h - 40 - 40;
                if (chartW < 20 || chartH < 20)
                    return;

                // The y axis runs from 0 to the busiest month. Using 1 when all counts are zero
                // keeps the divisions valid and flattens the line at the baseline.
                decimal maxBids = rows.Max(r => r.Bids);
                if (maxBids <= 0)
                {
                    maxBids = 1;
                }
                // This draws three gridlines at 0%, 50% and 100% of maxBids, from the bottom up.
                for (int i = 0; i <= 2; i++)
                {
                    double pct = i / 2.0;
                    int gy = chartY + chartH - (int)(pct * chartH);
                    using var gridPen = new Pen(Color.FromArgb(25, AppTheme.TextLight));
                    g.DrawLine(gridPen, chartX, gy, chartX + chartW, gy);
                    using var axBr = new SolidBrush(AppTheme.TextLight);
                    // Math.Round uses round-half-to-even by default. With maxBids 37, the middle
                    // label is 18.5, which rounds to 18.
                    int v = (int)Math.Round(pct * (double)maxBids);
                    g.DrawString(v.ToString(), _fSmall, axBr,
                        new PointF(chartX - 28, gy - 7));
                }

                // Points are spread evenly across the plot width. For example, 18 months on a 600
                // px plot gives a step of 600 / 17 ≈ 35.3 px, so the last point lands on the right
                // edge.
                float stepX = (float)chartW / (rows.Count - 1);

                // The y value is inverted because screen y grows downward: a month with maxBids
                // sits at chartY, and a month with 0 sits at the baseline.
                var pts = rows.Select((r, i) => new PointF(
                    chartX + i * stepX,
                    chartY + chartH - (float)((double)r.Bids / (double)maxBids * chartH)
                )).ToArray();

                // The shading polygon is the line's points closed down to the baseline at the
                // right and left corners, so the area under the curve is filled before the line is
                // drawn on top.
                var shade = pts.ToList();
                shade.Add(new PointF(chartX + chartW, chartY + chartH));
                shade.Add(new PointF(chartX, chartY + chartH));
                using var shadeBr = new SolidBrush(Color.FromArgb(32, AppTheme.Blue));
                g.FillPolygon(shadeBr, shade.ToArray());

                using var linePen = new Pen(AppTheme.Blue, 2f);
                g.DrawLines(linePen, pts);
                // Every month gets a dot, but only indexes 0, 3, 6 and so on get a month label and
                // a count, which keeps the labels from overlapping.
                for (int i = 0; i < pts.Length; i++)
                {
                    using var dotBr = new SolidBrush(AppTheme.Blue);
                    g.FillEllipse(dotBr, pts[i].X - 4, pts[i].Y - 4, 8, 8);
                    // X label (every 3rd)
                    if (i % 3 == 0)
                    {
                        // Removing the first two characters turns "yyyy-MM" into "yy-MM". Shorter
                        // strings are left as they are, so Substring cannot fail.
                        var monthLabel = rows[i].Month.Length >= 7 ? rows[i].Month.Substring(2) : rows[i].Month;
                        using var mBr = new SolidBrush(AppTheme.TextLight);
                        using var sfC = new StringFormat { Alignment = StringAlignment.Center };
                        g.DrawString(monthLabel, _fSmall, mBr,
                            new PointF(pts[i].X, chartY + chartH + 4));
                        using var vBr = new SolidBrush(AppTheme.TextMedium);
                        g.DrawString(rows[i].Bids.ToString(), _fSmall, vBr,
                            new RectangleF(pts[i].X - 12, pts[i].Y - 18, 24, 12), sfC);
                    }
                }
            };
            return card;
        }

        // ── Estimator leaderboard table ───────────────────────────────────────
        private Panel MakeEstimatorTable(List<EstRow> ests)
        {
            // Outer card
            var outer = new Panel { Dock = DockStyle.Fill, BackColor = AppTheme.BgCard };

            // Title bar
            var titlePanel = new Panel
            {
                Dock      = DockStyle.Top,
                Height    = 52,
                BackColor = AppTheme.GridHeader
            };
            // The title band paints the accent strip, a fading tint, an icon glyph, the title and
            // a pill with the estimator count on the right.
            titlePanel.Paint += (s, e) =>
            {
                var g = e.Graphics;
                g.SmoothingMode     = SmoothingMode.AntiAlias;
                g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
                int tw = titlePanel.Width;
                int th = 52;
                using var accentBr = new SolidBrush(AppTheme.Blue);
                g.FillRectangle(accentBr, 0, 0, tw, 3);
                using var gradeBr = new LinearGradientBrush(
                    new Rectangle(0, 3, tw, th - 3),
                    Color.FromArgb(AppTheme.IsDark ? 18 : 14, AppTheme.Blue),
                    Color.Transparent, LinearGradientMode.Vertical);
                g.FillRectangle(gradeBr, 0, 3, tw, th - 3);
                using var divPen3 = new Pen(AppTheme.CardBorder);
                g.DrawLine(divPen3, 0, th - 1, tw, th - 1);

                // Icon
                using var iFont = new Font("Segoe MDL2 Assets", 14f);
                using var iBrush = new SolidBrush(AppTheme.Blue);
                using var iFmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                g.DrawString("\uE716", iFont, iBrush, new RectangleF(14, 3, 26, th - 3), iFmt);

                // Title
                using var tFont = new Font("Segoe UI Semibold", 10.5f);
                using var tBrush = new SolidBrush(AppTheme.TextDark);
                using var tFmt = new StringFormat { LineAlignment = StringAlignment.Center };
                g.DrawString("Estimator Performance", tFont, tBrush,
                    new RectangleF(44, 3, tw - 14 - 30 - 80, th - 3), tFmt);

                // Count pill
                string cnt = ests.Count.ToString();
                using var cntFont = new Font("Segoe UI Semibold", 8f);
                var cntMeasure = g.MeasureString(cnt, cntFont);
                // The pill is as wide as the measured count plus 14 px, and it sits 12 px from the
                // right edge, so it grows to the left for larger counts.
                int cntW = (int)cntMeasure.Width + 14, cntH = 20;
                int cntX = tw - cntW - 12, cntY = (th - cntH) / 2 + 1;
                using var cntBg = new SolidBrush(Color.FromArgb(AppTheme.IsDark ? 45 : 30, AppTheme.Blue));
                AppTheme.FillRoundedRectangle(g, cntBg, cntX, cntY, cntW, cntH, 10);
                using var cntFg = new SolidBrush(AppTheme.Blue);
                using var cntFmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                g.DrawString(cnt, cntFont, cntFg, new RectangleF(cntX, cntY, cntW, cntH), cntFmt);
            };

            // Column header
            var colHdr = new Panel
            {
                Dock      = DockStyle.Top,
                Height    = 36,
                BackColor = AppTheme.GridHeader,
            };
            // Header labels use the same GetCols layout as the rows, so the columns stay aligned
            // at any width.
            colHdr.Paint += (s, e) =>
            {
                var g = e.Graphics;
                g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
                var cols = GetCols(colHdr.Width, 14);
                using var hBr = new SolidBrush(AppTheme.TextLight);
                foreach (var (label, x, cw2, align) in cols)
                {
                    using var fmt = new StringFormat { Alignment = align, LineAlignment = StringAlignment.Center };
                    g.DrawString(label, _fBadge, hBr, new RectangleF(x, 0, cw2, 36), fmt);
                }
                using var divPen4 = new Pen(AppTheme.CardBorder);
                g.DrawLine(divPen4, 0, 35, colHdr.Width, 35);
            };

            // Scroll panel for rows
            var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = AppTheme.BgCard };
            AppTheme.ApplyDarkScrollbars(scroll);

            // The rows card is exactly 38 px per estimator plus 4, so the AutoScroll panel around
            // it scrolls through the whole list. For example, 20 estimators give 764 px.
            var card = new Panel
            {
                Dock      = DockStyle.Top,
                Height    = ests.Count * 38 + 4,
                BackColor = AppTheme.BgCard,
            };
            card.Paint += (s, e) =>
            {
                var g = e.Graphics;
                g.SmoothingMode     = SmoothingMode.AntiAlias;
                g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
                int cw = card.Width;
                int y  = 0;

                for (int i = 0; i < ests.Count; i++)
                {
                    var r = ests[i];

                    // Odd rows get the alternate fill, which produces zebra striping.
                    if (i % 2 == 1)
                    {
                        using var altBr = new SolidBrush(AppTheme.GridAltRow);
                        g.FillRectangle(altBr, 1, y, cw - 2, 38);
                    }

                    // Accent bar
                    bool noDecided = r.Decided == 0;
                    // The strip color follows the win rate: 60 or more is green, 30 to under 60 is
                    // yellow, and below 30 is red. An estimator with no decided bids gets a
                    // fainter blue strip instead.
                    var accent = noDecided ? AppTheme.Blue : r.WinRate >= 60 ? AppTheme.Green : r.WinRate >= 30 ? AppTheme.Yellow : AppTheme.Red;
                    using var accBrush = new SolidBrush(Color.FromArgb(noDecided ? 90 : 180, accent));
                    g.FillRectangle(accBrush, 0, y + 8, 3, 22);

                    // "-" is shown instead of 0% when no bids are decided, so "no result yet" is
                    // not shown as a 0% rate.
                    string wrStr = noDecided ? "-" : $"{r.WinRate:N1}%";
                    var vals = new object[] { r.Name, $"{r.Bids}", $"{r.Won}", $"{r.Lost}", wrStr, FmtM(r.Value) };
                    var cols = GetCols(cw, 14);
                    using var nameBr = new SolidBrush(AppTheme.TextDark);
                    using var dimBr = new SolidBrush(AppTheme.TextMedium);
                    for (int c = 0; c < cols.Count; c++)
                    {
                        var (_, x, cw2, align) = cols[c];
                        // The WIN column (index 4) takes the row's accent color, the name column
                        // (index 0) is dark, and the rest are medium.
                        using var valBr = new SolidBrush(
                            c == 4
                            ? (noDecided ? AppTheme.TextLight : accent)
                            : c == 0 ? AppTheme.TextDark : AppTheme.TextMedium);
                        using var fmt = new StringFormat
                        {
                            Alignment     = align,
                            LineAlignment = StringAlignment.Center,
                            Trimming      = StringTrimming.EllipsisCharacter
                        };
                        // Columns 0 and 4, the name and the win rate, are drawn in semibold. The
                        // other columns use the regular label font.
                        if (c == 0 || c == 4)
                        {
                            using var boldFont = new Font("Segoe UI Semibold", 9f);
                            g.DrawString(vals[c]?.ToString() ?? "", boldFont, valBr,
                                new RectangleF(x, y, cw2, 38), fmt);
                        }
                        else
                            g.DrawString(vals[c]?.ToString() ?? "", _fLabel, valBr,
                                new RectangleF(x, y, cw2, 38), fmt);
                    }

                    using var divPen5 = new Pen(AppTheme.CardBorder);
                    // Each row's divider is inset 14 px on both sides to match the column padding.
                    g.DrawLine(divPen5, 14, y + 38 - 1, cw - 14, y + 38 - 1);
                    y += 38;
                }
            };

            // The order matters for docking: the Fill scroll panel is added first, and the two Top
            // bands added after it stack above it, with the title band on top.
            scroll.Controls.Add(card);
            outer.Controls.Add(scroll);
            outer.Controls.Add(colHdr);
            outer.Controls.Add(titlePanel);
            // The outer border is drawn in the outer panel's own Paint. Its docked children cover
            // its inner area, so only the edge stays visible.
            outer.Paint += (s, e) =>
            {
                using var outerBdrPen = new Pen(AppTheme.CardBorder);
                e.Graphics.DrawRectangle(outerBdrPen, 0, 0, outer.Width - 1, outer.Height - 1);
            };
            return outer;
        }

        // ── Helpers ───────────────────────────────────────────────────────────
        private static List<(string Label, int X, int W, StringAlignment Align)> GetCols(int cw, int pad)
        {
            // -1 marks the one flexible column (the estimator name), which takes all the width the
            // fixed columns leave.
            int[] widths = { -1, 44, 42, 42, 58, 96 };
            string[] labels = { "ESTIMATOR", "BIDS", "WON", "LOST", "WIN", "PIPELINE" };
            var aligns = new[] {
                StringAlignment.Near, StringAlignment.Center, StringAlignment.Center,
                StringAlignment.Center, StringAlignment.Center, StringAlignment.Far
            };
            // The fixed columns total 44 + 42 + 42 + 58 + 96 = 282 px.
            int fixed_ = widths.Where(w => w > 0).Sum();
            // The name column gets what is left after the fixed widths, the padding on both sides
            // and 10 px. For cw = 480 and pad = 14, that is 480 - 282 - 28 - 10 = 160.
            int flex   = cw - fixed_ - pad * 2 - 10;
            var result = new List<(string, int, int, StringAlignment)>();
            int x      = pad;
            for (int i = 0; i < labels.Length; i++)
            {
                // Each column starts 4 px after the previous one ends. With cw = 480, the x
                // positions are 14, 178, 226, 272, 318 and 380, and PIPELINE ends at 476.
                int w = widths[i] < 0 ? flex : widths[i];
                result.Add((labels[i], x, w, aligns[i]));
                x += w + 4;
            }
            return result;
        }

        private static void AddSpacer(Panel p, int h)
        {
            // Each spacer is a transparent band docked to the top with a fixed height, which
            // separates the stacked chart rows.
            ViewHelper.Add(p, new Panel
            {
                Dock      = DockStyle.Top,
                Height    = h,
                BackColor = Color.Transparent
            });
        }

        /// <summary>
        /// Values of a million or more are shown in millions with two decimals, values from 1,000
        /// are shown in thousands, and smaller ones use the current culture's currency format with
        /// no decimals. For example, 2,345,678 becomes "$2.35M", 45,600 becomes "$46K" and 950
        /// becomes a whole-currency 950.
        /// </summary>
        private static string FmtM(decimal v) =>
            v >= 1_000_000 ? $"${v / 1_000_000:N2}M" :
            v >= 1_000     ? $"${v / 1_000:N0}K" :
            v.ToString("C0");

        /// <summary>
        /// A missing column or a NULL value (for example a SUM over no rows) gives 0. Any other
        /// value goes through Convert.ToInt32, so long or decimal results from SQL are narrowed to
        /// int.
        /// </summary>
        private static int ToI(System.Collections.Generic.IDictionary<string, object> d, string k) =>
            d.TryGetValue(k, out var v) && v != null ? Convert.ToInt32(v) : 0;
        /// <summary>
        /// This is the decimal counterpart of ToI. A missing key or a NULL becomes 0, and anything
        /// else goes through Convert.ToDecimal.
        /// </summary>
        private static decimal ToD(System.Collections.Generic.IDictionary<string, object> d, string k) =>
            d.TryGetValue(k, out var v) && v != null ? Convert.ToDecimal(v) : 0m;
    }
}
