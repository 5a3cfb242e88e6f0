/*
 * Builds the detail screen for one bid project inside a panel supplied by the caller.
 * ShowBidDetail loads a project summary row and the project's non-deleted bids through Dapper. It
 * then builds a painted header with bid counts, a tab bar holding a bid picker and a duration
 * label, and three stacked content panels for General Conditions, Bid Recap and Crew, only one of
 * them visible at a time. Picking a bid makes it the current bid and passes it to the GC, recap
 * and crew loaders. Any exception during setup replaces the panel's contents with an error
 * message.
 */
namespace LordeNix.Views;
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Dapper;
using LordeNix.Helpers;

public partial class ProjectsView : BaseView
{
    /// <summary>
    /// Rebuilds the panel from scratch on each call; projectUid picks the BidProject row and,
    /// through BidProjectUid, all of its bids.
    /// </summary>
    protected async Task ShowBidDetail(Panel panel, Guid projectUid)
    {
        // Clearing before the awaited queries removes the previous project's controls while the
        // new data loads.
        panel.Controls.Clear();
        try
        {
            using var conn = await _db.OpenConnectionAsync();

            // Each subquery counts or sums only bids with IsDeleted=0; won and lost come from the
            // IsWon/IsLost flags on BidStatus. LEFT JOINs plus ISNULL turn a missing class or
            // estimator into '', and the name concatenation becomes '' if either name part is
            // NULL. Style 101 formats the date as mm/dd/yyyy.
            var proj = (await conn.QueryAsync<dynamic>(@"SELECT bp.ProjectNum AS Num, bp.Name,
        ISNULL(bpc.Name,'') AS Sector,
        ISNULL(e.FirstName+' '+e.LastName,'') AS Estimator,
        CONVERT(varchar(10), bp.CreatedDate, 101) AS Created,
        (SELECT COUNT(*) FROM dbo.Bid b WHERE b.BidProjectUid=bp.Uid AND b.IsDeleted=0) AS TotalBids,
        (SELECT COUNT(*) FROM dbo.Bid b JOIN dbo.BidStatus bs ON b.BidStatusUid=bs.Uid
         WHERE b.BidProjectUid=bp.Uid AND b.IsDeleted=0 AND bs.IsWon=1) AS WonBids,
        (SELECT COUNT(*) FROM dbo.Bid b JOIN dbo.BidStatus bs ON b.BidStatusUid=bs.Uid
         WHERE b.BidProjectUid=bp.Uid AND b.IsDeleted=0 AND bs.IsLost=1) AS LostBids,
        (SELECT ISNULL(SUM(bt.RealTotalAmount),0) FROM dbo.Bid b JOIN dbo.BidTotal bt ON b.Uid=bt.BidUid
         WHERE b.BidProjectUid=bp.Uid AND b.IsDeleted=0) AS TotalValue,
        (SELECT ISNULL(SUM(bt.RealTotalAmount),0) FROM dbo.Bid b JOIN dbo.BidTotal bt ON b.Uid=bt.BidUid
         WHERE b.BidProjectUid=bp.Uid AND b.IsDeleted=0 AND b.IsActive=1) AS ActiveValue
        FROM dbo.BidProject bp
        LEFT JOIN dbo.BidProjectClass bpc ON bp.BidProjectClassUid=bpc.Uid
        LEFT JOIN dbo.Employee e ON bp.LeadEstimatorUid=e.Uid
        WHERE bp.Uid = @uid", new { uid = projectUid })).FirstOrDefault();

            // The inner join on BidStatus drops bids with no matching status row, while the LEFT
            // JOIN on BidTotal shows bids with no totals as 0. Ordering by BidNo fixes both the
            // combo order and which bid counts as bids[0].
            var bids = (await conn.QueryAsync<dynamic>(@"SELECT b.Uid,
        b.BidNo AS BidNo, b.BidName AS Name,
        CASE b.BidTypeId WHEN 0 THEN 'Base Bid' WHEN 1 THEN 'Revision' WHEN 2 THEN 'Alternate'
             WHEN 3 THEN 'Change Order' WHEN 4 THEN 'Unit Price' WHEN 5 THEN 'Add Alt'
             WHEN 6 THEN 'Deduct Alt' ELSE 'Other' END AS Type,
        bs.Name AS Status,
        ISNULL(bt.RealTotalAmount,0) AS Total, ISNULL(bt.LRealTotalAmount,0) AS Labor,
        ISNULL(bt.MRealTotalAmount,0) AS Material, ISNULL(bt.ERealTotalAmount,0) AS Equipment,
        ISNULL(bt.SRealTotalAmount,0) AS Sub,
        CONVERT(varchar(10), b.BidDueDate, 101) AS DueDate
        FROM dbo.Bid b
        JOIN dbo.BidStatus bs ON b.BidStatusUid=bs.Uid
        LEFT JOIN dbo.BidTotal bt ON b.Uid=bt.BidUid
        WHERE b.BidProjectUid=@uid AND b.IsDeleted=0 ORDER BY b.BidNo", new { uid = projectUid })).ToList();

            // Layout stays suspended while the whole control tree is attached and resumes once at
            // the end; the second Clear drops anything added to the panel during the awaits.
            panel.SuspendLayout();
            panel.Controls.Clear();

            // Resumes layout before returning so the panel is not left suspended when the project
            // row is missing.
            if (proj == null) { panel.Controls.Add(ViewHelper.CreateError("Not found.")); panel.ResumeLayout(); return; }

            string projNum = $"{proj.Num}"; string projName = (string)proj.Name; string projSector = (string)proj.Sector ?? ""; string projEstimator = (string)proj.Estimator ?? ""; string projCreated = (string)proj.Created ?? "";
            int totalBids = (int)proj.TotalBids; int wonBids = (int)proj.WonBids;
            // Example: 5 bids with 2 won and 1 lost gives 2 pending; the clamp keeps the tile at 0
            // if won plus lost ever exceeds the total.
            int pendingBids = Math.Max(0, totalBids - wonBids - (int)proj.LostBids);

            // Header
            var header = new Panel { Dock = DockStyle.Top, Height = 90, BackColor = Theme.AppTheme.BgCard };
            // Redrawn on every paint from the values captured above; each font and brush is
            // created per paint and disposed at once.
            header.Paint += (s, pe) => {
                var g = pe.Graphics;
                using (var b = new SolidBrush(Theme.AppTheme.BgCard)) g.FillRectangle(b, header.ClientRectangle);
                // The border sits at y=89, the last pixel row of the 90-high header.
                using (var p = new Pen(Theme.AppTheme.BorderLight)) g.DrawLine(p, 0, 89, header.Width, 89);
                using (var b = new SolidBrush(Theme.AppTheme.Blue)) g.FillRectangle(b, 20, 14, 35, 3);
                using (var f = new Font("Segoe UI Semibold", 20f))
                using (var b = new SolidBrush(Theme.AppTheme.Blue))
                    g.DrawString($"#{projNum} {projName}", f, b, 20, 22);
                using (var f = new Font("Segoe UI", 9.5f))
                using (var b = new SolidBrush(Theme.AppTheme.TextMedium))
                    g.DrawString($"{projSector} · Lead: {projEstimator} · Created {projCreated}", f, b, 20, 58);
                using var titleFont = new Font("Segoe UI Semibold", 20f);
                using var numFont = new Font("Segoe UI Semibold", 18f);
                // The count tiles start 28 px after the measured title. Example: a 300 px title
                // gives ix=348, so 42 px tiles land at 348, 404 and 460 (56 px step, 14 px gap).
                int ix = 20 + TextRenderer.MeasureText($"#{projNum} {projName}", titleFont).Width + 28;
                // Blue: Bids
                using (var b = new SolidBrush(Theme.AppTheme.Blue)) g.FillRectangle(b, ix, 24, 42, 42);
                g.DrawString($"{totalBids}", numFont, Brushes.White, ix + 8, 30); ix += 56;
                // Green: Won
                using (var b = new SolidBrush(Theme.AppTheme.Green)) g.FillRectangle(b, ix, 24, 42, 42);
                g.DrawString($"{wonBids}", numFont, Brushes.White, ix + 8, 30); ix += 56;
                // Grey: Pending
                using (var b = new SolidBrush(Theme.AppTheme.TextGhost)) g.FillRectangle(b, ix, 24, 42, 42);
                g.DrawString($"{pendingBids}", numFont, Brushes.White, ix + 8, 30);
            };

            // Split content: GC panel OR bid detail panel OR Crew panel
            var content = new Panel { Dock = DockStyle.Fill, BackColor = Theme.AppTheme.BgMain };
            var gcScroll = new Panel { Dock = DockStyle.Fill, BackColor = Theme.AppTheme.BgMain, AutoScroll = true };
            LordeNix.Theme.AppTheme.ApplyDarkScrollbars(gcScroll);
            var gcPanel = new Panel { Dock = DockStyle.Fill, BackColor = Theme.AppTheme.BgMain };
            gcScroll.Controls.Add(gcPanel);

            var bidPanel = new Panel { Dock = DockStyle.Fill, BackColor = Theme.AppTheme.BgMain, AutoScroll = true };
            LordeNix.Theme.AppTheme.ApplyDarkScrollbars(bidPanel);

            // Crew panel
            var crewScroll = new Panel { Dock = DockStyle.Fill, BackColor = Theme.AppTheme.BgMain, AutoScroll = true };
            LordeNix.Theme.AppTheme.ApplyDarkScrollbars(crewScroll);
            var crewPanel = new Panel { Dock = DockStyle.Fill, BackColor = Theme.AppTheme.BgMain };
            crewScroll.Controls.Add(crewPanel);

            // GC as top-level panel toggled on tab switch
            gcScroll.Visible = false;
            bidPanel.Visible = false;
            // Crew is the tab shown first; the GC and recap panels stay hidden until their tab
            // button is clicked.
            crewScroll.Visible = true;

            // All three panels Fill the same parent, so visibility alone decides which one shows.
            content.Controls.Add(bidPanel);
            content.Controls.Add(gcScroll); content.Controls.Add(crewScroll);

            // Tab bar
            var toolBar = new Panel { Dock = DockStyle.Top, Height = 48, BackColor = Theme.AppTheme.BgCard };
            toolBar.Paint += (s, pe) => {
                var g = pe.Graphics;
                using (var p = new Pen(Theme.AppTheme.BorderLight)) g.DrawLine(p, 0, 47, toolBar.Width, 47);
            };
            Button btnGC = null;
            Button btnBid = null;
            Button btnCrew = null;

            var bidCombo = new ComboBox {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = new Font("Segoe UI", 9f),
                FlatStyle = FlatStyle.Standard,
                BackColor = Color.White,
                ForeColor = Theme.AppTheme.TextDark,
                Width = 280,
                Anchor = AnchorStyles.Right | AnchorStyles.Top
            };
            Theme.AppTheme.StyleComboBox(bidCombo);

            var bidLabel = new Label { Text = "Bid:", AutoSize = true, Font = new Font("Segoe UI Semibold", 8.5f), ForeColor = Theme.AppTheme.TextMedium, TextAlign=ContentAlignment.MiddleLeft, Anchor = AnchorStyles.Right | AnchorStyles.Top };
            var durationLabel = new Label { Text = "Bid Duration Months: -", AutoSize = true, Font=new Font("Segoe UI Semibold",8.5f), ForeColor=Theme.AppTheme.Blue, BackColor=Theme.AppTheme.AccentSubtle, Padding=new Padding(8,3,8,3), Anchor=AnchorStyles.Right | AnchorStyles.Top, BorderStyle=BorderStyle.FixedSingle };
toolBar.Controls.Add(durationLabel);
            toolBar.Controls.Add(bidCombo);
            toolBar.Controls.Add(bidLabel);

            // Layout handler: only recalculate when needed
            toolBar.Layout += (s, pe) => {
                int compY = 11;
                int compH = 30;
                if (bidLabel.Top != compY) bidLabel.Top = compY;
                if (durationLabel.Top != compY) durationLabel.Top = compY;
                if (bidCombo.Top != compY) bidCombo.Top = compY;
                
                // Example: a 300 px bar gives max(160, 220) = 220; a 200 px bar gives 160;
                // anything over 352 gives 280.
                int targetWidth = toolBar.Width > 352 ? 280 : Math.Max(160, toolBar.Width - 80);
                if (bidCombo.Width != targetWidth) bidCombo.Width = targetWidth;
                bidCombo.Height = compH;
                int dW = durationLabel.Width;
                // Placed right to left: duration 12 px from the bar's right edge, combo 12 px left
                // of it, caption 6 px left of the combo.
                durationLabel.Left = toolBar.Width - dW - 12;
                // Bid picker right-aligned before the duration, clear of the tab buttons
                bidCombo.Left = durationLabel.Left - bidCombo.Width - 12;
                bidLabel.Left = bidCombo.Left - bidLabel.Width - 6;
            };

            foreach (var bid in bids)
            {
                // BidNo is shown one-based with a ".0" suffix, so BidNo 0 appears as "1.0  ·
                // name".
                bidCombo.Items.Add(new BidComboItem { Uid = (Guid)bid.Uid, Label = $"{bid.BidNo + 1}.0  ·  {bid.Name}" });
            }
            // The selection is set before the SelectedIndexChanged handler is attached, so no load
            // fires here; the first bid is loaded explicitly once layout resumes.
            if (bidCombo.Items.Count > 0) bidCombo.SelectedIndex = 0;

            // Shows one bid in the GC and Bid Recap panels
            Guid currentBidUid = Guid.Empty;
            // Records the bid in currentBidUid for the tab handlers, then loads the GC panel
            // (which also gets the duration label) and then the recap, one after the other.
            async Task ShowBidGC(Guid bidUid)
            {
                currentBidUid = bidUid;
                await LoadGCTabAsync(gcScroll, bidUid, durationLabel);
                await LoadBidRecapAsync(bidPanel, bidUid);
            }

            // The loads started here are not awaited, so the handler returns at once while the
            // GC/recap sequence and the crew load run alongside each other.
            bidCombo.SelectedIndexChanged += (s, ev) => {
                if (bidCombo.SelectedItem is BidComboItem bi) {
                    ShowBidGC(bi.Uid);
                    LoadCrewTabAsync(crewScroll, bi.Uid);
                }
            };

            btnGC = MakeTabBtn("General Conditions", 180, false);
            btnBid = MakeTabBtn("Bid Recap", 120, false);
            btnCrew = MakeTabBtn("Crew", 72, true);
            // Shows only the GC panel and reloads it for the current bid; Guid.Empty means no bid
            // has been loaded yet, so nothing is reloaded.
            btnGC.Click += (s, ev) => { gcScroll.Visible = true; bidPanel.Visible = false; crewScroll.Visible = false;

            // Auto-refresh duration label
            if (currentBidUid != Guid.Empty) LoadGCTabAsync(gcScroll, currentBidUid, durationLabel);
};
            // Shows only the recap panel but reloads the GC tab, not the recap, so the duration
            // label reflects the current bid.
            btnBid.Click += (s, ev) => { gcScroll.Visible = false; bidPanel.Visible = true; crewScroll.Visible = false;

            // Auto-refresh duration label
            if (currentBidUid != Guid.Empty) LoadGCTabAsync(gcScroll, currentBidUid, durationLabel);
};
            // The Crew tab only switches visibility; crew data is loaded when a bid is picked.
            btnCrew.Click += (s, ev) => { gcScroll.Visible = false; bidPanel.Visible = false; crewScroll.Visible = true; };
            toolBar.Controls.Add(btnBid);
            toolBar.Controls.Add(btnGC);
            toolBar.Controls.Add(btnCrew);

            var headSpace = new Panel { Dock = DockStyle.Top, Height = 8, BackColor = Theme.AppTheme.BgMain };
            var contentWithToolbar = new Panel { Dock = DockStyle.Fill, BackColor = Theme.AppTheme.BgMain };
            // WinForms docks the last-added control first, so headSpace ends up at the very top,
            // the toolbar below it, and content fills the rest.
            contentWithToolbar.Controls.Add(content);
            contentWithToolbar.Controls.Add(toolBar);
            contentWithToolbar.Controls.Add(headSpace);

            // Same rule here: the 8 px spacer added last sits at the top, the header below it, and
            // contentWithToolbar fills the remaining space.
            panel.Controls.Add(contentWithToolbar);
            panel.Controls.Add(header);
            panel.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 8, BackColor = Theme.AppTheme.BgMain });

            panel.ResumeLayout(true);

            // Auto-select first bid so GC and Bid panels have data
            if (bids.Count > 0) {
                // Crew is loaded after ShowBidGC has set currentBidUid to the first bid, so all
                // three panels show the same bid.
                await ShowBidGC((Guid)bids[0].Uid);
                await LoadCrewTabAsync(crewScroll, currentBidUid);
            }
            else crewScroll.Controls.Add(ViewHelper.CreateInfo("This project has no bids."));
        }
        catch (Exception ex) { panel.Controls.Clear(); panel.Controls.Add(ViewHelper.CreateError("Error: " + ex.Message)); }
    }
}
