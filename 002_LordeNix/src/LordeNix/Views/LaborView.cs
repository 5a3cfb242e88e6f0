/*
 * Provides a Windows Forms screen for browsing labor classes and editing their rates for each
 * region. LoadAsync queries the classes through Dapper and builds a searchable button list on the
 * left and an empty right panel. Picking a class resets its rate state and starts an asynchronous
 * rate load. BuildRatePanel builds a toolbar over a grid with one row per region and Reg/OT/DT
 * columns per rate item. Clicking a grid row slides in a region editor beside the grid. The grid,
 * the editor and the quick-scale buttons all share the _cells dictionary, and _dirty records edits
 * not yet saved.
 */
using Dapper;
using LordeNix.Data;
using LordeNix.Helpers;
using LordeNix.Theme;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using static LordeNix.BidInstance;
using static LordeNix.Theme.AppTheme;

namespace LordeNix.Views
{
    public partial class LaborView : BaseView
    {
        // ── State ─────────────────────────────────────────────────────────────
        private List<LaborClass> _classes = new();
        /// <summary>
        /// Regions that supply the grid rows and the editor lookups; a region named "Default" (any
        /// case) gets special colors and is the source for Copy Default.
        /// </summary>
        private List<LaborRegion> _regions = new();
        /// <summary>
        /// Rate item names in display order; each item becomes three grid columns and one group of
        /// inputs in the editor.
        /// </summary>
        private List<string> _rateItems = new();
        /// <summary>
        /// Rates keyed by (region Uid, rate item name); a pair with no entry is shown as zeros in
        /// the grid and as blank boxes in the editor.
        /// </summary>
        private Dictionary<(Guid, string), RateCell> _cells = new();
        /// <summary>
        /// The class whose rates are shown; its Uid decides which list button gets the selected
        /// style after a rebuild.
        /// </summary>
        private LaborClass? _selectedClass;
        /// <summary>
        /// Set when the region editor opens; cleared when the editor closes or another class is
        /// picked.
        /// </summary>
        private LaborRegion? _selectedRegion;
        /// <summary>
        /// Set by any grid row change or by Copy Default; cleared only when the user agrees to
        /// discard changes while switching class.
        /// </summary>
        private bool _dirty;
        /// <summary>
        /// Last quick-scale fraction, for example +5% is stored as 0.05.
        /// </summary>
        private decimal _pctAmount;

        // ── Layout ────────────────────────────────────────────────────────────
        private Panel? _classList;
        private Panel? _rightPanel;
        /// <summary>
        /// Starts at width 0 so it takes no space; ShowRegionEditor widens it to 310, and its close
        /// button sets it back to 0.
        /// </summary>
        private Panel? _editorPanel;
        private Panel _toolbar;
        private Label _toolbarClassBadge;
        private DataGridView? _grid;
        private Label? _statusLabel;
        private Button? _btnSave;
        /// <summary>
        /// The quick-scale buttons read its visibility: while it is visible, a click hides it
        /// instead of scaling.
        /// </summary>
        private readonly Panel _pctOverlay = new() { Visible = false };
        private readonly Button _btnPctToggle = new();

        public LaborView(DatabaseConnection db) : base(db) { }

        // ===================================================================
        // LOAD
        // ===================================================================
        public override async Task LoadAsync(Panel panel)
        {
            // Replace whatever the host panel held with a spinner while the query runs.
            panel.Controls.Clear();
            panel.Controls.Add(ViewHelper.CreateSpinner("Loading labor classes..."));

            try
            {
                // The connection is disposed as soon as the class list has been read; the controls
                // are built afterwards without it.
                using (var conn = await _db.OpenConnectionAsync())
                    _classes = (await conn.QueryAsync<LaborClass>(SqlQueries.AllLaborClasses)).ToList();
            }
            catch (Exception ex)
            {
                // On failure only the error message is left in the panel, and no list or right
                // panel is built.
                panel.Controls.Clear();
                panel.Controls.Add(ViewHelper.CreateError($"Error: {ex.Message}"));
                return;
            }

            // Left: search box over the class list
            var left = new Panel { Dock = DockStyle.Left, Width = 240, BackColor = BgInset, Padding = new Padding(8) };
            var search = new TextBox { Dock = DockStyle.Top, Font = GridFont, BackColor = InputBg, ForeColor = TextDark };
            // Every keystroke rebuilds the button list from _classes; trimming makes
            // whitespace-only input show the full list.
            search.TextChanged += (s, e) => FilterClassList(search.Text.Trim());
            _classList = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = BgInset };
            left.Controls.Add(_classList);
            left.Controls.Add(search);

            // Right: placeholder until a class is chosen
            _rightPanel = new Panel { Dock = DockStyle.Fill, BackColor = BgMain };

            // Clear the spinner before adding the real layout. The header is added last so it
            // docks first across the top, the left panel docks next, and the fill panel takes the
            // rest.
            panel.Controls.Clear();
            panel.Controls.Add(_rightPanel);
            panel.Controls.Add(left);
            panel.Controls.Add(ViewHelper.CreatePageHeader("Labor Rates", $"{_classes.Count} labor classes", Teal));

            // Builds the buttons first; the right side stays a hint until a class is clicked.
            PopulateClassList(_classes);
            ShowPlaceholder();
        }

        // ===================================================================
        // CLASS LIST
        // ===================================================================
        private void PopulateClassList(IEnumerable<LaborClass> classes)
        {
            // Disposing a child also removes it from the collection, so index 0 is always the next
            // remaining button and the loop ends when the list is empty.
            if (_classList == null) return;
            while (_classList.Controls.Count > 0) _classList.Controls[0].Dispose();
            // Layout is suspended only for the rebuild that follows the disposal loop.
            _classList.SuspendLayout();
            foreach (var cls in classes)
            {
                var btn = new Button
                {
                    Text = cls.Name,
                    TextAlign = ContentAlignment.MiddleLeft,
                    Dock = DockStyle.Top,
                    Height = 24,
                    FlatStyle = FlatStyle.Flat,
                    Cursor = Cursors.Hand,
                    Font = GridFont,
                    BackColor = Color.Transparent,
                    ForeColor = TextDark,
                    Tag = cls,
                    Padding = new Padding(8, 0, 0, 0)
                };
                btn.FlatAppearance.BorderSize = 0;
                btn.FlatAppearance.MouseOverBackColor = HoverBg;
                // Restores the highlight when the list is rebuilt by a search while a class is
                // selected.
                if (_selectedClass?.Uid == cls.Uid) ApplySelectedStyle(btn);
                btn.Click += (s, e) =>
                {
                    // The class comes from the button's Tag and not from the loop variable.
                    var c = (s as Button)?.Tag as LaborClass;
                    if (c == null) return;
                    // Leaving the current class with unsaved edits asks first; choosing No keeps
                    // the current class and its edits.
                    if (_dirty && EvtavanDialog.Show("Discard unsaved changes?", "Unsaved Changes",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.No) return;
                    // The flag is cleared before the reload, because the new class starts from
                    // freshly read rates.
                    _dirty = false;
                    SelectClass(c);
                };
                _classList.Controls.Add(btn);
            }
            // Reverse so Dock.Top renders in correct order
            var reversed = _classList.Controls.Cast<Control>().Reverse().ToList();
            // Controls are re-added in reverse: the last control added docks to the top first, so
            // without this the first class would appear at the bottom.
            _classList.Controls.Clear();
            foreach (var c in reversed) _classList.Controls.Add(c);
            _classList.ResumeLayout(true);
        }

        /// <summary>
        /// Highlight for the chosen class; ClearSelectedStyles resets the back color, fore color
        /// and font to the plain look.
        /// </summary>
        private void ApplySelectedStyle(Button btn)
        {
            btn.BackColor = AccentSubtle;
            btn.ForeColor = Blue;
            btn.FlatAppearance.BorderSize = 0;
            btn.Font = GridBoldFont;
        }

        private void ClearSelectedStyles()
        {
            if (_classList == null) return;
            foreach (Button b in _classList.Controls.OfType<Button>())
            {
                b.BackColor = Color.Transparent;
                b.ForeColor = TextDark;
                b.Font = GridFont;
            }
        }

        private void FilterClassList(string search)
        {
            // An empty search returns the full _classes list itself; otherwise the match is a
            // case-insensitive substring, so "elec" matches "Electrician".
            var filtered = string.IsNullOrEmpty(search)
                ? _classes
                : _classes.Where(c => c.Name.Contains(search, StringComparison.OrdinalIgnoreCase)).ToList();
            PopulateClassList(filtered);

            // Highlights the selected class again if it is still among the filtered buttons; if it
            // was filtered out, nothing is highlighted.
            if (_selectedClass != null && _classList != null)
                foreach (Button b in _classList.Controls.OfType<Button>())
                    if ((b.Tag as LaborClass)?.Uid == _selectedClass.Uid) { ApplySelectedStyle(b); break; }
        }

        private void SelectClass(LaborClass cls)
        {
            _selectedClass = cls;
            // A region picked under the previous class has no meaning for the new one.
            _selectedRegion = null;
            ClearSelectedStyles();
            if (_classList != null)
                foreach (Button b in _classList.Controls.OfType<Button>())
                {
                    var c = b.Tag as LaborClass;
                    if (c?.Uid == cls.Uid) { ApplySelectedStyle(b); break; }
                }
            // Started without awaiting, so the click handler returns at once; LoadClassRatesAsync
            // catches its own exceptions and shows them in the right panel.
            _ = LoadClassRatesAsync(cls);
        }

        // ===================================================================
        // RIGHT PANEL
        // ===================================================================
        private void ShowPlaceholder()
        {
            _rightPanel?.Controls.Clear();
            _rightPanel?.Controls.Add(new Label
            {
                Text = "← Select a labor class to view and edit rates",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = SubtitleFont,
                ForeColor = TextMedium
            });
        }

        /// <summary>
        /// Replaces the right panel with a spinner, resets the rate items and cells to new empty
        /// collections before the read, and then passes the same collection objects to Bidmgr.
        /// </summary>
        private async Task LoadClassRatesAsync(LaborClass cls)
        {
            _rightPanel?.Controls.Clear();
            var spinner = new ActivitySpinnerLabel
            {
                Text = "Loading rates...",
                Location = new Point(20, 20),
                AutoSize = true
            };
            _rightPanel?.Controls.Add(spinner);
            spinner.Start();
            try
            {
                // The class is set again here so the load uses the class it was given.
                _selectedClass = cls;
                // New collections are created instead of cleared ones, so references handed out
                // earlier keep the previous class's data.
                _rateItems = new List<string>();
                _cells = new Dictionary<(Guid, string), RateCell>();
                await ReadClassRatesAsync(cls);
                Bidmgr.RateItems = _rateItems;
                Bidmgr.ClassCells = _cells;
                spinner.Stop();
            }
            catch (Exception ex)
            {
                // The spinner is stopped but left in place; the error label is added at the same
                // position, (20, 20).
                spinner.Stop();
                ErrorLogger.Log(ex);
                _rightPanel?.Controls.Add(new Label { Text = $"Error: {ex.Message}", AutoSize = true, Location = new Point(20, 20), Font = SubtitleFont, ForeColor = Red });
            }
        }

        /// <summary>
        /// Builds the toolbar and the grid/editor row for a class; callers clear _rightPanel first,
        /// because this only adds controls.
        /// </summary>
        private void BuildRatePanel(LaborClass cls)
        {
            if (_rightPanel == null) return;

            Color borderC = InputBorder;
            Color bgInset = BgInset;
            Color tbBorder = InputBorder;

            // ── TOOLBAR ──
            var toolbar = new Panel { Dock = DockStyle.Top, Height = 42, BackColor = bgInset };
            toolbar.Paint += (s, e) =>
            {
                // Bottom divider line inside toolbar
                e.Graphics.DrawLine(new Pen(tbBorder), 0, toolbar.Height - 1, toolbar.Width, toolbar.Height - 1);
            };
            // Running x position for the left-aligned toolbar controls. AddTbBtn places each
            // control at tx and then moves tx past its width plus the gap; for example, Push
            // Default (130 wide, gap 4) puts Scale Rates at 12 + 130 + 4 = 146.
            int tx = 12;
            void AddTbBtn(Control b, int gap = 6) { b.Left = tx; b.Anchor = AnchorStyles.Left | AnchorStyles.Top; toolbar.Controls.Add(b); tx += b.Width + gap; }

            var btnPush = MkTbBtn("⬇  Push Default", Green, 130);
            // The handlers capture cls, so they always act on the class this panel was built for.
            btnPush.Click += async (s, e) => await CopyDefaultToAllAsync(cls);
            AddTbBtn(btnPush, 4);

            var btnScale = MkTbBtn("↕  Scale Rates", Purple, 120);
            btnScale.Click += (s, e) => ShowBulkPercentDialog(cls);
            AddTbBtn(btnScale, 14);

            var sep = new Panel { Width = 1, Height = 26, BackColor = borderC };
            AddTbBtn(sep, 14);

            AddTbBtn(new Label { Text = "Quick:", AutoSize = true, Font = SmallFont, ForeColor = TextMedium, Height = 22 }, 6);

            // Percent and color for each quick button; positive values get a "+" prefix in their
            // label, while negative ones already carry "-".
            foreach (var (pctCap, pctColor) in new[] { (3, Green), (5, Green), (10, Green), (-5, Red), (-10, Red) })
            {
                string pctLabel = pctCap > 0 ? $"+{pctCap}%" : $"{pctCap}%";
                var btn = new Button
                {
                    Text = pctLabel,
                    Width = 46,
                    Height = 24,
                    FlatStyle = FlatStyle.Flat,
                    BackColor = BgCard,
                    ForeColor = pctColor,
                    Font = new Font(SmallFont.FontFamily, 7.5f, FontStyle.Bold),
                    Cursor = Cursors.Hand
                };
                btn.FlatAppearance.BorderColor = CardBorder;
                btn.FlatAppearance.BorderSize = 1;
                btn.FlatAppearance.MouseOverBackColor = HoverBg;
                btn.Click += (s, e) =>
                {
                    if (_pctOverlay.Visible)
                    {
                        _pctOverlay.Hide();
                        _btnPctToggle.BackColor = BgCard;
                        _btnPctToggle.ForeColor = TextDark;
                    }
                    else
                    {
                        // Converts whole percent to a fraction: 3 gives 0.03 and -10 gives -0.01 ×
                        // 10 = -0.10.
                        _pctAmount = pctCap > 0 ? 0.01m * pctCap : -0.01m * Math.Abs(pctCap);
                        ApplyQuickScale(_pctAmount, cls);
                    }
                };
                AddTbBtn(btn, 4);
            }

            // The status label, Save and Export are docked right and added in that order. Because
            // the last control added docks first, Export ends up at the far right edge, Save to
            // its left and the status text left of Save.
            _statusLabel = new Label
            {
                Dock = DockStyle.Right,
                Width = 240,
                Height = 42,
                Font = SmallFont,
                ForeColor = TextMedium,
                TextAlign = ContentAlignment.MiddleRight,
                Padding = new Padding(0, 0, 10, 0)
            };
            // _statusLabel is replaced on every rebuild, so text has to be written to it after
            // BuildRatePanel runs.
            toolbar.Controls.Add(_statusLabel);

            // Save captures this panel's class, like the other toolbar handlers.
            _btnSave = MakeButton("💾  Save Changes", true, 130, false, 30);
            _btnSave.Dock = DockStyle.Right;
            _btnSave.Click += async (s, e) => await SaveRatesAsync(cls);
            toolbar.Controls.Add(_btnSave);

            var btnExport = new Button
            {
                Text = "⬇  Export All",
                AutoSize = true,
                Height = 28,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(IsDark ? 28 : 20, Teal),
                ForeColor = Teal,
                Font = SmallFont,
                Cursor = Cursors.Hand,
                Dock = DockStyle.Right
            };
            btnExport.FlatAppearance.BorderColor = Color.FromArgb(80, Teal);
            btnExport.FlatAppearance.BorderSize = 1;
            btnExport.Click += async (s, e) => await ExportAllClassesAsync();
            toolbar.Controls.Add(btnExport);


            // ── MAIN ROW (grid + editor side by side) ──
            _editorPanel = new Panel
            {
                Dock = DockStyle.Right,
                Width = 0,
                BackColor = bgInset
            };
            // The editor paints its own left border because it sits directly against the grid.
            _editorPanel.Paint += (s, e) =>
            {
                // Left border of editor panel
                e.Graphics.DrawLine(new Pen(tbBorder), 0, 0, 0, _editorPanel.Height);
            };

            // Grid (fills remaining space)
            _grid = BuildGrid(cls);

            // Main row holds grid + editor; the editor, added last, docks first
            var rowMain = new Panel { Dock = DockStyle.Fill };
            // The grid is added before the editor, so the editor docks right first and the grid
            // fills what is left; at width 0 the grid fills the whole row.
            rowMain.Controls.Add(_grid);
            rowMain.Controls.Add(_editorPanel);

            // Add to right panel: toolbar LAST so it stays on top
            _rightPanel.Controls.Add(rowMain);
            // Added last so it docks to the top before the row claims the remaining area.
            _rightPanel.Controls.Add(toolbar);
        }

        // ===================================================================
        // GRID
        // ===================================================================
        private DataGridView BuildGrid(LaborClass cls)
        {
            // The DataTable has a display name column, a hidden Uid column used to find the region
            // again on click, and three decimal columns per rate item.
            var dt = new DataTable();
            dt.Columns.Add("Region", typeof(string));
            dt.Columns.Add("_RegionUid", typeof(string));
            foreach (var item in _rateItems)
            {
                dt.Columns.Add(ColKey(item, "Reg"), typeof(decimal));
                dt.Columns.Add(ColKey(item, "OT"), typeof(decimal));
                dt.Columns.Add(ColKey(item, "DT"), typeof(decimal));
            }

            // One row per region, in _regions order; any item with no cell for that region gets 0
            // in all three of its columns.
            foreach (var region in _regions)
            {
                var row = dt.NewRow();
                row["Region"] = region.Name;
                row["_RegionUid"] = region.Uid.ToString();
                foreach (var item in _rateItems)
                {
                    if (_cells.TryGetValue((region.Uid, item), out var cell))
                    {
                        row[ColKey(item, "Reg")] = cell.Reg;
                        row[ColKey(item, "OT")] = cell.OT;
                        row[ColKey(item, "DT")] = cell.DT;
                    }
                    else
                    {
                        row[ColKey(item, "Reg")] = 0m;
                        row[ColKey(item, "OT")] = 0m;
                        row[ColKey(item, "DT")] = 0m;
                    }
                }
                dt.Rows.Add(row);
            }

            var grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                DataSource = dt,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                BackgroundColor = BgMain,
                GridColor = GridBorder,
                BorderStyle = BorderStyle.None,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.CellSelect,
                CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
                ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None,
                Font = GridFont,
                ColumnHeadersHeight = 56,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                EnableHeadersVisualStyles = false,
                RowTemplate = { Height = 32 }
            };
            grid.ColumnHeadersDefaultCellStyle.BackColor = HoverBg;
            grid.ColumnHeadersDefaultCellStyle.Font = _headerFont;

            // Column styling waits until binding completes, because the columns are generated from
            // the DataTable only then.
            grid.DataBindingComplete += (s, e) =>
            {
                foreach (DataGridViewColumn col in grid.Columns)
                {
                    switch (col.Name)
                    {
                        case "Region":
                            col.Width = 200; col.Frozen = true;
                            col.DefaultCellStyle.Font = GridBoldFont;
                            col.DefaultCellStyle.BackColor = Bronze;
                            break;
                        case "_RegionUid":
                            col.Visible = false;
                            break;
                        default:
                            // Any rate column whose name ends neither in "_Reg" nor in "_OT" is
                            // styled as a DT column.
                            if (col.Name.EndsWith("_Reg")) { col.Width = 90; col.DefaultCellStyle.BackColor = HoverBg; }
                            else if (col.Name.EndsWith("_OT")) { col.Width = 115; col.DefaultCellStyle.BackColor = HoverBg; }
                            else { col.Width = 100; col.DefaultCellStyle.BackColor = HoverBg; }
                            col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                            col.DefaultCellStyle.Format = "N2";
                            col.DefaultCellStyle.ForeColor = TextDark;
                            break;
                    }
                    // Header text is built from the column name, so a column named like "Labor_OT"
                    // shows as "Labor OT".
                    col.HeaderText = col.HeaderText.Replace("_OT", " OT").Replace("_DT", " DT").Replace("_Reg", " Reg");
                }
            };

            grid.CellClick += (s, e) =>
            {
                // The header row reports index -1 and is ignored.
                if (e.RowIndex < 0) return;
                // The region is found by comparing the row's hidden Uid text with each region's
                // Uid.ToString().
                var region = _regions.First(r => r.Uid.ToString() == (string)grid.Rows[e.RowIndex].Cells["_RegionUid"].Value);
                ShowRegionEditor(region, cls);
            };

            // Paint region avatars + pct badges
            grid.CellPainting += (s, e) =>
            {
                // Only data cells of column 0 (Region) are painted here; every other cell uses the
                // default drawing.
                if (e.RowIndex < 0 || e.ColumnIndex != 0) return;
                var g = e.Graphics;
                g.FillRectangle(new SolidBrush(BgMain), e.CellBounds);
                // Bottom border line
                g.DrawLine(new Pen(CardBorder), e.CellBounds.Left, e.CellBounds.Bottom - 1, e.CellBounds.Right, e.CellBounds.Bottom - 1);
                // Left accent bar
                Color avatarColor = ((string)e.Value).Equals("Default", StringComparison.OrdinalIgnoreCase) ? Bronze : Blue;
                g.FillRectangle(new SolidBrush(avatarColor), e.CellBounds.Left, e.CellBounds.Top + 6, 3, e.CellBounds.Height - 12);
                // Avatar circle
                string initials = Initials((string)e.Value);
                int avatarBase = ((string)e.Value).Equals("Default", StringComparison.OrdinalIgnoreCase) ? Bronze.ToArgb() : Blue.ToArgb();
                // string.GetHashCode is randomized per process in .NET Core, so the color picked
                // for a given set of initials can change between runs.
                int avatarIdx = Math.Abs(initials.GetHashCode()) % GroupColors.Length;
                Color avBg = Color.FromArgb(35, Color.FromArgb(avatarBase));
                Color avFg = Color.FromArgb(avatarBase);
                // Non-Default regions may take a color from GroupColors; index 0 keeps the plain
                // blue look, and Default always stays bronze.
                if (avatarBase == Blue.ToArgb() && avatarIdx > 0) { avBg = Color.FromArgb(35, GroupColors[avatarIdx]); avFg = GroupColors[avatarIdx]; }
                int avSize = 28;
                int ax = e.CellBounds.Left + 12;
                // Centers the 28-pixel avatar vertically; for a 32-pixel row, ay = top + 2.
                int ay = e.CellBounds.Top + (e.CellBounds.Height - avSize) / 2;
                g.FillEllipse(new SolidBrush(avBg), ax, ay, avSize, avSize);
                using var avFont = new Font(SmallFont.FontFamily, 7f, FontStyle.Bold);
                var sz = g.MeasureString(initials, avFont);
                g.DrawString(initials, avFont, new SolidBrush(avFg),
                    ax + (avSize - sz.Width) / 2, ay + (avSize - sz.Height) / 2);
                // Name text
                g.DrawString((string)e.Value, GridBoldFont,
                    new SolidBrush(TextDark), ax + avSize + 6, e.CellBounds.Top + 9);
                // Marks the cell as painted so the grid does not draw the plain value over the
                // custom drawing.
                e.Handled = true;
            };

            // Any committed row change marks the view dirty and refreshes the row highlighting.
            dt.RowChanged += (s, e) => { _dirty = true; ApplyGridRowHighlight(); };
            return grid;
        }

        // ===================================================================
        // REGION EDITOR (right slide-in panel)
        // ===================================================================
        private void ShowRegionEditor(LaborRegion region, LaborClass cls)
        {
            // Without a rate panel there is no editor to fill.
            if (_editorPanel == null) return;
            _selectedRegion = region;

            Color bgInset = BgInset;
            Color edBorder = InputBorder;

            _editorPanel.SuspendLayout();
            // Each open rebuilds the editor from scratch, so input boxes from a previously shown
            // region are discarded.
            _editorPanel.Controls.Clear();
            _editorPanel.Width = 310;

            // The Default region's name is drawn in blue in the header; all others use the normal
            // text color.
            bool isDefault = region.Name.Equals("Default", StringComparison.OrdinalIgnoreCase);
            Color hColor = isDefault ? Blue : TextDark;

            // Header
            var edHeader = new Panel { Dock = DockStyle.Top, Height = 80, BackColor = bgInset };
            edHeader.Paint += (s, e) =>
            {
                var g = e.Graphics;
                g.DrawLine(new Pen(edBorder), 0, edHeader.Height - 1, edHeader.Width, edHeader.Height - 1);
                g.DrawString("REGION", SmallFont, new SolidBrush(TextMedium), 14, 6);
                using var nameFont = new Font(HeadingFont.FontFamily, 11f, FontStyle.Bold);
                using var br = new SolidBrush(hColor);
                g.DrawString(region.Name, nameFont, br, 14, 20);
            };

            var btnClose = new Button
            {
                Text = "✕",
                Width = 24,
                Height = 22,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.Transparent,
                ForeColor = TextMedium,
                Cursor = Cursors.Hand,
                Font = SmallFont,
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                Top = 8
            };
            btnClose.FlatAppearance.BorderSize = 0;
            // The close button's left position depends on the header width, so it is set now and
            // again on every header resize.
            void PositionEdClose() => btnClose.Left = edHeader.Width - btnClose.Width - 8;
            PositionEdClose();
            // Closing collapses the editor to width 0 and clears the region selection without
            // touching _cells or _dirty.
            btnClose.Click += (s, e) => { _editorPanel.Width = 0; _editorPanel.Controls.Clear(); _selectedRegion = null; ApplyGridRowHighlight(); };
            edHeader.Controls.Add(btnClose);

            // Inputs scroll area
            var inputs = new Dictionary<string, (TextBox Reg, TextBox OT, TextBox DT)>();
            var scrollArea = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = bgInset };
            var inputsPanel = new Panel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowOnly, BackColor = bgInset };

            foreach (var (item, i) in _rateItems.Select((x, i) => (x, i)))
            {
                // Accent colors cycle by item index; once items outnumber GroupColors, colors
                // repeat from the start.
                var accent = GroupColors[i % GroupColors.Length];
                // existing stays null when this region has no cell for the item, so every box for
                // that item starts at 0.
                _cells.TryGetValue((region.Uid, item), out var existing);

                var group = new Panel { Dock = DockStyle.Top, Height = 118, BackColor = bgInset, Padding = new Padding(14, 10, 14, 0) };
                group.Paint += (s, e) =>
                {
                    // 3px accent bar on left
                    e.Graphics.FillRectangle(new SolidBrush(accent), 0, 0, 3, group.Height);
                    // Group label
                    using var hdrFont = new Font(GridFont.FontFamily, 9f, FontStyle.Bold);
                    e.Graphics.DrawString(item, hdrFont, new SolidBrush(accent), 14, 12);
                };

                // Semantic column headers
                var tbl = new TableLayoutPanel
                {
                    Left = 14,
                    Top = 38,
                    Width = group.Width - 28,
                    Height = 70,
                    ColumnCount = 3,
                    RowCount = 2,
                    BackColor = Color.Transparent,
                    Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top
                };
                tbl.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.3f));
                tbl.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.3f));
                tbl.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.3f));
                tbl.RowStyles.Add(new RowStyle(SizeType.Absolute, 18));
                tbl.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));

                var rateTextBoxes = new TextBox[3];
                foreach (var (rateType, ci) in new[] { ("Regular", 0), ("OT", 1), ("DT", 2) })
                {
                    // Rate type label
                    tbl.Controls.Add(new Label { Text = rateType, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Font = new Font(SmallFont.FontFamily, 7f), ForeColor = TextMedium }, ci, 0);

                    // Textbox
                    decimal val = rateType == "Regular" ? existing?.Reg ?? 0m : rateType == "OT" ? existing?.OT ?? 0m : existing?.DT ?? 0m;
                    var txt = new TextBox
                    {
                        Dock = DockStyle.Fill,
                        Text = val == 0 ? "" : val.ToString("N2"),
                        Font = new Font(GridFont.FontFamily, 10f),
                        TextAlign = HorizontalAlignment.Center,
                        BackColor = InputBg,
                        ForeColor = TextDark,
                        BorderStyle = BorderStyle.FixedSingle,
                        Margin = new Padding(ci == 1 ? 2 : 0, 0, ci == 1 ? 2 : 0, 0)
                    };
                    txt.Enter += (s2, e2) => txt.SelectAll();
                    tbl.Controls.Add(txt, ci, 1);
                    rateTextBoxes[ci] = txt;
                }

                inputs[item] = (rateTextBoxes[0], rateTextBoxes[1], rateTextBoxes[2]);
                group.Controls.Add(tbl);
                // The table is sized from the group's width when created and again on each resize,
                // keeping 14 pixels of margin on each side.
                group.Resize += (s, e) =>
                {
                    tbl.Width = group.Width - 28;
                };
                inputsPanel.Controls.Add(group);
            }

            // Reverse so Dock.Top renders in correct order
            var reversedGroups = inputsPanel.Controls.Cast<Control>().Reverse().ToList();
            inputsPanel.Controls.Clear();
            foreach (var c in reversedGroups) inputsPanel.Controls.Add(c);

            // Scroll area uses DockStyle.Fill so it fills remaining space
            scrollArea.Controls.Add(inputsPanel);

            var btnSaveRegion = MakeButton("💾  Save Region", true, 130, false, 26);
            btnSaveRegion.Top = 48; btnSaveRegion.Left = 14;
            btnSaveRegion.Click += async (s, e) =>
            {
                // After saving, the whole rate panel is rebuilt and only then is the count
                // written, because the rebuild creates a new _statusLabel.
                int count = await SaveRegionRatesAsync(region, inputs, cls);
                _rightPanel.Controls.Clear();
                BuildRatePanel(cls);
                _statusLabel.Text = count > 0 ? $"✓ {count} changes saved." : "No changes detected.";
            };

            var btnCopyDefault = MakeButton("⬇  Copy Default", false, 124, false, 26);
            btnCopyDefault.ForeColor = Blue;
            btnCopyDefault.Top = 48; btnCopyDefault.Left = 152;
            btnCopyDefault.Click += (s, e) =>
            {
                // Copy Default needs a region named "Default" (any case); if there is none, the
                // click does nothing.
                var defRegion = _regions.FirstOrDefault(r => r.Name.Equals("Default", StringComparison.OrdinalIgnoreCase));
                if (defRegion == null) return;
                foreach (var item in _rateItems)
                {
                    // Items with no Default cell are skipped, and the target region's existing
                    // values for them stay as they are.
                    if (!_cells.TryGetValue((defRegion.Uid, item), out var defCell)) continue;
                    if (_cells.TryGetValue((region.Uid, item), out var target))
                    { target.Reg = defCell.Reg; target.OT = defCell.OT; target.DT = defCell.DT; target.ChangeType = 1; }
                    else
                        _cells[(region.Uid, item)] = new RateCell { Reg = defCell.Reg, OT = defCell.OT, DT = defCell.DT, ChangeType = 1 };

                    // The editor boxes are updated to match, using the same blank-for-zero
                    // formatting. The grid's DataTable is not changed here, so the grid shows the
                    // copied values only after it is rebuilt.
                    if (inputs.TryGetValue(item, out var tb))
                    { tb.Reg.Text = defCell.Reg == 0 ? "" : defCell.Reg.ToString("N2"); tb.OT.Text = defCell.OT == 0 ? "" : defCell.OT.ToString("N2"); tb.DT.Text = defCell.DT == 0 ? "" : defCell.DT.ToString("N2"); }
                }
                _dirty = true;
            };

            // Keeps the pending-changes display when the editor opens over edits that have not
            // been saved.
            RefreshEditorState();
            edHeader.Resize += (s, e) => PositionEdClose();

            edHeader.Controls.Add(btnSaveRegion);
            edHeader.Controls.Add(btnCopyDefault);

            // WinForms docking: last added to z-order = first docked.
            // The header is docked to the top first, then scrollArea fills the rest
            _editorPanel.Controls.Add(scrollArea);
            _editorPanel.Controls.Add(edHeader);

            _editorPanel.ResumeLayout(true);
            ApplyGridRowHighlight();
        }

        // Editor opened over unsaved grid edits: keep the pending-changes state showing
        private void RefreshEditorState()
        {
            if (_dirty) MarkDirty();
        }

        /// <summary>
        /// Returns the first letters of the first and last words, so "North East Coast" gives "NC".
        /// A single word gives its first character, so "Default" gives "D". An empty name gives
        /// "?", and a name made only of spaces gives a space.
        /// </summary>
        private static string Initials(string name)
        {
            var p = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            return p.Length >= 2 ? $"{p[0][0]}{p[^1][0]}" : name.Length > 0 ? name[..1] : "?";
        }
    }
}
