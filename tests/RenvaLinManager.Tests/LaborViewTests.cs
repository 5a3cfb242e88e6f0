/*
 * Drives the Labor Rates view through its own buttons, grid rows and text boxes, then checks the
 * results against the database, read directly with Dapper. The constructor installs a WinForms
 * synchronization context, routes every dialog to a recorder that also answers it, hosts
 * MainForm's content in a shown window and opens the view. Dispose undoes each of these steps and
 * fails the test if any UI thread exception was caught. Each UI step is followed by Until, which
 * pumps the message loop until a label, grid or dialog reaches the expected state, because the
 * view finishes its work asynchronously.
 */
using System.ComponentModel;
using System.Reflection;
using ClosedXML.Excel;
using Dapper;
using LordeNix;
using LordeNix.Data;
using RenvaLinManager.Tests.Licensing;
using Xunit;

namespace RenvaLinManager.Tests;

/// <summary>
/// Labor Rates, opened from MainForm's navigation against the SQL Server stand-in: each job clicks the view's own
/// buttons. Tests that write use a class of their own, so they hold in any order.
/// </summary>
[Collection("SqlStandIn")]
public class LaborViewTests : IDisposable
{
    /// <summary>
    /// Compared against Rate.RegionUid; Default is also passed as a SQL parameter when a test
    /// stores a Default-region item.
    /// </summary>
    static readonly Guid Default = Guid.Parse("a0000000-0000-0000-0000-000000000001");
    static readonly Guid North   = Guid.Parse("a0000000-0000-0000-0000-000000000002");

    readonly SqlStandInFixture _sql;
    /// <summary>
    /// Captured before the constructor replaces the context, so Dispose can restore the test
    /// runner's own context.
    /// </summary>
    readonly SynchronizationContext? _context = SynchronizationContext.Current;
    /// <summary>
    /// Field initializers run in declaration order, so the environment already points at the temp
    /// folder when MainForm is constructed on the next line.
    /// </summary>
    readonly TempProfile _profile = new(licenseServerUrl: "");   // a new user's settings; licensing is not used here
    readonly MainForm _main = new();
    readonly Form _window = new() { Width = 1280, Height = 800 };
    /// <summary>
    /// Text of every message the view shows through EvtavanDialog, in order; tests match on
    /// prefixes such as the Push Default question or "Exported ".
    /// </summary>
    readonly List<string> _dialogs = new();
    /// <summary>
    /// Dispose asserts that this is empty, so a UI handler that throws fails the test instead of
    /// going unnoticed.
    /// </summary>
    readonly List<Exception> _uiErrors = new();

    public LaborViewTests(SqlStandInFixture sql)
    {
        _sql = sql;
        WinFormsThreadAttribute.OnThisThread();   // the constructor drives the view before the test's Before runs
        // Installed before the view is opened, so continuations in the view's async handlers post
        // back to this thread and run while Until pumps.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        Application.ThreadException += OnUiError;
        // Points the app's database at the fixture's configuration before the view is opened
        // below.
        _main.Database.LoadFromConfig(sql.Config);
        // Yes/No questions get Yes, which lets Push Default and the scale buttons proceed; every
        // other prompt gets OK. QuickScale_ScalesEachShownRate swaps in its own responder.
        EvtavanDialog.Responder = (text, caption, buttons) =>
        {
            _dialogs.Add(text);
            return buttons == MessageBoxButtons.YesNo ? DialogResult.Yes : DialogResult.OK;
        };
        // MainForm's content area, shown in a window of its own (a shown MainForm opens its first view itself)
        _window.Controls.Add(_main.Content);
        _window.Show();
        // Run pumps until the open task completes and rethrows any failure, so every test starts
        // with the view loaded.
        Run(_main.OpenViewAsync("Labor Rates"));
    }

    void OnUiError(object sender, ThreadExceptionEventArgs e) => _uiErrors.Add(e.Exception);

    /// <summary>
    /// The window goes before MainForm, whose Content it hosts, and the synchronization context is
    /// restored last. The UI error assertion comes after all cleanup, so a failure there still
    /// leaves the process restored.
    /// </summary>
    public void Dispose()
    {
        Application.ThreadException -= OnUiError;
        EvtavanDialog.Responder = null;
        _window.Dispose();
        _main.Dispose();
        _profile.Dispose();
        SynchronizationContext.SetSynchronizationContext(_context);
        Assert.Empty(_uiErrors);
    }

    [Fact]
    public void ChoosingAClass_ShowsItsRegionsAndRates()
    {
        var grid = ChooseClass("Foreman");

        var db = Rates("Foreman");
        // The regions appear in this fixed order. The count check expects two stored rates per
        // Foreman region, so 3 grid rows must match 6 records.
        Assert.Equal(new[] { "Default", "North", "South" }, grid.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells["Region"].Value));
        Assert.Equal(db.Count, grid.Rows.Count * 2);
        // Every stored item's Regular value must appear in its region's Reg column.
        foreach (var r in db)
            Assert.Equal(r.Regular, Cell(grid, r.RegionName, r.RateItem, "Reg"));
    }

    [Fact]
    public void EditingARateAndSaving_WritesIt()
    {
        var grid = ChooseClass("Journeyman");
        ClickRow(grid, "North");

        // Box finds the editor field by its current text, so this relies on Journeyman North's
        // base rate being 51.84 in the seed data.
        Box("51.84").Text = "53.25";
        Click("💾  Save Region");

        Until(() => Labels().Any(l => l.Text == "✓ 1 changes saved."));
        Assert.Equal(53.25m, Rates("Journeyman").Single(r => r.RegionName == "North" && r.RateItem == "Base Labor Rate").Regular);
        // Choosing the class again rebuilds the grid, so this reads the reloaded values rather
        // than the edited grid.
        Assert.Equal(53.25m, Cell(ChooseClass("Journeyman"), "North", "Base Labor Rate", "Reg"));
    }

    [Fact]
    public void SavingWithNothingChanged_SaysSo()
    {
        ClickRow(ChooseClass("Apprentice"), "North");
        // Rate is a record, so comparing the two lists checks every field of every row; any
        // changed value or id fails the test.
        var before = Rates("Apprentice");

        Click("💾  Save Region");

        Until(() => Labels().Any(l => l.Text == "No changes detected."));
        Assert.Equal(before, Rates("Apprentice"));
    }

    // Sorted by a header click, a row still opens its own region in the editor (South's 29.45, not Default's 31.00).
    [Fact]
    public void SortedGrid_ClickingARow_EditsThatRowsRegion()
    {
        var grid = ChooseClass("Apprentice");
        // Descending order puts South at row 0 instead of row 2, so the displayed row index no
        // longer matches the data order.
        grid.Sort(grid.Columns["Region"], ListSortDirection.Descending);

        ClickRow(grid, "South");

        var south = Rates("Apprentice").Single(r => r.RegionName == "South" && r.RateItem == "Base Labor Rate");
        // Box throws unless exactly one text box holds South's value formatted with two decimals,
        // so finding it proves the editor shows South.
        Assert.NotNull(Box(south.Regular.ToString("N2")));
    }

    // A region with no stored row for an item of its class still has that item's cell: a rate typed there is saved.
    [Fact]
    public void RegionLackingAnItem_TypingARateAndSaving_InsertsIt()
    {
        var uid = Guid.NewGuid();
        // The new class has a stored item only in the Default region, so North and South lack it.
        Execute("INSERT INTO dbo.MasterLaborClass (Uid, Name, [Order]) VALUES (@uid, 'Welder', 90)", new { uid });
        Execute(@"INSERT INTO dbo.MasterLaborClassItem (LaborClassUid, LaborRegionUid, ItemName, ItemType, [Order], RegularTimeVal, OverTimeVal, DoubleTimeVal, Rate)
                  VALUES (@uid, @Default, 'Base Labor Rate', 1, 0, 30, 45, 60, 30)", new { uid, Default });
        // The finally block removes the class and its items even when an assertion fails.
        try
        {
            // The view is opened again so it reloads its class buttons and includes Welder.
            Run(_main.OpenViewAsync("Labor Rates"));
            ClickRow(ChooseClass("Welder"), "North");

            // North has no stored value to match by text, so the first editor box inside a
            // TableLayoutPanel is used instead.
            All<TextBox>(Content).First(t => t.Parent is TableLayoutPanel).Text = "31.50";
            Click("💾  Save Region");

            Until(() => Labels().Any(l => l.Text == "✓ 1 changes saved."));
            Assert.Equal(31.50m, Rates("Welder").Single(r => r.RegionUid == North).Regular);
        }
        finally { DeleteClass(uid); }
    }

    // Push Default overwrites what a region has and inserts what it lacks (Laborer: North lacks Burden, South all).
    [Theory]
    [InlineData("Foreman", "✓ Pushed to 2 regions  (+0 new)")]
    [InlineData("Laborer", "✓ Pushed to 2 regions  (+3 new)")]
    public void PushDefault_MakesEveryRegionEqualToDefault(string cls, string status)
    {
        ChooseClass(cls);

        // The confirmation question is answered Yes by the constructor's responder.
        Click("⬇  Push Default");

        Until(() => Labels().Any(l => l.Text == status));
        Assert.Contains(_dialogs, d => d.StartsWith($"Copy all '{cls}' rates from Default to the other 2 regions?"));
        var rates = Rates(cls);
        // After the push, all three regions hold both items: 3 × 2 = 6 rows with a non-empty
        // ItemUid.
        Assert.Equal(6, rates.Count(r => r.ItemUid != Guid.Empty));
        // Each row must equal the Default row for the same item once its own region and item ids
        // are copied in, so every rate value matches Default.
        foreach (var r in rates)
            Assert.Equal(rates.Single(d => d.RegionUid == Default && d.RateItem == r.RateItem) with { RegionUid = r.RegionUid, RegionName = r.RegionName, ItemUid = r.ItemUid },
                         r);
    }

    // A region editor's Copy Default fills that region from Default; saving inserts the cells the region lacked.
    [Fact]
    public void CopyDefaultIntoOneRegion_SavesOnlyThatRegion()
    {
        ClickRow(ChooseClass("Helper"), "North");

        Click("⬇  Copy Default");
        Click("💾  Save Region");

        Until(() => Labels().Any(l => l.Text == "✓ 1 changes saved."));
        var saved = Rates("Helper").Where(r => r.ItemUid != Guid.Empty).ToList();
        Assert.Equal((20m, 30m, 40m), Values(saved.Single(r => r.RegionUid == North && r.RateItem == "Base Labor Rate")));
        // No stored South row may appear, so the save wrote North only.
        Assert.DoesNotContain(saved, r => r.RegionName == "South");
    }

    // The quick buttons scale every shown rate by their percentage, rounded to 4 places, after a Yes.
    [Theory]
    [InlineData("+5%", 0.05, DialogResult.Yes)]
    [InlineData("-10%", -0.10, DialogResult.Yes)]
    [InlineData("+5%", 0.0, DialogResult.No)]
    public void QuickScale_ScalesEachShownRate(string button, double factor, DialogResult answer)
    {
        var grid = ChooseClass("Apprentice");
        var before = Shown(grid);
        // Replaces the constructor's responder, so the scale confirmation gets this case's answer.
        EvtavanDialog.Responder = (text, caption, buttons) => answer;

        Click(button);

        // Each shown decimal is multiplied by 1 + factor and rounded to 4 places, e.g. 29.45 at
        // +5% gives 30.9225. For a No the factor is 0, so the grid must be unchanged.
        Assert.Equal(before.Select(v => Math.Round(v * (1m + (decimal)factor), 4)), Shown(grid));
        // The status label appears only when the scaling was confirmed.
        Assert.Equal(answer == DialogResult.Yes, Labels().Any(l => l.Text == $"● {button} applied - save to commit"));
    }

    [Fact]
    public void ExportAll_WritesOneSheetPerClassMatchingTheDatabase()
    {
        ChooseClass("Apprentice");
        var path = Path.Combine(Path.GetTempPath(), $"LaborRates_{Guid.NewGuid():N}.xlsx");
        // Started before the click, so the timer is already running while the export's save dialog
        // is open.
        AnswerSaveDialog(path);

        Click("⬇  Export All");

        // Waits for the export's completion message before the file is opened.
        Until(() => _dialogs.Any(d => d.StartsWith("Exported ")));
        using var wb = new XLWorkbook(path);
        var classes = Query<string>("SELECT Name FROM dbo.MasterLaborClass ORDER BY [Order]");
        // One sheet per class, named after it and in the classes' Order.
        Assert.Equal(classes, wb.Worksheets.Select(ws => ws.Name));
        foreach (var cls in classes)
        {
            // Skip(1) drops the header row.
            var rows = wb.Worksheet(cls).RowsUsed().Skip(1).ToList();
            // The sheet is expected to have no line for a row whose item name is empty.
            var db = Rates(cls).Where(r => r.RateItem != "").ToList();
            Assert.Equal(db.Count, rows.Count);
            for (var i = 0; i < db.Count; i++)
            {
                // A region's name appears only on the first row of its group and is blank on the
                // rows after it, e.g. Default, "", North, "".
                Assert.Equal(i > 0 && db[i - 1].RegionName == db[i].RegionName ? "" : db[i].RegionName, rows[i].Cell(1).GetString());
                Assert.Equal(db[i].RateItem, rows[i].Cell(2).GetString());
                // Columns 3 to 6 hold Regular, OT, DT and RatePct.
                Assert.Equal(new[] { db[i].Regular, db[i].OT, db[i].DT, db[i].RatePct }, Enumerable.Range(3, 4).Select(c => rows[i].Cell(c).GetValue<decimal>()));
            }
        }
        File.Delete(path);
    }

    // Classes whose names share their first 31 characters each get a sheet of their own.
    [Fact]
    public void ExportAll_GivesClassesWithLongAlikeNamesASheetEach()
    {
        var uids = new[] { Guid.NewGuid(), Guid.NewGuid() };
        // Both names are longer than Excel's 31-character limit for sheet names and share their
        // first 31 characters, "Journeyman Electrician Wireman " included.
        Execute("INSERT INTO dbo.MasterLaborClass (Uid, Name, [Order]) VALUES (@a, 'Journeyman Electrician Wireman Day Shift', 91), (@b, 'Journeyman Electrician Wireman Night Shift', 92)",
                new { a = uids[0], b = uids[1] });
        try
        {
            Run(_main.OpenViewAsync("Labor Rates"));
            ChooseClass("Apprentice");
            var path = Path.Combine(Path.GetTempPath(), $"LaborRates_{Guid.NewGuid():N}.xlsx");
            AnswerSaveDialog(path);

            Click("⬇  Export All");

            // Matches the success message and any failure message alike, so a failed export ends
            // the wait and fails on the next line rather than timing out.
            Until(() => _dialogs.Any(d => d.StartsWith("Export")));
            Assert.Contains(_dialogs, d => d.StartsWith("Exported "));
            using var wb = new XLWorkbook(path);
            var names = wb.Worksheets.Select(ws => ws.Name).ToList();
            // Sheet names must stay distinct when case is ignored, as Excel requires, with one
            // sheet per class.
            Assert.Equal(Query<string>("SELECT Name FROM dbo.MasterLaborClass").Count, names.Distinct(StringComparer.OrdinalIgnoreCase).Count());
            Assert.Equal(2, names.Count(n => n.StartsWith("Journeyman Electrician Wire")));
            File.Delete(path);
        }
        finally { foreach (var uid in uids) DeleteClass(uid); }
    }

    // ── The view, as a user drives it ─────────────────────────────────────────

    Panel Content => _main.Content;

    IEnumerable<Label> Labels() => All<Label>(Content);

    /// <summary>
    /// Clicks the class button, then waits for a grid that has rows and differs from the one shown
    /// before. The comparison with before keeps a stale grid from ending the wait when a class is
    /// chosen again.
    /// </summary>
    DataGridView ChooseClass(string name)
    {
        var before = All<DataGridView>(Content).SingleOrDefault();
        All<Button>(Content).Single(b => b.Text == name).PerformClick();
        DataGridView? grid = null;
        Until(() => (grid = All<DataGridView>(Content).SingleOrDefault()) != null && grid != before && grid.Rows.Count > 0);
        return grid!;
    }

    /// <summary>
    /// Single throws when no button, or more than one, has this exact text, including its symbols
    /// and spacing.
    /// </summary>
    void Click(string text) => All<Button>(Content).Single(b => b.Text == text).PerformClick();

    TextBox Box(string text) => All<TextBox>(Content).Single(t => t.Text == text);

    /// <summary>
    /// Calls the grid's protected OnCellClick through reflection, so the view's cell-click handling
    /// runs as if the user had clicked column 2 of that row. The index is the row's displayed index
    /// after any sort.
    /// </summary>
    static void ClickRow(DataGridView grid, string region)
    {
        var row = grid.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells["Region"].Value == region).Index;
        typeof(DataGridView).GetMethod("OnCellClick", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(grid, new object[] { new DataGridViewCellEventArgs(2, row) });
    }

    static decimal Cell(DataGridView grid, string region, string item, string sub)
    {
        var row = grid.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells["Region"].Value == region);
        // The column name is "_" + the item name's letters and digits + "_" + sub, e.g. "Base
        // Labor Rate" with "Reg" gives "_BaseLaborRate_Reg".
        return (decimal)row.Cells["_" + new string(item.Where(char.IsLetterOrDigit).ToArray()) + "_" + sub].Value;
    }

    /// <summary>
    /// Collects every decimal cell value, row by row and left to right; cells of other types, such
    /// as the region name, are skipped.
    /// </summary>
    static List<decimal> Shown(DataGridView grid) =>
        grid.Rows.Cast<DataGridViewRow>()
            .SelectMany(r => r.Cells.Cast<DataGridViewCell>().Where(c => c.Value is decimal).Select(c => (decimal)c.Value))
            .ToList();

    // Fills in the save dialog an export opens: the file name box, then Save.
    static void AnswerSaveDialog(string path)
    {
        // A WinForms timer ticks on this thread's message loop, so it fires while the dialog is
        // pumping messages.
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (s, e) =>
        {
            var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Export All Labor Rates");
            if (dialog == null) return;
            // Disposing the timer stops further ticks, so the dialog is answered only once.
            timer.Dispose();
            // The file name box is found by its default name and overwritten with the test's path.
            All<ComboBox>(dialog).First(c => c.Text == "LaborRates_All.xlsx").Text = path;
            // The mnemonic's & is removed before the button text is compared.
            All<Button>(dialog).First(b => b.Text.Replace("&", "") == "Save").PerformClick();
        };
        timer.Start();
    }

    // ── The database, read directly ───────────────────────────────────────────

    record Rate(Guid RegionUid, string RegionName, Guid ItemUid, string RateItem, decimal Regular, decimal OT, decimal DT, decimal RatePct);

    List<Rate> Rates(string cls)
    {
        // Single throws unless exactly one class has this name.
        var uid = Query<Guid>("SELECT Uid FROM dbo.MasterLaborClass WHERE Name = @cls", new { cls }).Single();
        // Uses the same query as the app and maps each dynamic row onto a Rate.
        return Query<dynamic>(SqlQueries.LaborRatesForClass, new { classUid = uid })
            .Select(r => new Rate((Guid)r.RegionUid, (string)r.RegionName, (Guid)r.ItemUid, (string)r.RateItem,
                                  (decimal)r.Regular, (decimal)r.OT, (decimal)r.DT, (decimal)r.RatePct))
            .ToList();
    }

    static (decimal, decimal, decimal) Values(Rate r) => (r.Regular, r.OT, r.DT);

    /// <summary>
    /// Runs on the thread pool and blocks until it finishes, so the awaited Dapper call never needs
    /// the WinForms context, which is not pumped while this thread waits.
    /// </summary>
    void Execute(string sql, object args) =>
        Task.Run(async () =>
        {
            using var conn = await _sql.Db.OpenConnectionAsync();
            await conn.ExecuteAsync(sql, args);
        }).Wait();

    void DeleteClass(Guid uid) =>
        Execute("DELETE FROM dbo.MasterLaborClassItem WHERE LaborClassUid = @uid; DELETE FROM dbo.MasterLaborClass WHERE Uid = @uid", new { uid });

    /// <summary>
    /// Works like Execute but returns the rows as a list, with .Result blocking on the pool task.
    /// </summary>
    List<T> Query<T>(string sql, object? args = null) =>
        Task.Run(async () =>
        {
            using var conn = await _sql.Db.OpenConnectionAsync();
            return (await conn.QueryAsync<T>(sql, args)).ToList();
        }).Result;

    // ── WinForms plumbing ─────────────────────────────────────────────────────

    static IEnumerable<T> All<T>(Control root) where T : Control => UiThread.Descendants(root).OfType<T>();

    /// <summary>
    /// Gives up waiting after 30 seconds unless a caller passes another limit.
    /// </summary>
    static void Until(Func<bool> done, int seconds = 30) => UiThread.PumpUntil(done, seconds);

    /// <summary>
    /// Pumps until the task completes, then GetResult rethrows its exception directly rather than
    /// wrapped in an AggregateException.
    /// </summary>
    static void Run(Task task)
    {
        Until(() => task.IsCompleted);
        task.GetAwaiter().GetResult();
    }
}
