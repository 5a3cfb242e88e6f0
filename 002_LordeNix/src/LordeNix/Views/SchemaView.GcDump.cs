/*
 * Builds a plain-text diagnostic report of the General Conditions data for one bid, so the values
 * it computes can be compared with another display of the same bid. One open connection runs a
 * sequence of queries: the raw settings rows, the raw item columns, the labor classes the items
 * reference, and then a single query that recomputes per-item labor, expense and total amounts.
 * Each section appends to one StringBuilder. Failures are written into the report as text rather
 * than thrown, so a partial dump is still returned to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Dapper;

namespace LordeNix.Views
{
    /// <summary>
    /// Diagnostic tool: dumps General Conditions data for the current bid
    /// so we can compare against RenvaLin's own display values.
    /// </summary>
    public partial class SchemaView : BaseView
    {
        /// <summary>
        /// Returns the whole report as one string. Sections appear in a fixed order, and a failure
        /// inside the calculated-totals section is caught locally, so the raw sections above it
        /// stay in the output. Any other exception ends the dump early and appends its message and
        /// stack trace.
        /// </summary>
        private async Task<string> DumpGCCalculationAsync(string bidUid)
        {
            // Header lines go in before the try, so even a failed connection still yields a report
            // that names the bid, the database and the time of the run.
            var sb = new StringBuilder();
            sb.AppendLine("==================================================================");
            sb.AppendLine($"GC DATA DUMP  -  BidUid: {bidUid}");
            sb.AppendLine($"Database: {_db.CurrentDatabase}   Time: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine("==================================================================");

            try
            {
                // The connection is disposed when the try block ends. Every query below shares it,
                // including the nested diagnostic ones.
                using var conn = await _db.OpenConnectionAsync();

                // -- GCSettings ----------------------------------------------
                sb.AppendLine("\n-- GCSettings (raw) ----------------------------------------------");
                // Pulls every column of every settings row for the bid. The calculation query
                // later reads only the TOP 1 settings row per item, so any extra rows listed here
                // are ignored by that math.
                var gsRows = (await conn.QueryAsync<dynamic>(
                    "SELECT * FROM dbo.GCSettings WHERE BidUid = @bidUid",
                    new { bidUid })).ToList();
                // The row count comes first so a bid with zero settings rows, or with duplicates,
                // stands out before the row dumps.
                sb.AppendLine($"Row count: {gsRows.Count}  (>1 means multiple rows  -  potential row-multiply bug)");
                foreach (var row in gsRows)
                    sb.AppendLine(DumpRow(row));

                // -- BidGCItem key fields (raw) ------------------------------
                sb.AppendLine("\n-- BidGCItem (raw columns relevant to calculation) ----------------");
                // Raw item columns are listed with recurring items first (IsReoccurring DESC) and
                // then by item Order. These are the unadjusted inputs that feed the computed
                // amounts in the later section.
                var gcItems = (await conn.QueryAsync<dynamic>(@"
                SELECT
                    gi.Uid, gi.IsReoccurring,
                    gi.Description,
                    gi.[Order],
                    gi.QtyAmount,
                    gi.LaborQty,
                    gi.LaborDurationUOM,
                    gi.LaborHoursPer,
                    gi.GCLaborCalculationMethod,
                    gi.GCExpenseCalculationMethod,
                    gi.LaborClassUid,
                    gi.MaterialPrice,    gi.EquipmentPrice,    gi.SubsPrice,    gi.OtherPrice,
                    gi.NonReocMaterialPrice, gi.NonReocEquipmentPrice, gi.NonReocSubsPrice, gi.NonReocOtherPrice,
                    gi.NonReocurringValueLaborAmount,
                    gi.NonReocurringLaborPercent,
                    gi.NonReocurringLaborDays,
                    gi.SectionUid,
                    gi.GroupUid,
                    gi.ExpenseUOMUid,
                    gi.ExpenseDurationUOM,
                    gi.GCExpenseCalculationMethod AS ExpenseMethod
                FROM dbo.BidGCItem gi
                WHERE gi.BidUid = @bidUid
                ORDER BY gi.IsReoccurring DESC, gi.[Order]",
                    new { bidUid })).ToList();

                // The total counts every returned row, including rows whose IsReoccurring is NULL.
                sb.AppendLine($"Total GC items: {gcItems.Count}");
                // Casting a NULL IsReoccurring to bool throws, and the catch returns false in both
                // lambdas. Such rows are counted in neither group, so Recurring plus Non-Recurring
                // can be less than the total above.
                sb.AppendLine($"Recurring: {gcItems.Count(i => { try { return (bool)i.IsReoccurring; } catch { return false; } })}  |  Non-Recurring: {gcItems.Count(i => { try { return !(bool)i.IsReoccurring; } catch { return false; } })}");
                sb.AppendLine();
                foreach (var row in gcItems)
                    sb.AppendLine(DumpRow(row));

                // -- Labor classes -------------------------------------------
                sb.AppendLine("\n-- Labor Classes used in this bid ---------------------------------");
                // Lists each distinct labor class used by the bid's items. The name is taken from
                // the bid-level class first, then the master class, else 'NOT FOUND'. TopRate is
                // the RegularTimeVal of the lowest-Order rate row, or 0 if there are none.
                // RateRowCount shows how many rate rows that choice was made from.
                var classRows = await conn.QueryAsync<dynamic>(@"
                SELECT DISTINCT
                    gi.LaborClassUid,
                    ISNULL(blc.Name, ISNULL(mlc.Name, 'NOT FOUND')) AS ClassName,
                    ISNULL(
                        (SELECT TOP 1 li.RegularTimeVal FROM dbo.BidLaborClassItem li
                         WHERE li.LaborClassUid = gi.LaborClassUid ORDER BY li.[Order]),
                        0) AS TopRate,
                    (SELECT COUNT(*) FROM dbo.BidLaborClassItem li
                     WHERE li.LaborClassUid = gi.LaborClassUid) AS RateRowCount
                FROM dbo.BidGCItem gi
                LEFT JOIN dbo.BidLaborClass blc ON blc.Uid = gi.LaborClassUid
                LEFT JOIN dbo.MasterLaborClass mlc ON mlc.Uid = gi.LaborClassUid
                WHERE gi.BidUid = @bidUid AND gi.LaborClassUid IS NOT NULL",
                    new { bidUid });

                // Rows with a NULL LaborClassUid are filtered out by the query, so items without a
                // class never appear in this section.
                foreach (var row in classRows)
                    sb.AppendLine(DumpRow(row));

                // -- Live calculation using actual GCItemsForBid query ---------
                sb.AppendLine("\n-- Our Calculated Totals (GCItemsForBid query) ---------------------");
                // This inner try keeps a failure of the large calculation query from discarding
                // the raw sections already written. Its error is reported on one line, with no
                // stack trace.
                try
                {
                                        // Each item's amounts are computed in SQL. The Code column
                                        // uses the trimmed section code, or the trimmed
                                        // condition-group caption when the code is blank, or NULL
                                        // when both are blank. For recurring labor, LaborQty is
                                        // multiplied by a duration factor chosen by
                                        // LaborDurationUOM, then by hours per unit and the hourly
                                        // rate. Example with WK, WorkDuration 5: 5 × 4.3 = 21.5,
                                        // and 2 × 21.5 × 40 h × 50 = 86,000. With Day and WorkWeek
                                        // 0, the work week falls back to 5, giving 5 × 5 × 4.3 =
                                        // 107.5. Non-recurring labor is simply LaborQty ×
                                        // NonReocurringValueLaborAmount, so 3 × 200 = 600.
                                        var calcRows = await conn.QueryAsync<dynamic>(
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
                     FROM dbo.GCSettings gs0 WHERE gs0.BidUid=gi.BidUid) gs
        OUTER APPLY (SELECT ISNULL(SUM(c.Cost),0) AS LaborAmt
                     FROM dbo.BidGCItemCategoryCost c WHERE c.ItemUid=gi.Uid) cc
        WHERE gi.BidUid = @bidUid
        ORDER BY CASE WHEN gi.IsReoccurring=1 THEN 0 ELSE 1 END,
                 ISNULL(grp.GroupOrder,999), ISNULL(gi.[Order],999)",
                                        new { bidUid });

                    // The query result is materialized once so it can be filtered twice and then
                    // enumerated again for the per-item lines.
                    var rows = calcRows.ToList();

                    // Like the counts above, rows whose IsReoccurring can't be cast to bool land
                    // in neither list. They are left out of both summary lines but still get a
                    // per-item line below.
                    var recRows    = rows.Where(r => { try { return (bool)r.IsReoccurring; } catch { return false; } }).ToList();
                    var nonRecRows = rows.Where(r => { try { return !(bool)r.IsReoccurring; } catch { return false; } }).ToList();

                    // The summary shows labor, material, equipment and other, but Total also
                    // includes the subs amount (SAmt). The four shown parts can therefore add up
                    // to less than Total by the subs share.
                    sb.AppendLine($"RECURRING   -  Labor: {SumColumn(recRows,"LAmt"):N2}  Mat: {SumColumn(recRows,"MAmt"):N2}  Equip: {SumColumn(recRows,"EAmt"):N2}  Other: {SumColumn(recRows,"OAmt"):N2}  Total: {SumColumn(recRows,"Total"):N2}");
                    // The non-recurring summary is built the same way from the non-recurring rows.
                    // Their amounts are plain LaborQty × unit value, with no duration factor.
                    sb.AppendLine($"NON-RECUR   -  Labor: {SumColumn(nonRecRows,"LAmt"):N2}  Mat: {SumColumn(nonRecRows,"MAmt"):N2}  Equip: {SumColumn(nonRecRows,"EAmt"):N2}  Other: {SumColumn(nonRecRows,"OAmt"):N2}  Total: {SumColumn(nonRecRows,"Total"):N2}");

                    // The legend explains the tag that the per-item lines add to recurring items
                    // that have expense amounts.
                    sb.AppendLine("\nPer-item breakdown (Exp M5/UOM = recurring Method=5 duration multiplier applied):");

                    // Show WorkDuration/WorkWeek/Mobilization from GCSettings for diagnostics
                    try {
                        // Reads the duration settings again in a shape that is easier to read than
                        // the raw dump. A zero or NULL WorkWeek shows as 5, matching the fallback
                        // the calculation uses. Only WorkDuration and WorkWeek are printed, though
                        // mobilization, close-out and their sum are also selected.
                        var gsDiag = await conn.QueryAsync<dynamic>(
                            @"SELECT TOP 1
        ISNULL(gs.Mobilication,     0) AS Mobilization,
        ISNULL(gs.WorkDuration,     0) AS WorkDuration,
        ISNULL(gs.CloseOutDuration, 0) AS CloseOut,
        ISNULL(NULLIF(gs.WorkWeek,  0), 5) AS WorkWeek,
        ISNULL(gs.Mobilication,0) + ISNULL(gs.WorkDuration,0)
            + ISNULL(gs.CloseOutDuration,0) AS TotalDuration
        FROM dbo.GCSettings gs WHERE gs.BidUid = @bidUid",
                            new { bidUid });
                        // With no settings row the line is skipped. Any query error is swallowed
                        // by the empty catch below, so the diagnostic line is simply absent.
                        var gsRow = gsDiag.FirstOrDefault();
                        if (gsRow != null) {
                            sb.AppendLine($"  [GCSettings] WorkDuration={gsRow.WorkDuration}mo  WorkWeek={gsRow.WorkWeek}d/wk");
                        }
                    } catch {}
                    // The per-item loop prints one line per calculated row, in the query's order:
                    // recurring first, then group order, then item order, with missing orders
                    // treated as 999 so they sort last.
                    sb.AppendLine();
                    foreach (var row in rows)
                    {
                        // The per-row try means one row that can't be formatted only produces an
                        // error line naming its Item. The remaining rows still print.
                        try {
                        // A NULL IsReoccurring throws here, so that row is reported through the
                        // per-row catch instead of being printed.
                        bool isRec = (bool)row.IsReoccurring;
                        // Convert.ToDecimal turns a NULL column value into 0, so a missing amount
                        // prints as 0.00 instead of failing.
                        decimal mAmt = Convert.ToDecimal(row.MAmt);
                        decimal eAmt = Convert.ToDecimal(row.EAmt);
                        decimal oAmt = Convert.ToDecimal(row.OAmt);
                        string uomNote = "";
                        if (isRec)
                        {
                            // Both values default to 0 and stay 0 if a column is missing or not
                            // convertible. An unreadable duration unit is then shown as "Day".
                            int expMethod = 0, expDurUOM = 0;
                            // Dapper's dynamic rows can be cast to IDictionary<string, object>, so
                            // the columns are looked up by name.
                            try { expMethod = Convert.ToInt32(((IDictionary<string,object>)row)["ExpMethod"]); } catch {}
                            try { expDurUOM = Convert.ToInt32(((IDictionary<string,object>)row)["ExpDurUOM"]); } catch {}
                            // The tag is only added when material, equipment or other amounts are
                            // nonzero. Subs is not part of this check and is not printed on the
                            // line, though it is counted in Tot.
                            if (mAmt + eAmt + oAmt != 0)
                                uomNote = $"  [Exp M{expMethod}/{new[]{"Day","WK","MO","Yr"}[Math.Min(expDurUOM,3)]}]";
                        }
                        // Item is left-aligned in 35 characters and the amounts are right-aligned
                        // N2 fields, so the columns line up across rows. Non-recurring items never
                        // carry the M/UOM tag.
                        sb.AppendLine($"  [{(isRec?"R":"NR")}] {row.Item,-35} L:{Convert.ToDecimal(row.LAmt),10:N2}  M:{mAmt,9:N2}  E:{eAmt,9:N2}  O:{oAmt,9:N2}  Tot:{Convert.ToDecimal(row.Total),10:N2}{uomNote}");
                        } catch (Exception ex) { sb.AppendLine($"  ERROR in row {row.Item}: {ex.Message}"); }
                    }
                }
                catch (Exception ex)
                {
                    // Only the message is recorded. Control then continues to the return, so the
                    // raw sections and any per-item lines already written are kept.
                    sb.AppendLine($"ERROR running GCItemsForBid: {ex.Message}");
                }
            }
            catch (Exception ex)
            {
                // This catch also covers a failed connection open. Then only the header and this
                // error appear in the report.
                sb.AppendLine($"ERROR: {ex.Message}");
                sb.AppendLine(ex.StackTrace);
            }

            // The caller always receives the accumulated text. Errors caught above appear inside
            // it rather than being thrown to the caller.
            return sb.ToString();
        }
    }
}
