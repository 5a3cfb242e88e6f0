/*
 * Loads every non-deleted bid with its cost-category totals in one query, then lets the user pick
 * up to four bids in drop-downs and draws them side by side. LoadAsync caches the rows in _allBids
 * and calls BuildUI, which fills the combos from that cache and sets up a header, a combo row and
 * a scrollable compare panel. Each combo change or Refresh click runs RefreshCompare, which
 * gathers the distinct selected bids and, once there are at least two, has BuildCompareGrid
 * rebuild the grid. Grid cells are custom-painted with the value, a highest/lowest badge and a bar
 * scaled to the row maximum.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Linq;
using System.Windows.Forms;
using LordeNix.Data;
using LordeNix.Helpers;
using LordeNix.Theme;
using Dapper;

namespace LordeNix.Views
{
    public class BidCompareView : BaseView
    {
        /// <summary>
        /// Sizes the combo array and the number of 25% columns in every row. Four columns at 25%
        /// each fill all the width left after the fixed label column, so changing this also means
        /// changing those percentages, the ColumnCount of 5 and the four-entry colour set.
        /// </summary>
        private const int MAX_BIDS = 4;
        /// <summary>
        /// Pixel width of column 0 in the combo row, the header grid and every data row, which
        /// keeps the Refresh button, the row labels and the cards aligned vertically.
        /// </summary>
        private const int LABEL_W = 200;

        private readonly ComboBox[] _combos = new ComboBox[MAX_BIDS];
        private readonly Button[]   _clears = new Button[MAX_BIDS];
        /// <summary>
        /// Holds the scrollable area that is emptied and refilled on every comparison; it stays
        /// null until BuildUI runs, so the methods that touch it check for null first.
        /// </summary>
        private Panel               _comparePanel;
        private Panel               _hostPanel;

        /// <summary>
        /// Rows from the last load; every combo lists these entries in the query's sort order.
        /// </summary>
        private System.Collections.Generic.List<dynamic> _allBids = new();

        public BidCompareView(DatabaseConnection db) : base(db) {}

        /// <summary>
        /// Queries the bids, caches them and builds the UI. If anything throws (the connection, the
        /// query or the UI build), the whole view is replaced with a single error label.
        /// </summary>
        public override async System.Threading.Tasks.Task LoadAsync(Panel panel)
        {
            panel.Controls.Clear();
            try
            {
                // The connection is disposed when the try block ends, so it is released before any
                // UI is built.
                using var conn = await _db.OpenConnectionAsync();
                // BidTotal and BidStatus are LEFT JOINed, so ISNULL turns missing totals into 0.
                // The inner join on BidProject drops bids that have no project. TRY_CAST yields
                // NULL for non-numeric project numbers, and SQL Server sorts NULLs last under
                // DESC.
                var bids = await conn.QueryAsync<dynamic>(@"
                SELECT b.Uid, b.BidNo, b.BidName,
                    bp.Name AS Project, bp.ProjectNum,
                    bs.Name AS Status,
                    ISNULL(bt.RealTotalAmount,0) AS Total,
                    ISNULL(bt.LRealTotalAmount,0) AS Labor,
                    ISNULL(bt.MRealTotalAmount,0) AS Material,
                    ISNULL(bt.ERealTotalAmount,0) AS Equipment,
                    ISNULL(bt.SRealTotalAmount,0) AS Subcontract,
                    ISNULL(bt.ORealTotalAmount,0) AS Other
                FROM dbo.Bid b
                JOIN dbo.BidProject bp ON b.BidProjectUid=bp.Uid
                LEFT JOIN dbo.BidStatus bs ON b.BidStatusUid=bs.Uid
                LEFT JOIN dbo.BidTotal bt ON b.Uid=bt.BidUid
                WHERE b.IsDeleted=0
                ORDER BY TRY_CAST(bp.ProjectNum AS int) DESC, b.BidNo DESC");

                // The result is materialized so every combo can enumerate the same list.
                _allBids = bids.ToList();

                // The panel is cleared again just before building, so it ends up holding only this
                // view's controls.
                panel.Controls.Clear();
                BuildUI(panel);
            }
            catch (Exception ex)
            {
                panel.Controls.Clear();
                panel.Controls.Add(ViewHelper.CreateError("Bid Compare error: " + ex.Message));
            }
        }

        // ── UI ─────────────────────────────────────────────────────────────────
        private void BuildUI(Panel panel)
        {
            _hostPanel = panel;
            // The host itself does not scroll; only _comparePanel does, which keeps the header and
            // the combo row fixed in place.
            panel.AutoScroll = false;

            var header = ViewHelper.CreatePageHeader(
                "Bid Comparison",
                "Select up to 4 bids to compare side-by-side",
                AppTheme.Blue);

            // ── Combo row ─────────────────────────────────────────────────────
            var comboBar = new Panel { Dock = DockStyle.Top, Height = 62, BackColor = AppTheme.BgMain };
            // Column 0 holds the Refresh button at LABEL_W; columns 1 to 4 hold one combo each.
            var comboRow = new TableLayoutPanel
            {
                Dock        = DockStyle.Fill,
                ColumnCount = 5, RowCount = 1,
                BackColor   = Color.Transparent,
                Padding     = new Padding(20, 0, 20, 0)
            };
            comboRow.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            comboRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, LABEL_W));
            for (int i = 0; i < MAX_BIDS; i++)
                comboRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
            comboBar.Controls.Add(comboRow);

            var refreshBtn = AppTheme.MakeButton("⟳ Refresh", true, 110);
            refreshBtn.Height = 34;
            refreshBtn.Anchor = AnchorStyles.Right;
            refreshBtn.Margin = new Padding(0, 0, 6, 0);
            // Refresh only rebuilds from the cached _allBids; it does not query the database
            // again.
            refreshBtn.Click += (s, e) => RefreshCompare();
            comboRow.Controls.Add(refreshBtn, 0, 0);

            for (int i = 0; i < MAX_BIDS; i++)
            {
                // DropDownList restricts the user to the listed entries, so SelectedItem is always
                // either the placeholder string or a BidItem.
                var cb = new ComboBox
                {
                    Anchor        = AnchorStyles.Left | AnchorStyles.Right,
                    Height        = 34,
                    Margin        = new Padding(4, 0, 4, 0),
                    DropDownStyle = ComboBoxStyle.DropDownList,
                    Font          = AppTheme.BodyFont,
                    BackColor     = AppTheme.BgCard,
                    ForeColor     = AppTheme.TextDark,
                    FlatStyle     = FlatStyle.Flat
                };
                AppTheme.StyleComboBox(cb);

                // placeholder
                cb.Items.Add("- Select bid -");
                // Item 0 is a plain string, so `SelectedItem as BidItem` gives null for it and
                // RefreshCompare drops it.
                foreach (var b in _allBids)
                    cb.Items.Add(new BidItem(b));

                // The index is set before the handler is attached, so building the combos does not
                // trigger one refresh per combo.
                cb.SelectedIndex = 0;
                cb.SelectedIndexChanged += (s, e) => RefreshCompare();

                // Each combo holds its own BidItem objects for the same rows, which is why
                // RefreshCompare removes duplicates by Uid rather than by reference.
                _combos[i] = cb;
                comboRow.Controls.Add(cb, i + 1, 0);
            }

            // ── Scrollable compare host ───────────────────────────────────────
            _comparePanel = new Panel
            {
                Dock       = DockStyle.Fill,
                BackColor  = AppTheme.BgMain,
                AutoScroll = true
            };
            // Scroll styling is applied before the panel receives any content.
            AppTheme.ApplyDarkScrollbars(_comparePanel);

            ShowPlaceholder();

            // Order matters in WinForms Dock:
            // 1. Fill first (so it's below the top panels)
            // 2. comboBar second
            // 3. header last (on top)
            panel.Controls.Add(_comparePanel);
            panel.Controls.Add(comboBar);
            panel.Controls.Add(header);
        }

        /// <summary>
        /// Disposing a child also removes it from its parent's collection, so repeatedly disposing
        /// index 0 empties the panel. When the view is not built yet, the method does nothing.
        /// </summary>
        private void ShowPlaceholder()
        {
            if (_comparePanel == null) return;
            while (_comparePanel.Controls.Count > 0) _comparePanel.Controls[0].Dispose();
            var lbl = new Label
            {
                Text      = "\uE81E\n\nSelect 2 or more bids above to compare them side-by-side",
                Font      = new Font("Segoe UI", 12),
                ForeColor = AppTheme.TextLight,
                TextAlign = ContentAlignment.MiddleCenter,
                Dock      = DockStyle.Fill
            };
            _comparePanel.Controls.Add(lbl);
        }

        // ── Compare grid ───────────────────────────────────────────────────────
        private void RefreshCompare()
        {
            // Placeholders become null and are filtered out. Duplicate bids are collapsed by Uid,
            // keeping the first in combo order. For example, combos holding A, placeholder, A and
            // B yield [A, B], which compares two bids.
            var bids = _combos.Select(c => c.SelectedItem as BidItem)
                            .Where(b => b != null)
                            .DistinctBy(b => b!.Uid)
                            .ToList();

            // With fewer than two distinct bids there is nothing to compare, so the placeholder
            // text returns.
            if (bids.Count < 2) { ShowPlaceholder(); return; }

            if (_comparePanel == null) return;
            while (_comparePanel.Controls.Count > 0) _comparePanel.Controls[0].Dispose();
            // Layout is suspended while dozens of controls are added and resumed with a full
            // layout pass at the end.
            _comparePanel.SuspendLayout();

            BuildCompareGrid(bids!);

            _comparePanel.ResumeLayout(true);
        }

        /// <summary>
        /// These fonts are static, so they are shared by every instance and reused on every paint
        /// instead of being created each time.
        /// </summary>
        private static readonly Font _fHeader  = new Font("Segoe UI Semibold", 10f);
        private static readonly Font _fLabel   = new Font("Segoe UI",          9.5f);
        private static readonly Font _fValue   = new Font("Segoe UI Semibold", 11f);
        private static readonly Font _fSub     = new Font("Segoe UI",          8f);
        private static readonly Font _fSection = new Font("Segoe UI Semibold", 8f);
        private static readonly Font _fIcon    = new Font("Segoe MDL2 Assets", 13f);

        /// <summary>
        /// Builds a single top-docked panel that holds the header cards plus one divider or data
        /// row per CompareRow, then sizes it so the host can scroll. Bids are placed into columns 1
        /// to count in list order. For example, selecting only the second and fourth combos shows
        /// those bids in the first two columns.
        /// </summary>
        private void BuildCompareGrid(System.Collections.Generic.List<BidItem> bids)
        {
            if (_comparePanel == null) return;
            int count = bids.Count;

            // A null Field marks a section divider. Every other Field must match a key in the
            // per-bid dictionaries below, and a Field ending in "Pct" is formatted as a
            // percentage.
            var rows = new CompareRow[]
            {
                new("FINANCIALS", null, null, false),
                new("Total Bid Value",     "Total",       AppTheme.Blue,   true),
                new("Labor",               "Labor",       AppTheme.Green,  true),
                new("Material",            "Material",    AppTheme.Teal,   true),
                new("Equipment",           "Equipment",   AppTheme.Orange, true),
                new("Subcontract",         "Subcontract", AppTheme.Purple, true),
                new("Other",               "Other",       AppTheme.Indigo, true),
                new("PERCENTAGES OF TOTAL",null, null, false),
                new("Labor %",    "LaborPct",   AppTheme.Green,  false),
                new("Material %", "MaterialPct",AppTheme.Teal,   false),
                new("Equipment %","EquipPct",   AppTheme.Orange, false),
                new("Subcontract %","SubPct",   AppTheme.Purple, false),
            };

            // One dictionary per bid, in the same order as bids. Each percentage is a share of
            // Total: Labor 25,000 with Total 100,000 gives 25. When Total is zero or negative, all
            // percentages are 0, which avoids dividing by zero.
            var values = bids.Select(b =>
            {
                dynamic d = b.Data;
                decimal total = ToD(d, "Total");
                return new System.Collections.Generic.Dictionary<string, decimal>
                {
                    ["Total"]       = total,
                    ["Labor"]       = ToD(d, "Labor"),
                    ["Material"]    = ToD(d, "Material"),
                    ["Equipment"]   = ToD(d, "Equipment"),
                    ["Subcontract"] = ToD(d, "Subcontract"),
                    ["Other"]       = ToD(d, "Other"),
                    ["LaborPct"]    = total > 0 ? ToD(d,"Labor")      / total * 100 : 0,
                    ["MaterialPct"] = total > 0 ? ToD(d,"Material")   / total * 100 : 0,
                    ["EquipPct"]    = total > 0 ? ToD(d,"Equipment")  / total * 100 : 0,
                    ["SubPct"]      = total > 0 ? ToD(d,"Subcontract")/ total * 100 : 0,
                };
            }).ToList();

            // ── Outer panel: fills width, height = sum of rows ────────────────
            var outer = new Panel
            {
                Dock        = DockStyle.Top,
                BackColor   = AppTheme.BgMain,
                Padding     = new Padding(20, 12, 20, 20),
            };

            // ── Column header row (bid cards) ─────────────────────────────────
            var headerGrid = new TableLayoutPanel
            {
                Dock        = DockStyle.Top,
                Height      = 90,
                ColumnCount = 5,
                RowCount    = 1,
                BackColor   = Color.Transparent,
                Margin      = new Padding(0, 0, 0, 8),
            };
            // These column styles mirror the combo row so each card sits directly under its combo.
            headerGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            headerGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, LABEL_W));
            for (int i = 0; i < MAX_BIDS; i++)
                headerGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));

            // Label cell (empty top-left)
            headerGrid.Controls.Add(new Panel { BackColor = Color.Transparent }, 0, 0);

            // Column i takes accent i; the modulo would wrap around if more columns were ever
            // allowed.
            var colorSet = new[] { AppTheme.Blue, AppTheme.Teal, AppTheme.Purple, AppTheme.Orange };
            for (int i = 0; i < count; i++)
            {
                var bid  = bids[i];
                var card = new Panel
                {
                    Dock      = DockStyle.Fill,
                    Margin    = new Padding(4, 0, 4, 0),
                    BackColor = AppTheme.BgCard,
                };
                var accent = colorSet[i % colorSet.Length];
                // Draws a faint accent border, a 4-pixel accent strip along the top, the "#" bid
                // number, and then the name and project, each trimmed with an ellipsis to the card
                // width. The fonts and brushes created here are disposed at the end of each paint.
                card.Paint += (s, e) =>
                {
                    var g2 = e.Graphics;
                    g2.SmoothingMode     = SmoothingMode.AntiAlias;
                    g2.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
                    using var pen = new Pen(Color.FromArgb(80, accent), 1.5f);
                    AppTheme.DrawRoundedRectangle(g2, pen, 0, 0, card.Width - 1, card.Height - 1, 6);
                    using var barBrush = new SolidBrush(accent);
                    AppTheme.FillRoundedRectangle(g2, barBrush, 0, 0, card.Width, 4, 3);
                    // Bid number
                    var numStr = "#" + bid.BidNo;
                    using var fNum  = new Font("Segoe UI Semibold", 8.5f);
                    using var bNum  = new SolidBrush(Color.FromArgb(160, accent));
                    g2.DrawString(numStr, fNum, bNum, new PointF(10, 12));
                    // Bid name
                    using var fName = new Font("Segoe UI Semibold", 9.5f);
                    using var bName = new SolidBrush(AppTheme.TextDark);
                    var nameRect = new RectangleF(10, 30, card.Width - 20, 26);
                    using var sf = new StringFormat { Trimming = StringTrimming.EllipsisCharacter };
                    g2.DrawString(bid.Name, fName, bName, nameRect, sf);
                    // Project
                    using var bProj = new SolidBrush(AppTheme.TextLight);
                    var projRect = new RectangleF(10, 54, card.Width - 20, 20);
                    g2.DrawString(bid.Project, _fSub, bProj, projRect, sf);
                };
                headerGrid.Controls.Add(card, i + 1, 0);
            }
            // Pad remaining columns with empty cells
            for (int i = count; i < MAX_BIDS; i++)
            {
                // Unused columns get a dashed outline and a hint, so the grid keeps its
                // four-column shape whatever the count.
                var empty = new Panel
                {
                    Dock      = DockStyle.Fill,
                    Margin    = new Padding(4, 0, 4, 0),
                    BackColor = Color.Transparent,
                };
                empty.Paint += (s, e) =>
                {
                    var g2 = e.Graphics;
                    g2.SmoothingMode     = SmoothingMode.AntiAlias;
                    g2.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
                    using var pen = new Pen(AppTheme.CardBorder, 1.5f) { DashStyle = DashStyle.Dash };
                    AppTheme.DrawRoundedRectangle(g2, pen, 0, 0, empty.Width - 1, empty.Height - 1, 6);
                    using var lb = new SolidBrush(AppTheme.TextLight);
                    using var fl = new Font("Segoe UI", 9);
                    using var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                    g2.DrawString("Select a bid to add", fl, lb,
                        new RectangleF(0, 0, empty.Width, empty.Height), sf);
                };
                headerGrid.Controls.Add(empty, i + 1, 0);
            }
            outer.Controls.Add(headerGrid);

            // ── Data rows ──────────────────────────────────────────────────────
            foreach (var row in rows)
            {
                // Divider rows have no values; they only paint a rounded band with the row label.
                if (row.Field == null)
                {
                    // Section divider
                    var sec = new Panel
                    {
                        Dock      = DockStyle.Top,
                        Height    = 42,
                        BackColor = Color.Transparent,
                        Margin    = new Padding(0, 12, 0, 4)
                    };
                    sec.Paint += (s, e) =>
                    {
                        var g2 = e.Graphics;
                        g2.SmoothingMode     = SmoothingMode.AntiAlias;
                        g2.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
                        int w = sec.Width;
                        // pill background
                        using var pillBrush = new SolidBrush(AppTheme.IsDark
                            ? Color.FromArgb(20, 32, 58)
                            : Color.FromArgb(237, 240, 246));
                        // Math.Max keeps the band width at least 1 pixel when the panel is
                        // narrower than 9 pixels.
                        AppTheme.FillRoundedRectangle(g2, pillBrush, 0, 8, Math.Max(1, w - 8), 26, 6);
                        // left accent bar
                        using var bar = new SolidBrush(AppTheme.Blue);
                        AppTheme.FillRoundedRectangle(g2, bar, 12, 13, 4, 16, 2);
                        using var txtBrush = new SolidBrush(AppTheme.TextDark);
                        using var font     = new Font("Segoe UI Semibold", 9.5f);
                        using var sf2      = new StringFormat { LineAlignment = StringAlignment.Center };
                        g2.DrawString(row.Label, font, txtBrush,
                            new RectangleF(24, 8, w - 40, 26), sf2);
                    };
                    outer.Controls.Add(sec);
                    // Top-docked controls lay out in reverse z-order. Moving each new control to
                    // the front places it below the ones added before, so rows appear in array
                    // order under the header.
                    sec.BringToFront();
                    continue;
                }

                // Data row
                var vals = values.Select(v => v.TryGetValue(row.Field, out decimal val) ? val : 0m).ToList();
                // The minimum and maximum are taken only across the selected bids, so highlights
                // change as the selection changes.
                decimal minV = vals.Min(), maxV = vals.Max();

                var rowPanel = new TableLayoutPanel
                {
                    Dock        = DockStyle.Top,
                    Height      = 58,
                    ColumnCount = 5,
                    RowCount    = 1,
                    BackColor   = Color.Transparent,
                    Margin      = new Padding(0, 2, 0, 2),
                };
                rowPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                rowPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, LABEL_W));
                for (int i = 0; i < MAX_BIDS; i++)
                    rowPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));

                // Row label cell
                var labelCell = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent };
                // The label cell paints a dot in the row's accent colour and the label, vertically
                // centred and trimmed to the cell width.
                labelCell.Paint += (s, e) =>
                {
                    var g2 = e.Graphics;
                    g2.SmoothingMode     = SmoothingMode.AntiAlias;
                    g2.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
                    int cy = labelCell.Height / 2;
                    // Accent dot
                    using var dot = new SolidBrush(Color.FromArgb(200, row.Accent));
                    g2.FillEllipse(dot, 0, cy - 4, 8, 8);
                    using var txtBrush = new SolidBrush(AppTheme.TextMedium);
                    var rect = new RectangleF(14, 0, labelCell.Width - 18, labelCell.Height);
                    using var sf = new StringFormat { LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter };
                    g2.DrawString(row.Label, _fLabel, txtBrush, rect, sf);
                };
                rowPanel.Controls.Add(labelCell, 0, 0);

                // Percentage rows are chosen by field name, not by IsMoney.
                bool isPct    = row.Field.EndsWith("Pct");
                for (int i = 0; i < count; i++)
                {
                    decimal val = vals[i];
                    // Highest requires a positive maximum, so an all-zero row marks nothing.
                    // Lowest requires min ≠ max, so equal values mark nothing. With 10, 20 and 20,
                    // both 20s are highest and 10 is lowest. Since lowest needs min ≠ max, no cell
                    // can be both.
                    bool isMax  = val == maxV && maxV > 0;
                    bool isMin  = val == minV && minV != maxV;
                    // The bar length is relative to the row maximum: 50,000 against a maximum of
                    // 200,000 gives 0.25, a quarter-filled bar.
                    double frac = maxV > 0 ? (double)(val / maxV) : 0;

                    // Per-cell card panel with left-bar for best/worst
                    var cell = new Panel
                    {
                        Dock      = DockStyle.Fill,
                        Margin    = new Padding(4, 2, 4, 2),
                        BackColor = AppTheme.BgCard,
                    };
                    // The text is formatted once per cell, outside the paint handler.
                    string valStr   = isPct ? $"{val:N1}%" : FmtMoney(val);
                    cell.Tag        = valStr;
                    cell.Paint += (s, e) =>
                    {
                        var g2 = e.Graphics;
                        g2.SmoothingMode     = SmoothingMode.AntiAlias;
                        g2.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
                        int W = cell.Width, H = cell.Height;

                        // Card background
                        using var cellBg = new SolidBrush(AppTheme.BgCard);
                        AppTheme.FillRoundedRectangle(g2, cellBg, 0, 0, W - 1, H - 1, 6);

                        // Best/worst accent bar on left edge
                        if (isMin)
                        {
                            // The lowest value gets a green strip on the left edge and the highest
                            // a translucent red one.
                            using var barB = new SolidBrush(AppTheme.Green);
                            AppTheme.FillRoundedRectangle(g2, barB, 0, 4, 4, H - 9, 2);
                        }
                        else if (isMax)
                        {
                            using var barR = new SolidBrush(Color.FromArgb(215, AppTheme.Red));
                            AppTheme.FillRoundedRectangle(g2, barR, 0, 4, 4, H - 9, 2);
                        }

                        // Card border
                        using var border = new Pen(AppTheme.CardBorder);
                        AppTheme.DrawRoundedRectangle(g2, border, 0, 0, W - 1, H - 1, 6);

                        int lx = 14, rx = 12;
                        int innerW = W - lx - rx;

                        // Value text
                        using var txtBrush = new SolidBrush(AppTheme.TextDark);
                        using var sf = new StringFormat
                        {
                            LineAlignment = StringAlignment.Center,
                            FormatFlags   = StringFormatFlags.NoWrap
                        };
                        var valRect = new RectangleF(lx, 6, innerW, 22);
                        g2.DrawString(valStr, _fValue, txtBrush, valRect, sf);

                        // Best/Worst badge
                        if (isMin || isMax)
                        {
                            // The badge is right-aligned inside the same rectangle as the
                            // left-aligned value, so both share one line.
                            string tag = isMax ? "▲ highest" : "▼ lowest";
                            var tc    = isMax ? AppTheme.Red : AppTheme.Green;
                            using var tf    = new Font("Segoe UI Semibold", 7.5f);
                            using var tagB  = new SolidBrush(tc);
                            var tagRect = new RectangleF(lx, 6, innerW, 22);
                            using var sfR   = new StringFormat
                            {
                                Alignment      = StringAlignment.Far,
                                LineAlignment  = StringAlignment.Center,
                                FormatFlags    = StringFormatFlags.NoWrap
                            };
                            g2.DrawString(tag, tf, tagB, tagRect, sfR);
                        }

                        // Progress bar
                        int barH  = 6;
                        // The bar sits 9 pixels above the bottom of the cell, below the value
                        // line.
                        int barY  = H - barH - 9;
                        int barX  = lx;
                        int barW  = innerW;
                        using var barBg = new SolidBrush(AppTheme.IsDark
                            ? Color.FromArgb(38, 255, 255, 255)
                            : Color.FromArgb(233, 236, 241));
                        AppTheme.FillRoundedRectangle(g2, barBg, barX, barY, barW, barH, 3);
                        // frac is clamped to 0..1, so negative values give an empty bar. For
                        // example, barW 200 with frac 0.25 fills 50 pixels. Fills narrower than 3
                        // pixels are skipped because the rounded corners use radius 3.
                        int fillW = (int)Math.Round(barW * Math.Max(0, Math.Min(1, frac)));
                        if (fillW >= 3)
                        {
                            // Highest = accent color full strength; others = 60% opacity
                            using var barFill = new SolidBrush(isMax ? row.Accent : Color.FromArgb(150, row.Accent));
                            AppTheme.FillRoundedRectangle(g2, barFill, barX, barY, fillW, barH, 3);
                        }
                    };
                    rowPanel.Controls.Add(cell, i + 1, 0);
                }

                outer.Controls.Add(rowPanel);
                // Same reverse-z-order docking as for the dividers, which keeps data rows in array
                // order.
                rowPanel.BringToFront();
            }

            // Calculate exact height for the outer panel
            // Sum: header (90 + 8 margin) + each row height + padding top/bottom
            int totalH = 8; // bottom spacer padding
            // The outer panel is docked Top, so it needs an explicit height for the host to
            // scroll. Each child adds its height plus a margin: the table's bottom margin (8 for
            // the header, 2 per data row) or 2 per divider. With this row set: 8 + 98 + 2×44 +
            // 10×60 = 794, then + 12 + 20 + 20 gives 846.
            foreach (System.Windows.Forms.Control c in outer.Controls)
                totalH += c.Height + (c is System.Windows.Forms.TableLayoutPanel tlp ? tlp.Margin.Bottom : 2);
            outer.Height = totalH + outer.Padding.Top + outer.Padding.Bottom + 20; // 20 for bottom padding

            _comparePanel.Controls.Add(outer);
        }

        // ── Records & helpers ──────────────────────────────────────────────────
        private sealed class BidItem
        {
            /// <summary>
            /// The raw query row is kept so ToD can read the totals later.
            /// </summary>
            public dynamic Data { get; }
            public string  Uid  { get; }
            public string  Name { get; }
            public string  BidNo{ get; }
            public string  Project { get; }
            public BidItem(dynamic d)
            {
                Data    = d;
                // Null columns become empty strings, so ToString and painting never see null.
                Uid     = d.Uid      ?.ToString() ?? "";
                Name    = d.BidName  ?.ToString() ?? "";
                BidNo   = d.BidNo    ?.ToString() ?? "";
                Project = d.Project  ?.ToString() ?? "";
            }
            /// <summary>
            /// This is the drop-down text, for example "Harbor Works  -  Phase 1  (#12)"; it falls
            /// back to "Phase 1  (#12)" when the project name is blank.
            /// </summary>
            public override string ToString()
            {
                if (!string.IsNullOrWhiteSpace(Project))
                    return $"{Project}  -  {Name}  (#{BidNo})";
                return Name + "  (#" + BidNo + ")";
            }
        }

        /// <summary>
        /// Describes one grid row. Dividers pass a null accent, which becomes gray.
        /// </summary>
        private sealed class CompareRow
        {
            public string Label  { get; }
            public string Field  { get; }
            public Color  Accent { get; }
            public bool   IsMoney{ get; }
            public CompareRow(string label, string field, Color? accent, bool isMoney)
            {
                Label   = label;
                Field   = field;
                Accent  = accent ?? Color.Gray;
                IsMoney = isMoney;
            }
        }

        /// <summary>
        /// Dapper's dynamic rows implement IDictionary&lt;string, object&gt;, so columns are looked
        /// up by name. A missing or null column, a failed cast or a failed conversion all give 0.
        /// </summary>
        private static decimal ToD(dynamic d, string key)
        {
            try
            {
                var dict = (System.Collections.Generic.IDictionary<string, object>)d;
                return dict.TryGetValue(key, out var v) && v != null ? Convert.ToDecimal(v) : 0;
            }
            catch { return 0; }
        }

        /// <summary>
        /// 1,234,567 gives "$1.23M" and 45,600 gives "$46K", because N0 rounds. Values below 1,000,
        /// including negatives, use the current culture's currency format, so their symbol can
        /// differ from the literal "$" used in the M and K forms.
        /// </summary>
        internal static string FmtMoney(decimal v)
        {
            if (v >= 1_000_000) return $"${v / 1_000_000:N2}M";
            if (v >= 1_000)     return $"${v / 1_000:N0}K";
            return v.ToString("C0");
        }
    }
}
