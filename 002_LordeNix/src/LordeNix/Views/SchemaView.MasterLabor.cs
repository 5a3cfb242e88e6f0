/*
 * Builds a plain-text report of master labor classes and their rates per region from the current
 * database. It opens one connection, reads every class and region, then runs one item query per
 * class. Each item row shows its region, item name, and regular, overtime and double-time values.
 * Any exception ends the report early with its message appended instead of being thrown.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using System.Text;
using System.Linq;
using System.Windows.Forms;
using Dapper;

namespace LordeNix.Views
{
    public partial class SchemaView : BaseView
    {
        // ── MASTER LABOR ──────────────────────────────────────────────────

        private async Task<string> DumpMasterLaborAsync()
        {
            var sb = new StringBuilder();
            string div = new string('=', 66);
            sb.AppendLine(div);
            sb.AppendLine("MASTER LABOR CLASSES AND RATES");
            // The header stamps the database name and local time so saved dumps can be told apart.
            sb.AppendLine("Database: " + _db.CurrentDatabase
                          + "   " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine(div);

            try
            {
                using (var conn = await _db.OpenConnectionAsync())
                {
                    var classes = (await conn.QueryAsync<dynamic>(
                        "SELECT Uid, Name, [Order] FROM dbo.MasterLaborClass ORDER BY [Order]"
                    )).ToList();

                    // Regions are fetched only to report their count; item rows get region names
                    // from their own join.
                    var regions = (await conn.QueryAsync<dynamic>(
                        "SELECT Uid, Name FROM dbo.LaborRegions ORDER BY [Order]"
                    )).ToList();

                    sb.AppendLine(classes.Count + " classes   " + regions.Count + " regions");

                    foreach (var cls in classes)
                    {
                        sb.AppendLine("\n-- " + cls.Name);
                        // The inner join drops items whose region is missing from LaborRegions and
                        // sorts by region order, then item order.
                        var items = (await conn.QueryAsync<dynamic>(@"
                    SELECT r.Name AS Region, i.ItemName, i.RegularTimeVal, i.OverTimeVal, i.DoubleTimeVal
                    FROM dbo.MasterLaborClassItem i
                    JOIN dbo.LaborRegions r ON r.Uid=i.LaborRegionUid
                    WHERE i.LaborClassUid=@uid ORDER BY r.[Order], i.[Order]",
                            new { uid = cls.Uid })).ToList();

                        // Columns are left-aligned to 25 and 30 characters, and N2 prints 1234.5
                        // as "1,234.50" in the current culture.
                        foreach (var it in items)
                            sb.AppendLine(string.Format(
                                "  {0,-25} {1,-30} Reg:{2:N2}  OT:{3:N2}  DT:{4:N2}",
                                it.Region, it.ItemName,
                                it.RegularTimeVal, it.OverTimeVal, it.DoubleTimeVal));
                    }
                }
            }
            catch (Exception ex) { sb.AppendLine("ERROR: " + ex.Message); }

            // If an error occurred midway, the lines written before it are still returned.
            return sb.ToString();
        }

    }
}
