/*
 * Builds a plain-text report of the column definitions, row count and up to two sample rows for
 * each table in a fixed list of dbo tables. All queries run through Dapper on one connection
 * opened from _db, and every line goes into a single StringBuilder. Errors are caught at three
 * levels (the connection, each table, and each count or sample query), so a failure becomes a line
 * in the report instead of stopping the dump.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Dapper;
using Microsoft.Data.SqlClient;

namespace LordeNix.Views
{
    public partial class SchemaView : BaseView
    {
        /// <summary>
        /// Database errors come back inside the returned text rather than as thrown exceptions.
        /// </summary>
        public async Task<string> GetRecapSchemaTextAsync()
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("==================================================================");
            sb.AppendLine("BID RECAP SCHEMA DUMP");
            sb.AppendLine($"Database: {_db.CurrentDatabase}   Time: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine("==================================================================");

            // These names are spliced into the COUNT and TOP 2 queries inside brackets, so entries
            // must be plain identifiers; the column query passes the name as a parameter instead.
            string[] tables = {
                "Bid", "BidSection", "BidItem", "BidItemTotal",
                "BidTotal", "BidMarkup", "BidAdjustment"
            };

            try
            {
                // If opening the connection fails, the outer catch appends one ERROR line after
                // the header and no table sections are written.
                using var conn = await _db.OpenConnectionAsync();
                foreach (var t in tables)
                {
                    sb.AppendLine($"\n-- {t} ------------------------------------------------------");
                    try
                    {
                        var cols = (await conn.QueryAsync(@"
                            SELECT COLUMN_NAME, DATA_TYPE, CHARACTER_MAXIMUM_LENGTH,
                                   NUMERIC_PRECISION, NUMERIC_SCALE, IS_NULLABLE,
                                   COLUMN_DEFAULT
                            FROM INFORMATION_SCHEMA.COLUMNS
                            WHERE TABLE_NAME = @t AND TABLE_SCHEMA = 'dbo'
                            ORDER BY ORDINAL_POSITION", new { t })).ToList();

                        string count;
                        try
                        {
                            // Catching this locally keeps the column listing, e.g. "Total rows in
                            // table: unknown (Invalid object name ...)".
                            count = (await conn.ExecuteScalarAsync<int>($"SELECT COUNT(*) FROM dbo.[{t}]")).ToString();
                        }
                        catch (Exception ex) { count = $"unknown ({ex.Message})"; }

                        sb.AppendLine($"Total rows in table: {count}");
                        sb.AppendLine($"{"Column",-44} {"Type",-22} {"Null",-6} {"Default"}");
                        sb.AppendLine(new string('-', 100));

                        foreach (var col in cols)
                        {
                            dynamic c = col;
                            // For example nvarchar with length 50 gives "nvarchar(50)", decimal
                            // with precision 18 and scale 2 gives "decimal(18,2)", and int, whose
                            // scale is 0, gives plain "int".
                            string type = c.CHARACTER_MAXIMUM_LENGTH != null
                                ? $"{c.DATA_TYPE}({c.CHARACTER_MAXIMUM_LENGTH})"
                                : (c.NUMERIC_SCALE != null && (int)c.NUMERIC_SCALE > 0)
                                    ? $"{c.DATA_TYPE}({c.NUMERIC_PRECISION},{c.NUMERIC_SCALE})"
                                    : (string)c.DATA_TYPE;

                            // A missing default prints as an empty last column.
                            string def = c.COLUMN_DEFAULT == null ? "" : c.COLUMN_DEFAULT.ToString();
                            sb.AppendLine($"{c.COLUMN_NAME,-44} {type,-22} {c.IS_NULLABLE,-6} {def}");
                        }

                        // Real sample rows so display format & value types are concrete.
                        try
                        {
                            // An empty table adds no sample heading; each row is formatted by
                            // DumpRow and indented two spaces.
                            var sample = (await conn.QueryAsync($"SELECT TOP 2 * FROM dbo.[{t}]")).ToList();
                            if (sample.Count > 0)
                            {
                                sb.AppendLine("\nSample rows (TOP 2):");
                                foreach (var row in sample)
                                    sb.AppendLine("  " + DumpRow(row));
                            }
                        }
                        catch (Exception ex) { sb.AppendLine($"\nSample rows: (failed: {ex.Message})"); }
                    }
                    catch (Exception ex)
                    {
                        // Reached when the column query itself fails; later tables are still
                        // dumped.
                        sb.AppendLine($"  (not found or no access: {ex.Message})");
                    }
                }
            }
            catch (Exception ex)
            {
                sb.AppendLine($"ERROR: {ex.Message}");
            }

            return sb.ToString();
        }
    }
}
