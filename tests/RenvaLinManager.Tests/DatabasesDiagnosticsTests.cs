/*
 * Runs the Database Manager and Diagnostics views against the shared SQL fixture server, driving
 * them through their own buttons, tab strip and section panels and checking what they show and
 * what they change. Each instance hosts views in its own shown form, points XDG_CONFIG_HOME at a
 * fresh temporary profile, and logs every confirmation while answering Yes or OK; Dispose undoes
 * all three. Private fields and protected handlers are reached by reflection, waits pump the UI
 * loop, and direct queries run on a pool thread. Data and schema changes are undone in finally
 * blocks.
 */
using System.Drawing;
using System.Reflection;
using Dapper;
using LordeNix;
using LordeNix.Data;
using LordeNix.Helpers;
using LordeNix.Views;
using Xunit;

namespace RenvaLinManager.Tests;

/// <summary>
/// The Database Manager and Diagnostics against the SQL Server stand-in: each view loaded into a shown form, its own
/// buttons clicked, confirmations answered through <see cref="EvtavanDialog.Responder"/>.
/// </summary>
[Collection("SqlStandIn")]
public sealed class DatabasesDiagnosticsTests : IDisposable
{
    /// <summary>
    /// Flags wide enough to reach private fields, protected On… handlers and static fields alike.
    /// </summary>
    private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
    private readonly SqlStandInFixture _sql;
    private readonly Form _form = new() { Width = 1200, Height = 800 };
    private readonly Panel _host = new() { Dock = DockStyle.Fill };
    private readonly List<string> _dialogs = new();
    /// <summary>
    /// A unique profile path per instance. The constructor points XDG_CONFIG_HOME there, and
    /// Dispose deletes it, ignoring any failure.
    /// </summary>
    private readonly string _profile = Path.Combine(Path.GetTempPath(), "renvalin-diag-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The value the variable had before, put back in Dispose; if it was null, the variable is
    /// cleared again.
    /// </summary>
    private readonly string? _configHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    public DatabasesDiagnosticsTests(SqlStandInFixture sql)
    {
        _sql = sql;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _profile);
        _form.Controls.Add(_host);
        _form.Show();
        // Each dialog is logged as "caption: text". YesNo prompts are answered Yes so
        // confirmations go ahead, and any other prompt gets OK.
        EvtavanDialog.Responder = (text, caption, buttons) =>
        {
            _dialogs.Add(caption + ": " + text);
            return buttons == MessageBoxButtons.YesNo ? DialogResult.Yes : DialogResult.OK;
        };
    }

    public void Dispose()
    {
        EvtavanDialog.Responder = null;
        _form.Dispose();
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _configHome);
        try { Directory.Delete(_profile, true); } catch { }
    }

    /// <summary>
    /// Pumps the UI message loop until done returns true, with 60 passed as the limit.
    /// </summary>
    private static void Pump(Func<bool> done) => UiThread.PumpUntil(done, 60);

    private static IEnumerable<Control> All(Control c) => UiThread.Descendants(c);
    private static object? Get(object o, string name) => o.GetType().GetField(name, Any)!.GetValue(o);
    /// <summary>
    /// Invokes a protected Control handler such as OnPaint or OnMouseClick by name, raising the
    /// event without real input.
    /// </summary>
    private static void Raise(Control c, string method, EventArgs e) =>
        typeof(Control).GetMethod(method, Any)!.Invoke(c, new object[] { e });

    private void Load(BaseView view)
    {
        // LoadAsync is not awaited. Pumping keeps the UI thread running its continuations until
        // the task completes.
        var load = view.LoadAsync(_host);
        Pump(() => load.IsCompleted);
    }

    private AppConfig Config(params string[] databases)
    {
        // Only the fixture's first server connection is copied. The listed names become known
        // databases whether or not they exist on the server.
        var config = new AppConfig { ServerConnections = { _sql.Config.ServerConnections[0] } };
        config.KnownDatabases.AddRange(databases);
        return config;
    }

    // off the UI thread, which only the pumping waits keep
    private T Scalar<T>(string database, string sql, object? args = null) => Task.Run(async () =>
    {
        // Each call opens its own connection to the named database.
        using var conn = await _sql.Db.OpenConnectionAsync(database);
        return await conn.ExecuteScalarAsync<T>(sql, args);
    }).GetAwaiter().GetResult();

    private void Exec(string database, string sql) => Task.Run(async () =>
    {
        using var conn = await _sql.Db.OpenConnectionAsync(database);
        await conn.ExecuteAsync(sql);
    }).GetAwaiter().GetResult();

    /// <summary>Clicks a tab of the Database Manager's tab strip (painted first, so it knows where its tabs are).</summary>
    private static void SelectTab(DatabasesView view, string mode)
    {
        // The tab strip is the top-docked panel inside the sync panel.
        var tabs = ((Panel)Get(view, "_syncPanel")!).Controls.OfType<Panel>().Single(p => p.Dock == DockStyle.Top);
        // Painting into an offscreen bitmap lets the strip lay out its tabs before any click is
        // raised.
        using (var bmp = new Bitmap(tabs.Width, tabs.Height))
        using (var g = Graphics.FromImage(bmp))
            Raise(tabs, "OnPaint", new PaintEventArgs(g, tabs.ClientRectangle));
        // Clicks step right 8 pixels at a time at height 20 until _syncMode reports the wanted tab
        // or the strip's width runs out. The assertion then catches a miss.
        for (int x = 0; x < tabs.Width && (string)Get(view, "_syncMode")! != mode; x += 8)
            Raise(tabs, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, x, 20, 0));
        Assert.Equal(mode, Get(view, "_syncMode"));
    }

    /// <summary>
    /// Finds the one row whose key column text equals key, and reads a null cell as empty.
    /// </summary>
    private static string Cell(DataGridView grid, string keyColumn, string key, string column) =>
        grid.Rows.Cast<DataGridViewRow>().Single(r => Equals(r.Cells[keyColumn].Value?.ToString(), key)).Cells[column].Value?.ToString() ?? "";

    // the labor rate the archive sample has older
    private const string Rate = @"WHERE LaborClassUid='7c000000-0000-0000-0000-000000000001'
        AND LaborRegionUid='a0000000-0000-0000-0000-000000000001' AND ItemName='Base Labor Rate'";

    [Fact]
    public void DatabaseManager_ScansComparesSyncsLaborRatesAndSwitches()
    {
        using var shell = new MainForm();
        shell.Database.LoadFromConfig(Config("RenvaLin", "RenvaLin_Archive", "RenvaLin_Offline"));
        var view = new DatabasesView(shell.Database);
        Load(view);

        // cards: both samples online with their counts, the database with nothing behind it offline
        var cards = ((System.Collections.IEnumerable)Get(view, "_dbs")!).Cast<object>().ToDictionary(d => (string)Get(d, "Name")!);
        long live = Scalar<long>("RenvaLin", "SELECT COUNT(*) FROM dbo.Bid WHERE IsDeleted=0");
        long archive = Scalar<long>("RenvaLin_Archive", "SELECT COUNT(*) FROM dbo.Bid WHERE IsDeleted=0");
        // The two samples must differ in bid count, or the per-database checks below could pass
        // with the counts swapped.
        Assert.NotEqual(live, archive);
        Assert.Equal(live, (long)(int)Get(cards["RenvaLin"], "Bids")!);
        Assert.Equal(archive, (long)(int)Get(cards["RenvaLin_Archive"], "Bids")!);
        Assert.True((bool)Get(cards["RenvaLin_Archive"], "Online")!);
        Assert.False((bool)Get(cards["RenvaLin_Offline"], "Online")!);

        // Compare: row counts per online database
        Pump(() => All(_host).OfType<DataGridView>().Any());
        var compare = All(_host).OfType<DataGridView>().Single();
        // Only online databases get a column, so the offline one is absent.
        Assert.Equal(new[] { "Metric", "RenvaLin", "RenvaLin_Archive" }, compare.Columns.Cast<DataGridViewColumn>().Select(c => c.Name));
        Assert.Equal($"{live:N0}", Cell(compare, "Metric", "Bids", "RenvaLin"));
        Assert.Equal($"{archive:N0}", Cell(compare, "Metric", "Bids", "RenvaLin_Archive"));

        // Sync labor rates from the active database into the archive
        var syncPanel = (Panel)Get(view, "_syncPanel")!;
        var tabs = syncPanel.Controls.OfType<Panel>().Single(p => p.Dock == DockStyle.Top);
        // The same paint-then-sweep as SelectTab, done inline.
        using (var bmp = new Bitmap(tabs.Width, tabs.Height))
        using (var g = Graphics.FromImage(bmp))
            Raise(tabs, "OnPaint", new PaintEventArgs(g, tabs.ClientRectangle));
        for (int x = 0; x < tabs.Width && (string)Get(view, "_syncMode")! != "labor"; x += 8)
            Raise(tabs, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, x, 20, 0));
        Assert.Equal("labor", Get(view, "_syncMode"));
        var archiveRate = Scalar<decimal>("RenvaLin_Archive", "SELECT RegularTimeVal FROM dbo.MasterLaborClassItem " + Rate);
        // The archive's other rate columns are saved as one ;-separated string so the finally
        // block can put the row back.
        var old = Scalar<string>("RenvaLin_Archive", "SELECT CONCAT(OverTimeVal, ';', DoubleTimeVal, ';', Rate) FROM dbo.MasterLaborClassItem " + Rate).Split(';');
        var liveRate = Scalar<decimal>("RenvaLin", "SELECT RegularTimeVal FROM dbo.MasterLaborClassItem " + Rate);
        // The rates must start apart, so equal rates afterwards show the sync copied the value.
        Assert.NotEqual(liveRate, archiveRate);
        try
        {
            All((Panel)Get(view, "_targetList")!).OfType<CheckBox>().Single(c => c.Text == "RenvaLin_Archive").Checked = true;
            var sync = (Button)Get(view, "_btnSync")!;
            var status = (Label)Get(view, "_syncStatusLbl")!;
            sync.PerformClick();
            // The Sync button is enabled again when the run ends, so its Enabled flag marks
            // completion.
            Pump(() => sync.Enabled);
            Assert.StartsWith("✓ Done", status.Text);
            // The sync runs only after the overwrite confirmation, which names the target and is
            // answered Yes here.
            Assert.Contains(_dialogs, d => d.StartsWith("Confirm Overwrite Sync") && d.Contains("RenvaLin_Archive"));
            Assert.Equal(liveRate, Scalar<decimal>("RenvaLin_Archive", "SELECT RegularTimeVal FROM dbo.MasterLaborClassItem " + Rate));
        }
        finally
        {
            // Scalar<int> only runs the UPDATE. Restoring the saved values returns the archive to
            // its sample state for the other tests.
            Scalar<int>("RenvaLin_Archive", "UPDATE dbo.MasterLaborClassItem SET RegularTimeVal=@r, OverTimeVal=@o, DoubleTimeVal=@d, Rate=@rate " + Rate,
                new { r = archiveRate, o = decimal.Parse(old[0]), d = decimal.Parse(old[1]), rate = decimal.Parse(old[2]) });
        }

        // Switch: the views the shell opens next read the archive
        All(_host).OfType<Button>().Single(b => b.Text == "Switch →").PerformClick();
        // The switch changes the shell's shared connection, so views opened after it read the
        // archive.
        Assert.Equal("RenvaLin_Archive", shell.Database.CurrentDatabase);
        var open = shell.OpenViewAsync("Diagnostics");
        Pump(() => open.IsCompleted);
        Assert.Contains("RenvaLin_Archive", shell.Text);
        // The size section's file list must name the archive, showing Diagnostics queried it.
        var files = Section(shell.Content, "size");
        Assert.Contains("RenvaLin_Archive", ((System.Data.DataTable)files.DataSource).Rows.Cast<System.Data.DataRow>().Select(r => r["File"]));
    }

    [Fact]
    public void DatabaseManager_SyncTabOpenedWhileCountsLoad_KeepsItsOwnControls()
    {
        var db = new DatabaseConnection();
        db.LoadFromConfig(Config("RenvaLin", "RenvaLin_Archive"));
        var view = new DatabasesView(db);
        // an open transaction that altered Employee (the last table counted) holds the row counts back
        using var hold = Task.Run(() => _sql.Db.OpenConnectionAsync("RenvaLin")).GetAwaiter().GetResult();
        var tx = hold.BeginTransaction();
        // The ALTER runs inside the transaction, so its locks last until the rollback below.
        hold.Execute("ALTER TABLE dbo.Employee ADD HeldByTest INT", transaction: tx);
        Load(view);

        // the compare tab's row counts are still loading when the user opens Labor Rates
        var loading = All(_host).OfType<Label>().Single(l => l.Text == "Loading counts…");
        Assert.True(loading.Visible);
        // The tab is switched while the counts are still pending, and only then is the hold
        // released.
        SelectTab(view, "labor");
        tx.Rollback();
        // When the counts finish, the loading label hides. The late result must not have put the
        // compare grid or its Refresh button into the Labor Rates content.
        Pump(() => !loading.Visible);
        var content = ((Panel)Get(view, "_syncPanel")!).Controls.OfType<Panel>().Single(p => p.Dock == DockStyle.Fill);
        Assert.Empty(All(content).OfType<DataGridView>());
        Assert.DoesNotContain(All(content).OfType<Button>(), b => b.Text == "↻  Refresh");
        Assert.Contains(All(content).OfType<Button>(), b => b.Text == "Start labor sync");
    }

    /// <summary>Clicks a Diagnostics section and waits for its grid (null for the sections without one).</summary>
    private static DataGridView Section(Control host, string id)
    {
        // Section panels are identified by their Tag, and OnClick is raised directly on the panel.
        Raise(All(host).OfType<Panel>().Single(p => Equals(p.Tag, id)), "OnClick", EventArgs.Empty);
        Pump(() => !All(host).OfType<Label>().Any(l => l.Text.StartsWith("Loading")));
        Assert.DoesNotContain(All(host).OfType<Label>(), l => l.Text.StartsWith("Error"));
        // SingleOrDefault gives null when the section has no grid and throws if it shows more than
        // one.
        return All(host).OfType<DataGridView>().SingleOrDefault()!;
    }

    [Fact]
    public void Diagnostics_ShowsSizesAndHealth_RunsRepairTools_ListsCrashes()
    {
        var db = new DatabaseConnection();
        db.LoadFromConfig(Config("RenvaLin"));
        var view = new DiagnosticsView(db);
        Load(view);

        var files = Section(_host, "size");
        // The size section lists exactly the data file and the _log file, compared in sorted
        // order.
        Assert.Equal(new[] { "RenvaLin", "RenvaLin_log" }, files.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells["File"].Value).OrderBy(f => f));
        Assert.True(Convert.ToDecimal(Cell(files, "File", "RenvaLin", "Size MB")) > 0);

        var tables = Section(_host, "tables");
        // This count includes deleted bids, matching the table's total row count.
        Assert.Equal(Scalar<long>("RenvaLin", "SELECT COUNT(*) FROM dbo.Bid"), Convert.ToInt64(Cell(tables, "Table", "Bid", "Rows")));
        var export = Path.Combine(_profile, "TableSizes.xlsx");
        Directory.CreateDirectory(_profile);
        // The workbook goes into the temporary profile, so Dispose removes it.
        ExportHelper.SaveWorkbook(ExportHelper.TableFromGrid(tables), export, "Table Sizes");
        Assert.True(new FileInfo(export).Length > 0);

        // Each of these sections must load without an error label and show a grid.
        foreach (var id in new[] { "missing", "waits", "active", "indexes" })
            Assert.NotNull(Section(_host, id));
        All(_host).OfType<Button>().Single(b => b.Text == "Copy Rebuild Script").PerformClick();
        Assert.Contains(_dialogs, d => d.StartsWith("Index Script Ready"));

        // Repair tools, each confirmed, each reporting its result
        Section(_host, "repair");
        // The repair section offers exactly four tools, each with a Run button and a result label
        // in the same parent.
        var runs = All(_host).OfType<Button>().Where(b => b.Text == "Run").ToList();
        Assert.Equal(4, runs.Count);
        foreach (var run in runs)
        {
            run.PerformClick();
            Pump(() => run.Enabled);
            // On failure the assertion message is the log text, so the cause shows in the test
            // output.
            Assert.True(run.Parent!.Controls.OfType<Label>().Single().Text.StartsWith("✓"), All(_host).OfType<RichTextBox>().Single().Text);
        }
        // Each run needed its own confirmation, answered Yes by the responder.
        Assert.Equal(4, _dialogs.Count(d => d.StartsWith("Confirm: Run '")));
        Assert.DoesNotContain("✕", All(_host).OfType<RichTextBox>().Single().Text);

        // the crash log lists what RecordCrash recorded
        var message = "InvalidOperationException: " + Guid.NewGuid();
        DiagnosticsView.RecordCrash("UI Thread", message);
        Section(_host, "crashes");
        // Crash entries are panels 76 pixels high, and at least one must appear.
        Assert.NotEmpty(All(_host).OfType<Panel>().Where(p => p.Height == 76));
        // The file at the view's private static CrashLogPath must hold the recorded message.
        Assert.Contains(message, File.ReadAllText((string)typeof(DiagnosticsView).GetField("CrashLogPath", Any)!.GetValue(null)!));
    }

    [Fact]
    public void Diagnostics_TablesOutsideDbo_GetValidIndexNamesAndRebuild_ActiveRefreshShowsErrors()
    {
        // a table in a schema of its own: two foreign keys no index leads with, read by a sequential scan
        Exec("RenvaLin", "CREATE SCHEMA audit");
        // Exceptions that reach the UI thread are collected so the Refresh check can require that
        // none were raised.
        var errors = new List<Exception>();
        void OnUiError(object sender, ThreadExceptionEventArgs e) => errors.Add(e.Exception);
        Application.ThreadException += OnUiError;
        try
        {
            Exec("RenvaLin", @"CREATE TABLE audit.BidNote (Uid uuid NOT NULL PRIMARY KEY,   -- the stand-in's name for uniqueidentifier
                BidUid uuid REFERENCES dbo.Bid (Uid), BidProjectUid uuid REFERENCES dbo.BidProject (Uid), Note varchar(200))");
            // Scanning the new table gives the server a query to record missing-index suggestions
            // for.
            Scalar<long>("RenvaLin", "SELECT COUNT(*) FROM audit.BidNote");
            // Waits until the server lists two missing-index rows that mention the audit table.
            Pump(() => Scalar<int>("RenvaLin", "SELECT COUNT(*) FROM sys.dm_db_missing_index_details WHERE statement LIKE '%audit%'") == 2);

            var db = new DatabaseConnection();
            db.LoadFromConfig(Config("RenvaLin"));
            var view = new DiagnosticsView(db);
            Load(view);

            // each suggested statement names its index with a one-part name, none twice
            var statements = Section(_host, "missing").Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells["Create Statement"].Value).ToList();
            // Both suggestions must target the audit table by its three-part name.
            Assert.Equal(2, statements.Count(s => s.Contains(" ON [RenvaLin].[audit].[bidnote] (")));
            // The index name is the text between "CREATE INDEX " and " ON ": "CREATE INDEX IX_a ON
            // [...]" gives "IX_a".
            var names = statements.Select(s => s.Substring("CREATE INDEX ".Length, s.IndexOf(" ON ") - "CREATE INDEX ".Length)).ToList();
            Assert.All(names, n => Assert.DoesNotContain(".", n));
            Assert.Equal(names.Count, names.Distinct().Count());

            // Rebuild all indexes reaches the table outside dbo too
            Section(_host, "repair");
            // The topmost Run button belongs to the first repair tool, the index rebuild.
            var rebuild = All(_host).OfType<Button>().Where(b => b.Text == "Run").OrderBy(b => b.Parent!.Top).First();
            rebuild.PerformClick();
            Pump(() => rebuild.Enabled);
            var log = All(_host).OfType<RichTextBox>().Single().Text;
            Assert.Contains("Rebuilding [audit].[bidnote]", log);
            // No warning mark may appear in the log.
            Assert.DoesNotContain("⚠", log);

            // Active Queries' Refresh when the database cannot be reached: the error is shown
            Section(_host, "active");
            // Pointing the connection at a database that does not exist makes the next query fail.
            db.CurrentDatabase = "RenvaLin_Offline";
            All(_host).OfType<Button>().Single(b => b.Text == "↻  Refresh").PerformClick();
            // Waits for either outcome, an exception on the UI thread or an error label, so the
            // assertions can tell which one happened.
            Pump(() => errors.Count > 0 || All(_host).OfType<Label>().Any(l => l.Text.StartsWith("Error")));
            Assert.Empty(errors);
            Assert.Contains("RenvaLin_Offline", All(_host).OfType<Label>().Single(l => l.Text.StartsWith("Error")).Text);
        }
        finally
        {
            Application.ThreadException -= OnUiError;
            // The table is dropped before its schema, since a schema must be empty to be dropped.
            Exec("RenvaLin", "DROP TABLE IF EXISTS audit.BidNote");
            Exec("RenvaLin", "DROP SCHEMA audit");
        }
    }
}
