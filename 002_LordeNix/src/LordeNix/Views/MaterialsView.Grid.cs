/*
 * Builds the vendor scrape results overlay and drives the materials grid. ShowScrapeResults
 * rebuilds _scrapePanel from _scrapeResults, with one row and one checkbox per result. Its Save
 * button writes the checked prices through SavePriceAsync and then reloads the whole view with
 * LoadAsync. The grid reads everything from _rows, a flat list in which each section header row is
 * followed by its item rows. UpdateGrid resets the row count, OnCellValueNeeded and
 * OnCellFormatting map a column name to a row field, and OnCellPainting draws the column headers
 * and section bands. OnHeaderClick reorders _rows inside each section and then calls UpdateGrid
 * again.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using LordeNix.Theme;
using Microsoft.Data.SqlClient;
using SortOrder = System.Windows.Forms.SortOrder;

namespace LordeNix.Views;

public partial class MaterialsView : BaseView
{
    /// <summary>
    /// Static, so every link icon in every rebuild of the overlay reuses one font instead of
    /// creating one per row.
    /// </summary>
    private static readonly Font _linkFont = new Font(AppTheme.SmallFont.FontFamily, 9f);

    // ----------------------------------------------------------------
    //  VENDOR SCRAPE RESULTS OVERLAY
    // ----------------------------------------------------------------
    private void ShowScrapeResults(string vendor)
    {
        // Does nothing until the overlay panel exists, so _scrapePanel has to be created before
        // this is called.
        if (_scrapePanel == null) return;
        _scrapePanel.SuspendLayout();
        while (_scrapePanel.Controls.Count > 0) _scrapePanel.Controls[0].Dispose();
        _scrapePanel.Width = 300;

        var bg = AppTheme.BgSunken;
        var border = AppTheme.InputBorder;

        // Status counts
        int matched = _scrapeResults.Count(r => r.CanSave);
        // Counts for rows that cannot be saved come from their Confidence text, ignoring case:
        // 'login' counts toward needsLogin, 'No bulk' toward noBulk, and notFound takes whatever
        // contains neither. For example, a non-saveable row with Confidence 'No bulk price' adds 1
        // to noBulk and nothing to notFound.
        int needsLogin = _scrapeResults.Count(r => !r.CanSave && r.Confidence.Contains("login", StringComparison.OrdinalIgnoreCase));
        int noBulk = _scrapeResults.Count(r => !r.CanSave && r.Confidence.Contains("No bulk", StringComparison.OrdinalIgnoreCase));
        int notFound = _scrapeResults.Count(r => !r.CanSave &&
            !r.Confidence.Contains("login", StringComparison.OrdinalIgnoreCase) &&
            !r.Confidence.Contains("No bulk", StringComparison.OrdinalIgnoreCase));

        // ---- Title bar ----
        var titleBar = new Panel { Dock = DockStyle.Top, Height = 38, BackColor = bg };
        // Draws a one-pixel divider on the last pixel row of the 38-pixel title bar; the sender is
        // the panel itself.
        titleBar.Paint += (s,e) => {
            using var pen = new Pen(border);
            e.Graphics.DrawLine(pen, 0, 37, ((Panel)s!).Width, 37);
        };
        // The no-bulk and need-login parts are appended only when their counts are above zero, so
        // a run with 3 matches and 2 misses shows just the matched and not-found parts.
        var summaryLbl = new Label
        {
            Dock     = DockStyle.Top, Height = 22,
            Text     = $"✓ {matched} matched   ✗ {notFound} not found" +
                       (noBulk > 0 ? $"   ⚠ {noBulk} no bulk price" : "") +
                       (needsLogin > 0 ? $"   🔒 {needsLogin} need login" : ""),
            Padding  = new Padding(12, 3, 8, 0),
            Font     = AppTheme.SmallFont, ForeColor = AppTheme.TextMedium, BackColor = bg
        };

        // ---- Action bar — same bg as title ----
        var actionBar = new Panel { Dock = DockStyle.Top, Height = 38, BackColor = bg };
        // The line at the top edge separates the action bar from the summary label above it.
        actionBar.Paint += (s,e) => {
            using var pen = new Pen(border);
            e.Graphics.DrawLine(pen, 0, 0, ((Panel)s!).Width, 0);
        };

        // Save button first, then close — both Dock.Right
        var chkAll = new CheckBox
        {
            Text = "All", Checked = true, AutoSize = true,
            Font = AppTheme.SmallFont,
            ForeColor = AppTheme.TextMedium, BackColor = Color.Transparent,
            Left = 10, Top = 10, Cursor = Cursors.Hand
        };

        var btnSave = MkBtn("💾 Save Selected", AppTheme.Blue, 122);
        btnSave.Height   = 26;
        btnSave.Dock     = DockStyle.Right;
        btnSave.Margin   = new Padding(0, 5, 6, 0);

        var btnClose = MkBtn("Close", AppTheme.IsDark ? Color.FromArgb(40,58,95) : Color.FromArgb(130,145,175), 58);
        btnClose.Height  = 26;
        btnClose.Dock    = DockStyle.Right;
        btnClose.Margin  = new Padding(0, 5, 4, 0);
        // Close only hides the overlay; its rows stay in place until the next ShowScrapeResults
        // disposes them.
        btnClose.Click  += (s,e) => _scrapePanel!.Visible = false;

        actionBar.Controls.Add(btnSave);
        actionBar.Controls.Add(btnClose);
        actionBar.Controls.Add(chkAll);  // Left-aligned

        // ---- Item list ----
        var checkBoxes = new List<CheckBox>();
        // The outer panel scrolls while inner grows and shrinks to fit its rows, so the scroll
        // range follows the number of results.
        var list = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = bg };
        AppTheme.ApplyDarkScrollbars(list);
        var inner = new Panel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = bg };

        // Each result gets exactly one checkbox, added to checkBoxes in the same order as
        // _scrapeResults, and the Save handler relies on that index match.
        foreach (var r in _scrapeResults)
        {
            bool saveable       = r.CanSave;
            // Only non-saveable rows are tested for a login need, so a saveable row whose
            // Confidence mentions login is still shown as matched.
            bool needsLoginRow  = !saveable && r.Confidence.Contains("login", StringComparison.OrdinalIgnoreCase);

            // Falls back to Description when ItemCode is empty.
            string code = r.Target.ItemCode.Length > 0 ? r.Target.ItemCode : r.Target.Description;
            // A positive vendor price that differs from the saved price counts as converted. For
            // example, VendorPrice 0.25 and Price 25 give confText '$0.2500/EA × 100'. The
            // VendorPrice > 0 test also keeps the later division from dividing by zero.
            bool isConverted = r.VendorPrice > 0m && r.VendorPrice != r.Price;

            // Rows that are neither saveable nor in need of a login, including no-bulk rows, show
            // '- Not found' with no second line.
            string priceText = saveable ? r.ConvLabel
                             : needsLoginRow ? "🔒 Login needed"
                             : "- Not found";
            string confText  = saveable
                             ? (isConverted ? $"${r.VendorPrice:N4}/EA × {r.Price / r.VendorPrice:N0}" : r.Confidence)
                             : needsLoginRow ? "Export price list from vendor portal"
                             : "";

            // The stripe colour follows the same three cases as priceText.
            var stripeClr = saveable ? Color.FromArgb( 34, 197,  94)
                          : needsLoginRow ? Color.FromArgb(245, 158, 11)
                          : Color.FromArgb(110, 115, 130);
            var priceFg   = saveable ? Color.FromArgb( 22, 140,  55)
                          : needsLoginRow ? Color.FromArgb(175,  95,  0)
                          : AppTheme.TextMedium;

            // Rows dock to the top of inner, so each new row lands above the earlier ones until
            // the reorder after the loop.
            var row = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = bg };

            // Checkbox — Left aligned with fixed size
            var chk = new CheckBox
            {
                Checked   = saveable, Enabled = saveable,
                Left      = 10, Top = 16, Width = 18, Height = 18,
                BackColor = Color.Transparent
            };
            // Rows that cannot be saved get a disabled, unchecked box, so neither chkAll nor the
            // Save filter can select them.
            checkBoxes.Add(chk);
            row.Controls.Add(chk);

            // Link icon (if URL available) — Right aligned
            string linkUrl = r.SourceUrl;
            // The link icon is added only when SourceUrl is non-empty.
            if (linkUrl.Length > 0)
            {
                var lnkBtn = new Label
                {
                    Text = "🔗", Font = _linkFont,
                    ForeColor = Color.FromArgb(100, 140, 210),
                    BackColor = Color.Transparent,
                    Cursor    = Cursors.Hand,
                    AutoSize  = true,
                    Top       = 4,
                    Anchor    = AnchorStyles.Top | AnchorStyles.Right
                };
                // Opens the URL through the shell so the system's default handler takes it; any
                // failure to start it is ignored.
                lnkBtn.Click += (_,__) => {
                    try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(linkUrl) { UseShellExecute = true }); }
                    catch {}
                };
                row.Controls.Add(lnkBtn);
                // Right-align link by updating on resize
                void PositionLink() { lnkBtn.Left = row.Width - lnkBtn.Width - 4; }
                // The position is recomputed on every Resize and once right away, so the icon sits
                // 4 pixels inside the right edge whatever the row width.
                row.Resize += (_,__) => PositionLink();
                PositionLink();
            }

            // Manual paint: stripe + single linear gradient top→bottom for each label
            row.Paint += (_, pe) => {
                // Everything in the row except the checkbox and the link icon is painted here,
                // including both text lines.
                var g = pe.Graphics;
                int w = row.Width;
                int h = row.Height;

                // Color stripe
                using var sb = new SolidBrush(stripeClr);
                // A 4-pixel colour stripe on the left edge shows the row's status.
                g.FillRectangle(sb, 0, 0, 4, h);

                // Bottom divider
                using var dp = new Pen(border, 1f);
                g.DrawLine(dp, 0, h - 1, w, h - 1);

                // Item code — e2e8f0 top → 64748b bottom (same as OUTLINE AREA)
                float ty = 5f;                               // top:5px + font(8.5)×1.15 ≈ 5+10
                // Text starts at x 36, clear of the stripe and of the checkbox, which spans 10 to
                // 28. Each gradient brush is created on every paint and disposed right after its
                // string is drawn.
                var codeBrush = new LinearGradientBrush(
                    new Point(0, (int)ty), new Point(0, (int)(ty + 16)),
                    Color.FromArgb(0xe2, 0xe8, 0xf0),
                    Color.FromArgb(0x64, 0x74, 0x8b));
                g.DrawString($"{code}  {priceText}", AppTheme.SmallFont, codeBrush, 36f, ty);
                codeBrush.Dispose();

                // Conf text — 7a90be top → 64748b bottom (same as OUTLINE AREA)
                float cy = ty + AppTheme.SmallFont.Size * 1.15f;
                // The second line's top is derived from the font size: with a 10-point SmallFont
                // it would sit at 5 + 11.5 = 16.5, and its gradient would start at 16.
                var confBrush = new LinearGradientBrush(
                    new Point(0, (int)cy), new Point(0, (int)(cy + 14)),
                    Color.FromArgb(0x7a, 0x90, 0xbe),
                    Color.FromArgb(0x64, 0x74, 0x8b));
                g.DrawString(confText, AppTheme.SmallFont, confBrush, 36f, cy);
                confBrush.Dispose();
            };
            // The bottom divider spans the full width, so a size change invalidates the row to
            // redraw it.
            row.SizeChanged += (_,__) => row.Invalidate();

            inner.Controls.Add(row);
        }

        // Reverse so first item lands at top
        var items = inner.Controls.Cast<Control>().Reverse().ToList();
        // Controls docked Top stack in reverse order of addition, so reversing the collection puts
        // the first result at the top. checkBoxes keeps its original order.
        inner.Controls.Clear();
        foreach (var c in items) inner.Controls.Add(c);

        list.Controls.Add(inner);

        // Wire chkAll
        chkAll.CheckedChanged += (_,__) => {
            // Only enabled boxes follow 'All', so the boxes of unsaveable rows stay unchecked.
            foreach (var cb in checkBoxes) if (cb.Enabled) cb.Checked = chkAll.Checked;
        };

        // Wire Save
        btnSave.Click += async (_,__) => {
            btnSave.Enabled = false; btnSave.Text = "Saving...";
            // Pairs each result with the checkbox at the same index; i < checkBoxes.Count stops a
            // result list longer than the built boxes from indexing past them.
            var selected = _scrapeResults.Where((r,i) => r.CanSave && i < checkBoxes.Count && checkBoxes[i].Checked).ToList();
            int saved = 0, failed = 0;
            foreach (var r in selected)
            {
                // Saves one result at a time in list order, awaiting each. The message part of the
                // returned tuple is discarded, and only success or failure is counted.
                var (ok, _) = await SavePriceAsync(r.Target, r.Price);
                if (ok) saved++; else failed++;
            }
            summaryLbl.Text    = $"Saved {saved} prices to SBD items" + (failed > 0 ? $"; {failed} failed" : "");
            summaryLbl.ForeColor = Color.FromArgb(22, 140, 55);
            btnSave.Text    = "✓ Saved";
            btnSave.BackColor = Color.FromArgb(22, 140, 55);
            // Any selection triggers a reload of the view through LoadAsync, which clears
            // _hostPanel and rebuilds it; the reload is not awaited.
            if (selected.Count > 0) _ = LoadAsync(_hostPanel);
        };

        // Add in correct Dock order (last added = first processed)
        // Panel controls dock: Fill last so Top panels get their space first
        _scrapePanel.Controls.Add(list);        // Fill — added first
        _scrapePanel.Controls.Add(actionBar);   // Top
        _scrapePanel.Controls.Add(summaryLbl);  // Top
        _scrapePanel.Controls.Add(titleBar);    // Top — added last = topmost

        // Passing true performs the deferred layout at once, so the docked parts are placed before
        // the next paint.
        _scrapePanel.ResumeLayout(true);
    }

    /// <summary>
    /// Reports a scrape failure in the scan labels. Nothing happens without _scrapePanel, and each
    /// label is updated only if it exists.
    /// </summary>
    private void ShowScrapeError(Exception ex)
    {
        if (_scrapePanel == null) return;
        if (_scanLblCurrent != null) _scanLblCurrent.Text = "Error";
        if (_scanLblSub != null) { _scanLblSub.Text = ex.Message; _scanLblSub.ForeColor = AppTheme.Red; }
    }

    /// <summary>
    /// Rebuilds the columns from scratch. Each name passed to StyCol is the key used by
    /// OnCellValueNeeded, OnCellFormatting, OnCellPainting and OnHeaderClick, so renaming a column
    /// means changing all of them.
    /// </summary>
    private void SetupGridColumns()
    {
        _grid.Columns.Clear();

        var priceBg = AppTheme.BgInset;
        // Price, Per and Last Changed share these colours; OnCellPainting uses the same foreground
        // values for their headers.
        var priceFg = AppTheme.IsDark ? Color.FromArgb(150, 190, 235) : Color.FromArgb(13, 88, 158);

        StyCol("ItemCode",    "Item",         9,  DataGridViewContentAlignment.MiddleLeft,   80);
        StyCol("Description", "Description",  28, DataGridViewContentAlignment.MiddleLeft,   120);
        StyCol("UomStr",      "UOM",          5,  DataGridViewContentAlignment.MiddleCenter, 44);
        StyCol("Category",    "Category",     14, DataGridViewContentAlignment.MiddleLeft,   80);
        StyCol("Manufacturer","Manufacturer", 12, DataGridViewContentAlignment.MiddleLeft,   80);
        StyCol("Price",       "Price",        10, DataGridViewContentAlignment.MiddleRight,  72, bg: priceBg, fg: priceFg);
        StyCol("PricePer",    "Per",           5, DataGridViewContentAlignment.MiddleCenter, 40, bg: priceBg, fg: priceFg);
        StyCol("LastChanged", "Last Changed",  10, DataGridViewContentAlignment.MiddleCenter, 90, bg: priceBg, fg: priceFg);
    }

    // ----------------------------------------------------------------
    //  GRID UPDATE
    // ----------------------------------------------------------------
    private void UpdateGrid()
    {
        // Returns while no grid exists, which lets BuildRows run before the UI has been built.
        if (_grid == null) return;
        _grid.SuspendLayout();
        _grid.ClearSelection();
        // Dropping to zero rows before setting the new count discards every row of the previous
        // list, so each cell is asked for its value again from the current _rows.
        _grid.RowCount = 0;
        _grid.RowCount = _rows.Count;
        _grid.Invalidate();
        _grid.ResumeLayout(false);
    }

    private void OnCellValueNeeded(object? sender, DataGridViewCellValueEventArgs e)
    {
        // Ignores indexes outside _rows, including -1 for the column header row.
        if (e.RowIndex < 0 || e.RowIndex >= _rows.Count) return;
        var row = _rows[e.RowIndex];
        string col = _grid.Columns[e.ColumnIndex].Name;
        // Section header rows show their Section only in the Description column and are blank
        // elsewhere.
        if (row.Kind == RowKind.SectionHeader)
        {
            e.Value = col == "Description" ? row.Section : "";
            return;
        }
        // A price of 0 shows '-', and any other price shows four decimals, so 12.5 becomes 12.5000
        // with the current culture's separators; a missing LastChanged also shows '-'.
        e.Value = col switch
        {
            "ItemCode"     => row.ItemCode,
            "Description"  => row.Description,
            "UomStr"       => row.UomStr,
            "Category"     => row.Category,
            "Manufacturer" => row.Manufacturer,
            "Price"        => row.Price == 0m ? "-" : row.Price.ToString("N4"),
            "PricePer"     => PerLabel(row),
            "LastChanged"  => row.LastChanged.HasValue ? row.LastChanged.Value.ToString("MM/dd/yyyy") : "-",
            _              => ""
        };
    }

    private void UpdateCount(int itemCount)
    {
        // Shows the count with thousands separators, such as '1,234 items' in an English culture,
        // then places the label 12 pixels from its parent's right edge using its current width.
        if (_countLabel == null) return;
        _countLabel.Text = itemCount.ToString("N0") + " items";
        if (_countLabel.Parent != null)
            _countLabel.Left = _countLabel.Parent.Width - _countLabel.Width - 12;
    }

    // ----------------------------------------------------------------
    //  CELL FORMATTING + ROW PAINTING
    // ----------------------------------------------------------------
    private void OnCellFormatting(object? sender, DataGridViewCellFormattingEventArgs e)
    {
        if (e.RowIndex < 0 || e.RowIndex >= _rows.Count) return;
        var row = _rows[e.RowIndex];
        string col = _grid.Columns[e.ColumnIndex].Name;

        // Repeats the value mapping of OnCellValueNeeded and sets FormattingApplied, so the grid
        // shows these strings exactly as given.
        if (row.Kind == RowKind.SectionHeader)
        {
            e.Value = col == "Description" ? row.Section : "";
            e.FormattingApplied = true;
            return;
        }

        e.Value = col switch
        {
            "Price"       => row.Price == 0m ? "-" : row.Price.ToString("N4"),
            "PricePer"    => PerLabel(row),
            "LastChanged" => row.LastChanged.HasValue ? row.LastChanged.Value.ToString("MM/dd/yyyy") : "-",
            "ItemCode"    => row.ItemCode,
            "Description" => row.Description,
            "UomStr"      => row.UomStr,
            "Category"    => row.Category,
            "Manufacturer"=> row.Manufacturer,
            _             => ""
        };
        e.FormattingApplied = true;

        // No-price items: muted gray (#9b9ba5)
        if (col == "Price" && row.Price == 0m)
            e.CellStyle!.ForeColor = Color.FromArgb(155, 155, 165);
        if (col == "PricePer" && string.IsNullOrEmpty(row.PricePer))
            e.CellStyle!.ForeColor = Color.FromArgb(155, 155, 165);

        // LastChanged stale = bold red
        if (col == "LastChanged" && row.IsStale)
        {
            e.CellStyle!.ForeColor = AppTheme.Red;
            e.CellStyle.Font = AppTheme.GridBoldFont;
        }
        // This runs after the stale rule, so a row with no date ends up gray even when IsStale is
        // set, though it keeps the bold font.
        if (col == "LastChanged" && !row.LastChanged.HasValue)
            e.CellStyle!.ForeColor = Color.FromArgb(155, 155, 165);
    }

    /// <summary>
    /// Paints the column headers and the section header rows by hand. Item cells are left to the
    /// grid's default painting because the handler returns without setting Handled.
    /// </summary>
    private void OnCellPainting(object? sender, DataGridViewCellPaintingEventArgs e)
    {
        // --- COLUMN HEADER CELLS: paint Price group as one unit ---
        if (e.RowIndex == -1 && e.ColumnIndex >= 0)
        {
            var g = e.Graphics;
            var col = _grid.Columns[e.ColumnIndex];
            string colName = col.Name;
            // The three price columns get a blue bottom bar and blue text, which marks them as one
            // group.
            bool isPriceGroup = colName == "Price" || colName == "PricePer" || colName == "LastChanged";

            using (var bgBrush = new SolidBrush(isPriceGroup ? AppTheme.BgInset : AppTheme.BgInset))
                g.FillRectangle(bgBrush, e.CellBounds);

            using (var bottomBar = new SolidBrush(isPriceGroup
                ? AppTheme.Blue
                : AppTheme.IsDark ? Color.FromArgb(45, 70, 120) : Color.FromArgb(214, 218, 226)))
                g.FillRectangle(bottomBar, e.CellBounds.Left, e.CellBounds.Bottom - 2, e.CellBounds.Width, 2);

            // The separator is a one-pixel line at the right edge, inset 6 pixels from the top and
            // 5 from the bottom.
            using (var sep = new Pen(AppTheme.IsDark ? Color.FromArgb(30, 48, 82) : Color.FromArgb(226, 228, 232)))
                g.DrawLine(sep, e.CellBounds.Right - 1, e.CellBounds.Top + 6, e.CellBounds.Right - 1, e.CellBounds.Bottom - 5);

            // Use the column's OWN HeaderCell.Style.Alignment
            var hAlign = col.HeaderCell.Style.Alignment;
            // Text placement follows the header cell's own alignment; anything other than
            // MiddleRight or MiddleCenter is drawn left-aligned.
            bool rightAlign  = hAlign == DataGridViewContentAlignment.MiddleRight;
            bool centerAlign = hAlign == DataGridViewContentAlignment.MiddleCenter;
            var txtFlags = TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis |
                (rightAlign  ? TextFormatFlags.Right  :
                 centerAlign ? TextFormatFlags.HorizontalCenter :
                               TextFormatFlags.Left);

            var txtColor = isPriceGroup
                ? (AppTheme.IsDark ? Color.FromArgb(150, 190, 235) : Color.FromArgb(13, 88, 158))
                : AppTheme.TextDark;

            var sortDir = col.HeaderCell.SortGlyphDirection;
            var x = e.CellBounds;
            // The text box is 8 pixels in from each side and 2 pixels shorter, to stay clear of
            // the bottom bar. A sort glyph takes another 14 pixels, so a 90-pixel column leaves 74
            // - 14 = 60 pixels for text.
            x.Inflate(-8, 0);
            x.Height -= 2;
            if (sortDir != SortOrder.None) x.Width -= 14;

            // The font is created and disposed on every header paint.
            using (var headerFont = new Font("Segoe UI Semibold", 8.5f))
                TextRenderer.DrawText(g, col.HeaderText, headerFont, x, txtColor, txtFlags);

            if (sortDir != SortOrder.None)
            {
                string arrow = sortDir == SortOrder.Ascending ? "▲" : "▼";
                using (var arrowFont = new Font("Segoe UI", 6.5f))
                {
                    // The arrow sits in a 12-pixel box that ends 4 pixels from the right edge,
                    // inside the width taken from the text box.
                    var arrowRect = new Rectangle(e.CellBounds.Right - 16, e.CellBounds.Top, 12, e.CellBounds.Height - 2);
                    TextRenderer.DrawText(g, arrow, arrowFont, arrowRect, txtColor,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                }
            }

            // Handled stops the grid from painting its default header over this one.
            e.Handled = true;
            return;
        }

        if (e.RowIndex < 0 || e.RowIndex >= _rows.Count) return;
        var row = _rows[e.RowIndex];
        // Item rows return here with Handled unset, so the grid paints them normally using the
        // styles from OnCellFormatting.
        if (row.Kind != RowKind.SectionHeader) return;

        e.Handled = true;

        var g2 = e.Graphics;

        // Every cell of a section header row gets the band background, a 3-pixel blue strip at its
        // own left edge and a bottom line.
        using (var bg = new SolidBrush(AppTheme.IsDark ? Color.FromArgb(26, 44, 80) : AppTheme.GridHeader))
            g2.FillRectangle(bg, e.CellBounds);

        using (var strip = new SolidBrush(AppTheme.Blue))
            g2.FillRectangle(strip, e.CellBounds.Left, e.CellBounds.Top, 3, e.CellBounds.Height);

        using (var pen = new Pen(AppTheme.InputBorder, 1))
            g2.DrawLine(pen, e.CellBounds.Left, e.CellBounds.Bottom - 1,
                            e.CellBounds.Right, e.CellBounds.Bottom - 1);

        string cellColName = _grid.Columns[e.ColumnIndex].Name;
        // Only the Description cell carries text: the row's Section prefixed with a down arrow.
        string headerText = cellColName == "Description" ? $"▼  {row.Section}" : "";

        if (headerText.Length > 0)
        {
            using var boldFont  = new Font(AppTheme.GridFont.FontFamily, 8.5f, FontStyle.Bold);
            using var darkBrush = new SolidBrush(AppTheme.TextDark);
            var flags = (cellColName == "Price")
                ? TextFormatFlags.VerticalCenter | TextFormatFlags.Right | TextFormatFlags.EndEllipsis
                : TextFormatFlags.VerticalCenter | TextFormatFlags.Left  | TextFormatFlags.EndEllipsis;
            var bounds = e.CellBounds;
            // The text is inset 6 pixels on each side and cut with an ellipsis if it does not fit.
            bounds.Inflate(-6, 0);
            TextRenderer.DrawText(g2, headerText, boldFont, bounds, AppTheme.TextDark, flags);
        }
    }

    // ----------------------------------------------------------------
    //  SORT — groups stay intact, items sort within each group
    // ----------------------------------------------------------------
    private void OnHeaderClick(object? sender, DataGridViewCellMouseEventArgs e)
    {
        // Clicks on the row header column arrive with index -1 and are ignored.
        if (e.ColumnIndex < 0) return;
        string col = _grid.Columns[e.ColumnIndex].Name;
        // The first click, and any click after a descending sort, sorts ascending; a second click
        // on an ascending column sorts descending.
        bool asc = _grid.Columns[e.ColumnIndex].HeaderCell.SortGlyphDirection is SortOrder.None or SortOrder.Descending;

        var newRows = new List<MatRow>();
        // Section headers keep their current order, and only the items under each header are
        // reordered.
        foreach (var grp in _rows.Where(r => r.Kind == RowKind.SectionHeader).ToList())
        {
            newRows.Add(grp);
            // Items are found by matching their Section to the header's Section, so each section
            // needs exactly one header, as BuildRows produces.
            var items = _rows.Where(r => r.Kind == RowKind.Item && r.Section == grp.Section);
            // Each field uses its default comparer: strings compare culture-aware, Price compares
            // numerically, and rows with no LastChanged come first when ascending.
            items = col switch
            {
                "ItemCode"     => asc ? items.OrderBy(x => x.ItemCode)     : items.OrderByDescending(x => x.ItemCode),
                "Description"  => asc ? items.OrderBy(x => x.Description)  : items.OrderByDescending(x => x.Description),
                "Category"     => asc ? items.OrderBy(x => x.Category)     : items.OrderByDescending(x => x.Category),
                "Manufacturer" => asc ? items.OrderBy(x => x.Manufacturer) : items.OrderByDescending(x => x.Manufacturer),
                "Price"        => asc ? items.OrderBy(x => x.Price)        : items.OrderByDescending(x => x.Price),
                "UomStr"       => asc ? items.OrderBy(x => x.UomStr)       : items.OrderByDescending(x => x.UomStr),
                "PricePer"     => asc ? items.OrderBy(x => x.PricePer)     : items.OrderByDescending(x => x.PricePer),
                "LastChanged"  => asc ? items.OrderBy(x => x.LastChanged)  : items.OrderByDescending(x => x.LastChanged),
                _              => items
            };
            newRows.AddRange(items);
        }

        // The sort works on the current filtered _rows, and the next BuildRows replaces the list
        // in its own order.
        _rows = newRows;
        // All glyphs are cleared first so only the clicked column shows an arrow, which
        // OnCellPainting reads when drawing the headers.
        foreach (DataGridViewColumn c in _grid.Columns)
            c.HeaderCell.SortGlyphDirection = SortOrder.None;
        _grid.Columns[e.ColumnIndex].HeaderCell.SortGlyphDirection = asc ? SortOrder.Ascending : SortOrder.Descending;
        UpdateGrid();
    }
}
