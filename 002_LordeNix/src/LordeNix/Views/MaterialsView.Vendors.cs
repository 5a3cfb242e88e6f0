/*
 * Lets the user set one material's price by hand and save it to the database. It also builds a
 * list of suggested prices for materials that have no price or a stale price, either by parsing a
 * vendor price file or by searching a vendor website for each material. Imports and scrapes share
 * _scrapeResults and _scrapeCancelled. Each run clears the list, opens the scan panel with
 * BuildScanPhase, reports progress through UpdateScanProgress, and hands the list to
 * ShowScrapeResults, or to BuildStatsSidebar when an import fails. ConvertVendorPriceToSystem
 * turns a vendor's each price into the row's own unit. The FBM import keeps its parsed catalog in
 * _fbmCatalog, and the FBM scrape falls back to that catalog.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using LordeNix.Theme;
using Dapper;
using Microsoft.Data.SqlClient;
using ClosedXML.Excel;

namespace LordeNix.Views
{
    /// <summary>
    /// Materials Database view.
    /// </summary>
    public partial class MaterialsView : BaseView
    {
        /// <summary>
        /// Uses the grid's current row index directly as an index into _rows, so the two lists must
        /// stay aligned. Section headers are ignored. The database write happens only when the
        /// dialog returns OK and the text parses as a decimal.
        /// </summary>
        private async Task HandlePriceEditAsync()
        {
            if (_grid?.CurrentRow == null) return;
            int idx = _grid.CurrentRow.Index;
            // Guards against the grid showing more rows than _rows holds.
            if (idx < 0 || idx >= _rows.Count) return;
            var row = _rows[idx];
            if (row.Kind == RowKind.SectionHeader) return;
            try
            {
                using var dlg = new Form
                {
                    Text = "Update Price", Size = new Size(400, 240),
                    FormBorderStyle = FormBorderStyle.FixedDialog,
                    StartPosition = FormStartPosition.CenterParent,
                    MaximizeBox = false,
                    BackColor = AppTheme.BgCard
                };

                // The title bar is drawn by hand in Paint, showing the item code in bold with the
                // description under it.
                var titleBar = new Panel { Dock = DockStyle.Top, Height = 50,
                    BackColor = AppTheme.IsDark ? Color.FromArgb(20,36,66) : AppTheme.BgCard };
                titleBar.Paint += (s, e) => {
                    var g = e.Graphics;
                    if (g == null) return;
                    var ff = AppTheme.GridFont.FontFamily ?? SystemFonts.DefaultFont.FontFamily;
                    Color titleCol = AppTheme.IsDark ? AppTheme.TextDark : AppTheme.TextDark;
                    Color subCol   = AppTheme.IsDark ? AppTheme.TextMedium : AppTheme.TextMedium;
                    // The bold font and both brushes are created on every paint and disposed in
                    // finally. f2 is a shared theme font, so it is not disposed.
                    var f  = new Font(ff, 10f, FontStyle.Bold);
                    var f2 = AppTheme.SmallFont ?? SystemFonts.SmallCaptionFont;
                    var b  = new SolidBrush(titleCol);
                    var b2 = new SolidBrush(subCol);
                    try {
                        g.DrawString(row.ItemCode,   f, b,  new PointF(14, 7));
                        g.DrawString(row.Description, f2, b2, new PointF(14, 29));
                    }
                    finally { f.Dispose(); b.Dispose(); b2.Dispose(); }
                };

                var tlp = new TableLayoutPanel
                {
                    Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3,
                    Padding = new Padding(14, 10, 14, 4),
                    BackColor = AppTheme.BgCard
                };
                // Two columns split 38/62. The first two rows are fixed at 30 and 40 pixels, and
                // the third row takes the remaining height for the hint.
                tlp.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 38));
                tlp.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 62));
                tlp.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
                tlp.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
                tlp.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

                tlp.Controls.Add(new Label {
                    Text = "Current Price:", Dock = DockStyle.Fill,
                    Font = AppTheme.SmallFont, ForeColor = AppTheme.TextMedium,
                    TextAlign = ContentAlignment.MiddleLeft
                }, 0, 0);
                // A zero price shows as grey italic "No price set". Any other price uses N4, so
                // 12.5 shows as 12.5000.
                tlp.Controls.Add(new Label {
                    Text = row.Price == 0 ? "No price set" : row.Price.ToString("N4"),
                    Dock = DockStyle.Fill,
                    Font = new Font(AppTheme.GridFont.FontFamily, 9, row.Price == 0 ? FontStyle.Italic : FontStyle.Regular),
                    ForeColor = row.Price == 0 ? Color.FromArgb(155,155,165) : AppTheme.TextDark,
                    TextAlign = ContentAlignment.MiddleLeft
                }, 1, 0);

                tlp.Controls.Add(new Label {
                    Text = "New Price:", Dock = DockStyle.Fill,
                    Font = AppTheme.SmallFont, ForeColor = AppTheme.TextMedium,
                    TextAlign = ContentAlignment.MiddleLeft
                }, 0, 1);
                // Prefilled with "0.####", so 12.5 appears as "12.5" with no trailing zeros. A
                // zero price leaves the box empty.
                var txt = new TextBox {
                    Dock = DockStyle.Fill, Font = new Font(AppTheme.GridFont.FontFamily, 10),
                    Text = row.Price == 0 ? "" : row.Price.ToString("0.####"),
                    Margin = new Padding(0, 4, 0, 4),
                    BackColor = AppTheme.InputBg, ForeColor = AppTheme.TextDark,
                    BorderStyle = BorderStyle.FixedSingle
                };
                tlp.Controls.Add(txt, 1, 1);

                var hint = new Label {
                    Text = "Tip: Accepts $1,234.56 format.",
                    ForeColor = AppTheme.TextLight, Dock = DockStyle.Fill,
                    Font = AppTheme.SmallFont, Padding = new Padding(0, 4, 0, 0)
                };
                tlp.SetColumnSpan(hint, 2); tlp.Controls.Add(hint, 0, 2);

                var bPanel = new Panel { Dock = DockStyle.Bottom, Height = 44,
                    BackColor = AppTheme.BgCard, Padding = new Padding(12, 8, 12, 8) };
                var btnOK   = MkBtn("✔  Save Price", AppTheme.Blue, 110);
                var btnCanc = MkBtn("Cancel", Color.FromArgb(65,80,108), 76);
                btnOK.DialogResult   = DialogResult.OK;   btnOK.Height   = 28; btnOK.Dock   = DockStyle.Right;
                btnCanc.DialogResult = DialogResult.Cancel; btnCanc.Height = 28; btnCanc.Dock = DockStyle.Right;
                bPanel.Controls.Add(btnOK); bPanel.Controls.Add(btnCanc);

                // The Fill table is added before the Top and Bottom panels, so under WinForms
                // docking order the title bar and button bar take their edges first and the table
                // fills the space between them.
                dlg.Controls.Add(tlp); dlg.Controls.Add(titleBar); dlg.Controls.Add(bPanel);
                // Enter triggers Save and Esc triggers Cancel.
                dlg.AcceptButton = btnOK; dlg.CancelButton = btnCanc;

                txt.Focus(); txt.SelectAll();
                if (dlg.ShowDialog() != DialogResult.OK) return;

                // Dollar signs and commas are stripped, so "$1,234.56" becomes "1234.56" and
                // parses as 1234.56. Empty or unparsable text closes without saving and without a
                // message.
                string raw = txt.Text.Trim().Replace("$","").Replace(",","");
                if (string.IsNullOrEmpty(raw) || !decimal.TryParse(raw, out decimal newPrice)) return;

                // Both UPDATE statements match on EstUid, so a row without one cannot be saved.
                if (row.EstUid is null) { EvtavanDialog.Show("Cannot update - no UID for this item.", "Update Failed", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                using var conn = await _db.OpenConnectionAsync();
                // Tries the material-row table first. ExecuteAsync returns the number of affected
                // rows, so zero means no row had this Uid, and the same uid is then tried against
                // MasterItem.MaterialRowUid.
                int updated = await conn.ExecuteAsync(
                    "UPDATE dbo.MasterItemMaterialRow SET Price=@p, EditDate=GETDATE() WHERE Uid=@uid",
                    new { p = newPrice, uid = row.EstUid });
                if (updated == 0)
                    updated = await conn.ExecuteAsync(
                        "UPDATE dbo.MasterItem SET MaterialPrice=@p, LastChanged=GETDATE() WHERE MaterialRowUid=@uid",
                        new { p = newPrice, uid = row.EstUid });

                if (updated > 0)
                {
                    // Updates the in-memory row to match the database instead of reloading it. For
                    // example, price 2.5 with Qty 40 gives Total 100. A new price of 0 marks the
                    // row NoPrice again, and the edit clears the stale flag.
                    row.Price = newPrice; row.Total = newPrice * row.Qty;
                    row.LastChanged = DateTime.Today; row.NoPrice = newPrice == 0m; row.IsStale = false;
                    // The section header is the first header with the same Section. Its total is
                    // the sum of every Item row in that section, including the one just changed.
                    var sec = _rows.FirstOrDefault(r => r.Kind == RowKind.SectionHeader && r.Section == row.Section);
                    if (sec != null) sec.SectionTotal = _rows.Where(r => r.Kind == RowKind.Item && r.Section == row.Section).Sum(r => r.Total);
                    _grid?.InvalidateRow(idx);
                    // Runs only after a successful update. It refreshes the underlying data and
                    // rebuilds the sidebar statistics.
                    await RefreshRawAsync(); BuildStatsSidebar();
                }
            }
            catch (Exception ex) { EvtavanDialog.Show("Error:\n" + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        // ── FBM Price List File Import ───────────────────────────────────────
        //
        // Reads a CSV or Excel price list and matches each row against the
        // no-price and stale materials using the same SKU / name matcher the
        // FBM scraper uses (FindBestFbmMatch).

        /// <summary>
        /// Import a pricelist file (CSV or Excel) and match against no-price and stale materials.
        /// Keeps the parsed catalog in _fbmCatalog so the scraper can fall back to it.
        /// </summary>
        private async Task ImportFbmPriceListAsync()
        {
            // Only the FBM import passes a hook, so only the FBM catalog outlives the import as
            // the scraper's fallback.
            await ImportPriceListCoreAsync(
                dialogTitle: "Import FBM Price List",
                vendorLabel: "FBM Import",
                onCatalogBuilt: cat => _fbmCatalog = cat);
        }

        /// <summary>
        /// The Gator import passes no hook, so its parsed catalog is used only for this one
        /// matching pass.
        /// </summary>
        private async Task ImportGatorPriceListAsync()
        {
            await ImportPriceListCoreAsync(
                dialogTitle: "Import GatorGypsum Price File",
                vendorLabel: "Gator Import");
        }

        /// <summary>
        /// Shared import engine. Call with a dialog title, a vendor label used in the
        /// scan and result titles, and an optional hook that receives the parsed catalog.
        /// </summary>
        private async Task ImportPriceListCoreAsync(
            string dialogTitle,
            string vendorLabel,
            Action<List<FbmProduct>>? onCatalogBuilt = null)
        {
            // Cancelling the file dialog returns before the existing results or the scan panel are
            // touched.
            using var dlg = new OpenFileDialog
            {
                Title  = dialogTitle,
                Filter = "Price list files|*.csv;*.txt;*.xlsx;*.xls|CSV files|*.csv;*.txt|Excel files|*.xlsx;*.xls|All files|*.*"
            };
            if (dlg.ShowDialog() != DialogResult.OK) return;

            string filePath = dlg.FileName;
            // Results are cleared and the cancel flag reset before the scan panel opens. The count
            // shown here still includes duplicate items, so the bar maximum is set again after
            // deduplication.
            _scrapeResults.Clear();
            _scrapeCancelled = false;
            BuildScanPhase(vendorLabel, _rows.Count(r => r.Kind == RowKind.Item && (r.NoPrice || r.IsStale)));

            UpdateScanProgress(0, 1, "Parsing file...",
                System.IO.Path.GetFileName(filePath));

            try
            {
                var catalog = ParseFbmPriceFile(filePath);
                // An empty catalog also covers a file with no price column or no header-plus-data
                // rows. The user is warned and the sidebar replaces the scan panel, with no
                // results shown.
                if (catalog.Count == 0)
                {
                    EvtavanDialog.Show(
                        "No products found in the file.\n\n" +
                        "Expected columns: SKU, MFG#, Item#, or Product Code + Price.\n" +
                        "Supported formats: CSV (.csv / .txt) and Excel (.xlsx / .xls).",
                        "Import Failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    BuildStatsSidebar();
                    return;
                }

                // The hook runs before matching, so _fbmCatalog is replaced even if matching later
                // throws.
                onCatalogBuilt?.Invoke(catalog);

                // Materials that repeat across sections with the same code and description are
                // matched once. The result refers to the first such row.
                var targets = _rows
                    .Where(r => r.Kind == RowKind.Item && (r.NoPrice || r.IsStale))
                    .DistinctBy(x => x.ItemCode + "|" + x.Description)
                    .ToList();

                if (_scanBar != null)
                {
                    // Math.Max keeps the bar maximum at 1 or more even when there are no targets.
                    _scanBar.Maximum = Math.Max(1, targets.Count);
                    _scanBar.Value   = 0;
                }

                UpdateScanProgress(0, targets.Count,
                    $"{catalog.Count} products loaded from file",
                    "Matching...");

                for (int i = 0; i < targets.Count; i++)
                {
                    var target = targets[i];
                    // Uses the item code, or the description if the code is empty. Labels over 26
                    // characters are cut to 24 plus "..", so a 30-character code shows as 26
                    // characters.
                    string label = target.ItemCode.Length > 0 ? target.ItemCode : target.Description;
                    if (label.Length > 26) label = label.Substring(0, 24) + "..";
                    UpdateScanProgress(i + 1, targets.Count, label);

                    // On a match, the file price is treated as an each price and converted to the
                    // row's unit. The result keeps the SKU, the converted price, the match type,
                    // the raw file price and the conversion text. Unmatched rows are recorded as
                    // unsuccessful "Not found".
                    var (best, matchType) = FindBestFbmMatch(target.ItemCode, target.Description, catalog);
                    if (best != null)
                    {
                        var (sysPrice, conversion) = ConvertVendorPriceToSystem(best.Price, target);
                        _scrapeResults.Add(new ScrapeResult(target, best.Sku, sysPrice, matchType, true, best.Price, conversion));
                    }
                    else
                    {
                        _scrapeResults.Add(new ScrapeResult(target, "", 0, "Not found", false));
                    }
                }
            }
            catch (Exception ex)
            {
                // Parse errors, including the wrapped workbook error, and matching errors end the
                // import without showing results.
                EvtavanDialog.Show("Import error:\n" + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                BuildStatsSidebar();
                return;
            }

            ShowScrapeResults(vendorLabel + " Import");
        }

        /// <summary>
        /// Parse a CSV or Excel price list into FbmProduct entries.
        /// </summary>
        private static List<FbmProduct> ParseFbmPriceFile(string path)
        {
            // Reads every row as a string array, takes the first row as headers, locates the
            // columns by header name, and returns one product per data row that has a positive
            // price and a code or manufacturer number.
            var result = new List<FbmProduct>();
            bool isXlsx = path.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase)
                       || path.EndsWith(".xls", StringComparison.OrdinalIgnoreCase);

            List<string[]> rows;

            // ".xls" is tested first. A ".xlsx" path does not end in ".xls", so it reaches the
            // ClosedXML branch. Anything else is read as CSV text.
            if (path.EndsWith(".xls", StringComparison.OrdinalIgnoreCase))
            {
                rows = new List<string[]>();
                using var stream = System.IO.File.OpenRead(path);
                using var reader = ExcelDataReader.ExcelReaderFactory.CreateBinaryReader(stream);
                while (reader.Read())
                {
                    // Reads rows with ExcelDataReader's binary reader, turning each cell into its
                    // string form. Rows whose cells are all empty are dropped.
                    var cells = Enumerable.Range(0, reader.FieldCount).Select(c => reader.GetValue(c)?.ToString()).ToArray();
                    if (cells.Any(c => !string.IsNullOrEmpty(c))) rows.Add(cells);
                }
            }
            else if (isXlsx)
            {
                try
                {
                    rows = new List<string[]>();
                    using var wb = new XLWorkbook(path);
                    var ws = wb.Worksheets.First();
                    // Every row array is as wide as the sheet's last used column, and cells that
                    // are not filled stay null. An empty sheet gives width 0 and zero-length rows.
                    int maxCol = ws.LastColumnUsed(XLCellsUsedOptions.AllContents)?.ColumnNumber() ?? 0;
                    foreach (var row in ws.RowsUsed(XLCellsUsedOptions.AllContents))
                    {
                        var cells = new string[maxCol];
                        foreach (var cell in row.CellsUsed())
                        {
                            int idx = cell.Address.ColumnNumber - 1;
                            if (idx < maxCol)
                                cells[idx] = cell.GetFormattedString();
                        }
                        rows.Add(cells);
                    }
                }
                catch (Exception ex) { throw new System.IO.InvalidDataException("The workbook could not be read: " + ex.Message, ex); }
            }
            else
            {
                // Each line is split on its own, so one record is one physical line. Blank lines
                // are dropped.
                var lines = System.IO.File.ReadAllLines(path);
                rows = new List<string[]>();
                foreach (var line in lines)
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    rows.Add(SplitCsv(line));
                }
            }

            // At least a header row and one data row are needed.
            if (rows.Count < 2) return result;

            // Headers are trimmed and upper-cased, and null headers become "", so comparisons with
            // the upper-case candidates work.
            var headers = rows[0].Select(h => h?.Trim().ToUpperInvariant() ?? "").ToArray();

            // Candidates are tried in order and matched as substrings. With headers DESCRIPTION,
            // PRICE and ITEM NUMBER, "ITEM" finds column 2 as the code. "PRICE" also matches "UNIT
            // PRICE", so the first header containing PRICE wins.
            int codeCol  = FindCol(headers, "SKU", "ITEM", "ITEM#", "ITEM NO", "ITEM NUMBER", "PRODUCT CODE", "CODE");
            int mfgCol   = FindCol(headers, "MFG", "MFG#", "MFG NO", "MANUFACTURER", "MANUF", "PART", "PART#", "PART NO");
            int nameCol  = FindCol(headers, "NAME", "DESCRIPTION", "PRODUCT", "PRODUCT NAME", "TITLE");
            int priceCol = FindCol(headers, "PRICE", "UNIT PRICE", "LIST PRICE", "NET PRICE", "SELL PRICE", "YOUR PRICE", "COST", "AMOUNT");

            // Without a price column nothing can be imported.
            if (priceCol < 0) return result;

            // When no code header is found, the first column is used as the code.
            if (codeCol < 0) codeCol = 0;

            for (int i = 1; i < rows.Count; i++)
            {
                var row = rows[i];
                // CSV rows can be shorter than the header. Rows that do not reach the price column
                // are skipped.
                if (row == null || row.Length <= priceCol) continue;

                string code = (codeCol < row.Length && codeCol >= 0) ? (row[codeCol] ?? "").Trim() : "";
                string mfg  = (mfgCol < row.Length && mfgCol >= 0)  ? (row[mfgCol] ?? "").Trim() : "";
                string name = (nameCol < row.Length && nameCol >= 0) ? (row[nameCol] ?? "").Trim() : "";

                // The price is cleaned the same way as in the edit dialog. Text such as "Call" or
                // a price of zero or less skips the row, and so does a row with neither a code nor
                // a manufacturer number.
                if (!decimal.TryParse((row[priceCol] ?? "").Trim().Replace("$", "").Replace(",", ""), out decimal price)) continue;
                if (price <= 0) continue;
                if (code.Length == 0 && mfg.Length == 0) continue;

                result.Add(new FbmProduct(code, mfg, name, price, ""));
            }

            return result;
        }

        /// <summary>
        /// Returns the index of the first header that equals or contains the earliest listed
        /// candidate. Candidates are checked in priority order across all headers, and -1 means
        /// none matched.
        /// </summary>
        private static int FindCol(string[] headers, params string[] candidates)
        {
            foreach (var c in candidates)
            {
                for (int i = 0; i < headers.Length; i++)
                {
                    if (headers[i] == c || headers[i].Contains(c, StringComparison.OrdinalIgnoreCase))
                        return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Quote characters toggle quoting and are dropped, so commas inside quotes stay in the
        /// field. A doubled quote toggles twice and disappears: "a""b" gives ab. A trailing comma
        /// adds an empty last field, and at least one field is always returned.
        /// </summary>
        private static string[] SplitCsv(string line)
        {
            var result = new List<string>();
            bool inQuote = false;
            var sb = new StringBuilder();
            foreach (char c in line)
            {
                if (c == '"') { inQuote = !inQuote; continue; }
                if (c == ',' && !inQuote) { result.Add(sb.ToString()); sb.Clear(); continue; }
                sb.Append(c);
            }
            result.Add(sb.ToString());
            return result.ToArray();
        }

        private async Task StartScrapeAsync(string vendor)
        {
            if (_scrapePanel is null) return;

            // The targets are the selected Item rows. When nothing usable is selected, every
            // no-price or stale item is used.
            var targets = _grid!.SelectedRows.Cast<DataGridViewRow>()
                .Where(r => r.Index >= 0 && r.Index < _rows.Count && _rows[r.Index].Kind == RowKind.Item)
                .Select(r => _rows[r.Index]).ToList();
            if (targets.Count == 0) targets = _rows.Where(r => r.Kind == RowKind.Item && (r.NoPrice || r.IsStale)).ToList();
            // Rows with neither a code nor a description cannot be searched. Duplicates by code
            // and description are collapsed to one lookup.
            targets = targets.Where(x => x.ItemCode.Length > 0 || x.Description.Length > 0)
                .DistinctBy(x => x.ItemCode + "|" + x.Description).ToList();

            if (targets.Count == 0)
            {
                EvtavanDialog.Show(
                    "Nothing to scrape - select rows or use No Price / Stale filter.",
                    "Nothing to Scrape", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            _scrapeResults.Clear(); _scrapeCancelled = false;
            BuildScanPhase(vendor, targets.Count);
            try
            {
                // Only the exact string "myFBM" selects the FBM scraper; any other vendor value
                // runs the Gator scraper.
                if (vendor == "myFBM") await RunFbmScrapeAsync(targets);
                else                   await RunGatorScrapeAsync(targets);
            }
            catch (Exception ex) { ShowScrapeError(ex); }
            // Results are shown even after an error or a cancel, with whatever was collected up to
            // that point.
            ShowScrapeResults(vendor);
        }

        // ── FBM scrape
        // Searches FBM for each target. A result of -1 means the FBM login is
        // needed, -2 means the page had no bulk price, null means no match.
        // Any other non-positive result falls back to the imported price list
        // in _fbmCatalog, if one has been loaded.
        private async Task RunFbmScrapeAsync(List<MatRow> targets)
        {
            // The loop checks _scrapeCancelled before each target, so a cancel set while a search
            // is awaited stops the loop after the current item.
            for (int i = 0; i < targets.Count && !_scrapeCancelled; i++)
            {
                var t = targets[i];
                string code = t.ItemCode.Length > 0 ? t.ItemCode : t.Description;
                string label = code.Length > 28 ? code.Substring(0, 26) + ".." : code;
                UpdateScanProgress(i + 1, targets.Count, label, "Searching FBM...");

                // Searches by item code and description. The nullable price is checked against the
                // sentinel values in order, and the debug text is attached to every result.
                var (fbmPrice, debugInfo) = await FetchFbmSearchAsync(t.ItemCode, t.Description);
                if (fbmPrice == -1m)
                {
                    _scrapeResults.Add(new ScrapeResult(t, "", 0, "🔒 FBM login needed", false, 0, "", debugInfo));
                }
                else if (fbmPrice == -2m)
                {
                    _scrapeResults.Add(new ScrapeResult(t, "", 0, "⚠ No bulk price on page", false, 0, "", debugInfo));
                }
                else if (fbmPrice > 0m)
                {
                    // The page's MLF/MSF/MCF/MBF price is per 1,000 units; the conversion takes an each price.
                    var (sysPrice, conversion) = ConvertVendorPriceToSystem(fbmPrice.Value / 1000m, t);
                    // The per-each price is stored as the vendor price. For example, 450 per MSF
                    // becomes 0.45 each, and for a "/ 1000" row the system price is 450.00.
                    _scrapeResults.Add(new ScrapeResult(t, code, sysPrice, "MLF/MSF match", true, fbmPrice.Value / 1000m, conversion, debugInfo));
                }
                else if (fbmPrice == null)
                {
                    _scrapeResults.Add(new ScrapeResult(t, "", 0, "Not found", false, 0, "", debugInfo));
                }
                else if (_fbmCatalog != null && _fbmCatalog.Count > 0)
                {
                    // FBM had no results — check our downloaded pricelist
                    var (best, matchType) = FindBestFbmMatch(t.ItemCode, t.Description, _fbmCatalog);
                    if (best != null)
                    {
                        var (sysPrice, conversion) = ConvertVendorPriceToSystem(best.Price, t);
                        // best.Url goes into the slot that other results fill with debug text.
                        _scrapeResults.Add(new ScrapeResult(t, best.Sku, sysPrice, matchType, true, best.Price, conversion, best.Url));
                    }
                    else
                    {
                        _scrapeResults.Add(new ScrapeResult(t, "", 0, "Not found", false));
                    }
                }
                else
                {
                    _scrapeResults.Add(new ScrapeResult(t, "", 0, "Not found", false));
                }

                // Waits 300 ms between searches.
                await Task.Delay(300);
            }
            // Mark remaining targets as not processed (user cancelled)
            for (int i = _scrapeResults.Count; i < targets.Count; i++)
                _scrapeResults.Add(new ScrapeResult(targets[i], "", 0, "Stopped", false));
        }

        /// <summary>
        /// Convert vendor's unit price into the system's native unit.
        /// Bulk units ("/ 1000", "/ 100") multiply the vendor's each price by the bulk count.
        /// Returns (systemPrice, conversionLabel) where conversionLabel explains the transform.
        /// </summary>
        private static (decimal systemPrice, string conversionLabel) ConvertVendorPriceToSystem(
            decimal vendorEaPrice, MatRow target)
        {
            // Only the exact strings "/ 1000" and "/ 100", with the space, count as bulk units.
            // Any other PricePer keeps multiplier 1, with its "/ " collapsed to "/". An empty
            // PricePer falls back to the UOM, or to "/EA".
            decimal multiplier;   // bulk unit count (1, 100 or 1000)
            string unitLabel;     // cleaned label e.g. "/1000", "/100", "/EA"

            if (target.PricePer == "/ 1000")
            {
                multiplier = 1000m;
                unitLabel = "/1000";
            }
            else if (target.PricePer == "/ 100")
            {
                multiplier = 100m;
                unitLabel = "/100";
            }
            else
            {
                multiplier = 1m;
                unitLabel = target.PricePer.Length > 0 ? target.PricePer.Replace("/ ", "/")
                          : (!string.IsNullOrEmpty(target.UomStr) ? "/" + target.UomStr : "/EA");
            }

            // Example: an each price of 0.4523 on a "/ 1000" row gives 452.30, labelled
            // "$0.4523/EA × 1,000 = $452.30 /1000" in a culture with comma group separators.
            decimal unitPrice = vendorEaPrice * multiplier;

            string conversionLabel;
            // With no bulk multiplier, the label shows the vendor price with the unit, such as
            // "$0.4523 /EA".
            if (multiplier == 1m)
                conversionLabel = $"${vendorEaPrice:N4} {unitLabel}";
            else
                conversionLabel = $"${vendorEaPrice:N4}/EA × {multiplier:N0} = ${unitPrice:N2} {unitLabel}";

            return (unitPrice, conversionLabel);
        }

        // ── Gator Gypsum scrape
        // Looks up each target on the Gator Gypsum site. A result of -1 means
        // the Gator login is needed.
        private async Task RunGatorScrapeAsync(List<MatRow> targets)
        {
            _gatorDiagDone = false;
            for (int i = 0; i < targets.Count && !_scrapeCancelled; i++)
            {
                var t = targets[i];
                string code = t.ItemCode.Length > 0 ? t.ItemCode : t.Description;
                string label = code.Length > 28 ? code.Substring(0, 26) + ".." : code;
                UpdateScanProgress(i + 1, targets.Count, label);

                // Searches with the item code, or with the description when the code is empty. A
                // positive result is stored as returned, with no unit conversion. -1 means the
                // login is needed, and null, zero or any other value counts as not found.
                decimal? found = await ScrapeGatorGypsumAsync(code);
                if (found == -1m)
                    _scrapeResults.Add(new ScrapeResult(t, code, 0, "🔒 Gator login needed", false));
                else if (found is > 0m)
                    _scrapeResults.Add(new ScrapeResult(t, code, found.Value, "URL match", true));
                else
                    _scrapeResults.Add(new ScrapeResult(t, "", 0, "Not found", false));

                // Waits 400 ms between lookups.
                await Task.Delay(400);
            }
            // The list was cleared before the run and got exactly one entry per processed target,
            // so its count is the index of the first unprocessed target. Every remaining target is
            // marked "Stopped".
            for (int i = _scrapeResults.Count; i < targets.Count; i++)
                _scrapeResults.Add(new ScrapeResult(targets[i], "", 0, "Stopped", false));
        }
    }
}
