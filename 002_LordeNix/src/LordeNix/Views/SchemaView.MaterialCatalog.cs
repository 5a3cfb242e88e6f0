/*
 * Builds a plain-text report on dbo.BidItemMaterial: a header with the current database and local
 * time, price statistics, then the 50 highest-priced rows. Both queries share one connection, and
 * every line goes into a single StringBuilder that is returned; a failure ends the report with an
 * ERROR line instead of throwing.
 */
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.Identity.Client;
using System;
using System.Linq;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Evtavan.Licensing;

namespace LordeNix.Views
{
    public partial class SchemaView : BaseView
    {
        /// <summary>
        /// Dumps the material catalog summary including stats and top 50 priced items.
        /// </summary>
        private async Task<string> DumpMaterialCatalogAsync()
        {
            var sb = new System.Text.StringBuilder();
            string header = new string('=', 66);
            string subhead = new string('-', 80);

            sb.AppendLine(header);
            sb.AppendLine("MATERIAL CATALOG SUMMARY");
            sb.AppendLine("Database: " + _db.CurrentDatabase + "   " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine(header);

            try
            {
                using var conn = await _db.OpenConnectionAsync(null);
                // AVG(NULLIF(Price,0)) leaves out zero and null prices, so prices 10, 0, 20 and
                // NULL give 4 total, 2 with price, 2 without and an average of 15.
                var stats = await conn.QueryFirstAsync<dynamic>(@"
                SELECT COUNT(*) AS TotalCnt,
                    SUM(CASE WHEN Price>0 THEN 1 ELSE 0 END) AS WithPriceCnt,
                    SUM(CASE WHEN Price=0 OR Price IS NULL THEN 1 ELSE 0 END) AS NoPriceCnt,
                    AVG(NULLIF(Price,0)) AS AvgPriceVal
                FROM dbo.BidItemMaterial");
                sb.AppendLine(string.Format("Total: {0:N0}   With price: {1:N0}   No price: {2:N0}   Avg price: ${3:N2}",
                    stats.TotalCnt, stats.WithPriceCnt, stats.NoPriceCnt, stats.AvgPriceVal));

                sb.AppendLine(subhead);
                sb.AppendLine(string.Format("{0,-40} {1,-10} {2,12} {3}", "Code/Desc", "UOM", "Price", "Last Updated"));
                sb.AppendLine(subhead);

                var top = (await conn.QueryAsync<dynamic>(@"
                SELECT TOP 50 Code, Description, UOM, Price, UpdatedDate
                FROM dbo.BidItemMaterial WHERE Price>0 ORDER BY Price DESC")).ToList();

                foreach (var m in top)
                {
                    // UpdatedDate is checked for both null and DBNull before the cast, so a
                    // missing date prints "none".
                    string dt = m.UpdatedDate != null && (object)m.UpdatedDate != DBNull.Value ? ((DateTime)m.UpdatedDate).ToString("yyyy-MM-dd") : "none";
                    sb.AppendLine(string.Format("{0,-40} {1,-10} ${2,11:N4} {3}",
                        m.Code, m.UOM, m.Price, dt));
                }
            }
            catch (Exception ex) { sb.AppendLine("ERROR: " + ex.Message); }
            return sb.ToString();
        }
    }
}
