/*
 * Builds a plain-text report of every user table in the current database, with its column count,
 * row count and allocated size in MB. Header lines and column titles are written first, then one
 * row per table sorted by row count descending, then a table total. A failure while connecting or
 * querying is written into the text as an error line instead of being thrown.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Dapper;
using ClosedXML.Excel;

namespace LordeNix.Views

{
    public partial class SchemaView : BaseView
    {


        #region ALL TABLES

        private async System.Threading.Tasks.Task<string> DumpAllTablesAsync()
        {
            var sb = new System.Text.StringBuilder();
            var line = new string('=', 66);
            var line2 = new string('-', 80);
            sb.AppendLine(line);
            sb.AppendLine("ALL TABLES");
            // The timestamp is local machine time, not server time.
            sb.AppendLine("Database: " + _db.CurrentDatabase + "   " + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine(line);
            sb.AppendLine(line2);
            sb.AppendLine(string.Format("{0,-50} {1,6} {2,10} {3,10}", "Table", "Cols", "Rows", "Size MB"));
            sb.AppendLine(line2);
            try
            {
                using (var conn = await _db.OpenConnectionAsync())
                {
                    // index_id 0 or 1 keeps only the heap or clustered-index partitions, so rows
                    // are counted once per table and the size covers only those partitions. Pages
                    // are 8 KB, so for example 1280 pages gives 1280*8.0/1024 = 10.00 MB.
                    var dt = System.Linq.Enumerable.ToList<dynamic>(await conn.QueryAsync<dynamic>(
                        @"
                SELECT t.name AS TblName, (SELECT COUNT(*) FROM sys.columns c WHERE c.object_id=t.object_id) AS ColCount,
                    SUM(p.rows) AS RowCnt,
                    CAST(SUM(a.total_pages)*8.0/1024 AS DECIMAL(10,2)) AS SizeMB
                FROM sys.tables t
                JOIN sys.partitions p ON p.object_id=t.object_id AND p.index_id IN(0,1)
                JOIN (SELECT container_id, SUM(total_pages) AS total_pages FROM sys.allocation_units GROUP BY container_id) a ON a.container_id=p.partition_id
                GROUP BY t.name, t.object_id ORDER BY SUM(p.rows) DESC"));
                    // Table names are left-aligned in 50 characters; N0 adds thousands separators,
                    // so 1234567 rows prints as 1,234,567.
                    foreach (var t in dt)
                        sb.AppendLine(string.Format("{0,-50} {1,6} {2,10:N0} {3,10}",
                            t.TblName, t.ColCount, t.RowCnt, t.SizeMB));
                    sb.AppendLine(line2);
                    sb.AppendLine($"Total: {dt.Count} tables");
                }
            }
            catch (System.Exception ex) { sb.AppendLine("ERROR: " + ex.Message); }
            return sb.ToString();
        }
        #endregion
    }
}
