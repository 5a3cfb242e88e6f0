/*
 * Builds a plain-text report of the foreign-key column mappings in the current SQL Server
 * database, grouped by referencing table. It queries the system catalog views through Dapper on a
 * connection from _db. It then writes one line per column pair, with a heading each time the table
 * changes, and appends connection or query errors to the text instead of throwing them.
 */
#define TRACE
using Dapper;
using System;
using System.Linq;
using System.Windows.Forms;

namespace LordeNix.Views
{
    // SchemaView — SQL Server schema inspector.
    public partial class SchemaView : BaseView
    {
        #region === DumpForeignKeysAsync ===
        private async System.Threading.Tasks.Task<string> DumpForeignKeysAsync()
        {
            var sb = new System.Text.StringBuilder();
            var divider = new string('=', 66);
            var thin = new string('-', 80);

            sb.AppendLine(divider);
            sb.AppendLine("FOREIGN KEYS");
            sb.AppendLine($"Database: {_db.CurrentDatabase}   {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine(divider);
            sb.AppendLine(thin);

            try
            {
                using var conn = await _db.OpenConnectionAsync();
                // Each row is one column of a constraint, so a composite key prints several lines
                // with the same FK name. Sorting by table keeps each table's rows together for
                // grouping.
                var fks = (await conn.QueryAsync<dynamic>(@"
                SELECT fk.name AS FK, tp.name AS [Table], cp.name AS [Column],
                    tr.name AS RefTable, cr.name AS RefColumn
                FROM sys.foreign_keys fk
                JOIN sys.foreign_key_columns fkc ON fkc.constraint_object_id=fk.object_id
                JOIN sys.tables tp ON tp.object_id=fk.parent_object_id
                JOIN sys.columns cp ON cp.object_id=fk.parent_object_id AND cp.column_id=fkc.parent_column_id
                JOIN sys.tables tr ON tr.object_id=fk.referenced_object_id
                JOIN sys.columns cr ON cr.object_id=fk.referenced_object_id AND cr.column_id=fkc.referenced_column_id
                ORDER BY tp.name, fk.name")).ToList();

                // A heading is printed only when the table name differs from the previous row's.
                string lastTable = "";
                foreach (var fk in fks)
                {
                    if ((string)fk.Table != lastTable)
                    {
                        // The leading newline plus AppendLine leaves a blank line before each
                        // table heading.
                        sb.AppendLine("\n-- " + fk.Table);
                        lastTable = (string)fk.Table;
                    }
                    // Pads the column name to 30 characters, left-aligned, so the arrows line up
                    // across rows.
                    sb.AppendLine($"  {fk.Column,-30} -> {fk.RefTable}.{fk.RefColumn}   (FK: {fk.FK})");
                }
            }
            catch (Exception ex) { sb.AppendLine($"ERROR: {ex.Message}"); }

            return sb.ToString();
        }
        #endregion

    }
}
