/*
 * Loads every non-deleted bid with its project, type label, status and totals in one query, then
 * replaces the loading spinner in the given panel with a header, a toolbar holding an export
 * button, and a grid. Status cells are coloured from the theme's badge table as the grid formats
 * them. Any failure clears the panel and shows the exception message.
 */
using LordeNix.Data;
using LordeNix.Helpers;
using LordeNix.Theme;
using Dapper;

namespace LordeNix.Views;

public class BidsView : BaseView {
    public BidsView(DatabaseConnection db) : base(db) { }

    public override async Task LoadAsync(Panel panel) {
        panel.Controls.Clear();
        panel.Controls.Add(ViewHelper.CreateSpinner("Loading bids..."));
        try {
            using var conn  = await _db.OpenConnectionAsync();
            // Left joins keep bids with no status or totals, whose amounts become 0 through
            // ISNULL. The percent columns are 0 unless the total is positive, which avoids
            // division by zero; labor 250 of total 1000 gives L% 25.0.
            var data = (await conn.QueryAsync<dynamic>(@"
                SELECT b.BidNo AS [Bid #], b.BidName AS Name, bp.Name AS Project,
                    CASE b.BidTypeId WHEN 0 THEN 'Base Bid' WHEN 1 THEN 'Bid'
                         WHEN 2 THEN 'Alternate' WHEN 3 THEN 'Change Order' END AS Type,
                    bs.Name AS Status, ISNULL(bt.RealTotalAmount,0) AS Total,
                    ISNULL(bt.LRealTotalAmount,0) AS Labor, ISNULL(bt.MRealTotalAmount,0) AS Material,
                    CASE WHEN bt.RealTotalAmount>0 THEN CAST(bt.LRealTotalAmount/bt.RealTotalAmount*100 AS DECIMAL(5,1)) ELSE 0 END AS [L%],
                    CASE WHEN bt.RealTotalAmount>0 THEN CAST(bt.MRealTotalAmount/bt.RealTotalAmount*100 AS DECIMAL(5,1)) ELSE 0 END AS [M%]
                    FROM dbo.Bid b JOIN dbo.BidProject bp ON b.BidProjectUid=bp.Uid
                    LEFT JOIN dbo.BidStatus bs ON b.BidStatusUid=bs.Uid
                    LEFT JOIN dbo.BidTotal bt ON b.Uid=bt.BidUid
                    WHERE b.IsDeleted=0 ORDER BY bp.ProjectNum, b.BidNo")).ToList();
            // Suspending layout lets the spinner-to-content swap redraw once.
            panel.SuspendLayout(); panel.Controls.Clear();
            var header = ViewHelper.CreatePageHeader("All Bids", $"{data.Count} bids  •  {_db.CurrentDatabase}", AppTheme.Blue);
            // With no rows, only an info message and the header are shown.
            if (data.Count == 0) { panel.Controls.Add(ViewHelper.CreateInfo("No bids found.")); panel.Controls.Add(header); panel.ResumeLayout(true); return; }
            var grid    = GridHelper.CreateGrid(data);
            grid.Dock   = DockStyle.Fill;
            var toolbar = new Panel { Dock = DockStyle.Top, Height = 40, BackColor = AppTheme.BgCard };
            toolbar.Paint += (s, e) => {
                using var p = new Pen(AppTheme.CardBorder);
                e.Graphics.DrawLine(p, 0, toolbar.Height - 1, toolbar.Width, toolbar.Height - 1);
                using var tb = new SolidBrush(AppTheme.TextMedium);
                e.Graphics.DrawString($"  {data.Count} bids", AppTheme.GridFont, tb, new PointF(8, 12));
            };
            var exportBtn = ExportHelper.MakeExportButton(grid, "Bids", "All Bids");
            toolbar.Controls.Add(exportBtn);
            grid.CellFormatting += (s, e) => {
                // Negative indices are header cells, which are left unstyled.
                if (e.ColumnIndex < 0 || e.RowIndex < 0) return;
                if (grid.Columns[e.ColumnIndex].Name == "Status" && e.Value != null) {
                    // Status names missing from the badge table keep the default colour.
                    if (AppTheme.StatusBadge.TryGetValue(e.Value.ToString()!, out var badge))
                        e.CellStyle.ForeColor = badge.Fg;
                }
            };
            // WinForms docks the last-added control first, so adding in reverse puts the header on
            // top, the toolbar below it and the grid in the remaining space.
            panel.Controls.Add(grid); panel.Controls.Add(toolbar); panel.Controls.Add(header);
            panel.ResumeLayout(true);
        } catch (Exception ex) { panel.Controls.Clear(); panel.Controls.Add(ViewHelper.CreateError("Bids error: " + ex.Message)); }
    }
}
