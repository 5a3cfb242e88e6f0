/*
 * Tests for the materials catalogue view and the material alerts view, which drive real WinForms
 * controls on one dedicated UI thread and also call the view's private matching and conversion
 * rules through reflection. A class fixture builds and starts a local program serving the two
 * vendor sites on free ports, then points the program's vendor URL environment variables at it.
 * The SQL collection fixture supplies the sample database. Each UI test posts its steps through
 * OnUiThread into a shown form, where Find, Btn, Answer and Until click buttons, answer modal
 * dialogs and poll for asynchronous results. Private state such as the scrape results list is read
 * by reflection.
 */
using System.Diagnostics;
using System.Reflection;
using Dapper;
using LordeNix.Views;
using Xunit;

namespace RenvaLinManager.Tests;

/// <summary>Starts the vendor sites stand-in (stubs/VendorSites) and points the program's vendor addresses at it.</summary>
public sealed class VendorSitesFixture : IDisposable
{
    /// <summary>
    /// The vendor sites process, started in the constructor and killed in Dispose; it must outlive
    /// every test in the class.
    /// </summary>
    readonly Process _sites;

    public VendorSitesFixture()
    {
        // Walks up from the test output folder, one directory at a time, until a folder holding
        // stubs/VendorSites is found, so the relative paths below resolve against the repository
        // root.
        var root = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "stubs", "VendorSites"))) root = Path.GetDirectoryName(root)!;
        // The project is built first because the start below runs the built DLL directly from its
        // Debug output folder.
        using (var build = Process.Start(new ProcessStartInfo("dotnet", "build -nologo -v q stubs/VendorSites")
                   { WorkingDirectory = root, UseShellExecute = false, RedirectStandardOutput = true })!)
        {
            // Draining redirected output before WaitForExit keeps a full output pipe from blocking
            // the build.
            build.StandardOutput.ReadToEnd();
            build.WaitForExit();
        }
        // Two separate free ports, one per vendor site, passed to the process as its two arguments
        // in that order.
        int fbmPort = Licensing.LicenseStandIn.FreePort(), gatorPort = Licensing.LicenseStandIn.FreePort();
        _sites = Process.Start(new ProcessStartInfo("dotnet", $"stubs/VendorSites/bin/Debug/net10.0/VendorSites.dll {fbmPort} {gatorPort}")
            { WorkingDirectory = root, UseShellExecute = false, RedirectStandardOutput = true })!;
        // Completed by the first output line only, because TrySetResult ignores later lines. If
        // that first line lacks the expected start text, the result is false and the fixture
        // throws rather than waiting out the minute.
        var ready = new TaskCompletionSource<bool>();
        _sites.OutputDataReceived += (_, e) => ready.TrySetResult(e.Data?.Contains("myFBM on") == true);
        _sites.BeginOutputReadLine();
        if (!ready.Task.Wait(TimeSpan.FromMinutes(1)) || !ready.Task.Result)
            throw new InvalidOperationException("The vendor sites stand-in did not start (stubs/VendorSites).");
        // These are set for the whole test process after the sites are up, so views created later
        // by the tests read these addresses.
        Environment.SetEnvironmentVariable("EVTAVAN_MYFBM_URL", $"http://127.0.0.1:{fbmPort}");
        Environment.SetEnvironmentVariable("EVTAVAN_GATORGYPSUM_URL", $"http://127.0.0.1:{gatorPort}");
    }

    /// <summary>
    /// xUnit calls this once, after the last test of the class.
    /// </summary>
    public void Dispose()
    {
        // Kill throws InvalidOperationException when the process has already exited, which is
        // ignored so Dispose still releases the handle.
        try { _sites.Kill(); } catch (InvalidOperationException) { }
        _sites.Dispose();
    }
}

/// <summary>
/// Sharing the SqlStandIn collection puts these tests in one xUnit collection with the other
/// database tests, so none of them run in parallel on the shared database.
/// </summary>
[Collection("SqlStandIn")]
public class MaterialsViewTests(SqlStandInFixture sql) : IClassFixture<VendorSitesFixture>
{
    // ── Helpers: the view on a WinForms thread ──

    // One WinForms thread with a message loop for all the steps, so the view's async handlers, timers and modal
    // dialogs run as they do in the program.
    static readonly Lazy<Control> UiThread = new(() =>
    {
        // The invoker control is created on the new thread, so BeginInvoke on it marshals work to
        // that thread's message loop.
        var ready = new TaskCompletionSource<Control>();
        var thread = new Thread(() =>
        {
            // CreateControl makes the handle that BeginInvoke needs, before any caller can obtain
            // the control.
            var invoker = new Control();
            invoker.CreateControl();
            ready.SetResult(invoker);
            Application.Run();
        }) { IsBackground = true };
        // WinForms dialogs such as the file dialog need a single-threaded apartment.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // Blocks the first caller until the handle exists. Application.Run then loops for the
        // whole run, and IsBackground lets the process end anyway.
        return ready.Task.Result;
    });

    // Runs the steps in a shown form on the UI thread and waits for them.
    static void OnUiThread(Func<Panel, Task> steps)
    {
        // Carries the steps' outcome back to the xUnit thread, so a failed assertion inside the
        // async lambda becomes this test's exception.
        var done = new TaskCompletionSource<bool>();
        UiThread.Value.BeginInvoke(new Action(async () =>
        {
            WinFormsThreadAttribute.OnThisThread();   // the awaits' message target back on this thread (see WinFormsThread)
            var host = new Form { Size = new Size(1280, 800) };
            var panel = new Panel { Dock = DockStyle.Fill };
            host.Controls.Add(panel);
            host.Show();
            // Closing the host in finally disposes the view's controls even when a step fails, so
            // the next test starts with a fresh form.
            try { await steps(panel); done.SetResult(true); }
            catch (Exception ex) { done.SetException(ex); }
            finally { host.Close(); }
        }));
        // Gives up after three minutes. This outlasts the longest inner wait of 90 seconds.
        if (!done.Task.Wait(TimeSpan.FromMinutes(3))) throw new TimeoutException();
    }

    /// <summary>
    /// Polls every 100 ms, yielding the UI thread between checks so the view's handlers keep
    /// running. With the default 30 seconds, that is about 300 checks before a TimeoutException.
    /// </summary>
    static async Task Until(Func<bool> done, int seconds = 30)
    {
        for (var end = DateTime.Now.AddSeconds(seconds); !done(); await Task.Delay(100))
            if (DateTime.Now > end) throw new TimeoutException();
    }

    /// <summary>
    /// Looks at root's direct children first, then searches each child's subtree in order. A null
    /// match accepts the first control of type T.
    /// </summary>
    static T? Find<T>(Control root, Func<T, bool>? match = null) where T : Control =>
        root.Controls.OfType<T>().FirstOrDefault(c => match?.Invoke(c) ?? true)
        ?? root.Controls.Cast<Control>().Select(c => Find(c, match)).FirstOrDefault(c => c != null);

    /// <summary>Import › the FBM price list <paramref name="path"/>, picked in the file dialog; waits for the results.</summary>
    static async Task ImportPriceListAsync(Panel panel, string path)
    {
        // The watcher is set up before the click, because the menu item opens a modal file dialog
        // and the code after the click would not run until that dialog closed.
        Answer("Import FBM Price List", dlg =>
        {
            // The file dialog's editable combo box is the one with DropDown style. Typing the full
            // path there and pressing Open selects the file.
            Find<ComboBox>(dlg, c => c.DropDownStyle == ComboBoxStyle.DropDown)!.Text = path;
            Btn(dlg, "Open").PerformClick();
        });
        // Import opens a context menu; its first item is the price list import.
        Btn(panel, "Import").ContextMenuStrip.Items[0].PerformClick();
        // The Save Selected button appears only once results are shown, so its presence marks the
        // end of the import.
        await Until(() => Btn(panel, "Save Selected") != null);
    }

    static Button Btn(Control root, string text) => Find<Button>(root, b => b.Text.Contains(text))!;

    // Answers the next modal window titled <title> (a dialog the view opens) once it is up.
    static void Answer(string title, Action<Form> act)
    {
        // The timer is created on the UI thread, so its ticks arrive there, including while a
        // modal dialog's own message loop is running.
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (s, e) =>
        {
            // Requiring Visible skips a form with that title that exists but is not shown yet.
            var dlg = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == title && f.Visible);
            if (dlg == null) return;
            // Disposing before act stops further ticks, so a dialog is answered once even if act
            // opens another modal window.
            timer.Dispose();
            act(dlg);
        };
        timer.Start();
    }

    // Item rows of the grid as (code, description); section headers as ("", "§ " + section).
    static List<(string Code, string Desc)> Rows(DataGridView g) =>
        g.Rows.Cast<DataGridViewRow>().Select(r => ((string)r.Cells["ItemCode"].Value, (string)r.Cells["Description"].Value))
              .Select(r => r.Item1.Length == 0 ? ("", "§ " + r.Item2) : r).ToList();

    /// <summary>
    /// Reads the price straight from the database through the item's material row, independent of
    /// what the grid shows.
    /// </summary>
    async Task<decimal> StoredPrice(string code)
    {
        using var conn = await sql.Db.OpenConnectionAsync();
        return await conn.ExecuteScalarAsync<decimal>(
            "SELECT r.Price FROM dbo.MasterItemMaterialRow r JOIN dbo.MasterItem mi ON mi.MaterialRowUid = r.Uid WHERE mi.Code = @code",
            new { code });
    }

    /// <summary>
    /// Each test builds its own view over the shared database and waits for its first load before
    /// using the grid.
    /// </summary>
    async Task<(MaterialsView view, DataGridView grid)> OpenMaterialsAsync(Panel panel)
    {
        var view = new MaterialsView(sql.Db);
        await view.LoadAsync(panel);
        return (view, Find<DataGridView>(panel)!);
    }

    /// <summary>
    /// Reads the view's private scrape results list, which both the vendor lookups and the price
    /// list import fill.
    /// </summary>
    static List<MaterialsView.ScrapeResult> Results(MaterialsView view) =>
        (List<MaterialsView.ScrapeResult>)typeof(MaterialsView).GetField("_scrapeResults", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(view)!;

    // ── Jobs ──

    [Fact]
    public void Catalogue_ShowsItemsBySection_AndFiltersNarrowIt() => OnUiThread(async panel =>
    {
        // The grid lists items under section header rows, so a header's position shows which
        // section an item belongs to.
        var (_, grid) = await OpenMaterialsAsync(panel);
        var rows = Rows(grid);
        // Four section headers with 11 items among them.
        Assert.Equal(new[] { "§ 03", "§ 05", "§ 06", "§ 09" }, rows.Where(r => r.Code == "").Select(r => r.Desc));
        Assert.Equal(11, rows.Count(r => r.Code != ""));
        Assert.Equal(("", "§ 05"), rows[rows.IndexOf(("STUD-362", "Metal stud 3-5/8in 20ga")) - 1]);

        // Picking a section in the combo box that offers All Sections narrows the rows to that
        // section: header, STUD-362 and TRK-362.
        Find<ComboBox>(panel, c => c.Items.Contains("All Sections"))!.SelectedItem = "05";
        Assert.Equal(new[] { "", "STUD-362", "TRK-362" }, Rows(grid).Select(r => r.Code));

        Find<ComboBox>(panel, c => c.Items.Contains("All Sections"))!.SelectedIndex = 0;
        // The section filter is reset first, so No Price applies to all sections and leaves only
        // JC-AP under its header.
        Btn(panel, "No Price").PerformClick();
        Assert.Equal(new[] { "", "JC-AP" }, Rows(grid).Select(r => r.Code));

        Btn(panel, "All").PerformClick();
        // The search box is the only text box 200 pixels wide. Typing "gypsum" matches two board
        // items.
        Find<TextBox>(panel, t => t.Width == 200)!.Text = "gypsum";
        Assert.Equal(new[] { "", "GWB12", "GWB58X" }, Rows(grid).Select(r => r.Code));
    });

    /// <summary>
    /// Expected prices are strings because decimal cannot be an attribute argument; they are parsed
    /// with decimal.Parse below.
    /// </summary>
    [Theory]
    [InlineData("abc", null)]               // not a number: nothing changes
    [InlineData("$1,412.50", "1412.50")]
    public void UpdatePrice_StoresAndShowsANumber(string typed, string? expected) => OnUiThread(async panel =>
    {
        // The price before the edit is the expected result when the typed text is rejected.
        decimal before = await StoredPrice("GWB12");
        var (_, grid) = await OpenMaterialsAsync(panel);
        int idx = Rows(grid).FindIndex(r => r.Code == "GWB12");
        // Update Price acts on the current cell's row, so GWB12 is made current first.
        grid.CurrentCell = grid.Rows[idx].Cells["ItemCode"];

        bool answered = false;
        // The dialog's single text box takes the typed text, and its accept button submits it.
        Answer("Update Price", dlg =>
        {
            Find<TextBox>(dlg)!.Text = typed;
            answered = true;
            ((Button)dlg.AcceptButton).PerformClick();
        });
        Btn(panel, "Update Price").PerformClick();
        await Until(() => answered);
        // For "$1,412.50", the stored price is 1412.50. For "abc", it stays at the earlier price.
        decimal want = expected is null ? before : decimal.Parse(expected);
        // The grid updates asynchronously after the dialog closes, so this polls until the row
        // shows the price in N4 format, such as 1,412.5000 under an en-US culture.
        await Until(() => (string)grid.Rows[idx].Cells["Price"].Value == want.ToString("N4"));
        Assert.Equal(want, await StoredPrice("GWB12"));
    });

    // The "Stale Pricing" count the Catalog Statistics side panel draws (its Paint handler's captured value).
    static int StaleStatistic(MaterialsView view)
    {
        // The statistics side panel is held in a private field.
        var side = (Panel)typeof(MaterialsView).GetField("_scrapePanel", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(view)!;
        // The stats panel is singled out among the side panel's child panels by its height of 195.
        var pills = side.Controls.OfType<Panel>().Single(p => p.Height == 195);
        var events = (System.ComponentModel.EventHandlerList)typeof(System.ComponentModel.Component)
            .GetProperty("Events", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(pills)!;
        // The Paint handler is found under the PaintEvent key in the panel's private Events list.
        var paint = events[typeof(Control).GetField("PaintEvent", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!]!;
        // The handler's target is the closure object it captured, and its stale field holds the
        // count being drawn.
        return (int)paint.Target!.GetType().GetField("stale")!.GetValue(paint.Target)!;
    }

    [Fact]
    public void Refresh_RereadsPricesChangedElsewhere_AndRebuildsTheStatistics() => OnUiThread(async panel =>
    {
        var (view, grid) = await OpenMaterialsAsync(panel);
        int stale = StaleStatistic(view);
        using var conn = await sql.Db.OpenConnectionAsync();
        // Setting this row's EditDate to today takes it out of the stale group, so the statistic
        // should drop by exactly one.
        const string frmPly = "ab000000-0000-0000-0000-000000000003";   // a stale price (420 days)
        var editDate = await conn.ExecuteScalarAsync<DateTime>("SELECT EditDate FROM dbo.MasterItemMaterialRow WHERE Uid = @frmPly", new { frmPly });
        try
        {
            // The change goes through a separate connection, so only Refresh can bring it into the
            // view.
            await conn.ExecuteAsync("UPDATE dbo.MasterItemMaterialRow SET EditDate = GETDATE() WHERE Uid = @frmPly", new { frmPly });
            Btn(panel, "Refresh").PerformClick();
            // Rebuilding the statistics replaces the Paint handler, so each poll reads the current
            // captured count.
            await Until(() => StaleStatistic(view) == stale - 1);
            Assert.Equal(DateTime.Today.ToString("MM/dd/yyyy"), grid.Rows[Rows(grid).FindIndex(r => r.Code == "FRM-PLY")].Cells["LastChanged"].Value);
        }
        finally
        {
            // Puts the original EditDate back even if an assertion fails, so other tests still see
            // this row as stale.
            await conn.ExecuteAsync("UPDATE dbo.MasterItemMaterialRow SET EditDate = @editDate WHERE Uid = @frmPly", new { editDate, frmPly });
        }
    });

    [Fact]
    public void Lookup_OfStaleRows_FindsVendorPrices_AndSaveSelectedStoresThem() => OnUiThread(async panel =>
    {
        var (view, grid) = await OpenMaterialsAsync(panel);
        // With no row selected, the lookup covers the stale rows; here that yields 8 results.
        grid.ClearSelection();
        Btn(panel, "Scrape myFBM").PerformClick();
        // The lookup queries the vendor site once per row, so it gets 90 seconds instead of the
        // default 30.
        await Until(() => Btn(panel, "Save Selected") != null, 90);

        var results = Results(view);
        Assert.Equal(8, results.Count);
        // Only these two results can be saved. Each converts a per-each price to the row's
        // per-thousand unit: 0.452 × 1,000 = 452.00.
        Assert.Equal(new[] { ("GWB58X", 452.00m, "$0.4520/EA × 1,000 = $452.00 /1000"), ("XSFNP18084-16", 1045.00m, "$1.0450/EA × 1,000 = $1,045.00 /1000") },
            results.Where(r => r.CanSave).Select(r => (r.Target.ItemCode, r.Price, r.ConvLabel)));
        Assert.Equal("⚠ No bulk price on page", results.Single(r => r.Target.ItemCode == "JC-AP").Confidence);

        // The summary label is found while it still starts with ✓. Saving rewrites the same label,
        // which the next wait watches.
        var summary = Find<Label>(panel, l => l.Text.StartsWith("✓"))!;
        Btn(panel, "Save Selected").PerformClick();
        await Until(() => summary.Text.StartsWith("Saved"));
        Assert.Equal("Saved 2 prices to SBD items", summary.Text);
        Assert.Equal(452.00m, await StoredPrice("GWB58X"));
        Assert.Equal(1045.00m, await StoredPrice("XSFNP18084-16"));
    });

    [Fact]
    public void Lookup_OnGatorGypsum_ReportsLoginNeeded() => OnUiThread(async panel =>
    {
        var (view, grid) = await OpenMaterialsAsync(panel);
        grid.ClearSelection();
        // Only GWB58X is selected, so the lookup has exactly one result.
        grid.Rows[Rows(grid).FindIndex(r => r.Code == "GWB58X")].Selected = true;
        Btn(panel, "Scrape GatorGypsum").PerformClick();
        await Until(() => Btn(panel, "Save Selected") != null, 60);
        Assert.Equal("🔒 Gator login needed", Results(view).Single().Confidence);
    });

    [Fact]
    public void ImportPriceList_MatchesCsvRowsToItems() => OnUiThread(async panel =>
    {
        // The CSV covers one SKU match, one partial code, one name-only match and one row (ZZ-1)
        // that matches no item. The acoustic tile price is quoted and carries a dollar sign.
        var csv = Path.Combine(Path.GetTempPath(), "fbm-prices.csv");
        File.WriteAllText(csv, "SKU,Description,Price\nJCAP,Joint compound all purpose,17.90\nACT-2424-P,Acoustic tile,\"$1.72\"\n" +
                               "XX-99,Form plywood 3/4in,44.00\nZZ-1,Paint,9.99\n");
        // The view is opened before the file is written to disk? No: the file is written first,
        // then the view opened, then the import reads it.
        var (view, _) = await OpenMaterialsAsync(panel);
        await ImportPriceListAsync(panel, csv);

        // ZZ-1 is absent because it matches no item. Sorting by item code makes the order
        // independent of the file's row order.
        Assert.Equal(new[] { ("ACT-2424", "ACT-2424-P", 1.72m, "Partial code"), ("FRM-PLY", "XX-99", 44.00m, "Name match"), ("JC-AP", "JCAP", 17.90m, "SKU match") },
            Results(view).Where(r => r.CanSave).Select(r => (r.Target.ItemCode, r.Sku, r.Price, r.Confidence)).OrderBy(r => r.Item1));
    });

    // A price list sheet whose table starts in column B with an empty column C: B SKU, D Description, E Price.
    static readonly (string Sku, string Desc, double Price)[] SheetRows = { ("JCAP", "Joint compound all purpose", 17.90), ("ACT-2424-P", "Acoustic tile", 1.72) };

    /// <summary>
    /// ClosedXML cells are 1-based: the header is row 1, and SKU, Description and Price sit in
    /// columns 2, 4 and 5 (B, D, E).
    /// </summary>
    static void WriteXlsx(string path)
    {
        using var wb = new ClosedXML.Excel.XLWorkbook();
        var ws = wb.AddWorksheet("Prices");
        // Column 3 stays empty, so the reader must find the table by its headers rather than by
        // fixed columns.
        ws.Cell(1, 2).Value = "SKU"; ws.Cell(1, 4).Value = "Description"; ws.Cell(1, 5).Value = "Price";
        for (int i = 0; i < SheetRows.Length; i++)
        {
            ws.Cell(i + 2, 2).Value = SheetRows[i].Sku; ws.Cell(i + 2, 4).Value = SheetRows[i].Desc; ws.Cell(i + 2, 5).Value = SheetRows[i].Price;
        }
        wb.SaveAs(path);
    }

    // The same sheet as a legacy binary workbook (BIFF records: BOF, LABEL and NUMBER cells, EOF).
    static void WriteXls(string path)
    {
        // BinaryWriter writes little-endian, which is the byte order of every record below.
        using var w = new BinaryWriter(File.Create(path));
        // Each record is a 16-bit id, a 16-bit data length, then the data.
        void Record(ushort id, byte[] data) { w.Write(id); w.Write((ushort)data.Length); w.Write(data); }
        // Cell data is row and column as 16-bit values (0-based, so row 0 column 1 is B1), three
        // zero bytes, then the value.
        void Cell(int row, int col, ushort id, byte[] value) =>
            Record(id, BitConverter.GetBytes((ushort)row).Concat(BitConverter.GetBytes((ushort)col)).Concat(new byte[3]).Concat(value).ToArray());
        // A text value is a one-byte length followed by its ASCII bytes, so texts are limited to
        // 255 characters.
        void Text(int row, int col, string text) => Cell(row, col, 0x0004, new[] { (byte)text.Length }.Concat(System.Text.Encoding.ASCII.GetBytes(text)).ToArray());
        Record(0x0009, new byte[] { 2, 0, 0x10, 0 });
        Text(0, 1, "SKU"); Text(0, 3, "Description"); Text(0, 4, "Price");
        for (int i = 0; i < SheetRows.Length; i++)
        {
            // Prices are stored as 8-byte doubles from BitConverter.
            Text(i + 1, 1, SheetRows[i].Sku); Text(i + 1, 3, SheetRows[i].Desc); Cell(i + 1, 4, 0x0003, BitConverter.GetBytes(SheetRows[i].Price));
        }
        // The closing record carries no data.
        Record(0x000A, new byte[0]);
    }

    [Theory]
    [InlineData("xlsx")]
    [InlineData("xls")]
    public void ImportPriceList_ReadsExcelSheetsNotStartingInColumnA(string extension) => OnUiThread(async panel =>
    {
        // Both formats use the same rows and column layout, so both cases expect the same two
        // matches.
        var file = Path.Combine(Path.GetTempPath(), "fbm-prices-sheet." + extension);
        if (extension == "xlsx") WriteXlsx(file); else WriteXls(file);
        var (view, _) = await OpenMaterialsAsync(panel);
        await ImportPriceListAsync(panel, file);

        Assert.Equal(new[] { ("ACT-2424", "ACT-2424-P", 1.72m, "Partial code"), ("JC-AP", "JCAP", 17.90m, "SKU match") },
            Results(view).Where(r => r.CanSave).Select(r => (r.Target.ItemCode, r.Sku, r.Price, r.Confidence)).OrderBy(r => r.Item1));
    });

    [Fact]
    public void Lookup_OfARowWithoutItemCode_TakesNoProductByCode() => OnUiThread(async _ =>
    {
        // A row with a description but no item code: "Board 1/2in" finds both a gypsum and a cement board on myFBM;
        // an empty code is in every product address, so neither may count as a code match.
        var view = new MaterialsView(sql.Db);
        // Calls the private lookup directly with an empty code and a description, skipping the
        // grid.
        var lookup = (Task<(decimal? price, string url)>)typeof(MaterialsView)
            .GetMethod("FetchFbmSearchAsync", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(view, new object[] { "", "Board 1/2in" })!;
        Assert.Equal(((decimal?)null, ""), await lookup);
    });

    [Fact]
    public void Alerts_ListStaleBidMaterials_BySeverity_AndDismissHidesACard() => OnUiThread(async panel =>
    {
        var view = new MaterialAlertsView(sql.Db);
        await view.LoadAsync(panel);
        // Each alert item is read through its public Material, Severity and Total fields.
        var items = ((System.Collections.IEnumerable)typeof(MaterialAlertsView)
            .GetField("_items", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(view)!).Cast<object>()
            .Select(i => (Material: (string)Field(i, "Material"), Severity: (string)Field(i, "Severity"), Total: (decimal)Field(i, "Total")))
            .ToList();
        // Items are listed CRITICAL first, then WARNING. Their totals sum to 3360 + 3570 + 14640 =
        // 21570.
        Assert.Equal(new[] { ("Form plywood 3/4in", "CRITICAL", 3360m), ("Rebar #4", "WARNING", 3570m), ("Metal stud 3-5/8in 20ga", "WARNING", 14640m) }, items);
        Assert.Equal(21570m, items.Sum(i => i.Total));

        var summary = Find<Label>(panel, l => l.Text.StartsWith("Showing"))!;
        var firstCard = Find<Button>(panel, b => b.Text == "✕")!.Parent;
        // The Critical filter shows 1 of the 3 items and rebuilds the cards.
        Btn(panel, "Critical").PerformClick();
        Assert.Equal("Showing 1 of 3 items", summary.Text);
        // The card list is rebuilt on each filter change, so the card captured before the click
        // must be disposed.
        Assert.True(firstCard.IsDisposed);   // the rebuilt list releases the cards it replaced
        Btn(panel, "All").PerformClick();
        // Dismissing the first card removes that item from the total as well, so 2 of 2 remain.
        Find<Button>(panel, b => b.Text == "✕")!.PerformClick();
        Assert.Equal("Showing 2 of 2 items", summary.Text);
    });

    /// <summary>
    /// Reads a public instance field by name; a missing field throws here.
    /// </summary>
    static object Field(object o, string name) => o.GetType().GetField(name)!.GetValue(o)!;
    // ── Matching and unit-conversion rules (private statics of MaterialsView) ──

    static object? Rule(string name, params object?[] args) =>
        typeof(MaterialsView).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args);

    /// <summary>
    /// Private static rules of MaterialsView are invoked by name. An exception inside one arrives
    /// wrapped in TargetInvocationException.
    /// </summary>
    [Theory]
    [InlineData("XSFNP18084-16", "sfnp18084")]     // stock-length suffix and x/s size prefix dropped
    [InlineData("XSFNP18084-17", "sfnp1808417")]   // 17 is no stock length: kept
    [InlineData("CB-12.5 ab", "cb125ab")]          // separators dropped
    public void NormalizeCode_DropsPrefixSeparatorsAndStockLength(string code, string expected) =>
        Assert.Equal(expected, Rule("NormalizeCode", code));

    [Theory]
    [InlineData("S6060 AR", "S6060")]
    [InlineData("GWB58 Type X", "GWB58")]
    [InlineData("SH12 G75", "SH12")]
    [InlineData("S6060-AR", "S6060-AR")]           // a variant word needs a space before it
    public void StripVariantSuffix_DropsTrailingVariantWord(string code, string expected) =>
        Assert.Equal(expected, Rule("StripVariantSuffix", code));

    /// <summary>
    /// Only prices quoted per thousand count, whether in text, data attributes or JSON-LD offers. A
    /// per-each price gives null.
    /// </summary>
    [Theory]
    [InlineData("<span class=\"price\">$452.00 / MSF</span>", "452.00")]
    [InlineData("Bulk: $1,234.50/MLF", "1234.50")]
    [InlineData("615.5 MCF", "615.5")]
    [InlineData("<div data-uom=\"MBF\" data-price=\"780.25\"></div>", "780.25")]
    [InlineData("<script type=\"application/ld+json\">{\"offers\":{\"price\":\"98.10\",\"unitCode\":\"MSF\"}}</script>", "98.10")]
    [InlineData("<span class=\"price\">$18.75 each</span>", null)]
    public void ExtractBulkUnitPrice_ReadsPerThousandPrices(string html, string? expected) =>
        Assert.Equal(expected is null ? null : decimal.Parse(expected), Rule("ExtractBulkUnitPrice", html));

    /// <summary>
    /// 0.452 × 1,000 = 452.0000 and 0.452 × 100 = 45.2000. With no PricePer, the price is kept,
    /// labelled with the row's unit, or EA when the unit is empty.
    /// </summary>
    [Theory]
    [InlineData("/ 1000", "SF", "452.0000", "$0.4520/EA × 1,000 = $452.00 /1000")]
    [InlineData("/ 100",  "LF", "45.2000",  "$0.4520/EA × 100 = $45.20 /100")]
    [InlineData("",       "LF", "0.452",    "$0.4520 /LF")]
    [InlineData("",       "",   "0.452",    "$0.4520 /EA")]
    public void ConvertVendorPriceToSystem_ScalesEachPriceToRowUnit(string per, string uom, string price, string label)
    {
        // The rule returns a (price, label) tuple, which is unboxed here.
        var (p, l) = ((decimal, string))Rule("ConvertVendorPriceToSystem", 0.452m,
            new MaterialsView.MatRow { PricePer = per, UomStr = uom })!;
        Assert.Equal(decimal.Parse(price), p);
        Assert.Equal(label, l);
    }

    [Theory]
    [InlineData("XSFNP18084-16", "", "XSFNP18084", "SKU match")]
    [InlineData("USG-5000", "", "GYP58X", "MFG# match")]
    [InlineData("S362 20", "", "S362-20GA", "Partial code")]
    [InlineData("ZZ1", "Joint Compound All Purpose", "JC-45", "Name match")]
    [InlineData("QQ99", "Acoustic ceiling tile", null, "")]
    public void FindBestFbmMatch_ScoresCodeThenName(string code, string desc, string? sku, string matchType)
    {
        // FbmProduct is private, so a List of it is built through reflection to match the rule's
        // parameter type.
        var type = typeof(MaterialsView).GetNestedType("FbmProduct", BindingFlags.NonPublic)!;
        var list = (System.Collections.IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(type))!;
        foreach (var (s, m, n) in new[] { ("XSFNP18084", "", "5/8 Type X board 4x8"), ("GYP58X", "USG5000", "5/8 gypsum"),
                                          ("S362-20GA", "", "Steel stud"), ("JC-45", "", "Joint compound all purpose 4.5 gal") })
            list.Add(Activator.CreateInstance(type, s, m, n, 10m, ""));
        var result = Rule("FindBestFbmMatch", code, desc, list)!;
        // The result is a value tuple: Item1 is the best product or null, and Item2 is the match
        // type, which is empty when nothing matched.
        var best = result.GetType().GetField("Item1")!.GetValue(result);
        Assert.Equal(sku, best is null ? null : (string)type.GetProperty("Sku")!.GetValue(best)!);
        Assert.Equal(matchType, result.GetType().GetField("Item2")!.GetValue(result));
    }
}
