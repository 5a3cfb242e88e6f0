/*
 * The side panel shows either catalog statistics drawn from _raw or a price-lookup progress view.
 * Each builder disposes every existing child of _scrapePanel before adding its own top-docked
 * controls, so the two views replace each other. The stats counts are computed once per build and
 * captured by Paint handlers, while the category ranking is regrouped on every repaint.
 * BuildScanPhase stores its progress bar and labels in fields that UpdateScanProgress later writes
 * to. Its Stop button only sets _scrapeCancelled. Called before BuildScanPhase, UpdateScanProgress
 * skips any field that is still null.
 */
using System;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows.Forms;
using Dapper;
using LordeNix.Theme;

namespace LordeNix.Views
{
    public partial class MaterialsView : BaseView
    {
        // ── Stats panel (shown in the scrape panel) ──────────────────────────
        private void BuildStatsSidebar()
        {
            // Without a host panel there is nothing to rebuild, so the method exits before
            // computing any stats.
            if (_scrapePanel == null) return;
            // Layout stays suspended while children are disposed and added, and resumes once all
            // panels are in place.
            _scrapePanel.SuspendLayout();
            while (_scrapePanel.Controls.Count > 0) _scrapePanel.Controls[0].Dispose();
            _scrapePanel.Width = 300;
            Color surface = AppTheme.BgSunken;
            Color border  = AppTheme.InputBorder;

            // Compute stats from raw data
            int total      = _raw.Rows.Count;
            // A row counts as priced only when its Price value is above zero, so zero and missing
            // prices both land in noPrice.
            int hasPrice   = _raw.Rows.Cast<DataRow>().Count(r => Dec(r, "Price") > 0);
            int noPrice    = total - hasPrice;
            // Stale rows are a subset of priced rows, so fresh never goes negative; e.g. total
            // 100, hasPrice 80 and stale 30 give noPrice 20 and fresh 50.
            int stale      = _raw.Rows.Cast<DataRow>().Count(r => Dec(r, "Price") > 0 && DaysOld(r) > _staleAgeDays);
            int fresh      = hasPrice - stale;

            // Title bar
            var titleBar = new Panel { Dock = DockStyle.Top, Height = 42, BackColor = surface };
            // Draws a one-pixel border along the bottom edge, at Height-1 so it stays inside the
            // panel.
            titleBar.Paint += (s, e) => {
                using (var p = new Pen(border, 1f))
                    e.Graphics.DrawLine(p, 0, titleBar.Height-1, titleBar.Width, titleBar.Height-1);
                using (var bf = new Font(AppTheme.GridFont.FontFamily, 9.5f, FontStyle.Bold)) {
                using (var bb = new SolidBrush(AppTheme.TextDark))
                    e.Graphics.DrawString("Catalog Statistics", bf, bb, new PointF(14, 11));
                }
            };

            // Stats pills
            var pillsPanel = new Panel { Dock = DockStyle.Top, Height = 195,
                BackColor = surface, Padding = new Padding(14, 8, 14, 0) };

            pillsPanel.Paint += (s, e) => {
                var panel = s as Panel;
                if (panel == null) return;
                var g = e.Graphics;
                g.SmoothingMode     = SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

                // Five rows of 36px starting at y=10 end at 190, which fits the panel's 195px
                // height.
                int x = 14, y = 10, rowH = 36, barH = 6;
                int barW = panel.Width - x*2;
                if (barW <= 0) return;

                // The first three bars are measured against total, but the stale and fresh bars
                // against hasPrice. Percentages use integer division, which truncates (2*100/3
                // gives 66), and the total>0 check avoids dividing by zero on an empty catalog.
                var stats = new[] {
                    ("Total Items",    total,    total,  AppTheme.Blue,   ""),
                    ("Has Price",      hasPrice, total,  AppTheme.Green,  $"{(total>0?hasPrice*100/total:0)}%"),
                    ("No Price",       noPrice,  total,  AppTheme.Red,    $"{(total>0?noPrice*100/total:0)}%"),
                    ("Stale Pricing",  stale,    hasPrice, AppTheme.Yellow, $">{_staleAgeDays}d"),
                    ("Fresh Pricing",  fresh,    hasPrice, AppTheme.Teal,  "current"),
                };

                using (var lbl = new Font(AppTheme.GridFont.FontFamily, 9.5f, FontStyle.Bold))
                foreach (var (name, val, tot, col, badge) in stats) {
                    // Label
                    using (var lb = new SolidBrush(AppTheme.TextMedium))
                        g.DrawString(name,  AppTheme.SmallFont, lb, new PointF(x, y));
                    // Value
                    string valStr = val.ToString("N0");
                    var sz = g.MeasureString(valStr, lbl);
                    using (var vb = new SolidBrush(AppTheme.TextDark))
                        g.DrawString(valStr, lbl, vb, new PointF(x + barW - sz.Width, y - 1));
                    // Badge
                    if (!string.IsNullOrEmpty(badge)) {
                        var bsz = g.MeasureString(badge, AppTheme.SmallFont);
                        int bw = (int)bsz.Width + 10;
                        // The badge sits 6px left of the right-aligned value. Its width is the
                        // text width plus 10, and the text is drawn 5px in, which centres it.
                        int bx = (int)(x + barW - sz.Width - bw - 6);
                        // A faint tint of the row colour fills the badge, slightly stronger in
                        // dark mode so it stays visible.
                        using (var bb = new SolidBrush(Color.FromArgb(AppTheme.IsDark ? 30 : 22, col))) {
                            AppTheme.FillRoundedRectangle(g, bb, bx, y, bw, 14, 7);
                            using (var bt = new SolidBrush(col))
                                g.DrawString(badge, AppTheme.SmallFont, bt, new PointF(bx+5, y));
                        }
                    }
                    // Progress bar track + fill
                    int barY = y + 17;
                    using (var track = new SolidBrush(AppTheme.IsDark ? Color.FromArgb(22, 36, 62) : Color.FromArgb(240, 241, 244)))
                        AppTheme.FillRoundedRectangle(g, track, x, barY, barW, barH, 3);
                    if (tot > 0 && val > 0) {
                        // The fill is proportional to val/tot but at least 6px so small counts
                        // still show; e.g. val 1, tot 1000 and barW 272 computes 0 and is raised
                        // to 6.
                        int fillW = Math.Max(6, (int)((double)val / tot * barW));
                        using (var fill = new SolidBrush(col))
                            AppTheme.FillRoundedRectangle(g, fill, x, barY, fillW, barH, 3);
                    }
                    y += rowH;
                }
            };

            // Divider
            var divider = new Panel { Dock = DockStyle.Top, Height = 1, BackColor = border };

            // Top categories
            var catsPanel = new Panel { Dock = DockStyle.Top, BackColor = surface };
            catsPanel.Paint += (s, e) => {
                var panel = s as Panel;
                if (panel == null) return;
                var g = e.Graphics;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                int x = 14, y = 10;
                int cw = panel.Width - x*2;
                if (cw <= 0) return;

                using (var catHdr = new Font(AppTheme.SmallFont.FontFamily, 7.5f, FontStyle.Bold))
                using (var catHdrBrush = new SolidBrush(Color.FromArgb(90, 110, 150)))
                    g.DrawString("TOP CATEGORIES", catHdr, catHdrBrush, new PointF(x, y));
                y += 18;

                // Rows are grouped by category, groups with an empty name are dropped, and the six
                // largest are kept.
                var topCats = _raw.Rows.Cast<DataRow>()
                    .GroupBy(r => Str(r, "Category"))
                    .Where(g2 => g2.Key.Length > 0)
                    .OrderByDescending(g2 => g2.Count())
                    .Take(6)
                    .ToList();

                // The fallback of 1 is only a placeholder, since with no categories the loop below
                // never runs.
                int maxCount = topCats.Count > 0 ? topCats.Max(g2 => g2.Count()) : 1;

                foreach (var grp in topCats) {
                    // Names longer than 22 characters are cut to 20 plus an ellipsis so they do
                    // not run into the count.
                    string catName = grp.Key.Length > 22 ? grp.Key.Substring(0,20)+"…" : grp.Key;
                    int cnt = grp.Count();
                    // Each bar is scaled to the largest category across a track of cw-54, which
                    // leaves room for the count on the right. With cw 272 the track is 218, and a
                    // count of 15 against a maximum of 30 gives 109px.
                    int barW = Math.Max(4, (int)((cnt / (double)maxCount) * (cw - 54)));
                    using (var name = new SolidBrush(AppTheme.TextMedium))
                        g.DrawString(catName, AppTheme.SmallFont, name, new PointF(x, y));
                    // Count bar
                    using (var track = new SolidBrush(Color.FromArgb(AppTheme.IsDark ? 40 : 30, AppTheme.Blue)))
                        g.FillRectangle(track, x, y+14, cw - 54, 4);
                    using (var fill = new SolidBrush(AppTheme.Blue))
                        g.FillRectangle(fill, x, y+14, barW, 4);
                    using (var cntBrush = new SolidBrush(AppTheme.TextLight)) {
                    var sz = g.MeasureString(cnt.ToString(), AppTheme.SmallFont);
                    g.DrawString(cnt.ToString(), AppTheme.SmallFont, cntBrush,
                        new PointF(panel.Width - x - sz.Width, y));
                    }
                    y += 22;
                }
                // After drawing, the panel resizes itself to fit its rows plus 8px. The inequality
                // check avoids setting Height, and so triggering more layout, when the size
                // already matches.
                if (panel.Height != y + 8) panel.Height = y + 8;
            };
            // This is the starting height, used until the first paint corrects it.
            catsPanel.Height = 158;

            // Assemble
            foreach (var p in new Control[]{ catsPanel, divider, pillsPanel, titleBar })
                _scrapePanel.Controls.Add(p);
            // Top-docked controls were added bottom-first, because the last one added is docked
            // topmost; that puts the title bar at the top and the categories at the bottom.
            _scrapePanel.ResumeLayout(true);
            // Invalidating the children makes every Paint handler redraw with the newly captured
            // counts.
            _scrapePanel.Invalidate(true);
        }


        // ── Scan phase — replaces stats panel during price lookup ─────────────
        private void BuildScanPhase(string vendor, int total)
        {
            if (_scrapePanel == null) return;
            _scrapePanel.SuspendLayout();
            while (_scrapePanel.Controls.Count > 0) _scrapePanel.Controls[0].Dispose();
            _scrapePanel.Width = 300;
            // The panel is made visible here because the lookup view must show even if the panel
            // was hidden.
            _scrapePanel.Visible = true;
            Color surface = AppTheme.BgSunken;
            Color border  = AppTheme.InputBorder;

            var titleBar = new Panel { Dock = DockStyle.Top, Height = 42, BackColor = surface };
            titleBar.Paint += (s, e) => {
                using (var p = new Pen(border, 1f))
                    e.Graphics.DrawLine(p, 0, titleBar.Height-1, titleBar.Width, titleBar.Height-1);
                using (var bf = new Font(AppTheme.GridFont.FontFamily, 9.5f, FontStyle.Bold)) {
                using (var bb = new SolidBrush(AppTheme.TextDark))
                    e.Graphics.DrawString("Price Lookup", bf, bb, new PointF(14, 10));
                }
            };

            // The vendor and item count are fixed when the view is built and are not refreshed by
            // later progress updates.
            var lblVendor = new Label { Text = vendor + "  -  " + total + " items to search",
                Dock = DockStyle.Top, Height = 20, Padding = new Padding(14,2,0,0),
                Font = AppTheme.SmallFont, ForeColor = AppTheme.TextMedium };

            var progressPanel = new Panel { Dock = DockStyle.Top, Height = 80,
                BackColor = surface, Padding = new Padding(14, 8, 14, 8) };

            // Maximum is at least 1 so that a lookup with zero items still creates a valid bar.
            _scanBar = new ProgressBar {
                Dock = DockStyle.Top, Height = 8,
                Style = ProgressBarStyle.Continuous, Maximum = Math.Max(1, total)
            };
            var spacer = new Panel { Dock = DockStyle.Top, Height = 6, BackColor = Color.Transparent };
            _scanLblCurrent = new Label {
                Dock = DockStyle.Top, Height = 22,
                Font = AppTheme.GridFont, ForeColor = AppTheme.TextDark, Text = "Starting..."
            };
            _scanLblSub = new Label {
                Dock = DockStyle.Top, Height = 18,
                Font = AppTheme.SmallFont, ForeColor = AppTheme.TextMedium, Text = ""
            };
            // Added in reverse so the bar is docked at the top, followed by the spacer, the
            // current item label and the sub-detail label.
            foreach (var c in new Control[]{ _scanLblSub, _scanLblCurrent, spacer, _scanBar })
                progressPanel.Controls.Add(c);

            _scanBtnStop = MkBtn("⬛  Stop", Color.FromArgb(160, 40, 40), 90);
            _scanBtnStop.Height = 28;
            var btnPanel = new Panel { Dock = DockStyle.Top, Height = 40,
                BackColor = surface, Padding = new Padding(14, 6, 14, 0) };
            _scanBtnStop.Dock = DockStyle.Fill;
            // Stop only raises the cancellation flag. Whatever loop reads that flag decides when
            // the lookup actually ends.
            _scanBtnStop.Click += (s, e) => _scrapeCancelled = true;
            btnPanel.Controls.Add(_scanBtnStop);

            foreach (var c in new Control[]{ btnPanel, progressPanel, lblVendor, titleBar })
                _scrapePanel.Controls.Add(c);

            _scrapePanel.ResumeLayout(true);
        }

        private void UpdateScanProgress(int current, int total, string itemLabel, string subDetail = "")
        {
            // Maximum is refreshed on every call, and Value is capped at total so a current count
            // past the end does not exceed the bar's range.
            if (_scanBar != null) { _scanBar.Maximum = Math.Max(1, total); _scanBar.Value = Math.Min(current, total); }
            if (_scanLblCurrent != null) _scanLblCurrent.Text = $"({current}/{total})  {itemLabel}";
            if (_scanLblSub != null) _scanLblSub.Text = subDetail;
            // Pending window messages are processed here, so the new text repaints and a Stop
            // click can be handled between items.
            Application.DoEvents();
        }
    }
}
