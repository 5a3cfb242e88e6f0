/*
 * Builds plain-text diagnostic reports from the current database. The reports cover labor regions,
 * the labor rates for one bid, a bid's GC items, the recap tables' schema and data, and the column
 * layout of BidGCItem. Most Dump methods write a 66-character '=' banner naming the database, open
 * their own connection through _db, and read Dapper dynamic rows. They append lines to a local
 * StringBuilder and catch exceptions into an "ERROR:" line, so the caller still gets partial text.
 * DumpGCSchemaAsync has no catch, so its errors reach the caller; it relies on
 * GetTableColumnsAsync for rows and Group for sectioning. MkToolBtn is a small helper that builds
 * a themed, auto-sizing toolbar button.
 */
using LordeNix.Data;
using LordeNix.Theme;
using Dapper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using LordeNix;

namespace LordeNix.Views
{
    public partial class SchemaView : BaseView
    {
        // ── Labor Regions + Rates ──────────────────────────────
        private async Task<string> DumpLaborRegionsAsync()
        {
            var sb = new System.Text.StringBuilder();
            var line = new string('=', 66);
            sb.AppendLine(line);
            sb.AppendLine("LABOR REGIONS");
            sb.AppendLine($"Database: {_db.CurrentDatabase}   {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine(line);
            try
            {
                // The using declaration disposes the connection when the try block exits, whether
                // it exits normally or by throwing.
                using var conn = await _db.OpenConnectionAsync();
                // Regions come back in their [Order] sequence, and Order is printed with D2, so an
                // order of 3 shows as "[03]".
                var regions = (await conn.QueryAsync(
                    "SELECT Uid, Name, [Order] FROM dbo.LaborRegions ORDER BY [Order]")).ToList();
                sb.AppendLine($"{regions.Count} regions:");
                foreach (var r in regions)
                {
                    sb.AppendLine($"  [{r.Order:D2}] {r.Name}  (Uid: {r.Uid})");
                    // Runs one extra COUNT query per region on the same open connection, so 5
                    // regions cost 6 round trips in total.
                    var cnt = await conn.ExecuteScalarAsync<int>(
                        "SELECT COUNT(*) FROM dbo.MasterLaborClassItem WHERE LaborRegionUid=@uid",
                        new { uid = r.Uid });
                    sb.AppendLine($"       Rate rows: {cnt}");
                }
            }
            catch (Exception ex) { sb.AppendLine($"ERROR: {ex.Message}"); }
            // If a query fails midway, the text built so far is returned with the ERROR line after
            // it.
            return sb.ToString();
        }

        // ── Labor Rates for active bid ─────────────────────────
        private async Task<string> DumpBidLaborRatesAsync(string bidUid)
        {
            var sb = new System.Text.StringBuilder();
            var line = new string('=', 66);
            sb.AppendLine(line);
            sb.AppendLine($"LABOR RATES FOR BID");
            sb.AppendLine($"BidUid: {bidUid}   Database: {_db.CurrentDatabase}");
            sb.AppendLine(line);
            try
            {
                using var conn = await _db.OpenConnectionAsync();
                // Only labor classes referenced by at least one BidGCItem of this bid are
                // included. Sorting by class name first keeps each class's rows together, which
                // the header logic below depends on.
                var rows = (await conn.QueryAsync(@"
                SELECT mc.Name AS Class, lr.Name AS Region,
                    i.ItemName, i.RegularTimeVal, i.OverTimeVal, i.DoubleTimeVal, i.Rate
                FROM dbo.MasterLaborClassItem i
                JOIN dbo.MasterLaborClass mc ON mc.Uid=i.LaborClassUid
                JOIN dbo.LaborRegions lr ON lr.Uid=i.LaborRegionUid
                WHERE i.LaborClassUid IN (
                    SELECT DISTINCT LaborClassUid FROM dbo.BidGCItem
                    WHERE BidUid=@bidUid AND LaborClassUid IS NOT NULL
                )
                ORDER BY mc.Name, lr.[Order], i.[Order]",
                    new { bidUid })).ToList();
                // Starts empty, so the first row's class prints a header unless that class name is
                // itself an empty string.
                string lastClass = "";
                foreach (var r in rows)
                {
                    if ((string)r.Class != lastClass)
                    {
                        sb.AppendLine($"\n-- {r.Class}");
                        lastClass = (string)r.Class;
                    }
                    // Region and item name are left-aligned to 25 and 30 characters, and the three
                    // time values use N2, so 45.5 prints as "45.50".
                    sb.AppendLine($"  {r.Region,-25} {r.ItemName,-30} " +
                                  $"Reg:{r.RegularTimeVal:N2}  OT:{r.OverTimeVal:N2}  DT:{r.DoubleTimeVal:N2}");
                }
                // The header banner is still returned above this message when the bid uses no
                // labor classes.
                if (!rows.Any()) sb.AppendLine("No labor classes used in this bid.");
            }
            catch (Exception ex) { sb.AppendLine($"ERROR: {ex.Message}"); }
            return sb.ToString();
        }

        /// <summary>
        /// Wraps the theme's button factory, letting the button resize to fit its text and adding
        /// 12 pixels of horizontal and 4 of vertical padding.
        /// </summary>
        private static Button MkToolBtn(string text, bool primary)
        {
            var btn = AppTheme.MakeButton(text, primary);
            btn.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            btn.Padding = new Padding(12, 4, 12, 4);
            return btn;
        }
        // ── GrandCalc + GCItems ──────────────────────────────────────────────
        private async Task<string> DumpGCDataAsync(string bidUid)
        {
            var sb = new System.Text.StringBuilder();
            var line = new string('=', 66);
            sb.AppendLine(line);
            sb.AppendLine("GRANDCALC DATA  (BidUid = " + bidUid + ")");
            sb.AppendLine("Database: " + _db.CurrentDatabase +
                          "   " + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine(line);
            try
            {
                using var conn = await _db.OpenConnectionAsync();

                // ── Count first — so we know if there's anything to read ──
                int total = await conn.ExecuteScalarAsync<int>(
                    "SELECT COUNT(*) FROM dbo.BidGCItem WHERE BidUid = @b", new { b = bidUid });

                sb.AppendLine();
                if (total == 0)
                {
                    sb.AppendLine("No GCItems found for this BidUid.");
                    return sb.ToString();
                }

                sb.AppendLine($"Total GCItems catalog items: {total}");

                // Show all distinct TypeSources in this bid
                var typeSources = (await conn.QueryAsync(
                    @"SELECT DISTINCT TypeSource, COUNT(*) AS Cnt
                      FROM dbo.BidGCItem
                      WHERE BidUid = @b
                      GROUP BY TypeSource
                      ORDER BY TypeSource", new { b = bidUid })).ToList();

                sb.AppendLine("TypeSource breakdown:");
                // Labels for known TypeSource codes. Lookups use the default case-sensitive
                // comparer, so "labor" would miss and print "??".
                var tsMap = new Dictionary<string, string>
                {
                    { "GRANDCALC",    "GrandCalc/Master pricing (catalog)" },
                    { "MASTERGC",     "Master GC Items (legacy label)" },
                    { "ASSEMBLY",     "Assemblies / Pricing Tables" },
                    { "LABOR",        "Labor Items" },
                    { "SERVICE",      "Services / Subcontractors" },
                    { "EQUIPMENT",    "Equipment" },
                    { "ALLOWANCE",    "Allowances / PD Terms" },
                    { "GENERAL",      "General Company Terms" },
                    { "RECAP10",        "Recap: Company Overhead (lb)" },
                    { "RECAP_OVERHEAD", "Recap: Overhead (lb)" },
                    { "RECAP_FEE",      "Recap: Profit (lf)" },
                    { "RECAP_BOND",     "Recap: Bond (lv)" },
                    { "RECAP_ITB",      "Recap: In Lieu of Bond (lz)" },
                };
                foreach (var r in typeSources)
                {
                    // A NULL TypeSource is shown as "(null)", which has no entry in the map and so
                    // gets "??".
                    string ts = (string)(r.TypeSource ?? "(null)");
                    string desc = tsMap.TryGetValue(ts, out var d) ? d : "??";
                    // The code is padded to 20 characters and the count to 5, so a count of 12
                    // reads "x 12   ".
                    sb.AppendLine($"  {ts,-20} x {(long)r.Cnt,-5}  -- {desc}");
                }

                // Show all rows grouped by TypeSource
                var rows = (await conn.QueryAsync(
                    @"SELECT TypeSource, ItemCode, ItemName, Units,
                             QtyFormula, CalcFormula, VarFormula,
                             AliasName, IsRecap
                      FROM dbo.BidGCItem
                      WHERE BidUid = @b
                      ORDER BY TypeSource, ItemName", new { b = bidUid })).ToList();

                // Grouping depends on the query's ORDER BY TypeSource. rowNum is never reset, so
                // numbering runs continuously across groups: if the first group ends at 7, the
                // next starts at 8.
                string lastTs = "";
                int rowNum = 0;
                foreach (var r in rows)
                {
                    string ts = (string)(r.TypeSource ?? "(null)");
                    if (ts != lastTs)
                    {
                        sb.AppendLine();
                        sb.AppendLine($"-- {ts} " +
                            (tsMap.TryGetValue(ts, out var hd) ? " -- " + hd : ""));
                        lastTs = ts;
                    }
                    rowNum++;
                    // A null ItemCode or Units prints as padded blanks rather than failing the
                    // format.
                    sb.AppendLine($"  {rowNum,3}. {(string)r.ItemName,-45}  Code:{(string)r.ItemCode ?? "",-12} Units:{(string)r.Units ?? "",-6}");
                    // Each formula or alias line appears only when its value is non-empty, so an
                    // item with no formulas takes exactly one line.
                    if (!string.IsNullOrEmpty((string)r.QtyFormula))
                        sb.AppendLine($"         QtyFormula : {(string)r.QtyFormula}");
                    if (!string.IsNullOrEmpty((string)r.CalcFormula))
                        sb.AppendLine($"         CalcFormula: {(string)r.CalcFormula}");
                    if (!string.IsNullOrEmpty((string)r.VarFormula))
                        sb.AppendLine($"         VarFormula : {(string)r.VarFormula}");
                    if (!string.IsNullOrEmpty((string)r.AliasName))
                        sb.AppendLine($"         AliasName  : {(string)r.AliasName}");
                }
            }
            catch (Exception ex)
            {
                sb.AppendLine("ERROR: " + ex.Message);
            }
            return sb.ToString();
        }

        // ── Bid Recap Schema (Scale, TierMarkup, MasterBid relevant cols) ────
        private async Task<string> DumpBidRecapSchemaAsync()
        {
            var sb = new System.Text.StringBuilder();
            var line = new string('=', 66);
            sb.AppendLine(line);
            sb.AppendLine("BID RECAP SCHEMA");
            sb.AppendLine("Database: " + _db.CurrentDatabase);
            sb.AppendLine(line);
            try
            {
                using var conn = await _db.OpenConnectionAsync();

                // The same INFORMATION_SCHEMA query runs once for each of the three fixed table
                // names.
                foreach (string tbl in new[] { "Scale", "TierMarkup", "MasterBid" })
                {
                    // {"-",2} right-aligns "-" in two characters, so the heading reads " ---
                    // dbo.Scale --".
                    sb.AppendLine($"\n{"-",2}-- dbo.{tbl} --");
                    var cols = (await conn.QueryAsync(
                        @"SELECT ORDINAL_POSITION, COLUMN_NAME, DATA_TYPE,
                                  CHARACTER_MAXIMUM_LENGTH, NUMERIC_PRECISION, NUMERIC_SCALE,
                                  IS_NULLABLE
                           FROM INFORMATION_SCHEMA.COLUMNS
                           WHERE TABLE_NAME=@tbl AND TABLE_SCHEMA='dbo'
                           ORDER BY ORDINAL_POSITION", new { tbl })).ToList();
                    // A table missing from dbo returns no rows and leaves only its heading. Any
                    // IS_NULLABLE value other than "YES" is printed as NOT NULL.
                    foreach (var c in cols)
                        sb.AppendLine($"  [{c.ORDINAL_POSITION:D2}] {(string)c.COLUMN_NAME,-30} {(string)c.DATA_TYPE,-18} {(string)(c.IS_NULLABLE == "YES" ? "NULL" : "NOT NULL")}");
                }
            }
            catch (Exception ex) { sb.AppendLine("ERROR: " + ex.Message); }
            return sb.ToString();
        }

        // ── Bid Recap Data (from ControlValues + Scale/TierMarkup rows for active bid)
        private async Task<string> DumpBidRecapDataAsync(string bidUid)
        {
            var sb = new System.Text.StringBuilder();
            var line = new string('=', 66);
            sb.AppendLine(line);
            sb.AppendLine("BID RECAP DATA  (BidUid = " + bidUid + ")");
            sb.AppendLine("Database: " + _db.CurrentDatabase + "   " +
                          System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine(line);
            try
            {
                using var conn = await _db.OpenConnectionAsync();

                // ── 1. Recap-relevant columns in active bid ControlValues ─
                sb.AppendLine("\n-- ControlValues (recap columns) --");
                // These names go straight into the SELECT. If any one column is absent, the whole
                // query fails and only this section reports the error.
                var ctrlCols = new[] {
                    "CompanyOverhead","Overhead","Profit","IsProfit2",
                    "BondRate","PerformRate","AreaBondRate","AreaPerformRate",
                    "InliewofBondRate","InLieuBond","InLieuBondRate",
                    "TriPerformRate","SnowAddress","SnowCity","SnowZip","SnowCounty"
                };
                // Each of the four sections has its own try, so a failure in one still lets the
                // later sections run on the same connection.
                try
                {
                    // The query has no WHERE clause, so it reads whichever row comes first, not a
                    // row tied to bidUid; an empty table gives null.
                    var row = await conn.QueryFirstOrDefaultAsync(
                        $"SELECT {string.Join(", ", ctrlCols)} FROM dbo.ControlValues");
                    if (row != null)
                    {
                        // Dapper's dynamic rows can be read as a column-name dictionary, which
                        // allows lookup by name.
                        var rd = (IDictionary<string, object>)row;
                        foreach (var k in ctrlCols)
                        {
                            object v = rd.TryGetValue(k, out var rv) ? rv : "(n/a)";
                            // Both a CLR null and DBNull print as "(null)"; a name missing from
                            // the row prints "(n/a)".
                            sb.AppendLine($"  {k,-22} = {(v == null || v == DBNull.Value ? "(null)" : v)}");
                        }
                    }
                    else
                    {
                        sb.AppendLine("  No ControlValues row found.");
                    }
                }
                catch (Exception ex) { sb.AppendLine("  ERROR: " + ex.Message); }

                // ── 2. Scale rows ─────────────────────────────────────────
                sb.AppendLine("\n-- Scale table (rows where OverheadRate IS NOT NULL) --");
                try
                {
                    // Discover actual column names first — don't hardcode
                    var scaleCols = (await conn.QueryAsync<string>(
                        @"SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS
                          WHERE TABLE_NAME='Scale' AND TABLE_SCHEMA='dbo'
                          ORDER BY ORDINAL_POSITION")).ToList();
                    sb.AppendLine("  Scale columns: " + string.Join(", ", scaleCols));

                    // If Scale has no OverheadRate column, this throws and the catch below records
                    // it in place of rows.
                    var scaleRows = (await conn.QueryAsync(
                        $"SELECT * FROM dbo.Scale WHERE OverheadRate IS NOT NULL")).ToList();
                    if (scaleRows.Count == 0)
                        sb.AppendLine("  No Scale rows found.");
                    else
                        foreach (var r in scaleRows)
                        {
                            var rd = (IDictionary<string, object>)r;
                            // Each row becomes one line of Key=Value pairs in column order,
                            // separated by two spaces.
                            sb.AppendLine("  " + string.Join("  ",
                                rd.Select(kv => $"{kv.Key}={kv.Value ?? "(null)"}")));
                        }
                }
                catch (Exception ex) { sb.AppendLine("  ERROR: " + ex.Message); }

                // ── 3. TierMarkup rows ────────────────────────────────────
                sb.AppendLine("\n-- TierMarkup table (all rows) --");
                try
                {
                    var tmCols = (await conn.QueryAsync<string>(
                        @"SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS
                          WHERE TABLE_NAME='TierMarkup' AND TABLE_SCHEMA='dbo'
                          ORDER BY ORDINAL_POSITION")).ToList();
                    sb.AppendLine("  TierMarkup columns: " + string.Join(", ", tmCols));

                    // Every TierMarkup row is printed, unfiltered, in the same Key=Value line
                    // format as Scale.
                    var tmRows = (await conn.QueryAsync(
                        "SELECT * FROM dbo.TierMarkup")).ToList();
                    if (tmRows.Count == 0)
                        sb.AppendLine("  No TierMarkup rows.");
                    else
                        foreach (var r in tmRows)
                        {
                            var rd = (IDictionary<string, object>)r;
                            sb.AppendLine("  " + string.Join("  ",
                                rd.Select(kv => $"{kv.Key}={kv.Value ?? "(null)"}")));
                        }
                }
                catch (Exception ex) { sb.AppendLine("  ERROR: " + ex.Message); }

                // ── 4. MasterBid recap columns for this bid ───────────────
                sb.AppendLine("\n-- MasterBid recap-relevant columns for BidUid --");
                try
                {
                    // Only select columns that actually exist
                    var mbCols = (await conn.QueryAsync<string>(
                        @"SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS
                          WHERE TABLE_NAME='MasterBid' AND TABLE_SCHEMA='dbo'
                          AND COLUMN_NAME IN (
                              'Overhead','Profit','BondRate','PerformRate',
                              'RecapCO10Percentage','RecapOverheadPercentage'
                          )
                          ORDER BY ORDINAL_POSITION")).ToList();

                    if (mbCols.Count == 0)
                    {
                        sb.AppendLine("  No recap columns found in MasterBid.");
                    }
                    else
                    {
                        // The column names interpolated here come from the schema query above. The
                        // bid id itself is passed as a parameter.
                        string colList = string.Join(", ", mbCols);
                        var mbRow = await conn.QueryFirstOrDefaultAsync(
                            $"SELECT {colList} FROM dbo.MasterBid WHERE Uid=@b",
                            new { b = bidUid });
                        if (mbRow != null)
                        {
                            var rd = (IDictionary<string, object>)mbRow;
                            foreach (var col in mbCols)
                            {
                                object v = rd.TryGetValue(col, out var rv) ? rv : "(n/a)";
                                sb.AppendLine($"  {col,-26} = {(v == null || v == DBNull.Value ? "(null)" : v)}");
                            }
                        }
                        else
                        {
                            // Reached when no MasterBid row has Uid equal to bidUid.
                            sb.AppendLine("  No MasterBid row found for this BidUid.");
                        }
                    }
                }
                catch (Exception ex) { sb.AppendLine("  ERROR: " + ex.Message); }

            }
            catch (Exception ex)
            {
                // Catches failures outside the per-section blocks, chiefly opening the connection.
                sb.AppendLine("ERROR: " + ex.Message);
            }
            return sb.ToString();
        }

        // ── GrandCalc + GCItems ──────────────────────────────────────────────
        private async Task<string> DumpGCSchemaAsync()
        {
            var sb = new System.Text.StringBuilder();
            var line = new string('=', 66);
            sb.AppendLine(line);
            sb.AppendLine("GRANDCALC / GCITEMS SCHEMA");
            // The extra "\n" leaves a blank line between the database line and the closing banner.
            sb.AppendLine("Database: " + _db.CurrentDatabase + "\n");
            sb.AppendLine(line);

            // Any exception from this query propagates to the caller as a faulted task, since this
            // method has no catch.
            var cols = await GetTableColumnsAsync("BidGCItem");
            // Local function that captures sb. It skips empty groups, writes a heading and one
            // line per column, and adds the group's size to the running total passed by ref.
            void Section(string name, List<dynamic> list, ref int n)
            {
                if (list.Count == 0) return;
                sb.AppendLine($"--- {name} ---");
                n += list.Count;
                foreach (var c in list)
                    sb.AppendLine($"  [{c.OrdinalPosition:D2}] {c.ColumnName,-30} {c.DataType}");
                sb.AppendLine();
            }
            int shown = 0;
            // Group yields name/list tuples, deconstructed here, one section per data type.
            foreach (var (name, list) in Group(cols))
                Section(name, list, ref shown);

            return sb.ToString();
        }

        // Columns of one dbo table: OrdinalPosition, ColumnName, DataType
        private async Task<List<dynamic>> GetTableColumnsAsync(string tbl)
        {
            // Opens a separate connection, which is disposed after ToList has read every row.
            using var conn = await _db.OpenConnectionAsync();
            // The aliases give the PascalCase names OrdinalPosition, ColumnName and DataType that
            // Section reads from each dynamic row.
            return (await conn.QueryAsync(
                @"SELECT ORDINAL_POSITION AS OrdinalPosition, COLUMN_NAME AS ColumnName, DATA_TYPE AS DataType
                  FROM INFORMATION_SCHEMA.COLUMNS
                  WHERE TABLE_NAME=@tbl AND TABLE_SCHEMA='dbo'
                  ORDER BY ORDINAL_POSITION", new { tbl })).ToList();
        }

        // Columns grouped by data type, in order of first appearance
        private static IEnumerable<(string name, List<dynamic> list)> Group(List<dynamic> cols) =>
            cols.GroupBy(c => (string)c.DataType).Select(g => (g.Key, g.ToList()));

    }
}
