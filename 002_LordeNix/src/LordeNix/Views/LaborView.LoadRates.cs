/*
 * Loads the rate grid for one labor class from the database and rebuilds the right-hand panel from
 * it. A spinner fills the panel while one query runs. The rows are then split into the ordered
 * rate item names, the regions and a cell map keyed by region and item name, and BuildRatePanel
 * draws the grid from these. Any exception replaces the panel contents with an error message.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Data.SqlClient;
using Dapper;
using LordeNix.Helpers;

namespace LordeNix.Views
{
    public partial class LaborView : BaseView
    {
        private async Task ReadClassRatesAsync(LaborClass cls)
        {
            if (_rightPanel == null) return;

            _rightPanel.Controls.Clear();
            _rightPanel.Controls.Add(ViewHelper.CreateSpinner($"Loading {cls.Name}..."));

            try
            {
                List<dynamic> rows;
                using (var conn = await _db.OpenConnectionAsync())
                {
                    // The cross join pairs each region with each distinct item name of the class,
                    // and the left join fills in stored values. A region with no saved row for an
                    // item still yields a cell, with zero values and an all-zero item id. If the
                    // class has no items, no rows come back at all.
                    rows = (await conn.QueryAsync<dynamic>(@"
        SELECT
            r.Uid   AS RegionUid,
            r.Name  AS RegionName,
            r.[Order] AS RegionOrder,
            ISNULL(i.Uid,'00000000-0000-0000-0000-000000000000') AS ItemUid,
            items.ItemName             AS RateItem,
            items.[Order]              AS ItemOrder,
            ISNULL(i.RegularTimeVal,0) AS Regular,
            ISNULL(i.OverTimeVal,0)    AS OT,
            ISNULL(i.DoubleTimeVal,0)  AS DT,
            ISNULL(i.Rate,0)           AS RatePct
        FROM dbo.LaborRegions r
        CROSS JOIN (
            SELECT DISTINCT ItemName, [Order]
            FROM dbo.MasterLaborClassItem
            WHERE LaborClassUid = @classUid
        ) items
        LEFT JOIN dbo.MasterLaborClassItem i
            ON i.LaborClassUid=@classUid
            AND i.LaborRegionUid=r.Uid
            AND i.ItemName=items.ItemName
        ORDER BY r.[Order], items.[Order]",
                        new { classUid = cls.Uid })).ToList();
                }

                // Blank item names are dropped, and each name is ordered by the Order of its first
                // row.
                _rateItems = rows
                    .Where(r => !string.IsNullOrWhiteSpace((string)r.RateItem))
                    .GroupBy(r => (string)r.RateItem)
                    .OrderBy(g => (int)g.First().ItemOrder)
                    .Select(g => g.Key)
                    .ToList();

                // GroupBy keeps first-appearance order, so regions stay sorted by their Order as
                // the query returned them.
                _regions = rows
                    .GroupBy(r => Guid.Parse((string)r.RegionUid.ToString()))
                    .Select(g => new LaborRegion(g.Key, (string)g.First().RegionName, Convert.ToInt32(g.First().RegionOrder)))
                    .ToList();

                _cells.Clear();
                foreach (var r in rows)
                {
                    string itemName = (string)r.RateItem;
                    if (string.IsNullOrWhiteSpace(itemName)) continue;
                    Guid regionUid = Guid.Parse(r.RegionUid.ToString());
                    string itemUidRaw = r.ItemUid.ToString();
                    // The indexer overwrites a duplicate key instead of throwing. The all-zero id
                    // becomes Guid.Empty, marking a cell with no stored row.
                    _cells[(regionUid, itemName)] = new RateCell
                    {
                        ItemUid = itemUidRaw == "00000000-0000-0000-0000-000000000000"
                            ? Guid.Empty : Guid.Parse(itemUidRaw),
                        Reg  = Convert.ToDecimal(r.Regular),
                        OT   = Convert.ToDecimal(r.OT),
                        DT   = Convert.ToDecimal(r.DT),
                        RatePct = Convert.ToDecimal(r.RatePct),
                    };
                }

                // Layout is suspended so removing the spinner and adding the grid cause a single
                // layout pass.
                _rightPanel.SuspendLayout();
                _rightPanel.Controls.Clear();
                BuildRatePanel(cls);
                _rightPanel.ResumeLayout(true);
                _dirty = false;
            }
            catch (Exception ex)
            {
                _rightPanel?.Controls.Clear();
                _rightPanel?.Controls.Add(ViewHelper.CreateError($"Error: {ex.Message}"));
            }
        }
    }
}
