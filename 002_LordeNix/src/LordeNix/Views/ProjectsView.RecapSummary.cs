/*
 * Builds a WinForms summary card for one bid. Bid cost parts, direct adjustments, indirect markups
 * and markups are flattened into an ordered list of styled rows. A running net grows row by row,
 * so entries that give only a percentage get their amount from the subtotal reached so far.
 * Subtotal and total rows follow; a Gross Margin row fills the gap when no margin line was seen
 * and the total exceeds the subtotal. The card stacks a blue header strip, a column header and a
 * scrollable owner-drawn panel that repaints from the same row list, with RowHeightForStyle sizing
 * both scroll extent and painting.
 */
using LordeNix.Helpers;
using Microsoft.Data.SqlClient;
using Dapper;
using LordeNix.Theme;
using ClosedXML.Excel;

namespace LordeNix.Views
{
    /// <summary>
    /// 案件管理画面
    /// </summary>
    public partial class ProjectsView : BaseView
    {
        // ============================================================
        // ミニ見積もり集計カード
        // ============================================================

        /// <summary>
        /// 縦レイアウト（種別 | 平均% | 金額）のミニ集計カード
        /// </summary>
        private static Panel BuildRecapSummaryCard(dynamic bid, List<dynamic> markups, List<dynamic> adjustments, List<dynamic>? indirectMarkups = null)
        {
            // 内訳
            decimal lb = DynDec(bid.Labor);
            decimal mat = DynDec(bid.Material);
            decimal eq  = DynDec(bid.Equipment);
            decimal sub = DynDec(bid.Subcontract);
            decimal oth = DynDec(bid.Other);
            decimal total = DynDec(bid.Total);

            // ---- テーブル行データ（固定コスト → 直接経費 → 小計 → 間接経費 → 合計）----

            // (name, pct, amount, barType, color)
            var summRows = new List<(string Name, decimal Pct, decimal Amount, int Bar, Color Color)>();

            // 固定コスト
            decimal costTotal = lb + mat + eq + sub + oth;
            // The Cost row carries a zero percent, so the painter leaves its Avg % cell blank.
            summRows.Add(("Cost", 0, costTotal, 0, AppTheme.TextDark));

            // 直接経費（累積額比%で表示）
            decimal runningNet = costTotal;
            foreach (var adj in adjustments)
            {
                decimal amt = DynDec(adj.Amount);
                // The percent is measured against the net before this adjustment and made
                // absolute, so cost 1000 with an adjustment of -50 shows 5.00% and leaves the net
                // at 950.
                decimal pct = runningNet > 0 ? Math.Abs(amt / runningNet) * 100 : 0;
                summRows.Add((DynText(adj.Name), pct, amt, 0, AppTheme.Teal));
                runningNet += amt;
            }

            // 間接経費（金額が無ければ累積小計に％を掛けて算出）
            bool foundMargin = false;
            if (indirectMarkups != null && indirectMarkups.Count > 0)
            {
                foreach (var im in indirectMarkups)
                {
                    decimal pctV = DynDec(im.Pct);
                    decimal amt = DynDec(im.Amount);
                    string iname = DynText(im.Name);
                    // Nameless indirect entries are dropped entirely, and their amount is not
                    // added to the running net.
                    if (string.IsNullOrWhiteSpace(iname)) continue;
                    // An amount is derived only when none is stored, e.g. net 950 at 10% gives 95
                    // and the net becomes 1045; a stored nonzero amount wins over the percent.
                    if (amt == 0 && pctV > 0 && runningNet > 0)
                        amt = runningNet * pctV / 100m;
                    // A name containing Margin or Gross is colored green and marks a margin as
                    // found, which suppresses the synthetic Gross Margin row below.
                    bool isP = iname.Contains("Margin", StringComparison.OrdinalIgnoreCase)
                            || iname.Contains("Gross",  StringComparison.OrdinalIgnoreCase);
                    if (isP) foundMargin = true;
                    summRows.Add((iname, pctV, amt, 0, isP ? AppTheme.Green : AppTheme.TextMedium));
                    runningNet += amt;
                }
            }

            // マークアップ
            foreach (var ov in markups)
            {
                decimal pctV = DynDec(ov.Pct);
                decimal amt  = DynDec(ov.Amount);
                if (amt == 0 && pctV > 0 && runningNet > 0)
                    amt = runningNet * pctV / 100m;   // 金額は小計に各％を掛けて算出
                string oname = DynText(ov.Name);
                // Markups match " GM " with surrounding spaces rather than Gross, so the two lists
                // recognize margin lines differently.
                bool isP = oname.Contains("Margin", StringComparison.OrdinalIgnoreCase)
                        || oname.Contains(" GM ", StringComparison.OrdinalIgnoreCase);
                if (isP) foundMargin = true;
                summRows.Add((oname, pctV, amt, 0,
                    isP ? AppTheme.Green : AppTheme.TextMedium));
                runningNet += amt;
            }

            // 小計（Total と一致しない場合は差額をマージンとして補完）
            bool addMargin = markups.Count > 0 || (indirectMarkups?.Count ?? 0) > 0 || adjustments.Count > 0;
            decimal subtotal = addMargin ? runningNet : total;
            summRows.Add(("Subtotal", 0, subtotal, 1, AppTheme.TextDark));
            // Example: subtotal 1045 and total 1100 give a 55 margin at 5.26%; when the total is
            // at or below the subtotal, no row is added.
            if (!foundMargin && addMargin && total > subtotal)
            {
                decimal marginAmt = total - subtotal;
                decimal marginPct = subtotal > 0
                    ? (marginAmt / subtotal) * 100m
                    : 0;
                summRows.Add(("Gross Margin", marginPct, marginAmt, 0, AppTheme.Green));
            }

            // 合計
            summRows.Add(("Total", 0, total, 1, AppTheme.TextDark));

            // 間接費カテゴリ見出し
            summRows.Add(("Indirect Costs", 0, 0, 3, AppTheme.TextLight));

            // 入札番号・名称の強調行
            summRows.Add(($"{(int)bid.BidNo + 1}.0  ·  {bid.Name}", 0, total, 2, AppTheme.Blue));

            // ---- 項目合計（行高さから逆算）
            const int headerH = 56, colHdrH = 28;
            // Only data rows are summed; the header and column header heights are docked
            // separately and not part of the scroll extent.
            int tableContentH = summRows.Sum(r => RowHeightForStyle(r.Bar));

            // ---- ラッパーパネル（BgCard + フチ線）----
            var card = new Panel
            {
                BackColor = AppTheme.BgCard,
            };
            card.Paint += (s, e) =>
            {
                using var bp = new Pen(AppTheme.CardBorder, 1f);
                // Width and height minus one keep the one-pixel border inside the client area.
                e.Graphics.DrawRectangle(bp, 0, 0, card.Width - 1, card.Height - 1);
            };

            // ---- ヘッダーストリップ ----
            var hdr = new Panel { Dock = DockStyle.Top, Height = headerH, BackColor = AppTheme.Blue };
            hdr.Paint += (s, e) =>
            {
                var g = e.Graphics;
                int w = hdr.Width;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                using var sfL = new StringFormat { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Center };
                using var brWh = new SolidBrush(Color.White);
                // Translucent white for the subtitle line under the title.
                using var brSub = new SolidBrush(Color.FromArgb(190, 255, 255, 255));
                g.DrawString("Bid Total", _fCardTitle, brWh,
                    new RectangleF(12, 4, w - 24, 24), sfL);
                g.DrawString($"{(int)bid.BidNo + 1}.0  ·  {bid.Name}", _fCardSub, brSub,
                    new RectangleF(12, 30, w - 24, 18), sfL);
            };

            // ---- 列ヘッダー行 ----
            var colHdr = new Panel { Dock = DockStyle.Top, Height = colHdrH, BackColor = AppTheme.GridHeader };
            colHdr.Paint += (s, e) =>
            {
                var g = e.Graphics;
                int w = colHdr.Width;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                using var sfL = new StringFormat { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Center };
                using var sfR = new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center };
                using var brCol = new SolidBrush(AppTheme.TextMedium);
                using var bp = new Pen(AppTheme.CardBorder, 1f);
                // Header columns split the width 45/22/31 percent, while data rows use 44/23/31,
                // so labels sit close to but not exactly over their values.
                g.DrawString("Description", _fTblHdr, brCol, new RectangleF(10, 0, w * 0.45f, colHdrH), sfL);
                g.DrawString("Avg %",       _fTblHdr, brCol, new RectangleF(w * 0.45f, 0, w * 0.22f, colHdrH), sfR);
                g.DrawString("Amount",      _fTblHdr, brCol, new RectangleF(w * 0.67f, 0, w * 0.31f - 4, colHdrH), sfR);
                g.DrawLine(bp, 0, colHdrH - 1, w, colHdrH - 1);
            };
            // Column positions are proportional to width, so a resize must trigger a full repaint.
            colHdr.Resize += (s, e) => colHdr.Invalidate();

            // ---- データ行（折り返しなし、スクロール可）----
            var rowsPnl = new DoubleBufferedPanel
            {
                Dock = DockStyle.Fill,
                BackColor = AppTheme.BgCard,
                AutoScroll = true,
            };
            // 全行の高さを事前に積算（スクロール有効化のため）
            rowsPnl.AutoScrollMinSize = new Size(0, tableContentH);

            rowsPnl.Paint += (s, e) =>
            {
                var g = e.Graphics;
                int pnlW = rowsPnl.ClientSize.Width;
                // AutoScrollPosition.Y is zero or negative, so negating it gives the scrolled
                // distance.
                int vpos = -rowsPnl.AutoScrollPosition.Y;   // 現在のスクロール量（上端 = 0）

                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                using var sfL = new StringFormat { Alignment = StringAlignment.Near,  LineAlignment = StringAlignment.Center, Trimming = StringTrimming.Word, FormatFlags = StringFormatFlags.NoWrap };
                using var sfR = new StringFormat { Alignment = StringAlignment.Far,   LineAlignment = StringAlignment.Center };
                using var bpRow = new Pen(AppTheme.GridBorder, 1f);

                // vcalc is the row's top in content coordinates; ri counts every row, including
                // skipped ones, so zebra striping stays fixed while scrolling.
                int vcalc = 0;
                int ri = 0;  // ゼブラ用カウンタ

                foreach (var row in summRows)
                {
                    var (name, pct, amt, bar, color) = row;
                    int rh    = RowHeightForStyle(bar);
                    int ryTop = vcalc - vpos;

                    // Rows wholly above or below the visible area are skipped but still advance
                    // vcalc and ri.
                    if (ryTop + rh <= 0)           { vcalc += rh; ri++; continue; }
                    if (ryTop >= rowsPnl.ClientSize.Height) { vcalc += rh; ri++; continue; }

                    // 背景
                    bool isCatHeader = (bar == 3); // カテゴリヘッダー行
                    // Background per style: bar 2 light blue, bar 1 alternate shade, bar 3 card
                    // color, and other rows alternate by ri.
                    using var bgBr = new SolidBrush(bar == 2 ? Color.FromArgb(235, 243, 252)
                                                   : bar == 1 ? AppTheme.GridAltRow
                                                   : isCatHeader ? AppTheme.BgCard  // カテゴリはカード同色
                                                   : ri % 2 == 0 ? AppTheme.BgCard : AppTheme.GridAltRow);
                    g.FillRectangle(bgBr, 0, ryTop, pnlW, rh);

                    // 経費行：左端にアクセントカラーのバー
                    if (bar == 0 && !isCatHeader)
                    {
                        using var bAcc = new SolidBrush(Color.FromArgb(60, color));
                        g.FillRectangle(bAcc, 0, ryTop + 4, 3, rh - 8);
                    }

                    // Subtotal, Total and the bid highlight row use bold; all others use the cell
                    // font.
                    var fRow = (bar == 1 || bar == 2) ? _fTblBold : _fTblCell;
                    var fgC  = bar == 2 ? AppTheme.Blue
                              : bar == 1 ? AppTheme.TextDark
                              : isCatHeader ? AppTheme.TextLight   // カテゴリは薄色
                              : AppTheme.TextMedium;
                    // The amount color follows the row's own color only for plain rows; styled
                    // rows use fixed theme colors.
                    var cC   = bar == 2 ? AppTheme.Blue
                              : bar == 1 ? AppTheme.TextDark
                              : isCatHeader ? AppTheme.TextLight
                              : color;

                    using var brFg  = new SolidBrush(fgC);
                    using var brCol = new SolidBrush(cC);
                    using var brPct = new SolidBrush(AppTheme.TextLight);

                    g.DrawString(name, fRow, brFg,  new RectangleF(10, ryTop, pnlW * 0.44f, rh), sfL);
                    // The percent shows only on plain rows with a positive value, so zero-percent
                    // adjustments leave the cell empty.
                    if (bar == 0 && pct > 0)
                    {
                        g.DrawString($"{pct:N2}%", _fTblCell, brPct,
                            new RectangleF(pnlW * 0.44f, ryTop, pnlW * 0.23f, rh), sfR);
                    }
                    // A zero amount shows as a dash, except on the category header.
                    string disp = isCatHeader ? "0"
                                : amt == 0 ? "-" : FmtMoney(amt);
                    g.DrawString(disp, fRow, brCol,
                        new RectangleF(pnlW * 0.67f, ryTop, pnlW * 0.31f - 4, rh), sfR);

                    // The separator sits on the row's last pixel line so the next row starts just
                    // below it.
                    g.DrawLine(bpRow, 0, ryTop + rh - 1, pnlW, ryTop + rh - 1);

                    vcalc += rh;
                    ri++;
                }
            };

            // The Fill panel is added first and the header last, so docking puts hdr at the top,
            // colHdr beneath it and rowsPnl in the remaining space; reordering these adds changes
            // the stacking.
            card.Controls.Add(rowsPnl);
            card.Controls.Add(colHdr);
            card.Controls.Add(hdr);

            return card;
        }
    }
}
