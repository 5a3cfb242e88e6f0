/*
 * Builds the labor-rate editor's chrome: a toolbar of action buttons laid out left to right, a
 * divider on the editor panel, and the event wiring that styles, paints and reacts to the rate
 * grid. LayoutToolbar wires the buttons to rate operations such as AddRegion, which inserts a
 * region row in the database and reloads the selected class. OrderRateItems returns distinct
 * rate-item names in their item order, and ConfigureGrid expects _rateItems to hold those names so
 * it can find each item's Reg, OT and DT columns through ColKey. The grid header is custom painted
 * so that each rate item shows as one colored band over its three sub-columns.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using LordeNix.Data;
using LordeNix.Theme;

namespace LordeNix.Views
{
    public partial class LaborView : BaseView
    {
        private void LayoutToolbar(LaborClass cls)
        {
            // The border color is read once here, so the toolbar's bottom line keeps the color the
            // theme had when the layout ran.
            var toolbar = _toolbar;
            var tbBorder = AppTheme.SurfaceHover;
            int tx = 0;
            toolbar.Paint += (s, e) =>
            {
                using var pen = new Pen(tbBorder, 1f);
                // Draws the bottom border at y 41, the last pixel row of the 42-pixel band the
                // controls are centered in.
                e.Graphics.DrawLine(pen, 0, 41, toolbar.Width, 41);
            };
            // Places a control at the running x offset, centers it vertically in the 42-pixel bar
            // and advances the offset by its width plus the gap. For example, a 24-pixel-high
            // button 80 pixels wide at tx 0 gets Top 9, and the next control starts at 86.
            var place = (Control c, int gap = 6) => { c.Top = (42 - c.Height) / 2; c.Left = tx; tx += c.Width + gap; toolbar.Controls.Add(c); return c; };

            // Toolbar: "Editing: <class>" badge on the left.
            _toolbarClassBadge = new Label
            {
                Text = "Editing: —",
                AutoSize = true,
                Font = new Font(AppTheme.GridFont.FontFamily, 11f, FontStyle.Bold),
                ForeColor = AppTheme.TextMedium,
                Margin = new Padding(0, 0, 16, 0),
                Anchor = AnchorStyles.Left | AnchorStyles.Top,
                Cursor = Cursors.Arrow,
                TextAlign = ContentAlignment.MiddleLeft
            };
            // The badge is placed first, so it sits at the far left edge.
            place(_toolbarClassBadge);

            place(AppTheme.MakeButton("+ Add Region", (s, e) => AddRegion()));
            place(AppTheme.MakeButton("Copy Default to All", async (s, e) => await CopyDefaultToAllAsync(cls)));
            place(AppTheme.MakeButton("% Bulk Adjust", (s, e) => ShowBulkPercentDialog(cls)));
            var scaleMenu = new ContextMenuStrip();
            foreach (var pct in new[] { 5, 10, 15, 25 })
            {
                var item = new ToolStripMenuItem($"Up to {pct}%");
                // Each menu item captures its own pct value from the loop, so "Up to 15%" passes
                // 0.15m as a decimal fraction.
                item.Click += (s, e) => ApplyQuickScale(pct / 100m, cls);
                scaleMenu.Items.Add(item);
            }
            // Opens the scale menu directly below the clicked button by anchoring it at the
            // button's bottom-left corner.
            var quickScale = AppTheme.MakeButton("Quick Scale", (s, e) => scaleMenu.Show((Control)s, new System.Drawing.Point(0, ((Control)s).Height)));
            place(quickScale);
            place(AppTheme.MakeButton("Save Rates", async (s, e) => await SaveRatesAsync(cls)));
            // The last button gets a zero gap because nothing is placed after it.
            place(AppTheme.MakeButton("Export to Excel", async (s2, e2) => await ExportAllClassesAsync()), 0);

            // Divider line on LEFT edge of editor panel to visually separate it from grid
            _editorPanel.Paint += (s, e) =>
            {
                // Skips drawing while the panel is collapsed to under two pixels wide.
                if (_editorPanel == null || _editorPanel.Width < 2) return;
                using var pen = new Pen(AppTheme.InputBorder, 1f);
                e.Graphics.DrawLine(pen, 0, 0, 0, _editorPanel.Height);
            };
            // Raises the editor panel in z-order above its sibling controls, so its divider line
            // stays visible.
            _editorPanel.BringToFront();
        }

        // ── Add a region (last in order) and reload the class ─────────────────
        private async Task AddRegion()
        {
            // With no class selected there is nothing to reload, so no row is inserted either.
            if (_selectedClass == null) return;
            try
            {
                // A single INSERT...SELECT names the region "Region N+1", where N is the current
                // row count, and gives it an order one above the current maximum, or 1 when the
                // table is empty. With three regions whose highest order is 7, the new row is
                // "Region 4" with order 8.
                using (var conn = await _db.OpenConnectionAsync())
                    await conn.ExecuteAsync(@"INSERT INTO dbo.LaborRegions (Uid, Name, [Order])
        SELECT NEWID(), 'Region ' + CAST(COUNT(*) + 1 AS varchar(10)), ISNULL(MAX([Order]), 0) + 1
        FROM dbo.LaborRegions");
                // Reloads the current class so that the new region appears as a grid row.
                await LoadClassRatesAsync(_selectedClass);
            }
            catch (Exception ex)
            {
                // Database or reload failures are shown to the user rather than thrown, since the
                // toolbar button does not await this task.
                EvtavanDialog.Show("Error: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private static List<string> OrderRateItems(List<dynamic> rows)
        {
            // Blank item names are dropped, and duplicates collapse into one entry. Each name is
            // ordered by the ItemOrder of its first row in the input. With rows A(order 2),
            // B(order 1), A(order 5), the result is [B, A].
            return rows
                .Where(r => !string.IsNullOrWhiteSpace((string)r.RateItem))
                .GroupBy(r => (string)r.RateItem)
                .OrderBy(g => (int)rows.First(r => (string)r.RateItem == g.Key).ItemOrder)
                .Select(g => g.Key)
                .ToList();
        }

        /// <summary>
        /// One bold header font is shared by every grid's Region header style instead of being
        /// created per binding.
        /// </summary>
        private static readonly Font _headerFont = new Font(AppTheme.GridFont.FontFamily, 8.5f, FontStyle.Bold);

        private void ConfigureGrid(DataGridView grid, DataTable table, LaborClass cls)
        {
            // DataBindingComplete is needed for column-level config.
            grid.DataBindingComplete += (s, e) =>
            {
                // Returns until the bound table contains the hidden key column, so styling applies
                // only once real region data is bound.
                if (!grid.Columns.Contains("_RegionUid")) return;
                grid.Columns["_RegionUid"].Visible = false;

                var cv = grid.Columns["Region"];
                cv.ReadOnly = true;
                cv.Width = 155; cv.MinimumWidth = 120;
                cv.DefaultCellStyle.Padding = new Padding(10, 0, 0, 0);
                cv.DefaultCellStyle.Font = AppTheme.GridBoldFont;
                cv.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
                cv.HeaderCell.Style.BackColor = AppTheme.HoverBg;
                cv.HeaderCell.Style.ForeColor = AppTheme.TextDark;
                cv.HeaderCell.Style.Font = _headerFont;
                cv.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleLeft;
                cv.HeaderCell.Style.Padding = new Padding(10, 0, 0, 0);
                // A transparent selection color keeps selected cells from showing the default
                // selection fill.
                grid.DefaultCellStyle.SelectionBackColor = Color.Transparent;
                grid.DefaultCellStyle.SelectionForeColor = AppTheme.TextDark;

                foreach (var item in _rateItems)
                {
                    foreach (var sub in new[] { "Reg", "OT", "DT" })
                    {
                        // Each rate item maps to three columns named through ColKey, and a missing
                        // column is skipped rather than styled.
                        var col = grid.Columns[ColKey(item, sub)];
                        if (col != null)
                        {
                            col.Width = 90;
                            col.MinimumWidth = 68;
                            col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                            col.DefaultCellStyle.Padding = new Padding(0, 0, 10, 0);
                            // The N2 format shows rates with two decimals and thousands
                            // separators.
                            col.DefaultCellStyle.Format = "N2";
                        }
                    }
                }
                ApplyGridRowHighlight();
            };
            grid.CellClick += (s, e) =>
            {
                // Row index -1 is the header row, so header clicks never open the editor.
                if (e.RowIndex < 0 || _selectedClass == null) return;
                string? uid = grid.Rows[e.RowIndex].Cells["_RegionUid"]?.Value?.ToString();
                if (uid == null) return;
                // Rows are matched to regions by comparing the hidden Uid column as a string
                // against each region's Uid.
                var region = _regions.FirstOrDefault(r => r.Uid.ToString() == uid);
                if (region != null) ShowRegionEditor(region, cls);
            };
            grid.CellPainting += (s, e) =>
            {
                // Only header cells of real columns are custom painted; body cells keep the
                // default rendering.
                if (e.RowIndex >= 0 || e.ColumnIndex < 0) return;
                var col = grid.Columns[e.ColumnIndex];
                if (col.Name == "Region")
                {
                    // Marking the event handled stops the grid from painting its own header over
                    // this one.
                    e.Handled = true;
                    using var headerBrush = new SolidBrush(AppTheme.HoverBg);
                    e.Graphics.FillRectangle(headerBrush, e.CellBounds);
                    using var textBrush = new SolidBrush(AppTheme.TextDark);
                    using var hf = new Font(AppTheme.GridFont.FontFamily, 8.5f, FontStyle.Bold);
                    var sf = new StringFormat { LineAlignment = StringAlignment.Center };
                    e.Graphics.DrawString("Region", hf, textBrush,
                        new RectangleF(e.CellBounds.X + 10, e.CellBounds.Y, e.CellBounds.Width - 10, e.CellBounds.Height), sf);
                    using var p = new Pen(AppTheme.GridBorder, 1f);
                    e.Graphics.DrawLine(p, e.CellBounds.X, e.CellBounds.Bottom - 1, e.CellBounds.Right, e.CellBounds.Bottom - 1);
                    return;
                }
                if (col.Name == "_RegionUid") return;

                string? group = null;
                string sub = "";
                foreach (var item in _rateItems)
                    foreach (var suffix in new[] { "Reg", "OT", "DT" })
                        if (col.Name == ColKey(item, suffix)) { group = item; sub = suffix; break; }
                if (group == null) return;

                e.Handled = true;
                int groupIdx = _rateItems.IndexOf(group);
                // Group colors cycle by item position, so with four colors the sixth item (index
                // 5) reuses the second color.
                Color gc = GroupColors[groupIdx % GroupColors.Length];
                const int headerH = 28;
                // The top 28 pixels hold the group band, and the rest holds the sub-label. A
                // 56-pixel header leaves 28 for the label.
                int subH = e.CellBounds.Height - headerH;

                using var bgBrush = new SolidBrush(AppTheme.HoverBg);
                e.Graphics.FillRectangle(bgBrush, e.CellBounds);

                if (sub == "Reg")
                {
                    // The Regular column draws the group header band across all three of its columns.
                    var regCol = grid.Columns[ColKey(group, "Reg")];
                    var otCol = grid.Columns[ColKey(group, "OT")];
                    var dtCol = grid.Columns[ColKey(group, "DT")];
                    if (regCol != null && otCol != null && dtCol != null)
                    {
                        // The band is drawn from the Regular column's left edge across all three
                        // column widths, so it overflows into the OT and DT cells.
                        int spanW = regCol.Width + otCol.Width + dtCol.Width;
                        var hdrRect = new Rectangle(e.CellBounds.X, e.CellBounds.Y, spanW, headerH);
                        // The band is a translucent tint of the group color, stronger in the dark
                        // theme (alpha 55) than in the light one (alpha 35).
                        using var hdrBrush = new SolidBrush(Color.FromArgb(AppTheme.IsDark ? 55 : 35, gc));
                        e.Graphics.FillRectangle(hdrBrush, hdrRect);
                        using var hdrLinePen = new Pen(Color.FromArgb(AppTheme.IsDark ? 180 : 140, gc), 2f);
                        e.Graphics.DrawLine(hdrLinePen, hdrRect.X, hdrRect.Bottom - 1, hdrRect.Right - 1, hdrRect.Bottom - 1);
                        // Names longer than 30 characters are cut to 28 plus an ellipsis, so a
                        // 35-character name becomes 29 characters.
                        string ghText = group.Length > 30 ? group.Substring(0, 28) + "\u2026" : group;
                        using var gf = new Font(AppTheme.GridFont.FontFamily, 8f, FontStyle.Bold);
                        using var gb = new SolidBrush(gc);
                        var gsf = new StringFormat { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter };
                        e.Graphics.DrawString(ghText, gf, gb, new RectangleF(hdrRect.X + 6, hdrRect.Y, hdrRect.Width - 8, hdrRect.Height), gsf);
                    }
                }
                else
                {
                    // OT and DT fill their own background first, which paints over the part of the
                    // band and name that the Regular cell drew, so each repaints its own slice of
                    // the band.
                    var hdrRect = new Rectangle(e.CellBounds.X, e.CellBounds.Y, e.CellBounds.Width, headerH);
                    using var hdrBrush = new SolidBrush(Color.FromArgb(AppTheme.IsDark ? 55 : 35, gc));
                    e.Graphics.FillRectangle(hdrBrush, hdrRect);
                    using var hdrLinePen = new Pen(Color.FromArgb(AppTheme.IsDark ? 180 : 140, gc), 2f);
                    e.Graphics.DrawLine(hdrLinePen, hdrRect.X, hdrRect.Bottom - 1, hdrRect.Right - 1, hdrRect.Bottom - 1);
                    // The group name the Regular column drew runs on into this cell: draw it again, clipped to this band.
                    int spanX = e.CellBounds.X - grid.Columns[ColKey(group, "Reg")].Width - (sub == "DT" ? grid.Columns[ColKey(group, "OT")].Width : 0);
                    int spanW = grid.Columns[ColKey(group, "Reg")].Width + grid.Columns[ColKey(group, "OT")].Width + grid.Columns[ColKey(group, "DT")].Width;
                    using var gf = new Font(AppTheme.GridFont.FontFamily, 8f, FontStyle.Bold);
                    using var gb = new SolidBrush(gc);
                    var gsf = new StringFormat { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter };
                    // The graphics state is saved and restored so that the clip to this band does
                    // not affect the sub-label and border drawing that follow.
                    var state = e.Graphics.Save();
                    e.Graphics.SetClip(hdrRect, CombineMode.Intersect);
                    e.Graphics.DrawString(group.Length > 30 ? group.Substring(0, 28) + "\u2026" : group, gf, gb, new RectangleF(spanX + 6, hdrRect.Y, spanW - 8, hdrRect.Height), gsf);
                    e.Graphics.Restore(state);
                }

                // Sub-header: the Regular/OT/DT label below the group band.
                var subRect = new Rectangle(e.CellBounds.X, e.CellBounds.Y + headerH, e.CellBounds.Width, subH);
                // Only the Regular sub-column gets a longer label; OT and DT show their suffix as
                // is.
                string subLabel = sub == "Reg" ? "Regular" : sub;
                using var subBrush = new SolidBrush(AppTheme.TextMedium);
                var subSf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                e.Graphics.DrawString(subLabel, AppTheme.GridFont, subBrush, subRect, subSf);

                // The cell is marked handled, so its borders are drawn here.
                using var normalPen = new Pen(AppTheme.GridBorder, 1f);
                // A left border is drawn only on Regular and a right border only on DT, so each
                // item's three columns read as one boxed group.
                bool drawLeft = sub == "Reg";
                bool drawRight = sub == "DT";
                e.Graphics.DrawLine(normalPen, e.CellBounds.X, e.CellBounds.Y, e.CellBounds.Right - 1, e.CellBounds.Y);
                e.Graphics.DrawLine(normalPen, e.CellBounds.X, e.CellBounds.Bottom - 1, e.CellBounds.Right - 1, e.CellBounds.Bottom - 1);
                if (drawLeft)  e.Graphics.DrawLine(normalPen, e.CellBounds.X, e.CellBounds.Y, e.CellBounds.X, e.CellBounds.Bottom - 1);
                if (drawRight) e.Graphics.DrawLine(normalPen, e.CellBounds.Right - 1, e.CellBounds.Y, e.CellBounds.Right - 1, e.CellBounds.Bottom - 1);
            };
            // Any edit to a bound row marks the view as having unsaved changes.
            table.RowChanged += (s, e) => MarkDirty();
            // Newly added rows get the same highlight as existing ones.
            grid.RowsAdded += (s, e) => { ApplyGridRowHighlight(); };
        }
    }
}
