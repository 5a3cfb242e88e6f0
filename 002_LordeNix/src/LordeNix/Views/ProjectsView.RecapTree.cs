/*
 * Builds the bid recap view as a bordered panel holding a fixed column header strip and a
 * scrollable canvas that paints one row per recap entry. BuildRecapTreeGrid first reduces the
 * dynamic bid, section and item records to a flat list of RecapRow values, summing item costs per
 * section. It then wraps them in fixed root, group, adjustment, indirect and bid-total rows. The
 * local functions SizeCanvas and RepaintTree close over that list and the column arrays, so each
 * canvas paint redraws every row from data computed once at build time.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using LordeNix.Data;
using LordeNix.Theme;

namespace LordeNix.Views
{
    public partial class ProjectsView : BaseView
    {
        // Recap tree canvas: row height, and the label column width when the canvas is narrow
        private const int CanvasRowH = 30;
        private const int CanvasLabelW = 200;

        /// <summary>
        /// Returns the assembled panel for the caller to dock. The bid must expose Labor, Material,
        /// Equipment, Subcontract, Other, Total, BidNo and Name, because reading a missing member
        /// on a dynamic object throws at runtime. Section Uid and SectionCode reads are wrapped in
        /// try blocks instead.
        /// </summary>
        private static Panel BuildRecapTreeGrid(dynamic bid, List<dynamic> sections, List<dynamic> items)
        {
            decimal bidLabor = DynDec((object)bid.Labor), bidMat = DynDec((object)bid.Material), bidEq = DynDec((object)bid.Equipment), bidSub = DynDec((object)bid.Subcontract), bidOther = DynDec((object)bid.Other);
            decimal bidTotal = DynDec((object)bid.Total);
            // BidNo is shown one-based with a .0 suffix, so a BidNo of 0 yields "1.0".
            string bidNumber = $"{(int)bid.BidNo + 1}.0";

            // Dynamic recap rows: one per section with the sums of its items
            var recapData = new List<RecapRow>();
            if (sections.Count > 0)
            {
                foreach (var sec in sections)
                {
                    Guid secUid = Guid.Empty;
                    // A section whose Uid is missing or not a Guid keeps Guid.Empty, so it
                    // collects only items whose section reference is also Guid.Empty.
                    try { secUid = (Guid)sec.Uid; } catch { }
                    string secName = DynText((object)sec.SectionName);
                    string code = "";
                    try { code = DynText((object)sec.SectionCode); } catch { }
                    string desc = !string.IsNullOrWhiteSpace(code) ? $"{code} - {secName}" : secName;

                    var secItems = items.Where(i => {
                        // Items with a null section reference, or one that cannot be cast to a
                        // Guid, match no section and are left out of every section sum.
                        try { return i.BidSectionUid != null && (Guid)i.BidSectionUid == secUid; } catch { return false; }
                    }).ToList();

                    decimal lab = secItems.Sum(i => DynDec((object)i.Labor));
                    decimal mat = secItems.Sum(i => DynDec((object)i.Material));
                    decimal eq = secItems.Sum(i => DynDec((object)i.Equipment));
                    decimal sub = secItems.Sum(i => DynDec((object)i.Subcontract));
                    decimal other = secItems.Sum(i => DynDec((object)i.Other));
                    decimal total = secItems.Sum(i => DynDec((object)i.Total));

                    recapData.Add(new RecapRow(RecapRowKind.Section, code, desc, lab, mat, eq, sub, other, total) { SectionUid = secUid });
                }
            }
            else if (items.Count > 0)
            {
                // With no sections but some items, a single catch-all row takes the bid's own
                // figures, which makes every variance below zero.
                recapData.Add(new RecapRow(RecapRowKind.Section, "", "All Items", bidLabor, bidMat, bidEq, bidSub, bidOther, bidTotal));
            }
            // Compute totals from sections
            decimal secsL = recapData.Sum(r => r.L), secsM = recapData.Sum(r => r.M), secsE = recapData.Sum(r => r.E), secsS = recapData.Sum(r => r.S), secsO = recapData.Sum(r => r.O), secsT = recapData.Sum(r => r.T);
            // Variance is what the bid carries beyond the section sums. A bid labor of 1,000
            // against sections totalling 900 gives varL 100, shown on the Adjust Section Totals
            // row. A negative value means the sections exceed the bid.
            decimal varL = bidLabor - secsL, varM = bidMat - secsM, varE = bidEq - secsE, varS = bidSub - secsS, varO = bidOther - secsO;
            decimal varT = bidTotal - secsT;

            // Build data rows dynamically from sections
            var rows = new List<RecapRow>();
            // List order is drawing order, since RepaintTree places row i at y = 4 + i *
            // CanvasRowH. The root and group rows carry zeros.
            rows.Add(new RecapRow(RecapRowKind.Section, "", $"▼  {bidNumber} · {bid.Name}", 0, 0, 0, 0, 0, 0)); // Root node
            rows.Add(new RecapRow(RecapRowKind.GroupLabel, "", "▼  Construction Costs", 0, 0, 0, 0, 0, 0));
            rows.AddRange(recapData);
            rows.Add(new RecapRow(RecapRowKind.SectionSub, "TOTALS", "Adjust Section Totals", varL, varM, varE, varS, varO, varT));
            rows.Add(new RecapRow(RecapRowKind.GroupLabel, "IND", "▼  Indirect Costs", 0, 0, 0, 0, 0, 0));
            // Indirect costs are not computed here and are always shown as zero.
            rows.Add(new RecapRow(RecapRowKind.SectionSub, "IND", "Indirect Costs Total", 0, 0, 0, 0, 0, 0));
            rows.Add(new RecapRow(RecapRowKind.BidTotal, "", $"{bidNumber} · {bid.Name}  -  Bid Total", bidLabor, bidMat, bidEq, bidSub, bidOther, bidTotal));

            // Column positions (table-like: Labor | Material | Equipment | Subcontract | Other | Total | Active)
            int[] colWidths = { 0, 82, 82, 88, 88, 66, 92, 56 }; // col 0 = fill
            string[] colLabels = { "Description", "Labor", "Material", "Equipment", "Subcontract", "Other", "Total", "Active" };
            // The header background and text color arrays are indexed by the same column number as
            // colWidths and colLabels, so all four need eight entries in matching order.
            Color[] colHdrBg = {
                AppTheme.GridHeader, // Description
                Color.FromArgb(178, 74, 74),   // Labor
                Color.FromArgb(60, 138, 78),    // Material
                Color.FromArgb(181, 133, 44),   // Equipment
                Color.FromArgb(46, 107, 168),   // Subcontract
                Color.FromArgb(120, 104, 94),   // Other
                AppTheme.Blue,   // Total
                AppTheme.GridHeader, // Active
            };
            Color[] colHdrFg = {
                AppTheme.TextMedium,
                Color.FromArgb(162, 63, 63),
                Color.FromArgb(37, 107, 51),
                Color.FromArgb(138, 100, 19),
                Color.FromArgb(30, 78, 126),
                Color.FromArgb(94, 78, 68),
                Color.FromArgb(13, 95, 165),
                AppTheme.TextMedium,
            };

            // Outer container with header row
            var outer = new Panel { Dock = DockStyle.Fill, BackColor = AppTheme.BgCard };
            outer.Paint += (s, pe) =>
            {
                pe.Graphics.DrawRectangle(new Pen(AppTheme.BorderLight), 0, 0, outer.Width - 1, outer.Height - 1);
            };

            // Column header row
            var hdrPnl = new DoubleBufferedPanel { Dock = DockStyle.Top, Height = 32, BackColor = AppTheme.GridHeader };
            hdrPnl.Paint += (s, pe) =>
            {
                int x = 8;
                for (int c = 0; c < colWidths.Length; c++)
                {
                    // The description column fills what the fixed columns leave after an 8 pixel
                    // left inset and a 24 pixel right reserve. At a width of 900 that is 900 - 8 -
                    // 24 - 554 = 314.
                    int w = c == 0 ? hdrPnl.Width - x - 24 - colWidths.Sum() : colWidths[c];
                    // Only a zero-width fixed column would be skipped, and every fixed width here
                    // is positive.
                    if (c == 0 || colWidths[c] > 0)
                    {
                        pe.Graphics.FillRectangle(new SolidBrush(colHdrBg[c]), x, 0, w, 32);
                        pe.Graphics.DrawString(colLabels[c], AppTheme.FontBody, new SolidBrush(c == 0 ? AppTheme.TextDark : colHdrFg[c]),
                            new RectangleF(x + 8, 0, w - 16, 32),
                            new StringFormat { LineAlignment = StringAlignment.Center });
                        x += w;
                    }
                }
            };

            var canvas = new DoubleBufferedPanel { Dock = DockStyle.Fill, BackColor = AppTheme.BgCard, AutoScroll = true };
            canvas.Paint += (s, pe) => RepaintTree(pe.Graphics);
            SizeCanvas();

            // The Fill canvas is added before the Top header because WinForms docks later-added
            // controls first. The header therefore takes the top 32 pixels and the canvas fills
            // the rest.
            outer.Controls.Add(canvas);
            outer.Controls.Add(hdrPnl);
            return outer;

            void SizeCanvas()
            {
                canvas.SuspendLayout();
                // Height is row count times 30 plus 8 for the 4 pixel top offset and a margin.
                // Three sections give 9 rows and 278 pixels.
                canvas.Height = rows.Count * CanvasRowH + 8;
                canvas.ResumeLayout(false);
            }

            void RepaintTree(Graphics g)
            {
                var rowH = CanvasRowH;
                int labelW = CanvasLabelW;

                // Recalculate column widths dynamically (scales to container width)
                int w = canvas.Width;
                // fixedW is the seven value columns plus a 24 pixel reserve, 578 in all. On a 900
                // pixel canvas availW is 884 and the label column gets 306. A canvas 594 pixels
                // wide or narrower falls back to CanvasLabelW.
                int fixedW = colWidths[1] + colWidths[2] + colWidths[3] + colWidths[4] + colWidths[5] + colWidths[6] + colWidths[7] + 24;
                int availW = w - 16;
                if (availW > fixedW)
                    labelW = availW - fixedW;
                else
                    labelW = CanvasLabelW;

                for (int i = 0; i < rows.Count; i++)
                {
                var row = rows[i];
                int y = 4 + i * rowH;
                Color rowBg; Color textClr; Color divClr;

                switch (row.Kind)
                {
                    case RecapRowKind.Section:
                    case RecapRowKind.BidTotal:
                        rowBg = Color.FromArgb(240, 246, 252);
                        textClr = AppTheme.TextDark;
                        divClr = AppTheme.BorderLight;
                        // These rows first paint the full width in the toolbar color with a 4
                        // pixel blue stripe. The row background drawn afterwards starts at x 16,
                        // so the stripe and the side margins stay visible.
                        g.FillRectangle(new SolidBrush(AppTheme.ToolbarBg), 0, y, w, rowH);
                        g.FillRectangle(new SolidBrush(AppTheme.Blue), 0, y, 4, rowH);
                        break;
                    case RecapRowKind.SectionSub:
                        rowBg = Color.White;
                        textClr = AppTheme.TextDark;
                        divClr = AppTheme.BorderLight;
                        break;
                    case RecapRowKind.Item:
                        // Item rows alternate their shade by row index.
                        rowBg = i % 2 == 0 ? Color.White : Color.FromArgb(248, 249, 250);
                        textClr = AppTheme.TextMedium;
                        divClr = AppTheme.BorderLight;
                        break;
                    case RecapRowKind.GroupLabel:
                        rowBg = AppTheme.GridHeader;
                        textClr = AppTheme.TextMedium;
                        divClr = AppTheme.BorderLight;
                        break;
                    default: rowBg = Color.White; textClr = AppTheme.TextDark; divClr = AppTheme.BorderLight; break;
                }

                g.FillRectangle(new SolidBrush(rowBg), 16, y, w - 32, rowH);
                // Section rows, the root included, are drawn without a bottom divider.
                if (row.Kind != RecapRowKind.Section)
                    g.DrawLine(new Pen(divClr), 16, y + rowH - 1, w - 16, y + rowH - 1);

                int x = 8;
                // Column 0 = description label
                bool hasIcon = row.Kind == RecapRowKind.Section || row.Kind == RecapRowKind.SectionSub;
                // The square marker color shows the row role: orange for the indirect group, gold
                // for other groups, blue for sections, green for the section-total adjustment row,
                // and medium text color otherwise. Sections and section subtotals get a wider 18
                // pixel marker, and their text starts 22 pixels in instead of 10.
                Color iconColor = row.Kind == RecapRowKind.GroupLabel 
                    ? (row.Code == "IND" ? AppTheme.Orange : AppTheme.Gold)
                    : (row.Kind == RecapRowKind.Section 
                        ? AppTheme.Blue
                        : (row.Kind == RecapRowKind.SectionSub && row.Code == "TOTALS" ? AppTheme.Green : AppTheme.TextMedium));
                g.FillRectangle(new SolidBrush(iconColor), x, y + 8, hasIcon ? 18 : 14, 14);
                g.DrawString(row.Desc, AppTheme.FontBody,
                    new SolidBrush(row.Kind == RecapRowKind.GroupLabel || row.Kind == RecapRowKind.Section || row.Kind == RecapRowKind.SectionSub ? 
                        AppTheme.TextDark : textClr),
                    x + (hasIcon ? 22 : 10), y + rowH / 2, new StringFormat { LineAlignment = StringAlignment.Center });
                // Header bid name column (at root node only)
                if (i == 0)
                {
                    // Only the root row adds the bid number in small type, 140 pixels right of the
                    // marker.
                    g.DrawString(row.Kind == RecapRowKind.Section ? $"({bidNumber})" : "", AppTheme.FontSmall,
                        new SolidBrush(row.Kind == RecapRowKind.Section ? AppTheme.TextLight : textClr),
                        x + 140, y + rowH / 2, new StringFormat { LineAlignment = StringAlignment.Center });
                }
                // Value columns start after the label column plus an 8 pixel gap. On a 900 pixel
                // canvas the Labor column begins at 8 + 306 + 8 = 322.
                x += labelW + 8;

                // Value columns
                decimal[] vals = row.Kind == RecapRowKind.Section || row.Kind == RecapRowKind.BidTotal ? 
                    new decimal[] { row.L, row.M, row.E, row.S, row.O, row.T } :
                    row.Kind == RecapRowKind.SectionSub ? new decimal[] { row.L, row.M, row.E, row.S, row.O, row.T } :
                    row.Kind == RecapRowKind.Item ? new decimal[] { row.L, row.M, row.E, row.S, row.O, row.T } :
                    new decimal[] { 0, 0, 0, 0, 0, 0 };

                // Column c reads vals[c - 1], so Labor through Total map to L through T. The
                // Active column at c = 7 falls outside the six values and reads as 0.
                for (int c = 1; c < colWidths.Length; c++)
                {
                    int cw = colWidths[c];
                    if (cw == 0) continue;
                    decimal v = c - 1 < vals.Length ? vals[c - 1] : 0;
                    // Non-zero values use N2 with a leading dollar sign, so 1234.5 shows as
                    // $1,234.50 and -100 as $-100.00. Zeros show $0.00 in the six money columns,
                    // including on group rows, and the Active column is always blank.
                    string txt = v != 0 ? $"${v:N2}" : (v == 0 && (c < 7) ? "$0.00" : "");
                    // Index 6 is the Total column, drawn in blue on every row.
                    bool isTotal = c == 6;
                    g.DrawString(txt, AppTheme.FontSmallBold,
                        new SolidBrush(isTotal ? AppTheme.Blue : textClr),
                        new RectangleF(x, y, cw, rowH),
                        new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center });
                    x += cw;
                }
            }
            }
        }
    }
}
