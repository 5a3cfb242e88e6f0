using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using Dapper;
using LordeNix.Data;
using LordeNix.Theme;

namespace LordeNix.Views
{
    public partial class MaterialsView : BaseView
    {
        // ── Grid rows: a section header followed by its items ──
        internal enum RowKind { Item, SectionHeader }

        /// <summary>
        /// Grid rows map to this list by index, so a grid row's Index selects its MatRow. After a
        /// successful write, SavePriceAsync updates Price, Total, LastChanged and the flags here in
        /// place.
        /// </summary>
        internal sealed class MatRow
        {
            public RowKind   Kind;
            public string    ItemCode = "", Section = "", Description = "", CostCode = "";
            public string    Category = "", Manufacturer = "", UomStr = "", PricePer = "";
            public decimal   Price, Qty, Total, SectionTotal;
            public DateTime? LastChanged;
            public object    EstUid;          // MasterItemMaterialRow.Uid the price is written to
            public bool      IsStale, NoPrice;
        }

        // ── One vendor lookup / import result for a row ──
        // Price is in the row's own unit; VendorPrice is what the vendor quoted before conversion.
        internal sealed record ScrapeResult(MatRow Target, string Sku, decimal Price, string Confidence, bool CanSave,
                                           decimal VendorPrice = 0m, string ConvLabel = "", string SourceUrl = "");

        // ── Vendor sites ──
        // EVTAVAN_MYFBM_URL / EVTAVAN_GATORGYPSUM_URL point the lookups at another address (e.g. a local copy).
        private static string FbmBaseUrl =>
            (Environment.GetEnvironmentVariable("EVTAVAN_MYFBM_URL") ?? "https://www.myfbm.com").TrimEnd('/');
        private static string GatorBaseUrl =>
            (Environment.GetEnvironmentVariable("EVTAVAN_GATORGYPSUM_URL") ?? "https://www.gatorgypsum.com").TrimEnd('/');

        /// <summary>
        /// One client is shared by every vendor request. A request running past 20 seconds throws,
        /// and the lookup methods turn that into no result.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

        // Stock lengths (feet) an item code may carry as a "-NN" suffix, e.g. "XSFNP18084-16".
        private static readonly HashSet<string> _stdLengths =
            new HashSet<string> { "08", "09", "10", "12", "14", "16", "18", "20", "22", "24" };

        // ── DataRow readers ──
        private static string Str(DataRow r, string col) =>
            r.Table.Columns.Contains(col) && !r.IsNull(col) ? r[col].ToString() : "";

        /// <summary>
        /// A missing column or a null value reads as 0; a value that is not numeric makes
        /// Convert.ToDecimal throw.
        /// </summary>
        private static decimal Dec(DataRow r, string col) =>
            r.Table.Columns.Contains(col) && !r.IsNull(col) ? Convert.ToDecimal(r[col]) : 0m;

        // Days since the price last changed; a price with no date counts as old.
        private static int DaysOld(DataRow r) =>
            r.IsNull("LastChanged") ? int.MaxValue : (int)(DateTime.Today - Convert.ToDateTime(r["LastChanged"]).Date).TotalDays;

        /// <summary>
        /// Column names compare without regard to case, and only tables in the dbo schema are
        /// looked at.
        /// </summary>
        private static async Task<HashSet<string>> GetColumnsAsync(IDbConnection conn, string table) =>
            (await conn.QueryAsync<string>(
                "SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA='dbo' AND TABLE_NAME=@t",
                new { t = table }))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // ── Toolbar button filled with a colour ──
        private static Button MkBtn(string text, Color color, int width)
        {
            var b = AppTheme.MakeButton(text, false, width, false, 28);
            b.BackColor = color;
            b.ForeColor = Color.White;
            b.FlatAppearance.BorderColor = color;
            // The hover shade is the fill colour darkened by 10%.
            b.FlatAppearance.MouseOverBackColor = ControlPaint.Dark(color, 0.1f);
            return b;
        }

        private void StyCol(string name, string header, int fillWeight, DataGridViewContentAlignment align, int minWidth,
                            Color? bg = null, Color? fg = null)
        {
            // Programmatic sort mode means a header click does not reorder rows by itself; the
            // sort has to be done in code.
            var c = new DataGridViewTextBoxColumn
            {
                Name = name, HeaderText = header, FillWeight = fillWeight, MinimumWidth = minWidth,
                SortMode = DataGridViewColumnSortMode.Programmatic
            };
            c.DefaultCellStyle.Alignment = align;
            c.HeaderCell.Style.Alignment = align;
            if (bg.HasValue) c.DefaultCellStyle.BackColor = bg.Value;
            if (fg.HasValue) c.DefaultCellStyle.ForeColor = fg.Value;
            _grid.Columns.Add(c);
        }

        // "Per" column: the price-by quantity, else the unit of measure.
        private static string PerLabel(MatRow r) =>
            r.PricePer.Length > 0 ? r.PricePer : r.UomStr.Length > 0 ? "/ " + r.UomStr : "";

        private void RefreshFilterBtnStyles()
        {
            // Tag holds the filter key, so only buttons whose Tag equals _priceFilter show as
            // active.
            foreach (var b in _filterBtns)
                MaterialAlertsView.SetFilterBtn(b, (string)b.Tag == _priceFilter);
        }

        // The stale-after days changed: the statistics panel counts stale prices with it.
        private void UpdateScrapeStatus() => BuildStatsSidebar();

        // Double-click on an item: the prices its material code carried in bids, newest first.
        private async void ShowPriceHistory()
        {
            // _rows is indexed by grid row position, so no current row, or one past its end, does
            // nothing.
            if (_grid?.CurrentRow == null || _grid.CurrentRow.Index >= _rows.Count) return;
            var row = _rows[_grid.CurrentRow.Index];
            if (row.Kind != RowKind.Item) return;
            try
            {
                using var conn = await _db.OpenConnectionAsync();
                // At most 20 history lines, in the order the query returns them, with prices shown
                // to four decimals.
                var hist = (await conn.QueryAsync(SqlQueries.MaterialPriceHistory, new { materialId = row.ItemCode }))
                    .Take(20)
                    .Select(h => $"{(DateTime?)h.Date:MM/dd/yyyy}   {(decimal)h.Price,12:N4}   {h.Project}")
                    .ToList();
                EvtavanDialog.Show(hist.Count == 0 ? "No bid has used this material." : string.Join("\n", hist),
                    "Price History - " + row.ItemCode, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex) { EvtavanDialog.Show("Error:\n" + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }
    }
}
