/*
 * Loads a bid's General Conditions items from SQL Server with Dapper and rebuilds a WinForms panel
 * showing them. Every money figure is computed inside the items query, so the C# side only reads
 * settings, splits rows and hands them to the layout builders. A settings query runs first on the
 * same connection. It supplies the duration label and the workDuration/workWeek values passed to
 * BuildGCTotals. The rows are split into recurring and non-recurring lists and rendered as a
 * totals block, then the two sections, with spacers between them. The column helpers place a
 * fixed-width grid in which a single zero-width column stretches to fill what the panel has left.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using LordeNix.Helpers;
using LordeNix.Theme;
using Dapper;
using Microsoft.Data.SqlClient;

namespace LordeNix.Views
{
    public partial class ProjectsView : BaseView
    {
        // ── LoadGCTabAsync ------------------------------------------------------
        private async Task LoadGCTabAsync(Panel panel, Guid bidUid,
                                           Label? durationLbl = null)
        {
            while (panel.Controls.Count > 0) panel.Controls[0].Dispose();
            // Any failure not caught by the two inner handlers ends up in the catch at the bottom.
            // That catch replaces the whole panel content with one error control.
            try
            {
                // The connection is disposed when the method exits. It serves both the settings
                // query and the items query.
                using var conn = await _db.OpenConnectionAsync();

                // Load settings for duration display + formulas
                decimal workDuration = 7m, workWeek = 5m;
                // A settings failure is reported separately and stops the method before the items
                // query runs, so the panel never mixes partial data with the error.
                try
                {
                    // When the bid has no GCSettings row, FirstOrDefault yields null and the
                    // defaults of 7 and 5 stay. A WorkWeek of zero or NULL is already turned into
                    // 5 here by NULLIF/ISNULL.
                    var sRow = (await conn.QueryAsync(
                        @"SELECT TOP 1
        ISNULL(gs.Mobilication,     0) AS Mobilization,
        ISNULL(gs.WorkDuration,     0) AS WorkDuration,
        ISNULL(gs.CloseOutDuration, 0) AS CloseOut,
        ISNULL(NULLIF(gs.WorkWeek,  0), 5) AS WorkWeek,
        ISNULL(gs.Mobilication,0) + ISNULL(gs.WorkDuration,0)
            + ISNULL(gs.CloseOutDuration,0) AS TotalDuration
        FROM dbo.GCSettings gs WHERE gs.BidUid = @bidUid",
                        new { bidUid })).FirstOrDefault();
                    // Only a found settings row overrides the defaults. An empty result keeps
                    // workDuration at 7 even though the items query would then use a WorkDuration
                    // of 0.
                    if (sRow != null)
                    {
                        // The dynamic values are cast through double into decimal, and the ?? 0 is
                        // a second guard beside the SQL ISNULLs. For example, Mobilization 1 +
                        // WorkDuration 10 + CloseOut 0.5 gives a TotalDuration of 11.5.
                        double td = (double)(sRow.TotalDuration ?? 0);
                        double ww = (double)(sRow.WorkWeek ?? 0);
                        // The value shown and passed on is the sum of mobilization, work and
                        // close-out, not WorkDuration alone. The items query uses only
                        // WorkDuration.
                        workDuration = (decimal)td;
                        // A zero or negative week length falls back to 5, matching the SQL
                        // default.
                        workWeek     = (decimal)(ww > 0 ? ww : 5);
                    }
                }
                catch (Exception sex)
                {
                    // The panel was emptied at the top of the method, so this error becomes its
                    // only child.
                    panel.Controls.Add(ViewHelper.CreateError("GC settings error:\n" + sex.Message));
                    // Returning here skips SuspendLayout, so there is no layout suspension to
                    // balance.
                    return;
                }

                // The label is optional. When it is given, it is updated before the slower items
                // query runs.
                if (durationLbl != null)
                {
                    // The format drops trailing zeros, so 11.5 shows as "Bid Duration Months:
                    // 11.5" and 12.0 as "Bid Duration Months: 12".
                    string txt = $"Bid Duration Months: {workDuration:0.##}  ";
                    // When the call arrives off the label's owning thread, the text update is
                    // marshalled onto that thread with Invoke.
                    if (durationLbl.InvokeRequired) durationLbl.Invoke(() => durationLbl.Text = txt);
                    else durationLbl.Text = txt;
                }

                // DurQty is LaborQty times a multiplier chosen by LaborDurationUOM. Day (0) is
                // WorkDuration×WorkWeek×4.3, WK (1) is WorkDuration×4.3, MO (2) is WorkDuration
                // and Year (3) is WorkDuration/12; any other value uses the WK rule. For example,
                // LaborQty 1, UOM 1 and WorkDuration 5 give 21.5 shown as WK.
                IEnumerable<dynamic> rows;
                // For a recurring row, LAmt is DurQty × LaborHoursPer × HourlyRate, so 21.5 × 40 ×
                // 50 = 43,000. A non-recurring row uses LaborQty × NonReocurringValueLaborAmount
                // instead. Each expense amount is LaborQty × price, and for recurring rows with
                // expense method 5 it is also multiplied by the same ladder keyed on
                // ExpenseDurationUOM. Total repeats all five expressions, so a change to one
                // formula must be made in both places. HourlyRate is the first BidLaborClassItem
                // RegularTimeVal by Order, or 0. Rows come recurring first, then by group order
                // and item order, with missing orders sorting as 999.
                try
                {
                    // All IsReoccurring=True items go in Recurring section.
                    rows = await conn.QueryAsync<dynamic>(
                        @"SELECT
        gi.Uid,
        gi.IsReoccurring,
        ISNULL(grp.GroupName,  'Items') AS GroupName,
        ISNULL(grp.GroupOrder, 999)     AS GroupOrder,
        ISNULL(gi.[Order],     999)     AS ItemOrder,
        gi.GCLaborCalculationMethod     AS CalcMethod,
        gi.GCExpenseCalculationMethod   AS ExpMethod,
        gi.ExpenseDurationUOM           AS ExpDurUOM,
        -- Section code: BidFormatSection first, fall back to BidConditionGroup
        ISNULL(NULLIF(LTRIM(RTRIM(ISNULL(bfs.SectionCode,''))), ''),
               NULLIF(LTRIM(RTRIM(ISNULL(bcg.SectionCaption,''))), '')) AS Code,
        ISNULL(gi.Description, '')      AS Item,
        ISNULL(gi.LaborQty, 0)            AS Qty,   -- RenvaLin uses LaborQty for ALL items
        ISNULL(uom.UOMName,   '')       AS UOM,
        -- Computed effective duration (RenvaLin shows 21.50 WK not raw 1)
        ISNULL(gi.LaborQty, 0)
          * CASE gi.LaborDurationUOM
              WHEN 0 THEN ISNULL(gs.WorkDuration,0) * ISNULL(NULLIF(gs.WorkWeek,0),5) * 4.3
              WHEN 1 THEN ISNULL(gs.WorkDuration,0) * 4.3
              WHEN 2 THEN ISNULL(gs.WorkDuration,0)
              WHEN 3 THEN ISNULL(gs.WorkDuration,0) / 12.0
              ELSE         ISNULL(gs.WorkDuration,0) * 4.3
            END                         AS DurQty,
        CASE gi.LaborDurationUOM
            WHEN 0 THEN 'Day' WHEN 1 THEN 'WK'
            WHEN 2 THEN 'MO'  WHEN 3 THEN 'Year' ELSE '' END AS DurUOM,
        ISNULL(gi.LaborHoursPer, 0)     AS HrsPerUOM,
        -- Non-Recurring fields
        ISNULL(gi.NonReocurringValueLaborAmount, 0) AS NRValue,
        ISNULL(gi.NonReocurringLaborPercent,     0) AS NRPctDays,
        ISNULL(gi.NonReocurringLaborDays,        0) AS NRDays,
        ISNULL(lc.LaborClassName, '')   AS LaborClass,
        ISNULL(lc.HourlyRate,     0)    AS Hourly,

        -- ── LABOR AMOUNT ──────────────────────────────────────────────────────
        CASE
          WHEN gi.IsReoccurring = 1
            THEN ISNULL(gi.LaborQty,0)
                 * CASE gi.LaborDurationUOM
                     WHEN 0 THEN ISNULL(gs.WorkDuration,0) * ISNULL(NULLIF(gs.WorkWeek,0),5) * 4.3
                     WHEN 1 THEN ISNULL(gs.WorkDuration,0) * 4.3
                     WHEN 2 THEN ISNULL(gs.WorkDuration,0)
                     WHEN 3 THEN ISNULL(gs.WorkDuration,0) / 12.0
                     ELSE        ISNULL(gs.WorkDuration,0) * 4.3
                   END
                 * ISNULL(gi.LaborHoursPer,0) * ISNULL(lc.HourlyRate,0)
          -- NR: LaborQty × NRValue (NRValue is the dollar amount per unit)
          ELSE ISNULL(gi.LaborQty,0) * ISNULL(gi.NonReocurringValueLaborAmount,0)
        END AS LAmt,

        -- ── EXPENSE UNIT PRICES ───────────────────────────────────────────────
        CASE WHEN gi.IsReoccurring=1 THEN ISNULL(gi.MaterialPrice, 0) ELSE ISNULL(gi.NonReocMaterialPrice, 0) END AS MUnit,
        CASE WHEN gi.IsReoccurring=1 THEN ISNULL(gi.EquipmentPrice,0) ELSE ISNULL(gi.NonReocEquipmentPrice,0) END AS EUnit,
        CASE WHEN gi.IsReoccurring=1 THEN ISNULL(gi.SubsPrice,     0) ELSE ISNULL(gi.NonReocSubsPrice,     0) END AS SUnit,
        CASE WHEN gi.IsReoccurring=1 THEN ISNULL(gi.OtherPrice,    0) ELSE ISNULL(gi.NonReocOtherPrice,    0) END AS OUnit,

        -- ── EXPENSE AMOUNTS ────────────────────────────────────────────────────
        -- Recurring Method=5: apply ExpenseDurationUOM duration multiplier
        --   (same UOM ladder as labor: Day=WorkDuration×WorkWeek×4.3, WK=×4.333, MO=×1, Year=÷12)
        -- Recurring other methods (rare): QtyAmount × UnitPrice flat
        -- Non-Recurring: use NonReoc* price columns, multiplied per GCExpenseCalculationMethod
        CASE WHEN gi.IsReoccurring=1
               THEN ISNULL(gi.LaborQty,0)*ISNULL(gi.MaterialPrice,0)
                    * CASE WHEN gi.GCExpenseCalculationMethod=5
                           THEN CASE gi.ExpenseDurationUOM
                                WHEN 0 THEN gs.WorkDuration * gs.WorkWeek * 4.3
                                WHEN 1 THEN gs.WorkDuration * 4.3
                                WHEN 2 THEN gs.WorkDuration
                                WHEN 3 THEN gs.WorkDuration / 12.0
                                ELSE 1.0 END
                           ELSE 1.0 END
             -- NR: LaborQty × NonReocPrice (LaborQty=0 means item not yet filled in)
             ELSE ISNULL(gi.LaborQty,0)*ISNULL(gi.NonReocMaterialPrice,0) END AS MAmt,

        CASE WHEN gi.IsReoccurring=1
               THEN ISNULL(gi.LaborQty,0)*ISNULL(gi.EquipmentPrice,0)
                    * CASE WHEN gi.GCExpenseCalculationMethod=5
                           THEN CASE gi.ExpenseDurationUOM
                                WHEN 0 THEN gs.WorkDuration * gs.WorkWeek * 4.3
                                WHEN 1 THEN gs.WorkDuration * 4.3
                                WHEN 2 THEN gs.WorkDuration
                                WHEN 3 THEN gs.WorkDuration / 12.0
                                ELSE 1.0 END
                           ELSE 1.0 END
             ELSE ISNULL(gi.LaborQty,0)*ISNULL(gi.NonReocEquipmentPrice,0) END AS EAmt,

        CASE WHEN gi.IsReoccurring=1
               THEN ISNULL(gi.LaborQty,0)*ISNULL(gi.SubsPrice,0)
                    * CASE WHEN gi.GCExpenseCalculationMethod=5
                           THEN CASE gi.ExpenseDurationUOM
                                WHEN 0 THEN gs.WorkDuration * gs.WorkWeek * 4.3
                                WHEN 1 THEN gs.WorkDuration * 4.3
                                WHEN 2 THEN gs.WorkDuration
                                WHEN 3 THEN gs.WorkDuration / 12.0
                                ELSE 1.0 END
                           ELSE 1.0 END
             ELSE ISNULL(gi.LaborQty,0)*ISNULL(gi.NonReocSubsPrice,0) END AS SAmt,

        CASE WHEN gi.IsReoccurring=1
               THEN ISNULL(gi.LaborQty,0)*ISNULL(gi.OtherPrice,0)
                    * CASE WHEN gi.GCExpenseCalculationMethod=5
                           THEN CASE gi.ExpenseDurationUOM
                                WHEN 0 THEN gs.WorkDuration * gs.WorkWeek * 4.3
                                WHEN 1 THEN gs.WorkDuration * 4.3
                                WHEN 2 THEN gs.WorkDuration
                                WHEN 3 THEN gs.WorkDuration / 12.0
                                ELSE 1.0 END
                           ELSE 1.0 END
             ELSE ISNULL(gi.LaborQty,0)*ISNULL(gi.NonReocOtherPrice,0) END AS OAmt,

        -- ── ROW TOTAL = LAmt + MAmt + EAmt + SAmt + OAmt ──────────────────────
        -- LAmt (repeated inline to avoid SQL subquery ref limitations)
        CASE
          WHEN gi.IsReoccurring = 1
            THEN ISNULL(gi.LaborQty,0)
                 * CASE gi.LaborDurationUOM
                     WHEN 0 THEN ISNULL(gs.WorkDuration,0) * ISNULL(NULLIF(gs.WorkWeek,0),5) * 4.3
                     WHEN 1 THEN ISNULL(gs.WorkDuration,0) * 4.3
                     WHEN 2 THEN ISNULL(gs.WorkDuration,0)
                     WHEN 3 THEN ISNULL(gs.WorkDuration,0) / 12.0
                     ELSE        ISNULL(gs.WorkDuration,0) * 4.3
                   END
                 * ISNULL(gi.LaborHoursPer,0) * ISNULL(lc.HourlyRate,0)
          -- NR: LaborQty × NRValue (same as LAmt formula)
          ELSE ISNULL(gi.LaborQty,0)*ISNULL(gi.NonReocurringValueLaborAmount,0)
        END
        -- MAmt inline
        + CASE WHEN gi.IsReoccurring=1
               THEN ISNULL(gi.LaborQty,0)*ISNULL(gi.MaterialPrice,0)
                    * CASE WHEN gi.GCExpenseCalculationMethod=5
                           THEN CASE gi.ExpenseDurationUOM
                                WHEN 0 THEN gs.WorkDuration * gs.WorkWeek * 4.3
                                WHEN 1 THEN gs.WorkDuration * 4.3
                                WHEN 2 THEN gs.WorkDuration
                                WHEN 3 THEN gs.WorkDuration / 12.0
                                ELSE 1.0 END
                           ELSE 1.0 END
             ELSE ISNULL(gi.LaborQty,0)*ISNULL(gi.NonReocMaterialPrice,0) END
        -- EAmt inline
        + CASE WHEN gi.IsReoccurring=1
               THEN ISNULL(gi.LaborQty,0)*ISNULL(gi.EquipmentPrice,0)
                    * CASE WHEN gi.GCExpenseCalculationMethod=5
                           THEN CASE gi.ExpenseDurationUOM
                                WHEN 0 THEN gs.WorkDuration * gs.WorkWeek * 4.3
                                WHEN 1 THEN gs.WorkDuration * 4.3
                                WHEN 2 THEN gs.WorkDuration
                                WHEN 3 THEN gs.WorkDuration / 12.0
                                ELSE 1.0 END
                           ELSE 1.0 END
             ELSE ISNULL(gi.LaborQty,0)*ISNULL(gi.NonReocEquipmentPrice,0) END
        -- SAmt inline
        + CASE WHEN gi.IsReoccurring=1
               THEN ISNULL(gi.LaborQty,0)*ISNULL(gi.SubsPrice,0)
                    * CASE WHEN gi.GCExpenseCalculationMethod=5
                           THEN CASE gi.ExpenseDurationUOM
                                WHEN 0 THEN gs.WorkDuration * gs.WorkWeek * 4.3
                                WHEN 1 THEN gs.WorkDuration * 4.3
                                WHEN 2 THEN gs.WorkDuration
                                WHEN 3 THEN gs.WorkDuration / 12.0
                                ELSE 1.0 END
                           ELSE 1.0 END
             ELSE ISNULL(gi.LaborQty,0)*ISNULL(gi.NonReocSubsPrice,0) END
        -- OAmt inline
        + CASE WHEN gi.IsReoccurring=1
               THEN ISNULL(gi.LaborQty,0)*ISNULL(gi.OtherPrice,0)
                    * CASE WHEN gi.GCExpenseCalculationMethod=5
                           THEN CASE gi.ExpenseDurationUOM
                                WHEN 0 THEN gs.WorkDuration * gs.WorkWeek * 4.3
                                WHEN 1 THEN gs.WorkDuration * 4.3
                                WHEN 2 THEN gs.WorkDuration
                                WHEN 3 THEN gs.WorkDuration / 12.0
                                ELSE 1.0 END
                           ELSE 1.0 END
             ELSE ISNULL(gi.LaborQty,0)*ISNULL(gi.NonReocOtherPrice,0) END
        AS Total

        FROM dbo.BidGCItem gi
        -- Every lookup is OUTER APPLY TOP 1 - zero risk of row multiplication
        OUTER APPLY (SELECT TOP 1 grp0.Name AS GroupName, grp0.[Order] AS GroupOrder
                     FROM dbo.BidGCItemGroup grp0 WHERE grp0.Uid=gi.GroupUid) grp
        OUTER APPLY (SELECT TOP 1 bfs0.Code AS SectionCode
                     FROM dbo.BidFormatSection bfs0 WHERE bfs0.Uid=gi.SectionUid) bfs
        OUTER APPLY (SELECT TOP 1 ISNULL(bcg0.Caption,bcg0.Name) AS SectionCaption
                     FROM dbo.BidConditionGroup bcg0 WHERE bcg0.Uid=gi.SectionUid) bcg
        OUTER APPLY (SELECT TOP 1 uom0.Name AS UOMName
                     FROM dbo.BidGCItemUOM uom0 WHERE uom0.Uid=gi.ExpenseUOMUid) uom
        OUTER APPLY (SELECT TOP 1
                         ISNULL(blc0.Name, ISNULL(mlc0.Name,'')) AS LaborClassName,
                         ISNULL((SELECT TOP 1 li.RegularTimeVal FROM dbo.BidLaborClassItem li
                                 WHERE li.LaborClassUid=gi.LaborClassUid ORDER BY li.[Order]),0) AS HourlyRate
                     FROM (SELECT 1 x) _
                     LEFT JOIN dbo.BidLaborClass blc0 ON blc0.Uid=gi.LaborClassUid
                     LEFT JOIN dbo.MasterLaborClass mlc0 ON mlc0.Uid=gi.LaborClassUid) lc
        OUTER APPLY (SELECT TOP 1
                         ISNULL(gs0.WorkDuration,0) AS WorkDuration,
                         ISNULL(NULLIF(gs0.WorkWeek,0),5) AS WorkWeek
                     FROM (SELECT 1 x) _
                     LEFT JOIN dbo.GCSettings gs0 ON gs0.BidUid=gi.BidUid) gs
        OUTER APPLY (SELECT ISNULL(SUM(c.Cost),0) AS LaborAmt
                     FROM dbo.BidGCItemCategoryCost c WHERE c.ItemUid=gi.Uid) cc
        WHERE gi.BidUid = @bidUid
        ORDER BY CASE WHEN gi.IsReoccurring=1 THEN 0 ELSE 1 END,
                 ISNULL(grp.GroupOrder,999), ISNULL(gi.[Order],999)",
                        new { bidUid });
                }
                catch (Exception qex)
                {
                    while (panel.Controls.Count > 0) panel.Controls[0].Dispose();
                    // The prefix separates query failures from settings failures ("GC settings
                    // error") and from the general handler ("GC error").
                    panel.Controls.Add(ViewHelper.CreateError("GC SQL error:\n" + qex.Message));
                    // Like the settings path, this return happens before SuspendLayout, so there
                    // is nothing to resume.
                    return;
                }

                // Layout is suspended before the old controls are disposed and the many docked
                // controls are added, so the panel lays out once, at the ResumeLayout(true) near
                // the end.
                panel.SuspendLayout();
                while (panel.Controls.Count > 0) panel.Controls[0].Dispose();
                // Materialising once lets both filters and the totals builder work on the same
                // in-memory list and gives a cheap Count.
                var allRows = rows.ToList();

                // An empty bid gets a single message label instead of empty sections.
                if (allRows.Count == 0)
                {
                    panel.Controls.Add(new Label { Text = "No General Condition items for this bid.",
                        Dock = DockStyle.Top, AutoSize = true, Font = _fMeta,
                        ForeColor = AppTheme.TextMedium, Padding = new Padding(8,12,0,0) });
                    // Every return after SuspendLayout must resume layout first, or the panel
                    // would stay suspended.
                    panel.ResumeLayout(true);
                    return;
                }

                // Where() keeps the SQL ordering, so each list stays sorted by group order and
                // then item order. IsReoccurringRow's dynamic result is cast to bool for the
                // filter.
                var recurRows  = allRows.Where(r => (bool)IsReoccurringRow(r)).ToList();
                // The two lists are complementary, so every row lands in exactly one section.
                // BuildGCTotals still receives allRows, not either partition.
                var nonRecRows = allRows.Where(r => !(bool)IsReoccurringRow(r)).ToList();

                // ── Build GC Totals section ──
                BuildGCTotals(panel, allRows, workDuration, workWeek);

                // Spacer 
                panel.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 14,
                    BackColor = AppTheme.BgInset });

                // ── Non-Recurring section ─────────────────────────────────────
                if (nonRecRows.Count > 0)
                    BuildGCSection(panel, "Non-Recurring", nonRecRows, false);

                // Spacer 
                panel.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 14,
                    BackColor = AppTheme.BgInset });

                // ── Recurring section ─────────────────────────────────────────
                if (recurRows.Count > 0)
                    BuildGCSection(panel, "Recurring", recurRows, true);

                // Bottom spacer 
                panel.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 14,
                    BackColor = AppTheme.BgMain });

                // This single layout pass positions every control added since SuspendLayout.
                panel.ResumeLayout(true);
            }
            catch (Exception ex)
            {
                while (panel.Controls.Count > 0) panel.Controls[0].Dispose();
                // The panel is cleared again so that half-built sections are not left beside the
                // error.
                panel.Controls.Add(ViewHelper.CreateError("GC error: " + ex.Message));
                // This balances the SuspendLayout when the exception came after it. When the
                // exception came before it, no layout suspension is pending.
                panel.ResumeLayout(true);
            }
        }

        // RenvaLin GC column definitions 
        private static GcCol[] BuildCols(bool isRecurring) => new[]
        {
            // Col defs: name, fixedW(0=fill), isRight, groupCode
            new GcCol("Code",    72,  false,  0),
            new GcCol("Item",    0,   false,  0),    // fills
            new GcCol("Qty",     38,  true,   0),
            new GcCol("UOM",     38,  false,  0),
            isRecurring ? new GcCol("Qty",  42,  true,  0) : new GcCol("$ Val",   62, true,  0),
            isRecurring ? new GcCol("UOM",  36,  false, 0) : new GcCol("%Days",   44, true,  0),
            isRecurring ? new GcCol("Hrs/U",42,  true,  0) : new GcCol("Days",    44, true,  0),
            new GcCol("Class",   104, false,  1),
            new GcCol("Hourly",  50,  true,   1),
            new GcCol("Amt",     78,  true,   1),
            new GcCol("Unit",    50,  true,   2),
            new GcCol("Amt",     78,  true,   2),
            new GcCol("Unit",    50,  true,   3),
            new GcCol("Amt",     78,  true,   3),
            new GcCol("Unit",    50,  true,   4),
            new GcCol("Amt",     78,  true,   4),
            new GcCol("Unit",    50,  true,   5),
            new GcCol("Amt",     78,  true,   5),
            new GcCol("Total",   102, true,   6),
        };

        /// <summary>
        /// Returns the left edge of column i as the sum of the widths of all columns before it. The
        /// width of the zero-width (fill) column is recomputed from panelW each call.
        /// </summary>
        private static int ColX(GcCol[] cols, int i, int panelW)
        {
            // The fill width is panelW minus all fixed widths, floored at 60. The recurring fixed
            // widths total 1114, so a 1400-pixel panel gives 286, while 1000 pixels gives 60 and
            // the grid then runs past the panel edge.
            int fillW = Math.Max(60, panelW - cols.Where(c => c.W > 0).Sum(c => c.W));
            int x = 0;
            // A column with W == 0 contributes fillW and every other column contributes its own W.
            // With panelW 1400 in the recurring grid, column 1 starts at 72 and column 2 at 72 +
            // 286 = 358.
            for (int j = 0; j < i; j++) x += cols[j].W == 0 ? fillW : cols[j].W;
            // For i = 0 the loop never runs, so the first column always starts at 0.
            return x;
        }

        /// <summary>
        /// Uses the same fill rule as ColX, so each column's width ends exactly where ColX places
        /// the next column.
        /// </summary>
        private static int ColW(GcCol[] cols, int i, int panelW)
        {
            // This must stay identical to the computation in ColX. If the two differed, cells
            // would overlap or leave gaps.
            int fillW = Math.Max(60, panelW - cols.Where(c => c.W > 0).Sum(c => c.W));
            // Fixed columns return their own width. The Item column gets fillW, for example 286 at
            // panelW 1400 in the recurring grid.
            return cols[i].W == 0 ? fillW : cols[i].W;
        }
    }
}
