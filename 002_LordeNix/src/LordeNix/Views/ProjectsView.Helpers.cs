/*
 * Static drawing and layout helpers for the partial ProjectsView. A donut chart and a matching
 * legend split a total into five cost categories, each in a theme color, and both use the same
 * order and colors so they line up. Small factories build separators and status labels, and grid
 * helpers size columns by name and read a row's Uid value. CX and CW share one column layout:
 * nonzero _cW entries are fixed widths, and each zero entry stretches to the width left after
 * _cFixed, but never below 120 pixels.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Linq;
using System.Windows.Forms;
using LordeNix.Theme;

namespace LordeNix.Views
{
    public partial class ProjectsView : BaseView
    {

        // ═══════════════════════════════════════════════
        // STATIC HELPERS
        // ═══════════════════════════════════════════════

        private static void DrawPie(Graphics g,
            Panel panel,
            decimal labor, decimal mat, decimal equip,
            decimal sub, decimal other, decimal total, int size = 90)
        {
            // A zero or negative total would make the sweep division meaningless, so nothing at
            // all is drawn.
            if (total <= 0) return;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The chart is centered horizontally and sits 10 pixels below the panel's top edge.
            int cx = (panel.Width - size) / 2;
            int cy = 10;
            var rect = new Rectangle(cx, cy, size, size);

            var segs = new[]
            {
                (labor,  AppTheme.Blue),
                (mat,    AppTheme.Green),
                (equip,  AppTheme.Yellow),
                (sub,    AppTheme.Orange),
                (other,  AppTheme.Purple)
            };

            // Starting at -90 degrees puts the first slice at twelve o'clock. Each slice then
            // sweeps its share of 360, so labor 300 of a 1200 total sweeps 90 degrees.
            float startAngle = -90f;
            foreach (var (val, col) in segs)
            {
                // Non-positive categories take no angle. The slices close the ring only when the
                // five amounts add up to total.
                if (val <= 0) continue;
                float sweep = (float)(val / total * 360m);
                using var b = new SolidBrush(col);
                g.FillPie(b, rect, startAngle, sweep);
                startAngle += sweep;
            }

            // The hole is 52% of the diameter, so size 90 gives 46 pixels. It is painted in the
            // card background to turn the pie into a ring, and the total label is centered inside
            // it.
            int hole = (int)(size * 0.52f);
            int hx = cx + (size - hole) / 2, hy = cy + (size - hole) / 2;
            using var holeBrush = new SolidBrush(AppTheme.BgCard);
            g.FillEllipse(holeBrush, hx, hy, hole, hole);

            // Center total text
            string tLabel = FmtMoney(total);
            using var tf = new Font("Segoe UI Semibold", 8.5f);
            using var tbr = new SolidBrush(AppTheme.TextDark);
            var tfmt = new StringFormat
            {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Center
            };
            g.DrawString(tLabel, tf, tbr,
                new RectangleF(hx, hy, hole, hole), tfmt);

            // Outer ring border
            using var ringPen = new Pen(AppTheme.CardBorder, 1f);
            g.DrawEllipse(ringPen, rect);
            using var hPen = new Pen(AppTheme.CardBorder, 1f);
            g.DrawEllipse(hPen, hx, hy, hole, hole);
        }

        private static Panel BuildPieLegend(decimal labor, decimal mat, decimal equip,
            decimal sub, decimal other, decimal total)
        {
            var panel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 50,
                BackColor = System.Drawing.Color.Transparent
            };
            panel.Paint += (s, e) =>
            {
                var g = e.Graphics;
                var ps = (Panel)s;
                int pw = ps.Width;
                var items = new[]
                {
                    ("L", labor,  AppTheme.Blue),
                    ("M", mat,    AppTheme.Green),
                    ("E", equip,  AppTheme.Yellow),
                    ("S", sub,    AppTheme.Orange),
                    ("O", other,  AppTheme.Purple)
                };
                // Only categories with a positive amount get a cell, and the panel width is split
                // among them. With three visible categories on a 300-pixel panel, each cell is 100
                // pixels wide.
                int visible = items.Count(i => i.Item2 > 0);
                if (visible == 0) return;
                int cellW = pw / visible;
                int x = 0;
                using var sf = new StringFormat
                {
                    Alignment = StringAlignment.Center,
                    LineAlignment = StringAlignment.Center
                };
                foreach (var (lbl, val, col) in items.Where(i => i.Item2 > 0))
                {
                    using var dot = new SolidBrush(col);
                    // Within the 50-pixel height, each cell stacks a 10-pixel dot at y 4, the
                    // letter at y 18 and the percentage at y 32.
                    g.FillEllipse(dot, x + cellW / 2 - 5, 4, 10, 10);
                    using var lb = new SolidBrush(AppTheme.TextMedium);
                    g.DrawString(lbl, _fTblHdr, lb,
                        new RectangleF(x, 18, cellW, 16), sf);
                    // The share is rounded to a whole percent, so 250 of 1000 shows "25%".
                    string pct = total > 0
                        ? $"{(val / total * 100):N0}%"
                        : "";
                    using var pb = new SolidBrush(col);
                    g.DrawString(pct, _fCardSub, pb,
                        new RectangleF(x, 32, cellW, 16), sf);
                    x += cellW;
                }
            };
            return panel;
        }

        private static Panel Sep() => new()
        {
            Dock = DockStyle.Top,
            Height = 1,
            BackColor = AppTheme.CardBorder
        };

        private static Label MkSpinner(string text) => new()
        {
            Text = text,
            Dock = DockStyle.Top, Height = 36, AutoSize = false,
            Font = AppTheme.BodyFont,
            ForeColor = AppTheme.TextMedium,
            TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
            Padding = new Padding(4, 0, 0, 0)
        };

        private static void Center(Control child, Control parent)
        {
            // Nothing moves while either control has no size yet, so the position is never
            // computed from zero dimensions.
            if (parent.Width <= 0 || parent.Height <= 0) return;
            if (child.Width <= 0 || child.Height <= 0) return;
            child.Left = (parent.Width - child.Width) / 2;
            child.Top = (parent.Height - child.Height) / 2;
        }

        /// <summary>
        /// A column counts as a Guid column either by its value type or by the name Uid in any
        /// letter case.
        /// </summary>
        private static bool IsGuidCol(DataGridViewColumn c) =>
            c.ValueType == typeof(System.Guid) ||
            c.Name.Equals("Uid", System.StringComparison.OrdinalIgnoreCase);

        private static void SetCol(DataGridView dgv, string name, int w, DataGridViewContentAlignment align)
        {
            var col = dgv.Columns.Cast<DataGridViewColumn>().FirstOrDefault(
                c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            // An unknown column name is ignored. Otherwise auto-sizing is switched off so the
            // given width is kept.
            if (col == null) return;
            col.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
            col.Width = w;
            col.DefaultCellStyle.Alignment = align;
        }

        private static Guid GetGuid(DataGridView dgv, DataGridViewRow row)
        {
            var col = dgv.Columns.Cast<DataGridViewColumn>().FirstOrDefault(
                c => c.Name.Equals("Uid", StringComparison.OrdinalIgnoreCase));
            if (col == null) return Guid.Empty;
            // The result is Guid.Empty when there is no Uid column or the cell does not hold a
            // Guid.
            return row.Cells[col.Index].Value is Guid g ? g : Guid.Empty;
        }

        private static string FmtMoney(decimal v)
        {
            // For example, 2,500,000 gives "$2.50M", 45,300 gives "$45K" after N0 rounding, zero
            // gives "-", and smaller or negative amounts use whole-unit currency format.
            if (v >= 1_000_000m) return $"${v / 1_000_000m:N2}M";
            if (v >= 1_000m) return $"${v / 1_000m:N0}K";
            return v == 0 ? "-" : v.ToString("C0");
        }

        private static int CX(int pw, int i)
        {
            // The offset of column i is the sum of the widths before it, with zero entries taking
            // the flexible width. For example, with _cW {0, 80}, pw 500 and _cFixed 80, CX(500, 1)
            // is 420.
            int x = Math.Max(120, pw - _cFixed), xi = 0;
            for (int k = 0; k < i; k++) xi += _cW[k] == 0 ? x : _cW[k];
            return xi;
        }

        /// <summary>
        /// This uses the same flexible-width rule as CX, so widths and offsets always agree.
        /// </summary>
        private static int CW(int pw, int i) => _cW[i] != 0 ? _cW[i] : Math.Max(120, pw - _cFixed);
    }
}
