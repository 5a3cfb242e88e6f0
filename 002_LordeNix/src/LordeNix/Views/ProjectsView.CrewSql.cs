using Microsoft.Data.SqlClient;
using Dapper;
using DocumentFormat.OpenXml.Drawing.Diagrams;

namespace LordeNix.Views
{
    public partial class ProjectsView : BaseView
    {
        // -----------------------------------------------------------------------
        // SQL helpers for Crew Efficiency
        // -----------------------------------------------------------------------

        // Loads the bid-specific labour rates from BidLaborClass + BidLaborClassItem.
        // BidLaborClassItem holds the Base Labor Rate with RegularTimeVal,
        // OverTimeVal and DoubleTimeVal, plus the burden rate (ItemType 2),
        // for each class + region combination of this bid.
        private const string SQL_CrewRates = @"
        SELECT
            blc.Uid               AS ClassUid,
            blc.Name              AS ClassName,
            blc.[Order]           AS ClassOrder,
            blc.IsOverTimeEnabled AS OTEnabled,
            ISNULL(lr.Uid,  '00000000-0000-0000-0000-000000000000') AS RegionUid,
            ISNULL(lr.Name, '')   AS Region,
            ISNULL(lr.[Order],999) AS RegionOrder,
            ISNULL(base_r.RegularTimeVal, 0) AS RTRate,
            ISNULL(base_r.OverTimeVal,    0) AS OTRate,
            ISNULL(base_r.DoubleTimeVal,  0) AS DTRate,
            ISNULL(burden_r.Rate,         0) AS BurdenRate
        FROM dbo.BidLaborClass blc
        LEFT JOIN dbo.BidLaborClassItem base_r
               ON base_r.LaborClassUid = blc.Uid
              AND base_r.ItemName      = 'Base Labor Rate'
        LEFT JOIN dbo.LaborRegions lr ON lr.Uid = base_r.LaborRegionUid
        OUTER APPLY (
            SELECT TOP 1 Rate
            FROM   dbo.BidLaborClassItem
            WHERE  LaborClassUid = blc.Uid
              AND  ItemType      = 2
              AND  (base_r.LaborRegionUid IS NULL OR LaborRegionUid = base_r.LaborRegionUid)
            ORDER BY [Order]
        ) burden_r
        WHERE blc.BidUid = @bidUid
        ORDER BY ISNULL(lr.[Order],999), blc.[Order]";

        // Sums labor days per LaborClassUid from two sources:
        //
        // BID ITEMS — one of two paths, depending on subtract conditions:
        //   No subtract conditions: ConditionItem.LaborEstimate (already in days), shared over
        //   the item's BidItemLaborRows by their Crew × HrsPerDay (equally when that is 0)
        //   Subtract conditions present: Crew × HrsPerDay / 8 per BidItemLaborRow
        //
        // GC ITEMS — all items with a real labour class, times QtyAmount:
        //   Recurring (GCLaborCalculationMethod=1):
        //     LaborDurationUOM=1: LaborQty × LaborHoursPer × WorkDuration × 4.3 / 8.0
        //     LaborDurationUOM=0: LaborQty × LaborHoursPer × WorkDuration × DaysPerWeek × 4.3 / 8.0
        //     where DaysPerWeek = WorkWeek, defaulting to 5 if 0/null
        //   Non-recurring days (GCLaborCalculationMethod=3):
        //     LaborQty × NonReocurringLaborDays
        private const string SQL_CrewDays = @"
        WITH GCSet AS (
            SELECT WorkDuration,
                   ISNULL(NULLIF(WorkWeek, 0), 5) AS DaysPerWeek
            FROM dbo.GCSettings WHERE BidUid = @bidUid
        ),
        -- Detect bid type: subtract conditions present → use BILR path
        HasSubtract AS (
            SELECT CASE WHEN COUNT(*) > 0 THEN 1 ELSE 0 END AS Flag
            FROM dbo.Condition
            WHERE BidUid = @bidUid AND IsSubtractQuantityFromParent = 1
        ),
        -- Path A: ConditionItem.LaborEstimate (pre-computed by RenvaLin at takeoff)
        -- Used when bid has NO subtract conditions
        CIRows AS (
            SELECT r.LaborClassUid,
                   SUM(ci.LaborEstimate * CASE WHEN rt.CrewHrs > 0 THEN r.Crew * r.HrsPerDay / rt.CrewHrs ELSE 1.0 / rt.Cnt END) AS Days
            FROM dbo.ConditionItem ci
            JOIN dbo.BidItem bi        ON bi.Uid  = ci.BidItemUid AND bi.BidUid = @bidUid
            JOIN dbo.BidItemLaborRow r ON r.ItemUid = bi.Uid
            JOIN (SELECT ItemUid, SUM(Crew * HrsPerDay) AS CrewHrs, COUNT(*) AS Cnt
                  FROM dbo.BidItemLaborRow GROUP BY ItemUid) rt ON rt.ItemUid = bi.Uid
            CROSS JOIN HasSubtract hs
            WHERE hs.Flag = 0
              AND ci.LaborEstimate > 0
            GROUP BY r.LaborClassUid
        ),
        -- Path B: Crew × HrsPerDay / 8 per BILR row
        -- Used when bid HAS subtract conditions (door/window openings present)
        BILRRows AS (
            SELECT r.LaborClassUid,
                   SUM(r.Crew * r.HrsPerDay / 8.0) AS Days
            FROM dbo.BidItemLaborRow r
            JOIN dbo.BidItem bi ON bi.Uid = r.ItemUid AND bi.BidUid = @bidUid
            CROSS JOIN HasSubtract hs
            WHERE hs.Flag = 1
            GROUP BY r.LaborClassUid
        ),
        BidRows AS (
            SELECT LaborClassUid, Days FROM CIRows
            UNION ALL
            SELECT LaborClassUid, Days FROM BILRRows
        ),
        -- GC item labour - same formula for both paths
        -- Recurring method 1: LaborQty × LaborHoursPer × duration / 8
        -- Non-recurring method 3: LaborQty × NonReocurringLaborDays
        GCRows AS (
            SELECT gi.LaborClassUid,
                   SUM(gi.QtyAmount * CASE
                       WHEN gi.IsReoccurring = 1 AND gi.GCLaborCalculationMethod = 1
                            AND gi.LaborHoursPer > 0 THEN
                           CASE gi.LaborDurationUOM
                               WHEN 1 THEN gi.LaborQty * gi.LaborHoursPer * gs.WorkDuration * 4.3 / 8.0
                               WHEN 0 THEN gi.LaborQty * gi.LaborHoursPer * gs.WorkDuration * gs.DaysPerWeek * 4.3 / 8.0
                               ELSE 0 END
                       WHEN gi.IsReoccurring = 0 AND gi.GCLaborCalculationMethod = 3 THEN
                           gi.LaborQty * gi.NonReocurringLaborDays
                       ELSE 0 END) AS Days
            FROM dbo.BidGCItem gi CROSS JOIN GCSet gs
            WHERE gi.BidUid = @bidUid
              AND gi.LaborClassUid != '00000000-0000-0000-0000-000000000000'
            GROUP BY gi.LaborClassUid
        )
        SELECT ISNULL(b.LaborClassUid, g.LaborClassUid) AS LaborClassUid,
               ISNULL(b.Days, 0) + ISNULL(g.Days, 0)   AS TotalDays
        FROM      BidRows b
        FULL JOIN GCRows  g ON g.LaborClassUid = b.LaborClassUid
        WHERE ISNULL(b.Days, 0) + ISNULL(g.Days, 0) > 0";
    }
}
