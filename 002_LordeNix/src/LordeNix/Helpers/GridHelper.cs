/*
 * Turns query rows or a DataTable into a themed DataGridView bound to a DataTable. CreateGrid
 * copies each row's dictionary into a table, taking the columns from the first row, then hands it
 * to CreateGridFromTable. CreateGridFromTable caps the rows and formats numeric columns once
 * binding has produced the grid's columns.
 */
using System.Data;
using LordeNix.Theme;

namespace LordeNix.Helpers;

/// <summary>Builds read-only, themed grids from Dapper rows or a DataTable.</summary>
public static class GridHelper
{
    public static DataGridView CreateGrid(IEnumerable<dynamic> rows, int maxRows = 10000)
    {
        var table = new DataTable();
        // Take stops enumerating after maxRows, so rows past the cap are never read.
        foreach (var row in rows.Take(maxRows))
        {
            // Each row must be an IDictionary<string, object>, or the cast throws.
            var values = (IDictionary<string, object>)row;
            // Names and types come from the first row only; a null first value makes the column
            // type object.
            if (table.Columns.Count == 0)
                foreach (var kv in values)
                    table.Columns.Add(kv.Key, ColumnType(values, kv.Key));
            var dr = table.NewRow();
            foreach (var kv in values)
                dr[kv.Key] = kv.Value ?? DBNull.Value;
            table.Rows.Add(dr);
        }
        // With no rows the table has no columns, and the grid shows nothing.
        return CreateGridFromTable(table, maxRows);
    }

    public static DataGridView CreateGridFromTable(DataTable table, int maxRows = 10000)
    {
        if (table.Rows.Count > maxRows)
        {
            // Clone copies only the schema, so the first maxRows rows are imported into an empty
            // copy.
            var trimmed = table.Clone();
            foreach (DataRow r in table.Rows.Cast<DataRow>().Take(maxRows))
                trimmed.ImportRow(r);
            table = trimmed;
        }

        var grid = new DataGridView();
        AppTheme.StyleGrid(grid);
        grid.ScrollBars = ScrollBars.Both;
        grid.DataSource = table;
        // The columns exist only after binding, so formatting waits for DataBindingComplete;
        // 1234.5 in a decimal column shows as 1,234.50 in an en-US culture.
        grid.DataBindingComplete += (s, e) =>
        {
            foreach (DataGridViewColumn c in grid.Columns)
            {
                var t = table.Columns[c.DataPropertyName]?.DataType;
                if (t == typeof(decimal) || t == typeof(double) || t == typeof(float))
                {
                    c.DefaultCellStyle.Format = "N2";
                    c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                }
                else if (t == typeof(int) || t == typeof(long) || t == typeof(short))
                {
                    c.DefaultCellStyle.Format = "N0";
                    c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                }
            }
        };
        return grid;
    }

    /// <summary>The column type of the first row's value (object when it is null).</summary>
    private static Type ColumnType(IDictionary<string, object> values, string key) =>
        values[key]?.GetType() ?? typeof(object);
}
