/*
 * Builds the Materials screen: a top bar with section and category filters and action buttons, a
 * price-filter toolbar, a right-hand scrape panel and a virtual-mode grid. Most filter controls
 * write a shared field or selection (_priceFilter, _staleAgeDays, _hideNoPrice, the combos, the
 * search text) and then call BuildRows to rebuild the row list. The grid pulls each displayed
 * value through OnCellValueNeeded. Two local helpers place controls left to right by advancing
 * running x offsets. The order in which controls are added to the host panel decides where docking
 * puts them.
 */
using LordeNix.Data;
using LordeNix.Helpers;
using LordeNix.Theme;
using ClosedXML.Excel;
using System;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Text.Json;
using System.Windows.Forms;

namespace LordeNix.Views
{
    public partial class MaterialsView : BaseView
    {
        private void BuildUI(System.Windows.Forms.Panel panel)
        {
            bool isDk  = AppTheme.IsDark;
            // Dark theme uses fixed colours for the top bar and its border; light theme takes the
            // card background.
            var  tbBg  = isDk ? Color.FromArgb(16,26,48) : AppTheme.BgCard;
            var  tbBdr = isDk ? Color.FromArgb(45,62,105) : Color.FromArgb(95,115,165);

            var topBar = new System.Windows.Forms.Panel { Dock = DockStyle.Top, Height = 40, BackColor = tbBg };
            // The border is drawn at Height-1 so the line lands on the last visible pixel row of
            // the bar.
            topBar.Paint += (s, e) =>
            {
                using var pen = new Pen(tbBdr, 1);
                e.Graphics.DrawLine(pen, 0, topBar.Height-1, topBar.Width, topBar.Height-1);
            };

            // Running x position shared with PlaceOnTopBar, which moves it past each control it
            // places.
            int tx = 8;
            // Distinct non-empty section codes, sorted, with "All Sections" fixed at index 0; e.g.
            // codes "B","A","","A" give ["All Sections","A","B"]. The Clear button depends on
            // index 0 being the catch-all entry.
            string[] secItems = new[] { "All Sections" }
                .Concat(_raw.Rows.Cast<DataRow>().Select(r => Str(r,"SectionCode")).Where(s => s.Length > 0).Distinct().OrderBy(s => s))
                .ToArray();
            string[] ccItems  = new[] { "All Categories" }
                .Concat(_raw.Rows.Cast<DataRow>().Select(r => Str(r,"Category")).Where(s => s.Length > 0).Distinct().OrderBy(s => s))
                .ToArray();

            // The combos get their first item selected inside MkCombo before the handlers below
            // are attached, so building them does not trigger BuildRows.
            _cmbSection = MkCombo(secItems, 145, "Section");
            _cmbCostCode = MkCombo(ccItems, 155, "Category");
            _cmbSection.SelectedIndexChanged  += (s, e) => BuildRows();
            _cmbCostCode.SelectedIndexChanged += (s, e) => BuildRows();

            var btnClear = MkBtn("✕  Clear", tbBdr, 68);
            // Each assignment raises SelectedIndexChanged only if the index actually changes, so
            // BuildRows runs zero, one or two times.
            btnClear.Click += (s, e) => { _cmbSection.SelectedIndex = 0; _cmbCostCode.SelectedIndex = 0; };
            PlaceOnTopBar(_cmbSection, 4); PlaceOnTopBar(_cmbCostCode, 4); PlaceOnTopBar(btnClear, 12);
            var divLine = new System.Windows.Forms.Panel { Width = 1, Height = 20, BackColor = AppTheme.InputBorder };
            PlaceOnTopBar(divLine, 12);
            var btnUpdate  = MkBtn("✎  Update Price",     AppTheme.Blue,  128);
            var btnMyFBM = MkBtn("⇩  Scrape myFBM",      AppTheme.Green,  124);
            var btnGator = MkBtn("⇩  Scrape GatorGypsum", AppTheme.Orange, 148);
            var btnRefresh = MkBtn("↺  Refresh", isDk ? Color.FromArgb(36,54,90) : Color.FromArgb(75,100,140), 80);
            // The async handlers are started and their tasks discarded, so the UI thread is not
            // blocked while they run.
            btnUpdate.Click  += (s, e) => _ = HandlePriceEditAsync();
            btnMyFBM.Click += (s, e) => _ = StartScrapeAsync("myFBM");
            btnGator.Click += (s, e) => _ = StartScrapeAsync("GatorGypsum");
            // Reload the raw data first, then rebuild rows, the grid and the sidebar, since each
            // step reads the previous one's result.
            btnRefresh.Click += async (s, e) => { await RefreshRawAsync(); BuildRows(); UpdateGrid(); BuildStatsSidebar(); };
            var btnImport = MkBtn("⇪  Import", AppTheme.Purple, 80);
            // Left-clicking the button opens this menu directly below it (offset 0, button
            // height), so it works as a dropdown.
            btnImport.ContextMenuStrip = new ContextMenuStrip { Renderer = new DarkMenuRenderer() };
            btnImport.ContextMenuStrip.Items.Add("FBM price list...", null, (s, e) => _ = ImportFbmPriceListAsync());
            btnImport.ContextMenuStrip.Items.Add("GatorGypsum price file...", null, (s, e) => _ = ImportGatorPriceListAsync());
            btnImport.Click += (s, e) => btnImport.ContextMenuStrip.Show(btnImport, 0, btnImport.Height);
            foreach (var b in new[] { btnUpdate, btnMyFBM, btnGator, btnImport, btnRefresh }) PlaceOnTopBar(b, 4);


            // Stale banner label
            int staleCount = _rows.Count(r => r.Kind == RowKind.Item && r.IsStale);
            if (staleCount > 0)
            {
                var lblStaleTop = new Label
                {
                    Text      = $"  ⚠  {staleCount} stale (>{_staleAgeDays} days)",
                    AutoSize  = false,
                    Height    = 26,
                    Font      = new Font(AppTheme.GridFont.FontFamily, 8f, FontStyle.Bold),
                    ForeColor = Color.FromArgb(155,85,0),
                    BackColor = Color.FromArgb(255,240,195),
                    Padding   = new Padding(5,0,5,0),
                    Cursor    = Cursors.Hand,
                    TextAlign = ContentAlignment.MiddleLeft,
                };
                // Width is the measured text plus 18, covering the 5+5 padding with a little
                // slack.
                lblStaleTop.Width = TextRenderer.MeasureText(lblStaleTop.Text, lblStaleTop.Font).Width + 18;
                // Clicking toggles between the Stale filter and All, then rebuilds rows and
                // restyles the filter buttons to match.
                lblStaleTop.Click += (s, e) => { _priceFilter = _priceFilter == "Stale" ? "All" : "Stale"; BuildRows(); RefreshFilterBtnStyles(); };
                PlaceOnTopBar(lblStaleTop, 0);
            }

            // Measure text box height
            var testTb = new System.Windows.Forms.TextBox { Font = AppTheme.GridFont, Parent = panel };
            // The throwaway textbox is parented to the panel only to read its natural height for
            // this font; it is detached and disposed right after.
            int tbH = testTb.Height; testTb.Parent = null; testTb.Dispose();
            // Adds 6 px above and below the textbox height.
            int toolbarH = tbH + 12;

            // ── Price filter toolbar ──────────────────────────────
            var toolbar = new System.Windows.Forms.Panel { Dock = DockStyle.Top, Height = toolbarH, BackColor = AppTheme.BgCard };
            toolbar.Paint += (s, e) =>
            {
                using var pen = new Pen(AppTheme.BorderLight, 1);
                e.Graphics.DrawLine(pen, 0, 0, toolbar.Width, 0);
            };
            // Running x position for PlaceOnToolbar, in the same way tx works for the top bar.
            int toolbarX = 8;

            // Filter toggle buttons
            string[] filterNames = { "All", "No Price", "Stale", "Has Price" };
            // Cleared so that building the UI again does not leave references to old buttons in
            // the list.
            _filterBtns.Clear();
            foreach (var fn in filterNames)
            {
                // "No Price" and "Has Price" get 76 px, "Stale" 52, "All" 40.
                int bw = fn == "No Price" || fn == "Has Price" ? 76 : fn == "Stale" ? 52 : 40;
                var b = new System.Windows.Forms.Button { Text = fn, Width = bw };
                b.FlatStyle = FlatStyle.Flat; b.Font = AppTheme.GridFont;
                b.Cursor = Cursors.Hand; b.Tag = fn;
                // Highlights whichever button matches the current _priceFilter.
                MaterialAlertsView.SetFilterBtn(b, fn == _priceFilter);
                // Each iteration captures its own fn, so every button sets its own filter name.
                b.Click += (s, e) => { _priceFilter = fn; BuildRows(); RefreshFilterBtnStyles(); };
                PlaceOnToolbar(b, 4); _filterBtns.Add(b);
            }

            toolbarX += 10; // gap before stale control

            // Stale-age control with inline left label
            {
                var lblStale = new Label { Text = "Stale after:", Width = 62, Font = AppTheme.GridFont,
                    ForeColor = AppTheme.TextMedium, TextAlign = ContentAlignment.MiddleRight };
                PlaceOnToolbar(lblStale, 3);
            }
            // Setting Value outside 30–3650 throws, so _staleAgeDays must already be inside that
            // range.
            var nud = new NumericUpDown { Minimum=30, Maximum=3650, Value = _staleAgeDays,
                Font = AppTheme.GridFont, Width = 62,
                BackColor = AppTheme.InputBg, ForeColor = AppTheme.TextDark };
            // Changing the threshold rebuilds rows, which re-evaluates staleness, and refreshes
            // the scrape status text.
            nud.ValueChanged += (s, e) => { _staleAgeDays = (int)nud.Value; BuildRows(); UpdateScrapeStatus(); };
            PlaceOnToolbar(nud, 3);
            {
                var lblDay = new Label { Text = "day", Width = 28, Font = AppTheme.GridFont,
                    ForeColor = AppTheme.TextMedium, TextAlign = ContentAlignment.MiddleLeft };
                PlaceOnToolbar(lblDay, 12);
            }

            // Search textbox with placeholder
            _searchBox = new System.Windows.Forms.TextBox { Font = AppTheme.GridFont,
                Width = 200, BackColor = AppTheme.InputBg, ForeColor = AppTheme.TextDark,
                PlaceholderText = "Search item code, description..." };
            // Rebuilds on every keystroke.
            _searchBox.TextChanged += (s, e) => BuildRows();
            PlaceOnToolbar(_searchBox, 2);

            // ✕ clear search link
            var btnClearSearch = new LinkLabel { Text = "x", Width = 14,
                Font = AppTheme.SmallFont, LinkColor = AppTheme.TextMedium,
                ActiveLinkColor = AppTheme.Red, TextAlign = ContentAlignment.MiddleCenter };
            // Clearing raises TextChanged, which rebuilds the rows.
            btnClearSearch.LinkClicked += (s, e) => _searchBox.Clear();
            PlaceOnToolbar(btnClearSearch, 10);


            // ── Hide $0 checkbox ─────────────────────────────────
            var chkHide = new System.Windows.Forms.CheckBox { Text = "Hide $0", Width = 70,
                Font = AppTheme.SmallFont, ForeColor = AppTheme.TextMedium,
                BackColor = Color.Transparent, Cursor = Cursors.Hand,
                Checked = _hideNoPrice, CheckAlign = ContentAlignment.MiddleLeft };
            chkHide.TextAlign = ContentAlignment.MiddleLeft;
            // Stores the flag before rebuilding, because BuildRows reads _hideNoPrice.
            chkHide.CheckedChanged += (s, e) => { _hideNoPrice = chkHide.Checked; BuildRows(); };
            PlaceOnToolbar(chkHide, 0);

            // ── Count label (right edge, vertically centred in toolbar) ──
            _countLabel = new System.Windows.Forms.Label { Text = "", AutoSize = true,
                Font = AppTheme.SmallFont, ForeColor = AppTheme.TextMedium,
                Anchor = AnchorStyles.Top | AnchorStyles.Right };
            // Not placed by PlaceOnToolbar; its position is set on each toolbar resize instead.
            toolbar.Controls.Add(_countLabel);

            toolbar.Resize += (s, e) =>
            {
                // Vertically centred using PreferredHeight and kept 8 px from the right edge.
                _countLabel.Top  = (toolbar.ClientSize.Height - _countLabel.PreferredHeight) / 2;
                _countLabel.Left = toolbar.ClientSize.Width - _countLabel.Width - 8;
            };

            // ── Right scrape panel ────────────────────────────────
            _scrapePanel = new System.Windows.Forms.Panel { Dock = DockStyle.Right, Width = 300, Visible = true, BackColor = AppTheme.BgSunken };
            // Draws the panel's left border at x 0.
            _scrapePanel.Paint += (s, e) =>
            {
                using var pen = new Pen(AppTheme.BorderLight, 1);
                e.Graphics.DrawLine(pen, 0, 0, 0, _scrapePanel.Height);
            };

            // ── DataGridView ──────────────────────────────────────
            _grid = new System.Windows.Forms.DataGridView
            {
                Dock = DockStyle.Fill, VirtualMode = true,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                ColumnHeadersHeight = 34,
                RowHeadersVisible = false, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                ReadOnly = true, SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = true,
                BackgroundColor = AppTheme.BgCard,
                GridColor = AppTheme.InputBorder, BorderStyle = BorderStyle.None,
                CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
                Font = AppTheme.GridFont,
                DefaultCellStyle = new DataGridViewCellStyle
                {
                    Font = AppTheme.GridFont,   // Mono's grid does not fill a missing default-style font from the grid's
                    BackColor = AppTheme.BgCard, ForeColor = AppTheme.TextDark,
                    SelectionBackColor = AppTheme.IsDark ? Color.FromArgb(35,62,120) : Color.FromArgb(205,220,252),
                    SelectionForeColor = AppTheme.TextDark,
                    Padding = new Padding(5,2,5,2)
                },
                ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
                {
                    BackColor = AppTheme.BgInset, ForeColor = AppTheme.TextMedium,
                    Font = new Font("Segoe UI Semibold", 8.5f),
                    Padding = new Padding(8,6,5,6),
                    Alignment = DataGridViewContentAlignment.MiddleLeft,
                    WrapMode = DataGridViewTriState.False
                },
                AlternatingRowsDefaultCellStyle = new DataGridViewCellStyle
                {
                    BackColor = AppTheme.IsDark ? Color.FromArgb(20,30,52) : AppTheme.GridAltRow
                }
            };
            _grid.RowTemplate.Height = 23;
            // Without this, the system header style would override the custom header colours set
            // above.
            _grid.EnableHeadersVisualStyles = false;
            // Columns must exist before UpdateGrid sizes the grid and the cell events start
            // firing.
            SetupGridColumns();
            _grid.CellValueNeeded  += OnCellValueNeeded;
            _grid.CellFormatting   += OnCellFormatting;
            _grid.CellPainting     += OnCellPainting;
            // Double-clicking any cell, including a header cell, opens the price history.
            _grid.CellDoubleClick  += (s, e) => ShowPriceHistory();
            _grid.ColumnHeaderMouseClick += OnHeaderClick;
            // Mouse clicks on cells go to OnGridCellRightClick.
            _grid.CellMouseClick += OnGridCellRightClick;
            UpdateGrid();

            // Add in order: grid (Fill) first, then scrapePanel (Dock=Right), topBar, toolbar and header (Dock=Top)
            panel.Controls.Add(_grid);
            panel.Controls.Add(_scrapePanel);
            panel.Controls.Add(topBar);
            panel.Controls.Add(toolbar);

            panel.Controls.Add(ViewHelper.CreatePageHeader("Materials", "Catalog pricing, stale detection and price sync", AppTheme.Blue));
            BuildStatsSidebar();

            // Centres the control vertically in the bar and advances tx by its width plus gap. For
            // example, tx=8: section combo at 8, category at 157, Clear at 316, divider at 396.
            void PlaceOnTopBar(Control c, int gap)
            {
                c.Left = tx;
                c.Top  = (topBar.Height - c.Height) / 2;
                topBar.Controls.Add(c);
                tx += c.Width + gap;
            }

            // Same placement as PlaceOnTopBar, but centred within toolbarH and advancing toolbarX.
            void PlaceOnToolbar(Control c, int gap)
            {
                c.Left = toolbarX;
                c.Top  = (toolbarH - c.Height) / 2;
                toolbar.Controls.Add(c);
                toolbarX += c.Width + gap;
            }
        }

        /// <summary>
        /// Builds a pick-only combo (DropDownList), applies the theme styling, then fills it with
        /// the items. The first item is selected when there is one; with no items, SelectedIndex
        /// stays -1.
        /// </summary>
        private static System.Windows.Forms.ComboBox MkCombo(string[] items, int width, string placeholder)
        {
            var combo = new System.Windows.Forms.ComboBox
            {
                Width = width,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = AppTheme.GridFont,
                BackColor = AppTheme.InputBg, ForeColor = AppTheme.TextDark,
                FlatStyle = FlatStyle.Flat
            };
            AppTheme.StyleComboBox(combo);
            foreach (var item in items) combo.Items.Add(item);
            if (combo.Items.Count > 0) combo.SelectedIndex = 0;
            return combo;
        }
    }
}
