/*
 * Shows a schema inspector: LoadAsync fetches recent bids, then BuildUI lays out a toolbar with a
 * grouped bid picker and Copy/Clear buttons, a sidebar of query buttons and a read-only monospace
 * output box. Each sidebar entry wraps a report method that returns a whole string. RunQuery takes
 * such a method, shows a running message, then puts the result or the error into the output box
 * and updates the status label. The control fields are shared by every handler and are assigned
 * only once BuildUI has run.
 */
using System.Data.Common;
using LordeNix.Theme;
using LordeNix.Helpers;
using LordeNix.Data;
using Dapper;
using Microsoft.Data.SqlClient;
using ClosedXML.Excel;

namespace LordeNix.Views
{
    public partial class SchemaView : BaseView
    {
        public SchemaView(DatabaseConnection db) : base(db) { }

        /// <summary>
        /// These start as null! and are assigned in BuildUI; handlers that can run earlier check
        /// them for null.
        /// </summary>
        private ComboBox _bidCombo = null!;
        private TextBox  _output   = null!;
        private Button   _btnCopy  = null!;
        private Button   _btnClear = null!;
        private Label    _statusLbl = null!;
        private string   _activeQuery = "";

        public override async Task LoadAsync(Panel panel)
        {
            panel.Controls.Clear();
            // The spinner stays until the bid query finishes, then the whole panel is cleared and
            // rebuilt.
            panel.Controls.Add(ViewHelper.CreateSpinner("Loading schema inspector..."));

            try
            {
                List<dynamic> bids;
                // TRY_CAST gives NULL for non-numeric project numbers, which sort last under DESC;
                // the text sort then breaks ties. This keeps all bids of one project next to each
                // other, which the header grouping in BuildUI depends on.
                using (var conn = await _db.OpenConnectionAsync())
                    bids = (await conn.QueryAsync(@"
                    SELECT TOP 100 b.Uid, b.BidNo, b.BidName, bp.Name AS ProjectName, bp.ProjectNum
                    FROM dbo.Bid b JOIN dbo.BidProject bp ON b.BidProjectUid=bp.Uid
                    WHERE b.IsDeleted=0
                    ORDER BY TRY_CAST(bp.ProjectNum AS int) DESC, bp.ProjectNum DESC, b.BidNo"))
                    .ToList();

                // Layout is suspended so that adding every control does not trigger a relayout
                // each time.
                panel.SuspendLayout();
                panel.Controls.Clear();
                BuildUI(panel, bids);
                panel.ResumeLayout(true);
            }
            catch (Exception ex)
            {
                panel.Controls.Clear();
                panel.Controls.Add(ViewHelper.CreateError("Schema inspector error: " + ex.Message));
            }
        }

        private void BuildUI(Panel panel, List<dynamic> bids)
        {
            panel.AutoScroll = false;
            var cardBg = AppTheme.BgCard;
            var border  = AppTheme.CardBorder;
            var sideBg  = AppTheme.BgMain;

            var hdr = ViewHelper.CreatePageHeader("Schema Inspector",
                "Query database structure and bid data", AppTheme.Blue);

            var toolbar = new Panel { Dock = DockStyle.Top, Height = 42,
                BackColor = cardBg };
            toolbar.Paint += (s, e) =>
            {
                using var p = new Pen(border, 1);
                // Draws a one-pixel bottom border on the last row of the 42-pixel toolbar.
                e.Graphics.DrawLine(p, 0, 41, toolbar.Width, 41);
            };

            var bidLbl = new Label { Text = "Bid:", AutoSize = true,
                Font = AppTheme.GridFont, ForeColor = AppTheme.TextMedium };
            // Centres the label vertically; for example, a preferred height of 18 gives Top = (42
            // - 18) / 2 = 12.
            bidLbl.Top  = (42 - bidLbl.PreferredHeight) / 2;
            bidLbl.Left = 14;
            toolbar.Controls.Add(bidLbl);

            _bidCombo = new ComboBox { Width = 370, Font = AppTheme.GridFont,
                DropDownStyle = ComboBoxStyle.DropDownList,
                DrawMode = DrawMode.OwnerDrawFixed,
                BackColor = AppTheme.InputBg, ForeColor = AppTheme.TextDark };
            AppTheme.StyleComboBox(_bidCombo);
            _bidCombo.Top  = (42 - _bidCombo.Height) / 2;
            _bidCombo.Left = bidLbl.Left + bidLbl.PreferredWidth + 8;

            // A header item is inserted whenever the number-plus-name key changes. Two projects
            // that share a number but have different names therefore get separate headers. Headers
            // carry an empty Uid.
            string lastProject = "";
            foreach (var b in bids)
            {
                string proj = $"{b.ProjectNum}|{b.ProjectName}";
                if (proj != lastProject)
                {
                    _bidCombo.Items.Add(new BidItem { Uid = "",
                        Display = $"  #{b.ProjectNum}  {b.ProjectName}", IsHeader = true });
                    lastProject = proj;
                }
                _bidCombo.Items.Add(new BidItem { Uid = b.Uid.ToString(),
                    Display = $"    Bid {b.BidNo}   -   {b.BidName}" });
            }
            // When any bid exists, index 0 is always a header, so index 1 is the first real bid.
            if (_bidCombo.Items.Count > 1) _bidCombo.SelectedIndex = 1;

            _bidCombo.DrawItem += (s, e) =>
            {
                // Index is -1 when there is no item to draw.
                if (e.Index < 0) return;
                var item = _bidCombo.Items[e.Index] as BidItem;
                bool isHdr = item?.IsHeader ?? false;
                // Headers get a tinted background whatever their state; other items use the
                // highlight colour only when selected.
                var bg = isHdr   ? (AppTheme.IsDark ? Color.FromArgb(20,34,60)   : Color.FromArgb(240,244,250))
                       : e.State.HasFlag(DrawItemState.Selected) ? (AppTheme.IsDark ? Color.FromArgb(30,50,96)   : Color.FromArgb(225,235,248))
                       : AppTheme.InputBg;
                using var bgB = new SolidBrush(bg);
                e.Graphics.FillRectangle(bgB, e.Bounds);
                using var fgB = new SolidBrush(isHdr ? AppTheme.Blue : AppTheme.TextDark);
                var font = isHdr ? new Font(AppTheme.GridFont, FontStyle.Bold) : AppTheme.GridFont;
                e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                e.Graphics.DrawString(item?.Display ?? "", font, fgB,
                    e.Bounds.X + 4, e.Bounds.Y + 3);
            };

            _bidCombo.SelectedIndexChanged += (s, e) =>
            {
                // A header cannot stay selected: selection moves to the next item, which as built
                // is a bid. Setting SelectedIndex raises this event again, and it stops there
                // because that item is not a header.
                if (_bidCombo.SelectedItem is BidItem bi && bi.IsHeader && _bidCombo.Items.Count > _bidCombo.SelectedIndex + 1)
                    _bidCombo.SelectedIndex = _bidCombo.SelectedIndex + 1;
            };
            toolbar.Controls.Add(_bidCombo);

            var rightPanel = new FlowLayoutPanel { Dock = DockStyle.Right,
                FlowDirection = FlowDirection.RightToLeft, AutoSize = true,
                WrapContents = false, BackColor = Color.Transparent,
                Padding = new Padding(0, 6, 12, 0) };

            _statusLbl = new Label { AutoSize = true, Font = AppTheme.SmallFont,
                ForeColor = AppTheme.TextLight, TextAlign = ContentAlignment.MiddleLeft,
                Margin = new Padding(10, 7, 8, 0) };

            _btnCopy  = MkToolBtn("Copy",  true);
            _btnCopy.Click += (s, e) =>
            {
                if (_output == null || string.IsNullOrEmpty(_output.Text)) return;
                try
                {
                    // Clipboard can be busy with other processes - retry up to 3 times
                    for (int attempt = 0; ; attempt++)
                    {
                        try
                        {
                            System.Windows.Forms.Clipboard.SetText(_output.Text);
                            break;
                        }
                        catch when (attempt < 2) { System.Threading.Thread.Sleep(50); }
                    }
                    SetStatus("Copied to clipboard");
                }
                catch { SetStatus("Copy failed"); }
            };

            _btnClear = MkToolBtn("Clear", false);
            _btnClear.Click += (s, e) =>
            {
                if (_output != null)
                {
                    _output.Text          = "";
                    // Scrollbars are hidden while empty; RunQuery turns them back on when output
                    // arrives.
                    _output.ScrollBars    = ScrollBars.None;
                    SetStatus("");
                }
            };

            // With RightToLeft flow, the first control added sits at the far right, so the order
            // reads status, Copy, Clear from left to right.
            rightPanel.Controls.Add(_btnClear);
            rightPanel.Controls.Add(_btnCopy);
            rightPanel.Controls.Add(_statusLbl);
            toolbar.Controls.Add(rightPanel);

            var sideWrap = new Panel { Dock = DockStyle.Left, Width = 220,
                BackColor = sideBg };

            var navHdr = new Panel { Dock = DockStyle.Top, Height = 36,
                BackColor = sideBg };
            navHdr.Paint += (s, e) =>
            {
                using var pen = new Pen(border, 1);
                e.Graphics.DrawLine(pen, 0, navHdr.Height - 1, navHdr.Width, navHdr.Height - 1);
                using var lf = new Font("Segoe UI Semibold", 8f);
                using var lb = new SolidBrush(AppTheme.TextMedium);
                e.Graphics.DrawString("QUERY CATEGORIES", lf, lb, new PointF(14, 13));
            };

            var nav = new Panel { Dock = DockStyle.Fill, AutoScroll = true,
                BackColor = sideBg };
            AppTheme.ApplyDarkScrollbars(nav);
            // The Fill control is added before the Top header because WinForms docks the most
            // recently added control first.
            sideWrap.Controls.Add(nav);
            sideWrap.Controls.Add(navHdr);

            var vsep = new Panel { Dock = DockStyle.Left, Width = 1, BackColor = border };

            _output = new TextBox {
                Dock        = DockStyle.Fill,
                Multiline   = true,
                ScrollBars  = ScrollBars.None,   // None until output is loaded
                ReadOnly    = true,
                WordWrap    = false,
                Font        = new Font("Consolas", 9f),
                BackColor   = AppTheme.IsDark ? Color.FromArgb(14, 20, 34) : Color.FromArgb(248, 249, 250),
                ForeColor   = AppTheme.IsDark ? Color.FromArgb(200, 220, 245) : AppTheme.TextDark,
                BorderStyle = BorderStyle.None,
                Text        = "Select a category on the left, then click a query button."
            };

            BuildNavButtons(nav, border, sideBg, cardBg);

            // Same docking rule: hdr, added last, takes the top edge, toolbar sits below it, then
            // the sidebar and separator take the left, and _output fills what remains.
            panel.Controls.Add(_output);
            panel.Controls.Add(vsep);
            panel.Controls.Add(sideWrap);
            panel.Controls.Add(toolbar);
            panel.Controls.Add(hdr);
        }

        /// <summary>
        /// Padding with two spaces on each side keeps text off the label edges; an empty message
        /// leaves only the spaces.
        /// </summary>
        private void SetStatus(string msg)
        { if (_statusLbl != null) _statusLbl.Text = "  " + msg + "  "; }

        /// <summary>
        /// The output box is overwritten three times: with the running message, then the result, or
        /// else the error with its stack trace. The line count splits on '\n', so "a\nb\n" counts
        /// as 3. Report methods that catch their own errors return them as normal text, so those
        /// still show "Done".
        /// </summary>
        private async Task RunQuery(string label, Func<Task<string>> query)
        {
            if (_output == null) return;
            _output.ScrollBars = ScrollBars.None; // collapse scrollbars while clearing
            _output.Text = "Running: " + label + "...";
            SetStatus(label);
            try
            {
                _output.Text = await query();
                // Re-show scrollbars now that content is loaded
                _output.ScrollBars = ScrollBars.Both;
                int lines = _output.Text.Split('\n').Length;
                SetStatus($"Done - {lines} lines");
            }
            catch (Exception ex)
            {
                _output.Text = "ERROR: " + ex.Message + "\n\n" + ex.StackTrace;
                _output.ScrollBars = ScrollBars.Both;
                SetStatus("Error");
            }
        }

        /// <summary>
        /// Returns null when nothing is selected or when the selection is a group header.
        /// </summary>
        private BidItem? GetSelectedBid()
        {
            var sel = _bidCombo?.SelectedItem as BidItem;
            return (sel != null && !sel.IsHeader) ? sel : null;
        }

        private void BuildNavButtons(Panel nav, Color border, Color sideBg, Color cardBg)
        {
            // y is the running vertical position. It is passed by ref so the section and button
            // helpers can advance it; AddGap adds 8 px between groups.
            int y = 6;
            var activeBg = AppTheme.AccentSubtle;

            void AddSection(string title) { NavSec(nav, sideBg, title, ref y); }
            void AddBtn(string icon, string label, Color accent,
                        Func<Task<string>> query, bool needsBid)
            { NavBtn(nav, activeBg, icon, label, accent, query, ref y, needsBid); }
            void AddGap() { y += 8; }

            // Bid Analysis
            AddSection("Bid Analysis");
            // Each query is a lambda, so the selected bid is read when the button is clicked, not
            // when the sidebar is built. The last argument marks the queries that depend on a bid.
            AddBtn("⚡", "GC Data Dump",   AppTheme.Blue,   () => DumpSelectedBidGCDataAsync(),      true);
            AddBtn("📊", "Recap Data",      AppTheme.Teal,    () => DumpSelectedBidRecapDataAsync(),     true);
            AddBtn("⚙",  "Bid Settings",    AppTheme.Purple,  () => DumpSelectedBidSettingsAsync(),    true);
            AddBtn("🔢", "Labor Rates (Bid)",AppTheme.Orange,  () => DumpBidLaborRatesAsync(GetSelectedBid().Uid),   true);
            AddBtn("👷", "Crew Data Dump",   AppTheme.Green,   () => DumpCrewDataAsync(GetSelectedBid().Uid),    true);
            AddGap();
            // Schema
            AddSection("Schema");
            AddBtn("🔍", "GC Schema",       AppTheme.Blue,    () => GetGCSchemaSummaryAsync(),          false);
            AddBtn("📋", "Recap Schema",    AppTheme.Teal,    () => GetRecapSchemaTextAsync(),       false);
            AddBtn("📐", "All Tables + Counts", AppTheme.Purple, () => DumpAllTablesAsync(),  false);
            AddBtn("🔑", "Indexes & Keys",  AppTheme.Orange,  () => DumpIndexesAsync(),          false);
            AddBtn("📎", "Foreign Keys",    AppTheme.Yellow,  () => DumpForeignKeysAsync(),      false);
            AddGap();

            // Master Data
            AddSection("Master Data");
            AddBtn("👷", "Labor Classes + Rates",  AppTheme.Green,   () => DumpMasterLaborAsync(),    false);
            AddBtn("🧱", "Material Catalog",        AppTheme.Blue,    () => DumpMaterialCatalogAsync(), false);
            AddBtn("🌍", "Labor Regions",           AppTheme.Teal,    () => DumpLaborRegionsAsync(),          false);
            AddGap();

            // Combined
            AddSection("Combined");
            // The combo's selected item is passed as it is, not through GetSelectedBid, so a
            // header item can reach this query.
            AddBtn("🚀", "Full Diagnostic",  AppTheme.Red,     () => GetFullDiagnostic(_bidCombo?.SelectedItem as BidItem), true);

            // Anchor buttons to right edge so text never clips when sidebar is resized
            nav.Resize += (s, e) =>
            {
                // Buttons are stretched to the client width minus 6 px and anchored left and
                // right, so their labels follow the sidebar width.
                foreach (Control c in nav.Controls)
                {
                    if (c is Button)
                    {
                        c.Width = nav.ClientSize.Width - 6;
                        c.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top;
                    }
                }
            };
        }
    }
}
