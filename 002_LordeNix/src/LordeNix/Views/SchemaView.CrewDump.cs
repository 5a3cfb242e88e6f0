/*
 * Builds a plain-text diagnostic report of crew man-days for one bid. It runs a series of Dapper
 * queries and turns labor rows, recurring GC items and fixed-day GC items into per-class day
 * totals. It then merges those totals, compares them with the bid's defined labor classes, and
 * samples raw rows for a sanity check. Each numbered section has its own try block, so a failed
 * query writes an ERROR line and the report carries on. Later sections read the lists and
 * dictionaries filled by earlier ones, so the sections must stay in this order.
 */
using Dapper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace LordeNix.Views
{
    public partial class SchemaView : BaseView
    {
        /// <summary>
        /// Returns the whole report as one string. Query failures become text in the report rather
        /// than exceptions for the caller. Any exception that escapes the per-section try blocks is
        /// caught by the outer catch, which appends a FATAL line and the stack trace to whatever
        /// was already written.
        /// </summary>
        public async Task<string> DumpCrewDataAsync(string bidUid)
        {
            var sb = new StringBuilder();
            // The header is written before any database work, so even a failed connection still
            // returns a labelled report.
            sb.AppendLine(new string('=', 70));
            sb.AppendLine($"CREW DATA DUMP  -  BidUid: {bidUid}");
            sb.AppendLine($"Database: {_db.CurrentDatabase}   Time: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine(new string('=', 70));

            try
            {
                // This connection serves sections 1 to 9 and is disposed when the outer try block
                // exits. Sections 10 and 11 open their own connection.
                using var conn = await _db.OpenConnectionAsync();

                // ── 1. BID HEADER ─────────────────────────────────────────────
                sb.AppendLine("\n── 1. BID HEADER ────────────────────────────────────────────");
                // Each section catches its own exceptions, so one bad table or column affects only
                // that section's output.
                try
                {
                    var bid = await conn.QueryAsync<dynamic>(@"
                    SELECT b.BidNo, b.BidName, b.Uid AS BidUid,
                           bp.Name AS ProjectName, bp.ProjectNum
                    FROM dbo.Bid b JOIN dbo.BidProject bp ON b.BidProjectUid=bp.Uid
                    WHERE b.Uid=@bidUid", new { bidUid });
                    // Only the first matching row is used. If the bid has no row, or has no
                    // project that satisfies the inner join, nothing is printed under this
                    // heading.
                    var b0 = bid.FirstOrDefault();
                    if (b0 != null)
                        sb.AppendLine($"  Project #{b0.ProjectNum} - {b0.ProjectName}  |  Bid {b0.BidNo + 1}: {b0.BidName}");
                }
                catch (Exception ex) { sb.AppendLine($"  ERROR: {ex.Message}"); }

                // ── 2. GCSettings (WorkDuration in months) ────────────────────
                sb.AppendLine("\n── 2. GCSettings ────────────────────────────────────────────");
                // These defaults stand when GCSettings has no row or its query fails. A
                // WorkDuration of 0 makes every recurring calculation in section 5 equal 0 days.
                double workDuration = 0, workWeek = 5;
                try
                {
                    var gc = await conn.QueryAsync<dynamic>(
                        "SELECT WorkDuration, WorkWeek FROM dbo.GCSettings WHERE BidUid=@bidUid", new { bidUid });
                    var g0 = gc.FirstOrDefault();
                    if (g0 != null)
                    {
                        workDuration = Convert.ToDouble(g0.WorkDuration ?? 0);
                        workWeek = Convert.ToDouble(g0.WorkWeek ?? 0);
                        // A null or non-positive WorkWeek falls back to 5 days per week, so the
                        // day-based formula in section 5 never multiplies by zero or a negative
                        // week.
                        workWeek = workWeek > 0 ? workWeek : 5;  // fallback
                        sb.AppendLine($"  WorkDuration = {workDuration} months   WorkWeek = {workWeek} days/wk");
                        sb.AppendLine($"  4.3 weeks/month constant used by RenvaLin for recurring GC labor");
                    }
                    else sb.AppendLine("  (no GCSettings row for this bid)");
                }
                catch (Exception ex) { sb.AppendLine($"  ERROR: {ex.Message}"); }

                // ── 3. BidLaborClass - all classes for this bid ───────────────
                sb.AppendLine("\n── 3. BidLaborClass (all classes defined for this bid) ──────");
                // Starts as an empty list so that sections 4 to 9 can still build their name maps
                // and comparisons if this query fails. The catch resets it to empty for the same
                // reason.
                var bidClasses = new List<dynamic>();
                try
                {
                    // For each class, the first 'Base Labor Rate' item by Order supplies the three
                    // rates and the region. The first ItemType=2 item supplies the burden rate.
                    // Missing values show as 0 or '(no region)'. Classes with no region sort after
                    // all others because of the 999 fallback, and ties are broken by class Order.
                    var classes = await conn.QueryAsync<dynamic>(@"
                    SELECT blc.Uid, blc.Name, blc.[Order], blc.IsOverTimeEnabled,
                           ISNULL(lr.Name,'(no region)') AS Region,
                           ISNULL(base_r.RegularTimeVal,0) AS RTRate,
                           ISNULL(base_r.OverTimeVal,0)   AS OTRate,
                           ISNULL(base_r.DoubleTimeVal,0) AS DTRate,
                           ISNULL(burden_r.Rate,0)        AS BurdenRate
                    FROM dbo.BidLaborClass blc
                    OUTER APPLY (
                        SELECT TOP 1 RegularTimeVal, OverTimeVal, DoubleTimeVal, LaborRegionUid
                        FROM dbo.BidLaborClassItem
                        WHERE LaborClassUid=blc.Uid AND ItemName='Base Labor Rate'
                        ORDER BY [Order]
                    ) base_r
                    LEFT JOIN dbo.LaborRegions lr ON lr.Uid=base_r.LaborRegionUid
                    OUTER APPLY (
                        SELECT TOP 1 Rate
                        FROM dbo.BidLaborClassItem
                        WHERE LaborClassUid=blc.Uid AND ItemType=2
                        ORDER BY [Order]
                    ) burden_r
                    WHERE blc.BidUid=@bidUid
                    ORDER BY ISNULL(lr.[Order],999), blc.[Order]", new { bidUid });

                    bidClasses = classes.ToList();
                    sb.AppendLine($"  Total classes: {bidClasses.Count}");
                    sb.AppendLine($"  {"#",-3} {"Name",-40} {"Region",-25} {"RT Rate",-10} {"OT Rate",-10} {"DT Rate",-10} {"Burden%",-10} OT?");
                    sb.AppendLine($"  {new string('-', 115)}");
                    int i = 1;
                    // BurdenRate is stored as a fraction and printed as a percent. The cast to
                    // double is needed before multiplying the dynamic value, so 0.35 prints as
                    // 35.00.
                    foreach (var c in bidClasses)
                        sb.AppendLine($"  {i++,-3} {c.Name,-40} {c.Region,-25} {c.RTRate,-10:N2} {c.OTRate,-10:N2} {c.DTRate,-10:N2} {(double)c.BurdenRate * 100,-10:N2} {c.IsOverTimeEnabled}");
                }
                catch (Exception ex) { sb.AppendLine($"  ERROR: {ex.Message}"); bidClasses = new List<dynamic>(); }

                // ── 4. BidItemLaborRow aggregated per class ───────────────────
                sb.AppendLine("\n── 4. BidItemLaborRow - SUM(Crew × HrsPerDay / 8) per class ─");
                // Man-days from BidItemLaborRow, keyed by the lower-cased class Guid string.
                // Sections 7, 9 and 10 read this dictionary, and every other dictionary uses the
                // same key form so that lookups match.
                Dictionary<string, double> bilrDays = new();
                int bilrRows = 0;
                try
                {
                    // Each row contributes Qty × Crew × HrsPerDay / 8. A null or zero Qty counts
                    // as 1. For example, Qty 10, Crew 2 and HrsPerDay 8 give 10×2×8/8 = 20
                    // man-days, while Qty 0 with the same crew gives 2. Rows whose item belongs to
                    // another bid are excluded by the join.
                    var rows = await conn.QueryAsync<dynamic>(@"
                    SELECT r.LaborClassUid,
                           COUNT(*)                                      AS Cnt,
                           SUM(r.Crew)                                   AS TotalCrew,
                           SUM(r.HrsPerDay)                              AS TotalHrsPer,
                           SUM(bi.Qty)                                                        AS TotalQty,
                           SUM(ISNULL(NULLIF(bi.Qty,0),1) * r.Crew * r.HrsPerDay / 8.0)    AS ManDays
                    FROM dbo.BidItemLaborRow r
                    INNER JOIN dbo.BidItem bi ON bi.Uid=r.ItemUid
                    WHERE bi.BidUid=@bidUid
                    GROUP BY r.LaborClassUid
                    ORDER BY ManDays DESC", new { bidUid });

                    var rowList = rows.ToList();
                    // The total number of grouped rows is kept so that section 11 can compare it
                    // with an independent count. It stays 0 if this query fails.
                    bilrRows = rowList.Sum(r => (int)r.Cnt);
                    sb.AppendLine($"  Total rows in BidItemLaborRow for this bid: {bilrRows}");
                    sb.AppendLine($"  Formula: SUM(bi.Qty × r.Crew × r.HrsPerDay / 8)  where HrsPerDay = labor hrs per unit of material");
                    sb.AppendLine($"  {"LaborClassUid",-38} {"ClassName",-40} {"Rows",-6} {"TotCrew",-10} {"TotQty",-12} {"ManDays",-10}");
                    sb.AppendLine($"  {new string('-', 125)}");
                    // Maps a class Uid to its name for display. A labor row whose class is not
                    // defined for this bid is still counted but is shown as 'NOT IN
                    // BidLaborClass'.
                    var classNames = bidClasses.ToDictionary(c => ((Guid)c.Uid).ToString().ToLower(), c => (string)c.Name);
                    foreach (var r in rowList)
                    {
                        var uid = ((Guid)r.LaborClassUid).ToString().ToLower();
                        var cn = classNames.TryGetValue(uid, out var n) ? n : "NOT IN BidLaborClass";
                        double days = Convert.ToDouble(r.ManDays);
                        // Assignment rather than addition is enough here because the query groups
                        // by class, so each Uid appears once.
                        bilrDays[uid] = days;
                        sb.AppendLine($"  {uid,-38} {cn,-40} {r.Cnt,-6} {r.TotalCrew,-10:N1} {r.TotalQty,-12:N1} {days,-10:N1}");
                    }
                    sb.AppendLine($"  BILR TOTAL MAN-DAYS: {bilrDays.Values.Sum():N1}");
                }
                catch (Exception ex) { sb.AppendLine($"  ERROR: {ex.Message}"); }

                // ── 5. BidGCItem - RECURRING items ───────────────────────────
                sb.AppendLine("\n── 5. BidGCItem RECURRING labor rows ────────────────────────");
                sb.AppendLine($"  GCSettings: WorkDuration={workDuration}mo  WorkWeek={workWeek}d/wk  4.3wks/mo");
                sb.AppendLine($"  Formula: LaborQty × HrsPerWeek × WorkDuration × 4.3 / 8  (UOM=1/week)");
                sb.AppendLine($"         : LaborQty × LaborHoursPer × WorkDuration × WorkWeek × 4.3 / 8  (UOM=0/day)");
                Dictionary<string, double> gcDays = new();
                try
                {
                    // Only recurring items are read, and only those whose LaborClassUid is not the
                    // all-zero Guid, so items with no class never reach the totals.
                    var recurring = await conn.QueryAsync<dynamic>(@"
                    SELECT gi.LaborClassUid, gi.Description,
                           gi.LaborQty, gi.HrsPerWeek, gi.LaborHoursPer,
                           gi.LaborDurationUOM, gi.GCLaborCalculationMethod,
                           gi.QtyAmount
                    FROM dbo.BidGCItem gi
                    WHERE gi.BidUid=@bidUid AND gi.IsReoccurring=1
                      AND gi.LaborClassUid != '00000000-0000-0000-0000-000000000000'
                    ORDER BY gi.[Order]", new { bidUid });

                    var recList = recurring.ToList();
                    sb.AppendLine($"  Recurring GC items with a labor class: {recList.Count}");
                    sb.AppendLine($"  {"Description",-42} {"ClassUid",-10} {"Method",-8} {"UOM",-6} {"LaborQty",-10} {"HrsPerWk",-10} {"HrsPer",-8} {"QtyAmt",-8} {"CalcDays",-10}");
                    sb.AppendLine($"  {new string('-', 120)}");

                    var classNames = bidClasses.ToDictionary(c => ((Guid)c.Uid).ToString().ToLower(), c => (string)c.Name);
                    foreach (var gi in recList)
                    {
                        var classUid = ((Guid)gi.LaborClassUid).ToString().ToLower();
                        string desc = (string)gi.Description ?? "?";
                        // The description is cut to 40 characters to keep the fixed-width columns
                        // aligned. A null description prints as '?'.
                        if (desc.Length > 40) desc = desc.Substring(0, 40);
                        int method = (int)gi.GCLaborCalculationMethod;
                        int uom = (int)gi.LaborDurationUOM;
                        double laborQty = Convert.ToDouble(gi.LaborQty ?? 0);
                        double hrsWeek = Convert.ToDouble(gi.HrsPerWeek ?? 0);
                        double hrsPer = Convert.ToDouble(gi.LaborHoursPer ?? 0);
                        double qtyAmt = Convert.ToDouble(gi.QtyAmount ?? 0);

                        double calcDays = 0;
                        string formula = "", note = "";

                        // Days are computed only for calculation method 1. Items with any other
                        // method, or method 1 with a UOM other than 0 or 1, stay at 0 days but are
                        // still listed and still register their class key below.
                        if (method == 1)
                        {
                            // A zero LaborHoursPer marks the item as expense-only. It contributes
                            // 0 days, and its HrsPerWeek is shown only as a note.
                            if (hrsPer == 0)
                            {
                                calcDays = 0;
                                note = $"  ← EXPENSE-ONLY (LaborHoursPer=0, HrsPerWeek={hrsWeek} is expense freq)";
                            }
                            else if (uom == 1) // 1/week
                            {
                                // Weekly UOM example: QtyAmount 1, LaborQty 2, 10 hrs/wk over 6
                                // months gives 1×2×10×6×4.3/8 = 64.5 days.
                                calcDays = qtyAmt * laborQty * hrsPer * workDuration * 4.3 / 8.0;
                                formula = $"{qtyAmt}×{laborQty}×{hrsPer}hrs/wk×{workDuration}mo×4.3/8";
                            }
                            else if (uom == 0) // 0/day
                            {
                                // Daily UOM also multiplies by WorkWeek. For example, QtyAmount 1,
                                // LaborQty 1, 8 hrs/day, 6 months and 5 days/wk give
                                // 1×1×8×6×5×4.3/8 = 129 days.
                                calcDays = qtyAmt * laborQty * hrsPer * workDuration * workWeek * 4.3 / 8.0;
                                formula = $"{qtyAmt}×{laborQty}×{hrsPer}hrs/day×{workDuration}mo×{workWeek}d/wk×4.3/8";
                            }
                        }

                        // The key is created even when calcDays is 0. A class referenced only by
                        // zero-day items therefore counts as present in sections 7 to 9 and is not
                        // listed in section 8.
                        if (!gcDays.ContainsKey(classUid)) gcDays[classUid] = 0;
                        gcDays[classUid] += calcDays;

                        // Only the first 8 characters of the Guid are printed, to keep the column
                        // narrow. The full class name appears on the formula line.
                        var classStr = classUid.Length > 8 ? classUid.Substring(0, 8) : classUid;
                        sb.AppendLine($"  {desc,-42} {classStr,-10} {method,-8} {uom,-6} {laborQty,-10:N2} {hrsWeek,-10:N2} {hrsPer,-8:N2} {qtyAmt,-8:N2} {calcDays,-10:N1}{note}");
                        if (!string.IsNullOrEmpty(formula))
                            sb.AppendLine($"    → {formula} = {calcDays:N2} days  |  class: {(classNames.TryGetValue(classUid, out var cn) ? cn : "?")}");
                    }
                    sb.AppendLine($"  GC RECURRING DAYS TOTAL: {gcDays.Values.Sum():N1}");
                }
                catch (Exception ex) { sb.AppendLine($"  ERROR: {ex.Message}"); }

                // ── 6. BidGCItem - NON-RECURRING Method=3 (fixed days) ────────
                sb.AppendLine("\n── 6. BidGCItem NON-RECURRING method=3 (fixed days) ─────────");
                Dictionary<string, double> gcNrDays = new();
                try
                {
                    // Reads non-recurring items using method 3 with a real labor class. These use
                    // a stored day count instead of the duration-based formulas in section 5.
                    var nr = await conn.QueryAsync<dynamic>(@"
                    SELECT gi.LaborClassUid, gi.Description,
                           gi.NonReocurringLaborDays, gi.LaborQty, gi.QtyAmount,
                           gi.GCLaborCalculationMethod
                    FROM dbo.BidGCItem gi
                    WHERE gi.BidUid=@bidUid AND gi.IsReoccurring=0
                      AND gi.GCLaborCalculationMethod=3
                      AND gi.LaborClassUid != '00000000-0000-0000-0000-000000000000'
                    ORDER BY gi.[Order]", new { bidUid });

                    var nrList = nr.ToList();
                    sb.AppendLine($"  Non-recurring method=3 items: {nrList.Count}");
                    var classNames = bidClasses.ToDictionary(c => ((Guid)c.Uid).ToString().ToLower(), c => (string)c.Name);
                    foreach (var gi in nrList)
                    {
                        var classUid = ((Guid)gi.LaborClassUid).ToString().ToLower();
                        double laborQty = Convert.ToDouble(gi.LaborQty ?? 0);
                        double nrDays = Convert.ToDouble(gi.NonReocurringLaborDays ?? 0);
                        double qtyAmt = Convert.ToDouble(gi.QtyAmount ?? 0);
                        // Days equal QtyAmount × LaborQty × NonReocurringLaborDays. For example, 2
                        // × 3 × 4 = 24 days. Any null value counts as 0, which makes the product
                        // 0.
                        double totalDays = qtyAmt * laborQty * nrDays;

                        if (!gcNrDays.ContainsKey(classUid)) gcNrDays[classUid] = 0;
                        gcNrDays[classUid] += totalDays;

                        var cn = classNames.TryGetValue(classUid, out var c) ? c : "?";
                        sb.AppendLine($"  {gi.Description,-42} class={cn,-30} LaborQty={laborQty} NRDays={nrDays} QtyAmt={qtyAmt} → {totalDays:N2} days");
                    }
                    sb.AppendLine($"  GC METHOD-3 DAYS TOTAL: {gcNrDays.Values.Sum():N1}");
                }
                catch (Exception ex) { sb.AppendLine($"  ERROR: {ex.Message}"); }

                // ── 7. COMBINED: per class BILR + GC recurring + GC non-rec ──
                sb.AppendLine("\n── 7. COMBINED TOTALS per class ─────────────────────────────");
                sb.AppendLine($"  {"ClassName",-42} {"BILR Days",-12} {"GC-Rec Days",-14} {"GC-NR Days",-12} {"TOTAL Days",-12}");
                sb.AppendLine($"  {new string('-', 95)}");
                double grandTotal = 0;
                // This map is built outside any inner try block, so an exception here goes
                // straight to the outer FATAL handler.
                var allUids = bidClasses.ToDictionary(c => ((Guid)c.Uid).ToString().ToLower(), c => (string)c.Name);
                // The union of class keys from all three sources. The HashSet removes duplicates,
                // so a class with days in several sources prints one combined line.
                var allKeys = new HashSet<string>(
                    bilrDays.Keys.Concat(gcDays.Keys).Concat(gcNrDays.Keys));

                // Classes are listed by their combined total, largest first. A class missing from
                // a source adds 0 for that source.
                foreach (var classUid in allKeys.OrderByDescending(k =>
                    (bilrDays.TryGetValue(k, out var a) ? a : 0) +
                    (gcDays.TryGetValue(k, out var b) ? b : 0) +
                    (gcNrDays.TryGetValue(k, out var c) ? c : 0)))
                {
                    double bilr = bilrDays.TryGetValue(classUid, out var bv) ? bv : 0;
                    double gcRec = gcDays.TryGetValue(classUid, out var gv) ? gv : 0;
                    double gcNr = gcNrDays.TryGetValue(classUid, out var cv) ? cv : 0;
                    double tot = bilr + gcRec + gcNr;
                    // A class with days but no BidLaborClass row is labelled UNKNOWN with the
                    // first 8 characters of its Guid.
                    var name = allUids.TryGetValue(classUid, out var nm) ? nm : $"UNKNOWN({classUid.Substring(0, 8)})";
                    sb.AppendLine($"  {name,-42} {bilr,-12:N1} {gcRec,-14:N1} {gcNr,-12:N1} {tot,-12:N1}");
                    grandTotal += tot;
                }
                sb.AppendLine($"  {new string('-', 95)}");
                // Each column total is recomputed from its dictionary. grandTotal is the sum of
                // the printed per-class rows, so it equals the sum of the three column totals.
                sb.AppendLine($"  {"GRAND TOTAL",-42} {bilrDays.Values.Sum(),-12:N1} {gcDays.Values.Sum(),-14:N1} {gcNrDays.Values.Sum(),-12:N1} {grandTotal,-12:N1}");

                // ── 8. Classes in BidLaborClass with ZERO days (filter candidates) ──
                sb.AppendLine("\n── 8. Classes in BidLaborClass but ZERO days (appear in UI, shouldn't?) ──");
                // Lists defined classes whose Uid appears in none of the three sources. A class
                // that has only zero-day entries is not listed here, because its key exists.
                foreach (var bc in bidClasses)
                {
                    var uid = ((Guid)bc.Uid).ToString().ToLower();
                    if (!allKeys.Contains(uid))
                    {
                        sb.AppendLine($"  {(string)bc.Name,-42} - NO days in any source (BILR=0, GC=0)  ← should this class appear at all?");
                    }
                }

                // ── 9. Classes in sources but NOT in BidLaborClass ────────────
                sb.AppendLine("\n── 9. Classes with days but NOT in BidLaborClass for this bid ──");
                // The Uid set of defined classes. If section 3 failed, this set is empty and every
                // class with days is reported below as missing from BidLaborClass.
                var bidClassUids = new HashSet<string>(bidClasses.Select(c => ((Guid)c.Uid).ToString().ToLower()));
                foreach (var uid in allKeys.Where(uid => !bidClassUids.Contains(uid)))
                {
                    double totalDays = (bilrDays.TryGetValue(uid, out var x) ? x : 0) +
                                       (gcDays.TryGetValue(uid, out var y) ? y : 0) +
                                       (gcNrDays.TryGetValue(uid, out var z) ? z : 0);
                    // Each class listed here is also counted in the section 7 totals under its
                    // UNKNOWN label.
                    sb.AppendLine($"  UID={uid}  Days={totalDays:N1}  ← days exist but no BidLaborClass row!");
                }

                sb.AppendLine($"\n{new string('=', 70)}");
                // N0 rounds to whole days, so these summary figures can differ slightly from the
                // one-decimal totals above.
                sb.AppendLine($"SUMMARY: Grand total days = {grandTotal:N0}");
                sb.AppendLine($"         BILR contribution = {bilrDays.Values.Sum():N0} days");
                sb.AppendLine($"         GC recurring      = {gcDays.Values.Sum():N0} days");
                sb.AppendLine($"         GC non-rec m3     = {gcNrDays.Values.Sum():N0} days");
                sb.AppendLine(new string('=', 70));

                // ── 10. Raw HrsPerDay sample from BidItemLaborRow ─────────────
                sb.AppendLine("\n── 10. BidItemLaborRow RAW SAMPLE (verify HrsPerDay is total project hrs, not daily rate) ──");
                sb.AppendLine("    If HrsPerDay = 8.00 on every row, then each row = exactly 1 day.");
                sb.AppendLine("    If HrsPerDay = large numbers, it's total project hours for that assignment.");
                try
                {
                    // Sections 10 and 11 share a second connection and one try block. A failure in
                    // the sample query therefore also skips the BidTotal lookup and the row-count
                    // check.
                    using var conn2 = await _db.OpenConnectionAsync();
                    var sample = await conn2.QueryAsync<dynamic>(@"
                    SELECT TOP 20
                        r.LaborClassUid,
                        blc.Name AS ClassName,
                        bi.Code  AS ItemCode,
                        r.Crew,
                        r.HrsPerDay,
                        r.HourlyRate,
                        r.Crew * r.HrsPerDay / 8.0 AS ComputedDays
                    FROM dbo.BidItemLaborRow r
                    INNER JOIN dbo.BidItem bi  ON bi.Uid  = r.ItemUid
                    LEFT  JOIN dbo.BidLaborClass blc ON blc.Uid = r.LaborClassUid
                    WHERE bi.BidUid = @bidUid
                    ORDER BY r.HrsPerDay DESC", new { bidUid });
                    var sampleRows = sample.ToList();
                    sb.AppendLine($"  Top 20 rows by HrsPerDay:");
                    sb.AppendLine($"  {"ClassName",-35} {"ItemCode",-12} {"Crew",-6} {"HrsPerDay",-12} {"HourlyRate",-12} {"CalcDays",-10}");
                    sb.AppendLine($"  {new string('-', 90)}");
                    foreach (var r in sampleRows)
                        sb.AppendLine($"  {r.ClassName ?? "?",-35} {r.ItemCode ?? "",-12} {r.Crew,-6:N0} {r.HrsPerDay,-12:N2} {r.HourlyRate,-12:N2} {r.ComputedDays,-10:N2}");

                    // Null HrsPerDay values count as 0, and an empty sample yields 0. A maximum of
                    // 0 therefore falls into the 'at most 8' message below.
                    double maxHrsPerDay = sampleRows.Count > 0 ? sampleRows.Max(r => (double)(r.HrsPerDay ?? 0)) : 0;
                    sb.AppendLine($"\n  MAX HrsPerDay in top 20: {maxHrsPerDay:N2}");
                    // A maximum of 8 or less across the 20 largest values means no row in the bid
                    // exceeds 8, because the sample is ordered by HrsPerDay descending.
                    if (maxHrsPerDay <= 8)
                        sb.AppendLine("  → HrsPerDay ≤ 8 on all sampled rows: likely a daily-rate (8 hrs/day standard).");
                    else
                        sb.AppendLine("  → HrsPerDay > 8 on some rows: likely TOTAL project hours for that assignment!");

                    // Also show BidTotal values for comparison
                    sb.AppendLine("\n── 11. BidTotal (RenvaLin stored totals - what RenvaLin itself computes) ──────────────────");
                    // SELECT * is read dynamically, so only LRealTotalAmount is used. If the bid
                    // has no BidTotal row, this part prints nothing.
                    var bt = await conn2.QueryAsync<dynamic>(
                        "SELECT * FROM dbo.BidTotal WHERE BidUid=@bidUid", new { bidUid });
                    var bt0 = bt.FirstOrDefault();
                    if (bt0 != null)
                    {
                        sb.AppendLine($"  BidTotal.LRealTotalAmount = {bt0.LRealTotalAmount:N2}  (labor $)");
                        sb.AppendLine("  This is the authoritative labor COST. We cannot derive crew DAYS from this alone.");
                    }

                    // Count BILR rows - BidItem has BidUid as column name
                    var rowCount = await conn2.ExecuteScalarAsync<int>(
                        @"SELECT COUNT(*) FROM dbo.BidItemLaborRow WHERE ItemUid IN (SELECT Uid FROM dbo.BidItem WHERE BidUid=@bidUid)",
                        new { bidUid });
                    sb.AppendLine($"\n  Total BidItemLaborRow rows for this bid's BidItems: {rowCount}");
                    sb.AppendLine($"  Our BILR query returned: {bilrDays.Keys.Count} distinct classes, {bilrDays.Values.Sum():N0} total man-days");
                    // The count is taken independently of the grouped query in section 4. If that
                    // section failed, bilrRows is still 0 and this note appears whenever the bid
                    // has any rows.
                    if (rowCount != bilrRows)
                        sb.AppendLine($"  NOTE: row counts differ - our BILR query grouped {bilrRows} of the {rowCount} rows.");
                }
                catch (Exception ex) { sb.AppendLine($"  ERROR: {ex.Message}"); }
            }
            catch (Exception ex)
            {
                // This catch is reached by failures outside the section blocks, such as opening
                // the first connection or building the section 7 map. Text already appended is
                // kept above the error.
                sb.AppendLine($"FATAL ERROR: {ex.Message}");
                sb.AppendLine(ex.StackTrace);
            }

            // The report is returned in all cases, including partial output after errors.
            return sb.ToString();
        }
    }
}
