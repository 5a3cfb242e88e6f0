/*
 * Writes labor rate edits for one labor class to dbo.MasterLaborClassItem, either for every region
 * row in the grid or for a single region's text boxes. Both paths look up a cached cell for each
 * (region, item) pair in _cells. They insert a row when the cell is new and has a nonzero rate, or
 * otherwise update the cell's existing row, with all writes in one transaction. The saved values
 * are then copied back into the cell. The single-region path also writes the values into the
 * grid's DataTable row so the grid shows them. Both paths report through the status label and
 * clear _dirty.
 */
using LordeNix.Theme;
using LordeNix.Data;
using System.Data;
using Dapper;
using System.Windows.Forms;
using System.Drawing;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace LordeNix.Views;

public partial class LaborView
{
    /// <summary>
    /// Saves every region row of the bound grid for cls. The save button is disabled while this
    /// runs and is restored in the finally block, whether the save succeeds, fails or returns
    /// early.
    /// </summary>
    private async Task SaveRatesAsync(LaborClass cls)
    {
        if (_btnSave != null)
        {
            _btnSave.Enabled = false;
            _btnSave.Text = "Saving…";
        }

        try
        {
            // Without a DataTable-bound grid there is nothing to save, and the finally block still
            // re-enables the button.
            if (_grid?.DataSource is not DataTable dt) return;

            using var conn = await _db.OpenConnectionAsync();
            // All inserts and updates share this transaction, so an exception anywhere skips
            // Commit and nothing from this save is committed.
            using var tx = conn.BeginTransaction();
            int saved = 0, errors = 0;

            foreach (DataRow row in dt.Rows)
            {
                // Each grid row carries its region id in the hidden _RegionUid column. A missing
                // or malformed value makes Guid.Parse throw, which aborts the whole save.
                var regionUid = Guid.Parse(row["_RegionUid"].ToString()!);
                foreach (var item in _rateItems)
                {
                    // Pairs with no cached cell have no target to write to and are skipped.
                    if (!_cells.TryGetValue((regionUid, item), out var cell)) continue;
                    var reg = Convert.ToDecimal(row[ColKey(item, "Reg")]);
                    var ot = Convert.ToDecimal(row[ColKey(item, "OT")]);
                    var dtv = Convert.ToDecimal(row[ColKey(item, "DT")]);
                    try
                    {
                        if (cell.IsNew)
                        {
                            // A new cell whose three rates are all zero gets no database row. For
                            // example, values of 0, 0 and 0 are skipped and the cell stays new.
                            if (reg == 0 && ot == 0 && dtv == 0) continue;
                            // SQL generates the Uid and returns it, and the Uid is stored on the
                            // cell for later updates. Order is the item's index in _rateItems, and
                            // Rate is written as 0.
                            cell.ItemUid = await conn.ExecuteScalarAsync<Guid>(@"
        DECLARE @newUid uniqueidentifier = NEWID();
        INSERT INTO dbo.MasterLaborClassItem
            (Uid, LaborClassUid, LaborRegionUid, ItemName, [Order], RegularTimeVal, OverTimeVal, DoubleTimeVal, Rate)
        VALUES (@newUid, @classUid, @regionUid, @itemName, @itemOrder, @regular, @ot, @dt, 0);
        SELECT @newUid;", new
                            {
                                classUid = cls.Uid,
                                regionUid,
                                itemName = item,
                                itemOrder = _rateItems.IndexOf(item),
                                regular = reg,
                                ot,
                                dt = dtv
                            }, tx);
                        }
                        else
                        {
                            await conn.ExecuteAsync(@"UPDATE dbo.MasterLaborClassItem
        SET RegularTimeVal=@regular, OverTimeVal=@ot, DoubleTimeVal=@dt
        WHERE Uid=@uid", new { regular = reg, ot, dt = dtv, uid = cell.ItemUid }, tx);
                        }
                        // Keeping the cached values equal to what was written lets later change
                        // checks compare against the database state.
                        cell.Reg = reg;
                        cell.OT = ot;
                        cell.DT = dtv;
                        saved++;
                    }
                    catch { errors++; throw; }
                }
            }

            // Commit is reached only after every row and item has been written.
            tx.Commit();
            _dirty = false;
            if (_statusLabel != null)
            {
                _statusLabel.ForeColor = errors == 0 ? Color.FromArgb(55, 160, 55) : LordeNix.Theme.AppTheme.Red;
                _statusLabel.Text = errors == 0 ? $"✓ Saved {saved} rates" : $"Saved {saved}, {errors} errors";
            }
            if (_btnSave is not null) _btnSave.BackColor = LordeNix.Theme.AppTheme.Blue;
            _rightPanel?.Invalidate(true);
        }
        catch (Exception ex) { EvtavanDialog.Show("Save error: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        finally
        {
            if (_btnSave != null)
            {
                _btnSave.Enabled = true;
                _btnSave.Text = "💾  Save Changes";
            }
        }
    }

    /// <summary>
    /// Saves one region's rates from text boxes keyed by item name and returns how many were
    /// written. It returns 0 after showing a dialog if anything throws.
    /// </summary>
    private async Task<int> SaveRegionRatesAsync(LaborRegion region, Dictionary<string, (TextBox Reg, TextBox Ot, TextBox Dt)> inputs, LaborClass cls)
    {
        try
        {
            using var conn = await _db.OpenConnectionAsync();
            using var tx = conn.BeginTransaction();
            int saved = 0, errors = 0;

            foreach (var item in _rateItems)
            {
                if (!inputs.TryGetValue(item, out var t)) continue;
                if (!_cells.TryGetValue((region.Uid, item), out var cell)) continue;

                var reg = ParseRate(t.Reg.Text);
                var ot = ParseRate(t.Ot.Text);
                var dtv = ParseRate(t.Dt.Text);
                // Unchanged items cost no query. For example, a cell with ChangeType 0 and cached
                // values of 45, 67.5 and 90, where the boxes also show 45, 67.5 and 90, is
                // skipped.
                if (cell.ChangeType == 0 && reg == cell.Reg && ot == cell.OT && dtv == cell.DT) continue;

                try
                {
                    if (cell.IsNew)
                    {
                        if (reg == 0 && ot == 0 && dtv == 0) continue;
                        cell.ItemUid = await conn.ExecuteScalarAsync<Guid>(@"
        DECLARE @newUid uniqueidentifier = NEWID();
        INSERT INTO dbo.MasterLaborClassItem
            (Uid, LaborClassUid, LaborRegionUid, ItemName, [Order], RegularTimeVal, OverTimeVal, DoubleTimeVal, Rate)
        VALUES (@newUid, @classUid, @regionUid, @itemName, @itemOrder, @regular, @ot, @dt, 0);
        SELECT @newUid;", new
                        {
                            classUid = cls.Uid,
                            regionUid = region.Uid,
                            itemName = item,
                            itemOrder = _rateItems.IndexOf(item),
                            regular = reg,
                            ot,
                            dt = dtv
                        }, tx);
                    }
                    else
                    {
                        await conn.ExecuteAsync(@"UPDATE dbo.MasterLaborClassItem
        SET RegularTimeVal=@regular, OverTimeVal=@ot, DoubleTimeVal=@dt
        WHERE Uid=@uid", new { regular = reg, ot, dt = dtv, uid = cell.ItemUid }, tx);
                    }
                    cell.Reg = reg;
                    cell.OT = ot;
                    cell.DT = dtv;
                    // Resetting ChangeType lets the skip check above treat this cell as unchanged
                    // from now on.
                    cell.ChangeType = 0;
                    saved++;
                }
                catch { errors++; throw; }
            }

            tx.Commit();

            // sync DataTable so any refresh still shows new values
            if (_grid?.DataSource is DataTable dt)
            {
                foreach (DataRow row in dt.Rows)
                {
                    // The region ids are compared as strings. Only the first matching row is
                    // updated, after which the loop breaks.
                    if (row["_RegionUid"]?.ToString() != region.Uid.ToString()) continue;
                    foreach (var item in _rateItems)
                    {
                        if (!inputs.TryGetValue(item, out var t)) continue;
                        // The text is parsed again here, so every item with an input box is
                        // written to the row, including items skipped as unchanged.
                        row[ColKey(item, "Reg")] = ParseRate(t.Reg.Text);
                        row[ColKey(item, "OT")] = ParseRate(t.Ot.Text);
                        row[ColKey(item, "DT")] = ParseRate(t.Dt.Text);
                    }
                    break;
                }
                _grid!.Refresh();
            }

            if (_statusLabel != null)
            {
                _statusLabel.ForeColor = errors == 0 ? Color.FromArgb(55, 160, 55) : LordeNix.Theme.AppTheme.Red;
                _statusLabel.Text = errors == 0 ? $"✓ {region.Name} saved ({saved} rates)" : $"Saved {saved}, {errors} errors";
            }
            // _dirty is cleared only when the error count is zero.
            if (errors == 0) _dirty = false;
            _rightPanel?.Invalidate(true);
            return saved;
        }
        catch (Exception ex) { EvtavanDialog.Show("Save error: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        // This line is reached only through the catch block, after the error dialog.
        return 0;
    }
}
