/*
 * Builds one cost section of the projects grid from a list of dynamically typed rows: a header
 * band, one painted panel per line item, and a totals row. BuildGCSection reads each row's numbers
 * and text once, adds its amounts to running section totals, and attaches Paint handlers that draw
 * cells from those captured values. The header, every row and the totals row place their cells
 * through ColX/ColW over the same column set from BuildCols, so the fixed indices used here (2–6,
 * 9–18) must match that layout. The isRecurring flag chooses the column set and what fills the
 * three duration columns.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using LordeNix.Theme;
using ClosedXML.Excel;
using Evtavan.Licensing;

namespace LordeNix.Views
{
    public partial class ProjectsView : BaseView
    {
        private static void BuildGCSection(Panel panel, string title, List<object> rows, bool isRecurring)
        {
            // The header, every row and the totals closure all share this cols array, so for a
            // given width they resolve the same x positions and stay aligned.
            var cols = BuildCols(isRecurring);

            // Category band header
            var hdr = new Panel { Dock = DockStyle.Top, Height = 42, BackColor = AppTheme.BgInset };
            // Paints two strips: a 20px band row (title, Quantity, Duration, cost categories) and
            // a 22px row of column labels. Everything is recomputed from hdr.Width on each paint,
            // so resizing needs no separate layout code.
            hdr.Paint += (s, e) =>
            {
                var g  = e.Graphics;
                int w  = hdr.Width;
                g.SmoothingMode     = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

                using var gridPen = new Pen(AppTheme.IsDark ? Color.FromArgb(44,58,88) : Color.FromArgb(200,205,215), 1f);

                using var sfC = new System.Drawing.StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                using var sfL = new System.Drawing.StringFormat { Alignment = StringAlignment.Near,   LineAlignment = StringAlignment.Center };
                using var sfR = new System.Drawing.StringFormat { Alignment = StringAlignment.Far,    LineAlignment = StringAlignment.Center };

                // ── Compute column positions + category boundaries ──
                int itemX = ColX(cols, 2, w);

                // GC title — left-aligned in first band
                using var titleBrush = new SolidBrush(AppTheme.Blue);
                using var titleTxt   = new SolidBrush(Color.White);
                using var sfTitle    = new System.Drawing.StringFormat { LineAlignment = StringAlignment.Center };
                // The title band runs from x=0 to the start of column 2, which covers the code and
                // item columns.
                g.FillRectangle(titleBrush, 0, 0, itemX, 20);
                g.DrawString(title, _fTblBold, titleTxt,
                    new RectangleF(10, 0, itemX - 12, 20), sfTitle);

                // QTY|UOM band
                int qtyX = ColX(cols, 2, w);
                // The Quantity band spans columns 2 and 3, the quantity and its UOM.
                int qtyW = ColW(cols, 2, w) + ColW(cols, 3, w);
                using var qtyBand = new SolidBrush(AppTheme.IsDark
                    ? Color.FromArgb(30,44,72) : Color.FromArgb(220,224,232));
                using var qtyTxt  = new SolidBrush(AppTheme.IsDark ? AppTheme.TextDark : Color.FromArgb(50, 60, 80));
                g.FillRectangle(qtyBand, qtyX, 0, qtyW, 20);
                g.DrawString("Quantity", _fCardSub, qtyTxt,
                    new RectangleF(qtyX, 0, qtyW, 20), sfC);

                // DURATION band
                int durX = ColX(cols, 4, w);
                // The Duration band spans columns 4–6, whose contents differ between recurring and
                // non-recurring sections.
                int durW = ColW(cols, 4, w) + ColW(cols, 5, w) + ColW(cols, 6, w);
                g.FillRectangle(qtyBand, durX, 0, durW, 20);
                g.DrawString("Duration", _fCardSub, qtyTxt,
                    new RectangleF(durX, 0, durW, 20), sfC);

                // COST CATEGORY bands — row 1
                foreach (var (catCol, span, cat, label) in _catSpans)
                {
                    int bandX = ColX(cols, catCol, w);
                    // Band width is the sum of the spanned column widths, e.g. catCol 10 with span
                    // 2 covers columns 10 and 11.
                    int bandW = Enumerable.Range(catCol, span).Sum(i => ColW(cols, i, w));
                    using var cb  = new SolidBrush(_catHdr[cat]);
                    // In dark mode, category 0 text switches to the theme's dark text colour;
                    // other categories keep their own foreground colour.
                    using var ct  = new SolidBrush(cat == 0 && AppTheme.IsDark ? AppTheme.TextDark : _catFg[cat]);
                    g.FillRectangle(cb, bandX, 0, bandW, 20);
                    g.DrawString(label, _fCardSub, ct, new RectangleF(bandX, 0, bandW, 20), sfC);
                    g.DrawLine(gridPen, bandX, 0, bandX, 20);
                }

                // ── Column sub-header row — locked to same category colors ──
                for (int ci = 0; ci < cols.Length; ci++)
                {
                    int x  = ColX(cols, ci, w);
                    int cw = ColW(cols, ci, w);
                    int cat = cols[ci].Cat;
                    // Column 0 has its own shade and category 0 columns a neutral one. In dark
                    // mode, category columns use the header colour at alpha 40 with each channel
                    // halved, e.g. (200,120,60) becomes (100,60,30).
                    using var hBrush = new SolidBrush(
                        ci == 0
                            ? (AppTheme.IsDark ? Color.FromArgb(22,33,58) : AppTheme.GridHeader)
                            : cat == 0
                                ? (AppTheme.IsDark ? Color.FromArgb(28,42,68) : Color.FromArgb(225,228,236))
                                : (AppTheme.IsDark
                                    ? Color.FromArgb(40,
                                        _catHdr2[cat].R/2, _catHdr2[cat].G/2, _catHdr2[cat].B/2)
                                    : _catHdr2[cat]));
                    using var hTxt = new SolidBrush(
                        ci == 0
                            ? (AppTheme.IsDark ? AppTheme.TextDark : Color.FromArgb(50, 65, 90))
                            : cat == 0
                                ? (AppTheme.IsDark ? AppTheme.TextMedium : Color.FromArgb(60, 70, 90))
                                : (AppTheme.IsDark ? _catFg[cat] : _catAmt[cat]));
                    g.FillRectangle(hBrush, x, 20, cw, 22);
                    g.DrawString(cols[ci].Label, ci == 0 ? _fTblBold : _fCardSub,
                        hTxt, new RectangleF(x + 2, 20, cw - 4, 22), sfC);
                    g.DrawLine(gridPen, x, 20, x, 42);
                    if (ci == 0) g.DrawLine(gridPen, x+cw, 20, x+cw, 42);
                }

                // ── Grid lines ──
                g.DrawLine(gridPen, 0, 20, w, 20);
                // The bottom line is drawn at 41 so it stays inside the 42px panel.
                g.DrawLine(gridPen, 0, 41, w, 41);
            };

            var rowPanels = new List<Panel>();
            // These per-category and grand totals are summed while the section is built. The
            // totals row's Paint closure reads them later, after every row has been added.
            decimal tL = 0, tM = 0, tE = 0, tS = 0, tO = 0, tT = 0;
            int ri = 0;

            // Each row's members are bound at runtime, so a row object that lacks one of these
            // members fails here, when the section is built, not later at paint time.
            foreach (dynamic row in rows)
            {
                decimal qty     = DynDec(row.Qty);
                decimal lAmt    = DynDec(row.LAmt);
                decimal mUnit   = DynDec(row.MUnit);
                decimal mAmt    = DynDec(row.MAmt);
                decimal eUnit   = DynDec(row.EUnit);
                decimal eAmt    = DynDec(row.EAmt);
                decimal sUnit   = DynDec(row.SUnit);
                decimal sAmt    = DynDec(row.SAmt);
                decimal oUnit   = DynDec(row.OUnit);
                decimal oAmt    = DynDec(row.OAmt);
                decimal tot     = DynDec(row.Total);
                decimal hourly  = DynDec(row.Hourly);
                decimal durQty  = DynDec(row.DurQty);
                decimal hrsP    = DynDec(row.HrsPerUOM);
                decimal nrVal   = DynDec(row.NRValue);
                decimal nrPct   = DynDec(row.NRPctDays);
                decimal nrDays  = DynDec(row.NRDays);

                string code    = DynText(row.Code);
                string item    = DynText(row.Item);
                string uom     = DynText(row.UOM);
                string cls     = DynText(row.LaborClass);
                string durUOM  = DynText(row.DurUOM);

                // Totals add the raw amounts, including zero or negative ones that the cells below
                // leave blank.
                tL += lAmt; tM += mAmt; tE += eAmt; tS += sAmt; tO += oAmt; tT += tot;

                // Zebra striping: the first row (ri 0) gets BgCard, the second GridAltRow, and so
                // on.
                bool  even = ri++ % 2 == 0;
                var   rp   = new Panel { Dock = DockStyle.Top, Height = 22,
                                         BackColor = even ? AppTheme.BgCard : AppTheme.GridAltRow };

                rp.Paint += (s,e) =>
                {
                    var g  = e.Graphics;
                    int w  = rp.Width;
                    g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                    using var gridPen = new Pen(AppTheme.IsDark ? Color.FromArgb(38,52,80) : Color.FromArgb(225,228,235), 1f);

                    // Band tints
                    foreach (var (catCol, span, cat, _) in _catSpans)
                    {
                        int bx = ColX(cols, catCol, w);
                        int bw = Enumerable.Range(catCol, span).Sum(i => ColW(cols, i, w));
                        // Alpha 6 gives only a very faint category tint behind the cells.
                        using var bt = new SolidBrush(Color.FromArgb(6, _catHdr[cat]));
                        g.FillRectangle(bt, bx, 0, bw, 22);
                    }

                    // Total column tint
                    int shadX = ColX(cols, 18, w);
                    // Column 18 holds the row total; this tint marks it on every row.
                    using var shadBrush = new SolidBrush(Color.FromArgb(12, 15, 108, 189));
                    g.FillRectangle(shadBrush, shadX, 0, ColW(cols, 18, w), 22);

                    // colVals is indexed like cols, so its element order must stay aligned with
                    // BuildCols and with totalCols below. Non-positive numbers become null and
                    // stay blank, except the total, which is hidden only when exactly zero, so a
                    // negative total still shows. Non-recurring sections put nrVal, nrPct and
                    // nrDays in columns 4–6 instead of the duration fields.
                    var colVals = isRecurring
                        ? new object?[] { code, item,
                            qty>0?qty:(decimal?)null, uom,
                            durQty>0?durQty:(decimal?)null, durUOM,
                            hrsP>0?hrsP:(decimal?)null, cls,
                            hourly>0?hourly:(decimal?)null,
                            lAmt>0?lAmt:(decimal?)null,
                            mUnit>0?mUnit:(decimal?)null, mAmt>0?mAmt:(decimal?)null,
                            eUnit>0?eUnit:(decimal?)null, eAmt>0?eAmt:(decimal?)null,
                            sUnit>0?sUnit:(decimal?)null, sAmt>0?sAmt:(decimal?)null,
                            oUnit>0?oUnit:(decimal?)null, oAmt>0?oAmt:(decimal?)null,
                            tot!=0?tot:(decimal?)null }
                        : new object?[] { code, item,
                            qty>0?qty:(decimal?)null, uom,
                            nrVal>0?nrVal:(decimal?)null, nrPct>0?nrPct:(decimal?)null, nrDays>0?nrDays:(decimal?)null, cls,
                            hourly>0?hourly:(decimal?)null,
                            lAmt>0?lAmt:(decimal?)null,
                            mUnit>0?mUnit:(decimal?)null, mAmt>0?mAmt:(decimal?)null,
                            eUnit>0?eUnit:(decimal?)null, eAmt>0?eAmt:(decimal?)null,
                            sUnit>0?sUnit:(decimal?)null, sAmt>0?sAmt:(decimal?)null,
                            oUnit>0?oUnit:(decimal?)null, oAmt>0?oAmt:(decimal?)null,
                            tot!=0?tot:(decimal?)null };

                    using var sfL = new System.Drawing.StringFormat {
                        Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Center,
                        FormatFlags = StringFormatFlags.NoWrap, Trimming = StringTrimming.EllipsisCharacter };
                    using var sfC = new System.Drawing.StringFormat {
                        Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center,
                        FormatFlags = StringFormatFlags.NoWrap, Trimming = StringTrimming.EllipsisCharacter };
                    // Right-aligned numbers get no ellipsis trimming, unlike the two text formats
                    // above.
                    using var sfR = new System.Drawing.StringFormat {
                        Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center,
                        FormatFlags = StringFormatFlags.NoWrap };

                    for (int ci = 0; ci < cols.Length; ci++)
                    {
                        int x  = ColX(cols, ci, w);
                        int cw = ColW(cols, ci, w);

                        if (ci == 0)
                        {
                            using var lBand = new SolidBrush(Color.FromArgb(12,80,95,115));
                            g.FillRectangle(lBand, x, 0, cw, 22);
                        }
                        if (ci > 0) g.DrawLine(gridPen, x, 2, x, 20);

                        // Before it is skipped, a null cell has already received its divider and,
                        // for column 0, the code band.
                        if (colVals[ci] == null) continue;
                        // Whole decimals print with no decimal places and others with two, e.g.
                        // 1500 becomes "1,500" and 12.5 becomes "12.50" under the current
                        // culture's N format.
                        string val = colVals[ci] is decimal dv
                            ? (dv==Math.Floor(dv)?dv.ToString("N0"):dv.ToString("N2"))
                            : colVals[ci]!.ToString()!;
                        // Blank text cells, such as an empty code or UOM, are skipped.
                        if (string.IsNullOrWhiteSpace(val)) continue;

                        int cat = cols[ci].Cat;
                        using var txtBrush = new SolidBrush(
                            ci==0 ? (AppTheme.IsDark ? AppTheme.TextMedium : Color.FromArgb(85,100,125))
                                  : cat>0 ? _catAmt[cat] : (AppTheme.IsDark ? AppTheme.TextDark : Color.FromArgb(30,40,60)));

                        // The total column is bold, the code column uses the code font, and every
                        // other column uses the cell font.
                        var font = ci==18 ? _fTblBold : ci==0 ? _fCode : _fTblCell;
                        // The code is centred; other columns follow the Right flag on their column
                        // definition.
                        var sf   = ci==0 ? sfC : cols[ci].Right ? sfR : sfL;
                        g.DrawString(val, font, txtBrush, new RectangleF(x+2, 0, cw-4, 22), sf);
                    }
                    // The row separator sits at 21, the last pixel row of the 22px panel.
                    g.DrawLine(gridPen, 0, 21, w, 21);
                };
                rowPanels.Add(rp);
            }

            // Per-section totals row
            var totRow = new Panel { Dock = DockStyle.Top, Height = 28, BackColor = AppTheme.Blue };
            totRow.Paint += (s,e) =>
            {
                var g  = e.Graphics;
                int w  = totRow.Width;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                // A translucent white pen keeps the dividers visible against the blue totals
                // background.
                using var gridPen = new Pen(Color.FromArgb(60,255,255,255), 1f);
                using var sfR = new System.Drawing.StringFormat { Alignment = StringAlignment.Far,  LineAlignment = StringAlignment.Center };
                using var sfL = new System.Drawing.StringFormat { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Center };
                using var txtWhite = new SolidBrush(Color.White);
                using var txtMuted = new SolidBrush(Color.FromArgb(180,255,255,255));

                // Label spans ITEM (ci=1)
                int itemEnd = ColX(cols, 1, w) + ColW(cols, 1, w);
                // The section label is right-aligned, so it ends against the right edge of the
                // item column.
                g.DrawString($"{title} Totals", _fTblBold, txtWhite,
                    new RectangleF(4, 0, itemEnd - 8, 28), sfR);

                // Totals on the amount columns and the grand total column
                int[] totalCols = { 9, 11, 13, 15, 17, 18 };
                // totalVals matches totalCols by position: tL goes in column 9, tM in 11, tE in
                // 13, tS in 15, tO in 17 and tT in the grand total column 18.
                decimal[] totalVals = { tL, tM, tE, tS, tO, tT };
                for (int ci = 0; ci < cols.Length; ci++)
                {
                    int x  = ColX(cols, ci, w);
                    int cw = ColW(cols, ci, w);
                    if (ci > 0) g.DrawLine(gridPen, x, 4, x, 24);
                    int totIdx = Array.IndexOf(totalCols, ci);
                    // Columns without a total, and totals that are exactly zero, stay blank; e.g.
                    // a section whose eAmt values all sum to zero leaves column 13 empty.
                    if (totIdx < 0 || totalVals[totIdx] == 0) continue;
                    bool isGrand = ci == 18;
                    // Only the grand total gets a "$ " prefix and solid white text; category
                    // totals use the muted white brush.
                    string tv = isGrand ? $"$ {totalVals[totIdx]:N0}" : totalVals[totIdx].ToString("N0");
                    g.DrawString(tv, _fTblBold, isGrand ? txtWhite : txtMuted,
                        new RectangleF(x + 3, 0, cw - 6, 28), sfR);
                }
            };

            // Top-docked controls stack with the last one added on top. totRow is therefore added
            // first and ends up at the bottom, rows are added in reverse so the first data row
            // sits directly under the header, and hdr, added last, lands at the top.
            panel.Controls.Add(totRow);
            for (int i = rowPanels.Count - 1; i >= 0; i--)
                panel.Controls.Add(rowPanels[i]);
            panel.Controls.Add(hdr);
        }
    }
}
