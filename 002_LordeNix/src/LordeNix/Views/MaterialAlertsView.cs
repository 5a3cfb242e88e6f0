/*
 * Shows stale bid material prices as a filterable, dismissible list grouped by severity. LoadAsync
 * queries the database on a worker thread, maps each row to an AlertItem, and keeps the results in
 * _items. BuildUI then builds a fixed header, summary cards, filter bar and column header once.
 * RefreshList rebuilds only the card list from _items, the current severity filter and each item's
 * Dismissed flag. Column header and card rows both take their cell positions from AlertColumns,
 * which keeps them lined up.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using LordeNix.Data;
using LordeNix.Helpers;
using LordeNix.Theme;
using Dapper;

namespace LordeNix.Views
{
    /// <summary>
    /// Nearly all state lives in the instance fields, so a filter click or a dismiss reruns
    /// RefreshList against the same _items and never queries again.
    /// </summary>
    public class MaterialAlertsView : BaseView
    {
        // ── fonts ─────────────────────────────────────────────────────────────
        static readonly Font _fSection  = new Font("Segoe UI Semibold", 9f);
        static readonly Font _fBadge    = new Font("Segoe UI Semibold", 7.5f);
        static readonly Font _fRow      = new Font("Segoe UI", 9f);
        static readonly Font _fRowBold  = new Font("Segoe UI Semibold", 9f);
        static readonly Font _fColHdr   = new Font("Segoe UI Semibold", 7.5f);
        static readonly Font _fEmpty    = new Font("Segoe UI", 13f);
        static readonly Font _fDismiss  = new Font("Segoe UI", 8f);

        /// <summary>
        /// Stays null until BuildUI runs, which is why RefreshList checks it before doing anything.
        /// </summary>
        private Panel _listPanel;
        private Label _summaryLbl;
        /// <summary>
        /// LoadAsync replaces this list with new objects on each successful load, so Dismissed
        /// flags set earlier do not carry over to a reload.
        /// </summary>
        private List<AlertItem> _items = new();
        /// <summary>
        /// Holds "All" or one of the severity strings compared against AlertItem.Severity;
        /// LoadAsync never resets it, so a reload keeps the last chosen filter and BuildUI marks
        /// the matching button as active.
        /// </summary>
        private string _filterSeverity = "All";

        public MaterialAlertsView(DatabaseConnection db) : base(db) { }

        /// <summary>
        /// The spinner shows while the query runs. On any exception the panel is replaced by an
        /// error label and the method returns without building the view. Only a successful fetch
        /// clears the spinner and calls BuildUI.
        /// </summary>
        public override async Task LoadAsync(Panel panel)
        {
            panel.Controls.Clear();
            panel.Controls.Add(ViewHelper.CreateSpinner(
                "Scanning for stale material prices…"));

            try
            {
                // The token is handed to Task.Run; the connection and the query also carry their
                // own 8 and 10 second limits.
                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(15));
                _items = await Task.Run(async () =>
                {
                    using var conn = await _db.OpenConnectionWithTimeoutAsync(_db.CurrentDatabase, 8);
                    // Picks active rows on non-deleted bids last edited more than 180 days ago, at
                    // most 200 of them, oldest first. Rows older than 365 days come back as
                    // CRITICAL and all others as WARNING. Total is Price times Count only when
                    // both are positive and 0 otherwise, so a row with price 12.50 and count 0
                    // gets a total of 0.
                    var rows = (await conn.QueryAsync(@"
        DECLARE @cutoff date = DATEADD(DAY, -180, GETDATE());
        SELECT TOP 200
            bmr.MaterialID AS ID,
            bmr.Name AS Material,
            bi.Code AS [Cost Code],
            bp.Name AS Project,
            b.BidName AS Bid,
            bmr.Price AS [Current Price],
            bmr.[Count] AS Qty,
            CASE WHEN bmr.Price>0 AND bmr.[Count]>0 THEN bmr.Price*bmr.[Count] ELSE 0 END AS Total,
            DATEDIFF(DAY, bmr.EditDate, GETDATE()) AS [Days Old],
            CASE WHEN bmr.EditDate < DATEADD(DAY,-365,GETDATE()) THEN 'CRITICAL'
                 ELSE 'WARNING' END AS Status,
            bmr.EditDate AS [Last Updated]
        FROM dbo.BidItemMaterialRow bmr
        JOIN dbo.BidItem bi ON bmr.ItemUid = bi.Uid
        JOIN dbo.Bid b      ON bi.BidUid   = b.Uid
        JOIN dbo.BidProject bp ON b.BidProjectUid = bp.Uid
        WHERE b.IsDeleted = 0
          AND bmr.IsActive = 1
          AND bmr.EditDate < @cutoff
        ORDER BY bmr.EditDate ASC", commandTimeout: 10)).ToList();

                    return rows.Select(r =>
                    {
                        // Dapper's dynamic rows are read through their dictionary view keyed by
                        // the SQL aliases. A missing or null column becomes an empty string or
                        // zero instead of throwing.
                        var d = (IDictionary<string, object>)r;
                        return new AlertItem
                        {
                            ID        = d.TryGetValue("ID",            out var id)  ? id?.ToString()  ?? "" : "",
                            Material  = d.TryGetValue("Material",      out var m)   ? m?.ToString()   ?? "" : "",
                            CostCode  = d.TryGetValue("Cost Code",     out var cc)  ? cc?.ToString()  ?? "" : "",
                            Project   = d.TryGetValue("Project",       out var p)   ? p?.ToString()   ?? "" : "",
                            Bid       = d.TryGetValue("Bid",           out var b)   ? b?.ToString()   ?? "" : "",
                            Price     = d.TryGetValue("Current Price", out var pr)  && pr  != null ? Convert.ToDecimal(pr)  : 0m,
                            Qty       = d.TryGetValue("Qty",           out var q)   && q   != null ? Convert.ToDecimal(q)   : 0m,
                            Total     = d.TryGetValue("Total",         out var t)   && t   != null ? Convert.ToDecimal(t)   : 0m,
                            DaysOld   = d.TryGetValue("Days Old",      out var dy)  && dy  != null ? Convert.ToInt32(dy)    : 0,
                            Severity  = d.TryGetValue("Status",        out var s)   ? s?.ToString()   ?? "" : "",
                        };
                    }).ToList();
                }, cts.Token);
            }
            catch (Exception ex)
            {
                // A cancellation exception gets the connection-timeout wording; every other
                // exception shows its own message under the generic heading.
                panel.Controls.Clear();
                var errPanel = new Panel { Dock = DockStyle.Fill, BackColor = AppTheme.BgMain };
                errPanel.Controls.Add(new Label
                {
                    Text      = ex is OperationCanceledException ? "⚠  Connection timed out.\n\nCheck that the SQL Server is reachable."
                              : "⚠  Material Alerts could not load\n\n" + ex.Message,
                    Dock      = DockStyle.Fill,
                    TextAlign = ContentAlignment.MiddleCenter,
                    ForeColor = AppTheme.Red,
                    Font      = new Font("Segoe UI", 11f),
                    BackColor = Color.Transparent
                });
                panel.Controls.Add(errPanel);
                return;
            }

            // Removes the spinner before the real layout is added, so the two never share the
            // panel.
            panel.Controls.Clear();
            BuildUI(panel);
        }

        /// <summary>
        /// Builds the page chrome once per load and finishes by calling RefreshList to fill the
        /// list. The summary counts are taken here from _items, so later dismissals change the list
        /// and the "Showing" label but not these cards.
        /// </summary>
        private void BuildUI(Panel panel)
        {
            panel.AutoScroll = false;

            // ── summary counts + total exposure ───────────────────────────────
            int critCnt = _items.Count(i => i.Severity == "CRITICAL");
            int warnCnt = _items.Count(i => i.Severity == "WARNING");
            int revCnt  = _items.Count(i => i.Severity == "REVIEW");
            // Dismissed items are left out of the sum, although right after a load none of them
            // are dismissed yet.
            decimal totalExp = _items.Where(i => !i.Dismissed).Sum(i => i.Total);

            var header = ViewHelper.CreatePageHeader(
                "Material Price Alerts",
                "Materials with pricing older than 180 days need review",
                AppTheme.Blue);

            // ── summary strip ─────────────────────────────────────────────────
            var summaryStrip = new TableLayoutPanel
            {
                Dock        = DockStyle.Top,
                Height      = 88,
                ColumnCount = 4,
                RowCount    = 1,
                BackColor   = AppTheme.BgMain,
                Padding     = new Padding(14, 10, 14, 10),
            };
            summaryStrip.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            for (int i = 0; i < 4; i++)
                summaryStrip.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25f));

            summaryStrip.Controls.Add(MakeSummaryCard("CRITICAL", critCnt.ToString(),
                "Over 365 days old", AppTheme.Red), 0, 0);
            summaryStrip.Controls.Add(MakeSummaryCard("WARNING",  warnCnt.ToString(),
                "181–365 days old", AppTheme.Yellow), 1, 0);
            summaryStrip.Controls.Add(MakeSummaryCard("REVIEW",   revCnt.ToString(),
                "180 days threshold", AppTheme.Orange), 2, 0);
            // Total exposure card
            string expLbl = totalExp >= 1_000_000 ? $"${totalExp/1_000_000:N2}M"
                          : totalExp >= 1_000     ? $"${totalExp/1_000:N0}K"
                          : totalExp.ToString("C0");
            // Exposure is shortened for the card: 2,345,678 shows as $2.35M, 45,200 shows as $45K,
            // and 850 is formatted with C0, which uses the current culture's currency symbol.
            summaryStrip.Controls.Add(MakeSummaryCard("TOTAL EXPOSURE", expLbl,
                "across all stale items", AppTheme.Purple), 3, 0);

            // ── filter bar ────────────────────────────────────────────────────
            var filterBar = new Panel
            {
                Dock      = DockStyle.Top,
                Height    = 44,
                BackColor = AppTheme.BgCard,
                Padding   = new Padding(20, 8, 20, 8),
            };
            filterBar.Paint += (s, e) =>
            {
                using var border = new Pen(AppTheme.CardBorder);
                e.Graphics.DrawLine(border, 0, filterBar.Height-1, filterBar.Width, filterBar.Height-1);
            };

            var filterBtns = new List<Button>();
            int fx = 0;
            // Each button's Tag holds the severity value it selects. Buttons are 96 px wide and
            // placed every 104 px, which leaves an 8 px gap between them.
            foreach (var (lbl, val) in new[]{
                ("All","All"), ("Critical","CRITICAL"),
                ("Warning","WARNING"), ("Review","REVIEW")})
            {
                var fb = new Button
                {
                    Text      = lbl,
                    Tag       = val,
                    Location  = new Point(fx, 0),
                    Size      = new Size(96, 28),
                    FlatStyle = FlatStyle.Flat,
                    Font      = new Font("Segoe UI Semibold", 8.5f),
                    Cursor    = Cursors.Hand,
                };
                SetFilterBtn(fb, _filterSeverity == val);
                // Sets the filter, restyles every button by comparing its Tag to the chosen value,
                // then rebuilds the list. The lambda captures this iteration's val and the shared
                // filterBtns list, which holds all four buttons by the time any click can happen.
                fb.Click += (_, __) =>
                {
                    _filterSeverity = val;
                    foreach (var x in filterBtns)
                        SetFilterBtn(x, (string)x.Tag == val);
                    RefreshList();
                };
                filterBar.Controls.Add(fb);
                filterBtns.Add(fb);
                fx += 104;
            }

            // Anchored to the top right, so it follows the bar's right edge as the bar is resized.
            _summaryLbl = new Label
            {
                AutoSize  = true, Font = AppTheme.SmallFont,
                ForeColor = AppTheme.TextLight,
                Location  = new Point(filterBar.Width - 200, 7),
                Anchor    = AnchorStyles.Top | AnchorStyles.Right,
            };
            filterBar.Controls.Add(_summaryLbl);

            // ── card list panel ───────────────────────────────────────────────
            _listPanel = new Panel
            {
                Dock       = DockStyle.Fill,
                BackColor  = AppTheme.BgMain,
                AutoScroll = true,
            };
            AppTheme.ApplyDarkScrollbars(_listPanel);

            // WinForms docks from the back of the z-order, so the control added last sits at the
            // top. The result, from top to bottom, is header, summary strip, filter bar, column
            // header, and then the list filling what is left.
            panel.Controls.Add(_listPanel);
            panel.Controls.Add(MakeColumnHeader());  // Fill is slot 0
            panel.Controls.Add(filterBar);
            panel.Controls.Add(summaryStrip);
            panel.Controls.Add(header);              // Top last = first

            RefreshList();
        }

        // ── refresh the card list ─────────────────────────────────────────────
        private void RefreshList()
        {
            // RefreshList can be reached before BuildUI has created the list panel; in that case
            // there is nothing to fill.
            if (_listPanel == null) return;
            // Layout is suspended while every child is disposed and the cards are re-added.
            // Disposing a child also removes it from Controls, which is what lets the while loop
            // end.
            _listPanel.SuspendLayout();
            while (_listPanel.Controls.Count > 0) _listPanel.Controls[0].Dispose();

            // An item is visible when it has not been dismissed and either the filter is "All" or
            // its Severity matches the filter exactly.
            var visible = _items.Where(i =>
                !i.Dismissed &&
                (_filterSeverity == "All" || i.Severity == _filterSeverity))
                .ToList();

            if (_summaryLbl != null)
                _summaryLbl.Text = $"Showing {visible.Count} of {_items.Count(i => !i.Dismissed)} items";

            // An empty result shows a green all-clear message under "All" and a neutral one under
            // a specific severity.
            if (visible.Count == 0)
            {
                _listPanel.Controls.Add(new Label
                {
                    Text      = _filterSeverity == "All"
                                ? "✓  No stale material pricing found\nAll materials are up to date!"
                                : $"No {_filterSeverity} items to show.",
                    Dock      = DockStyle.Fill,
                    TextAlign = ContentAlignment.MiddleCenter,
                    ForeColor = _filterSeverity == "All" ? AppTheme.Green : AppTheme.TextMedium,
                    Font      = _fEmpty,
                    BackColor = AppTheme.BgMain,
                });
                _listPanel.ResumeLayout();
                return;
            }

            // Group by severity in order CRITICAL → WARNING → REVIEW
            var sevOrder = new[] { "CRITICAL", "WARNING", "REVIEW" };
            // Severities are walked in a fixed order and empty groups are skipped. Each header and
            // card is brought to the front as it is added; with Dock Top, that places it below
            // everything added before it. The trailing spacer is not brought to front, so it docks
            // above the first section header.
            for (int gi = 0; gi < sevOrder.Length; gi++)
            {
                var sev   = sevOrder[gi];
                var group = visible.Where(i => i.Severity == sev).ToList();
                if (group.Count == 0) continue;

                // Any severity other than CRITICAL or WARNING gets the orange colour.
                Color sevColor = sev == "CRITICAL" ? AppTheme.Red
                               : sev == "WARNING"  ? AppTheme.Yellow
                               : AppTheme.Orange;

                // Section header panel — add it WITH its cards together as a group
                // so BringToFront keeps the intended order within the group.
                var secHdr = new Panel
                {
                    Dock = DockStyle.Top, Height = 32,
                    BackColor = Color.Transparent,
                };
                // sevColor, sev and group are declared inside the loop body, so each header's
                // paint handler keeps its own severity and item count.
                secHdr.Paint += (s, e) =>
                {
                    var g = e.Graphics;
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                    using var bgB = new SolidBrush(Color.FromArgb(
                        AppTheme.IsDark ? 26 : 18, sevColor));
                    // The tinted band is inset 14 px on each side and clamped to at least 1 px
                    // wide for very narrow panels. The count text is placed just after the
                    // measured width of the severity word.
                    AppTheme.FillRoundedRectangle(g, bgB, 14, 4, Math.Max(1, secHdr.Width - 28), 24, 6);
                    using var dot = new SolidBrush(sevColor);
                    g.FillEllipse(dot, 24, 12, 8, 8);
                    using var sb = new SolidBrush(sevColor);
                    g.DrawString(sev, _fSection, sb, new PointF(38, 8));
                    float sw = g.MeasureString(sev, _fSection).Width;

                    // Count label next to badge
                    using var font8 = new System.Drawing.Font("Segoe UI", 8.5f);
                    using var tb    = new SolidBrush(AppTheme.TextMedium);
                    g.DrawString($"·  {group.Count} items", font8, tb, new PointF(38 + sw + 6, 9));
                };
                _listPanel.Controls.Add(secHdr);
                // Brings the header to the front before its cards so it docks directly above them.
                secHdr.BringToFront();

                for (int ci = 0; ci < group.Count; ci++)
                {
                    // Odd indexes within each group get the alternate background, so the striping
                    // starts again in every severity section.
                    var card = MakeAlertCard(group[ci], sevColor, ci % 2 == 1);
                    _listPanel.Controls.Add(card);
                    card.BringToFront();
                }
            }

            // Spacer
            _listPanel.Controls.Add(new Panel
            {
                Dock = DockStyle.Top, Height = 16, BackColor = Color.Transparent
            });

            // Resume with performLayout=true so nothing stacks at the same spot.
            _listPanel.ResumeLayout(true);
        }

        // ── single alert card ─────────────────────────────────────────────────
        private Panel MakeAlertCard(AlertItem item, Color sevColor, bool alt)
        {
            // The base colour is captured by the paint handler, which falls back to it whenever
            // the pointer is not over the card.
            var baseBg = alt ? AppTheme.GridAltRow : AppTheme.BgCard;

            var card = new Panel
            {
                Dock      = DockStyle.Top,
                Height    = 40,
                BackColor = baseBg,
                Cursor    = Cursors.Default,
            };

            // Each card has its own hover flag; entering and leaving only flips the flag and asks
            // for a repaint.
            bool hover = false;
            card.MouseEnter += (s, e) => { hover = true;  card.Invalidate(); };
            card.MouseLeave += (s, e) => { hover = false; card.Invalidate(); };

            // The whole row is painted by hand: background, a 3 px severity stripe on the left,
            // one cell per column from AlertColumns using the card's own width, then a bottom
            // separator.
            card.Paint += (s, e) =>
            {
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                int cw = card.Width, ch = card.Height;

                // Row background (hover effect)
                using (var bg = new SolidBrush(hover
                    ? (AppTheme.IsDark ? Color.FromArgb(30, 46, 76) : Color.FromArgb(238, 245, 255))
                    : baseBg))
                    g.FillRectangle(bg, 0, 0, cw, ch);

                // Left accent stripe (3px)
                using (var stripe = new SolidBrush(sevColor))
                    g.FillRectangle(stripe, 0, 0, 3, ch);

                // ── cells laid out by the shared column definition ────────────
                foreach (var (key, x, wdt, _) in AlertColumns(cw))
                {
                    // Keys are matched exactly to the names in AlertColumns; a column with no case
                    // here stays blank.
                    switch (key)
                    {
                        case "Severity":
                        {
                            // The badge is the text width plus 14 px of padding, capped at the
                            // column width (82 px for Severity), and is centred vertically in the
                            // 40 px row.
                            int badgeW = Math.Min(wdt, (int)g.MeasureString(item.Severity, _fBadge).Width + 14);
                            int badgeH = 18;
                            int by = (ch - badgeH) / 2;
                            using (var bb = new SolidBrush(Color.FromArgb(
                                AppTheme.IsDark ? 42 : 28, sevColor)))
                                AppTheme.FillRoundedRectangle(g, bb, x, by, badgeW, badgeH, 9);
                            using (var badgeTxt = new SolidBrush(sevColor))
                            using (var sf = new System.Drawing.StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                            {
                                g.DrawString(item.Severity, _fBadge, badgeTxt,
                                    new RectangleF(x, by, badgeW, badgeH), sf);
                            }
                            break;
                        }
                        case "Material":
                            DrawCell(g, item.Material, _fRowBold, AppTheme.TextDark,
                                x, wdt, ch, false);
                            break;
                        case "Project":
                            DrawCell(g, item.Project, _fRow, AppTheme.TextDark,
                                x, wdt, ch, false);
                            break;
                        case "Bid":
                            DrawCell(g, item.Bid, _fRow, AppTheme.TextMedium,
                                x, wdt, ch, false);
                            break;
                        case "CostCode":
                            DrawCell(g, item.CostCode, _fRow, AppTheme.TextLight,
                                x, wdt, ch, false);
                            break;
                        case "Age":
                        {
                            // The age is shown with thousands separators and a "d" suffix, so 1234
                            // days reads "1,234d"; it sits on a fainter badge in the severity
                            // colour.
                            string days = $"{item.DaysOld:N0}d";
                            int daysBadgeW = Math.Min(wdt, (int)g.MeasureString(days, _fBadge).Width + 14);
                            int dh = 16, dby = (ch - dh) / 2;
                            using (var db = new SolidBrush(Color.FromArgb(22, sevColor)))
                                AppTheme.FillRoundedRectangle(g, db, x, dby, daysBadgeW, dh, 8);
                            using (var dt = new SolidBrush(Color.FromArgb(210, sevColor)))
                            using (var dsf = new System.Drawing.StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                            {
                                g.DrawString(days, _fBadge, dt,
                                    new RectangleF(x, dby, daysBadgeW, dh), dsf);
                            }
                            break;
                        }
                        case "Price":
                            // A zero or negative price shows "No price" in the light colour. Total
                            // and Qty below show "-" when they are not positive. All three are
                            // right-aligned.
                            DrawCell(g, item.Price > 0 ? $"${item.Price:N2}" : "No price",
                                _fRowBold, item.Price > 0 ? AppTheme.TextDark : AppTheme.TextLight,
                                x, wdt, ch, true);
                            break;
                        case "Total":
                            DrawCell(g, item.Total > 0 ? $"${item.Total:N0}" : "-", _fRow,
                                AppTheme.TextMedium, x, wdt, ch, true);
                            break;
                        case "Qty":
                            DrawCell(g, item.Qty > 0 ? $"{item.Qty:N0}" : "-", _fRow,
                                AppTheme.TextMedium, x, wdt, ch, true);
                            break;
                    }
                }

                // ── Bottom separator ──────────────────────────────────────────
                using var sepPen = new Pen(AppTheme.GridBorder);
                // The separator starts at x 3 so it does not cross the accent stripe.
                g.DrawLine(sepPen, 3, ch - 1, cw, ch - 1);
            };

            // Dismiss button
            var dismissBtn = new Button
            {
                Text = "✕", Size = new Size(26, 20),
                FlatStyle = FlatStyle.Flat, Font = _fDismiss,
                ForeColor = AppTheme.TextLight, BackColor = Color.Transparent,
                Cursor = Cursors.Hand,
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                FlatAppearance = { BorderSize=0, MouseOverBackColor = Color.FromArgb(40, AppTheme.Red) }
            };
            // Marks the item and rebuilds the list. That rebuild disposes this card and this
            // button as well.
            dismissBtn.Click += (s, e) => { item.Dismissed = true; RefreshList(); };
            card.Controls.Add(dismissBtn);
            // Keeps the button 30 px in from the right edge and centred vertically whenever the
            // card changes size. The assignment that follows sets the same position for the card's
            // starting size.
            card.Resize += (s, e) =>
            {
                dismissBtn.Location = new Point(card.Width - 30, (card.Height - 20) / 2);
            };
            // Position now
            dismissBtn.Location = new Point(card.Width - 30, (card.Height - 20) / 2);

            return card;
        }

        /// <summary>
        /// Shared by all four summary tiles. Each paint draws the border, a 3 px accent bar across
        /// the top, then the label, value and subtitle at fixed y offsets of 8, 22 and 48.
        /// </summary>
        private static Panel MakeSummaryCard(string label, string value,
            string sub, Color accent)
        {
            var card = new Panel
            {
                Dock      = DockStyle.Fill,
                Margin    = new Padding(4, 0, 4, 0),
                BackColor = AppTheme.BgCard,
            };
            // Fonts and brushes are created and disposed inside every paint call.
            card.Paint += (s, e) =>
            {
                var g = e.Graphics;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                using var border = new Pen(AppTheme.CardBorder, 1f);
                AppTheme.DrawRoundedRectangle(g, border, 0, 0,
                    card.Width-1, card.Height-1, 6);
                // Top accent bar (rounded)
                using var bar = new SolidBrush(accent);
                AppTheme.FillRoundedRectangle(g, bar, 0, 0, card.Width, 3, 3);
                // Label
                using var lf = new Font("Segoe UI Semibold", 7.5f);
                using var lb = new SolidBrush(AppTheme.TextLight);
                g.DrawString(label, lf, lb, new PointF(10, 8));
                // Value
                using var vf = new Font("Segoe UI Semibold", 18f);
                using var vb = new SolidBrush(accent);
                g.DrawString(value, vf, vb, new PointF(10, 22));
                // Sub
                using var sf = new Font("Segoe UI", 7.5f);
                using var sb = new SolidBrush(AppTheme.TextLight);
                g.DrawString(sub, sf, sb, new PointF(10, 48));
            };
            return card;
        }

        /// <summary>
        /// Sets every colour the button uses, including its hover colour, from a single flag.
        /// Calling it repeatedly with the same flag gives the same look.
        /// </summary>
        internal static void SetFilterBtn(Button b, bool active)
        {
            b.BackColor                    = active ? AppTheme.Blue : AppTheme.BgCard;
            b.ForeColor                    = active ? Color.White : AppTheme.TextMedium;
            b.FlatAppearance.BorderColor   = active ? AppTheme.Blue : AppTheme.CardBorder;
            b.FlatAppearance.MouseOverBackColor =
                active ? AppTheme.Blue
                       : AppTheme.IsDark ? Color.FromArgb(30, 45, 75) : Color.FromArgb(238, 242, 250);
        }

        // ── column layout for the list header + card rows ───────────────────────
        // Columns run left to right with a 12px gap; Project (width 0) fills the
        // space left over by the fixed-width columns.
        static (string Label, int X, int W, bool Right)[] AlertColumns(int w)
        {
            // Each entry is a key, a width and whether the column is right-aligned. A width of 0
            // marks the column that absorbs the leftover space.
            var defs = new[]
            {
                ("Severity",  82,  false),
                ("Material", 150,  false),
                ("Project",    0,  false),   // 0 => fills remaining
                ("Bid",      190,  false),
                ("CostCode", 120,  false),
                ("Age",       92,  false),
                ("Price",     92,  true),
                ("Total",    100,  true),
                ("Qty",       54,  true),
            };
            // The fixed widths add up to 880. Eight 12 px gaps add 96, plus a 14 px left inset and
            // a 36 px right reserve, giving 1026. The last column therefore ends 36 px before the
            // right edge, where the dismiss button sits. Example: at w = 1400, Project gets 374 px
            // and starts at x 270.
            int fixedSum = defs.Where(d => d.Item2 > 0).Sum(d => d.Item2) + (defs.Length - 1) * 12 + 14 + 36;
            // Below 1146 px of width, Project is held at 120 px and the columns run past the right
            // edge instead of shrinking further.
            int fillW = Math.Max(120, w - fixedSum);
            var cols = new (string Label, int X, int W, bool Right)[defs.Length];
            int x = 14;
            for (int i = 0; i < defs.Length; i++)
            {
                // x moves forward by each column's width plus the 12 px gap, so every column
                // starts where the one before it ended.
                int wdt = defs[i].Item2 == 0 ? fillW : defs[i].Item2;
                cols[i] = (defs[i].Item1, x, wdt, defs[i].Item3);
                x += wdt + 12;
            }
            return cols;
        }

        static void DrawCell(Graphics g, string text, Font f, Color c, int x,
            int wdt, int h, bool right)
        {
            using var b  = new SolidBrush(c);
            using var sf = new System.Drawing.StringFormat
            {
                LineAlignment = StringAlignment.Center,
                Trimming      = StringTrimming.EllipsisCharacter,
                FormatFlags   = System.Drawing.StringFormatFlags.NoWrap,
                Alignment     = right ? StringAlignment.Far : StringAlignment.Near,
            };
            // Cells are one line, ellipsis-trimmed and vertically centred. A null text is drawn as
            // empty, and the rectangle is at least 10 px wide.
            g.DrawString(text ?? "", f, b,
                new RectangleF(x, 0, Math.Max(10, wdt), h), sf);
        }

        /// <summary>
        /// Docked above the list rather than inside it, so it stays put while the cards scroll.
        /// </summary>
        Panel MakeColumnHeader()
        {
            var head = new Panel
            {
                Dock   = DockStyle.Top,
                Height = 26,
                BackColor = AppTheme.BgCard,
            };
            head.Paint += (s, e) =>
            {
                var g  = e.Graphics;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                int vb = SystemInformation.VerticalScrollBarWidth;
                // The scrollbar width is subtracted so these labels line up with cards whose
                // client width has lost the same space to the list's vertical scrollbar.
                var cols = AlertColumns(head.Width - vb);
                using (var b = new SolidBrush(AppTheme.TextLight))
                {
                    foreach (var (label, x, wdt, right) in cols)
                    {
                        // The Severity column has no heading because the badge speaks for itself.
                        // CostCode is spelled out as two words, and every other key is
                        // upper-cased.
                        string t = label == "Severity" ? "" : label == "CostCode" ? "COST CODE" : label.ToUpperInvariant();
                        if (t.Length == 0) continue;
                        using var sf = new System.Drawing.StringFormat
                        {
                            LineAlignment = StringAlignment.Center,
                            FormatFlags   = System.Drawing.StringFormatFlags.NoWrap,
                            Alignment     = right ? StringAlignment.Far : StringAlignment.Near,
                        };
                        g.DrawString(t, _fColHdr, b,
                            new RectangleF(x, 0, wdt, head.Height), sf);
                    }
                }
                using var pen = new Pen(AppTheme.CardBorder);
                g.DrawLine(pen, 0, head.Height - 1, head.Width, head.Height - 1);
            };
            // Column positions depend on width, so any resize forces a full repaint of the header.
            head.Resize += (s, e) => head.Invalidate();
            return head;
        }

        /// <summary>
        /// A mutable per-row record. Dismissed is the only field changed after mapping, and it
        /// exists only in memory.
        /// </summary>
        private sealed class AlertItem
        {
            public string  Material  = "", CostCode = "", Project = "";
            public string  Bid = "", Severity = "", ID = "";
            public decimal Price, Qty, Total;
            public int     DaysOld;
            public bool    Dismissed;
        }
    }
}
