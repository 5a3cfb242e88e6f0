/*
 * Exports the rates of every loaded labor class to one Excel workbook, with one worksheet per
 * class. After the user picks a file, one database connection is reused for all classes. Each
 * class's items are queried across all regions and written as rows, and the region name appears
 * only on the first row of each region band. The workbook is saved once at the end, a summary is
 * shown, and the file is then opened if possible. Alongside sit the small private models and the
 * group color palette used by the view.
 */
using LordeNix.Theme;
using ClosedXML.Excel;
using Dapper;
using Microsoft.Data.SqlClient;

namespace LordeNix.Views;

public partial class LaborView : BaseView
{
    // ── Data models ───────────────────────────────────────────────────────────
    private record LaborClass(Guid Uid, string Name, int Order);

    private record LaborRegion(Guid Uid, string Name, int Order);

    // One rate cell per (class, item, region). ItemUid may be Guid.Empty for New Items.
    private class RateCell
    {
        public Guid    ItemUid;
        public decimal Reg, OT, DT, RatePct;
        public int     ChangeType;   // 1 = values changed in the editor, not saved yet
        public bool    IsNew => ItemUid == Guid.Empty;
    }

    // ── Export ───────────────────────────────────────────────────────────────
    private async Task ExportAllClassesAsync()
    {
        // Bails out before the save dialog, so the user is never asked for a path when there is
        // nothing to export.
        if (_classes.Count == 0)
        {
            EvtavanDialog.Show("No labor classes loaded.", "Export", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        using var sfd = new SaveFileDialog
        {
            Title      = "Export All Labor Rates",
            Filter     = "Excel Workbook (*.xlsx)|*.xlsx",
            FileName   = "LaborRates_All.xlsx",
            DefaultExt = "xlsx"
        };
        // Cancelling the dialog ends the export with nothing written.
        if (sfd.ShowDialog() != DialogResult.OK) return;

        try
        {
            using var wb = new XLWorkbook();

            // For each class, query its rates across all regions and
            // write rows as (Region, Rate Item, Regular, OT, DT, Rate %).
            using var conn = await _db.OpenConnectionAsync();
            foreach (var cls in _classes)
            {
                // Worksheet names have a 31-char limit, can't be empty, start or end with ' or contain
                // : \ / ? * [ ], and must be unique. Trim + sanitize, then number a repeated name.
                var cleanName = string.Join("_", cls.Name.Split(':', '\\', '/', '?', '*', '[', ']')).Trim('\'').PadRight(1, '_');
                // Worked example: the name "Elec: Local" becomes "Elec_ Local". A name that is
                // empty after trimming quotes becomes "_" through PadRight.
                var sheetName = cleanName.Length > 31 ? cleanName[..31] : cleanName;
                // Each retry keeps at most 28 minus the digit count of n characters. For n=2 that
                // is 27 characters plus " (2)", which makes 31 and stays within Excel's limit.
                for (int n = 2; wb.Worksheets.Contains(sheetName); n++)
                    sheetName = cleanName[..Math.Min(cleanName.Length, 28 - n.ToString().Length)] + $" ({n})";
                var ws = wb.Worksheets.Add(sheetName);

                // The cross join pairs every region with each distinct item name of the class,
                // ordered by that name's smallest Order. Where a region lacks the item, the left
                // join yields an empty RateItem and zeros. A class with no items returns no rows
                // at all.
                var rows = (await conn.QueryAsync<dynamic>(@"
        SELECT
            r.Uid   AS RegionUid,
            r.Name  AS RegionName,
            r.[Order] AS RegionOrder,
            ISNULL(i.Uid,'00000000-0000-0000-0000-000000000000') AS ItemUid,
            ISNULL(i.ItemName,'')      AS RateItem,
            ISNULL(i.[Order],0)        AS ItemOrder,
            ISNULL(i.RegularTimeVal,0) AS Regular,
            ISNULL(i.OverTimeVal,0)    AS OT,
            ISNULL(i.DoubleTimeVal,0)  AS DT,
            ISNULL(i.Rate,0)           AS RatePct
        FROM dbo.LaborRegions r
        CROSS JOIN (
            SELECT ItemName, MIN([Order]) AS [Order]
            FROM dbo.MasterLaborClassItem
            WHERE LaborClassUid = @classUid
            GROUP BY ItemName
        ) items
        LEFT JOIN dbo.MasterLaborClassItem i
            ON i.LaborClassUid=@classUid
            AND i.LaborRegionUid=r.Uid
            AND i.ItemName=items.ItemName
        ORDER BY r.[Order], items.[Order]",
                    new { classUid = cls.Uid })).ToList();

                if (rows.Count == 0)
                {
                    ws.Cell(1, 1).Value = "No rates defined";
                    continue;
                }

                // Get distinct regions and items in display order
                var regions = rows.Select(r => (string)r.RegionName).Distinct().ToList();
                var items = rows.Select(r => (string)r.RateItem).Distinct().Where(r => r.Length > 0).ToList();

                // The headers follow the same six-column order as the data cells written below.
                int col = 1;
                ws.Cell(1, col++).Value = "Region";
                ws.Cell(1, col++).Value = "Rate Item";
                ws.Cell(1, col++).Value = "Regular";
                ws.Cell(1, col++).Value = "OT";
                ws.Cell(1, col++).Value = "DT";
                ws.Cell(1, col++).Value = "Rate %";
                var headerRow = ws.Row(1);
                headerRow.Style.Font.Bold = true;
                headerRow.Style.Fill.BackgroundColor = XLColor.FromArgb(30, 58, 138);
                headerRow.Style.Font.FontColor = XLColor.White;

                // prevRegion starts empty so that the first data row always shows its region name.
                int excelRow = 2;
                string prevRegion = "";
                foreach (var row in rows)
                {
                    string region = (string)row.RegionName;
                    string item = (string)row.RateItem;
                    // These are region and item pairs with no saved item, which the query padded
                    // with an empty name. They produce no row.
                    if (item.Length == 0) continue;

                    // For rows (North, A), (North, B) and (South, A), column 1 reads North, blank,
                    // then South.
                    ws.Cell(excelRow, 1).Value = region == prevRegion ? "" : region;
                    ws.Cell(excelRow, 2).Value = item;
                    ws.Cell(excelRow, 3).Value = (decimal)row.Regular;
                    ws.Cell(excelRow, 4).Value = (decimal)row.OT;
                    ws.Cell(excelRow, 5).Value = (decimal)row.DT;
                    ws.Cell(excelRow, 6).Value = (decimal)row.RatePct;

                    // Subtle striping per region band
                    if (region != prevRegion && excelRow > 2)
                        ws.Range(excelRow, 1, excelRow, 6).Style.Fill.BackgroundColor = XLColor.FromArgb(241, 245, 249);

                    // This update must come after the band check above, or the check would never
                    // see a region change.
                    prevRegion = region;
                    excelRow++;
                }

                ws.Range(2, 3, excelRow - 1, 6).Style.NumberFormat.Format = "#,##0.00";
                // Widths are fitted only after all values and formats are set.
                ws.Columns().AdjustToContents();
            }

            // Nothing reaches disk until every sheet is built, so a failure partway through leaves
            // no file.
            wb.SaveAs(sfd.FileName);

            // The count includes classes whose sheet only says "No rates defined".
            EvtavanDialog.Show(
                $"Exported {_classes.Count} labor class sheet{(_classes.Count == 1 ? "" : "s")} to:\n{sfd.FileName}",
                "Export Complete",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);

            try
            {
                // Shell execution opens the file in its associated application. Any error is
                // swallowed here so that a saved export is not reported as failed by the outer
                // catch.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(sfd.FileName)
                {
                    UseShellExecute = true
                });
            }
            catch
            {
                /* opening is optional; ignore failure */
            }
        }
        catch (Exception ex)
        {
            // This catches query, worksheet naming and save errors, and shows them to the user
            // rather than letting them propagate.
            EvtavanDialog.Show("Export failed: " + ex.Message, "Export Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }


    // Rotating group colors.
    private static readonly Color[] GroupColors =
    [
        AppTheme.Blue, AppTheme.Green, AppTheme.Orange, AppTheme.Teal, AppTheme.Red
    ];
}
