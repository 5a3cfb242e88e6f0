/*
 * Builds a plain-text report of the columns, row count and up to three sample rows of each table
 * in a fixed list under the dbo schema. A single open connection is shared by every per-table
 * query. Each table runs inside its own try block, so a failing table adds a note to its section
 * and the loop moves on to the next one. Whatever text has been built so far is returned, even
 * when opening the connection fails.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using LordeNix.Data;
using ClosedXML.Excel;
using Dapper;
using System.Text;
using System.Threading.Tasks;

namespace LordeNix.Views
{
    public partial class SchemaView : BaseView
    {
        private async Task<string> GetGCSchemaSummaryAsync()
        {
            var sb = new StringBuilder();
            sb.AppendLine("==================================================================");
            sb.AppendLine("GC SCHEMA DUMP");
            sb.AppendLine($"Database: {_db.CurrentDatabase}   Time: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine("==================================================================");

            // Tables relevant to the GC features
            var tables = new[] { "BidGCItem", "GCSettings", "BidTotal",
                                  "BidGCItemGroup", "BidGCItemUOM",
                                  "BidLaborClass", "BidLaborClassItem",
                                  "MasterLaborClass", "MasterLaborClassItem",
                                  "BidFormatSection","BidConditionGroup" };

            try
            {
                // If opening fails, the outer catch appends one ERROR line after the header and
                // the header alone is returned.
                using var conn = await _db.OpenConnectionAsync();

                foreach (var t in tables)
                {
                    sb.AppendLine($"\n-- {t} ------------------------------------------------------");
                    try
                    {
                        // The column query filters by parameter and returns an empty list for a
                        // missing table, so it is the COUNT below that throws and sends control to
                        // the "table not found" note.
                        var cols = (await conn.QueryAsync(@"
                        SELECT COLUMN_NAME, DATA_TYPE, CHARACTER_MAXIMUM_LENGTH,
                               NUMERIC_PRECISION, NUMERIC_SCALE, IS_NULLABLE,
                               COLUMN_DEFAULT
                        FROM INFORMATION_SCHEMA.COLUMNS
                        WHERE TABLE_NAME = @t AND TABLE_SCHEMA = 'dbo'
                        ORDER BY ORDINAL_POSITION", new { t })).ToList();

                        // The table name is spliced into the SQL inside brackets because
                        // identifiers cannot be passed as parameters.
                        var rowCount = await conn.ExecuteScalarAsync<int>(
                            $"SELECT COUNT(*) FROM dbo.[{t}]");
                        sb.AppendLine($"Rows: {rowCount}");

                        sb.AppendLine($"{"Column",-40} {"Type",-20} {"Null",-6} {"Default",-20}");
                        sb.AppendLine(new string('-', 90));
                        foreach (dynamic c in cols)
                        {
                            // A length gives e.g. nvarchar(50); otherwise a scale above zero gives
                            // e.g. decimal(18,2); a scale of 0 or null leaves the bare name, e.g.
                            // int.
                            string type = c.CHARACTER_MAXIMUM_LENGTH != null
                                ? $"{c.DATA_TYPE}({c.CHARACTER_MAXIMUM_LENGTH})"
                                : c.NUMERIC_SCALE != null && (int)c.NUMERIC_SCALE > 0
                                    ? $"{c.DATA_TYPE}({c.NUMERIC_PRECISION},{c.NUMERIC_SCALE})"
                                    : (string)c.DATA_TYPE;

                            // A null default prints as empty padding.
                            sb.AppendLine($"{c.COLUMN_NAME,-40} {type,-20} {c.IS_NULLABLE,-6} {c.COLUMN_DEFAULT?.ToString() ?? "",-20}");
                        }

                        // Sample failures are swallowed so the column listing already written
                        // stays intact.
                        try
                        {
                            var sample = await conn.QueryAsync($"SELECT TOP 3 * FROM dbo.[{t}]");
                            var list = sample.ToList();
                            if (list.Count > 0)
                            {
                                sb.AppendLine("\nSample rows:");
                                foreach (var row in list)
                                    sb.AppendLine("  " + DumpRow(row));
                            }
                        }
                        catch { }
                    }
                    catch (Exception ex)
                    {
                        // The table's section ends with this note and the loop continues.
                        sb.AppendLine($"  (table not found or no access: {ex.Message})");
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
