/*
 * Builds a plain-text report of the named indexes on the current database's tables, grouped by
 * table. It opens its own connection and queries SQL Server's catalog views for one row per index,
 * with the key columns joined in key order. It then writes a header line for each table and one
 * aligned line for each index. Connection or query errors are appended as an ERROR line rather
 * than thrown.
 */
using System;
using System.Text;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Dapper;
using Microsoft.Data.SqlClient;

namespace LordeNix.Views
{
    public partial class SchemaView : BaseView
    {
        private async Task<string> DumpIndexesAsync()
        {
            var sb = new StringBuilder();
            var sep = new string('=', 66);
            sb.AppendLine(sep);
            sb.AppendLine("INDEXES AND PRIMARY KEYS");
            sb.AppendLine($"Database: {_db.CurrentDatabase}   {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine(sep);
            try
            {
                using var conn = await _db.OpenConnectionAsync();
                // Filtering out NULL index names drops heaps. The sort puts each table's primary
                // key before its other indexes.
                var indexes = (await conn.QueryAsync(@"
                SELECT t.name AS [Table], i.name AS [Index], i.type_desc AS [Type],
                    i.is_primary_key AS IsPK, i.is_unique AS IsUnique,
                    STRING_AGG(c.name, ', ') WITHIN GROUP (ORDER BY ic.key_ordinal) AS Columns
                FROM sys.tables t
                JOIN sys.indexes i ON i.object_id=t.object_id
                JOIN sys.index_columns ic ON ic.object_id=i.object_id AND ic.index_id=i.index_id
                JOIN sys.columns c ON c.object_id=ic.object_id AND c.column_id=ic.column_id
                WHERE i.name IS NOT NULL
                GROUP BY t.name, i.name, i.type_desc, i.is_primary_key, i.is_unique
                ORDER BY t.name, i.is_primary_key DESC, i.name")).ToList();

                // Starts empty so the first table gets a header; relies on rows arriving sorted by
                // table.
                string currentTable = "";
                foreach (var idx in indexes)
                {
                    if ((string)idx.Table != currentTable)
                    {
                        sb.AppendLine($"\n-- {idx.Table}");
                        currentTable = (string)idx.Table;
                    }
                    // A unique clustered primary key, for example, prints as "PK UNIQUE
                    // CLUSTERED".
                    var flags = (idx.IsPK == true ? "PK " : "") + (idx.IsUnique == true ? "UNIQUE " : "");
                    string type = flags + idx.Type;
                    // Pads the index name to 50 characters so the type and column lists line up.
                    sb.AppendLine(string.Format("  {0,-50} [{1}]  ({2})",
                        idx.Index, type, idx.Columns));
                }
            }
            catch (Exception ex) { sb.AppendLine($"ERROR: {ex.Message}"); }
            return sb.ToString();
        }
    }
}
