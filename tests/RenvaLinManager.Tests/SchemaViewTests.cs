/*
 * Drives the schema view through its own controls. Each test finds controls by type inside the
 * hosted view and clicks navigation panels through the protected OnClick. It then pumps the
 * Windows Forms message loop until the status label reports an outcome. The constructor shows the
 * form and waits for LoadAsync to finish, so every test starts on a loaded view. Every class in
 * the SqlStandIn collection shares one database fixture. Outputs are checked against fixed sample
 * values: padded column text, counts and Uids.
 */
using System.Reflection;
using LordeNix.Views;
using Xunit;

namespace RenvaLinManager.Tests;

/// <summary>
/// The Schema Inspector against the SQL Server stand-in: the view loaded into a shown form as MainForm does,
/// a bid picked in its Bid list and its navigation entries clicked.
/// </summary>
[Collection("SqlStandIn")]
public sealed class SchemaViewTests : IDisposable
{
    private readonly Form _form = new() { Width = 1200, Height = 800 };
    /// <summary>
    /// Docked to fill the 1200 x 800 form, so the view lays out at that size.
    /// </summary>
    private readonly Panel _host = new() { Dock = DockStyle.Fill };
    private readonly SchemaView _view;

    public SchemaViewTests(SqlStandInFixture sql)
    {
        // The form is shown before the view loads into the host, so loading happens in a visible,
        // created form.
        _form.Controls.Add(_host);
        _form.Show();
        _view = new SchemaView(sql.Db);
        var load = _view.LoadAsync(_host);
        // LoadAsync's continuations need the message loop to run, so the constructor pumps until
        // the task completes and fails after 60 s.
        Pump(() => load.IsCompleted);
    }

    public void Dispose() => _form.Dispose();

    /// <summary>
    /// PumpUntil throws TimeoutException when done is still false after 60 seconds.
    /// </summary>
    private static void Pump(Func<bool> done) => UiThread.PumpUntil(done, 60);

    private IEnumerable<Control> All(Control c) => UiThread.Descendants(c);
    /// <summary>
    /// Single throws unless the view holds exactly one multiline TextBox, so a layout change with a
    /// second one fails every test.
    /// </summary>
    private TextBox Output => All(_host).OfType<TextBox>().Single(t => t.Multiline);
    private ComboBox Bids => All(_host).OfType<ComboBox>().Single();
    /// <summary>
    /// The status text is the only label inside the view's only FlowLayoutPanel.
    /// </summary>
    private Label Status => All(_host).OfType<FlowLayoutPanel>().Single().Controls.OfType<Label>().Single();

    /// <summary>Picks a project in the Bid list; the view moves on to its first bid.</summary>
    private void SelectProject(string project) =>
        Bids.SelectedIndex = Bids.Items.Cast<object>().ToList().FindIndex(i => i.ToString()!.Contains(project));

    /// <summary>Clicks a navigation entry and waits for the text it shows.</summary>
    private string Click(string entry)
    {
        // Navigation entries are Panels that carry their entry name in Tag.
        var btn = All(_host).OfType<Panel>().Single(p => Equals(p.Tag, entry));
        // Cleared first so the wait below cannot stop on a "Done" left over from the previous
        // click.
        Status.Text = "";
        // Panel has no public PerformClick, so the protected OnClick is invoked through reflection
        // to raise Click.
        typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(btn, new object[] { EventArgs.Empty });
        // Any of the three end texts stops the wait; "No bid" lets a click with no bid selected
        // finish instead of timing out.
        Pump(() => Status.Text.Contains("Done") || Status.Text.Contains("Error") || Status.Text.Contains("No bid"));
        return Output.Text;
    }

    [Fact]
    public void BidAnalysis_OpensOnTheFirstBid_SoItsQueriesRunWithoutTouchingTheBidList()
    {
        // the list opens on the newest project's first bid (#1004, Library Base Bid), not on the heading above it
        Assert.Contains("Bid 0   -   Base Bid", Bids.SelectedItem!.ToString());

        var gc = Click("GC Data Dump");
        Assert.Contains("GRANDCALC DATA  (BidUid = b0000000-0000-0000-0000-000000000007)", gc);
        var rates = Click("Labor Rates (Bid)");
        Assert.Contains("LABOR RATES FOR BID", rates);
        Assert.Contains("Done", Status.Text);
        foreach (var text in new[] { gc, rates })
            Assert.DoesNotContain("ERROR", text);
    }

    [Fact]
    public void BidAnalysis_EachEntryDumpsTheSelectedBid()
    {
        SelectProject("#1001");

        var gc = Click("GC Data Dump");
        Assert.Contains("GRANDCALC DATA  (BidUid = b0000000-0000-0000-0000-000000000001)", gc);
        Assert.Contains("Total GCItems catalog items: 4", gc);
        Assert.Contains("LABOR                x 2      -- Labor Items", gc);
        Assert.Contains("GENERAL              x 2      -- General Company Terms", gc);
        Assert.Contains("Superintendent", gc);
        var recap = Click("Recap Data");
        Assert.Contains("BondRate               = 1.2000", recap);
        var settings = Click("Bid Settings");
        Assert.Contains("GCSettings rows for this bid: 1", settings);
        Assert.Contains("BidTotal rows: 1", settings);
        var rates = Click("Labor Rates (Bid)");
        // The counted space runs pin the padded column layout, while the rate numbers may be any
        // digits, commas or points.
        Assert.Matches(@"\n-- Foreman\r?\n  Default {19}Base Labor Rate {16}Reg:[\d,.]+  OT:[\d,.]+  DT:[\d,.]+", rates);   // a GC item's master class
        var crew = Click("Crew Data Dump");
        Assert.Contains("Project #1001 - Riverside Medical Office  |  Bid 1: Base Bid", crew);
        Assert.Contains("Total classes: 2", crew);
        foreach (var text in new[] { gc, recap, settings, rates, crew })
            Assert.DoesNotContain("ERROR", text);
    }

    [Fact]
    public void Schema_EachEntryDumpsTheDatabaseStructure()
    {
        var gc = Click("GC Schema");
        Assert.Contains("-- BidGCItem ---", gc);
        Assert.Contains("TypeSource                               nvarchar(50)", gc);
        var recap = Click("Recap Schema");
        Assert.Contains("-- BidTotal ---", recap);
        var tables = Click("All Tables + Counts");
        // Matches the Bid row of the inventory with 10 columns and 8 rows, the same counts
        // SqlStandInTests reads from the queries.
        Assert.Matches(@"\nBid +10 +8 ", tables);
        Assert.Contains("Total: 45 tables", tables);
        var indexes = Click("Indexes & Keys");
        Assert.Contains("  Bid_pkey                                           [PK UNIQUE CLUSTERED]  (Uid)", indexes);
        Assert.Contains("  IX_BidGCItem_BidUid_Order                          [NONCLUSTERED]  (BidUid, Order)", indexes);
        var fks = Click("Foreign Keys");
        // Carriage returns are stripped so the two-line expectation holds with either CRLF or LF
        // line endings.
        Assert.Contains("-- Bid\n  BidProjectUid                  -> BidProject.Uid   (FK: FK_Bid_BidProject)", fks.Replace("\r", ""));
        foreach (var text in new[] { gc, recap, tables, indexes, fks })
            Assert.DoesNotContain("ERROR", text);
    }

    [Fact]
    public void SchemaText_ListsEachColumnOnceUnderItsOwnType()
    {
        // Called directly rather than through a click, so the task itself is pumped to completion.
        var dump = _view.GetSchemaTxtAsync();
        Pump(() => dump.IsCompleted);

        // the Bid table's block: its name, then one line per column (nvarchar shares its system type with sysname)
        var lines = dump.Result.Replace("\r", "").Split('\n').ToList();
        // Takes the lines after the one reading exactly "Bid", up to the first blank line.
        var bid = lines.Skip(lines.IndexOf("Bid") + 1).TakeWhile(l => l != "").ToList();
        Assert.Equal(10, bid.Count);
        Assert.Single(bid, "    BidName - nvarchar");
        Assert.DoesNotContain("sysname", dump.Result);
    }

    [Fact]
    public void MasterData_EachEntryDumpsTheMasterTables()
    {
        var labor = Click("Labor Classes + Rates");
        Assert.Contains("5 classes   3 regions", labor);
        Assert.Matches(@"\n  North {21}Base Labor Rate {16}Reg:[\d,.]+  OT:[\d,.]+  DT:[\d,.]+", labor);   // the labor tests change the rates
        var catalog = Click("Material Catalog");
        // The expected date is computed from today's date, minus 20 days, in yyyy-MM-dd form.
        Assert.Contains($"CON-3000                                 CY         $   145.0000 {DateTime.Today.AddDays(-20):yyyy-MM-dd}", catalog);   // sample data: 20 days ago
        var regions = Click("Labor Regions");
        Assert.Contains("  [01] North  (Uid: a0000000-0000-0000-0000-000000000002)", regions);
        foreach (var text in new[] { labor, catalog, regions })
            Assert.DoesNotContain("ERROR", text);
    }

    [Fact]
    public void Combined_FullDiagnosticHoldsEveryDumpOfTheBid_AndCopyTakesIt()
    {
        SelectProject("#1001");

        var text = Click("Full Diagnostic");

        Assert.Contains("GRANDCALC DATA", text);
        Assert.Contains("BID RECAP DATA", text);
        Assert.Contains("GCSettings rows for this bid: 1", text);
        Assert.Contains("LABOR RATES FOR BID", text);
        Assert.Contains("CREW DATA DUMP", text);

        // PerformClick works here because Copy is a real Button, unlike the Panel entries.
        All(_host).OfType<Button>().Single(b => b.Text == "Copy").PerformClick();
        // The clipboard must hold the whole diagnostic text just shown, unchanged.
        Assert.Equal(text, Clipboard.GetText());
        Assert.Contains("Copied to clipboard", Status.Text);
    }
}
