/*
 * Edits and displays labor rates for one labor class. The grid's bound DataTable holds the
 * per-region rate columns and is restyled around the selected region and the region named Default;
 * the Default region's rates can be copied into input boxes or pushed to every other region in the
 * database; all grid rates can be scaled by a percentage. Shared state is _regions, _rateItems,
 * the _cells lookup keyed by (region Uid, item name), the _dirty flag and the status label. Grid
 * or input edits go through MarkDirty, and a database push ends by reloading through
 * LoadClassRatesAsync. ShowBulkPercentDialog turns typed percent text into a fraction for
 * ApplyQuickScale.
 */
using LordeNix.Theme;
using Microsoft.Data.SqlClient;
using System.Data;
using System.Drawing.Drawing2D;
using Dapper;

namespace LordeNix.Views
{
    public partial class LaborView : BaseView
    {
        // ── Grid: region row highlight ────────────────────────────────────────
        private void ApplyGridRowHighlight()
        {
            // Restyles only when the grid is bound to a DataTable; otherwise the rows keep their
            // current colors.
            if (_grid?.DataSource is not DataTable) return;
            var g      = _grid;
            bool dk    = AppTheme.IsDark;
            Color selBg = dk ? Color.FromArgb(28, 52, 108)  : Color.FromArgb(210, 224, 255);
            Color selFg = dk ? Color.FromArgb(160, 200, 255) : Color.FromArgb(20, 60, 150);

            for (int i = 0; i < g.Rows.Count; i++)
            {
                // Null cell values become empty strings, so such a row is neither Default nor
                // selected and gets the zebra style.
                string rowRegion = g.Rows[i].Cells["Region"]?.Value?.ToString() ?? "";
                string rowUid    = g.Rows[i].Cells["_RegionUid"]?.Value?.ToString() ?? "";
                bool isDefault   = rowRegion.Equals("Default", StringComparison.OrdinalIgnoreCase);

                // The match uses the Uid's text against the hidden _RegionUid column, so rows
                // whose region names repeat are still told apart.
                bool isSel = _selectedRegion != null &&
                             rowUid == _selectedRegion.Uid.ToString();

                // Priority is selected region, then the Default region, then alternating rows; a
                // selected Default row gets the selection colors.
                if (isSel)
                {
                    g.Rows[i].DefaultCellStyle.BackColor = selBg;
                    g.Rows[i].DefaultCellStyle.ForeColor = selFg;
                    g.Rows[i].DefaultCellStyle.Font      = AppTheme.GridBoldFont;
                }
                else if (isDefault)
                {
                    g.Rows[i].DefaultCellStyle.BackColor = dk ? Color.FromArgb(20, 40, 80) : Color.FromArgb(224, 234, 255);
                    g.Rows[i].DefaultCellStyle.ForeColor = dk ? Color.FromArgb(130, 180, 255) : Color.FromArgb(30, 70, 160);
                    g.Rows[i].DefaultCellStyle.Font      = AppTheme.GridBoldFont;
                }
                else
                {
                    // Even indexes get BgCard and odd ones GridAltRow, so row 0 is BgCard, row 1
                    // GridAltRow, row 2 BgCard.
                    g.Rows[i].DefaultCellStyle.BackColor = i % 2 == 0 ? AppTheme.BgCard : AppTheme.GridAltRow;
                    g.Rows[i].DefaultCellStyle.ForeColor = AppTheme.TextDark;
                    g.Rows[i].DefaultCellStyle.Font      = AppTheme.GridFont;
                }
            }
            // The grid's own selection is cleared so the custom colors above show.
            g.ClearSelection();
            g.Refresh();
        }

        // ── Fill input boxes from Default region ──────────────────────────────
        private void FillFromDefault(LaborRegion region,
            Dictionary<string, (TextBox reg, TextBox ot, TextBox dt)> inputs)
        {
            // The Default region is found by a case-insensitive name match.
            var defRegion = _regions.FirstOrDefault(r =>
                r.Name.Equals("Default", StringComparison.OrdinalIgnoreCase));
            // Nothing changes, not even the dirty flag, when no Default region exists or the
            // target is Default itself.
            if (defRegion == null || defRegion.Uid == region.Uid) return;

            foreach (string item in _rateItems)
            {
                // Items without an input trio, or without a Default cell, are skipped and keep
                // their current text.
                if (!inputs.TryGetValue(item, out var tb)) continue;
                if (!_cells.TryGetValue((defRegion.Uid, item), out var cell)) continue;
                // Zero shows as an empty box; other values use two decimals, so 42.5 becomes
                // "42.50".
                tb.reg.Text = cell.Reg == 0 ? "" : cell.Reg.ToString("N2");
                tb.ot.Text  = cell.OT  == 0 ? "" : cell.OT .ToString("N2");
                tb.dt.Text  = cell.DT  == 0 ? "" : cell.DT .ToString("N2");
            }
            // Marks dirty once, even if no box was actually changed.
            MarkDirty();
        }

        /// <summary>
        /// Strips spaces, dollar signs and commas, then parses; unparseable or empty text gives 0.
        /// "$1,234.56789" becomes 1234.56789 and is rounded to 1234.5679.
        /// </summary>
        private static decimal ParseRate(string s)
        {
            s = s.Trim().Replace("$", "").Replace(",", "");
            if (!decimal.TryParse(s, out decimal v)) return 0;
            return Math.Round(v, 4);
        }

        // ── Quick-scale helpers ───────────────────────────────────────────────

        private void ApplyQuickScale(decimal factor, LaborClass cls)
        {
            // Scales the values in the bound DataTable only; _cells and the database change only
            // when the user saves.
            if (_grid?.DataSource is not System.Data.DataTable dt) return;
            // Only non-negative factors get a "+", because a negative factor prints its own minus:
            // 0.05 shows "+5%", -0.03 shows "-3%".
            string pct = factor >= 0 ? "+" : "";
            if (EvtavanDialog.Show(
                $"Apply {pct}{factor * 100:N0}% to ALL '{cls.Name}' rates?",
                "Quick Scale", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

            // Visits every row, every rate item and each of the Reg, OT and DT parts; columns are
            // named through ColKey and absent ones are skipped.
            foreach (System.Data.DataRow row in dt.Rows)
                foreach (string item in _rateItems)
                    foreach (string sub in new[] { "Reg", "OT", "DT" })
                    {
                        string col = ColKey(item, sub);
                        if (!dt.Columns.Contains(col)) continue;
                        decimal cur = Convert.ToDecimal(row[col]);
                        // Multiplies by 1 + factor and keeps four decimals, so 40.00 with factor
                        // 0.05 becomes 42.0000.
                        row[col] = Math.Round(cur * (1m + factor), 4);
                    }

            // MarkDirty runs first, so the status text it sets is then replaced by the
            // scale-specific message.
            MarkDirty();
            _grid?.Refresh();
            if (_statusLabel != null)
            {
                _statusLabel.Text = $"● {pct}{factor * 100:N0}% applied - save to commit";
                _statusLabel.ForeColor = AppTheme.IsDark
                    ? System.Drawing.Color.FromArgb(255, 165, 55)
                    : System.Drawing.Color.FromArgb(175, 80, 0);
            }
            _rightPanel?.Invalidate(true);
        }

        /// <summary>
        /// Sets the unsaved flag, shows an orange status in either theme and tints the save button
        /// with a translucent blue.
        /// </summary>
        private void MarkDirty()
        {
            _dirty = true;
            if (_statusLabel != null)
            {
                _statusLabel.Text = "● Unsaved changes";
                _statusLabel.ForeColor = AppTheme.IsDark
                    ? Color.FromArgb(255, 165, 55)
                    : Color.FromArgb(175, 80, 0);
            }
            // Highlight save button with accent to signal pending changes
            if (_btnSave != null)
                _btnSave.BackColor = Color.FromArgb(200, 59, 130, 246);
            _rightPanel?.Invalidate(true);
        }

        // ── Copy Default region → all other regions for a class ──────────────
        private async Task CopyDefaultToAllAsync(LaborClass cls)
        {
            // Aborts with a warning when no region is named Default, case-insensitively.
            var defRegion = _regions.FirstOrDefault(r =>
                r.Name.Equals("Default", StringComparison.OrdinalIgnoreCase));

            if (defRegion == null)
            {
                EvtavanDialog.Show("No 'Default' region found.", "Not Found",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Counts the regions other than Default; the prompt and the success status use this
            // count.
            int total = _regions.Count(r => r.Uid != defRegion.Uid);
            // Proceeds on any dialog result other than No.
            if (EvtavanDialog.Show(
                $"Copy all '{cls.Name}' rates from Default to the other {total} regions?\n" +
                "This will overwrite existing values.",
                "Push Default Rates",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No) return;

            int updated = 0, inserted = 0, err = 0;
            try
            {
                // One connection and one transaction cover all regions, so the copy becomes
                // visible only when every region succeeds.
                using var conn = await _db.OpenConnectionAsync();
                using var txn  = conn.BeginTransaction();

                foreach (var region in _regions.Where(r => r.Uid != defRegion.Uid))
                {
                    // For each item in Default: UPDATE where exists; INSERT where missing.
                    var args = new { classUid = cls.Uid, fromRegionUid = defRegion.Uid, toRegionUid = region.Uid };
                    // For each region, an UPDATE first overwrites rows that match the Default
                    // row's item name, then an INSERT adds only the item names the target lacks,
                    // with a new NEWID Uid and the Default row's Order. The catch rethrows, so the
                    // first failure leaves the loop, skips Commit and reaches the outer error
                    // dialog.
                    try
                    {
                        // Overwrite matching items
                        updated += await conn.ExecuteAsync(@"
        UPDATE target
        SET   RegularTimeVal = src.RegularTimeVal,
              OverTimeVal    = src.OverTimeVal,
              DoubleTimeVal  = src.DoubleTimeVal,
              Rate           = src.Rate
        FROM  dbo.MasterLaborClassItem target
        JOIN  dbo.MasterLaborClassItem src
              ON  src.LaborClassUid  = target.LaborClassUid
              AND src.ItemName       = target.ItemName
              AND src.LaborRegionUid = @fromRegionUid
        WHERE target.LaborClassUid  = @classUid
          AND target.LaborRegionUid = @toRegionUid", args, txn);

                        // Insert items that don't exist yet in target region
                        inserted += await conn.ExecuteAsync(@"
        INSERT INTO dbo.MasterLaborClassItem
            (Uid, LaborClassUid, LaborRegionUid, ItemName, [Order],
             RegularTimeVal, OverTimeVal, DoubleTimeVal, Rate)
        SELECT
            NEWID(),
            src.LaborClassUid,
            @toRegionUid,
            src.ItemName,
            src.[Order],
            src.RegularTimeVal,
            src.OverTimeVal,
            src.DoubleTimeVal,
            src.Rate
        FROM  dbo.MasterLaborClassItem src
        WHERE src.LaborClassUid  = @classUid
          AND src.LaborRegionUid = @fromRegionUid
          AND NOT EXISTS (
              SELECT 1
              FROM   dbo.MasterLaborClassItem t
              WHERE  t.LaborClassUid  = @classUid
                AND  t.LaborRegionUid = @toRegionUid
                AND  t.ItemName       = src.ItemName
          )", args, txn);
                    }
                    catch { err++; throw; }
                }

                // Commit happens only after every region ran both statements; the reload then
                // refreshes the view with the stored values.
                txn.Commit();
                await LoadClassRatesAsync(cls);

                if (_statusLabel != null)
                {
                    // The status reports the number of inserted rows; the updated count is not
                    // shown.
                    _statusLabel.ForeColor = err == 0
                        ? Color.FromArgb(55, 160, 55)
                        : AppTheme.Red;
                    _statusLabel.Text = err == 0
                        ? $"✓ Pushed to {total} regions  (+{inserted} new)"
                        : $"Pushed {total - err}, {err} errors";
                }
            }
            catch (Exception ex)
            {
                EvtavanDialog.Show("Error: " + ex.Message, "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // ── Percentage adjust dialog ───────────────────────────────────────────
        private void ShowBulkPercentDialog(LaborClass cls)
        {
            // The modal dialog is built in code and disposed by the using declaration when the
            // method returns.
            using var dlg = new Form
            {
                Text            = "Scale All Rates",
                Width           = 400, Height = 195,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox     = false, MinimizeBox = false,
                StartPosition   = FormStartPosition.CenterParent,
                Font            = AppTheme.GridFont,
                BackColor       = AppTheme.BgCard
            };

            var lbl = new Label
            {
                Text      = $"Scale ALL '{cls.Name}' rates across every region:",
                Dock      = DockStyle.Top,
                Height    = 38,
                Padding   = new Padding(14, 10, 0, 0),
                ForeColor = AppTheme.TextDark
            };
            var hint = new Label
            {
                Text      = "Enter %  (e.g.  5  =  +5%    /    -3  =  −3%)",
                Dock      = DockStyle.Top,
                Height    = 22,
                Padding   = new Padding(14, 0, 0, 0),
                ForeColor = AppTheme.TextMedium,
                Font      = AppTheme.SmallFont
            };

            var pctRow = new Panel
            {
                Dock    = DockStyle.Top,
                Height  = 38,
                Padding = new Padding(14, 4, 14, 0)
            };
            var pctBox = new TextBox
            {
                Dock = DockStyle.Fill,
                Font = new Font(AppTheme.GridFont.FontFamily, 11f)
            };
            pctRow.Controls.Add(pctBox);

            // Buttons
            var btnRow = new FlowLayoutPanel
            {
                Dock          = DockStyle.Bottom,
                Height        = 46,
                FlowDirection = FlowDirection.RightToLeft,
                Padding       = new Padding(8, 8, 12, 0)
            };
            // Apply and Cancel are theme buttons of 96 and 76 pixels width; the other MakeButton
            // arguments are passed as they are.
            var btnApply  = AppTheme.MakeButton("Apply Scale", true,  96, false, 30);
            var btnCancel = AppTheme.MakeButton("Cancel",      false, 76, false, 30);
            // Each button's DialogResult closes the modal dialog with that result; AcceptButton
            // and CancelButton below also map Enter and Escape to them.
            btnApply.DialogResult  = DialogResult.OK;
            btnCancel.DialogResult = DialogResult.Cancel;
            // RightToLeft flow places Apply at the right edge and Cancel to its left.
            btnRow.Controls.AddRange(new Control[] { btnApply, btnCancel });

            // Top-docked controls stack with the last added outermost, so they are added in
            // reverse: lbl ends on top, then hint, then the input row, with the buttons at the
            // bottom.
            dlg.Controls.Add(btnRow);
            dlg.Controls.Add(pctRow);
            dlg.Controls.Add(hint);
            dlg.Controls.Add(lbl);
            dlg.AcceptButton = btnApply;
            dlg.CancelButton = btnCancel;
            pctBox.Focus();

            if (dlg.ShowDialog() != DialogResult.OK) return;

            // A trailing "%" is allowed: "5%" and "5" both give 0.05, and "-3" gives -0.03.
            // Unparseable text returns with no message.
            string raw = pctBox.Text.Trim().Replace("%", "");
            if (!decimal.TryParse(raw, out decimal pctVal)) return;
            // ApplyQuickScale asks for confirmation again before changing anything.
            ApplyQuickScale(pctVal / 100m, cls);
        }

        // ── Avg base rate string for header card ──────────────────────────────
        private string GetAvgBaseRate(LaborClass cls)
        {
            // The base item is the first item whose name contains "Base", case-insensitively, else
            // the first rate item, else empty, which returns an empty string.
            string baseItem = _rateItems.FirstOrDefault(x =>
                x.Contains("Base", StringComparison.OrdinalIgnoreCase))
                ?? (_rateItems.Count > 0 ? _rateItems[0] : "");
            if (baseItem.Length == 0) return "";
            // Takes each region's Reg value for that item and drops missing or zero cells, so Reg
            // values of 40, 0 and 50 average to 45 and give "Avg base $45.00".
            var nonzero = _regions.Select(r =>
                _cells.TryGetValue((r.Uid, baseItem), out var c) ? c.Reg : 0m)
                .Where(v => v > 0).ToList();
            if (nonzero.Count == 0) return "";
            return $"Avg base ${nonzero.Average():N2}";
        }

        // ── Column key builder & toolbar button helper ────────────────────────

        private static string ColKey(string item, string sub)
        {
            // Keeps only letters and digits, so "Base Rate" with "OT" gives "_BaseRate_OT"; names
            // that differ only in spaces or punctuation share one column key.
            string safe = new string(item.Where(char.IsLetterOrDigit).ToArray());
            return "_" + safe + "_" + sub;
        }
        /// <summary>
        /// Builds a 28-pixel-high theme button with the given text and width, then overrides its
        /// text color.
        /// </summary>
        private static Button MkTbBtn(string text, Color color, int width)
        {
            var b = AppTheme.MakeButton(text, false, width, false, 28);
            b.ForeColor = color;
            return b;
        }
    }
}
