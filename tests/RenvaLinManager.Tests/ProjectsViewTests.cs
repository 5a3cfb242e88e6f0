using System.Collections;
using System.ComponentModel;
using System.Reflection;
using LordeNix;
using LordeNix.Data;
using LordeNix.Views;
using Xunit;

namespace RenvaLinManager.Tests;

/// <summary>
/// Project Explorer against the SQL Server stand-in's sample database: the project list and its search, a project's
/// detail pane, its bids (General Conditions, Bid Recap, Crew) and Plan Room, and the rules those tabs compute.
/// The view paints its rows itself, so the tests read the values each row's paint handler draws.
/// </summary>
[Collection("SqlStandIn")]
public class ProjectsViewTests
{
    /// <summary>
    /// The project keys the rule tests pass to BidScreen.
    /// </summary>
    static readonly Guid Riverside = new("b1000000-0000-0000-0000-000000000001");
    static readonly Guid Lincoln = new("b1000000-0000-0000-0000-000000000002");
    /// <summary>
    /// Static, so the cache outlives the per-test class instances: each project's bids screen is
    /// loaded once per run and shared by every rule test that reads it.
    /// </summary>
    static readonly Dictionary<Guid, Control> BidScreens = new();
    readonly SqlStandInFixture _sql;

    public ProjectsViewTests(SqlStandInFixture sql) => _sql = sql;

    [Fact]
    public void ProjectList_ShowsTheSampleProjects_AndFiltersByATypedTerm()
    {
        var form = OpenExplorer();
        Assert.Equal(new[] { "County Library Renovation", "Harbor Retail Center", "Lincoln Elementary Addition",
                             "Riverside Medical Office" }, Listed(form));

        // The explorer has a single text box, its search. Listed reads lvSource again, so it sees
        // the filtered rows.
        Descendants(form.Content).OfType<TextBox>().Single().Text = "peoria";
        Assert.Equal(new[] { "Lincoln Elementary Addition" }, Listed(form));
    }

    [Fact]
    public void ClickingAProject_ShowsItsDetail()
    {
        var form = OpenProject("Riverside Medical Office");
        var texts = Descendants(form.Content).Select(c => c.Text).ToList();
        Assert.Contains("#1001  Riverside Medical Office", texts);
        Assert.Contains("Healthcare", texts);                   // sector
        Assert.Contains("Dana Ruiz", texts);                    // lead estimator
        Assert.Contains("100 River Rd", texts);                 // location
        Assert.Contains("Two-storey clinic", texts);            // notes
        Assert.Contains("https://riverside.example.com", texts);
        Assert.Contains("DATE HISTORY", texts);
    }

    [Fact]
    public void ViewBids_ShowsGeneralConditions_BidRecap_AndCrew_OfTheFirstBid()
    {
        var form = OpenProject("Lincoln Elementary Addition");
        // Captured collects from every paint handler, so the same button can come back more than
        // once; any of them will do.
        Click((Control)Captured(form.Content, "viewBidBtn").First());
        // Waits until a paint handler captures the crew rows, which is the sign the bid's tabs
        // have loaded.
        PumpUntil(() => Captured(form.Content, "cr").Any());

        Assert.Equal("1.0  ·  Base Bid", Descendants(form.Content).OfType<ComboBox>().Single().Text);
        // The label's text ends in two spaces, and the comparison is exact.
        Assert.Equal("Bid Duration Months: 17  ", Descendants(form.Content).Single(c => c.Text.StartsWith("Bid Duration")).Text);
        Assert.Equal(14400m, GcRow(form.Content, "Temporary power")["mAmt"]);   // 1,200 a month × 12 work months
        Assert.Equal(83800m, RecapRow(form.Content, "Framing")["T"]);          // its active item
        var foreman = Captured(form.Content, "cr").Select(Props).Single(r => (string)r["ClassName"] == "Foreman");
        Assert.Equal((58m, 87m, 116m), ((decimal)foreman["RTRate"], (decimal)foreman["OTRate"], (decimal)foreman["DTRate"]));
    }

    // An item's takeoff labor days are shared by its labor rows in proportion to their crew hours, and a class with base
    // rates in two regions shows a row per region, its days counted once.
    [Fact]
    public void Crew_SplitsAnItemsLaborDaysOverItsLaborRows_AndShowsEachRegionsRates()
    {
        var crew = Captured(BidScreen(Lincoln), "cr").Select(Props).ToList();
        var foreman = crew.Single(r => (string)r["ClassName"] == "Foreman");
        // 20 × 12 × 4.3 = 1,032 hours, / 8 = 129 days. The item's 40 takeoff days are split with
        // another labor row of equal crew hours, adding 20, so 149.
        Assert.Equal(149m, (decimal)foreman["TotalDays"]);     // 129 GC days (20 h a week × 12 months × 4.3 / 8) + half of 40
        var apprentice = crew.Where(r => (string)r["ClassName"] == "Apprentice")
            .Select(r => ((decimal)r["RTRate"], (decimal)r["TotalDays"])).OrderBy(r => r.Item1).ToList();
        // Sorted by rate so the check does not depend on row order. Only one of the two region
        // rows carries the class's 20 days; the other shows 0.
        Assert.Equal(new[] { (29.45m, 0m), (33.48m, 20m) }, apprentice);   // North (region order 1) comes first
    }

    [Fact]
    public void ProjectWithoutBids_SaysSo()
    {
        var archive = new DatabaseConnection();
        archive.LoadFromConfig(_sql.Config);
        archive.CurrentDatabase = "RenvaLin_Archive";
        // A project in the archive database that has no bids. A fresh connection is used so the
        // shared one keeps pointing at RenvaLin.
        var view = new ProjectBidsView(archive, new Guid("b1000000-0000-0000-0000-000000000101"), "Maple Street Warehouse", "0998");
        var host = new Panel();
        Ui(() => view.LoadAsync(host));

        var texts = Descendants(host).Select(c => c.Text).ToList();
        Assert.Contains("This project has no bids.", texts);
        // An empty bid list must not come out as an error message.
        Assert.DoesNotContain(texts, t => t.Contains("error", StringComparison.OrdinalIgnoreCase));
    }

    [Fact]
    public void PlanRoom_NamesTheProject_AndSaysThereAreNoDocuments()
    {
        var form = OpenProject("Riverside Medical Office");
        Click((Control)Captured(form.Content, "attBtn").First());
        // Waits until the plan room view is added and has built its contents, not just the bare
        // view.
        PumpUntil(() => form.Content.Controls.OfType<ProjectPlanRoomView>().Any() && Descendants(form.Content).Count() > 3);

        Assert.Contains("#1001  Riverside Medical Office", Captured(form.Content, "subtitle"));
        Assert.Contains("No plan room documents for this project.", Descendants(form.Content).Select(c => c.Text));
    }

    // GC items land in the section their IsReoccurring flag names; a recurring expense with calculation method 5 is a
    // monthly price times the work months, any other method prices it once, and non-recurring items use their own prices.
    [Theory]
    [InlineData("Site supervisor", "Recurring", "lAmt", 59856)]     // 20 h a week × 12 months × 4.3 weeks × 58.00
    [InlineData("Temporary power", "Recurring", "mAmt", 14400)]     // 1,200 a month × 12 months
    [InlineData("Dumpster delivery", "Recurring", "eAmt", 900)]     // 2 × 450, once
    [InlineData("Mobilization", "Non-Recurring", "sAmt", 7500)]
    public void GeneralConditions_SplitRecurringItems_AndPriceMethod5PerMonth(string item, string section, string column, int amount)
    {
        var row = GcRow(BidScreen(Lincoln), item);
        Assert.Equal(section, row["title"]);
        Assert.Equal((decimal)amount, row[column]);
        // Each item fills only one amount column, so its total equals that column.
        Assert.Equal((decimal)amount, row["tot"]);
    }

    // Each recap section row sums the bid's items in that section, per cost category.
    [Theory]
    [InlineData("Sitework", 24000, 3000, 45500)]
    [InlineData("Concrete", 43000, 57000, 104500)]
    public void BidRecap_SectionRowsSumTheirItems(string section, int labor, int material, int total)
    {
        var row = RecapRow(BidScreen(Riverside), section);
        Assert.Equal(((decimal)labor, (decimal)material, (decimal)total), ((decimal)row["L"], (decimal)row["M"], (decimal)row["T"]));
    }

    // The summary card's subtotal is the cost plus adjustments, indirect costs and markups, in that order.
    [Fact]
    public void BidRecap_SummarySubtotal_AddsAdjustmentsIndirectCostsAndMarkups()
    {
        var summary = ((IEnumerable)Captured(BidScreen(Riverside), "summRows").Single()).Cast<object>()
            .Select(r => ((string)Props(r)["Item1"], (decimal)Props(r)["Item3"]))
            .ToList();
        Assert.Equal(1715000m, summary.First(r => r.Item1 == "Cost").Item2);
        // 1,715,000 − 12,500 = 1,702,500, then + 10,500 + 4,200 + 145,000 + 79,750 = 1,941,950.
        Assert.Equal(1715000m - 12500m + 10500m + 4200m + 145000m + 79750m, summary.Single(r => r.Item1 == "Subtotal").Item2);
    }

    // The detail pane's PROJECT INFO and PROJECT DETAILS rows show the project's own values, and its notes sit below
    // the details rather than over the column headers.
    [Fact]
    public void ProjectDetail_ShowsStatus_OfficeHours_AndNotesBelowTheDetails()
    {
        var form = OpenProject("Riverside Medical Office");
        Assert.Equal("Won", DetailValue(form.Content, "Status"));              // the status of its base bid
        Assert.Equal("https://riverside.example.com", DetailValue(form.Content, "Site URL"));
        // Formatted with the current culture, so the expected text matches the view's N2 output on
        // any machine.
        Assert.Equal(80m.ToString("N2"), DetailValue(form.Content, "Office Hrs")); // office man-hours, not dollars
        // The container's position is compared, because the notes box sits inside it.
        var notes = Descendants(form.Content).OfType<RichTextBox>().Single(r => r.Text == "Two-storey clinic").Parent!;
        var lastDetail = Descendants(form.Content).OfType<Label>().Single(l => l.Text == "Est Value");
        Assert.True(notes.Top > lastDetail.Top, $"notes at {notes.Top}, last detail row at {lastDetail.Top}");
    }

    // The header's pending count is the bids neither won nor lost.
    [Fact]
    public void BidsHeader_PendingCount_LeavesOutWonAndLostBids()
    {
        var screen = BidScreen(Riverside);                                     // a won base bid and a lost alternate
        Assert.Equal((2, 1, 0), ((int)Captured(screen, "totalBids").Single(), (int)Captured(screen, "wonBids").Single(),
                                 (int)Captured(screen, "pendingBids").Single()));
    }

    // The value a detail pane row shows beside its caption
    static string DetailValue(Control root, string caption)
    {
        var labels = Descendants(root).OfType<Label>().ToList();
        var cap = labels.Single(l => l.Text == caption);
        // The value label sits 75 px to the right of its caption and 2 px higher, in the same
        // parent. Moving either one breaks this lookup.
        return labels.Single(l => l.Parent == cap.Parent && l.Left == cap.Left + 75 && l.Top == cap.Top - 2).Text;
    }

    // ── Going through the program as a user does ─────────────────────────────────

    MainForm OpenExplorer()
    {
        var form = new MainForm();
        form.Database.LoadFromConfig(_sql.Config);
        Ui(() => form.OpenViewAsync("Project Explorer"));
        return form;
    }

    MainForm OpenProject(string name)
    {
        var form = OpenExplorer();
        // The project list canvas is the DoubleBufferedPanel whose paint handler captures
        // lvSource.
        var canvas = Descendants(form.Content).Single(c => c.GetType().Name == "DoubleBufferedPanel" && Captured(c, "lvSource").Any());
        int index = Listed(form).IndexOf(name);
        // Rows are 46 px high, and y lands 20 px into the chosen row. For example, index 3 gives y
        // = 158. An unlisted name gives index −1, so y = −26, above the list.
        Raise(canvas, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 40, index * 46 + 20, 0));
        // The detail pane has loaded once its View Bids button is captured.
        PumpUntil(() => Captured(form.Content, "viewBidBtn").Any());
        return form;
    }

    // A project's bids screen, loaded once for the rule tests
    Control BidScreen(Guid project)
    {
        // Cached: the rule tests only read the screen and never change it.
        if (BidScreens.TryGetValue(project, out var screen)) return screen;
        var host = new Panel();
        // The name and number are left empty because the rule tests never read the header.
        Ui(() => new ProjectBidsView(_sql.Db, project, "", "").LoadAsync(host));
        return BidScreens[project] = host;
    }

    static List<string> Listed(MainForm form) =>
        ((IEnumerable)Captured(form.Content, "lvSource").First()).Cast<object>().Select(r => (string)Props(r)["Name"]).ToList();

    static Dictionary<string, object?> GcRow(Control root, string item) =>
        Closures(root).Where(c => Field(c, "mAmt") != null && (string?)Field(c, "item") == item)
            .Select(c => new[] { "title", "lAmt", "mAmt", "eAmt", "sAmt", "tot" }.ToDictionary(n => n, n => Field(c, n))).Single();

    static Dictionary<string, object> RecapRow(Control root, string section) =>
        ((IEnumerable)Captured(root, "rows").OfType<IEnumerable>().First(r => r.GetType().IsGenericType)).Cast<object>()
            .Select(Props).Single(r => r["Kind"].ToString() == "Section" && (string)r["Desc"] == section);

    static void Click(Control c) => Raise(c, "OnClick", EventArgs.Empty);

    /// <summary>
    /// Calls the protected On… method, which runs the control's handlers as a real click would.
    /// </summary>
    static void Raise(Control c, string method, EventArgs e) =>
        typeof(Control).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(c, new object[] { e });

    // Runs UI work with a WinForms synchronization context and pumps messages until it is done.
    static void Ui(Func<Task> work)
    {
        // Unlike UiThread.Run, this leaves the context set on the test thread afterwards.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        var task = work();
        PumpUntil(() => task.IsCompleted);
        // Rethrows any exception from the work so the test fails with it.
        task.GetAwaiter().GetResult();
    }

    static void PumpUntil(Func<bool> done)
    {
        UiThread.PumpUntil(done, 30);
        // One more pass, for messages posted by the step that met the condition.
        Application.DoEvents();
    }

    static IEnumerable<Control> Descendants(Control root) => UiThread.Descendants(root);

    // The closures of the paint handlers under root (the state each owner-drawn row paints)
    static IEnumerable<object> Closures(Control root)
    {
        // Looks up the static key for the Paint event under either name, PaintEvent or EventPaint,
        // whichever the running Windows Forms defines.
        var key = typeof(Control).GetField("PaintEvent", BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(null)
               ?? typeof(Control).GetField("EventPaint", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null);
        var events = typeof(Component).GetProperty("Events", BindingFlags.NonPublic | BindingFlags.Instance)!;
        return new[] { root }.Concat(Descendants(root))
            .Select(c => ((EventHandlerList)events.GetValue(c))[key])
            .Where(d => d != null).SelectMany(d => d!.GetInvocationList()).Select(d => d.Target).Where(t => t != null)!;
    }

    static List<object> Captured(Control root, string name) =>
        Closures(root).Select(c => Field(c, name)).OfType<object>().Distinct().ToList();

    // A captured variable, looked up in the closure and the enclosing scopes it links to
    static object? Field(object closure, string name)
    {
        foreach (var f in closure.GetType().GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
        {
            if (f.Name == name) return f.GetValue(closure);
            // A closure whose type name contains DisplayClass links to an enclosing scope. It is
            // searched depth-first, and the first match wins.
            if (f.FieldType.Name.Contains("DisplayClass") && f.GetValue(closure) is { } outer && Field(outer, name) is { } v) return v;
        }
        return null;
    }

    // Public properties and fields of a row object (values that are null left out)
    static Dictionary<string, object> Props(object o) =>
        o.GetType().GetProperties().Select(p => (p.Name, Value: p.GetValue(o)))
            .Concat(o.GetType().GetFields().Select(f => (f.Name, Value: f.GetValue(o))))
            .Where(p => p.Value != null).ToDictionary(p => p.Name, p => p.Value!);
}
