/*
 * Builds a database manager screen. It probes every known, non-hidden database for its status,
 * size and bid totals, then shows a tabbed left pane and a right-hand list of database cards. The
 * left pane either compares row counts of key tables across the online databases, or copies labor
 * rates or material prices from one source database into chosen targets, with one transaction per
 * target. Both panes read the shared _dbs list that LoadAsync fills, so LoadAsync must run before
 * any Build method. Switching the active database through a card rebuilds both panes; the card
 * figures come from that list and are not fetched again.
 */
using System.Data;
using LordeNix.Data;
using LordeNix.Helpers;
using LordeNix.Theme;
using Dapper;
using Microsoft.Data.SqlClient;

namespace LordeNix.Views;

public class DatabasesView : BaseView
{
    /// <summary>
    /// Per-database snapshot taken by LoadAsync and drawn by the cards. An offline entry sets only
    /// Name and IsCurrent and keeps every count at zero. IsCurrent is mutable because the Switch
    /// button rewrites it in place.
    /// </summary>
    private sealed class DbInfo
    {
        public string Name = "";
        public bool Online;
        public int Projects;
        public int Bids;
        public decimal Value;
        public long SizeMb;
        public bool IsCurrent;
    }

    private List<DbInfo> _dbs = new();
    /// <summary>
    /// Read by the tab painter and by BuildSyncContent. It outlives rebuilds, so the selected tab
    /// is kept when the Switch button recreates the left pane.
    /// </summary>
    private string _syncMode = "compare"; // "compare", "labor", or "materials"

    // Sync UI controls — kept as fields so mode switching can rebuild in-place
    private Panel? _syncPanel;
    /// <summary>
    /// The right-hand pane container; the Switch handler clears and refills it.
    /// </summary>
    private Panel? _cardsPanel;
    /// <summary>
    /// Handler attached to the compare content's Resize event. It is kept so the previous one can
    /// be detached before a fresh grid adds its own.
    /// </summary>
    private EventHandler? _compareResize;
    /// <summary>
    /// Recreated by every BuildSyncContent; the sync click handler reads the selection from here at
    /// click time.
    /// </summary>
    private ComboBox? _sourceCombo;
    private Panel? _targetList;
    private Label? _syncStatusLbl;
    private Button? _btnSync;
    /// <summary>
    /// Holds the message from the last target that threw during a sync, as "target: message". It is
    /// cleared before each run and appended to the status line when failures occurred; a later
    /// failure overwrites an earlier one.
    /// </summary>
    private string? _lastSyncError;

    // Fonts
    private static readonly Font TitleFont     = new("Segoe UI Semibold", 13.5f);
    private static readonly Font CardNameFont  = new("Segoe UI Semibold", 10f);
    private static readonly Font TabFont       = new("Segoe UI", 10.5f);
    private static readonly Font TabFontActive = new("Segoe UI Semibold", 10.5f);
    private static readonly Font LabelFont     = new("Segoe UI Semibold", 8f);
    private static readonly Font BadgeFont     = new("Segoe UI Semibold", 7f);

    public DatabasesView(DatabaseConnection db) : base(db) { }

    /// <summary>
    /// Replaces the panel contents with a spinner, probes all databases in parallel, then swaps the
    /// spinner for the full layout. It must finish before the Build methods run, since they read
    /// _dbs.
    /// </summary>
    public override async Task LoadAsync(Panel panel)
    {
        panel.Controls.Clear();
        var spinner = ViewHelper.CreateSpinner("Scanning databases...");
        panel.Controls.Add(spinner);

        try
        {
            // Starts one task per known database that is not listed as hidden. Task.WhenAll keeps
            // the order of this filtered list in its results array, and that is the order _dbs
            // takes.
            var results = await Task.WhenAll(
                _db.KnownDatabases.Where(name => !_db.HiddenDatabases.Contains(name)).Select(async name =>
            {
                // Any failure is swallowed and turns the entry into an offline DbInfo: the connect
                // call with its timeout argument of 5, a missing table or a bad cast. One
                // unreachable database therefore never fails the whole scan.
                try
                {
                    using var conn = await _db.OpenConnectionWithTimeoutAsync(name, 5);
                    // ISNULL makes V zero rather than null when BidTotal is empty, and
                    // Convert.ToDecimal accepts whatever numeric type the SUM yields.
                    var row = await conn.QueryFirstAsync(
                        @"SELECT (SELECT COUNT(*) FROM dbo.BidProject) AS P,
                                 (SELECT COUNT(*) FROM dbo.Bid WHERE IsDeleted=0) AS B,
                                 (SELECT ISNULL(SUM(RealTotalAmount),0) FROM dbo.BidTotal) AS V");
                    // The size column of sys.database_files counts 8 KB pages, so SUM(size)*8 is
                    // KB and /1024 gives MB by integer division. For example, 12,800 pages give
                    // 102,400 KB, which is 100 MB. ISNULL turns an empty sum into 0.
                    var userFilesMb = await conn.ExecuteScalarAsync<long>(
                        "SELECT ISNULL(SUM(size)*8/1024,0) FROM sys.database_files");
                    return new DbInfo
                    {
                        Name = name, Online = true,
                        Projects = (int)row.P, Bids = (int)row.B, Value = Convert.ToDecimal(row.V),
                        SizeMb = userFilesMb,
                        IsCurrent = name == _db.CurrentDatabase
                    };
                }
                catch
                {
                    return new DbInfo { Name = name, Online = false, IsCurrent = name == _db.CurrentDatabase };
                }
            }));

            // _dbs is replaced wholesale, not merged, so a database dropped from the known list
            // disappears on reload.
            _dbs = results.ToList();

            // Layout is suspended while the spinner is removed and the panes are added, so docking
            // is computed once, on ResumeLayout(true).
            panel.SuspendLayout();
            panel.Controls.Clear();
            BuildUI(panel);
            panel.ResumeLayout(true);
        }
        catch (Exception ex)
        {
            panel.Controls.Clear();
            panel.Controls.Add(ViewHelper.CreateError($"Databases error: {ex.Message}"));
        }
    }

    // ──────────────────────────────────────────────────────────────────────────
    // BuildUI — two-column layout:
    //   Left  (Fill)  : tab strip (Compare | Labor Rates | Material Prices) + content
    //   Right (default): DATABASES panel with status + size + actions
    // ──────────────────────────────────────────────────────────────────────────
    private void BuildUI(Panel panel)
    {
        var cardBg   = AppTheme.BgCard;
        var cardBord = AppTheme.CardBorder;
        var sideBg   = AppTheme.BgMain;

        // Page header
        var header = ViewHelper.CreatePageHeader("Database Manager",
            "Compare row counts and sync data across databases", AppTheme.Teal);

        // Left pane — tab strip always shown; content changes by mode
        _syncPanel = new Panel { Dock = DockStyle.Fill, BackColor = cardBg };
        // Fills the left pane before it joins the page. In compare mode the grid arrives later
        // through Invoke.
        BuildSyncPanel(_syncPanel, cardBord, sideBg, cardBg);

        // Vertical divider between left and right
        var divider = new Panel { Dock = DockStyle.Right, Width = 1, BackColor = cardBord };

        // Right pane — DATABASES card list
        var rightPanel = _cardsPanel = new Panel { Dock = DockStyle.Right, Width = 300, BackColor = sideBg };
        BuildCardsPanel(rightPanel, cardBord, sideBg, cardBg);

        // Docking is laid out from the last-added control back to the first. The header, added
        // last, takes the full top strip; the right pane then docks against the right edge below
        // it, with the divider just left of it; the fill pane, added first, gets the rest.
        // Reordering these Adds changes the layout.
        panel.Controls.Add(_syncPanel);
        panel.Controls.Add(divider);
        panel.Controls.Add(rightPanel);
        panel.Controls.Add(header);
    }

    // ──────────────────────────────────────────────────────────────────────────
    // Left-pane shell — tab strip at top, content below
    // ──────────────────────────────────────────────────────────────────────────
    private void BuildSyncPanel(Panel panel, Color border, Color bg, Color cardBg)
    {
        // Online names are captured once. The closures below reuse this list, so a later change to
        // _dbs is not seen until the pane is rebuilt.
        var onlineDbs = _dbs.Where(d => d.Online).Select(d => d.Name).ToList();
        // Pairs of mode key and tab caption; each key must match a string that is compared against
        // _syncMode in this file.
        var tabs = new[] {
            ("compare", "Compare"),
            ("labor", "Labor Rates"),
            ("materials", "Material Prices")
        };

        // Tab strip — painted
        var tabStrip = new Panel {
            Dock = DockStyle.Top, Height = 46, BackColor = cardBg,
            Cursor = Cursors.Hand
        };
        // Hit-test areas for the tabs, refilled on every paint. Until the strip has painted once
        // the dictionary is empty, and clicks do nothing.
        var tabRects = new Dictionary<string, Rectangle>();

        // Content panel
        var content = new Panel { Dock = DockStyle.Fill, BackColor = bg };

        // Sets the mode, repaints the strip so the underline moves, and rebuilds the content for
        // the new mode. Clearing content also detaches the compare loading label, which is how a
        // pending count load learns that it is stale.
        void selectMode(string mode)
        {
            _syncMode = mode;
            tabStrip.Invalidate();
            content.Controls.Clear();
            // Compare mode uses its own layout (including its own table padding) — no outer margin
            if (mode == "compare") { content.Padding = new Padding(0); BuildCompareContent(content, onlineDbs, border, bg, cardBg); }
            else { content.Padding = new Padding(28, 22, 28, 20); BuildSyncContent(content, onlineDbs, border, bg, cardBg); }
        }

        // Paint both draws the tabs and records where each one landed, so drawing and clicking
        // always agree on positions.
        tabStrip.Paint += (s, e) =>
        {
            var g = e.Graphics;
            g.SmoothingMode     = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            using (var bp = new Pen(border))
                g.DrawLine(bp, 0, tabStrip.Height - 1, tabStrip.Width, tabStrip.Height - 1);

            tabRects.Clear();
            // Tabs start 24 px in, and each next tab starts at the previous x plus that tab's
            // measured width plus 30 px. With captions measuring 60 and 80 px, the tabs sit at x
            // 24 and 114, and the third at 224.
            float x = 24f;
            foreach (var (mode, label) in tabs)
            {
                bool active   = _syncMode == mode;
                var  font     = active ? TabFontActive : TabFont;
                var  textSize = g.MeasureString(label, font);
                // Centers the text vertically in the 46 px strip and nudges it up 1 px. Text 19 px
                // tall gives y = (46 - 19) / 2 - 1 = 12.5.
                float y = (46f - textSize.Height) / 2f - 1f;

                using (var brush = new SolidBrush(active ? AppTheme.Blue : AppTheme.TextMedium))
                    g.DrawString(label, font, brush, x, y);

                if (active)
                {
                    using var ul = new Pen(AppTheme.Blue, 2.5f);
                    g.DrawLine(ul, x, tabStrip.Height - 3f, x + textSize.Width, tabStrip.Height - 3f);
                }

                // The clickable area is widened 8 px on each side of the text and spans the full
                // strip height.
                tabRects[mode] = new Rectangle((int)x - 8, 0, (int)textSize.Width + 16, 46);
                x += textSize.Width + 30f;
            }
        };

        // Walks the tabs in order and stops at the first rectangle that holds the point. Clicking
        // the tab that is already active does not rebuild.
        tabStrip.MouseClick += (s, e) =>
        {
            foreach (var (mode, _) in tabs)
                if (tabRects.TryGetValue(mode, out var r) && r.Contains(e.Location))
                    { if (_syncMode != mode) selectMode(mode); return; }
        };

        // Compare mode provides its own padding matching the table paddings; other modes use 28px outer margin
        if (_syncMode == "compare") { content.Padding = new Padding(0); BuildCompareContent(content, onlineDbs, border, bg, cardBg); }
        else { content.Padding = new Padding(28, 22, 28, 20); BuildSyncContent(content, onlineDbs, border, bg, cardBg); }

        // Content is added first and the strip second, so the Top-docked strip is laid out first
        // and the Fill content takes the space below it.
        panel.Controls.Add(content);
        panel.Controls.Add(tabStrip);
    }

    // ──────────────────────────────────────────────────────────────────────────
    // Compare mode — intro text + comparison grid
    // ──────────────────────────────────────────────────────────────────────────
    private void BuildCompareContent(Panel content, List<string> onlineDbs,
        Color border, Color bg, Color cardBg)
    {
        // Puts up the title, subtitle and loading label at fixed positions. It then starts the
        // count query without awaiting it, so the pane shows at once.
        content.SuspendLayout();

        var lblTitle = new Label
        {
            Text = "Database comparison",
            AutoSize = true, Font = TitleFont,
            ForeColor = AppTheme.TextDark, Top = 22, Left = 28
        };

        var lblSub = new Label
        {
            Text = "Row counts for key tables across all online databases — spot which databases are ahead or empty.",
            Font = AppTheme.GridFont, ForeColor = AppTheme.TextMedium,
            AutoSize = false, Width = 760, Height = 22, Top = 48, Left = 28
        };

        var lblLoading = new Label
        {
            Text = "Loading counts…",
            AutoSize = true, Font = AppTheme.GridFont,
            ForeColor = AppTheme.TextMedium, Top = 84, Left = 28
        };

        content.Controls.Add(lblTitle);
        content.Controls.Add(lblSub);
        content.Controls.Add(lblLoading);
        content.ResumeLayout(true);

        // A gridTop of 82 plus the grid's own 12 px offset places the grid at y 94, below the
        // subtitle, which ends at 70. This call returns before any count arrives, and the loading
        // label doubles as the staleness marker.
        _ = LoadAndBuildCompareGrid(content, onlineDbs, border, bg, cardBg, lblLoading, 82);
    }

    private async Task LoadAndBuildCompareGrid(Panel content, List<string> onlineDbs,
        Color border, Color bg, Color cardBg, Label spinner, int gridTop)
    {
        // Each metric is a label and a scalar COUNT query. The label becomes both the row caption
        // and the key into each database's count dictionary, so the labels must be distinct.
        var metrics = new[]
        {
            ("Materials",      "SELECT COUNT(*) FROM dbo.BidItemMaterial"),
            ("Mat w/ Price",   "SELECT COUNT(*) FROM dbo.BidItemMaterial WHERE Price > 0"),
            ("Labor Classes",  "SELECT COUNT(*) FROM dbo.MasterLaborClass"),
            ("Labor Regions",  "SELECT COUNT(*) FROM dbo.LaborRegions"),
            ("Labor Rates",    "SELECT COUNT(*) FROM dbo.MasterLaborClassItem"),
            ("Projects",       "SELECT COUNT(*) FROM dbo.BidProject"),
            ("Bids",           "SELECT COUNT(*) FROM dbo.Bid WHERE IsDeleted=0"),
            ("Employees",      "SELECT COUNT(*) FROM dbo.Employee"),
        };

        // Fetch counts in parallel
        var dbResults = await Task.WhenAll(onlineDbs.Select(async name =>
        {
            // -1 marks a count that could not be taken, as distinct from a real zero. The grid
            // shows it as a dash and leaves it out of the row maximum.
            var counts = new Dictionary<string, long>();
            try
            {
                // Uses the plain open call, not the timed one that LoadAsync uses. Queries on one
                // connection run one after another; only the databases run in parallel.
                using var conn = await _db.OpenConnectionAsync(name);
                foreach (var (label, q) in metrics)
                    try { counts[label] = await conn.ExecuteScalarAsync<long>(q); }
                    catch { counts[label] = -1; }
            }
            catch { foreach (var (label, _) in metrics) counts[label] = -1; }
            return (name, counts);
        }));

        // Invoke runs the grid build on the thread that owns content, whatever thread the awaits
        // above resumed on.
        content.Invoke(() =>
        {
            // The label is hidden before the staleness check, so a detached label ends up hidden
            // too.
            spinner.Visible = false;
            // the tab was left (its content cleared) while the counts loaded
            if (spinner.Parent != content) return;

            var hdrBg  = AppTheme.GridHeader;
            var curCol = AppTheme.AccentSubtle;
            var gridBd = AppTheme.GridBorder;

            // Defined BEFORE resize lambda so the lambda can safely reference it
            const int rowPx = 30, pad = 20;
            // The header and row heights fix the grid's total height later, so the grid never
            // scrolls: 34 + 8 rows × 30 + 2 = 276 px.
            int headerH     = 34;

            // The width is taken from content now; the Right anchor and the Resize handler below
            // keep the grid pad px from both sides.
            var grid = new DataGridView
            {
                Left = pad, Top = gridTop + 12,
                Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top,
                Width = content.Width - pad * 2,
                AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false, AllowUserToResizeColumns = false,
                ReadOnly = true, BackgroundColor = AppTheme.BgCard,
                GridColor = gridBd, BorderStyle = BorderStyle.None,
                RowHeadersVisible = false, MultiSelect = false,
                SelectionMode = DataGridViewSelectionMode.CellSelect,
                CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
                ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None,
                EnableHeadersVisualStyles = false,
                Font = AppTheme.GridFont,
                ColumnHeadersHeight = headerH,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                RowTemplate = { Height = rowPx }
            };
            grid.DefaultCellStyle.BackColor          = AppTheme.BgCard;
            grid.DefaultCellStyle.ForeColor          = AppTheme.TextDark;
            // Selection colors equal the normal colors, so a selected cell looks unselected;
            // ClearSelection below also drops the initial highlight.
            grid.DefaultCellStyle.SelectionBackColor = AppTheme.BgCard;
            grid.DefaultCellStyle.SelectionForeColor = AppTheme.TextDark;
            grid.AlternatingRowsDefaultCellStyle.BackColor          = AppTheme.GridAltRow;
            grid.AlternatingRowsDefaultCellStyle.SelectionBackColor = AppTheme.GridAltRow;
            grid.AlternatingRowsDefaultCellStyle.SelectionForeColor = AppTheme.TextDark;
            grid.ColumnHeadersDefaultCellStyle.BackColor          = hdrBg;
            grid.ColumnHeadersDefaultCellStyle.ForeColor          = AppTheme.TextMedium;
            grid.ColumnHeadersDefaultCellStyle.Font               = AppTheme.GridHeaderFont;
            grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = hdrBg;
            grid.ColumnHeadersDefaultCellStyle.Padding            = new Padding(4, 0, 4, 0);

            // Fixed-width caption column. Each database column added below uses Fill mode, and
            // those columns share the remaining width.
            grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "Metric", HeaderText = "TABLE / METRIC", Width = 170,
                MinimumWidth = 130, AutoSizeMode = DataGridViewAutoSizeColumnMode.None
            });
            grid.Columns["Metric"]!.DefaultCellStyle.Font      = new Font("Segoe UI Semibold", 9f);
            grid.Columns["Metric"]!.DefaultCellStyle.ForeColor  = AppTheme.TextDark;
            grid.Columns["Metric"]!.DefaultCellStyle.Padding    = new Padding(6, 0, 0, 0);

            // Adds one column per database in dbResults order, named by the database. The active
            // database gets an "(active)" suffix and blue header text.
            foreach (var (dbName, _) in dbResults)
            {
                bool isCurrent = dbName == _db.CurrentDatabase;
                var col = new DataGridViewTextBoxColumn
                {
                    Name = dbName, HeaderText = isCurrent ? dbName + "  (active)" : dbName,
                    AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, MinimumWidth = 100
                };
                // Counts are right-aligned with 14 px of right padding so the digits line up under
                // each header.
                col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                col.DefaultCellStyle.Padding   = new Padding(0, 0, 14, 0);
                if (isCurrent)
                {
                    col.HeaderCell.Style.ForeColor = AppTheme.Blue;
                    col.HeaderCell.Style.Font      = new Font("Segoe UI Semibold", 8.5f);
                }
                grid.Columns.Add(col);
            }

            // For each metric, maxVal is the largest non-negative count across databases, or 0
            // when none could be counted.
            foreach (var (label, _) in metrics)
            {
                var row = new DataGridViewRow();
                row.CreateCells(grid);
                row.Cells[0].Value = label;
                // DefaultIfEmpty(0) keeps Max from throwing when every database returned -1 for
                // this label.
                long maxVal = dbResults
                    .Select(d => d.counts.TryGetValue(label, out var v) ? v : -1)
                    .Where(v => v >= 0).DefaultIfEmpty(0).Max();

                // Column i+1 matches dbResults[i] because the columns were added in that same
                // order, after the caption column.
                for (int i = 0; i < dbResults.Length; i++)
                {
                    var dbName    = dbResults[i].name;
                    bool isCurrent = dbName == _db.CurrentDatabase;
                    long val      = dbResults[i].counts.TryGetValue(label, out var v) ? v : -1;

                    var cell = row.Cells[i + 1];
                    cell.Value = val < 0 ? "—" : $"{val:N0}";
                    if (isCurrent) { cell.Style.BackColor = curCol; cell.Style.SelectionBackColor = curCol; }

                    // The first matching case wins. For counts 120, 80, 0 and -1 the max is 120:
                    // 120 shows green and bold, 80 keeps the default color, 0 shows red, and -1
                    // shows a light dash. When every count is zero the max is 0, so no cell is
                    // green and all are red.
                    if (val < 0)             cell.Style.ForeColor = AppTheme.TextLight;
                    else if (val == maxVal && maxVal > 0)
                    { cell.Style.ForeColor = AppTheme.Green; cell.Style.Font = new Font("Segoe UI Semibold", 9f); }
                    else if (val == 0)       cell.Style.ForeColor = AppTheme.Red;
                }
                grid.Rows.Add(row);
            }

            // Sized to fit every row exactly: header, plus rows times 30, plus 2 px. With eight
            // metrics that is 276 px.
            grid.Height = headerH + grid.Rows.Count * rowPx + 2;
            grid.ClearSelection();

            // The legend sits 12 px below the grid; with eight metrics that is y = 94 + 276 + 12 =
            // 382.
            var legend = new Label
            {
                Text = "Green = highest count    ·    Red = empty table    ·    Blue = active database",
                AutoSize = true, Font = AppTheme.SmallFont,
                ForeColor = AppTheme.TextLight,
                Left = pad, Top = gridTop + 12 + grid.Height + 12
            };

            // Refresh sits 40 px below the grid, under the legend.
            var btnRefresh = AppTheme.MakeButton("↻  Refresh", primary: false, width: 96, height: 30);
            btnRefresh.Left = pad;
            btnRefresh.Top  = gridTop + 12 + grid.Height + 40;
            // Clearing content detaches the loading label of any pending load. A fresh compare
            // build then starts a new count query.
            btnRefresh.Click += (s, e) =>
            {
                content.Controls.Clear();
                BuildCompareContent(content, onlineDbs, border, bg, cardBg);
            };

            // Detaching the stored handler first keeps one resize handler per content panel across
            // refreshes. Removing a null handler does nothing.
            content.Resize -= _compareResize;
            _compareResize = (s, e) => { grid.Width = content.Width - pad * 2; };
            content.Resize += _compareResize;

            content.Controls.Add(grid);
            content.Controls.Add(legend);
            content.Controls.Add(btnRefresh);
        });
    }

    // ──────────────────────────────────────────────────────────────────────────
    // Sync content — labor capture or material price sync
    // ──────────────────────────────────────────────────────────────────────────
    private void BuildSyncContent(Panel content, List<string> onlineDbs,
        Color border, Color bg, Color cardBg)
    {
        // Builds the labor or material sync form at fixed coordinates: title, description, source
        // combo, target checkbox cards, selection links, start button and status label. Everything
        // below the target list is placed from ty, so it moves with the number of online
        // databases.
        bool isLaborSync = _syncMode == "labor";
        content.SuspendLayout();

        var lblMode = new Label
        {
            Text = isLaborSync ? "Sync labor rates" : "Sync material prices",
            Font = TitleFont, ForeColor = AppTheme.TextDark, AutoSize = true, Top = 0, Left = 0
        };
        var lblDesc = new Label
        {
            Text = isLaborSync
                ? "Copies all labor class rates from the source database to the selected targets. Existing rates are overwritten."
                : "Pushes the latest material price from source to targets. Only updates rows that exist in both databases.",
            Font = AppTheme.GridFont, ForeColor = AppTheme.TextMedium,
            AutoSize = false, Width = 640, Height = 36, Top = 30, Left = 0
        };

        var lblSrc = new Label
        {
            Text = "SOURCE DATABASE", Font = LabelFont,
            ForeColor = AppTheme.TextMedium, AutoSize = true, Top = 78, Left = 0
        };
        // Replaces the field on each build; the click handler reads its selection at click time.
        _sourceCombo = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Font = new Font("Segoe UI", 10f),
            Width = 300, Top = 98, Left = 0,
            BackColor = AppTheme.InputBg, ForeColor = AppTheme.TextDark
        };
        AppTheme.StyleComboBox(_sourceCombo);
        _sourceCombo.Items.AddRange(onlineDbs.Cast<object>().ToArray());
        // Preselects the active database when it is online, else the first online one. With no
        // online databases nothing is selected, and a sync click stops at the validation dialog.
        if (onlineDbs.Contains(_db.CurrentDatabase)) _sourceCombo.SelectedItem = _db.CurrentDatabase;
        else if (onlineDbs.Count > 0) _sourceCombo.SelectedIndex = 0;

        var lblTgt = new Label
        {
            Text = "TARGET DATABASES", Font = LabelFont,
            ForeColor = AppTheme.TextMedium, AutoSize = true, Top = 142, Left = 0
        };
        var lblHint = new Label
        {
            Text = "Select one or more databases to receive the update:",
            Font = AppTheme.SmallFont, ForeColor = AppTheme.TextLight,
            AutoSize = true, Top = 161, Left = 0
        };
        // AutoSize with GrowAndShrink lets the panel match the extent of its cards.
        _targetList = new Panel
        {
            Top = 182, Left = 0, Width = 500,
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            BackColor = bg
        };

        // Each target card is 34 px tall and the next one starts 40 px lower, leaving a 6 px gap.
        // After the loop, ty = 40 × the number of online databases.
        int ty = 0;
        foreach (var name in onlineDbs)
        {
            var tcard = new Panel
            {
                Left = 0, Top = ty, Width = 340, Height = 34,
                BackColor = cardBg
            };
            tcard.Paint += (s, e) =>
            {
                var g = e.Graphics;
                if (g == null) return;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                using var bp = new Pen(border);
                // The rounded border is drawn one pixel inside the card so its right and bottom
                // edges are not clipped.
                AppTheme.DrawRoundedRectangle(g, bp, 0, 0, tcard.Width - 1, tcard.Height - 1, 4);
            };
            var chk = new CheckBox
            {
                Text = name, Font = AppTheme.GridFont, ForeColor = AppTheme.TextDark,
                Left = 12, Top = 8, AutoSize = true, BackColor = cardBg,
                Cursor = Cursors.Hand
            };
            // The suffix goes into the checkbox text itself. The sync handler strips it with
            // Replace to recover the database name, so both strings must match exactly.
            if (name == _db.CurrentDatabase)
            {
                chk.Text += "  (active)";
                chk.ForeColor = AppTheme.Blue;
            }
            tcard.Controls.Add(chk);
            _targetList.Controls.Add(tcard);
            ty += 40;
        }

        // The links sit 4 px below the last card. With 3 databases ty is 120, so y = 182 + 120 + 4
        // = 306.
        var lnkAll  = new LinkLabel { Text = "Select all", AutoSize = true, Top = 182 + ty + 4, Left = 0,
            Font = AppTheme.SmallFont, LinkColor = AppTheme.Blue };
        var lnkNone = new LinkLabel { Text = "None",       AutoSize = true, Top = 182 + ty + 4, Left = 74,
            Font = AppTheme.SmallFont, LinkColor = AppTheme.TextMedium };
        // Both links reach the checkboxes through the card panels, because each checkbox is a
        // child of its card rather than of _targetList.
        lnkAll.LinkClicked  += (s, e) => { foreach (CheckBox c in _targetList.Controls.OfType<Panel>().SelectMany(p => p.Controls.OfType<CheckBox>())) c.Checked = true; };
        lnkNone.LinkClicked += (s, e) => { foreach (CheckBox c in _targetList.Controls.OfType<Panel>().SelectMany(p => p.Controls.OfType<CheckBox>())) c.Checked = false; };

        // The button sits 28 px below where the cards end, and the status label 46 px below the
        // button's top.
        int btnY = 182 + ty + 28;
        _btnSync = AppTheme.MakeButton(isLaborSync ? "Start labor sync" : "Start material sync",
            primary: true, width: 190, height: 38);
        _btnSync.Top  = btnY;
        _btnSync.Left = 0;
        _btnSync.FlatAppearance.MouseOverBackColor = AppTheme.BlueDark;

        _syncStatusLbl = new Label
        {
            AutoSize = true, Top = btnY + 46, Left = 0,
            Font = AppTheme.GridFont, ForeColor = AppTheme.TextMedium
        };

        // Validates, asks for confirmation, runs the chosen sync and reports the counts. The
        // button stays disabled during the run, so a second click cannot start an overlapping
        // sync.
        _btnSync.Click += async (s, e) =>
        {
            string? src = _sourceCombo.SelectedItem?.ToString();
            // Targets come from the checked boxes with the active suffix removed. The source is
            // dropped from the list, so a database is never synced into itself.
            var targets = _targetList!.Controls.OfType<Panel>().SelectMany(p => p.Controls.OfType<CheckBox>())
                                  .Where(c => c.Checked).Select(c => c.Text.Replace("  (active)", ""))
                                  .Where(t => t != src).ToList();
            // Stops when no source is selected, or when no checked box is left after removing the
            // source.
            if (src == null || targets.Count == 0)
            { EvtavanDialog.Show("Select a source and at least one different target database.", "Sync"); return; }

            var mode = isLaborSync ? "labor rates" : "material prices";
            var confirmMsg =
                $"This will OVERWRITE {mode} in {targets.Count} database(s):\n\n" +
                $"    • {string.Join("\n    • ", targets)}\n\n" +
                $"Source: {src}\n\n" +
                $"Existing values in the target databases will be replaced and cannot be undone.\n\nContinue?";
            // Button2 makes No the default, so pressing Enter cancels; any answer other than Yes
            // aborts.
            if (EvtavanDialog.Show(confirmMsg, "Confirm Overwrite Sync",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;

            var btn = (Button)s!;
            btn.Enabled = false; btn.Text = "Syncing…";
            // Cleared so that the status line shows only an error from this run.
            _lastSyncError = null;
            _syncStatusLbl!.Text = $"Syncing to {targets.Count} database(s)…";
            _syncStatusLbl.ForeColor = AppTheme.TextMedium;

            // Both sync methods return the same (ok, err) shape, so the status text below serves
            // either mode.
            var (ok, err) = isLaborSync
                ? await SyncLaborAsync(src, targets)
                : await SyncMaterialsAsync(src, targets);

            // ok is rows written, summed over the committed targets; err is the number of failed
            // targets. For example, 2 targets of 50 matching labor rates each, one of which fails,
            // give "50 synced, 1 database(s) failed (name: message)". A failed source read adds 1
            // to err without setting a message, so no parenthesis appears.
            _syncStatusLbl.Text = err == 0
                ? $"✓ Done — {ok} {(isLaborSync ? "rates" : "prices")} synced to {targets.Count} database(s)"
                : $"Completed with issues — {ok} synced, {err} database(s) failed" +
                      (_lastSyncError != null ? $"  ({_lastSyncError})" : "");
            _syncStatusLbl.ForeColor = err == 0 ? AppTheme.Green : AppTheme.Red;
            // The button is re-enabled and its caption restored even when targets failed, because
            // the sync methods count failures instead of throwing them.
            btn.Enabled = true; btn.Text = isLaborSync ? "Start labor sync" : "Start material sync";
        };

        content.Controls.AddRange(new Control[]
            { lblMode, lblDesc, lblSrc, _sourceCombo, lblTgt, lblHint, _targetList,
              lnkAll, lnkNone, _btnSync, _syncStatusLbl });
        content.ResumeLayout(true);
    }

    /// <summary>
    /// Reads every labor rate item from the source, then upserts them into each target inside one
    /// transaction per target, matching classes and regions by name. Returns the number of rates
    /// written to committed targets and the number of failed targets or source reads.
    /// </summary>
    private async Task<(int ok, int err)> SyncLaborAsync(string src, List<string> targets)
    {
        int ok = 0, err = 0;
        try
        {
            List<dynamic> rates;
            using (var srcConn = await _db.OpenConnectionAsync(src))
            {
                // The CROSS JOIN pairs every region with every class. The LEFT JOIN plus the IS
                // NOT NULL filter then keeps only pairs that have a rate item, one row per item.
                // ClassUid and RegionUid are selected, but the write below resolves the target's
                // own Uids by name instead.
                rates = (await srcConn.QueryAsync(
                    @"SELECT
                        r.Name        AS Region,
                        mc.Name       AS Class,
                        i.ItemName    AS RateItem,
                        i.[Order]     AS ItemOrder,
                        i.RegularTimeVal AS Regular,
                        i.OverTimeVal    AS OT,
                        i.DoubleTimeVal  AS DT,
                        i.Rate,
                        mc.Uid        AS ClassUid,
                        r.Uid         AS RegionUid
                    FROM dbo.LaborRegions r
                    CROSS JOIN dbo.MasterLaborClass mc
                    LEFT JOIN dbo.MasterLaborClassItem i ON i.LaborClassUid=mc.Uid AND i.LaborRegionUid=r.Uid
                    WHERE i.Uid IS NOT NULL
                    ORDER BY r.Name, mc.Name, i.[Order]")).ToList();
            }

            // With no source rates, no target is opened at all, and the run reports success with
            // zero rates.
            if (rates.Count == 0)
                return (0, 0);

            foreach (var target in targets)
            {
                try
                {
                    using var tgtConn = await _db.OpenConnectionAsync(target);

                    // Pre-load class/region GUIDs by name
                    var tgtClasses = (await tgtConn.QueryAsync("SELECT Uid, Name FROM dbo.MasterLaborClass")).ToList();
                    var tgtRegions = (await tgtConn.QueryAsync("SELECT Uid, Name FROM dbo.LaborRegions")).ToList();
                    // Names are trimmed and compared case-insensitively, so "Foreman " in the
                    // source matches "foreman" in the target. Two target names that are equal
                    // under this rule make ToDictionary throw, and that target counts as failed.
                    var classMap   = tgtClasses.ToDictionary(
                        r => ((string)r.Name).Trim(),
                        r => (Guid)r.Uid,
                        StringComparer.OrdinalIgnoreCase);
                    var regionMap  = tgtRegions.ToDictionary(
                        r => ((string)r.Name).Trim(),
                        r => (Guid)r.Uid,
                        StringComparer.OrdinalIgnoreCase);

                    // One transaction per target. If any upsert throws, Commit is never reached
                    // and disposing the transaction rolls the target back, so each target ends
                    // either fully updated or unchanged.
                    using var txn = tgtConn.BeginTransaction();

                    int tgtOk = 0;
                    foreach (var r in rates)
                    {
                        string className = ((string)r.Class).Trim();
                        string regionName = ((string)r.Region).Trim();

                        // A rate whose class or region name is missing in the target is skipped
                        // and not counted.
                        if (!classMap.TryGetValue(className, out var classUid) ||
                            !regionMap.TryGetValue(regionName, out var regionUid))
                        {
                            // Skip rates whose class or region doesn't exist in target
                            continue;
                        }

                        // Upsert keyed on class, region and item name. An existing item keeps its
                        // Uid and Order and takes the new values; a new item gets a fresh NEWID
                        // and the source's Order.
                        const string sql = @"
                            IF EXISTS (SELECT 1 FROM dbo.MasterLaborClassItem
                                WHERE LaborClassUid=@classUid AND LaborRegionUid=@regionUid AND ItemName=@itemName)
                                UPDATE dbo.MasterLaborClassItem
                                    SET RegularTimeVal=@regular, OverTimeVal=@ot, DoubleTimeVal=@dt, Rate=@rate
                                WHERE LaborClassUid=@classUid AND LaborRegionUid=@regionUid AND ItemName=@itemName
                            ELSE
                                INSERT INTO dbo.MasterLaborClassItem
                                    (Uid, LaborClassUid, LaborRegionUid, ItemName, [Order], RegularTimeVal, OverTimeVal, DoubleTimeVal, Rate)
                                VALUES (NEWID(), @classUid, @regionUid, @itemName, @itemOrder, @regular, @ot, @dt, @rate)";

                        await tgtConn.ExecuteAsync(sql, new
                        {
                            classUid,
                            regionUid,
                            itemName    = (string)r.RateItem,
                            itemOrder   = (int)r.ItemOrder,
                            regular     = Convert.ToDecimal(r.Regular),
                            ot          = Convert.ToDecimal(r.OT),
                            dt          = Convert.ToDecimal(r.DT),
                            rate        = Convert.ToDecimal(r.Rate)
                        }, txn);
                        // tgtOk counts the rates written to this target; it is added to ok only
                        // after Commit succeeds.
                        tgtOk++;
                    }
                    txn.Commit();
                    ok += tgtOk;
                }
                catch (Exception ex) { err++; _lastSyncError = $"{target}: {ex.Message}"; }
            }
        }
        catch { err++; }
        return (ok, err);
    }

    /// <summary>
    /// Takes one price per material from the source's active rows and writes it onto the active
    /// rows with the same MaterialID in each target, one transaction per target. A material absent
    /// from a target matches no rows and is skipped; nothing is inserted.
    /// </summary>
    private async Task<(int ok, int err)> SyncMaterialsAsync(string src, List<string> targets)
    {
        int ok = 0, err = 0;
        try
        {
            List<dynamic> prices;
            using (var srcConn = await _db.OpenConnectionAsync(src))
            {
                // Highest active price per material
                prices = (await srcConn.QueryAsync(
                    @"SELECT MaterialID, MAX(Price) AS Price FROM dbo.BidItemMaterialRow
                      WHERE IsActive=1 AND MaterialID IS NOT NULL GROUP BY MaterialID")).ToList();
            }

            foreach (var target in targets)
            {
                try
                {
                    using var tgtConn = await _db.OpenConnectionAsync(target);
                    // Same per-target rule as the labor sync: an exception before Commit leaves
                    // that target unchanged.
                    using var txn = tgtConn.BeginTransaction();

                    // Update the active rows of each material
                    int tgtOk = 0;
                    // ExecuteAsync returns rows affected, so tgtOk counts updated rows, not
                    // materials. A material with three active rows in the target adds 3, and one
                    // with none adds 0.
                    foreach (var r in prices)
                    {
                        tgtOk += await tgtConn.ExecuteAsync(
                            @"UPDATE dbo.BidItemMaterialRow
                              SET Price=@newPrice, EditDate=GETDATE()
                              WHERE MaterialID=@materialId AND IsActive=1",
                            new { newPrice = Convert.ToDecimal(r.Price), materialId = r.MaterialID }, txn);
                    }
                    // ok grows only after the commit succeeds, so a rolled-back target adds
                    // nothing.
                    txn.Commit();
                    ok += tgtOk;
                }
                catch (Exception ex) { err++; _lastSyncError = $"{target}: {ex.Message}"; }
            }
        }
        catch { err++; }
        return (ok, err);
    }

    // ──────────────────────────────────────────────────────────────────────────
    // Right-side card list
    // ──────────────────────────────────────────────────────────────────────────

    private void BuildCardsPanel(Panel outer, Color border, Color sideBg, Color cardBg)
    {
        // The count is read once, at build time. The header paint shows this value until the pane
        // is rebuilt.
        int online = _dbs.Count(d => d.Online);

        // Header
        var hdr = new Panel { Dock = DockStyle.Top, Height = 38, BackColor = sideBg };
        // Draws the caption at the left and the online count right-aligned 14 px from the edge.
        // The count is measured on each paint, so it tracks the header's width.
        hdr.Paint += (s, e) =>
        {
            var g = e.Graphics; g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            using (var p = new Pen(border)) g.DrawLine(p, 0, hdr.Height - 1, hdr.Width, hdr.Height - 1);
            using var b = new SolidBrush(AppTheme.TextMedium);
            g.DrawString("DATABASES", LabelFont, b, 14, 13);
            string cnt = $"{online} online";
            using var cb = new SolidBrush(AppTheme.TextLight);
            var cs = g.MeasureString(cnt, AppTheme.SmallFont);
            g.DrawString(cnt, AppTheme.SmallFont, cb, hdr.Width - cs.Width - 14, 14);
        };

        // Card container
        var cardWrap = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = sideBg, Padding = new Padding(10, 8, 10, 8) };
        AppTheme.ApplyDarkScrollbars(cardWrap);
        // The stack grows to fit its wrapped cards and docks to the top of the scrolling
        // container, so AutoScroll shows a scrollbar once the cards exceed the visible height.
        var stack = new Panel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = sideBg };

        // The active database comes first, since true sorts after false and descending order puts
        // it on top; the rest follow by name.
        foreach (var db in _dbs.OrderByDescending(d => d.IsCurrent).ThenBy(d => d.Name))
        {
            var card = BuildDbCard(db, border, sideBg, cardBg);
            // Each card sits in a Top-docked wrapper 8 px taller than the card, which creates the
            // gap between cards.
            var wrap = new Panel { Dock = DockStyle.Top, Height = card.Height + 8, BackColor = sideBg };
            card.Dock   = DockStyle.None;
            // The wrapper's width here is not yet its docked width; its Resize handler sets the
            // real width once docking lays it out.
            card.Width  = wrap.Width;
            card.Left   = 0;
            card.Top    = 0;
            card.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            wrap.Resize += (s2, e2) => { card.Width = wrap.ClientSize.Width; };
            wrap.Controls.Add(card);
            stack.Controls.Add(wrap);
        }

        // Top-docked siblings stack with the last-added control on top. Re-adding the collection
        // in reverse makes the first card in sort order appear at the top.
        var rowsReversed = stack.Controls.Cast<Control>().Reverse().ToList();
        stack.Controls.Clear();
        foreach (var row in rowsReversed) stack.Controls.Add(row);

        cardWrap.Controls.Add(stack);
        outer.Controls.Add(cardWrap);
        outer.Controls.Add(hdr);
    }

    // ──────────────────────────────────────────────────────────────────────────
    // Single DATABASES card — painted, with Switch button overlaid
    // ──────────────────────────────────────────────────────────────────────────
    private Panel BuildDbCard(DbInfo db, Color border, Color sideBg, Color cardBg)
    {
        // The dot is green when online and light when offline. The accent bar is blue for the
        // active database, teal for other online ones, and light otherwise.
        var statusColor = db.Online ? AppTheme.Green : AppTheme.TextLight;
        var accentColor = db.IsCurrent ? AppTheme.Blue : (db.Online ? AppTheme.Teal : AppTheme.TextLight);
        Color curCardBg = AppTheme.IsDark ? Color.FromArgb(18, 36, 72) : Color.FromArgb(235, 243, 252);

        // The fixed 84 px height is read by BuildCardsPanel to size each card's wrapper.
        var card = new Panel
        {
            Height = 84,
            BackColor = db.IsCurrent ? curCardBg : cardBg,
            Cursor = db.Online ? Cursors.Hand : Cursors.Default
        };

        // Everything on the card except the Switch button is painted, in this order: rounded
        // border, left accent bar, status dot, name, the optional ACTIVE badge, then either the
        // stats lines or an offline notice.
        card.Paint += (s, e) =>
        {
            var g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            // The active card's border is a translucent blue, with alpha 130 in the dark theme and
            // 150 in the light one.
            using (var pen = new Pen(db.IsCurrent ? Color.FromArgb(AppTheme.IsDark ? 130 : 150, AppTheme.Blue) : border, 1f))
                AppTheme.DrawRoundedRectangle(g, pen, 0, 0, card.Width - 1, card.Height - 1, 6);

            // Left accent bar
            using (var ab = new SolidBrush(accentColor))
                AppTheme.FillRoundedRectangle(g, ab, 0, 0, 4, card.Height, 3);

            // Status dot
            using (var d = new SolidBrush(statusColor))
                g.FillEllipse(d, 14, 15, 8, 8);

            // DB name
            using (var nb = new SolidBrush(db.IsCurrent ? (AppTheme.IsDark ? Color.FromArgb(160, 210, 255) : AppTheme.Blue) : AppTheme.TextDark))
                g.DrawString(db.Name, CardNameFont, nb, 28, 10);

            // ACTIVE badge (top right)
            if (db.IsCurrent)
            {
                using var bb = new SolidBrush(AppTheme.Blue);
                using var bw = new SolidBrush(Color.White);
                var sz = g.MeasureString("ACTIVE", BadgeFont);
                // The badge text is right-aligned 20 px from the card edge, and its pill extends 4
                // px left and 6 px right of the text.
                float bx = card.Width - sz.Width - 20;
                AppTheme.FillRoundedRectangle(g, bb, (int)bx - 4, 11, (int)sz.Width + 10, 15, 3);
                g.DrawString("ACTIVE", BadgeFont, bw, bx, 12);
            }

            if (db.Online)
            {
                using var sb = new SolidBrush(AppTheme.TextMedium);
                // Offline entries take the else branch, so their zero counts and value are never
                // drawn.
                string statsLine = $"{db.Projects} projects  ·  {db.Bids} bids  ·  {db.SizeMb:N0} MB";
                g.DrawString(statsLine, AppTheme.SmallFont, sb, 14, 38);

                using var vb = new SolidBrush(AppTheme.Teal);
                g.DrawString(FmtMoney(db.Value), CardNameFont, vb, 14, 55);
            }
            else
            {
                using var ob = new SolidBrush(AppTheme.Red);
                g.DrawString("Offline — cannot connect", AppTheme.SmallFont, ob, 14, 40);
            }
        };

        // Switch button (overlaid, bottom-right of card)
        if (db.Online && !db.IsCurrent)
        {
            // Only online databases that are not active get this button. Its left position is
            // recomputed on every card resize, because the card's final width is set after this
            // method returns.
            var btnSwitch = new Button
            {
                Text = "Switch →", Width = 76, Height = 24,
                FlatStyle = FlatStyle.Flat, BackColor = cardBg,
                ForeColor = AppTheme.Blue, Font = new Font("Segoe UI Semibold", 8f),
                Cursor = Cursors.Hand, Anchor = AnchorStyles.Top | AnchorStyles.Right,
                Top = 52, TabStop = false
            };
            btnSwitch.FlatAppearance.BorderColor       = AppTheme.CardBorder;
            btnSwitch.FlatAppearance.BorderSize        = 1;
            btnSwitch.FlatAppearance.MouseOverBackColor = AppTheme.HoverBg;
            void repositionSwitch() { btnSwitch.Left = card.Width - btnSwitch.Width - 12; }
            repositionSwitch();
            card.Resize += (s, e) => repositionSwitch();
            btnSwitch.Click += (s, e) =>
            {
                // Changes the active database on the shared connection object, then rewrites the
                // IsCurrent flags of all entries to match the new name. Both panes are rebuilt
                // from the cached list, which moves the ACTIVE badge and the active labels; the
                // stats are not reloaded.
                _db.CurrentDatabase = db.Name;
                foreach (var d in _dbs) d.IsCurrent = d.Name == db.Name;
                if (_syncPanel != null)
                {
                    _syncPanel.Controls.Clear();
                    // Rebuilding keeps _syncMode, so the open tab stays; in compare mode this also
                    // starts a new count query. Colors are read from AppTheme again rather than
                    // passed in.
                    BuildSyncPanel(_syncPanel, AppTheme.CardBorder, AppTheme.BgMain, AppTheme.BgCard);
                }
                if (_cardsPanel != null)
                {
                    _cardsPanel.Controls.Clear();
                    BuildCardsPanel(_cardsPanel, AppTheme.CardBorder, AppTheme.BgMain, AppTheme.BgCard);
                }
                EvtavanDialog.Show($"Switched to {db.Name}.\nReload views to see data from the new database.",
                    "Database Switched", MessageBoxButtons.OK, MessageBoxIcon.Information);
            };
            card.Controls.Add(btnSwitch);
        }

        return card;
    }

    /// <summary>
    /// Abbreviates dollar values: 2,340,000 gives "$2.3M", 45,600 gives "$46K", and 950 gives
    /// "$950". A value such as 999,900 falls in the K branch and rounds to "$1,000K". Separators
    /// follow the current culture.
    /// </summary>
    private static string FmtMoney(decimal v) =>
        v >= 1_000_000 ? $"${v / 1_000_000:N1}M" :
        v >= 1_000     ? $"${v / 1_000:N0}K"    :
                         $"${v:N0}";
}
