/*
 * Loads material items from a SQL Server database and turns them into the grouped list the grid
 * shows. LoadAsync opens a connection, and QueryRawAsync checks INFORMATION_SCHEMA to learn which
 * tables and columns exist, then builds one SELECT that adapts to them. The result is kept in
 * _raw. BuildRows then applies the section, category, search and price filters to _raw and writes
 * _rows, in which each section header is followed by its items. Filter changes can rerun BuildRows
 * without another query, since _raw holds the full result.
 */
using LordeNix.Data;
using LordeNix.Helpers;
using Dapper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace LordeNix.Views
{
    // ════════════════════════════════════════════════════════════════════
    //  MaterialsView
    // ════════════════════════════════════════════════════════════════════
    public partial class MaterialsView : BaseView
    {
        // ── State ──────────────────────────────────────────────────────
        private DataGridView _grid;
        private TextBox _searchBox;
        private Label _countLabel;
        private Panel _hostPanel;
        /// <summary>
        /// Holds the unfiltered query result; every filter pass in BuildRows starts from it.
        /// </summary>
        private System.Data.DataTable _raw = new System.Data.DataTable();
        /// <summary>
        /// Indexed like the grid rows, with each section header followed by its items;
        /// OnCellValueNeeded reads this list directly.
        /// </summary>
        private List<MatRow> _rows = new List<MatRow>();
        // ── Scrape panel state ───────────────────────────────────────
        private Panel _scrapePanel;
        private bool _scrapeCancelled;
        private Label _scanLblCurrent, _scanLblSub;
        private ProgressBar _scanBar;
        private Button _scanBtnStop;

        private List<ScrapeResult> _scrapeResults = new List<ScrapeResult>();
        /// <summary>
        /// An item counts as stale when DaysOld returns more than this many days.
        /// </summary>
        private int _staleAgeDays = 180;
        /// <summary>
        /// BuildRows acts on 'No Price', 'Has Price' and 'Stale'; any other value, such as 'All',
        /// leaves the items unfiltered.
        /// </summary>
        private string _priceFilter = "All";
        private readonly List<Button> _filterBtns = new List<Button>();
        private ComboBox _cmbSection, _cmbCostCode;
        /// <summary>
        /// Applied after _priceFilter. Combined with 'No Price' it leaves no items, and combined
        /// with 'Has Price' it changes nothing.
        /// </summary>
        private bool _hideNoPrice = false;
        private List<FbmProduct> _fbmCatalog = null;
        private bool _gatorDiagDone = false;
        // ══════════════════════════════════════════════════════════════════
        public MaterialsView(DatabaseConnection db) : base(db) { }

        public override async Task LoadAsync(Panel panel)
        {
            // The panel is kept so the scrape Save handler can reload the view into it.
            _hostPanel = panel;
            // Cleared before the first await, so the old content is gone while the query runs.
            panel.Controls.Clear();
            try
            {
                using var conn = await _db.OpenConnectionAsync();
                _raw = await QueryRawAsync(conn);
                // BuildRows runs before BuildUI. On the first load _grid and _countLabel are still
                // null, so its UpdateGrid and UpdateCount calls return early. On a reload the
                // filter controls of the previous UI are still referenced, so their selections
                // shape the new rows.
                BuildRows();

                panel.SuspendLayout();
                panel.Controls.Clear();
                BuildUI(panel);
                panel.ResumeLayout(true);
            }
            catch (System.Exception ex)
            {
                // Any failure in connecting, querying or building replaces the panel contents with
                // an error message.
                panel.Controls.Clear();
                panel.Controls.Add(ViewHelper.CreateError("Materials error:\n" + ex.Message));
            }
        }

        // ══════════════════════════════════════════════════════════════════
        //  DATABASE QUERY
        // ══════════════════════════════════════════════════════════════════
        private async Task<System.Data.DataTable> QueryRawAsync(System.Data.IDbConnection conn)
        {
            // The dbo table names, compared without case, decide which joins and columns the query
            // may use.
            var tables = (await conn.QueryAsync<string>(
                "SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA='dbo'"))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            var miCols = tables.Contains("MasterItem")
                ? await GetColumnsAsync(conn, "MasterItem")
                : new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // With no MasterItem table, or one with no columns, this returns an empty table with
            // the expected column names, so BuildRows yields no rows instead of failing.
            if (miCols.Count == 0)
                return new System.Data.DataTable
                {
                    Columns = {
                        "ItemCode","SectionCode","SectionName","Description",
                        "Category","Manufacturer","UomStr","Price","PricePer",
                        "LastChanged","EstUid"
                    }
                };

            // ── Section lookup ─────────────────────────────────────────
            string secCodeSel = "CAST('' AS nvarchar(20))";
            string secNameSel = "CAST('' AS nvarchar(200))";
            string secJoin = "";
            // The section join is used only when MasterItem has SectionUid and a code column is
            // found. A name column alone is not enough, and without one the name stays an empty
            // string.
            if (tables.Contains("MasterFormatSection") && miCols.Contains("SectionUid"))
            {
                var sc = await GetColumnsAsync(conn, "MasterFormatSection");
                // SectionCode is preferred over Code, and Name over SectionName.
                string sCode = sc.Contains("SectionCode") ? "SectionCode" : sc.Contains("Code") ? "Code" : null;
                string sName = sc.Contains("Name") ? "Name" : sc.Contains("SectionName") ? "SectionName" : null;
                if (sCode != null)
                {
                    secCodeSel = $"ISNULL(mfs.[{sCode}],'')";
                    secNameSel = sName != null ? $"ISNULL(mfs.[{sName}],'')" : secNameSel;
                    secJoin = "LEFT JOIN dbo.MasterFormatSection mfs ON mfs.Uid=mi.SectionUid";
                }
            }

            // ── Category lookup ────────────────────────────────────────
            string catSel = "CAST('' AS nvarchar(200))";
            string catJoin = "";
            if (tables.Contains("MasterItemCategory") && miCols.Contains("ItemCategoryUid"))
            {
                var ic = await GetColumnsAsync(conn, "MasterItemCategory");
                // Tries Name, then CategoryName, then the first column whose name contains 'Name'
                // in any case; with none of these, Category stays empty.
                string icName = ic.Contains("Name") ? "Name" : ic.Contains("CategoryName") ? "CategoryName"
                              : ic.FirstOrDefault(c => c.Contains("Name", StringComparison.OrdinalIgnoreCase));
                if (icName != null)
                {
                    catSel = $"ISNULL(mic.[{icName}],'')";
                    catJoin = "LEFT JOIN dbo.MasterItemCategory mic ON mic.Uid=mi.ItemCategoryUid";
                }
            }

            // ── Manufacturer lookup ────────────────────────────────────
            string mfgSel = "CAST('' AS nvarchar(200))";
            string mfgJoin = "";
            if (tables.Contains("MasterItemManufacturer") && miCols.Contains("ItemManufacturerUid"))
            {
                var im = await GetColumnsAsync(conn, "MasterItemManufacturer");
                // Uses the same column choice as the category lookup.
                string imName = im.Contains("Name") ? "Name" : im.Contains("ManufacturerName") ? "ManufacturerName"
                              : im.FirstOrDefault(c => c.Contains("Name", StringComparison.OrdinalIgnoreCase));
                if (imName != null)
                {
                    mfgSel = $"ISNULL(mim.[{imName}],'')";
                    mfgJoin = "LEFT JOIN dbo.MasterItemManufacturer mim ON mim.Uid=mi.ItemManufacturerUid";
                }
            }

            // ── Price: MasterItemMaterialRow is the primary price source ───
            //
            // Row link : MasterItem.MaterialRowUid → MasterItemMaterialRow.Uid  (most recent)
            // Back-link: MasterItemMaterialRow.<parent> → MasterItem.Uid       (most recent)
            // Fallback : MasterItem.MaterialPrice
            //
            // We pick the join based on which link column actually exists.

            string miLastChanged = miCols.Contains("LastChanged") ? "mi.LastChanged"
                                 : miCols.Contains("ModifiedDate") ? "mi.ModifiedDate"
                                 : miCols.Contains("UpdatedDate") ? "mi.UpdatedDate" : "NULL";
            // The item's own date comes from the first of LastChanged, ModifiedDate or UpdatedDate
            // that exists, otherwise NULL; its own price comes from MaterialPrice, otherwise 0.
            string miMatPrice = miCols.Contains("MaterialPrice") ? "mi.MaterialPrice" : "0";

            // Defaults — overridden below if a material-row join can be built
            string estUidSel = miCols.Contains("MaterialRowUid") ? "mi.MaterialRowUid" : "NULL";
            // These defaults use the item's own price and date; the OUTER APPLY below replaces
            // them only when it can be built.
            string priceSel = $"CAST(ISNULL({miMatPrice},0) AS decimal(18,4))";
            string editSel = miLastChanged;
            string mimrJoin = "";

            if (tables.Contains("MasterItemMaterialRow"))
            {
                var mc = await GetColumnsAsync(conn, "MasterItemMaterialRow");

                // Candidates are tried in list order, so a table with both Price and Cost uses
                // Price.
                string priceCol = new[] {
                    "Price","UnitPrice","ListPrice","MatPrice","MaterialPrice","Amount","Cost"
                }.FirstOrDefault(c => mc.Contains(c));

                string dateCol = new[] {
                    "EditDate","ModifiedDate","UpdatedDate",
                    "LastChanged","LastModified","DateModified"
                }.FirstOrDefault(c => mc.Contains(c));

                // Detect which parent-link column exists
                string parentCol =
                    new[] { "MasterItemUid", "ItemUid", "MasterItemId", "ItemId", "ParentUid" }
                    .FirstOrDefault(c => mc.Contains(c))
                    ?? mc.FirstOrDefault(c =>
                        c.EndsWith("ItemUid", StringComparison.OrdinalIgnoreCase) ||
                        c.EndsWith("ItemId", StringComparison.OrdinalIgnoreCase));

                // No material-row join is built without a recognised price column. The parent link
                // is taken from a fixed list first, then from any column ending in ItemUid or
                // ItemId.
                if (priceCol != null)
                {
                    bool hasMRU = miCols.Contains("MaterialRowUid");
                    bool hasParent = parentCol != null;

                    // With no date column the rows are ordered by (SELECT NULL), so which
                    // positive-price row TOP 1 picks is not defined.
                    string dOrder = dateCol != null ? $"[{dateCol}] DESC" : "(SELECT NULL)";
                    // dSel names the placeholder column D, so the first UNION branch has a named
                    // column when no date column exists; SQL Server requires every column of a
                    // derived table to have a name.
                    string dSel = dateCol ?? "D";

                    // Both links are merged with UNION ALL and the newest positive-price row from
                    // either one wins. For example, a directly linked row dated earlier loses to a
                    // child row dated later.
                    if (hasMRU && hasParent)
                    {
                        // Both the explicit row link and the parent back-link
                        mimrJoin = $@"OUTER APPLY (
                        SELECT TOP 1 _u.Uid AS _Uid, _u.[{priceCol}] AS _P, {(dateCol != null ? "_u.[" + dateCol + "]" : "NULL")} AS _D
                        FROM (
                            SELECT Uid, [{priceCol}], {(dateCol != null ? "[" + dateCol + "]" : "NULL AS [" + dSel + "]")}
                            FROM dbo.MasterItemMaterialRow WHERE Uid = mi.MaterialRowUid
                            UNION ALL
                            SELECT Uid, [{priceCol}], {(dateCol != null ? "[" + dateCol + "]" : "NULL")}
                            FROM dbo.MasterItemMaterialRow WHERE [{parentCol}] = mi.Uid
                        ) _u
                        WHERE _u.[{priceCol}] > 0
                        ORDER BY {dOrder}
                    ) mimr";
                    }
                    else if (hasMRU)
                    {
                        // Only MaterialRowUid link
                        mimrJoin = $@"OUTER APPLY (
                        SELECT TOP 1 Uid AS _Uid, [{priceCol}] AS _P, {(dateCol != null ? "[" + dateCol + "]" : "NULL")} AS _D
                        FROM dbo.MasterItemMaterialRow
                        WHERE Uid = mi.MaterialRowUid AND [{priceCol}] > 0
                        ORDER BY {dOrder}
                    ) mimr";
                    }
                    else if (hasParent)
                    {
                        // Only parent back-link
                        mimrJoin = $@"OUTER APPLY (
                        SELECT TOP 1 Uid AS _Uid, [{priceCol}] AS _P, {(dateCol != null ? "[" + dateCol + "]" : "NULL")} AS _D
                        FROM dbo.MasterItemMaterialRow
                        WHERE [{parentCol}] = mi.Uid AND [{priceCol}] > 0
                        ORDER BY {dOrder}
                    ) mimr";
                    }
                    // If neither link col found, mimrJoin stays "" and we use MaterialPrice fallback

                    if (mimrJoin.Length > 0)
                    {
                        // OUTER APPLY yields NULLs when no row has a positive price, so the price
                        // falls back to MaterialPrice and then to 0. For example, an item with
                        // only zero-priced material rows and MaterialPrice 12.5 gets 12.5000.
                        priceSel = $"CAST(ISNULL(mimr._P, ISNULL({miMatPrice},0)) AS decimal(18,4))";
                        // The material row's date is used when present; otherwise the item's own
                        // date is used.
                        editSel = dateCol != null ? $"ISNULL(mimr._D, {miLastChanged})" : miLastChanged;
                        // EstUid is the chosen material row's Uid. With the direct link it falls
                        // back to MaterialRowUid when no row qualified.
                        estUidSel = hasMRU ? "ISNULL(mimr._Uid, mi.MaterialRowUid)" : "mimr._Uid";
                    }
                }
            }

            // ── UOM name ───────────────────────────────────────────────
            string uomSel = @"CASE mi.UOM
            WHEN 1  THEN 'LF'
            WHEN 2  THEN 'SF'
            WHEN 3  THEN 'SY'
            WHEN 4  THEN 'EA'
            WHEN 5  THEN 'Package'
            WHEN 6  THEN 'Mix'
            WHEN 7  THEN 'Piece'
            WHEN 8  THEN 'CF'
            WHEN 9  THEN 'CY'
            WHEN 10 THEN 'MSF'
            ELSE CAST(mi.UOM AS nvarchar(20)) END";

            // ── Per qty label ──────────────────────────────────────────
            string perSel = miCols.Contains("MaterialPriceBy")
                ? @"CASE mi.MaterialPriceBy
                WHEN 0 THEN ''
                WHEN 1 THEN '/ 1'
                WHEN 2 THEN '/ 100'
                WHEN 3 THEN '/ 1000'
                ELSE '' END"
                : "CAST('' AS nvarchar(20))";

            // Rows with an empty or NULL Code are left out, and the result is ordered by section
            // code, then item code. Each join piece is empty when its lookup was not found, which
            // leaves the matching column as an empty string or NULL.
            var sql = $@"
SELECT
    ISNULL(mi.Code,'')                AS ItemCode,
    {secCodeSel}                       AS SectionCode,
    {secNameSel}                       AS SectionName,
    ISNULL(mi.Description,'')          AS Description,
    {catSel}                           AS Category,
    {mfgSel}                           AS Manufacturer,
    {uomSel}                           AS UomStr,
    {priceSel}                         AS Price,
    {perSel}                       AS PricePer,
    CAST({editSel} AS datetime)        AS LastChanged,
    {estUidSel}                        AS EstUid
FROM dbo.MasterItem mi
{secJoin}
{catJoin}
{mfgJoin}
{mimrJoin}
WHERE ISNULL(mi.Code,'') <> ''
ORDER BY SectionCode, ItemCode";

            var dt = new System.Data.DataTable();
            using var reader = await conn.ExecuteReaderAsync(sql);
            // Load reads the whole result into the table before the reader is disposed at the end
            // of the method.
            dt.Load(reader);
            return dt;
        }

        private void BuildRows()
        {
            // A missing combo or empty selection falls back to the 'All' text, which turns that
            // filter off.
            var secFilter = _cmbSection?.SelectedItem?.ToString() ?? "All Sections";
            var ccFilter = _cmbCostCode?.SelectedItem?.ToString() ?? "All Categories";
            var search = _searchBox?.Text.Trim() ?? "";

            var all = _raw.Rows.Cast<System.Data.DataRow>()
                .Select(r =>
                {
                    // CostCode and Category are both filled from the Category column, so the cost
                    // code combo filters by category. Qty is 1 and Total equals Price, so a
                    // section total is the sum of its item prices.
                    decimal price = Dec(r, "Price");
                    return new MatRow
                    {
                        Kind = RowKind.Item,
                        ItemCode = Str(r, "ItemCode"),
                        Section = Str(r, "SectionCode"),
                        Description = Str(r, "Description"),
                        CostCode = Str(r, "Category"),
                        Category = Str(r, "Category"),
                        Manufacturer = Str(r, "Manufacturer"),
                        UomStr = Str(r, "UomStr"),
                        PricePer = Str(r, "PricePer"),
                        Price = price,
                        Qty = 1,
                        Total = price,
                        LastChanged = r.IsNull("LastChanged")
                                           ? (DateTime?)null
                                           : Convert.ToDateTime(r["LastChanged"]),
                        EstUid = r.IsNull("EstUid") ? null : r["EstUid"],
                        IsStale = DaysOld(r) > _staleAgeDays,
                        NoPrice = price == 0m,
                    };
                }).ToList();

            // Section filter
            if (!string.IsNullOrEmpty(secFilter) && secFilter != "All Sections")
                all = all.Where(x => x.Section.Equals(secFilter,
                    StringComparison.OrdinalIgnoreCase)).ToList();

            // Cost code filter
            if (!string.IsNullOrEmpty(ccFilter) && ccFilter != "All Categories")
                all = all.Where(x => x.CostCode.Equals(ccFilter,
                    StringComparison.OrdinalIgnoreCase)).ToList();

            // Search
            if (!string.IsNullOrEmpty(search))
                all = all.Where(x =>
                    x.ItemCode.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                    x.Description.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                    x.CostCode.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                    x.Section.Contains(search, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(x => x.ItemCode.StartsWith(search,
                    StringComparison.OrdinalIgnoreCase))
                .ThenBy(x => x.ItemCode)
                .ThenBy(x => x.Description)
                .ToList();

            // Price filter from chips
            if (_priceFilter == "No Price") all = all.Where(x => x.NoPrice).ToList();
            // The filters run in order: section, category, search, price chip, then the hide
            // toggle, each working on the output of the one before.
            if (_priceFilter == "Has Price") all = all.Where(x => !x.NoPrice).ToList();
            if (_priceFilter == "Stale") all = all.Where(x => x.IsStale).ToList();


            // Hide No Price rows if toggle is active
            if (_hideNoPrice)
                all = all.Where(x => !x.NoPrice).ToList();

            // Build grouped rows: Section header + item rows
            _rows = new List<MatRow>();
            // GroupBy keeps the items' existing order inside each group, so during a search the
            // items whose code starts with the search text stay first in their section; searching
            // '12' puts '1200' before 'A12'. Sections are sorted by code with the default string
            // comparer, so an empty code sorts first.
            foreach (var secGrp in all.GroupBy(x => x.Section)
                                      .OrderBy(g => g.Key))
            {
                decimal secTotal = secGrp.Sum(x => x.Total);
                _rows.Add(new MatRow
                {
                    Kind = RowKind.SectionHeader,
                    Section = secGrp.Key,
                    Description = secGrp.Key,
                    SectionTotal = secTotal,
                });
                // Without a search, items are sorted by code and then description; with one, the
                // order from the search step is kept.
                _rows.AddRange(string.IsNullOrEmpty(search) ? secGrp.OrderBy(x => x.ItemCode)
                                     .ThenBy(x => x.Description) : secGrp);
            }

            UpdateGrid();
            // Counts only item rows, not section headers.
            UpdateCount(all.Count);
        }

    }
}
