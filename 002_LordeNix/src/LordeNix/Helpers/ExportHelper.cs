using System.Data;
using ClosedXML.Excel;

namespace LordeNix.Helpers;

/// <summary>
/// Excel export of what a view shows: SaveFileDialog → ClosedXML workbook with
/// a styled header → SaveAs → open, the pattern of LaborView's export.
/// </summary>
public static class ExportHelper
{
    public static Button MakeExportButton(DataGridView grid, string fileBaseName, string title) =>
        MakeExportButton(() => TableFromGrid(grid), fileBaseName, title);

    public static Button MakeExportButton(Func<DataTable?> source, string fileBaseName, string title)
    {
        var btn = Theme.AppTheme.MakeButton("Export", width: 90);
        btn.Dock = DockStyle.Right;
        btn.Click += (s, e) =>
        {
            var table = source();
            if (table is null || table.Rows.Count == 0)
            {
                EvtavanDialog.Show("Nothing to export.", title, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            ExportToExcel(table, fileBaseName, title);
        };
        return btn;
    }

    /// <summary>
    /// When set, answers the save dialog in place of the user (given the proposed
    /// file name, returns the path to write or null to cancel); tests set it.
    /// </summary>
    public static Func<string, string?>? SavePathResponder { get; set; }

    public static void ExportToExcel(DataTable table, string fileBaseName, string sheetTitle)
    {
        using var sfd = new SaveFileDialog
        {
            Title      = "Export " + sheetTitle,
            Filter     = "Excel Workbook (*.xlsx)|*.xlsx",
            FileName   = $"{fileBaseName}_{DateTime.Now:yyyyMMdd}.xlsx",
            DefaultExt = "xlsx"
        };
        if (SavePathResponder is { } answer)
        {
            if (answer(sfd.FileName) is not { } path) return;
            sfd.FileName = path;
        }
        else if (sfd.ShowDialog() != DialogResult.OK) return;

        try
        {
            SaveWorkbook(table, sfd.FileName, sheetTitle);
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(sfd.FileName) { UseShellExecute = true });
            }
            catch { /* opening is optional */ }
        }
        catch (Exception ex)
        {
            EvtavanDialog.Show("Export failed: " + ex.Message, "Export Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>Writes <paramref name="table"/> as one worksheet with a header row.</summary>
    public static void SaveWorkbook(DataTable table, string path, string sheetTitle)
    {
        using var wb = new XLWorkbook();
        var name = sheetTitle.Length > 31 ? sheetTitle[..31] : sheetTitle;
        var ws = wb.Worksheets.Add(string.Join("_", name.Split(Path.GetInvalidFileNameChars())));
        ws.Cell(1, 1).InsertTable(table, false);
        var header = ws.Row(1);
        header.Style.Font.Bold = true;
        header.Style.Fill.BackgroundColor = XLColor.FromArgb(30, 58, 138);
        header.Style.Font.FontColor = XLColor.White;
        ws.Columns().AdjustToContents();
        wb.SaveAs(path);
    }

    /// <summary>The grid's visible columns and rows, as the user sees them.</summary>
    public static DataTable TableFromGrid(DataGridView grid)
    {
        var table = new DataTable();
        var cols = grid.Columns.Cast<DataGridViewColumn>().Where(c => c.Visible).OrderBy(c => c.DisplayIndex).ToList();
        foreach (var c in cols)
            table.Columns.Add(string.IsNullOrEmpty(c.HeaderText) ? c.Name : c.HeaderText, c.ValueType ?? typeof(object));
        foreach (DataGridViewRow r in grid.Rows)
        {
            if (r.IsNewRow) continue;
            table.Rows.Add(cols.Select(c => r.Cells[c.Index].Value ?? DBNull.Value).ToArray());
        }
        return table;
    }
}
