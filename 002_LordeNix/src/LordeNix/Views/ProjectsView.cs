/*
 * Builds the Project Explorer page. LoadAsync queries every BidProject with its bid count, won
 * count, earliest due date and active bid value, turns the results into ProjRow items, and paints
 * them on a 46px-per-row canvas in the left pane, filtered in memory by a search box. A left click
 * on a row records selectedUid, clears the right pane and starts LoadProjectPaneAsync. That method
 * queries the one project and fills the pane with a header of navigation buttons plus
 * caption/value columns built through Lbl, AddRow, Div and AddDateHistory. The navigation buttons
 * replace the main form's Content with ProjectBidsView or ProjectPlanRoomView. MakeTabBtn,
 * StyleTabBtn and TabBtnPaint style flat tab buttons and underline the active one.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows.Forms;
using Dapper;
using Microsoft.Data.SqlClient;
using LordeNix.Helpers;
using LordeNix.Theme;

namespace LordeNix.Views
{
    public partial class ProjectsView : BaseView
    {
        /// <summary>
        /// The panes are created before the query runs. If loading fails, an error label goes into
        /// the left pane, while the page header and main panel are still added at the end.
        /// </summary>
        public override async Task LoadAsync(Panel panel)
        {
            var main  = new Panel { Dock = DockStyle.Fill, BackColor = AppTheme.BgCard };
            var right = new Panel { Dock = DockStyle.Fill, AutoScroll = false, BackColor = AppTheme.BgCard };
            // The right pane shows the "Select a project" prompt until a row is clicked.
            ShowEmptyState(right);

            var leftDiv = new Panel { Dock = DockStyle.Left, Width = 20, BackColor = AppTheme.BgMain };
            var rightDiv = new Panel { Dock = DockStyle.Right, Width = 6, BackColor = AppTheme.BgMain };
            var left = new Panel { Dock = DockStyle.Left, Width = 360, BackColor = AppTheme.BgMain };

            // Match Estimating/Payroll title bar: 56px, BgCard
            var titleBar = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = AppTheme.BgCard };
            titleBar.Paint += (s, e) =>
            {
                using var pen = new Pen(AppTheme.BorderMedium);
                e.Graphics.DrawLine(pen, 0, titleBar.Height - 1, titleBar.Width, titleBar.Height - 1);
            };
            // These flags are captured by the button's mouse handlers and read by its Paint
            // handler to choose the fill, border and text colours.
            bool _titleRefHover = false, _titleRefPress = false;
            var titleRefBtn = new Panel { Size = new Size(90, 28), Cursor = Cursors.Hand, BackColor = Color.Transparent };
            titleRefBtn.Paint += (s, e) => {
                var r = new Rectangle(0, 0, titleRefBtn.Width - 1, titleRefBtn.Height - 1);
                Color bg = _titleRefPress ? AppTheme.Blue : _titleRefHover ? Color.FromArgb(236, 242, 255) : Color.Transparent;
                using var gp = DarkUi.RoundRectPath(r, 7);
                using var b  = new SolidBrush(bg);
                e.Graphics.FillPath(b, gp);
                using var pen = new Pen(_titleRefHover || _titleRefPress ? AppTheme.Blue : AppTheme.BorderLight, 1f);
                e.Graphics.DrawPath(pen, gp);
                Color tc = _titleRefPress ? Color.White : AppTheme.Blue;
                TextRenderer.DrawText(e.Graphics, "↻  Refresh", AppTheme.FontBtnSm, r, tc,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            };
            titleRefBtn.MouseEnter += (s, e) => { _titleRefHover = true;  titleRefBtn.Invalidate(); };
            titleRefBtn.MouseLeave += (s, e) => { _titleRefHover = false; titleRefBtn.Invalidate(); };
            titleRefBtn.MouseDown  += (s, e) => { _titleRefPress = true;  titleRefBtn.Invalidate(); };
            titleRefBtn.MouseUp    += (s, e) => { _titleRefPress = false; titleRefBtn.Invalidate(); };
            // Click only waits BtnRefDelay and then invalidates this view. It repaints and does
            // not re-run the project query.
            titleRefBtn.Click += async (s, e) => { await Task.Delay(AppTheme.BtnRefDelay); Invalidate(); };
            // The button is placed against the right edge of a 360px span, the same width as the
            // left pane: 360-90-14 = 256.
            titleRefBtn.Left = 360 - titleRefBtn.Width - 14;
            titleRefBtn.Top  = (56 - titleRefBtn.Height) / 2;
            titleBar.Controls.Add(titleRefBtn);

            // WinForms docks controls from the last added to the first, so the Fill panel is added
            // first and gets what is left. The resulting order from the left is left, leftDiv,
            // right, rightDiv.
            main.Controls.Add(right);
            main.Controls.Add(rightDiv);
            main.Controls.Add(leftDiv);
            main.Controls.Add(left);

            try
            {
                using var conn = await _db.OpenConnectionAsync();
                // BidAgg folds non-deleted bids per project. It counts them, counts those whose
                // status IsWon, takes the earliest due date after 2000-01-01 so older placeholder
                // dates are ignored, and sums RealTotalAmount of active bids only. The outer LEFT
                // JOINs keep projects with no bids, which come back with 0 counts and value and a
                // NULL due date. Style 101 formats the due date as mm/dd/yyyy text, and the rows
                // come newest ProjectNum first.
                var rows = (await conn.QueryAsync<dynamic>(@"
        WITH BidAgg AS (
            SELECT b.BidProjectUid,
                COUNT(*) AS Bids,
                SUM(CASE WHEN bs.IsWon=1 THEN 1 ELSE 0 END) AS Won,
                MIN(CASE WHEN b.BidDueDate > '2000-01-01' THEN b.BidDueDate END) AS EarliestDue,
                SUM(CASE WHEN b.IsActive=1 THEN ISNULL(bt.RealTotalAmount,0) ELSE 0 END) AS ActiveValue
            FROM dbo.Bid b
            LEFT JOIN dbo.BidStatus bs ON b.BidStatusUid=bs.Uid
            LEFT JOIN dbo.BidTotal  bt ON b.Uid=bt.BidUid
            WHERE b.IsDeleted=0 GROUP BY b.BidProjectUid
        )
        SELECT bp.Uid,
            bp.ProjectNum AS Num, bp.Name,
            ISNULL(bpc.Name,'') AS Sector,
            ISNULL(e.FirstName+' '+e.LastName,'') AS Estimator,
            ISNULL(NULLIF(LTRIM(RTRIM(bp.City)),''),'') AS City,
            ISNULL(NULLIF(LTRIM(RTRIM(bp.State)),''),'') AS State,
            CONVERT(varchar(10), ba.EarliestDue, 101) AS DueDate,
            ISNULL(ba.Bids,0) AS Bids,
            ISNULL(ba.Won,0) AS Won,
            ISNULL(ba.ActiveValue,0) AS ActiveValue
        FROM dbo.BidProject bp
        LEFT JOIN dbo.BidProjectClass bpc ON bp.BidProjectClassUid=bpc.Uid
        LEFT JOIN dbo.Employee e ON bp.LeadEstimatorUid=e.Uid
        LEFT JOIN BidAgg ba ON ba.BidProjectUid=bp.Uid
        ORDER BY bp.ProjectNum DESC")).ToList();

                // allRows is reassigned by bindCards and read by doSearch, so both work on the
                // same list.
                var allRows = new List<ProjRow>();
                // alt++ % 2 == 0 makes the first row IsAlt, then every second row after it.
                int alt = 0;
                foreach (var r in rows)
                {
                    // City / State: handle nulls and varchar(255) padding
                    string city  = DynText(r.City);
                    string state = DynText(r.State);
                    string loc   = string.IsNullOrEmpty(city) ? state
                                 : string.IsNullOrEmpty(state) ? city
                                 : $"{city}, {state}";

                    string due   = DynText(r.DueDate);
                    string dueTxt = "";
                    var dueColor = Color.FromArgb(120, 130, 145);
                    // An empty or unparseable due date leaves dueTxt empty and the colour grey. A
                    // date before today gets a ⚠ prefix and red, and today or later gets blue.
                    if (!string.IsNullOrEmpty(due) && DateTime.TryParse(due, out var dt))
                    {
                        bool missed = dt.Date < DateTime.Today;
                        dueTxt   = missed ? $"⚠ {dt:MM/dd/yy}" : dt.ToString("MM/dd/yy");
                        dueColor = missed ? Color.FromArgb(190, 40, 40) : Color.FromArgb(30, 100, 180);
                    }

                    // City and State are stored separately; the canvas rebuilds the combined
                    // location itself. Bids arrives through DynDec and is cast to int.
                    allRows.Add(new ProjRow(
                        (Guid)r.Uid, DynText(r.Num), DynText(r.Name),
                        city, state, dueTxt, dueColor, DynDec(r.ActiveValue), alt++ % 2 == 0, (int)DynDec(r.Bids)));
                }

                // ── Canvas state ───────────────────────────────────────
                Guid selectedUid  = Guid.Empty;
                // These fonts are created once and captured by the Paint closure for as long as
                // the canvas lives.
                Font lvBold = new Font("Segoe UI Semibold", 11.5f);
                Font lvMeta = new Font("Segoe UI", 9.5f);
                // lvSource is the sequence the canvas paints and hit-tests. doSearch swaps it for
                // a filtered view of allRows.
                IEnumerable<ProjRow> lvSource = new List<ProjRow>();

                // Search
                var searchBar = new Panel { Dock = DockStyle.Top, Height = 44,
                    BackColor = AppTheme.IsDark ? Color.FromArgb(16, 26, 46) : AppTheme.BgMain };
                searchBar.Paint += (s, e) =>
                {
                    // The input field is a rounded 28px-high rectangle inset 12px on each side.
                    // The bar is invalidated on focus changes so the border switches to
                    // BorderFocus at 1.5px.
                    int bw = searchBar.Width - 24;
                    var g  = e.Graphics;
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    var sr = new Rectangle(12, 8, bw, 28);
                    bool sfoc = searchBar.ContainsFocus;
                    using var sp = DarkUi.RoundRectPath(sr, 6);
                    using var sb = new SolidBrush(AppTheme.InputBg);
                    using var sbd = new Pen(sfoc ? AppTheme.BorderFocus : AppTheme.BorderLight, sfoc ? 1.5f : 1f);
                    g.FillPath(sb, sp);
                    g.DrawPath(sbd, sp);
                };
                // The placeholder lives in Text itself. The focus handlers and doSearch compare
                // against this same literal, so all of them must change together.
                var searchBox = new TextBox
                {
                    Dock        = DockStyle.None,
                    Width       = left.Width - 48,
                    Left        = 12,
                    Font        = new Font("Segoe UI", 10f),
                    BorderStyle = BorderStyle.None,
                    ForeColor   = AppTheme.TextLight,
                    BackColor   = AppTheme.InputBg,
                    Text        = "Search name, city, state…"
                };
                // Center vertically inside the 28px search field
                searchBox.Top = 8 + (28 - searchBox.PreferredHeight) / 2 + 1;
                
                // Hidden until doSearch sees a real query. TabStop is false so tabbing skips it.
                var clearBtn = new Button
                {
                    Text      = "✕",
                    Font      = new Font("Segoe UI", 7f, FontStyle.Bold),
                    Size      = new Size(20, 20),
                    Left      = left.Width - 8 - 4 - 20, // right side of left panel, 8px right margin
                    Top       = 12,
                    FlatStyle = FlatStyle.Flat,
                    ForeColor = Color.FromArgb(180, 60, 72),
                    BackColor = AppTheme.IsDark ? Color.FromArgb(80,  20,  20) : AppTheme.BgMain,
                    Cursor    = Cursors.Hand,
                    Visible   = false,
                    TabStop   = false,
                };
                clearBtn.FlatAppearance.BorderSize = 0;
                clearBtn.FlatAppearance.MouseOverBackColor = Color.FromArgb(220, 50, 68);
                searchBar.Controls.Add(clearBtn);
                searchBar.Controls.Add(searchBox);

                // Header
                var hdrBar = new Panel { Dock = DockStyle.Top, Height = 24, BackColor = AppTheme.BgInset };
                // PROJECT and LOCATION sit at fixed x positions, while MISS and VALUE are placed
                // relative to the bar's right edge so they follow resizing.
                hdrBar.Paint += (s, e) =>
                {
                    var hg = e.Graphics; hg.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    int hw = hdrBar.Width;
                    using var hf  = AppTheme.FontMicroLabelSpaced;
                    using var hb  = new SolidBrush(AppTheme.TextLight);
                    using var hpf = new Pen(AppTheme.BorderLight);
                    using var hps = new Pen(AppTheme.BorderMedium);
                    hg.DrawString("PROJECT", hf, hb, 16, 8);
                    hg.DrawString("LOCATION", hf, hb, 213, 8);
                    hg.DrawString("MISS", hf, hb, hw - 128, 8);
                    hg.DrawString("VALUE", hf, hb, hw - 100, 8);
                    hg.DrawLine(hpf, 0, 23, hw, 23);
                    hg.DrawLine(hps, 0, 0, hw, 0);
                };

                // List canvas
                var lvCanvas = new DoubleBufferedPanel { Dock = DockStyle.Fill,
                    AutoScroll = true, BackColor = AppTheme.BgCard };
                AppTheme.ApplyDarkScrollbars(lvCanvas);

                lvCanvas.Paint += (s, e) =>
                {
                    var g = e.Graphics;
                    g.SmoothingMode      = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    g.TextRenderingHint  = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                    int W   = lvCanvas.ClientSize.Width;
                    // AutoScrollPosition.Y is 0 or negative, so -sy is how far the list has been
                    // scrolled down.
                    int sy  = lvCanvas.AutoScrollPosition.Y;
                    int rowH = 46;
                    // ToList re-runs the lazy search filter on every paint, so the painted rows
                    // always match the current query.
                    var itemList = lvSource.ToList();
                    using var loadedF   = new Font("Segoe UI",  9.5f);
                    // Only visible rows are drawn. Example: scrolled 100px with a 500px client
                    // height gives firstVis = 100/46 = 2 and lastVis = 600/46+1 = 14, clamped to
                    // Count-1. An empty list gives lastVis = -1 and the loop is skipped.
                    int firstVis = Math.Max(0, -sy / rowH);
                    int lastVis  = Math.Min(itemList.Count - 1, (-sy + lvCanvas.ClientSize.Height) / rowH + 1);

                    for (int i = firstVis; i <= lastVis; i++)
                    {
                        var item = itemList[i];
                        int ry   = i * rowH + sy;
                        bool sel = item.Uid == selectedUid;
                        var rowR = new Rectangle(0, ry, W, rowH);

                        g.FillRectangle(new SolidBrush(sel ? AppTheme.SelectedBg : item.IsAlt ? AppTheme.RowAlt : AppTheme.BgCard), rowR);
                        // A 3px strip at the left edge turns blue on the selected row and matches
                        // the card background otherwise.
                        g.FillRectangle(new SolidBrush(sel ? AppTheme.Blue : AppTheme.BgCard), 0, ry, 3, rowH);
                        if (sel)
                        {
                            using var selBp  = new Pen(AppTheme.SelectedAccent);
                            using var selBp2 = new Pen(AppTheme.BorderAccent);
                            g.DrawLine(selBp,  0,   ry, W,    ry);
                            g.DrawLine(selBp2, 0, ry+rowH-1, W, ry+rowH-1);
                        }
                        else
                        {
                            using var rowBp = new Pen(item.IsAlt ? AppTheme.RowAlt : AppTheme.BgCard);
                            g.DrawLine(rowBp, 0, ry+rowH-1, W, ry+rowH-1);
                        }

                        // Line 1: Project Number + Name (row 1) + BOID (right)
                        string numLabel = "# " + item.Num;
                        // The number label and the BOID label are measured before the name is
                        // drawn, so the name gets only the width between them.
                        var numSz = g.MeasureString(numLabel, lvMeta);
                        g.DrawString(numLabel, lvMeta, new SolidBrush(AppTheme.TextLight), 16, ry+10);

                        var boidSz = g.MeasureString($"BOID {item.Bids}", loadedF);
                        g.DrawString($"BOID {item.Bids}", loadedF,
                            new SolidBrush(item.Bids > 0 ? Color.FromArgb(30,100,180) : AppTheme.TextLight),
                            W - 16 - boidSz.Width, ry+10);

                        // The name starts 6px after the number label and ends 28px before the BOID
                        // text. StringFormat trims it with an ellipsis on one line.
                        var nameRect = new RectangleF(16 + numSz.Width + 6, ry+6, W-16-numSz.Width-6-boidSz.Width-28, 18);
                        g.DrawString(item.Name, lvBold, new SolidBrush(AppTheme.TextDark), nameRect,
                            new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap });

                        // Line 2: City, State  |  Miss: X  |  Value: $XXX
                        int x = 16;
                        // Same rule as when loading: "City, State" when both are present,
                        // otherwise whichever is non-empty. With neither, the location and its
                        // separator are skipped and "Miss:" starts at x=16.
                        string loc = string.IsNullOrEmpty(item.City) ? item.State
                                   : string.IsNullOrEmpty(item.State) ? item.City
                                   : $"{item.City}, {item.State}";
                        if (!string.IsNullOrEmpty(loc))
                        {
                            g.DrawString(loc, lvMeta, new SolidBrush(AppTheme.TextLight), x, ry+27);
                            x += (int)g.MeasureString(loc, lvMeta).Width + 14;
                            g.DrawString("|", lvMeta, new SolidBrush(AppTheme.TextSubtle), x, ry+27);
                            x += 14;
                        }
                        g.DrawString("Miss:", loadedF, new SolidBrush(AppTheme.TextMedium), x, ry+27);
                        x += (int)g.MeasureString("Miss:", loadedF).Width + 4;
                        string missTxt = string.IsNullOrEmpty(item.DueDate) ? "—" : item.DueDate;
                        // GetBrightness is (max+min)/2 of the RGB channels. For the red due colour
                        // (190,40,40) it is about 0.45, which is not below 0.38, so the text uses
                        // TextSoft.
                        var missColor = item.DueColor.GetBrightness() < 0.38f ? AppTheme.TextDark : AppTheme.TextSoft;
                        g.DrawString(missTxt, lvMeta, new SolidBrush(missColor), x, ry+28);
                        x += (int)g.MeasureString(missTxt, lvMeta).Width + 16;
                        g.DrawString("|", lvMeta, new SolidBrush(AppTheme.TextSubtle), x, ry+27);
                        x += 14;

                        g.DrawString("Value:", loadedF, new SolidBrush(AppTheme.TextMedium), x, ry+27);
                        x += (int)g.MeasureString("Value:", loadedF).Width + 4;
                        // Zero or negative values show an em dash. Otherwise whole dollars with
                        // separators, such as "$1,250,000".
                        string valTxt = item.ActiveValue > 0 ? "$" + item.ActiveValue.ToString("N0") : "—";
                        g.DrawString(valTxt, lvMeta, new SolidBrush(AppTheme.TextSoft), x, ry+28);
                    }
                };

                lvCanvas.MouseDown += (s, e) =>
                {
                    if (e.Button != MouseButtons.Left) return;
                    int rowH = 46;
                    int sy = lvCanvas.AutoScrollPosition.Y;
                    // Converts the click to a list index using the same 46px row height as the
                    // paint. Example: e.Y=30 with sy=-100 gives 130/46 = 2, the third item.
                    int idx = (e.Y - sy) / rowH;
                    var itemList = lvSource.ToList();
                    if (idx < 0 || idx >= itemList.Count) return;
                    selectedUid = itemList[idx].Uid;
                    lvCanvas.Invalidate();
                    // The right pane is emptied at once, and LoadProjectPaneAsync adds the new
                    // detail panel when its query completes.
                    right.Controls.Clear();
                    // The task is discarded because LoadProjectPaneAsync catches its own
                    // exceptions and shows them in the pane.
                    _ = LoadProjectPaneAsync(right, selectedUid);
                };

                // BindCards → shows the given rows and sizes the scroll area
                Action<List<ProjRow>> bindCards = (data) =>
                {
                    // allRows is replaced as well as lvSource, so later searches filter the newly
                    // bound data. AutoScrollMinSize uses the same 46px per row as the paint and
                    // hit-test.
                    allRows = data;
                    lvSource = data;
                    lvCanvas.AutoScrollMinSize = new Size(0, data.Count * 46);
                    lvCanvas.Invalidate();
                };

                bindCards(allRows);

                // ── Search wiring ───────────────────────────────────
                bool searchFocused = false;
                // Function (not local var) so nested closures reliably see latest theme
                Color GetTbActive() => AppTheme.TextLight;
                Color GetTbFocus()  => AppTheme.TextDark;

                // Trims and lower-cases the query, then matches it as a substring of Name, Num,
                // City or State. An empty query or the placeholder shows every row.
                Action<string> doSearch = (text) =>
                {
                    var q = text.Trim().ToLower();
                    // q is already lower-cased, so it is compared with the lower-case form of the
                    // placeholder.
                    lvSource = string.IsNullOrEmpty(q) || q == "search name, city, state…"
                        ? (IEnumerable<ProjRow>)allRows
                        : allRows.Where(r =>
                            (r.Name??"").ToLower().Contains(q) || (r.Num??"").ToLower().Contains(q) ||
                            (r.City??"").ToLower().Contains(q) || (r.State??"").ToLower().Contains(q));
                    lvCanvas.Invalidate();
                    // This compares the untrimmed-case text with the original placeholder, so the
                    // clear button appears only for a typed query.
                    bool showX = !string.IsNullOrEmpty(q) && text.Trim() != "Search name, city, state…";
                    clearBtn.Visible = showX;
                };

                // Setting Text to "" here raises TextChanged, which runs doSearch("") and restores
                // the full list.
                searchBox.GotFocus += (s, e) =>
                {
                    searchFocused = true;
                    searchBar.Invalidate();
                    if (searchBox.Text == "Search name, city, state…")
                    { searchBox.Text = ""; searchBox.ForeColor = GetTbFocus(); }
                };
                // Restoring the placeholder also raises TextChanged, and doSearch treats the
                // placeholder as an empty query.
                searchBox.LostFocus += (s, e) =>
                {
                    searchFocused = false;
                    searchBar.Invalidate();
                    if (string.IsNullOrWhiteSpace(searchBox.Text))
                    { searchBox.Text = "Search name, city, state…"; searchBox.ForeColor = GetTbActive(); }
                };
                searchBox.TextChanged += (s, e) => doSearch(searchBox.Text);
                clearBtn.Click += (s, e) =>
                {
                    // Assigning "" already raises TextChanged. The explicit doSearch("") then runs
                    // the filter again and hides the clear button.
                    searchBox.Text = ""; searchBox.Clear();
                    searchBox.ForeColor = GetTbActive();
                    doSearch("");
                    // The focus returns to a box that is now empty, so GotFocus finds no
                    // placeholder to clear.
                    searchBox.Focus(); // restore focus after clearing
                };
                // Keeps the search box and clear button in step with the pane width. At 360px the
                // box is 312 wide and the button's Left is 328.
                left.Resize += (s, e) =>
                {
                    searchBox.Width = left.Width - 48;
                    clearBtn.Left = left.Width - 8 - 4 - 20;
                };

                // As in main, the Fill canvas is added first, and the Top bars are added in
                // reverse so the search bar ends up above the header bar.
                left.Controls.Add(lvCanvas);
                left.Controls.Add(hdrBar);
                left.Controls.Add(searchBar);

            }
            catch (Exception ex)
            {
                // Only the message is shown. The canvas, header and search bar are not added when
                // the query or row building fails.
                left.Controls.Add(ViewHelper.CreateError("Error: " + ex.Message));
            }

            // The page header is added to the outer panel before main is handed to ViewHelper.Add.
            panel.Controls.Add(ViewHelper.CreatePageHeader("Project Explorer", "Browse projects and view bid recaps", AppTheme.Blue));
            ViewHelper.Add(panel, main);
        }

        // ── Empty state ──────────────────────────────────────────────────────
        private static void ShowEmptyState(Panel panel)
        {
            // Anything already in the pane is removed before the prompt is built.
            panel.Controls.Clear();
            // The AutoSize flow with Anchor None is centred by hand through Center whenever the
            // wrapper resizes.
            var flow = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                AutoSize      = true,
                AutoSizeMode  = AutoSizeMode.GrowAndShrink,
                Anchor        = AnchorStyles.None,
                BackColor     = Color.Transparent
            };
            flow.Controls.Add(new Label { Text="📋",  Font=new Font("Segoe UI Emoji",36f), AutoSize=true, ForeColor=AppTheme.TextLight,  TextAlign=ContentAlignment.MiddleCenter });
            flow.Controls.Add(new Label { Text="Select a project", Font=new Font("Segoe UI Semibold",14f), AutoSize=true, ForeColor=AppTheme.TextMedium, TextAlign=ContentAlignment.MiddleCenter });
            flow.Controls.Add(new Label { Text="Click any row to view bid recap",          Font=_fMeta, AutoSize=true, ForeColor=AppTheme.TextLight,  TextAlign=ContentAlignment.MiddleCenter });

            // Wrap panel: Dock=Fill, BackColor transparent so only flow centers
            var wrap = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent };
            wrap.Controls.Add(flow);
            // Re-center flow whenever the wrap is resized
            wrap.Resize += (s, e) => Center(flow, wrap);

            // wrap fills the pane, so its Resize fires whenever the pane itself changes size.
            panel.Controls.Add(wrap);
        }

        // ── Detail pane ──────────────────────────────────────────────────────
        // Loads the selected project's details into the right-hand pane
        private async Task LoadProjectPaneAsync(Panel panel, Guid projectUid)
        {
            try
            {
                // A single-row query by Uid, joining the sector, lead estimator, operations
                // manager and program names. StatusName comes from the project's non-deleted bid
                // with the lowest BidNo.
                using var conn = await _db.OpenConnectionAsync();
                var proj = (await conn.QueryAsync<dynamic>(
                    "SELECT bp.Uid,bp.ProjectNum,bp.Name,bp.Address,bp.City,bp.State,bp.Zip,bp.PrimaryPhone,bp.Email,bp.ProjectURL," +
                    "bp.EntryDate,bp.RecordDate,bp.RecordDueDate,bp.LockDate,bp.ManHours,bp.OfficeManHours,bp.EstimatedJobDuration," +
                    "bp.ConstructionContractTerm,bp.ConstructionContractType,bp.IsConstructionContractAmountSpecified,bp.ConstructionContractAmount," +
                    "bp.LotArea,bp.Created,bp.Modified,bp.CreatedBy,bp.ModifiedBy,bp.Note," +
                    "ISNULL(bpc.Name,'') AS SectorName," +
                    "ISNULL(lem.FirstName+' '+lem.LastName,'') AS LeadEstimatorName," +
                    "ISNULL(om.FirstName+' '+om.LastName,'') AS OperationsManagerName," +
                    "ISNULL(p.Name,'') AS ProgramName," +
                    "ISNULL((SELECT TOP 1 bs.Name FROM dbo.Bid b JOIN dbo.BidStatus bs ON b.BidStatusUid=bs.Uid " +
                    "WHERE b.BidProjectUid=bp.Uid AND b.IsDeleted=0 ORDER BY b.BidNo),'') AS StatusName " +
                    "FROM dbo.BidProject bp " +
                    "LEFT JOIN dbo.BidProjectClass bpc ON bp.BidProjectClassUid=bpc.Uid " +
                    "LEFT JOIN dbo.Employee lem ON bp.LeadEstimatorUid=lem.Uid " +
                    "LEFT JOIN dbo.Employee om ON bp.OperationsManagerUid=om.Uid " +
                    "LEFT JOIN dbo.BidProgram p ON bp.BidProgramUid=p.Uid " +
                    "WHERE bp.Uid=@uid",
                    new { uid = projectUid })).FirstOrDefault();
                // If no project matches, the method returns with the pane left empty, because the
                // caller has already cleared it.
                if (proj == null) return;

                // Column width has a floor of 555. Example: a 1800px pane gives (1800-72)/3 = 576,
                // and a 1200px pane gives 376, which is raised to 555.
                int descW = Math.Max(555, (panel.Width - 72) / 3);
                int lineH = 34;

                var pp = new Panel{ Dock=DockStyle.Fill, BackColor=AppTheme.BgCard };
                // gp holds every detail control and scrolls. pp wraps it so the header can dock
                // above.
                var gp = new Panel{ Dock=DockStyle.Fill, AutoScroll=true, BackColor=AppTheme.BgCard };
                pp.Controls.Add(gp);

                // ── Header light like Estimating ─────────────────────────────────
                var projHdr = new Panel { Dock=DockStyle.Top, Height=64,
                    BackColor=AppTheme.BgCard, Padding=new Padding(24,0,20,0) };
                projHdr.Paint += (s,e) => {
                    using var hp = new Pen(AppTheme.BorderMedium);
                    e.Graphics.DrawLine(hp, 0, projHdr.Height-1, projHdr.Width, projHdr.Height-1);
                };
                var projTitleLbl = new Label {
                    Text = "#" + proj.ProjectNum + "  " + proj.Name,
                    Font=AppTheme.FontSubheading, AutoSize=true,
                    ForeColor=AppTheme.Blue, BackColor=Color.Transparent, Left=24, Top=13 };
                projHdr.Controls.Add(projTitleLbl);

                // Button — circular, sits at panel width 318
                int BTN_SZ = 42;
                // The 42px circle is centred vertically in the 64px header: (64-42)/2 = 11.
                int BTN_TOP = (64 - BTN_SZ) / 2;
                bool _viewHov = false, _viewPress = false;
                // A 318px panel docked Left is used as the button, so the whole strip takes the
                // hover, press and click events.
                var viewBidBtn = new Panel { Width=318, Height=64, Dock=DockStyle.Left,
                    Cursor=Cursors.Hand, BackColor=Color.Transparent };
                viewBidBtn.Paint += (s, pe) =>
                {
                    pe.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    // The circle sits 16px from the panel's left edge, with its centre at x=37.
                    int cx = 16 + BTN_SZ/2;
                    var r = new Rectangle(cx - BTN_SZ/2, BTN_TOP, BTN_SZ, BTN_SZ);
                    // Solid circular button
                    if (_viewPress)
                    {
                        pe.Graphics.FillEllipse(new SolidBrush(AppTheme.Blue), r);
                    }
                    else if (_viewHov)
                    {
                        pe.Graphics.FillEllipse(new SolidBrush(AppTheme.Blue), r);
                    }
                    else
                    {
                        // Outline circle in normal state
                        pe.Graphics.FillEllipse(new SolidBrush(Color.FromArgb(239,246,255)), r);
                        pe.Graphics.DrawEllipse(new Pen(AppTheme.Blue, 1.5f), r);
                    }
                    // Eye icon, drawn rather than a child label (a control added while painting paints again, and takes the clicks)
                    using var eyeFont = new Font("Segoe UI Emoji",16f);
                    TextRenderer.DrawText(pe.Graphics, "👁", eyeFont, r, _viewPress||_viewHov ? Color.White : AppTheme.Blue,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                    // "View Bids" text below
                    var lblSz = TextRenderer.MeasureText(pe.Graphics,"View Bids",AppTheme.FontMicroSpaced);
                    // The caption is centred under the circle at y = 11+42+5 = 58.
                    pe.Graphics.DrawString("View Bids",AppTheme.FontMicroSpaced,
                        new SolidBrush(_viewPress||_viewHov ? Color.White : AppTheme.TextMedium),
                        cx - lblSz.Width/2, BTN_TOP + BTN_SZ + 5);
                };
                viewBidBtn.MouseEnter += (s,e) => { _viewHov=true; viewBidBtn.Invalidate(); };
                viewBidBtn.MouseLeave += (s,e) => { _viewHov=false; viewBidBtn.Invalidate(); };
                viewBidBtn.MouseDown  += (s,e) => { _viewPress=true; viewBidBtn.Invalidate(); };
                viewBidBtn.MouseUp    += (s,e) => { _viewPress=false; viewBidBtn.Invalidate(); };
                // The short delay lets the pressed state paint. The form's Content is then cleared
                // and filled with a ProjectBidsView for this project, taking Uid, Name and
                // ProjectNum from the dynamic row.
                viewBidBtn.Click += async (s,e) => {
                    await Task.Delay(100);
                    var mainForm = FindForm() as MainForm;
                    if (mainForm != null && mainForm.Content != null)
                    {
                        mainForm.Content.Controls.Clear();
                        var bidsView = new ProjectBidsView(_db, proj.Uid, proj.Name, proj.ProjectNum);
                        bidsView.Dock = DockStyle.Fill;
                        mainForm.Content.Controls.Add(bidsView);
                        await bidsView.LoadAsync(mainForm.Content);
                    }
                };
                projHdr.Controls.Add(viewBidBtn);

                // ── Attachments button ──────────────────────────────────────────────
                int ATT_SZ = 42;
                int ATT_TOP = (64 - ATT_SZ) / 2;
                bool _attHov = false, _attPress = false;
                var attBtn = new Panel { Width=200, Height=64, Dock=DockStyle.Left,
                    Cursor=Cursors.Hand, BackColor=Color.Transparent };
                // Drawn like the View Bids button but in green, with a 200px hit area.
                attBtn.Paint += (s, pe) =>
                {
                    pe.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    int cx = 16 + ATT_SZ/2;
                    var r = new Rectangle(cx - ATT_SZ/2, ATT_TOP, ATT_SZ, ATT_SZ);
                    if (_attPress || _attHov)
                    {
                        pe.Graphics.FillEllipse(new SolidBrush(Color.FromArgb(16,185,129)), r);
                    }
                    else
                    {
                        pe.Graphics.FillEllipse(new SolidBrush(Color.FromArgb(209,250,244)), r);
                        pe.Graphics.DrawEllipse(new Pen(Color.FromArgb(16,140,110), 1.5f), r);
                    }
                    using var clipFont = new Font("Segoe UI Emoji",15f);
                    TextRenderer.DrawText(pe.Graphics, "📎", clipFont, r, _attPress||_attHov ? Color.White : Color.FromArgb(16,120,90),
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                    var lblSz = TextRenderer.MeasureText(pe.Graphics,"Plan Room",AppTheme.FontMicroSpaced);
                    pe.Graphics.DrawString("Plan Room",AppTheme.FontMicroSpaced,
                        new SolidBrush(_attPress||_attHov ? Color.White : Color.FromArgb(23,97,63)),
                        cx - lblSz.Width/2, ATT_TOP + ATT_SZ + 5);
                };
                attBtn.MouseEnter += (s,e) => { _attHov=true; attBtn.Invalidate(); };
                attBtn.MouseLeave += (s,e) => { _attHov=false; attBtn.Invalidate(); };
                attBtn.MouseDown  += (s,e) => { _attPress=true; attBtn.Invalidate(); };
                attBtn.MouseUp    += (s,e) => { _attPress=false; attBtn.Invalidate(); };
                // Swaps the main Content for ProjectPlanRoomView the same way View Bids does,
                // without passing the database object.
                attBtn.Click += async (s,e) => {
                    await Task.Delay(100);
                    var mainForm = FindForm() as MainForm;
                    if (mainForm != null && mainForm.Content != null)
                    {
                        mainForm.Content.Controls.Clear();
                        var attView = new ProjectPlanRoomView(proj.Uid, proj.Name, proj.ProjectNum);
                        attView.Dock = DockStyle.Fill;
                        mainForm.Content.Controls.Add(attView);
                        await attView.LoadAsync(mainForm.Content);
                    }
                };
                projHdr.Controls.Add(attBtn);
                // On each header resize the title is moved to x = 42+10 = 52 and centred
                // vertically in the 64px header.
                projHdr.Resize += (s2, e2) => {
                    projTitleLbl.Left = BTN_SZ + 10;
                    projTitleLbl.Top  = (64 - projTitleLbl.Height) / 2;
                    viewBidBtn.Left   = projHdr.Width - viewBidBtn.Width - 20;
                };
                // projHdr is added after gp, so the Top header docks first and gp fills the rest
                // of pp.
                pp.Controls.Add(projHdr);

                // row and c are reused by each column. Every column resets row to baseY, so all
                // the columns start at the same height.
                int baseY=12, row, c;

                // ══ COL 1: CONTACT ══════════════════════════════════════════
                row=baseY; c=24;
                Lbl(gp,"CONTACT",AppTheme.FontMicroLabelSpaced,AppTheme.BluePale,c,row+2); row+=20;
                // AddRow advances row by lineH each time, so every caption/value pair in a column
                // sits 34px below the one before.
                AddRow(gp,ref row,c,descW,lineH,"Location",proj.Address??"");

                // ══ COL 3: PROJECT INFO ══════════════════════════════════════
                row=baseY; c=614;
                Lbl(gp,"PROJECT INFO",AppTheme.FontMicroLabelSpaced,AppTheme.BluePale,c,row+2); row+=20;
                AddRow(gp,ref row,c,descW,lineH,"Sector",proj.SectorName??"");
                AddRow(gp,ref row,c,descW,lineH,"Project #",$"Project #{proj.ProjectNum}");
                AddRow(gp,ref row,c,descW,lineH,"Mailing",proj.Address??"");
                AddRow(gp,ref row,c,descW,lineH,"Status", proj.StatusName??"");
                AddRow(gp,ref row,c,descW,lineH,"Site URL", proj.ProjectURL??"");
                AddRow(gp,ref row,c,descW,lineH,"Manager", proj.OperationsManagerName??"");
                AddRow(gp,ref row,c,descW,lineH,"Lead Est", proj.LeadEstimatorName??"");

                // ══ COL 2: PROJECT DETAILS ════════════════════════════════════
                row=baseY; c=319;
                // Project details is built last, so after it row holds the bottom of this column.
                // The notes, divider and date history below are placed from that value.
                Lbl(gp,"PROJECT DETAILS",AppTheme.FontMicroLabelSpaced,AppTheme.BluePale,c,row+2); row+=20;
                // A null value shows "--". Otherwise the number is shown with two decimals.
                AddRow(gp,ref row,c,descW,lineH,"Office Hrs",proj.OfficeManHours!=null?proj.OfficeManHours.ToString("N2"):"--");
                AddRow(gp,ref row,c,descW,lineH,"Duration",proj.EstimatedJobDuration?.ToString()??"--");
                AddRow(gp,ref row,c,descW,lineH,"Contract Term",proj.ConstructionContractTerm?.ToString()??"--");
                AddRow(gp,ref row,c,descW,lineH,"Type",proj.ConstructionContractType??"--");
                AddRow(gp,ref row,c,descW,lineH,"Specified",proj.IsConstructionContractAmountSpecified?"Yes":"No");
                AddRow(gp,ref row,c,descW,lineH,"Est Value",proj.ConstructionContractAmount!=null?"$"+proj.ConstructionContractAmount.ToString("N2"):"--");
                // Notes under PROJECT DETAILS for full column width
                string noteText = (string?)proj.Note ?? "";
                if (!string.IsNullOrWhiteSpace(noteText))
                {
                    int nh = lineH + 4;
                    // The strip starts at x=0 and is c+descW wide. Its children are offset by
                    // c+75, so they line up with this column's value labels.
                    var np = new Panel{Top=row+24,Width=c+descW,Height=nh,BackColor=AppTheme.BgCard};
                    // The bottom border is drawn from x=0 for descW pixels along the strip's last
                    // pixel row.
                    np.Paint += (s,pe)=>{using var bp=new Pen(AppTheme.BorderFaint); pe.Graphics.DrawLine(bp,0,nh-1,descW,nh-1);};
                    Lbl(np,"Notes",AppTheme.FontMicroLabelSpaced,AppTheme.BluePale,c+75,26);
                    // The box is read-only and borderless, with no scroll bars and a height of
                    // nh-4. DetectUrls turns web links in the note into clickable links.
                    var notesRtb = new RichTextBox{Left=c+75,Top=2,Width=descW-93,Font=new Font("Segoe UI",10.5f),ForeColor=AppTheme.TextDark,BackColor=AppTheme.BgCard,BorderStyle=BorderStyle.None,ReadOnly=true,ScrollBars=RichTextBoxScrollBars.None,Text=noteText,WordWrap=true,Height=nh-4,Multiline=true,Cursor=Cursors.Arrow,DetectUrls=true};
                    // A clicked link is handed to the shell to open. Any failure is swallowed, so
                    // the click just does nothing.
                    notesRtb.LinkClicked += (s2,e2)=>{try{System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo{FileName=e2.LinkText,UseShellExecute=true});}catch{}};
                    np.Controls.Add(notesRtb); gp.Controls.Add(np);
                    // After the divider, row moves past the 24px gap and the strip height so later
                    // sections start below the notes.
                    Div(gp,c,descW,row); row+=24; row+=nh;
                }

                // Draw column dividers — extend to whatever row we ended at
                int divEnd = Math.Max(row + 200, 600);
                Div(gp, 319+descW+(614-319-descW)/2, 1, divEnd);

                // ══ MAPS FRAME - below notes, advances row ═══════════════════
                row += 20; // gap after notes
                // Each date stays null unless its column is non-null and its text form parses. A
                // null date is shown as "--" in the date history.
                DateTime? created = null, recordedAt = null, due = null, locked = null;
                if (proj.Created != null)     { if (DateTime.TryParse($"{proj.Created}", out var dt)) created=dt; }
                if (proj.RecordDate != null)  { if (DateTime.TryParse($"{proj.RecordDate}", out var dt)) recordedAt=dt; }
                if (proj.RecordDueDate != null){ if (DateTime.TryParse($"{proj.RecordDueDate}", out var dt)) due=dt; }
                if (proj.LockDate != null)    { if (DateTime.TryParse($"{proj.LockDate}", out var dt)) locked=dt; }

                // A blank or whitespace URL counts as no URL, so no link is added.
                string? projectUrl = !string.IsNullOrWhiteSpace((string?)proj.ProjectURL) ? (string?)proj.ProjectURL : null;

                if (projectUrl != null) 
                {
                    // The link is placed at the current row in the first column.
                    QueueDetailTask(DetailTaskType.ProjectMap, projectUrl, panel, gp, 24, row);
                }

                // When the link is present, the date history is pushed 340px further down.
                AddDateHistory(gp, 24, row + (projectUrl != null ? 340 : 0), created, recordedAt, due, locked);
                // The detail panel is attached only after all its children are built.
                ViewHelper.Add(panel, pp);
                QueueDetailTask(DetailTaskType.RelatedContent, "bidProject:" + projectUid, panel, gp, 854, 40);
            }
            catch (Exception ex) { panel.Controls.Add(ViewHelper.CreateError("Error: " + ex.Message)); }
        }

        // ── Detail pane helpers ──
        private static void Lbl(Panel p, string text, Font font, Color color, int x, int y)
        {
            // Auto-sized transparent label at (x, y), used for section titles and the notes
            // caption.
            p.Controls.Add(new Label { Text = text, Font = font, ForeColor = color,
                BackColor = Color.Transparent, AutoSize = true, Left = x, Top = y });
        }

        // One caption/value line of a detail column; moves row down by the line height
        private static void AddRow(Panel p, ref int row, int x, int w, int h, string caption, string value)
        {
            // The caption is placed 2px lower than the value (row+9 against row+7).
            p.Controls.Add(new Label { Text = caption, Font = AppTheme.SmallFont, ForeColor = AppTheme.TextLight,
                BackColor = Color.Transparent, AutoSize = true, Left = x, Top = row + 9 });
            // The value sits 75px right of its caption. MaximumSize caps it at w-75 wide and one
            // line height tall, so a long value wraps and is cut off at h. Example: descW 555
            // allows 480px.
            p.Controls.Add(new Label { Text = value, Font = AppTheme.BodyFont, ForeColor = AppTheme.TextDark,
                BackColor = Color.Transparent, AutoSize = true, MaximumSize = new Size(w - 75, h),
                Left = x + 75, Top = row + 7 });
            row += h;
        }

        // A 1px divider line at (x, y), w wide
        private static void Div(Panel p, int x, int w, int y)
        {
            // Drawn as a 1px-high child panel rather than painted, so it scrolls with the other
            // children of gp.
            p.Controls.Add(new Panel { Left = x, Top = y, Width = w, Height = 1, BackColor = AppTheme.BorderFaint });
        }

        private static void AddDateHistory(Panel p, int x, int y,
            DateTime? created, DateTime? recorded, DateTime? due, DateTime? locked)
        {
            // y is a local copy, so moving it down does not change the caller's row.
            Lbl(p, "DATE HISTORY", AppTheme.FontMicroLabelSpaced, AppTheme.BluePale, x, y + 2); y += 20;
            // Four fixed rows 34px apart with a 295px width, which leaves 220px for each value.
            // Missing dates show "--".
            foreach (var (caption, date) in new[] { ("Created", created), ("Recorded", recorded), ("Due", due), ("Locked", locked) })
                AddRow(p, ref y, x, 295, 34, caption, date?.ToString("MM/dd/yyyy") ?? "--");
        }

        // Extra content of the detail pane at (x, y): the project site link for ProjectMap.
        // The RenvaLin database holds no related content, so RelatedContent adds nothing.
        private static void QueueDetailTask(DetailTaskType type, string arg, Panel panel, Panel gp, int x, int y)
        {
            // Only ProjectMap adds anything. Every other task type returns here.
            if (type != DetailTaskType.ProjectMap) return;
            var link = new LinkLabel { Text = arg, Font = AppTheme.BodyFont, LinkColor = AppTheme.Blue,
                BackColor = Color.Transparent, AutoSize = true, Left = x, Top = y };
            // Opening uses the shell with UseShellExecute. Exceptions are swallowed, so an
            // unopenable link simply does nothing.
            link.LinkClicked += (s, e) => { try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = arg, UseShellExecute = true }); } catch { } };
            gp.Controls.Add(link);
        }

        // ── Nav tab helpers ──
        private static Button MakeTabBtn(string text, int w, bool active)
        {
            // A 48px-high flat button docked Left. StyleTabBtn applies its colours and active
            // state.
            var btn = new Button { Text = text, Width = w, Height = 48, Dock = DockStyle.Left };
            btn.FlatStyle = FlatStyle.Flat;
            btn.Font      = new Font("Segoe UI Semibold", 9.5f);
            btn.Cursor    = Cursors.Hand;
            btn.TabStop   = false;
            StyleTabBtn(btn, active, w);
            return btn;
        }

        private static void StyleTabBtn(Button btn, bool active, int w)
        {
            btn.FlatAppearance.BorderSize          = 0;
            btn.BackColor                          = AppTheme.BgCard;
            btn.ForeColor                          = active ? AppTheme.Blue : AppTheme.TextMedium;
            btn.FlatAppearance.MouseOverBackColor  = AppTheme.HoverBg;
            // Store active tag for underline paint
            btn.Paint -= TabBtnPaint;
            btn.Tag    = active;
            btn.Paint += TabBtnPaint;
        }

        private static void TabBtnPaint(object? sender, PaintEventArgs e)
        {
            if (sender is not Button btn) return;
            // Tag carries the active flag set by StyleTabBtn. Any non-bool Tag counts as inactive,
            // so no underline is drawn.
            var isActive = btn.Tag is bool ia && ia;
            if (isActive)
                using (var p = new SolidBrush(AppTheme.Blue))
                    e.Graphics.FillRectangle(p, 0, btn.Height-3, btn.Width, 3);
        }
    }
}
