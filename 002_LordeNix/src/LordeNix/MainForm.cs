using LordeNix.Data;
using LordeNix.Theme;
using LordeNix.Views;

namespace LordeNix;

/// <summary>
/// The application shell: one <see cref="DatabaseConnection"/> loaded from
/// <see cref="AppConfig"/>, a navigation list with an entry per view, and the
/// <see cref="Content"/> area the open view fills.
/// </summary>
public class MainForm : Form
{
    private readonly AppConfig _config;
    private readonly DatabaseConnection _db = new();
    private readonly Panel _nav;
    private readonly List<Button> _navButtons = new();
    /// <summary>
    /// The view now open; it is disposed when another view opens.
    /// </summary>
    private BaseView? _open;

    /// <summary>Navigation entries: title and how the view is created.</summary>
    private readonly List<(string Title, Func<DatabaseConnection, BaseView> Create)> _views = new()
    {
        ("Project Explorer",      db => new ProjectsView(db)),
        ("All Bids",              db => new BidsView(db)),
        ("Bid Comparison",        db => new BidCompareView(db)),
        ("Reports",               db => new ReportsView(db)),
        ("Win Rate Analytics",    db => new WinRateView(db)),
        ("Estimators",            db => new EstimatorsView(db)),
        ("Materials",             db => new MaterialsView(db)),
        ("Material Price Alerts", db => new MaterialAlertsView(db)),
        ("Labor Rates",           db => new LaborView(db)),
        ("Database Manager",      db => new DatabasesView(db)),
        ("Diagnostics",           db => new DiagnosticsView(db)),
        ("Schema Inspector",      db => new SchemaView(db)),
    };

    /// <summary>The area next to the navigation that views fill.</summary>
    public Panel Content { get; }

    public DatabaseConnection Database => _db;

    public MainForm()
    {
        _config = AppConfig.Load();
        AppTheme.Apply(_config.DarkTheme);
        _db.LoadFromConfig(_config);

        Text          = "RenvaLin Manager";
        StartPosition = FormStartPosition.CenterScreen;
        // A saved width of 0 or less counts as no saved size, and the 1280×800 default is used.
        Size          = _config.RememberWindowSize && _config.WindowWidth > 0
                          ? new Size(_config.WindowWidth, _config.WindowHeight)
                          : new Size(1280, 800);
        BackColor     = AppTheme.BgMain;
        Font          = AppTheme.BodyFont;

        Content = new Panel { Dock = DockStyle.Fill, BackColor = AppTheme.BgMain };
        _nav    = new Panel { Dock = DockStyle.Left, Width = 220, BackColor = AppTheme.Sidebar, AutoScroll = true };

        var brand = new Label
        {
            Text = "RenvaLin", Font = AppTheme.BrandFont, ForeColor = AppTheme.Blue,
            Dock = DockStyle.Top, Height = 40, Padding = new Padding(16, 10, 0, 0)
        };
        var sub = new Label
        {
            Text = "MANAGER", Font = AppTheme.BrandSubFont, ForeColor = AppTheme.SidebarText,
            Dock = DockStyle.Top, Height = 28, Padding = new Padding(18, 0, 0, 8)
        };

        // Docked Top: the last added sits highest, so add in reverse order.
        for (int i = _views.Count - 1; i >= 0; i--)
        {
            var entry = _views[i];
            var btn = new Button
            {
                Text = "   " + entry.Title, Dock = DockStyle.Top, Height = 38, FlatStyle = FlatStyle.Flat,
                TextAlign = ContentAlignment.MiddleLeft, Font = AppTheme.NavFont,
                ForeColor = AppTheme.SidebarText, BackColor = AppTheme.Sidebar, Cursor = Cursors.Hand, TabStop = false
            };
            btn.FlatAppearance.BorderSize = 0;
            btn.FlatAppearance.MouseOverBackColor = AppTheme.SidebarHover;
            // entry is a new local on each loop pass, so each button opens its own view.
            btn.Click += async (s, e) => await OpenViewAsync(entry.Title);
            // The loop runs backwards, so inserting at 0 keeps _navButtons in _views order and
            // button i matches view i.
            _navButtons.Insert(0, btn);
            _nav.Controls.Add(btn);
        }
        // Added after the buttons, so brand docks topmost, then sub, then the buttons.
        _nav.Controls.Add(sub);
        _nav.Controls.Add(brand);

        // The last control added docks first, so the left nav takes its width and the Fill Content
        // gets the rest.
        Controls.Add(Content);
        Controls.Add(_nav);
        UpdateCaption();
        Activated += (s, e) => UpdateCaption();   // back from a view's dialog, e.g. after a database switch

        Shown += async (s, e) => { if (_views.Count > 0) await OpenViewAsync(_views[0].Title); };
    }

    /// <summary>Titles of the navigation entries, in order.</summary>
    public IReadOnlyList<string> ViewTitles => _views.Select(v => v.Title).ToList();

    /// <summary>
    /// Opens a view: dispose what <see cref="Content"/> and the open view hold, create the view
    /// with the connection, add it, and let it fill the content area.
    /// </summary>
    public async Task<BaseView> OpenViewAsync(string title)
    {
        // An unknown title gives -1: no button is highlighted and the _views[index] lookup below
        // throws.
        var index = _views.FindIndex(v => v.Title == title);
        for (int i = 0; i < _navButtons.Count; i++)
            _navButtons[i].BackColor = i == index ? AppTheme.SidebarActive : AppTheme.Sidebar;

        while (Content.Controls.Count > 0) Content.Controls[0].Dispose();
        _open?.Dispose();   // the view fills Content with its own controls, so it has left Content itself
        var view = _open = _views[index].Create(_db);
        view.Dock = DockStyle.Fill;
        Content.Controls.Add(view);
        UpdateCaption();
        // The view is added and the caption updated before loading, so the view is on screen while
        // LoadAsync runs.
        await view.LoadAsync(Content);
        return view;
    }

    /// <summary>
    /// The caption includes the server and database only once a database is selected.
    /// </summary>
    private void UpdateCaption() =>
        Text = string.IsNullOrEmpty(_db.CurrentDatabase)
            ? "RenvaLin Manager"
            : $"RenvaLin Manager — {_db.ServerName} / {_db.CurrentDatabase}";
}
