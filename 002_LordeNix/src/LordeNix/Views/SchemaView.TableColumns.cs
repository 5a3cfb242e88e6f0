/*
 * Builds a plain-text listing of the database's user tables, each followed by its columns and
 * their type names. One connection is opened for the whole run: table names and ids come from
 * dbo.SYSOBJECTS, sorted by name, and then one column query runs per table, keyed by that table's
 * object id.
 */
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using ClosedXML.Excel;
using Dapper;
using Microsoft.Data.SqlClient;

namespace LordeNix.Views
{
    public partial class SchemaView : BaseView
    {
        public async Task<string> GetSchemaTxtAsync(string bidUid = null)
        {
            var builder = new StringBuilder();
            using (SqlConnection conn = await _db.OpenConnectionAsync())
            {
                // XType N'U' limits the list to user tables, and the rows are fully read into a
                // list before the per-table queries reuse the same connection.
                var tableNames = (await conn.QueryAsync("SELECT T.Name, T.id FROM dbo.SYSOBJECTS AS T WHERE (T.XType = N'U') ORDER BY T.Name")).ToList();

                foreach (var tableRow in tableNames)
                {
                    var tableName = tableRow.Name;
                    builder.AppendLine(tableName);
                    // user_type_id joins each column to the type name it was declared with.
                    var tableColumns = await conn.QueryAsync(@"
                        SELECT C.name ColumnName, T.name ColumnType FROM sys.columns C INNER JOIN sys.types T ON C.user_type_id = T.user_type_id WHERE C.object_id = @objectId
                    ", new { objectId = (int)tableRow.id });

                    foreach (var columnRow in tableColumns)
                    {
                        var columnName = columnRow.ColumnName;
                        var columnType = columnRow.ColumnType;
                        // Each column line is indented four spaces, for example "    Name -
                        // nvarchar".
                        builder.AppendLine($"    {columnName} - {columnType}");
                    }

                    // A blank line separates one table's block from the next.
                    builder.AppendLine();
                }
            }

            return builder.ToString();
        }
    }
}
