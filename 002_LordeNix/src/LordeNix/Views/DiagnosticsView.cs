/*
 * Builds a diagnostics screen with a fixed navigation column of sections on the left and a content
 * area that shows one section at a time: grids from SQL Server catalog and dynamic-management
 * queries, a repair panel that runs maintenance commands, and a list of application errors
 * recorded during the session. LoadAsync builds the shell and loads the current section. A nav
 * click sets _activeSection, repaints the nav and calls LoadSectionAsync, which dispatches on the
 * section id. Each loader awaits its query and then rechecks _activeSection, so a result that
 * arrives after the user has switched sections is dropped instead of drawn over the newer one.
 * Counts from some loads reach the nav chips through SetNavBadge and _navBadges, while the crash
 * chip is read live from the static list that RecordCrash fills from anywhere in the process.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;
using LordeNix.Data;
using LordeNix.Helpers;
using LordeNix.Theme;
using Dapper;
using Microsoft.Data.SqlClient;

namespace LordeNix.Views
{
    public class DiagnosticsView : BaseView
    {
        // ── Shared, immutable fonts (allocated once per process) ─────────────
        private static readonly Font NavFont       = new Font("Segoe UI",          9.5f);
        /// <summary>
        /// The nav paint handler picks NavFontActive or NavFont each time it draws, depending on
        /// whether the button's id matches _activeSection, so swapping the highlight needs no new
        /// Font objects.
        /// </summary>
        private static readonly Font NavFontActive = new Font("Segoe UI Semibold", 9.5f);
        private static readonly Font LabelFont     = new Font("Segoe UI Semibold", 8f);
        private static readonly Font ChipFont      = new Font("Segoe UI Semibold", 8f);
        private static readonly Font TitleFont     = new Font("Segoe UI Semibold", 13.5f);

        /// <summary>
        /// Holds the nav buttons and the single separator. It stays null until BuildShell runs, so
        /// the nav helpers return early when it is null.
        /// </summary>
        private Panel? _navPanel;
        /// <summary>
        /// The one container every section loader clears and refills. Loaders return early while it
        /// is null, which is the case before BuildShell has run.
        /// </summary>
        private Panel? _contentArea;
        /// <summary>
        /// Serves both as the highlighted nav id and as the guard against stale results: loaders
        /// compare against it after their await. Its starting value makes Index Health the first
        /// section shown, and because it is an instance field, calling LoadAsync again returns to
        /// the last chosen section.
        /// </summary>
        private string _activeSection = "indexes";
        /// <summary>
        /// Maps a section id to the count and color of its nav chip. Entries exist only for
        /// positive counts, because SetNavBadge removes the key when given zero or less.
        /// </summary>
        private readonly Dictionary<string, (int count, Color color)> _navBadges = new();

        /// <summary>
        /// The connection wrapper passed to the base is used later as _db, both for
        /// OpenConnectionAsync and for the CurrentDatabase name shown in the repair panel.
        /// </summary>
        public DiagnosticsView(DatabaseConnection db) : base(db) { }

        /// <summary>
        /// Records one error in three places, in order: the in-memory session list (under
        /// _crashLock), a tab-separated line appended to crash.log, and Telemetry.TrackCrash.
        /// Failures of the file write and of the telemetry call are swallowed, so reporting an
        /// error cannot raise a second one from those steps. The method is static, so code without
        /// a view instance can call it, and every DiagnosticsView sees the same list.
        /// </summary>
        public static void RecordCrash(string section, string message)
        {
            lock (_crashLock)
            {
                // Uses local time. The file line below reads the clock again, so its timestamp can
                // differ slightly from the one held in memory.
                _sessionCrashes.Add((DateTime.Now, section, message));
            }
            try
            {
                // Creates the LordeNix folder under the user's application-data folder when it is
                // missing. CreateDirectory does nothing if the folder already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(CrashLogPath)!);
                // Writes one line per error: the timestamp, the section and the message, separated
                // by tabs. A message that contains newlines will span several lines of the file.
                File.AppendAllText(CrashLogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\t{section}\t{message}{Environment.NewLine}");
            }
            catch { }
            // Runs even when the file write failed, because each step has its own try.
            try { Telemetry.TrackCrash(section, message); } catch { }
        }

        /// <summary>
        /// Guards the adds in RecordCrash, the copy taken by CrashSnapshot and the Clear button's
        /// reset, all of which touch the shared list.
        /// </summary>
        private static readonly object _crashLock = new();
        /// <summary>
        /// Process-wide list kept in arrival order, oldest first. LoadCrashSection reverses a copy
        /// of it so that the newest error is shown at the top.
        /// </summary>
        private static readonly List<(DateTime time, string section, string message)> _sessionCrashes = new();
        /// <summary>
        /// Resolves to LordeNix\crash.log under the roaming application-data folder of the current
        /// user.
        /// </summary>
        private static readonly string CrashLogPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "LordeNix", "crash.log");

        // Snapshot of crashes (taken under lock) for lazy iteration by the
        // crash-log section. Returning a fresh list avoids holding the lock
        // while we paint cards.
        private static List<(DateTime time, string section, string message)> CrashSnapshot()
        {
            lock (_crashLock)
                return _sessionCrashes.ToList();
        }

        /// <summary>
        /// Replaces whatever the host panel shows with the diagnostics shell and then loads
        /// _activeSection. The spinner added first is cleared as soon as the try begins, since
        /// BuildShell finishes synchronously before the first await.
        /// </summary>
        public override async Task LoadAsync(Panel panel)
        {
            panel.Controls.Clear();
            panel.Controls.Add(ViewHelper.CreateSpinner("Loading diagnostics..."));
            try
            {
                // Suspending layout while the docked shell panels are added means docking is
                // computed once, at ResumeLayout(true), instead of after every Add.
                panel.SuspendLayout();
                panel.Controls.Clear();
                BuildShell(panel);
                panel.ResumeLayout(true);
                // Errors thrown by the section queries are caught inside LoadSectionAsync. This
                // outer catch therefore covers BuildShell, and anything that escapes that inner
                // handler, by replacing the whole panel with an error message.
                await LoadSectionAsync(_activeSection);
            }
            catch (Exception ex)
            {
                panel.Controls.Clear();
                panel.Controls.Add(ViewHelper.CreateError("Diagnostics error: " + ex.Message));
            }
        }

        // ── Shell ─────────────────────────────────────────────────────────────
        private void BuildShell(Panel panel)
        {
            // These theme colors are read once and captured by the paint lambda below. A later
            // theme change repaints the nav header with these captured values until the shell is
            // built again.
            var bg = AppTheme.BgMain;
            var border = AppTheme.CardBorder;

            // Red accent header with a title and subtitle, docked at the top by the add order at
            // the end of this method.
            var header = ViewHelper.CreatePageHeader("Diagnostics", "System health and query tools", AppTheme.Red);

            // Outer nav column, 210 pixels wide and docked left. It holds the "SECTIONS" header
            // strip and the panel containing the buttons.
            var navPanel = new Panel { Dock = DockStyle.Left, Width = 210, BackColor = bg };
            var navHdr = new Panel { Dock = DockStyle.Top, Height = 38, BackColor = bg };
            // Draws a 1-pixel border on the header's last pixel row (Height - 1) and the
            // "SECTIONS" caption at (14, 13).
            navHdr.Paint += (s, e) =>
            {
                var g = e.Graphics; g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
                using var p = new Pen(border, 1f);
                g.DrawLine(p, 0, navHdr.Height - 1, navHdr.Width, navHdr.Height - 1);
                using var b = new SolidBrush(AppTheme.TextMedium);
                g.DrawString("SECTIONS", LabelFont, b, new PointF(14, 13));
            };

            // The 8-pixel padding is visual only, because the buttons inside are placed by
            // absolute Left and Top values rather than docked.
            _navPanel = new Panel { Dock = DockStyle.Fill, BackColor = bg, Padding = new Padding(8, 8, 8, 8) };
            // The buttons are created before this panel has been laid out, so their widths come
            // from its ClientSize at this moment. The Resize handler added in BuildNavButtons
            // stretches them once docking gives the panel its real width.
            BuildNavButtons();
            navPanel.Controls.Add(_navPanel);
            navPanel.Controls.Add(navHdr);  // Top panel docked last so it's above Fill

            // A 1-pixel panel docked left acts as the vertical border between the nav column and
            // the content area.
            var divider = new Panel { Dock = DockStyle.Left, Width = 1, BackColor = border };

            _contentArea = new Panel { Dock = DockStyle.Fill, BackColor = AppTheme.BgMain };

            // WinForms docks the most recently added control first. The header (Top) therefore
            // takes the full width, navPanel and then divider take the left edge below it, and
            // _contentArea, added first, fills what remains.
            panel.Controls.Add(_contentArea);
            panel.Controls.Add(divider);
            panel.Controls.Add(navPanel);
            panel.Controls.Add(header);
        }

        /// <summary>
        /// Creates one 36-pixel clickable panel per entry in Sections, stacked by absolute Top with
        /// a 2-pixel gap, plus a 1-pixel separator after "active". Each button paints its own
        /// label, active accent bar and optional count chip, so changing the highlight or a badge
        /// only needs a repaint, not new controls.
        /// </summary>
        private void BuildNavButtons()
        {
            if (_navPanel == null) return;
            // Clearing first lets this method run again without leaving duplicate buttons behind.
            _navPanel.Controls.Clear();

            var accentSubtle = AppTheme.AccentSubtle;
            var hoverBg      = AppTheme.SidebarHover;
            // Worked layout: buttons sit at Top 4, 42, 80, 118, 156 and 194, where 194 is
            // "active". The separator then goes at 232, and y += 9 puts "repair" at 241 and
            // "crashes" at 279.
            int y = 4;
            foreach (var (id, label) in Sections)
            {
                // Tag stores the section id. The paint, hover and recolor code compare Tag against
                // _activeSection rather than keeping separate state.
                var btn = new Panel
                {
                    Left   = 0, Top = y,
                    Width  = _navPanel.ClientSize.Width,
                    Height = 36,
                    BackColor  = id == _activeSection ? accentSubtle : Color.Transparent,
                    Cursor     = Cursors.Hand,
                    Tag        = id,
                };

                btn.Paint += (s, e) =>
                {
                    var g = e.Graphics;
                    g.SmoothingMode     = SmoothingMode.AntiAlias;
                    g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;

                    // Active state is recomputed from Tag at paint time instead of being captured
                    // when the button is made, so Invalidate alone is enough to move the
                    // highlight.
                    bool isActive = (string)btn.Tag! == _activeSection;
                    // The active marker is a 3-pixel blue strip inset 6 pixels at the top and
                    // bottom, which makes it 24 pixels tall on a 36-pixel button.
                    if (isActive)
                    {
                        using var lb = new SolidBrush(AppTheme.Blue);
                        g.FillRectangle(lb, 0, 6, 3, btn.Height - 12);
                    }

                    var tc = isActive ? AppTheme.TextDark : AppTheme.TextMedium;
                    using var tb = new SolidBrush(tc);
                    g.DrawString(label, isActive ? NavFontActive : NavFont, tb, new PointF(14, 9));

                    // Badge chip (crashes: dynamic; indexes/missing: set after load)
                    (int count, Color color)? badge = null;
                    // The crash count is read live from the static list each time the button
                    // paints, so the chip follows RecordCrash calls on the next repaint. When that
                    // list is non-empty, it takes precedence over any _navBadges entry.
                    if (id == "crashes" && _sessionCrashes.Count > 0)
                        badge = (_sessionCrashes.Count, AppTheme.Red);
                    else if (_navBadges.TryGetValue(id, out var bv))
                        badge = bv;

                    // The pattern matches only a non-null badge, so sections with no count draw no
                    // chip.
                    if (badge is { } b)
                    {
                        string text     = b.count.ToString();
                        var    sz       = g.MeasureString(text, ChipFont);
                        // Worked example: if "12" measures 14.6 pixels, chipW = max(18, 14 + 12) =
                        // 26. On a 194-pixel button, chipX = 194 - 26 - 12 = 156 and chipY = (36 -
                        // 16) / 2 = 10.
                        int    chipW    = Math.Max(18, (int)sz.Width + 12);
                        const int chipH = 16;
                        int    chipX    = btn.Width - chipW - 12;
                        int    chipY    = (btn.Height - chipH) / 2;
                        // An alpha of 32 out of 255 gives a faint tint of the badge color behind
                        // the number, which is itself drawn in the full color.
                        using var bgb = new SolidBrush(Color.FromArgb(32, b.color));
                        AppTheme.FillRoundedRectangle(g, bgb,   chipX, chipY, chipW, chipH, 3);
                        using var tb2 = new SolidBrush(b.color);
                        // Centers the number horizontally within the chip, using the measured
                        // width rather than the integer-rounded one.
                        g.DrawString(text, ChipFont, tb2, chipX + (chipW - sz.Width) / 2, chipY + 2);
                    }
                };

                // The hover color is applied only to inactive buttons, so moving the mouse over or
                // off the active button never removes its highlight.
                btn.MouseEnter += (s, e) => { if ((string)btn.Tag! != _activeSection) btn.BackColor = hoverBg; };
                btn.MouseLeave += (s, e) => { if ((string)btn.Tag! != _activeSection) btn.BackColor = Color.Transparent; };
                // Sets _activeSection before recoloring and loading, so a load still in flight for
                // the previous section sees the change after its await and discards its rows.
                // Clicking the section that is already active does nothing, so reloading a section
                // needs another path, such as the Refresh button in Active Queries.
                btn.Click += async (s, e) =>
                {
                    if (_activeSection == id) return;
                    _activeSection = id;
                    RebuildNavButtons();
                    await LoadSectionAsync(id);
                };

                _navPanel.Controls.Add(btn);
                y += 38;

                // Separator before CRASHES
                if (id == "active")
                {
                    // The separator is only 1 pixel high. That height is how the Resize handler
                    // and RebuildNavButtons tell it apart from the buttons, through their Height >
                    // 2 test.
                    var sep = new Panel { Left = 10, Top = y, Width = _navPanel.ClientSize.Width - 20, Height = 1, BackColor = AppTheme.CardBorder };
                    _navPanel.Controls.Add(sep);
                    y += 9;
                }
            }

            // On resize, stretches each button to the panel's client width. The separator fails
            // the height test, so it keeps the width it was given when created.
            _navPanel.Resize += (s, e) =>
            {
                foreach (var ctrl in _navPanel.Controls.OfType<Panel>())
                    if (ctrl.Height > 2)
                        ctrl.Width = _navPanel.ClientSize.Width;
            };
        }

        /// <summary>
        /// Recolors the existing buttons instead of rebuilding them: each background is set from
        /// whether its Tag equals _activeSection. Invalidate then makes the paint handler redraw
        /// the accent bar, font and badge.
        /// </summary>
        private void RebuildNavButtons()
        {
            if (_navPanel == null) return;
            var accentSubtle = AppTheme.AccentSubtle;
            foreach (var ctrl in _navPanel.Controls.OfType<Panel>())
                if (ctrl.Height > 2)
                {
                    // Reads the Tag through ToString with a null check, so any control with no Tag
                    // simply counts as inactive.
                    bool active = ctrl.Tag?.ToString() == _activeSection;
                    ctrl.BackColor = active ? accentSubtle : Color.Transparent;
                    ctrl.Invalidate();
                }
        }

        /// <summary>
        /// Stores a positive count, or removes the entry for zero or less; for example, an index
        /// check that finds no REBUILD or REORGANIZE rows clears the Index Health chip. The repaint
        /// goes through RebuildNavButtons, so the change shows at once.
        /// </summary>
        private void SetNavBadge(string id, int count, Color color)
        {
            if (count > 0)
                _navBadges[id] = (count, color);
            else
                _navBadges.Remove(id);
            RebuildNavButtons();
        }

        /// <summary>
        /// Shows a spinner labeled with the section's display name, then dispatches on the id. The
        /// id must be one of the Sections ids, otherwise First throws before the try is reached.
        /// The catch draws its error only if the user is still on this section, since a newer
        /// section may already own _contentArea.
        /// </summary>
        private async Task LoadSectionAsync(string section)
        {
            if (_contentArea == null) return;
            _contentArea.Controls.Clear();
            _contentArea.Controls.Add(ViewHelper.CreateSpinner(
                $"Loading {Sections.First(s => s.id == section).label}..."));

            try
            {
                // Four cases go through LoadGridSection with inline SQL and two have their own
                // async loaders. Repair and crashes only build UI and run synchronously.
                switch (section)
                {
                    // sys.database_files reports size in 8 KB pages, so size * 8.0 / 1024 gives
                    // MB; for example, 12800 pages becomes 100.0. Free MB is the page size minus
                    // FILEPROPERTY SpaceUsed, converted the same way.
                    case "size":    await LoadGridSection("Database file sizes and usage",
                                    @"SELECT
        name AS [File], physical_name AS [Path],
        CAST(size * 8.0 / 1024 AS DECIMAL(10,1)) AS [Size MB],
        CAST(FILEPROPERTY(name,'SpaceUsed') * 8.0 / 1024 AS DECIMAL(10,1)) AS [Used MB],
        CAST((size - FILEPROPERTY(name,'SpaceUsed')) * 8.0 / 1024 AS DECIMAL(10,1)) AS [Free MB],
        type_desc AS [Type]
        FROM sys.database_files ORDER BY type");
                        break;

                    // Joins each user table through its indexes and partitions to the allocation
                    // units and sums their pages, again converting with 8.0 / 1024. is_ms_shipped
                    // = 0 leaves out tables shipped with the server.
                    case "tables":  await LoadGridSection("All tables sorted by total size",
                        @"SELECT
        t.name AS [Table],
        p.rows AS [Rows],
        CAST(SUM(a.total_pages) * 8.0 / 1024 AS DECIMAL(10,2)) AS [Total MB],
        CAST(SUM(a.used_pages)  * 8.0 / 1024 AS DECIMAL(10,2)) AS [Used MB]
        FROM sys.tables t
        JOIN sys.indexes i ON t.object_id=i.object_id
        JOIN sys.partitions p ON i.object_id=p.object_id AND i.index_id=p.index_id
        JOIN sys.allocation_units a ON p.partition_id=a.container_id
        WHERE t.is_ms_shipped=0
        GROUP BY t.name, p.rows
        ORDER BY SUM(a.total_pages) DESC");
                        break;

                    // Index Health has its own loader because it colors the Action column, counts
                    // actions for toolbar pills and the nav badge, and offers a script copy.
                    case "indexes": await LoadIndexSection(); break;

                    // Builds each CREATE INDEX text in the query. The name is IX_, the last part
                    // of statement and the index_handle. Equality columns come first, then a comma
                    // only when both kinds of column exist, then inequality columns. An INCLUDE
                    // clause is added only when included_columns is non-null, because adding NULL
                    // to a string yields NULL and ISNULL turns that into ''. Example: equality
                    // [A], inequality [B] and no includes give "([A],[B])" with no INCLUDE.
                    case "missing": await LoadGridSection("SQL Server recommended missing indexes by impact %",
                        @"SELECT TOP 20
        mid.statement AS [Table],
        mid.equality_columns AS [Equality Cols],
        mid.inequality_columns AS [Inequality Cols],
        mid.included_columns AS [Include Cols],
        CAST(migs.avg_user_impact AS DECIMAL(5,1)) AS [Avg Impact %],
        migs.user_seeks AS [Seeks], migs.user_scans AS [Scans],
        'CREATE INDEX ' + QUOTENAME('IX_' + PARSENAME(mid.statement,1) + '_' + CAST(mid.index_handle AS VARCHAR(12)))
            + ' ON ' + mid.statement
            + ' (' + ISNULL(mid.equality_columns,'')
            + CASE WHEN mid.inequality_columns IS NOT NULL THEN
                CASE WHEN mid.equality_columns IS NOT NULL THEN ',' ELSE '' END
                + mid.inequality_columns ELSE '' END + ')'
            + ISNULL(' INCLUDE ('+mid.included_columns+')','') AS [Create Statement]
        FROM sys.dm_db_missing_index_groups mig
        JOIN sys.dm_db_missing_index_group_stats migs ON mig.index_group_handle=migs.group_handle
        JOIN sys.dm_db_missing_index_details mid ON mig.index_handle=mid.index_handle
        ORDER BY migs.avg_user_impact DESC");
                        break;

                    // The wait and active loaders need per-cell coloring, a status-colored title
                    // or a Refresh button, which the shared grid loader does not provide.
                    case "waits":   await LoadWaitStatsSection(); break;
                    case "active":  await LoadActiveSection(); break;
                    // These two do no database work before building their UI, so they are called
                    // without await.
                    case "repair":  LoadRepairSection(); break;
                    case "crashes": LoadCrashSection(); break;
                }
            }
            catch (Exception ex)
            {
                if (section != _activeSection) return;   // the user has moved on to another section
                _contentArea.Controls.Clear();
                // The permission hint is added to every error shown here, whatever the actual
                // cause.
                _contentArea.Controls.Add(ViewHelper.CreateError(
                    "Error: " + ex.Message + "\n\nSome queries require VIEW SERVER STATE permission."));
            }
        }

        // ── Grid sections ─────────────────────────────────────────────────────
        private async Task LoadGridSection(string desc, string sql)
        {
            // Shared loader for plain result grids: it runs the SQL, drops stale results, and
            // shows the grid under a toolbar holding the description, the row-count chip and an
            // Export button.
            if (_contentArea == null) return;
            // Captures the section before awaiting. Example: the user opens Table Sizes and clicks
            // Wait Stats while the query runs, so section is "tables" but _activeSection is
            // "waits", and these rows are discarded.
            var section = _activeSection;
            // The using declaration disposes the connection when the method exits, including
            // through the early return below.
            using var conn = await _db.OpenConnectionAsync();
            var rows = (await conn.QueryAsync<dynamic>(sql)).ToList();
            if (section != _activeSection) return;   // the user has moved on to another section

            _contentArea.SuspendLayout();
            _contentArea.Controls.Clear();

            var grid = GridHelper.CreateGrid(rows, 600);
            grid.Dock = DockStyle.Fill;

            var bar = Toolbar(desc, rows.Count);
            // The export name comes from _activeSection, which equals the captured section at this
            // point because of the check above.
            var export = ExportHelper.MakeExportButton(grid, _activeSection, desc);
            RestyleToolbarBtn(export);
            AddAction(bar, export);

            _contentArea.Controls.Add(grid);    // Fill first
            _contentArea.Controls.Add(bar);     // Top docked last → renders above
            _contentArea.ResumeLayout(true);

            // Only Missing Indexes pushes a nav badge from this loader; the other grid sections
            // show their count only in the toolbar chip. Because the query uses TOP 20, this badge
            // never exceeds 20.
            if (_activeSection == "missing")
                SetNavBadge("missing", rows.Count, AppTheme.Orange);
        }

        // ── Index section — color-coded action column ─────────────────────────
        private async Task LoadIndexSection()
        {
            // The query keeps indexes with more than 5% fragmentation and more than 100 pages, and
            // labels each one: above 30% is REBUILD, above 10% is REORGANIZE, otherwise OK.
            // Examples: 41.0 gives REBUILD, 22.4 gives REORGANIZE, 7.0 gives OK. i.name IS NOT
            // NULL leaves out heaps, and 'LIMITED' is the fastest scan mode of
            // dm_db_index_physical_stats.
            if (_contentArea == null) return;
            using var conn = await _db.OpenConnectionAsync();
            var rows = (await conn.QueryAsync<dynamic>(
                @"SELECT
        SCHEMA_NAME(t.schema_id) AS [Schema],
        t.name AS [Table],
        i.name AS [Index],
        CAST(s.avg_fragmentation_in_percent AS DECIMAL(5,1)) AS [Frag %],
        s.page_count AS [Pages],
        CASE WHEN s.avg_fragmentation_in_percent > 30 THEN 'REBUILD'
             WHEN s.avg_fragmentation_in_percent > 10 THEN 'REORGANIZE'
             ELSE 'OK' END AS [Action]
        FROM sys.dm_db_index_physical_stats(DB_ID(), NULL, NULL, NULL, 'LIMITED') s
        JOIN sys.tables t ON s.object_id=t.object_id
        JOIN sys.indexes i ON s.object_id=i.object_id AND s.index_id=i.index_id
        WHERE s.avg_fragmentation_in_percent > 5 AND s.page_count > 100
          AND i.name IS NOT NULL
        ORDER BY s.avg_fragmentation_in_percent DESC")).ToList();
            if (_activeSection != "indexes") return;   // the user has moved on to another section

            // Reads the dynamic Action member. The try returns false for any row whose read or
            // cast fails, so such rows fall into okCount.
            int rebuildCount = rows.Count(r => { try { return (string)r.Action == "REBUILD";     } catch { return false; } });
            int reorgCount   = rows.Count(r => { try { return (string)r.Action == "REORGANIZE";  } catch { return false; } });
            // By the query's CASE, OK rows are those with fragmentation above 5% and at most 10%,
            // together with any rows whose Action could not be read.
            int okCount      = rows.Count - rebuildCount - reorgCount;

            _contentArea.SuspendLayout();
            _contentArea.Controls.Clear();

            // The three pills show the action counts in red, orange and green next to the
            // total-row chip.
            var bar = Toolbar("Fragmented indexes (>100 pages, >5% frag)", rows.Count,
                new[] { ($"{rebuildCount} REBUILD", AppTheme.Red),
                        ($"{reorgCount} REORGANIZE", AppTheme.Orange),
                        ($"{okCount} OK", AppTheme.Green) });

            var grid = GridHelper.CreateGrid(rows, 600);
            grid.Dock = DockStyle.Fill;

            // Added first to the right-to-left flow, so it ends up at the right edge with Export
            // to its left.
            var btnCopyScript = ToolbarBtn("Copy Rebuild Script", primary: true);
            // The handler closes over this load's rows list, so the script always matches the rows
            // shown by this grid.
            btnCopyScript.Click += (s, e) => { CopyRebuildScript(rows); };
            AddAction(bar, btnCopyScript);

            var exportBtn = ExportHelper.MakeExportButton(grid, "IndexHealth", "Index Health");
            RestyleToolbarBtn(exportBtn);
            AddAction(bar, exportBtn);

            grid.CellFormatting += (s, e) =>
            {
                // Negative indices mean header cells, which have no Action value to color.
                if (e.ColumnIndex < 0 || e.RowIndex < 0) return;
                if (grid.Columns[e.ColumnIndex].Name == "Action" && e.Value != null)
                {
                    // Any value other than REBUILD or REORGANIZE is shown green, matching the OK
                    // label from the query.
                    e.CellStyle.ForeColor = e.Value.ToString() switch
                    {
                        "REBUILD"    => AppTheme.Red,
                        "REORGANIZE" => AppTheme.Orange,
                        _            => AppTheme.Green,
                    };
                    e.CellStyle.Font = AppTheme.GridBoldFont;
                }
            };

            _contentArea.Controls.Add(grid);
            _contentArea.Controls.Add(bar);
            _contentArea.ResumeLayout(true);

            // The chip counts only indexes that need work. It is red when any REBUILD exists and
            // orange otherwise; for example, 2 REBUILD and 5 REORGANIZE give a red 7, and 0 and 0
            // remove the chip.
            SetNavBadge("indexes", rebuildCount + reorgCount,
                rebuildCount > 0 ? AppTheme.Red : AppTheme.Orange);
        }

        // ── Wait Stats at-a-glance ────────────────────────────────────────────
        private async Task LoadWaitStatsSection()
        {
            if (_contentArea == null) return;
            using var conn = await _db.OpenConnectionAsync();
            // Excludes a fixed list of wait types, then takes the 15 largest by total wait time.
            // Pct uses a windowed SUM over all rows that pass the WHERE, computed before TOP, so
            // the 15 rows shown need not add up to 100. Example: 50,000 ms out of a 400,000 ms
            // total gives 12.5.
            var rows = (await conn.QueryAsync<dynamic>(
                @"SELECT TOP 15
        wait_type AS [Wait Type],
        CAST(wait_time_ms/1000.0 AS DECIMAL(12,1)) AS [Total Wait Sec],
        CAST(signal_wait_time_ms/1000.0 AS DECIMAL(12,1)) AS [Signal Wait Sec],
        waiting_tasks_count AS [Tasks],
        CAST(wait_time_ms * 100.0 / SUM(wait_time_ms) OVER() AS DECIMAL(5,1)) AS [Pct]
        FROM sys.dm_os_wait_stats
        WHERE wait_type NOT IN ('SLEEP_TASK','BROKER_TO_FLUSH','BROKER_TASK_STOP',
            'CLR_AUTO_EVENT','DISPATCHER_QUEUE_SEMAPHORE','FT_IFTS_SCHEDULER_IDLE_WAIT',
            'HADR_WORK_QUEUE','HADR_FILESTREAM_IOMGR_IOCOMPLETION','LAZYWRITER_SLEEP',
            'LOGMGR_QUEUE','ONDEMAND_TASK_QUEUE','REQUEST_FOR_DEADLOCK_SEARCH',
            'RESOURCE_QUEUE','SERVER_IDLE_CHECK','SLEEP_DBSTARTUP','SLEEP_DBRECOVER',
            'SLEEP_MASTERDBREADY','SLEEP_MASTERMDREADY','SLEEP_MASTERUPGRADED',
            'SLEEP_MSDBSTARTUP','SLEEP_SYSTEMTASK','SLEEP_TEMPDBSTARTUP',
            'SNI_HTTP_ACCEPT','SP_SERVER_DIAGNOSTICS_SLEEP','SQLTRACE_BUFFER_FLUSH',
            'SQLTRACE_INCREMENTAL_FLUSH_SLEEP','WAITFOR','XE_DISPATCHER_WAIT',
            'XE_TIMER_EVENT','BROKER_EVENTHANDLER','CHECKPOINT_QUEUE',
            'DBMIRROR_EVENTS_QUEUE','SQLTRACE_WAIT_ENTRIES','WAIT_XTP_OFFLINE_CKPT_NEW_LOG')
        ORDER BY wait_time_ms DESC")).ToList();
            if (_activeSection != "waits") return;   // the user has moved on to another section

            _contentArea.SuspendLayout();
            _contentArea.Controls.Clear();

            var grid = GridHelper.CreateGrid(rows, 600);
            grid.Dock = DockStyle.Fill;
            grid.CellFormatting += (s, e) =>
            {
                if (e.ColumnIndex < 0 || e.RowIndex < 0 || e.Value == null) return;
                // Matches the "Pct" alias from the query and parses the cell's text form, so a
                // value that does not parse is left uncolored. Examples: 35.0 is red and bold,
                // 12.5 orange, 4.2 green.
                if (grid.Columns[e.ColumnIndex].Name == "Pct" &&
                    decimal.TryParse(e.Value.ToString(), out var pct))
                {
                    e.CellStyle.ForeColor = pct > 30 ? AppTheme.Red : pct > 10 ? AppTheme.Orange : AppTheme.Green;
                    if (pct > 30) e.CellStyle.Font = AppTheme.GridBoldFont;
                }
            };

            // The description tells the reader that higher percentages mark bottlenecks; the
            // toolbar chip shows the row count, at most 15.
            var bar = Toolbar("Server wait types — high % indicates bottlenecks", rows.Count);
            var exportBtn = ExportHelper.MakeExportButton(grid, "WaitStats", "Wait Stats");
            RestyleToolbarBtn(exportBtn);
            AddAction(bar, exportBtn);
            _contentArea.Controls.Add(grid);
            _contentArea.Controls.Add(bar);
            _contentArea.ResumeLayout(true);
        }

        // ── Active Queries ───────────────────────────────────────────────────
        private async Task LoadActiveSection()
        {
            // Lists up to 20 requests in the current database other than this connection's own
            // session (@@SPID), longest elapsed first. Times in dm_exec_requests are in
            // milliseconds, so / 1000.0 gives seconds.
            if (_contentArea == null) return;
            using var conn = await _db.OpenConnectionAsync();
            // The statement offsets are byte offsets into Unicode text, hence / 2, plus 1 for the
            // 1-based SUBSTRING. An end offset of -1 means the end of the batch, so DATALENGTH is
            // used instead. Example: start 100 and end 300 begin at character 51 and take (200 /
            // 2) + 1 = 101 characters.
            var rows = (await conn.QueryAsync<dynamic>(
                @"SELECT TOP 20
        r.session_id AS [SPID],
        CAST(r.total_elapsed_time/1000.0 AS DECIMAL(10,1)) AS [Elapsed Sec],
        CAST(r.cpu_time/1000.0 AS DECIMAL(10,1)) AS [CPU Sec],
        r.logical_reads AS [Logical Reads],
        r.status AS [Status],
        DB_NAME(r.database_id) AS [Database],
        SUBSTRING(qt.text, (r.statement_start_offset/2)+1,
            ((CASE r.statement_end_offset WHEN -1 THEN DATALENGTH(qt.text)
              ELSE r.statement_end_offset END - r.statement_start_offset)/2)+1) AS [Query]
        FROM sys.dm_exec_requests r
        CROSS APPLY sys.dm_exec_sql_text(r.sql_handle) qt
        WHERE r.session_id <> @@SPID AND r.database_id = DB_ID()
        ORDER BY r.total_elapsed_time DESC")).ToList();
            if (_activeSection != "active") return;   // the user has moved on to another section

            _contentArea.SuspendLayout();
            _contentArea.Controls.Clear();

            // Any running request colors the description red, none colors it green. The toolbar
            // gets -1 so that no count chip is drawn, since the count is already in the text.
            var statusColor = rows.Count > 0 ? AppTheme.Red : AppTheme.Green;
            var bar = Toolbar(rows.Count > 0 ? $"{rows.Count} active long-running queries" : "No active long-running queries", -1,
                              statusColor: statusColor);

            var btnRefresh = ToolbarBtn("↻  Refresh");
            // Reloads by calling LoadActiveSection directly, which bypasses LoadSectionAsync and
            // its catch. The handler therefore shows its own spinner and its own error text. The
            // button disappears when another section clears _contentArea.
            btnRefresh.Click += async (s, e) =>
            {
                _contentArea.Controls.Clear();
                _contentArea.Controls.Add(ViewHelper.CreateSpinner("Loading..."));
                try { await LoadActiveSection(); }
                catch (Exception ex)
                {
                    if (_activeSection != "active") return;   // the user has moved on to another section
                    _contentArea.Controls.Clear();
                    _contentArea.Controls.Add(ViewHelper.CreateError(
                        "Error: " + ex.Message + "\n\nSome queries require VIEW SERVER STATE permission."));
                }
            };
            AddAction(bar, btnRefresh);

            var grid = GridHelper.CreateGrid(rows, 600);
            grid.Dock = DockStyle.Fill;
            var exportBtn = ExportHelper.MakeExportButton(grid, "ActiveQueries", "Active Queries");
            RestyleToolbarBtn(exportBtn);
            AddAction(bar, exportBtn);

            // Adding the grid before the bar lets the Top-docked bar be laid out first, so the
            // grid fills the space beneath it.
            _contentArea.Controls.Add(grid);
            _contentArea.Controls.Add(bar);
            _contentArea.ResumeLayout(true);
        }



        // ── Repair Tools ──────────────────────────────────────────────────────
        private void LoadRepairSection()
        {
            // Builds the maintenance panel: a title strip, one card per tool with a Run button and
            // a status label, and an operation log at the bottom. Nothing runs until a Run click
            // is confirmed; each run opens its own connection and writes its progress into the
            // shared log box.
            if (_contentArea == null) return;

            var bg     = AppTheme.BgMain;
            var border = AppTheme.CardBorder;
            var cardBg = AppTheme.BgCard;

            _contentArea.SuspendLayout();
            _contentArea.Controls.Clear();

            // Log box fills the log panel below its header
            var logBox = new RichTextBox
            {
                Dock        = DockStyle.Fill,
                Height      = 130,
                BackColor   = AppTheme.IsDark ? Color.FromArgb(12, 18, 34) : Color.FromArgb(248, 249, 250),
                ForeColor   = AppTheme.IsDark ? Color.FromArgb(180, 220, 180) : Color.FromArgb(40, 90, 40),
                Font        = new Font("Consolas", 8.5f),
                BorderStyle = BorderStyle.None,
                ReadOnly    = true,
                ScrollBars  = RichTextBoxScrollBars.Vertical,
            };

            // A plain label styled like a grid header gives the log its caption strip.
            var logHeader = new Label
            {
                Dock      = DockStyle.Top,
                Height    = 26,
                Text      = "  OPERATION LOG",
                Font      = LabelFont,
                ForeColor = AppTheme.TextMedium,
                BackColor = AppTheme.GridHeader,
                TextAlign = ContentAlignment.MiddleLeft,
            };

            // The log panel shares the log box's background, so the area around the box blends
            // with it.
            var logPanel = new Panel
            {
                Dock      = DockStyle.Bottom,
                Height    = 220,
                BackColor = logBox.BackColor,
            };
            // logBox (Fill) is added before logHeader (Top) so the header docks first at the top
            // and the box fills below it.
            logPanel.Controls.Add(logBox);
            logPanel.Controls.Add(logHeader);
            // Draws a single 1-pixel border along the top edge, separating the log from the tool
            // cards.
            logPanel.Paint += (s, e) =>
            {
                using var pen = new Pen(border, 1f);
                e.Graphics.DrawLine(pen, 0, 0, logPanel.Width, 0);
            };

            // Local function captured by each Run handler and passed to RunRebuildAllAsync. Invoke
            // runs the append on logBox's UI thread and waits for it. Moving the selection to the
            // end with zero length before setting SelectionColor makes the color apply only to the
            // text appended next. A null color picks the theme's default green.
            void AppendLog(string msg, Color? color = null)
            {
                logBox.Invoke(() =>
                {
                    logBox.SelectionStart  = logBox.TextLength;
                    logBox.SelectionLength = 0;
                    logBox.SelectionColor  = color ?? (AppTheme.IsDark
                        ? Color.FromArgb(180, 220, 180)
                        : Color.FromArgb(40, 100, 40));
                    logBox.AppendText($"[{DateTime.Now:HH:mm:ss}]  {msg}\n");
                    logBox.ScrollToCaret();
                });
            }

            // Subtitle
            var subtitle = new Label
            {
                Dock = DockStyle.Top, Height = 20, BackColor = Color.Transparent,
                Text      = "Maintenance tasks for " + _db.CurrentDatabase + " — confirm before each operation.",
                Font      = AppTheme.GridFont,
                ForeColor = AppTheme.TextMedium,
            };

            // Section title
            var title = new Label
            {
                Dock      = DockStyle.Top,
                Height    = 28,
                BackColor = Color.Transparent,
                Text      = "Repair & maintenance tools",
                Font      = TitleFont,
                ForeColor = AppTheme.TextDark,
            };

            // 64 pixels tall: 16 of top padding, then the title (28) and subtitle (20). The
            // subtitle is added first, so the title, added last, docks at the very top.
            var topZone = new Panel
            {
                Dock      = DockStyle.Top,
                Height    = 64,
                BackColor = bg,
                Padding   = new Padding(24, 16, 24, 0),
            };
            topZone.Controls.Add(subtitle);
            topZone.Controls.Add(title);

            // Buttons fill the remaining area between topZone (Top) and logPanel (Bottom)
            var buttonsPanel = new Panel
            {
                Dock      = DockStyle.Fill,
                BackColor = bg,
            };

            // Each tuple holds the label, hint, command text, accent color and method name. The
            // command text is only painted in the card. What actually runs is chosen by the switch
            // on the method name in the Run handler.
            var tools = new[]
            {
                ("Rebuild all indexes",  "Rebuilds fragmented indexes. Run during off-hours.",   "ALTER INDEX ALL ON {table} REBUILD WITH (ONLINE=ON)", AppTheme.Blue,   nameof(RunRebuildAllAsync)),
                ("Update statistics",    "Updates query optimizer stats. Fixes slow queries.",    "EXEC sp_updatestats",                                 AppTheme.Teal,   nameof(RunUpdateStatsAsync)),
                ("Shrink transaction log","Releases free space at the tail of the log file. Not applicable on Azure SQL.", "DBCC SHRINKFILE (<log>, TRUNCATEONLY)", AppTheme.Orange, nameof(RunShrinkLogAsync)),
                ("Integrity check (DBCC)","Verifies database integrity. Detects corruption early.",  "DBCC CHECKDB WITH NO_INFOMSGS",                       AppTheme.Green,  nameof(RunIntegrityCheckAsync)),
            };

            // Collected first so the rows can be added in reverse order after the loop.
            var rowPanels = new List<Panel>();
            foreach (var (lbl, hint, sql, accent, method) in tools)
            {
                var row = new Panel
                {
                    Dock      = DockStyle.Top,
                    Height    = 74,
                    BackColor = cardBg,
                };

                // Draws a 4-pixel accent bar inset 12 pixels at the top and bottom (50 pixels tall
                // on a 74-pixel row), a bottom border, and three lines of text at y 11, 31 and 52
                // for the label, hint and command.
                row.Paint += (s, e) =>
                {
                    var g = e.Graphics;
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    using var ab = new SolidBrush(accent);
                    g.FillRectangle(ab, 16, 12, 4, row.Height - 24);
                    using var pen = new Pen(border, 1f);
                    g.DrawLine(pen, 0, row.Height - 1, row.Width, row.Height - 1);
                    g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
                    // These fonts are created and disposed on every paint, unlike the shared
                    // static fonts at the top of the class.
                    using var nf = new Font("Segoe UI Semibold", 10f);
                    using var nb = new SolidBrush(AppTheme.TextDark);
                    g.DrawString(lbl, nf, nb, new PointF(30, 11));
                    using var db = new SolidBrush(AppTheme.TextMedium);
                    g.DrawString(hint, AppTheme.GridFont, db, new PointF(30, 31));
                    using var sf = new Font("Consolas", 7.5f);
                    using var sb = new SolidBrush(AppTheme.TextLight);
                    g.DrawString(sql, sf, sb, new PointF(30, 52));
                };

                // Status + Run — stored so Resize can re-anchor without flicker
                var statusLbl = new Label
                {
                    AutoSize  = false,
                    Width     = 260,
                    Height    = 22,
                    Font      = AppTheme.GridFont,
                    ForeColor = AppTheme.TextLight,
                    TextAlign = ContentAlignment.MiddleLeft,
                    BackColor = Color.Transparent,
                    Text      = "Ready",
                };

                // After MakeButton, the background and border are overridden with the tool's
                // accent so each button matches its card's bar.
                var runBtn = AppTheme.MakeButton("Run", primary: true,
                    width: 96, rounded: false, height: 32);
                runBtn.BackColor = accent;
                runBtn.FlatAppearance.BorderColor = accent;

                // Places the status label at half the row's width and the button 22 pixels from
                // the right edge, both vertically centered. Example: an 800-wide row with a
                // 96-wide button gives the label Left 400, Top (74 - 22) / 2 = 26, and the button
                // Left 682, Top 21.
                void LayoutRow()
                {
                    statusLbl.Left = (int)(row.Width * 0.5f);
                    statusLbl.Top  = (row.Height - statusLbl.Height) / 2;
                    runBtn.Left    = row.Width - runBtn.Width - 22;
                    runBtn.Top     = (row.Height - runBtn.Height) / 2;
                }

                row.Controls.Add(statusLbl);
                row.Controls.Add(runBtn);
                // Runs once now and again on every Resize, since the row's real width is known
                // only after docking.
                LayoutRow();
                row.Resize += (s, e) => LayoutRow();

                // Asks for confirmation first; anything but Yes cancels. The button is disabled
                // during the run so this card cannot start a second one, and it is re-enabled
                // after both success and failure. Any exception from the called method reaches the
                // catch, which marks the status and logs the message.
                runBtn.Click += async (s, e) =>
                {
                    var confirm = EvtavanDialog.Show(
                        $"Run '{lbl}' on {_db.CurrentDatabase}?\n\nThis may take several minutes. Do not close the app.",
                        "Confirm",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    if (confirm != DialogResult.Yes) return;

                    runBtn.Enabled = false;
                    runBtn.Text    = "Running…";
                    statusLbl.Text      = "Running...";
                    statusLbl.ForeColor = AppTheme.Orange;
                    AppendLog($"▶ Starting: {lbl}", AppTheme.Blue);

                    try
                    {
                        // A fresh connection per run, disposed when the try block ends.
                        using var conn = await _db.OpenConnectionAsync();
                        switch (method)
                        {
                            case nameof(RunRebuildAllAsync):
                                // The rebuild writes its own completion line through appendLog, so
                                // this case adds no success line, unlike the other three cases.
                                await RunRebuildAllAsync(conn, statusLbl, appendLog: AppendLog);
                                break;
                            case nameof(RunUpdateStatsAsync):
                                await RunUpdateStatsAsync(conn, statusLbl);
                                AppendLog("✓ Statistics updated", AppTheme.Green);
                                break;
                            case nameof(RunShrinkLogAsync):
                                await RunShrinkLogAsync(conn, statusLbl);
                                AppendLog("✓ Log shrink complete", AppTheme.Green);
                                break;
                            case nameof(RunIntegrityCheckAsync):
                                await RunIntegrityCheckAsync(conn, statusLbl);
                                AppendLog("✓ Integrity check passed", AppTheme.Green);
                                break;
                        }
                        // Only the color is forced here; the status text stays as the called
                        // method set it.
                        statusLbl.ForeColor = AppTheme.Green;
                    }
                    catch (Exception ex)
                    {
                        statusLbl.Text      = "Error";
                        statusLbl.ForeColor = AppTheme.Red;
                        AppendLog($"✕ {ex.Message}", AppTheme.Red);
                    }

                    runBtn.Enabled = true;
                    runBtn.Text    = "Run";
                };

                rowPanels.Add(row);
            }

            // Add in reverse so Dock.Top stacking produces the correct visual order.
            foreach (var r in rowPanels.AsEnumerable().Reverse())
                buttonsPanel.Controls.Add(r);

            // The log panel, buttons panel and top zone are added in that order. Because the
            // last-added control docks first, topZone takes the top strip.
            _contentArea.Controls.Add(logPanel);
            _contentArea.Controls.Add(buttonsPanel);
            _contentArea.Controls.Add(topZone);
            _contentArea.ResumeLayout(true);

            // The first log line is drawn in the light text color, unlike the green default used
            // when no color is given.
            AppendLog("Ready. Connected to " + _db.CurrentDatabase, AppTheme.TextLight);
        }

        // ── Repair operation methods ──────────────────────────────────────────

        private static async Task RunRebuildAllAsync(SqlConnection conn, Label status, int timeout = 600, Action<string, Color?>? appendLog = null)
        {
            // Reads SERVERPROPERTY('EngineEdition'). Only the values 3, 5 and 8 get WITH
            // (ONLINE=ON); every other edition rebuilds without it, and a note is logged first.
            int engineEdition = await conn.ExecuteScalarAsync<int>("SELECT CAST(SERVERPROPERTY('EngineEdition') AS int)");
            bool onlineSupported = engineEdition is 3 or 5 or 8;
            string withClause = onlineSupported ? " WITH (ONLINE=ON)" : "";

            if (!onlineSupported)
                appendLog?.Invoke("  Note: this edition doesn't support ONLINE rebuilds - tables will be locked during rebuild.", AppTheme.Orange);

            // Each name is already bracketed by QUOTENAME for both schema and table, for example
            // [dbo].[Orders], before it is placed in ALTER INDEX ALL ON.
            var tables = (await conn.QueryAsync<string>(
                "SELECT QUOTENAME(SCHEMA_NAME(schema_id)) + '.' + QUOTENAME(name) FROM sys.tables WHERE is_ms_shipped=0 ORDER BY name")).ToList();
            // With 3 tables, the status shows (0/3), (1/3) and (2/3) before each rebuild, while
            // the log shows 1/3, 2/3 and 3/3 for the same tables.
            int done = 0;
            foreach (var t in tables)
            {
                // Invoke marshals the label update to the label's UI thread.
                status.Invoke(() => status.Text = $"Rebuilding {t}... ({done}/{tables.Count})");
                appendLog?.Invoke($"  Rebuilding {t} ({done + 1}/{tables.Count})", null);
                try
                {
                    // commandTimeout is in seconds, so the default of 600 allows ten minutes per
                    // table.
                    await conn.ExecuteAsync("ALTER INDEX ALL ON " + t + " REBUILD" + withClause, commandTimeout: timeout);
                }
                catch (Exception ex) { appendLog?.Invoke($"  ⚠ {t}: {ex.Message}", AppTheme.Orange); }
                // A failure on one table is logged in orange and the loop moves on. done advances
                // for failed and successful tables alike, and the final messages report
                // tables.Count.
                done++;
            }
            // The final status is set on the UI thread through Invoke, as are the per-table
            // updates.
            status.Invoke(() =>
            {
                status.Text      = $"✓ Done - {tables.Count} tables rebuilt";
                status.ForeColor = AppTheme.Green;
            });
            appendLog?.Invoke($"✓ Rebuild complete - {tables.Count} tables processed", AppTheme.Green);
        }

        /// <summary>
        /// Runs sp_updatestats with the given timeout, then sets the label directly, without
        /// Invoke, from the continuation after the await.
        /// </summary>
        private static async Task RunUpdateStatsAsync(SqlConnection conn, Label status, int timeout = 600)
        {
            await conn.ExecuteAsync("EXEC sp_updatestats", commandTimeout: timeout);
            status.Text      = "✓ Statistics updated";
            status.ForeColor = AppTheme.Green;
        }

        /// <summary>
        /// Returns without shrinking in two cases: when EngineEdition is 5, which the status text
        /// names as Azure SQL Database, and when no LOG file row exists. Both cases set an orange
        /// status.
        /// </summary>
        private static async Task RunShrinkLogAsync(SqlConnection conn, Label status, int timeout = 600)
        {
            int engineEdition = await conn.ExecuteScalarAsync<int>("SELECT CAST(SERVERPROPERTY('EngineEdition') AS int)");
            if (engineEdition == 5)
            {
                status.Text      = "Not applicable on Azure SQL Database (log is auto-managed).";
                status.ForeColor = AppTheme.Orange;
                return;
            }

            // Resolve the log file name dynamically rather than assuming "<db>_log".
            string? logFileName = await conn.ExecuteScalarAsync<string?>(
                "SELECT TOP 1 name FROM sys.database_files WHERE type_desc='LOG'");

            // Covers both a null result (no LOG row) and a blank name.
            if (string.IsNullOrWhiteSpace(logFileName))
            {
                status.Text      = "No log file found.";
                status.ForeColor = AppTheme.Orange;
                return;
            }

            // Doubling single quotes lets the name sit inside the N'' literal; for example, a'b
            // becomes N'a''b'. TRUNCATEONLY releases only the free space at the end of the file.
            string escaped = logFileName.Replace("'", "''");
            await conn.ExecuteAsync("DBCC SHRINKFILE (N'" + escaped + "', TRUNCATEONLY)", commandTimeout: timeout);
            status.Text      = "✓ Log free space released";
            status.ForeColor = AppTheme.Green;
        }

        /// <summary>
        /// The status is set before the call, so the label shows progress during the long check. If
        /// DBCC throws, the caller's catch replaces the text with "Error".
        /// </summary>
        private static async Task RunIntegrityCheckAsync(SqlConnection conn, Label status, int timeout = 600)
        {
            status.Text = "Running DBCC CHECKDB...";
            await conn.ExecuteAsync("DBCC CHECKDB WITH NO_INFOMSGS", commandTimeout: timeout);
            status.Text      = "✓ No integrity issues found";
            status.ForeColor = AppTheme.Green;
        }

        // ── App Crash / Error Log ─────────────────────────────────────────────
        private void LoadCrashSection()
        {
            // Shows a snapshot of the session crash list as cards, newest first, with a Clear
            // button; an empty snapshot shows a centered message instead. Because it works from a
            // copy, crashes recorded while this section is open appear only after it is loaded
            // again.
            if (_contentArea == null) return;
            var bg     = AppTheme.BgMain;
            var cardBg = AppTheme.BgCard;
            var border = AppTheme.CardBorder;

            _contentArea.SuspendLayout();
            _contentArea.Controls.Clear();

            // Taking one snapshot means the toolbar count and the cards come from the same copy.
            var crashesSnapshot = CrashSnapshot();
            var bar = Toolbar("Application errors this session", crashesSnapshot.Count, statusColor: crashesSnapshot.Count > 0 ? AppTheme.Red : AppTheme.Green);

            var clearBtn = ToolbarBtn("Clear");
            // Empties the shared list under the lock, removes any stored badge, and rebuilds this
            // section, which then takes the empty-list path.
            clearBtn.Click += (s, e) =>
            {
                lock (_crashLock) { _sessionCrashes.Clear(); }
                SetNavBadge("crashes", 0, AppTheme.Red);
                LoadCrashSection();
            };
            AddAction(bar, clearBtn);

            // The empty path adds the Fill label before the Top bar, so the bar docks first, as in
            // the other sections.
            if (crashesSnapshot.Count == 0)
            {
                _contentArea.Controls.Add(new Label
                {
                    Text      = "No crashes recorded this session",
                    Dock      = DockStyle.Fill,
                    TextAlign = ContentAlignment.MiddleCenter,
                    Font      = new Font("Segoe UI", 11),
                    ForeColor = AppTheme.Green,
                });
                _contentArea.Controls.Add(bar);
                _contentArea.ResumeLayout(true);
                return;
            }

            // Scrollable container
            var scroll = new Panel
            {
                Dock = DockStyle.Fill, AutoScroll = true,
                BackColor = bg, Padding = new Padding(20, 10, 20, 10),
            };
            // Lets the theme style the scrollbars of the scrollable card container.
            AppTheme.ApplyDarkScrollbars(scroll);

            // List panel with cards, newest first.
            var list = new Panel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = bg };

            // y grows by 80 for each card: 76 pixels of card plus a 4-pixel gap.
            int y = 0;
            // Iterates the snapshot in reverse, so the newest crash gets Top 0. Example: with
            // three crashes, the newest sits at 0, the next at 80 and the oldest at 160.
            foreach (var (time, section, msg) in crashesSnapshot.AsEnumerable().Reverse())
            {
                // Anchored right as well as left, so the 800-pixel starting width follows the
                // list's width once the card has been added.
                var row = new Panel
                {
                    Left = 0, Top = y, Width = 800, Height = 76,
                    BackColor = cardBg,
                    Anchor    = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                };

                // Draws a bordered card with a red left edge, a header showing the section and
                // time, and the message. A message longer than 200 characters is cut to its first
                // 200 plus an ellipsis and wrapped inside a 36-pixel-high rectangle.
                row.Paint += (s, e) =>
                {
                    var g = e.Graphics;
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    using var ep = new Pen(border, 1f);
                    AppTheme.DrawRoundedRectangle(g, ep, 0, 0, row.Width - 1, row.Height - 1, 4);
                    using var rb = new SolidBrush(AppTheme.Red);
                    AppTheme.FillRoundedRectangle(g, rb, 0, 0, 4, row.Height, 2);
                    g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
                    using var hf = new Font("Segoe UI Semibold", 9f);
                    using var hb = new SolidBrush(AppTheme.TextDark);
                    g.DrawString($"{section}  —  {time:HH:mm:ss  dd MMM}", hf, hb, new PointF(16, 11));
                    using var mb = new SolidBrush(AppTheme.TextMedium);
                    g.DrawString(msg.Length > 200 ? msg[..200] + "…" : msg, AppTheme.GridFont, mb, new RectangleF(16, 32, row.Width - 32, 36));
                };

                // Invalidating on resize redraws the border and the wrapped text at the new width.
                row.Resize += (s, e) => row.Invalidate();
                list.Controls.Add(row);
                y += 80;
            }

            // Adds the cards back in reverse collection order. Positions come from each card's
            // Top, so the on-screen order stays newest first.
            var ordered = list.Controls.Cast<Control>().Reverse().ToList();
            list.Controls.Clear();
            foreach (var c in ordered)
                list.Controls.Add(c);

            scroll.Controls.Add(list);

            _contentArea.Controls.Add(scroll);
            _contentArea.Controls.Add(bar);
            _contentArea.ResumeLayout(true);
        }

        // ── Toolbar helpers ───────────────────────────────────────────────────
        private static Panel Toolbar(string desc, int rowCount,
            (string text, Color color)[]? pills = null, Color? statusColor = null)
        {
            // Returns a 46-pixel top strip whose text parts are painted rather than made of
            // controls: the description, a row-count chip when rowCount is 0 or more, and optional
            // colored pills, placed left to right by advancing cx. Only the action buttons are
            // real controls, held in the right-docked flow panel that AddAction looks up.
            var bar = new Panel { Dock = DockStyle.Top, Height = 46, BackColor = AppTheme.BgCard };
            // Action buttons live in a right-docked, right-to-left FlowLayoutPanel so they
            // hug the right edge; WrapContents=false keeps them on a single row.
            var actionsFlow = new FlowLayoutPanel
            {
                Dock          = DockStyle.Right,
                FlowDirection = FlowDirection.RightToLeft,
                AutoSize      = true,
                WrapContents  = false,
                BackColor     = Color.Transparent,
                Padding       = new Padding(0, 8, 12, 0),    // 12px right edge of the panel; 8px breathing up top
                Name          = "actions"
            };
            bar.Controls.Add(actionsFlow);
            bar.Paint += (s, e) =>
            {
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
                using var tb = new Pen(AppTheme.CardBorder, 1f);
                g.DrawLine(tb, 0, bar.Height - 1, bar.Width, bar.Height - 1);

                // Description — left
                using var df = new Font("Segoe UI Semibold", 9.5f);
                // A status color, when given, colors the description itself. Active Queries and
                // the crash log use this to show red or green.
                using var db = new SolidBrush(statusColor ?? AppTheme.TextDark);
                g.DrawString(desc, df, db, new PointF(16, 14));
                // cx starts 10 pixels past the measured end of the description and moves right as
                // each later element is drawn.
                float cx = 16 + g.MeasureString(desc, df).Width + 10;

                // Row count chip
                if (rowCount >= 0)
                {
                    string rc = rowCount.ToString();
                    var rcSize = g.MeasureString(rc, ChipFont);
                    // Example: "137" measuring 20.3 pixels gives chipW = max(20, 20 + 12) = 32,
                    // and cx then moves on by 46.
                    int chipW = Math.Max(20, (int)rcSize.Width + 12);
                    using var chipBg = new SolidBrush(AppTheme.GridAltRow);
                    AppTheme.FillRoundedRectangle(g, chipBg, (int)cx, 14, chipW, 18, 3);
                    using var chipBorder = new Pen(AppTheme.CardBorder);
                    AppTheme.DrawRoundedRectangle(g, chipBorder, (int)cx, 14, chipW, 18, 3);
                    using var chipText = new SolidBrush(AppTheme.TextMedium);
                    g.DrawString(rc, ChipFont, chipText, cx + (chipW - rcSize.Width) / 2, 16);
                    cx += chipW + 14;
                }

                // Badge pills
                if (pills != null)
                {
                    using var pf = new Font("Segoe UI Semibold", 8f);
                    foreach (var (text, color) in pills)
                    {
                        var sz = g.MeasureString(text, pf);
                        // Example: a pill whose text measures 60.5 pixels is 86 wide. Its dot sits
                        // 9 pixels in and its text 20 pixels in, and the next pill starts 94
                        // pixels further right.
                        int pw = (int)sz.Width + 26, ph = 20;
                        using var pbg = new SolidBrush(Color.FromArgb(26, color));
                        AppTheme.FillRoundedRectangle(g, pbg, (int)cx, 13, pw, ph, 3);
                        using var dot = new SolidBrush(color);
                        // The 6-pixel dot is vertically centered in the 20-pixel pill: 13 + 10 - 3
                        // = 20.
                        g.FillEllipse(dot, (int)cx + 9, 13 + ph / 2 - 3, 6, 6);
                        using var pt = new SolidBrush(color);
                        g.DrawString(text, pf, pt, cx + 20, 15);
                        cx += pw + 8;
                    }
                }
            };

            return bar;
        }

        /// <summary>
        /// Finds the first FlowLayoutPanel in the bar, which is the "actions" panel Toolbar
        /// created, and appends the button. With right-to-left flow, each later button sits to the
        /// left of the earlier ones.
        /// </summary>
        private static void AddAction(Panel bar, Button b)
        {
            var actionsFlow = bar.Controls.OfType<FlowLayoutPanel>().FirstOrDefault();
            b.Margin = new Padding(8, 0, 0, 0);   // 8px gap between action buttons
            if (actionsFlow != null)
                actionsFlow.Controls.Add(b);
            else
                bar.Controls.Add(b);  // fallback: free-floating
        }

        private static Button ToolbarBtn(string text, bool primary = false)
        {
            // Primary buttons get the filled accent style from MakeButton. The Copy Rebuild Script
            // button is the only one in this file created with primary set.
            var b = AppTheme.MakeButton(text, primary: primary, width: 0, rounded: false, height: 30);
            b.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            b.Padding      = new Padding(10, 4, 10, 4);
            b.Margin       = new Padding(0);     // spacing inside the bar is controlled by AddAction
            return b;
        }

        /// <summary>
        /// Gives the export buttons the same height, font and flat border as the toolbar buttons.
        /// Each call in this file passes no primary flag, so they get the card-colored style with a
        /// hover background.
        /// </summary>
        private static void RestyleToolbarBtn(Button b, bool primary = false)
        {
            b.FlatStyle           = FlatStyle.Flat;
            b.Height              = 30;
            b.Font                = AppTheme.ButtonFont;
            b.Cursor              = Cursors.Hand;
            b.Dock                = DockStyle.None;     // placed in the FlowLayoutPanel by AddAction
            b.TabStop             = false;   // avoid the WinForms "focus rectangle / chrome" around the focused button
            b.FlatAppearance.BorderSize = 1;
            if (primary)
            {
                b.BackColor                         = AppTheme.Blue;
                b.ForeColor                         = Color.White;
                b.FlatAppearance.BorderColor        = AppTheme.Blue;
                b.FlatAppearance.MouseOverBackColor = AppTheme.BlueDark;
            }
            else
            {
                b.BackColor                         = AppTheme.BgCard;
                b.ForeColor                         = AppTheme.TextDark;
                b.FlatAppearance.BorderColor        = AppTheme.CardBorder;
                b.FlatAppearance.MouseOverBackColor = AppTheme.HoverBg;
            }
        }

        // ── Sections and index rebuild script ────────────────────────────────
        private static readonly (string id, string label)[] Sections = new[]
        {
            ("size",    "Size & Files"),
            ("tables",  "Table Sizes"),
            ("indexes", "Index Health"),
            ("missing", "Missing Indexes"),
            ("waits",   "Wait Stats"),
            ("active",  "Active Queries"),
            ("repair",  "Repair Tools"),
            ("crashes", "App Crash Log"),
        };

        /// <summary>
        /// Builds a T-SQL script from the index rows. REBUILD rows become ALTER INDEX ... REBUILD
        /// WITH (ONLINE=ON), REORGANIZE rows become ALTER INDEX ... REORGANIZE, and OK rows are
        /// skipped. Names are wrapped in square brackets as read. The script is then put on the
        /// clipboard, and a dialog reports how many ALTER lines it holds.
        /// </summary>
        private static void CopyRebuildScript(List<dynamic> rows)
        {
            var lines = new List<string>
            {
                "-- RenvaLin Manager: Index Rebuild Script",
                $"-- Generated: {DateTime.Now:yyyy-MM-dd HH:mm}",
                "",
            };
            foreach (var r in rows)
            {
                try
                {
                    // These members are read from dynamic rows. A missing member or a failed
                    // conversion throws, and the empty catch then skips that row.
                    string action = r.Action;
                    string schema = r.Schema;
                    string table  = r.Table;
                    string index  = r.Index;
                    if (action == "REBUILD")
                        lines.Add($"ALTER INDEX [{index}] ON [{schema}].[{table}] REBUILD WITH (ONLINE=ON);");
                    else if (action == "REORGANIZE")
                        lines.Add($"ALTER INDEX [{index}] ON [{schema}].[{table}] REORGANIZE;");
                }
                catch { }
            }
            lines.Add("");
            // Added as a commented-out line, so it runs only if someone uncomments it after
            // pasting.
            lines.Add("-- EXEC sp_updatestats;  -- Recommended after all rebuilds");

            // Windows line endings keep the script's lines separate when it is pasted into Windows
            // editors.
            string script = string.Join("\r\n", lines);

            // Clipboard.SetText can fail with CLIPBRD_E_SETDATA on first use, or transiently
            // when another app holds the clipboard. Retry on the UI thread a few times.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    // Uses the first open form's Invoke so SetText runs on that form's UI thread;
                    // without such a form it calls SetText on the current thread. After three
                    // failed attempts, 50 ms apart, the loop ends and the dialog is still shown.
                    var form = Application.OpenForms.Cast<Form>().FirstOrDefault();
                    if (form != null && !form.IsDisposed)
                    {
                        form.Invoke(() => Clipboard.SetText(script));
                        break;
                    }
                    Clipboard.SetText(script);
                    break;
                }
                catch
                {
                    Thread.Sleep(50);
                }
            }

            // Counts the lines that start with ALTER, which are exactly the statements added
            // above, since header and note lines start with "--". Example: 2 REBUILD and 5
            // REORGANIZE rows give 7.
            int count = lines.Count(l => l.StartsWith("ALTER"));
            EvtavanDialog.Show($"{count} statements copied to clipboard.\nPaste into SSMS and run during low-usage hours.",
                "Index Script Ready", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
