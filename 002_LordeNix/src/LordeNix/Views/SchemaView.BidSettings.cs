/*
 * Builds a plain-text diagnostic report of one bid's settings from the database. The report covers
 * the bid header joined to its project, its GCSettings rows, the BidTotal column list and rows,
 * and grouped counts of BidGCItem calculation fields. Every result row is flattened by DumpRow,
 * which formats each value with FormatVal. Errors are written into the text rather than thrown.
 * The same partial class also holds navigation fonts, a SumColumn helper and a small list-entry
 * type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Drawing;
using Dapper;

namespace LordeNix.Views;

public partial class SchemaView : BaseView
{
        private async Task<string> DumpBidSettingsAsync(string bidUid)
        {
            var sb = new StringBuilder();
            sb.AppendLine("\n-- Bid Header & GCSettings -----------------------------------------");
            try
            {
                // One connection serves every query below and is disposed when the try block
                // exits; any failure outside the BidTotal section ends the dump with a single
                // ERROR line.
                using var conn = await _db.OpenConnectionAsync();
                // Bid header
                var bidRow = (await conn.QueryAsync<dynamic>(@"
                SELECT b.BidNo, b.BidName, b.Uid AS BidUid,
                       bp.Name AS ProjectName, bp.ProjectNum
                FROM dbo.Bid b
                JOIN dbo.BidProject bp ON b.BidProjectUid = bp.Uid
                WHERE b.Uid = @uid", new { uid = bidUid })).FirstOrDefault();
                // The inner join means a bid without a matching BidProject returns no row, so no
                // header line is written, yet the later sections still run.
                if (bidRow != null) sb.AppendLine(DumpRow(bidRow));

                // GCSettings (only the rows for this bid)
                var gcRows = (await conn.QueryAsync<dynamic>(
                    "SELECT * FROM dbo.GCSettings WHERE BidUid = @uid",
                    new { uid = bidUid })).ToList();
                sb.AppendLine($"GCSettings rows for this bid: {gcRows.Count}");
                foreach (var r in gcRows) sb.AppendLine(DumpRow(r));

                // BidTotal  -  RenvaLin's stored totals, to compare against our own GC calc.
                sb.AppendLine("\n-- BidTotal  -  RenvaLin's stored totals (compare against our GC calc) --");
                // Separate try so a failure in the BidTotal queries is recorded and the remaining
                // sections are still produced.
                try
                {
                    var btCols = (await conn.QueryAsync<dynamic>(@"
                    SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS
                    WHERE TABLE_NAME='BidTotal' AND TABLE_SCHEMA='dbo'
                    ORDER BY ORDINAL_POSITION")).ToList();
                    // Each dynamic COLUMN_NAME is cast to string so string.Join receives plain
                    // strings.
                    sb.AppendLine("Columns: " + string.Join(", ", btCols.Select(c => (string)c.COLUMN_NAME)));
                    var btRows = (await conn.QueryAsync<dynamic>(
                        "SELECT * FROM dbo.BidTotal WHERE BidUid = @uid", new { uid = bidUid })).ToList();
                    sb.AppendLine($"BidTotal rows: {btRows.Count}");
                    foreach (var r in btRows) sb.AppendLine(DumpRow(r));
                }
                catch (Exception ex) { sb.AppendLine($"  BidTotal error: {ex.Message}"); }

                // Reoccurring item calc methods (distinct values)
                sb.AppendLine("\n-- Distinct LaborDurationUOM values in this bid --");
                // Only reoccurring items are counted; Examples joins the first 30 characters of
                // each description, with '?' standing in for a NULL description.
                var uoms = (await conn.QueryAsync<dynamic>(@"
                SELECT LaborDurationUOM, COUNT(*) AS Cnt,
                       STRING_AGG(SUBSTRING(ISNULL(Description,'?'), 1, 30), ', ') AS Examples
                FROM dbo.BidGCItem WHERE BidUid = @uid AND IsReoccurring = 1
                GROUP BY LaborDurationUOM", new { uid = bidUid })).ToList();
                foreach (var r in uoms) sb.AppendLine(DumpRow(r));

                sb.AppendLine("\n-- Distinct GCLaborCalculationMethod values --");
                // Grouping on both columns means one method can appear twice, once for reoccurring
                // and once for non-reoccurring items.
                var methods = (await conn.QueryAsync<dynamic>(@"
                SELECT GCLaborCalculationMethod, IsReoccurring, COUNT(*) AS Cnt
                FROM dbo.BidGCItem WHERE BidUid = @uid
                GROUP BY GCLaborCalculationMethod, IsReoccurring", new { uid = bidUid })).ToList();
                foreach (var r in methods) sb.AppendLine(DumpRow(r));
            }
            catch (Exception ex) { sb.AppendLine($"ERROR: {ex.Message}"); }
            return sb.ToString();
        }

        /// <summary>
        /// Dapper's dynamic rows can be read as a column-name-to-value dictionary; any other object
        /// makes the cast fail and yields the placeholder text instead.
        /// </summary>
        private static string DumpRow(dynamic row)
        {
            try
            {
                var parts = ((IDictionary<string, object>)row)
                    .Select(kv => kv.Key + "=" + FormatVal(kv.Value));
                return "  " + string.Join("  |  ", parts);
            }
            catch
            {
                return "  (error reading row)";
            }
        }

        /// <summary>
        /// Decimals use N2, so 1234.5 becomes "1,234.50" under en-US formatting. A 50-character
        /// string becomes its first 37 characters plus "...", which is 40 characters in total.
        /// </summary>
        private static string FormatVal(object? v)
        {
            if (v == null || v is DBNull) return "NULL";
            if (v is decimal d) return d.ToString("N2");
            if (v is DateTime dt) return dt.ToString("yyyy-MM-dd");
            var s = v.ToString() ?? "";
            if (s.Length <= 40) return s;
            return s.Substring(0, 37) + "...";
        }

        private static readonly Font NavFont = new Font("Segoe UI", 9f);
        private static readonly Font NavFontActive = new Font("Segoe UI Semibold", 9f);
        private static readonly Font NavSectionFont = new Font("Segoe UI Semibold", 7.5f);

        /// <summary>
        /// A row whose column is missing or whose value cannot be converted (DBNull, text) counts
        /// as 0, and an empty sequence sums to 0.
        /// </summary>
        internal static decimal SumColumn(IEnumerable<dynamic> rows, string col)
        {
            return rows.Sum(r =>
            {
                try
                {
                    return Convert.ToDecimal(((IDictionary<string, object>)r)[col]);
                }
                catch
                {
                    return 0m;
                }
            });
        }

        /// <summary>
        /// ToString returns Display, so any control that shows items through ToString shows
        /// Display.
        /// </summary>
        private sealed class BidItem
        {
            public bool IsHeader { get; set; }
            public override string ToString() => Display;
            public string Uid { get; set; } = "";
            public string Display { get; set; } = "";
        }
}
