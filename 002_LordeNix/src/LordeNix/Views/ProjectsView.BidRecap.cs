/*
 * Builds a bid recap inside a WinForms panel. It reads the bid header and totals, the sections,
 * the cost rows per section or per item, the markups, the adjustments and the indirect cost
 * markups from SQL Server through Dapper. It then replaces the panel's contents with a summary
 * card docked on the right and a tree grid filling the rest. Because table layouts can differ,
 * nearly every query is assembled only after reading column names from INFORMATION_SCHEMA.COLUMNS,
 * and each data set walks a chain of fallback sources until one yields rows. All queries run one
 * after another on a single open connection, and their results travel as dynamic rows whose
 * aliases (BidSectionUid, Labor, Total, Name, Pct, Amount and others) are what the two builder
 * methods receive.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using ClosedXML.Excel;
using System.Linq;
using Dapper;
using Microsoft.Data.SqlClient;

using Evtavan.Licensing;
using Evtavan.Licensing.WindowsForms;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.Identity.Client;
using HtmlAgilityPack;
using System.Net.Http;
using LordeNix;
using System.Text.Json;

namespace LordeNix.Views
{
    public partial class ProjectsView : BaseView
    {
        /// <summary>
        /// Returns nothing; every outcome, including errors, is shown inside panel. bidUid always
        /// travels as a Dapper parameter, while table and column names found in the schema are
        /// spliced into the SQL text inside brackets. The panel's controls are changed after awaits
        /// that do not use ConfigureAwait(false), and WinForms expects such changes on the thread
        /// that created the controls.
        /// </summary>
        private async System.Threading.Tasks.Task LoadBidRecapAsync(Panel panel, Guid bidUid)
    {
        while (panel.Controls.Count > 0) panel.Controls[0].Dispose();
        // Exceptions not handled by an inner block, such as a failure to open the connection or to
        // read the bid header, reach the outer catch, which clears the panel and shows a single
        // error control.
        try
        {
            // The connection is disposed when control leaves this try block, so every later query,
            // including those in nested try blocks, must finish before the layout step at the end.
            using var conn = await _db.OpenConnectionAsync();
            // Bid header
            var bidRows = await conn.QueryAsync(@"SELECT b.BidNo, (b.BidNo + 1) AS DisplayBidNo, b.BidName AS Name,
        CASE b.BidTypeId WHEN 0 THEN 'Base Bid' WHEN 1 THEN 'Revision' WHEN 2 THEN 'Alternate'
             WHEN 3 THEN 'Change Order' WHEN 4 THEN 'Unit Price' WHEN 5 THEN 'Add Alt'
             WHEN 6 THEN 'Deduct Alt' ELSE 'Other' END AS BidType,
        bs.Name AS Status,
        ISNULL(bt.RealTotalAmount,0) AS Total, ISNULL(bt.LRealTotalAmount,0) AS Labor,
        ISNULL(bt.MRealTotalAmount,0) AS Material, ISNULL(bt.ERealTotalAmount,0) AS Equipment,
        ISNULL(bt.SRealTotalAmount,0) AS Subcontract, ISNULL(bt.ORealTotalAmount,0) AS Other,
        CASE WHEN bt.RealTotalAmount>0 THEN CAST(bt.LRealTotalAmount/bt.RealTotalAmount*100 AS DECIMAL(5,1)) ELSE 0 END AS LPct,
        CASE WHEN bt.RealTotalAmount>0 THEN CAST(bt.MRealTotalAmount/bt.RealTotalAmount*100 AS DECIMAL(5,1)) ELSE 0 END AS MPct,
        CASE WHEN bt.RealTotalAmount>0 THEN CAST(bt.ERealTotalAmount/bt.RealTotalAmount*100 AS DECIMAL(5,1)) ELSE 0 END AS EPct,
        CASE WHEN bt.RealTotalAmount>0 THEN CAST(bt.SRealTotalAmount/bt.RealTotalAmount*100 AS DECIMAL(5,1)) ELSE 0 END AS SPct,
        CASE WHEN bt.RealTotalAmount>0 THEN CAST(bt.ORealTotalAmount/bt.RealTotalAmount*100 AS DECIMAL(5,1)) ELSE 0 END AS OPct,
        CONVERT(varchar(10), b.BidDueDate, 101) AS DueDate
        FROM dbo.Bid b JOIN dbo.BidStatus bs ON b.BidStatusUid=bs.Uid
        LEFT JOIN dbo.BidTotal bt ON b.Uid=bt.BidUid
        WHERE b.Uid=@bidUid", new { bidUid });
            // The header query adds 1 to BidNo as DisplayBidNo, so a stored BidNo of 0 shows as 1.
            // BidTotal is LEFT JOINed and wrapped in ISNULL, so a bid without totals reads as
            // zeros. Percentages are computed only when RealTotalAmount is above zero, which
            // avoids division by zero; for example, Labor 2500 of Total 10000 gives LPct 25.0.
            // FirstOrDefault takes the single matching row.
            var bid = bidRows.FirstOrDefault();
            // No row means there is no bid with this Uid, or no BidStatus row for it, because that
            // join is inner. The panel is left empty and nothing else is queried.
            if (bid == null) { while (panel.Controls.Count > 0) panel.Controls[0].Dispose(); return; }
            // Sections — discover column names first
var sections = new List<dynamic>();
// Section loading has its own empty catch, so any failure only leaves sections empty and lets the
// BidFormatSection fallback run.
try
{
    // Discover actual column names in BidSection
    var sectionColNames = (await conn.QueryAsync<string>(@"SELECT COLUMN_NAME
        FROM INFORMATION_SCHEMA.COLUMNS
        WHERE TABLE_NAME='BidSection' AND TABLE_SCHEMA='dbo'
        ORDER BY ORDINAL_POSITION")).ToList();

    // An empty column list means dbo.BidSection does not exist, so no query is sent. The name
    // column is SectionName, else Name, else the first column in ordinal order.
    if (sectionColNames.Count > 0)
    {
        // Find name column
        string sName = sectionColNames.FirstOrDefault(c => c.Equals("SectionName", StringComparison.OrdinalIgnoreCase))
                    ?? sectionColNames.FirstOrDefault(c => c.Equals("Name", StringComparison.OrdinalIgnoreCase))
                    ?? sectionColNames[0];
        // The sort column is SortOrder, else DisplayOrder. With neither, ORDER BY 1 sorts on the
        // first selected column, Uid, and SortOrder is returned as the constant 0.
        string? sortCol = sectionColNames.FirstOrDefault(c => c.Equals("SortOrder", StringComparison.OrdinalIgnoreCase))
                       ?? sectionColNames.FirstOrDefault(c => c.Equals("DisplayOrder", StringComparison.OrdinalIgnoreCase));
        // Brackets let a discovered column name parse even if it is a reserved word.
        string orderBy  = sortCol != null ? $"[{sortCol}]" : "1";
        string sortSel  = sortCol != null ? $"ISNULL([{sortCol}],0)" : "0";
        // Each row carries the Uid, SectionName and SortOrder aliases that the BidFormatSection
        // fallback also produces, so later code can treat both sources the same way. A null name
        // becomes '(No Section)'.
        var rows = await conn.QueryAsync($@"SELECT Uid, ISNULL([{sName}],'(No Section)') AS SectionName, {sortSel} AS SortOrder FROM dbo.BidSection WHERE BidUid=@bidUid ORDER BY {orderBy}", new { bidUid });
        sections = rows.ToList();
    }
}
catch { }

// Fall back to BidFormatSection if sections empty
if (sections.Count == 0)
{
    // Entered when BidSection gave no rows, whether the table is absent, has nothing for this bid,
    // or its query threw.
    try
    {
        // Lists BidFormatSection's columns in ordinal order, so the last-resort name choice below
        // is the first column.
        var bfsCols = (await conn.QueryAsync<string>(@"SELECT COLUMN_NAME
        FROM INFORMATION_SCHEMA.COLUMNS
        WHERE TABLE_NAME='BidFormatSection' AND TABLE_SCHEMA='dbo'
        ORDER BY ORDINAL_POSITION")).ToList();
        // An empty list means the table is absent, and sections stay empty.
        if (bfsCols.Count > 0)
        {
            // The name column is chosen the same way as for BidSection: SectionName, then Name,
            // then the first column.
            string bfName = bfsCols.FirstOrDefault(c => c.Equals("SectionName", StringComparison.OrdinalIgnoreCase))
                         ?? bfsCols.FirstOrDefault(c => c.Equals("Name", StringComparison.OrdinalIgnoreCase))
                         ?? bfsCols[0];
            // The code column is the first of Code, SectionNumber, Number or Num that exists. When
            // none exists, every row gets an empty SectionCode.
            string? bfCode = bfsCols.FirstOrDefault(c => c.Equals("Code", StringComparison.OrdinalIgnoreCase))
                          ?? bfsCols.FirstOrDefault(c => c.Equals("SectionNumber", StringComparison.OrdinalIgnoreCase))
                          ?? bfsCols.FirstOrDefault(c => c.Equals("Number", StringComparison.OrdinalIgnoreCase))
                          ?? bfsCols.FirstOrDefault(c => c.Equals("Num", StringComparison.OrdinalIgnoreCase));

// Selecting the literal '' keeps the SectionCode alias present on every row even without a code
// column.
string bfCodeSel = bfCode != null ? $"ISNULL([{bfCode}],'')" : "''";
// Decides whether sections can be filtered by bid directly or must be found through the SectionUid
// values of this bid's items.
bool bfsHasBidUid = bfsCols.Any(c => c.Equals("BidUid", StringComparison.OrdinalIgnoreCase));
// Sorting falls back to the code column itself, so without SortOrder or DisplayOrder the sections
// come out in code order.
string? bfSortCol = bfsCols.FirstOrDefault(c => c.Equals("SortOrder", StringComparison.OrdinalIgnoreCase))
                 ?? bfsCols.FirstOrDefault(c => c.Equals("DisplayOrder", StringComparison.OrdinalIgnoreCase))
                 ?? bfCode;
// With no sort or code column at all, ORDER BY 1 sorts on Uid.
string bfOrderBy = bfSortCol != null ? $"[{bfSortCol}]" : "1";
string bfSortSel = bfSortCol != null ? $"ISNULL([{bfSortCol}],0)" : "0";
// Without a BidUid column, only take sections referenced by this bid's items
string bfWhereClause = bfsHasBidUid
    ? "WHERE BidUid=@bidUid"
    : @"WHERE Uid IN (SELECT DISTINCT SectionUid FROM dbo.BidItem WHERE BidUid=@bidUid AND SectionUid IS NOT NULL AND SectionUid != '00000000-0000-0000-0000-000000000000')";
// Any failure of this query is swallowed by the surrounding catch. sections then stays empty, and
// the tree is still built from whatever items load.
var rows = await conn.QueryAsync($@"SELECT Uid, ISNULL([{bfName}],'(No Section)') AS SectionName, {bfCodeSel} AS SectionCode, {bfSortSel} AS SortOrder FROM dbo.BidFormatSection {bfWhereClause} ORDER BY {bfOrderBy}", new { bidUid });
sections = rows.ToList();
        }
    }
    catch { }
}
// Items — handle both new schema (SectionUid/Total) and legacy (BidSectionUid/TotalAmount)
var items = new List<dynamic>();
// Items come from the first source that yields rows: BidItemTotal summed per section; then
// Estimate rows, optionally priced by takeoff quantities and reconciled to the header; then
// per-item rows from BidItemTotal, from another item-keyed table, or with zero costs. Unlike the
// other stages, an exception here replaces the panel with an error label and ends the method.
try
{
// Discover BidItemTotal columns first (needed for both new-schema and fallback query)
List<string> bitCols = new List<string>();
// Each schema probe has its own empty catch, so a failure only leaves its list empty, which the
// checks below read as a missing table.
try { bitCols = (await conn.QueryAsync<string>(@"SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME='BidItemTotal' AND TABLE_SCHEMA='dbo'")).ToList(); } catch { }
// Pre-discover BidItem cols
List<string> biCols0 = new List<string>();
try { biCols0 = (await conn.QueryAsync<string>(@"SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME='BidItem' AND TABLE_SCHEMA='dbo'")).ToList(); } catch { }
// bitHasNew selects the *RealTotalAmount column family and bitHasAmt the *Amount family; when both
// exist, the RealTotalAmount family wins.
bool bitHasNew = bitCols.Any(c => c.Equals("LRealTotalAmount", StringComparison.OrdinalIgnoreCase));
bool bitHasAmt = bitCols.Any(c => c.Equals("LAmount", StringComparison.OrdinalIgnoreCase));
// BidSectionUid and SectionUid are checked separately because items may link to sections through
// either column.
bool biHasSecUid = biCols0.Any(c => c.Equals("SectionUid", StringComparison.OrdinalIgnoreCase));
bool biHasBidSec = biCols0.Any(c => c.Equals("BidSectionUid", StringComparison.OrdinalIgnoreCase));
bool biHasActive = biCols0.Any(c => c.Equals("IsActive", StringComparison.OrdinalIgnoreCase));
// Section totals come from this query only when both tables exist and one cost column family is
// present.
if (bitCols.Count > 0 && biCols0.Count > 0 && (bitHasNew || bitHasAmt))
{
    // All six names follow the chosen family; for example, with only LAmount present, the query
    // sums LAmount, MAmount, EAmount, SAmount, OAmount and TotalAmount.
    var lc = bitHasNew ? "LRealTotalAmount" : "LAmount";
    var mc = bitHasNew ? "MRealTotalAmount" : "MAmount";
    var ec = bitHasNew ? "ERealTotalAmount" : "EAmount";
    var sc = bitHasNew ? "SRealTotalAmount" : "SAmount";
    var oc = bitHasNew ? "ORealTotalAmount" : "OAmount";
    var tc = bitHasNew ? "RealTotalAmount" : "TotalAmount";
    // BidSectionUid is preferred over SectionUid. With neither, a constant null puts all items in
    // one group. The same expression is used in SELECT and GROUP BY so the two always match.
    string sectionSel = biHasBidSec ? "bi.BidSectionUid" : biHasSecUid ? "bi.SectionUid" : "CAST(NULL AS uniqueidentifier)";
    // IsActive is filtered only where the column exists; otherwise every item of the bid counts.
    string activeFilter = biHasActive ? "AND bi.IsActive=1" : "";
    // Produces one row per section. The LEFT JOIN keeps items that have no total row; SUM drops
    // their nulls and ISNULL turns an all-null sum into 0.
    var rows = (await conn.QueryAsync($@"
                        SELECT {sectionSel} AS BidSectionUid,
                               ISNULL(SUM(bit.[{lc}]),0) AS Labor,
                               ISNULL(SUM(bit.[{mc}]),0) AS Material,
                               ISNULL(SUM(bit.[{ec}]),0) AS Equipment,
                               ISNULL(SUM(bit.[{sc}]),0) AS Subcontract,
                               ISNULL(SUM(bit.[{oc}]),0) AS Other,
                               ISNULL(SUM(bit.[{tc}]),0) AS Total
                        FROM dbo.BidItem bi
                        LEFT JOIN dbo.BidItemTotal bit ON bit.BidItemUid = bi.Uid
                        WHERE bi.BidUid = @bidUid {activeFilter}
                        GROUP BY {sectionSel}", new { bidUid })).ToList();
// The grouped rows are kept only when their Totals add up to more than zero, and a Total that
// fails to convert counts as 0. A bid with no items, or with all-zero BidItemTotal rows, therefore
// leaves items empty and moves on to the Estimate source.
if (rows.Sum(r => { try { return Convert.ToDecimal((object)r.Total); } catch { return 0m; } }) > 0)
    items = rows;
}

// If BidItemTotal is all 0, try Estimate table (has LabOriginal/MatOriginal + SectionUid directly)
if (items.Count == 0)
{
    // Lists the Estimate table's columns; an empty list skips this source.
    var estCols = new List<string>();
    try { estCols = (await conn.QueryAsync<string>(@"SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME='Estimate' AND TABLE_SCHEMA='dbo'")).ToList(); } catch { }
    bool hasBidUid = estCols.Any(c => c.Equals("BidUid", StringComparison.OrdinalIgnoreCase));
    bool hasSecUid = estCols.Any(c => c.Equals("SectionUid", StringComparison.OrdinalIgnoreCase));
    bool hasLab    = estCols.Any(c => c.Equals("LabOriginal", StringComparison.OrdinalIgnoreCase));
    // All three columns are needed: BidUid to filter, SectionUid to group and LabOriginal for
    // labor.
    if (hasBidUid && hasSecUid && hasLab)
    {
        // Use TakeoffQuantityResult x Estimate unit rates when quantity rows exist; otherwise use plain column sums.
        var tqrCols = new List<string>();
        // TakeoffQuantityResult decides between quantity-priced sums and plain column sums.
        try { tqrCols = (await conn.QueryAsync<string>(@"SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME='TakeoffQuantityResult' AND TABLE_SCHEMA='dbo'")).ToList(); } catch { }
        bool tqrHasCq = tqrCols.Any(c => c.Equals("ConditionQuantityUid", StringComparison.OrdinalIgnoreCase));
        bool tqrHasBid = tqrCols.Any(c => c.Equals("BidUid", StringComparison.OrdinalIgnoreCase));
        bool tqrHasQty = tqrCols.Any(c => c.Equals("Quantity", StringComparison.OrdinalIgnoreCase));
        // Original cost columns; a category whose column is missing has no value
        string lc = "e.[LabOriginal]";
        // A missing category column becomes a typed NULL, so the SQL keeps its shape and that
        // category sums to 0 through ISNULL.
        string mc = estCols.Any(c => c.Equals("MatOriginal", StringComparison.OrdinalIgnoreCase)) ? "e.[MatOriginal]" : "CAST(NULL AS decimal(18,2))";
        string eqc = estCols.Any(c => c.Equals("EquOriginal", StringComparison.OrdinalIgnoreCase)) ? "e.[EquOriginal]" : "CAST(NULL AS decimal(18,2))";
        string subc = estCols.Any(c => c.Equals("SubOriginal", StringComparison.OrdinalIgnoreCase)) ? "e.[SubOriginal]" : "CAST(NULL AS decimal(18,2))";
        string othc = estCols.Any(c => c.Equals("OthOriginal", StringComparison.OrdinalIgnoreCase)) ? "e.[OthOriginal]" : "CAST(NULL AS decimal(18,2))";
        // Quantity pricing needs all three TakeoffQuantityResult columns. Estimate costs are then
        // treated as unit rates and multiplied by the summed quantity.
        if (tqrHasCq && tqrHasBid && tqrHasQty)
        {
            var ciCols = new List<string>();
            // ConditionItem can supply rates wherever an Estimate cost column is null.
            try { ciCols = (await conn.QueryAsync<string>(@"SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME='ConditionItem' AND TABLE_SCHEMA='dbo'")).ToList(); } catch { }
            bool ciHasLab = ciCols.Any(c => c.Equals("LaborEstimate", StringComparison.OrdinalIgnoreCase));
            bool ciHasMat = ciCols.Any(c => c.Equals("MaterialEstimate", StringComparison.OrdinalIgnoreCase));
            bool ciHasEqu = ciCols.Any(c => c.Equals("EquipmentEstimate", StringComparison.OrdinalIgnoreCase));
            bool ciHasSub = ciCols.Any(c => c.Equals("SubsEstimate", StringComparison.OrdinalIgnoreCase));
            bool ciHasOth = ciCols.Any(c => c.Equals("OtherEstimate", StringComparison.OrdinalIgnoreCase));
            bool ciHasCq = ciCols.Any(c => c.Equals("ConditionQuantityUid", StringComparison.OrdinalIgnoreCase));
            bool ciHasBid = ciCols.Any(c => c.Equals("BidUid", StringComparison.OrdinalIgnoreCase));
            string ciJoin = "";
            // The CIAgg CTE is built only when ConditionItem has the labor, material,
            // ConditionQuantityUid and BidUid columns; equipment, subcontract and other become 0
            // when their columns are missing. The text starts with a comma so it appends to the
            // WITH clause after TQRTotals.
            if (ciHasLab && ciHasMat && ciHasCq && ciHasBid)
            {
                ciJoin = $@"
                            ,CIAgg AS (
                                SELECT ci.ConditionQuantityUid,
                                       ISNULL(SUM(ci.LaborEstimate),   0) AS CILab,
                                       ISNULL(SUM(ci.MaterialEstimate), 0) AS CIMat,
                                       {(ciHasEqu ? "ISNULL(SUM(ci.EquipmentEstimate),0)" : "0")} AS CIEqu,
                                       {(ciHasSub ? "ISNULL(SUM(ci.SubsEstimate),0)" : "0")} AS CISub,
                                       {(ciHasOth ? "ISNULL(SUM(ci.OtherEstimate),0)" : "0")} AS CIOth
                                FROM dbo.ConditionItem ci
                                WHERE ci.BidUid = @bidUid
                                GROUP BY ci.ConditionQuantityUid
                            )";
            }
            // The join and each rate expression below use the same four-column test as the CTE, so
            // cit is referenced only when CIAgg exists.
            string ecJoin = ciHasLab && ciHasMat && ciHasCq && ciHasBid
                ? "LEFT JOIN CIAgg cit ON cit.ConditionQuantityUid = e.ConditionQuantityUid"
                : "";
            // An Estimate value wins; only when it is null does the summed ConditionItem value
            // apply, and otherwise 0 is used. For example, a null LabOriginal with CILab 12 gives
            // a labor rate of 12.
            string labExpr = ciHasLab && ciHasMat && ciHasCq && ciHasBid
                ? $"ISNULL({lc}, ISNULL(cit.CILab, 0))"
                : $"ISNULL({lc}, 0)";
            string matExpr = ciHasLab && ciHasMat && ciHasCq && ciHasBid
                ? $"ISNULL({mc}, ISNULL(cit.CIMat, 0))"
                : $"ISNULL({mc}, 0)";
            string equExpr = ciHasLab && ciHasMat && ciHasCq && ciHasBid
                ? $"ISNULL({eqc}, ISNULL(cit.CIEqu, 0))"
                : $"ISNULL({eqc}, 0)";
            string subExpr = ciHasLab && ciHasMat && ciHasCq && ciHasBid
                ? $"ISNULL({subc}, ISNULL(cit.CISub, 0))"
                : $"ISNULL({subc}, 0)";
            string othExpr = ciHasLab && ciHasMat && ciHasCq && ciHasBid
                ? $"ISNULL({othc}, ISNULL(cit.CIOth, 0))"
                : $"ISNULL({othc}, 0)";
            // TQRTotals sums quantities per condition quantity, counting only rows whose
            // ConditionQuantity has IsPricing = 1, and the inner join drops Estimate rows without
            // such a quantity. Each category is rate times quantity, so labor rate 12 with
            // TotalQty 50 adds 600 to the section's Labor, and Total is the sum of the five rates
            // times quantity. Uid, Code and ItemName are blank, giving section rows the same
            // aliases as item rows.
            items = (await conn.QueryAsync($@"
                            WITH TQRTotals AS (
                                SELECT tqr.ConditionQuantityUid,
                                       SUM(tqr.Quantity) AS TotalQty
                                FROM dbo.TakeoffQuantityResult tqr
                                INNER JOIN dbo.ConditionQuantity cq
                                        ON cq.Uid = tqr.ConditionQuantityUid
                                WHERE tqr.BidUid = @bidUid AND cq.IsPricing = 1
                                GROUP BY tqr.ConditionQuantityUid
                            ){ciJoin}
                            SELECT e.SectionUid AS BidSectionUid,
                                   '' AS Uid, '' AS Code, '' AS ItemName,
                                   ISNULL(SUM({labExpr} * t.TotalQty), 0) AS Labor,
                                   ISNULL(SUM({matExpr} * t.TotalQty), 0) AS Material,
                                   ISNULL(SUM({equExpr} * t.TotalQty), 0) AS Equipment,
                                   ISNULL(SUM({subExpr} * t.TotalQty), 0) AS Subcontract,
                                   ISNULL(SUM({othExpr} * t.TotalQty), 0) AS Other,
                                   ISNULL(SUM(({labExpr}+{matExpr}+{equExpr}+{subExpr}+{othExpr}) * t.TotalQty), 0) AS Total
                            FROM dbo.Estimate e
                            INNER JOIN TQRTotals t ON t.ConditionQuantityUid = e.ConditionQuantityUid
                            {ecJoin}
                            WHERE e.BidUid = @bidUid
                            GROUP BY e.SectionUid", new { bidUid })).ToList();
        }
        else
        {
            // Without takeoff quantities, the Estimate cost columns are summed per section as
            // stored. Total adds the five categories, counting nulls as 0. These rows are kept
            // even if every total is zero.
            items = (await conn.QueryAsync($@"
                            SELECT e.SectionUid AS BidSectionUid,
                                   '' AS Uid, '' AS Code, '' AS ItemName,
                                   ISNULL(SUM({lc}),0) AS Labor,
                                   ISNULL(SUM({mc}),0) AS Material,
                                   ISNULL(SUM({eqc}),0) AS Equipment,
                                   ISNULL(SUM({subc}),0) AS Subcontract,
                                   ISNULL(SUM({othc}),0) AS Other,
                                   ISNULL(SUM(ISNULL({lc},0)+ISNULL({mc},0)+ISNULL({eqc},0)+ISNULL({subc},0)+ISNULL({othc},0)),0) AS Total
                            FROM dbo.Estimate e
                            WHERE e.BidUid=@bidUid
                            GROUP BY e.SectionUid", new { bidUid })).ToList();
        }
        // Reconcile to BidTotal
        try
        {
            // Adds up labor, material and equipment across the Estimate rows; a value that fails
            // to convert counts as zero.
            decimal sumL=0,sumM=0,sumE=0;
            foreach(var r2 in items) {
                try { sumL += Convert.ToDecimal(r2.Labor); } catch {}
                try { sumM += Convert.ToDecimal(r2.Material); } catch {}
                try { sumE += Convert.ToDecimal(r2.Equipment); } catch {}
            }
            // Reads the same three categories from the bid header, whose BidTotal values default
            // to 0 in SQL.
            decimal bL=0,bM=0,bE=0;
            try { bL=Convert.ToDecimal(bid.Labor); } catch {}
            try { bM=Convert.ToDecimal(bid.Material); } catch {}
            try { bE=Convert.ToDecimal(bid.Equipment); } catch {}
            // These are the gaps between the header and the rows; a gap of at least 1.00 in any of
            // the three triggers reconciliation. For example, header labor of 10,000 against row
            // labor of 9,400 gives dL = 600.
            decimal dL=bL-sumL, dM=bM-sumM, dE=bE-sumE;
            if(Math.Abs(dL)>=1.00m||Math.Abs(dM)>=1.00m||Math.Abs(dE)>=1.00m) {
                // The gaps are spread by labor share, so nothing is adjusted when the rows have no
                // positive labor.
                if(sumL>0) {
                // Spread the residual over the sections in proportion to their labor share
                    var scaled=new List<dynamic>();
                    // Each row is rebuilt as an ExpandoObject with the same aliases, so the
                    // replacement list looks like the Dapper rows to later code.
                    foreach(var rb in items) {
                        decimal rbL=0,rbM=0,rbE=0,rbS=0,rbO=0;
                        try{rbL=Convert.ToDecimal(rb.Labor);}catch{}
                        try{rbM=Convert.ToDecimal(rb.Material);}catch{}
                        try{rbE=Convert.ToDecimal(rb.Equipment);}catch{}
                        try{rbS=Convert.ToDecimal(rb.Subcontract);}catch{}
                        try{rbO=Convert.ToDecimal(rb.Other);}catch{}
                        // frac is the row's share of total labor. With rows of 6,000 and 3,400
                        // labor and dL = 600, the first becomes 6,000 + 600 × 6000/9400 ≈ 6,382.98
                        // and the second ≈ 3,617.02, which together make 10,000. The material and
                        // equipment gaps are spread by the same labor share; subcontract and other
                        // are copied unchanged.
                        decimal frac=sumL>0?rbL/sumL:0;
                        decimal aL=rbL+dL*frac, aM=rbM+dM*frac, aE=rbE+dE*frac;
                        object? secUid=null;
                        // A row without a BidSectionUid member keeps a null section instead of
                        // throwing.
                        try{secUid=rb.BidSectionUid;}catch{}
                        dynamic rr=new System.Dynamic.ExpandoObject();
                        ((IDictionary<string,object?>)rr)["BidSectionUid"]=secUid;
                        ((IDictionary<string,object?>)rr)["Uid"]="";
                        ((IDictionary<string,object?>)rr)["Code"]="";
                        ((IDictionary<string,object?>)rr)["ItemName"]="";
                        ((IDictionary<string,object?>)rr)["Labor"]=aL;
                        ((IDictionary<string,object?>)rr)["Material"]=aM;
                        ((IDictionary<string,object?>)rr)["Equipment"]=aE;
                        ((IDictionary<string,object?>)rr)["Subcontract"]=rbS;
                        ((IDictionary<string,object?>)rr)["Other"]=rbO;
                        ((IDictionary<string,object?>)rr)["Total"]=aL+aM+aE+rbS+rbO;
                        // Total is recomputed from the adjusted categories, so it moves by the
                        // same amounts that were added to labor, material and equipment.
                        scaled.Add(rr);
                    }
                    // Swapped in only after every row is built; an exception part way through
                    // leaves the unadjusted rows in place.
                    items=scaled;
                }
            }
        }
        catch{}
    }
}
// If section-level summary returned $0s, fall back to per-item query
if (items.Count == 0)
{
    // Reached when both section-level sources gave no rows; an Estimate result with zero totals
    // still counts as rows. This schema query has no try of its own, so a failure here goes to the
    // error label.
    var biCols2 = (await conn.QueryAsync<string>(
        @"SELECT COLUMN_NAME
        FROM INFORMATION_SCHEMA.COLUMNS
        WHERE TABLE_NAME='BidItem' AND TABLE_SCHEMA='dbo'
        ORDER BY ORDINAL_POSITION")).ToList();
    // Without an ItemName column, names come from Description, and a null name shows as '(No
    // Name)'.
    bool hasItemName = biCols2.Any(c => c.Equals("ItemName", StringComparison.OrdinalIgnoreCase));
    bool hasActive   = biCols2.Any(c => c.Equals("IsActive", StringComparison.OrdinalIgnoreCase));
    bool hasBidSecUid= biCols2.Any(c => c.Equals("BidSectionUid", StringComparison.OrdinalIgnoreCase));
    bool hasSecUid   = biCols2.Any(c => c.Equals("SectionUid", StringComparison.OrdinalIgnoreCase));
    bool hasSortOrder= biCols2.Any(c => c.Equals("SortOrder", StringComparison.OrdinalIgnoreCase));
    string nameSel  = hasItemName ? "ISNULL(bi.ItemName,'(No Name)')" : "ISNULL(bi.Description,'(No Name)')";
    string activeF  = hasActive   ? "AND bi.IsActive=1" : "";
    // Same preference as the section-level query: BidSectionUid, then SectionUid, then a constant
    // null.
    string secSel   = hasBidSecUid? "bi.BidSectionUid" : hasSecUid ? "bi.SectionUid" : "CAST(NULL AS uniqueidentifier)";
    // Items sort by Code, after SortOrder when that column exists.
    string orderBy  = hasSortOrder? "bi.SortOrder, bi.Code" : "bi.Code";

    // Per-item totals straight from BidItemTotal when that table exists
    var fbCols = new List<string>();
            // Looks for BidItemTotal again; it can exist even when the section-level query kept
            // nothing because every total was zero.
            try { fbCols = (await conn.QueryAsync<string>(@"SELECT COLUMN_NAME
        FROM INFORMATION_SCHEMA.COLUMNS
        WHERE TABLE_NAME='BidItemTotal' AND TABLE_SCHEMA='dbo'
        ORDER BY ORDINAL_POSITION")).ToList(); } catch { }

    // With BidItemTotal present, one row is read per item. Items without a total row get zeros
    // through the LEFT JOIN and ISNULL.
    if (fbCols.Count > 0)
    {
        bool fbHasNew = fbCols.Any(c => c.Equals("LRealTotalAmount", StringComparison.OrdinalIgnoreCase));
        // Labor keeps the RealTotalAmount name unless LAmount is found; the other five names
        // follow fbHasNew alone.
        string fL = fbHasNew ? "LRealTotalAmount"
                  : fbCols.Any(c => c.Equals("LAmount", StringComparison.OrdinalIgnoreCase)) ? "LAmount" : "LRealTotalAmount";
        string fM = fbHasNew ? "MRealTotalAmount" : "MAmount";
        string fE = fbHasNew ? "ERealTotalAmount" : "EAmount";
        string fS = fbHasNew ? "SRealTotalAmount" : "SAmount";
        string fO = fbHasNew ? "ORealTotalAmount" : "OAmount";
        string fT = fbHasNew ? "RealTotalAmount"  : "TotalAmount";
        // Per-item rows carry Uid, Code and ItemName in addition to the section and cost aliases.
        var itemRows = await conn.QueryAsync($@"
                        SELECT bi.Uid, ISNULL(bi.Code,'') AS Code, {nameSel} AS ItemName,
                               {secSel} AS BidSectionUid,
                               ISNULL(bit.[{fL}],0) AS Labor,  ISNULL(bit.[{fM}],0) AS Material,
                               ISNULL(bit.[{fE}],0) AS Equipment, ISNULL(bit.[{fS}],0) AS Subcontract,
                               ISNULL(bit.[{fO}],0) AS Other,  ISNULL(bit.[{fT}],0) AS Total
                        FROM dbo.BidItem bi
                        LEFT JOIN dbo.BidItemTotal bit ON bi.Uid=bit.BidItemUid
                        WHERE bi.BidUid=@bidUid {activeF}
                        ORDER BY {orderBy}", new { bidUid });
        items = itemRows.ToList();
    }
    else
    {
        // Look for another table keyed by bid item that carries cost columns
        var fkRows = (await conn.QueryAsync(@"
                        SELECT c.TABLE_NAME, c.COLUMN_NAME AS FkCol
                        FROM INFORMATION_SCHEMA.COLUMNS c
                        WHERE c.TABLE_SCHEMA='dbo'
                          AND c.COLUMN_NAME IN ('ItemUid','BidItemUid','BidItem_Uid')
                        ORDER BY c.TABLE_NAME")).ToList();
        // Walks every dbo column named ItemUid, BidItemUid or BidItem_Uid, in table-name order, to
        // find a table that links to items and has a labor cost column.
        string? fallbackTable = null;
        string? fbFkCol = null;
        string? fL = null, fM = null, fE = null, fS = null, fO = null, fT = null;
        foreach (var fkRow in fkRows)
        {
            string tname = (string)fkRow.TABLE_NAME;
            string fkCol = (string)fkRow.FkCol;
            // Tables whose names start with Assembly, Master or Default are passed over.
            if (tname.StartsWith("Assembly", StringComparison.OrdinalIgnoreCase)
                || tname.StartsWith("Master", StringComparison.OrdinalIgnoreCase)
                || tname.StartsWith("Default", StringComparison.OrdinalIgnoreCase))
                continue;
            // One schema query is sent per candidate table until one qualifies.
            var tCols = (await conn.QueryAsync<string>(
                "SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME=@t AND TABLE_SCHEMA='dbo'", new { t = tname })).ToList();
            // Labor candidates are tried in the order listed; the first name found in the table is
            // used.
            string? tL = tCols.FirstOrDefault(c => c.Equals("LaborTotal",       StringComparison.OrdinalIgnoreCase))
                      ?? tCols.FirstOrDefault(c => c.Equals("LaborEstimate",    StringComparison.OrdinalIgnoreCase))
                      ?? tCols.FirstOrDefault(c => c.Equals("LRealTotalAmount", StringComparison.OrdinalIgnoreCase))
                      ?? tCols.FirstOrDefault(c => c.Equals("LTotalAmount",     StringComparison.OrdinalIgnoreCase))
                      ?? tCols.FirstOrDefault(c => c.Equals("LAmount",          StringComparison.OrdinalIgnoreCase));
            // A table without any of these labor columns is skipped. The first table that has one
            // is used and the loop stops, even if its other categories are missing.
            if (tL == null) continue;
            fallbackTable = tname;
            fbFkCol = fkCol;
            fL = tL;
            fM = tCols.FirstOrDefault(c => c.Equals("MaterialTotal",    StringComparison.OrdinalIgnoreCase))
              ?? tCols.FirstOrDefault(c => c.Equals("MaterialEstimate", StringComparison.OrdinalIgnoreCase))
              ?? tCols.FirstOrDefault(c => c.Equals("MRealTotalAmount", StringComparison.OrdinalIgnoreCase))
              ?? tCols.FirstOrDefault(c => c.Equals("MAmount",          StringComparison.OrdinalIgnoreCase));
            // For equipment, EquipmentEstimate is tried before EquipmentTotal, the reverse of the
            // order used for the other categories.
            fE = tCols.FirstOrDefault(c => c.Equals("EquipmentEstimate", StringComparison.OrdinalIgnoreCase))
              ?? tCols.FirstOrDefault(c => c.Equals("EquipmentTotal",    StringComparison.OrdinalIgnoreCase))
              ?? tCols.FirstOrDefault(c => c.Equals("ERealTotalAmount",  StringComparison.OrdinalIgnoreCase))
              ?? tCols.FirstOrDefault(c => c.Equals("EAmount",           StringComparison.OrdinalIgnoreCase));
            fS = tCols.FirstOrDefault(c => c.Equals("SubsTotal",        StringComparison.OrdinalIgnoreCase))
              ?? tCols.FirstOrDefault(c => c.Equals("SubsEstimate",     StringComparison.OrdinalIgnoreCase))
              ?? tCols.FirstOrDefault(c => c.Equals("SRealTotalAmount", StringComparison.OrdinalIgnoreCase))
              ?? tCols.FirstOrDefault(c => c.Equals("SAmount",          StringComparison.OrdinalIgnoreCase));
            fO = tCols.FirstOrDefault(c => c.Equals("OtherTotal",       StringComparison.OrdinalIgnoreCase))
              ?? tCols.FirstOrDefault(c => c.Equals("OtherEstimate",    StringComparison.OrdinalIgnoreCase))
              ?? tCols.FirstOrDefault(c => c.Equals("ORealTotalAmount", StringComparison.OrdinalIgnoreCase))
              ?? tCols.FirstOrDefault(c => c.Equals("OAmount",          StringComparison.OrdinalIgnoreCase));
            // Total is RealTotalAmount, then TotalAmount, then Total; with none, it is computed
            // from the categories.
            fT = tCols.FirstOrDefault(c => c.Equals("RealTotalAmount",  StringComparison.OrdinalIgnoreCase))
              ?? tCols.FirstOrDefault(c => c.Equals("TotalAmount",      StringComparison.OrdinalIgnoreCase))
              ?? tCols.FirstOrDefault(c => c.Equals("Total",            StringComparison.OrdinalIgnoreCase));
            break;
        }
        if (fallbackTable != null)
        {
            // Labor always exists for the chosen table; any other missing category sums to the
            // literal 0.
            string lSel = $"ISNULL(SUM(t.[{fL}]),0)";
            string mSel = fM != null ? $"ISNULL(SUM(t.[{fM}]),0)" : "0";
            string eSel = fE != null ? $"ISNULL(SUM(t.[{fE}]),0)" : "0";
            string sSel = fS != null ? $"ISNULL(SUM(t.[{fS}]),0)" : "0";
            string oSel = fO != null ? $"ISNULL(SUM(t.[{fO}]),0)" : "0";
            // Without a total column, Total is the sum of the five category sums.
            string tSel = fT != null ? $"ISNULL(SUM(t.[{fT}]),0)" : $"({lSel}+{mSel}+{eSel}+{sSel}+{oSel})";
            string nameExpr = hasItemName ? "bi.ItemName" : "bi.Description";
            // GROUP BY must list each non-aggregated expression. With no section column, secSel is
            // a constant null, so bi.Uid is listed again. Because bi.Uid is always grouped, each
            // item gets one row that sums all its linked rows.
            string secGroup = hasBidSecUid ? "bi.BidSectionUid" : hasSecUid ? "bi.SectionUid" : "bi.Uid";
            string fbSql = $@"
                            SELECT bi.Uid, ISNULL(bi.Code,'') AS Code, {nameSel} AS ItemName,
                                   {secSel} AS BidSectionUid,
                                   {lSel} AS Labor, {mSel} AS Material,
                                   {eSel} AS Equipment, {sSel} AS Subcontract,
                                   {oSel} AS Other,  {tSel} AS Total
                            FROM dbo.BidItem bi
                            LEFT JOIN dbo.[{fallbackTable}] t ON t.[{fbFkCol}] = bi.Uid
                            WHERE bi.BidUid=@bidUid {activeF}
                            GROUP BY bi.Uid, bi.Code, {nameExpr}, {secGroup}{(hasSortOrder ? ", bi.SortOrder" : "")}
                            ORDER BY {orderBy}";
            // The grouped SQL returns the same aliases as the BidItemTotal branch.
            var itemRows = await conn.QueryAsync(fbSql, new { bidUid });
            items = itemRows.ToList();
        }
        else
        {
            // tertiary fallback: no cost data at all
            var itemRows = await conn.QueryAsync($@"
                            SELECT bi.Uid, ISNULL(bi.Code,'') AS Code, {nameSel} AS ItemName,
                                   {secSel} AS BidSectionUid,
                                   0 AS Labor, 0 AS Material, 0 AS Equipment,
                                   0 AS Subcontract, 0 AS Other, 0 AS Total
                            FROM dbo.BidItem bi
                            WHERE bi.BidUid=@bidUid {activeF}
                            ORDER BY {orderBy}", new { bidUid });
            // Items are listed with every amount 0, so the tree can still show the bid's items and
            // sections.
            items = itemRows.ToList();
        }
    }
}
}
catch (Exception loadEx)
{
    while (panel.Controls.Count > 0) panel.Controls[0].Dispose();
    // Shown only for failures in the item stage; its text is the exception message.
    var errorLabel = new Label
    {
        Text = "⚠ Recap load error:\n" + loadEx.Message,
        ForeColor = Color.Red,
        Dock = DockStyle.Fill,
        Font = new Font("Segoe UI", 9f),
        Padding = new Padding(12)
    };
    panel.Controls.Add(errorLabel);
    // Ends the method, so markups, adjustments and the normal layout are skipped.
    return;
}
// Markups
var markups = new List<dynamic>();
// Markup loading has an empty catch, so any failure here leaves markups empty and the recap still
// renders.
try
{
    var mkCols = (await conn.QueryAsync<string>(
        @"SELECT COLUMN_NAME
        FROM INFORMATION_SCHEMA.COLUMNS
        WHERE TABLE_NAME='BidMarkup' AND TABLE_SCHEMA='dbo'
        ORDER BY ORDINAL_POSITION")).ToList();
    if (mkCols.Count > 0)
    {
        // The name column is MarkupName, then Name, then the first column.
        string mName   = mkCols.FirstOrDefault(c => c.Equals("MarkupName",   StringComparison.OrdinalIgnoreCase))
                      ?? mkCols.FirstOrDefault(c => c.Equals("Name",          StringComparison.OrdinalIgnoreCase))
                      ?? mkCols[0];
        // Pct and Amount become 0 when their columns are missing, so every row has the same three
        // aliases.
        string? mPct   = mkCols.FirstOrDefault(c => c.Equals("MarkupPercent", StringComparison.OrdinalIgnoreCase))
                      ?? mkCols.FirstOrDefault(c => c.Equals("Percent",       StringComparison.OrdinalIgnoreCase))
                      ?? mkCols.FirstOrDefault(c => c.Equals("Pct",           StringComparison.OrdinalIgnoreCase));
        string? mAmt   = mkCols.FirstOrDefault(c => c.Equals("MarkupAmount",  StringComparison.OrdinalIgnoreCase))
                      ?? mkCols.FirstOrDefault(c => c.Equals("Amount",        StringComparison.OrdinalIgnoreCase));
        // SortOrder is preferred over DisplayOrder; with neither, rows sort by Name, the first
        // selected column.
        string? mSort  = mkCols.FirstOrDefault(c => c.Equals("SortOrder",     StringComparison.OrdinalIgnoreCase))
                      ?? mkCols.FirstOrDefault(c => c.Equals("DisplayOrder",  StringComparison.OrdinalIgnoreCase));
        string pctSel = mPct != null ? $"ISNULL([{mPct}],0)" : "0";
        string amtSel  = mAmt  != null ? $"ISNULL([{mAmt}],0)"  : "0";
        string ordBy   = mSort != null ? $"[{mSort}]"           : "1";
        // The Name, Pct and Amount aliases are shared by markups and indirect markups, and both
        // lists go to the summary card.
        var rows = await conn.QueryAsync($@"SELECT ISNULL([{mName}],'') AS Name, {pctSel} AS Pct, {amtSel} AS Amount FROM dbo.BidMarkup WHERE BidUid=@bidUid ORDER BY {ordBy}", new { bidUid });
        markups = rows.ToList();
    }
}
catch { }
// Adjustments
var adjustments = new List<dynamic>();
// Adjustment loading also swallows errors, leaving an empty list.
try
{
    var adjCols = (await conn.QueryAsync<string>(
        @"SELECT COLUMN_NAME
        FROM INFORMATION_SCHEMA.COLUMNS
        WHERE TABLE_NAME='BidAdjustment' AND TABLE_SCHEMA='dbo'
        ORDER BY ORDINAL_POSITION")).ToList();
    if (adjCols.Count > 0)
    {
        // The name column is AdjustmentName, then Name, then the first column.
        string adjName = adjCols.FirstOrDefault(c => c.Equals("AdjustmentName", StringComparison.OrdinalIgnoreCase))
                      ?? adjCols.FirstOrDefault(c => c.Equals("Name",           StringComparison.OrdinalIgnoreCase))
                      ?? adjCols[0];
        // Amount is AdjustmentAmount, then Amount, else 0.
        string? adjAmt = adjCols.FirstOrDefault(c => c.Equals("AdjustmentAmount", StringComparison.OrdinalIgnoreCase))
                      ?? adjCols.FirstOrDefault(c => c.Equals("Amount",           StringComparison.OrdinalIgnoreCase));
        // Only SortOrder is honoured; otherwise rows sort by Name.
        string? adjSortCol = adjCols.FirstOrDefault(c => c.Equals("SortOrder", StringComparison.OrdinalIgnoreCase));
        string adjAmtSel  = adjAmt  != null ? $"ISNULL([{adjAmt}],0)" : "0";
        string adjOrderBy = adjSortCol != null ? $"[{adjSortCol}]" : "1";
        var adjRows = await conn.QueryAsync($@"SELECT ISNULL([{adjName}],'') AS Name, {adjAmtSel} AS Amount FROM dbo.BidAdjustment WHERE BidUid=@bidUid ORDER BY {adjOrderBy}", new { bidUid });
        adjustments = adjRows.ToList();
    }
}
catch { }
// Indirect cost markups — prefer the per-bid BidIndirectCostItem ledger; fall back to
// BidIndirectCostMarkupEntity, then to DefaultIndirectCostMarkup names joined through it.
var indirectMarkups = new List<dynamic>();
// The inner try guards the BidIndirectCostItem source so that its failure still lets the fallbacks
// run; the outer try guards the fallbacks themselves.
try
{
    try
    {
    // Lists all of BidIndirectCostItem's columns; a second query below limits them to text types
    // for the name.
    var bicsCols = (await conn.QueryAsync<string>(
        "SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME='BidIndirectCostItem' AND TABLE_SCHEMA='dbo'")).ToList();
    if (bicsCols.Count > 0)
    {
        // Resolve name column FIRST, and only accept genuine name-like columns —
        // otherwise a bad fallback (e.g. "Order" or ItemUid) reads GUIDs as names.
        var bicsStr = (await conn.QueryAsync<string>(
            "SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME='BidIndirectCostItem' AND TABLE_SCHEMA='dbo' AND DATA_TYPE IN ('nvarchar','varchar','nchar','char')")).ToList();
        // The name is taken only from these exact text columns; with none, this source is skipped
        // entirely.
        string? bName   = bicsStr.FirstOrDefault(c => c.Equals("Name",        StringComparison.OrdinalIgnoreCase))
                       ?? bicsStr.FirstOrDefault(c => c.Equals("ItemName",    StringComparison.OrdinalIgnoreCase))
                       ?? bicsStr.FirstOrDefault(c => c.Equals("Description", StringComparison.OrdinalIgnoreCase))
                       ?? bicsStr.FirstOrDefault(c => c.Equals("Caption",     StringComparison.OrdinalIgnoreCase))
                       ?? bicsStr.FirstOrDefault(c => c.Equals("Title",       StringComparison.OrdinalIgnoreCase));
        // Percent goes from exact names to any column whose name contains Percent or Pct, checked
        // across all columns, not just numeric ones.
        string? bPct    = bicsCols.FirstOrDefault(c => c.Equals("Percent",  StringComparison.OrdinalIgnoreCase))
                       ?? bicsCols.FirstOrDefault(c => c.Equals("Rate",     StringComparison.OrdinalIgnoreCase))
                       ?? bicsCols.FirstOrDefault(c => c.Contains("Percent", StringComparison.OrdinalIgnoreCase))
                       ?? bicsCols.FirstOrDefault(c => c.Contains("Pct",   StringComparison.OrdinalIgnoreCase));
        // LaborValue is tried first as the amount, then Amount, Value, and any column whose name
        // contains Amount.
        string? bAmt    = bicsCols.FirstOrDefault(c => c.Equals("LaborValue", StringComparison.OrdinalIgnoreCase))
                       ?? bicsCols.FirstOrDefault(c => c.Equals("Amount",     StringComparison.OrdinalIgnoreCase))
                       ?? bicsCols.FirstOrDefault(c => c.Equals("Value",      StringComparison.OrdinalIgnoreCase))
                       ?? bicsCols.FirstOrDefault(c => c.Contains("Amount",   StringComparison.OrdinalIgnoreCase));
        // Order is tried first, then SortOrder, then SeqId.
        string? bSort   = bicsCols.FirstOrDefault(c => c.Equals("Order",     StringComparison.OrdinalIgnoreCase))
                       ?? bicsCols.FirstOrDefault(c => c.Equals("SortOrder", StringComparison.OrdinalIgnoreCase))
                       ?? bicsCols.FirstOrDefault(c => c.Equals("SeqId",     StringComparison.OrdinalIgnoreCase));
        string? bActive = bicsCols.FirstOrDefault(c => c.Equals("IsActive",  StringComparison.OrdinalIgnoreCase));
        string? bChk    = bicsCols.FirstOrDefault(c => c.Equals("IsChecked", StringComparison.OrdinalIgnoreCase));
        if (bName != null)
        {
            string pSel   = bPct   != null ? $"ISNULL([{bPct}],0)"   : "0";
            string aSel   = bAmt   != null ? $"ISNULL([{bAmt}],0)"   : "0";
            string oSel   = bSort  != null ? $"[{bSort}]"             : "1";
            // An IsActive filter is preferred over IsChecked. The join branch later rewrites 'AND
            // ' to 'AND i.' so the filtered column is qualified with the item alias.
            string fl     = bActive != null ? "AND IsActive=1" : bChk != null ? "AND IsChecked=1" : "";

            string bSql;
            // If BidIndirectCostItem has its own BidUid, load directly — most reliable
            if (bicsCols.Any(c => c.Equals("BidUid", StringComparison.OrdinalIgnoreCase)))
            {
                bSql = $"SELECT ISNULL([{bName}],'') AS Name, {pSel} AS Pct, {aSel} AS Amount " +
                       $"FROM dbo.BidIndirectCostItem WHERE BidUid=@bidUid {fl} ORDER BY {oSel}";
            }
            else
            {
                // Otherwise join through the markup entity's link to the item
                var _fkCols = (await conn.QueryAsync<string>(
                    "SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME='BidIndirectCostMarkupEntity' AND TABLE_SCHEMA='dbo'")).ToList();
                // The link column is any BidIndirectCostMarkupEntity column whose name contains
                // IndirectCostItem and ends in Uid.
                var bFkCol = _fkCols.FirstOrDefault(c =>
                    c.Contains("IndirectCostItem", StringComparison.OrdinalIgnoreCase) && c.EndsWith("Uid", StringComparison.OrdinalIgnoreCase));
                if (bFkCol != null)
                {
                    // Replace adds the i. alias inside each bracketed column; a literal 0 has no
                    // bracket and stays 0. Rows are ordered by the entity's SeqId when it exists.
                    bSql = $"SELECT ISNULL(i.[{bName}],'') AS Name, {pSel.Replace("[", "i.[")} AS Pct, {aSel.Replace("[", "i.[")} AS Amount " +
                           $"FROM dbo.BidIndirectCostMarkupEntity me " +
                           $"JOIN dbo.BidIndirectCostItem i ON i.Uid=me.[{bFkCol}] " +
                           $"WHERE me.BidUid=@bidUid {fl.Replace("AND ", "AND i.")} " +
                           $"ORDER BY {(_fkCols.Any(c => c.Equals("SeqId", StringComparison.OrdinalIgnoreCase)) ? "me.SeqId" : "1")}";
                }
                else
                {
                    // TOP 0 returns no rows but keeps the same aliases, so the code after it still
                    // runs and the fallbacks take over.
                    bSql = "SELECT TOP 0 '' AS Name, 0 AS Pct, 0 AS Amount FROM dbo.BidIndirectCostItem";
                }
            }
            var rows = await conn.QueryAsync(bSql, new { bidUid });
            // A name is kept only if it is nonempty, under 150 characters, not a Guid, and not all
            // digits once commas, dots and dashes are removed, and if it contains a letter. For
            // example, '1,250.00' is dropped and 'Overhead 5%' is kept.
            indirectMarkups = rows.Where(r => {
                try {
                    string v = Convert.ToString(r.Name) ?? "";
                    if (v.Length == 0 || v.Length >= 150) return false;
                    if (Guid.TryParse(v, out _)) return false;
                    if (v.Replace(",","").Replace(".","").Replace("-","").All(char.IsDigit)) return false;
                    return v.Any(char.IsLetter);
                } catch { return false; }
            }).ToList();
        }
    }
    }
    catch { }
    // Fall back to BidIndirectCostMarkupEntity if BidIndirectCostItem yielded nothing or failed.
    // Use a text-typed column for the Name so FK/numeric columns don't end up as names.
    if (indirectMarkups.Count == 0)
    {
        // Only text-typed columns are considered for the name here.
        var bmeAllCols = (await conn.QueryAsync<string>(
            "SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME='BidIndirectCostMarkupEntity' AND TABLE_SCHEMA='dbo' AND DATA_TYPE IN ('nvarchar','varchar','nchar','char')")).ToList();
        // With no text column at all, this source is skipped.
        if (bmeAllCols.Count > 0)
        {
            // Prefer a text column containing "Name", else the first text column
            string nameCol  = bmeAllCols.FirstOrDefault(c => c.Contains("Name",      StringComparison.OrdinalIgnoreCase))
                          ?? bmeAllCols[0];
            // Percent/Amount come from numeric columns (any type, by keyword)
            var bmeNumCols = (await conn.QueryAsync<string>(
                "SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME='BidIndirectCostMarkupEntity' AND TABLE_SCHEMA='dbo'")).ToList();
            // Percent and amount are matched by substring over all columns: Percent, then Rate,
            // and Amount. Only SeqId is used for sorting.
            string? pctCol  = bmeNumCols.FirstOrDefault(c => c.Contains("Percent", StringComparison.OrdinalIgnoreCase))
                          ?? bmeNumCols.FirstOrDefault(c => c.Contains("Rate",    StringComparison.OrdinalIgnoreCase));
            string? amtCol  = bmeNumCols.FirstOrDefault(c => c.Contains("Amount",  StringComparison.OrdinalIgnoreCase));
            string? sortCol = bmeNumCols.FirstOrDefault(c => c.Equals("SeqId",     StringComparison.OrdinalIgnoreCase));
            string pctSel = pctCol  != null ? $"ISNULL([{pctCol}],0)"  : "0";
            string amtSel = amtCol  != null ? $"ISNULL([{amtCol}],0)"  : "0";
            string ordBy  = sortCol != null ? $"[{sortCol}]"           : "1";
            // Casting to nvarchar(200) gives Name one text type whichever text column was chosen.
            string mSql = $"SELECT ISNULL(CAST([{nameCol}] AS nvarchar(200)),'') AS Name, {pctSel} AS Pct, {amtSel} AS Amount " +
                          $"FROM dbo.BidIndirectCostMarkupEntity WHERE BidUid=@bidUid ORDER BY {ordBy}";
                var rows = await conn.QueryAsync(mSql, new { bidUid });
                // Only include rows whose name contains a letter (genuine dimension name)
                indirectMarkups = rows.Where(r => {
                    try {
                        string v = Convert.ToString(r.Name) ?? "";
                        // This filter also rejects one-character names, which the first source
                        // accepts.
                        if (v.Length <= 1 || v.Length >= 150) return false;
                        if (Guid.TryParse(v, out _)) return false;
                        if (v.Replace(",","").Replace(".","").Replace("-","").All(char.IsDigit)) return false;
                        return v.Any(char.IsLetter);
                    } catch { return false; }
                }).ToList();
            }
        }
        // Fall back to DefaultIndirectCostMarkup names, joined through BidIndirectCostMarkupEntity
        if (indirectMarkups.Count == 0)
        {
            try
            {
            // Both column lists are read up front; the entity list supplies the link, percent,
            // amount and order columns.
            var defaultCols = (await conn.QueryAsync<string>("SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME='DefaultIndirectCostMarkup' AND TABLE_SCHEMA='dbo'")).ToList();
            var entityCols  = (await conn.QueryAsync<string>("SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME='BidIndirectCostMarkupEntity' AND TABLE_SCHEMA='dbo'")).ToList();
            if (defaultCols.Count > 0)
            {
                var defaultTextCols = (await conn.QueryAsync<string>("SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME='DefaultIndirectCostMarkup' AND TABLE_SCHEMA='dbo' AND DATA_TYPE IN ('nvarchar','varchar','nchar','char')")).ToList();
                // The name is the first of Name, DisplayName, Caption or Description among the
                // text columns, then any text column containing Name.
                string? nameCol  = defaultTextCols.FirstOrDefault(c => c.Equals("Name",        StringComparison.OrdinalIgnoreCase))
                                ?? defaultTextCols.FirstOrDefault(c => c.Equals("DisplayName",  StringComparison.OrdinalIgnoreCase))
                                ?? defaultTextCols.FirstOrDefault(c => c.Equals("Caption",      StringComparison.OrdinalIgnoreCase))
                                ?? defaultTextCols.FirstOrDefault(c => c.Equals("Description",  StringComparison.OrdinalIgnoreCase))
                                ?? defaultTextCols.FirstOrDefault(c => c.Contains("Name",       StringComparison.OrdinalIgnoreCase));
                // The link column is searched by DefaultIndirectCostMarkup, then DefaultMarkup,
                // then MarkupUid within names ending in Uid; the plain Uid column is excluded from
                // the last test.
                string? fkCol    = entityCols.FirstOrDefault(c => c.Contains("DefaultIndirectCostMarkup", StringComparison.OrdinalIgnoreCase) && c.EndsWith("Uid", StringComparison.OrdinalIgnoreCase))
                                ?? entityCols.FirstOrDefault(c => c.Contains("DefaultMarkup",             StringComparison.OrdinalIgnoreCase) && c.EndsWith("Uid", StringComparison.OrdinalIgnoreCase))
                                ?? entityCols.FirstOrDefault(c => c.Contains("MarkupUid",                 StringComparison.OrdinalIgnoreCase) && !c.Equals("Uid", StringComparison.OrdinalIgnoreCase));
                string? pctCol   = entityCols.FirstOrDefault(c => c.Contains("Percent", StringComparison.OrdinalIgnoreCase))
                                ?? entityCols.FirstOrDefault(c => c.Contains("Rate",    StringComparison.OrdinalIgnoreCase));
                string? amtCol   = entityCols.FirstOrDefault(c => c.Contains("Amount",  StringComparison.OrdinalIgnoreCase));
                string? ordCol   = entityCols.FirstOrDefault(c => c.Equals("SeqId",     StringComparison.OrdinalIgnoreCase))
                                ?? entityCols.FirstOrDefault(c => c.Equals("SortOrder", StringComparison.OrdinalIgnoreCase))
                                ?? entityCols.FirstOrDefault(c => c.Equals("Order",     StringComparison.OrdinalIgnoreCase));
                string pctSel = pctCol != null ? $"ISNULL(me.[{pctCol}],0)" : "0";
                string amtSel = amtCol != null ? $"ISNULL(me.[{amtCol}],0)" : "0";
                string ordExpr = ordCol != null ? $"me.[{ordCol}]"            : "1";
                // The join needs both a name and a link column; with only a name, the next branch
                // lists default names without amounts.
                if (nameCol != null && fkCol != null)
                {
                    string jSql = $"SELECT ISNULL(d.[{nameCol}],'') AS Name, {pctSel} AS Pct, {amtSel} AS Amount " +
                                  $"FROM dbo.BidIndirectCostMarkupEntity me " +
                                  $"JOIN dbo.DefaultIndirectCostMarkup d ON d.Uid = me.[{fkCol}] " +
                                  $"WHERE me.BidUid=@bidUid ORDER BY {ordExpr}";
                    var rows = await conn.QueryAsync(jSql, new { bidUid });
                    // This filter keeps the length, Guid and letter tests but not the digits-only
                    // test.
                    indirectMarkups = rows.Where(r => { try { string v = Convert.ToString(r.Name) ?? ""; return v.Length > 1 && v.Length < 150 && !Guid.TryParse(v, out _) && v.Any(char.IsLetter); } catch { return false; } }).ToList();
                }
                else if (nameCol != null)
                {
                    // No FK either — show distinct default markup names with no amounts
                    string dSql = $"SELECT ISNULL([{nameCol}],'') AS Name, 0 AS Pct, 0 AS Amount FROM dbo.DefaultIndirectCostMarkup ORDER BY 1";
                    // Lists every default markup name, not only those tied to this bid; bidUid is
                    // passed, but the SQL has no parameter for it. Pct and Amount are 0.
                    var rows = await conn.QueryAsync(dSql, new { bidUid });
                    // Only length and the presence of a letter are checked here.
                    indirectMarkups = rows.Where(r => { try { string v = Convert.ToString(r.Name) ?? ""; return v.Length > 1 && v.Length < 150 && v.Any(char.IsLetter); } catch { return false; } }).ToList();
                }
            }
            }
            catch { }
        }
    }
    catch { }
// ── Rebuild as Panel for correct full-width sizing ─────────────────────
panel.SuspendLayout();
while (panel.Controls.Count > 0) panel.Controls[0].Dispose();
// Layout is suspended while the old controls are disposed and the new ones added, then resumed
// with one layout pass.
var recapHost = new Panel { Dock = DockStyle.Fill, BackColor = Theme.AppTheme.BgMain };
// The summary card receives the header row together with the markup, adjustment and indirect
// markup lists, any of which may be empty.
var summaryCard = BuildRecapSummaryCard(bid, markups, adjustments, indirectMarkups);
summaryCard.Dock = DockStyle.Right;
summaryCard.Width = 310;
var leftSpacer = new Panel { Dock = DockStyle.Right, Width = 8, BackColor = Theme.AppTheme.BgMain };
// The tree receives the header, the sections and the items, whichever sources they came from.
var treePanel = BuildRecapTreeGrid(bid, sections, items);
treePanel.Dock = DockStyle.Fill;
// WinForms docks children from the last-added to the first-added. summaryCard therefore takes the
// right 310 pixels, the spacer the next 8, and treePanel fills the rest; changing the Add order
// changes this layout.
recapHost.Controls.Add(treePanel);
recapHost.Controls.Add(leftSpacer);
recapHost.Controls.Add(summaryCard);
panel.Controls.Add(recapHost);
panel.ResumeLayout(true);
}
catch (Exception ex)
{
    while (panel.Controls.Count > 0) panel.Controls[0].Dispose();
    // Any other failure clears the panel again and adds the control returned by CreateError, built
    // from the exception message.
    panel.Controls.Add(Helpers.ViewHelper.CreateError("Bid recap error: " + ex.Message));
}
}
    }
}
