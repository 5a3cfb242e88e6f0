/*
 * Loads the crew figures for one bid and draws them into a panel. The method first queries
 * labor-class rates, then per-class roster day totals, then the bid header, all on one connection.
 * It folds these into one CrewRow per matching rate row and adds the section's controls as
 * top-docked children. The two header builders draw in Paint handlers and read the shared span and
 * column-label tables.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Dapper;
using LordeNix.Helpers;
using LordeNix.Theme;
using Microsoft.Data.SqlClient;

namespace LordeNix.Views
{
    // ══════════════════════════════════════════════════════════════════════════
    // PROJECTS VIEW
    // ══════════════════════════════════════════════════════════════════════════
    public partial class ProjectsView : BaseView
    {
        /// <summary>
        /// Clears the panel first. A failure in either the rate query or the days query replaces
        /// the panel's contents with an error label and stops, and any later failure is caught by
        /// the outer handler.
        /// </summary>
        private async System.Threading.Tasks.Task LoadCrewTabAsync(Panel panel, Guid bidUid)
        {
            while (panel.Controls.Count > 0) panel.Controls[0].Dispose();

            // Any exception not handled by an inner catch, including one from the builders, clears
            // whatever was partly added and shows a single "Crew tab error" label.
            try
            {
                using var conn = await _db.OpenConnectionAsync();

                // ── Fetch rate structure (all labor classes) ───────────
                IEnumerable<dynamic> rateRows;
                // If the rate query fails, the days and header queries never run.
                try
                {
                    rateRows = await conn.QueryAsync<dynamic>(SQL_CrewRates,
                        new { bidUid });
                }
                catch (Exception ex)
                {
                    panel.Controls.Add(ViewHelper.CreateError("Crew query error:\n" + ex.Message));
                    return;
                }

                var rateList = System.Linq.Enumerable.ToList(rateRows);
                // With no rate rows, only the message label is shown, with no headers or totals
                // row.
                if (rateList.Count == 0)
                {
                    panel.Controls.Add(new Label
                    {
                        Text      = "No labor classes found for this bid.",
                        Dock      = DockStyle.Top,
                        AutoSize  = true,
                        Font      = _fMeta,
                        ForeColor = AppTheme.TextMedium,
                        Padding   = new Padding(12),
                    });
                    return;
                }

                // ── Fetch roster day counts, keyed by classUid ─────────
                var daysByClass = new Dictionary<Guid, decimal>();
                // The day totals are read before any row is built, because a class with no entry
                // here gets no row at all.
                try
                {
                    var dayRows = System.Linq.Enumerable.ToList(
                        await conn.QueryAsync<dynamic>(SQL_CrewDays, new { bidUid }));
                    foreach (var row in dayRows)
                    {
                        // A row whose class id or day total cannot be converted is skipped
                        // silently. If a class id appears twice, the later total overwrites the
                        // earlier one.
                        try
                        {
                            daysByClass[(Guid)row.LaborClassUid] = System.Convert.ToDecimal(row.TotalDays);
                        }
                        catch { }
                    }
                }
                catch (Exception ex)
                {
                    panel.Controls.Add(ViewHelper.CreateError("Crew days query error:\n" + ex.Message));
                    return;
                }

                // ── Fetch bid header for project label ─────────────────
                string bidLabel  = "Base Bid";
                // These defaults stay in place whenever the header query fails or returns no row.
                bool   bidActive = true;
                // Header errors are swallowed, so a missing bid still renders with the "Base Bid"
                // label and an active toggle.
                try
                {
                    var hdr = System.Linq.Enumerable.FirstOrDefault(await conn.QueryAsync<dynamic>(
                        "SELECT BidNo, BidName AS Name, IsActive FROM dbo.Bid WHERE Uid=@bidUid",
                        new { bidUid }));
                    if (hdr != null)
                    {
                        int    bidNo = System.Convert.ToInt32(hdr.BidNo);
                        string name  = System.Convert.ToString(hdr.Name);
                        // The stored number is zero-based, so BidNo 0 with name "Main" gives "1.0
                        // ·  Main".
                        bidLabel  = (bidNo + 1) + ".0  ·  " + (name ?? "Base Bid");
                        bidActive = System.Convert.ToBoolean(hdr.IsActive);
                    }
                }
                catch { }

                // ── Build pivot rows ───────────────────────────────────
                var crewRows = new List<CrewRow>();
                // Ends up holding the region of the last rate row with a real region. Empty values
                // and "(no region)" do not overwrite an earlier one.
                string lastRegion = "";
                foreach (var row in rateList)
                {
                    Guid classUid = Guid.Empty;
                    // A non-Guid class id falls back to Guid.Empty, which then only matches an
                    // empty-id entry in the day totals.
                    try { classUid = (Guid)row.ClassUid; } catch { }

                    string region = DynText(row.Region);
                    if (!string.IsNullOrEmpty(region) && region != "(no region)")
                        lastRegion = region;

                    decimal rt = DynDec(row.RTRate);
                    // The straight-time day is fixed at 8 hours.
                    decimal rtHrs = 8m;

                    // A class's days count once, on the row of its first region
                    if (!daysByClass.TryGetValue(classUid, out var rtDays)) continue;
                    // Because the entry is zeroed rather than removed, later rate rows of the same
                    // class still pass the lookup and add rows with 0 days.
                    daysByClass[classUid] = 0;
                    string className = DynText(row.ClassName);
                    bool   otOn      = LineToBool(row.OTEnabled);
                    // For example, a straight-time rate of 52.50 gives a daily rate of 420.00.
                    decimal dailyRate  = rt * rtHrs;
                    decimal burdenRate = DynDec(row.BurdenRate);

                    // The day count is rounded with decimal's default to-even rule, so 2.5 days
                    // becomes 2 and 3.5 becomes 4.
                    crewRows.Add(new CrewRow(
                        classUid, className, otOn,
                        dailyRate, burdenRate,
                        rt, DynDec(row.OTRate), DynDec(row.DTRate),
                        Math.Round(rtDays, 0)
                    ));
                }

                // ── Render ─────────────────────────────────────────────
                panel.SuspendLayout();
                while (panel.Controls.Count > 0) panel.Controls[0].Dispose();

                // Bid label, with the region appended when one is known
                string panelLabel = string.IsNullOrEmpty(lastRegion)
                    ? bidLabel
                    : bidLabel + "  ·  " + lastRegion;

                // Add in reverse z-order: TotalsRow → Data rows → Panel header → Column header
                BuildCrewTotalsRow(panel, crewRows, bidActive);
                // Each builder appends to the panel, so this call order decides the vertical
                // stacking.
                BuildCrewDataRows(panel, crewRows);
                BuildCrewSectionHeader(panel, panelLabel, bidActive);
                BuildCrewColumnHeader(panel);

                // This 8-pixel spacer is added last, so it docks above the column header.
                panel.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 8, BackColor = AppTheme.BgMain });
                // Layout runs once here, after all the controls are in place.
                panel.ResumeLayout(true);
            }
            catch (Exception ex)
            {
                while (panel.Controls.Count > 0) panel.Controls[0].Dispose();
                panel.Controls.Add(ViewHelper.CreateError("Crew tab error: " + ex.Message));
            }
        }

        /// <summary>
        /// Draws a 46-pixel header in two bands: a 22-pixel band of group titles spanning several
        /// columns, and a 24-pixel band with one label per column. It reads the panel width on
        /// every paint, so the same code covers any width.
        /// </summary>
        private static void BuildCrewColumnHeader(Panel panel)
        {
            var hdr = new DoubleBufferedPanel { Dock = DockStyle.Top, Height = 46 };
            hdr.Paint += (s, e) =>
            {
                var g = e.Graphics; int pw = hdr.Width;
                g.SmoothingMode     = SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

                using var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                using var dp = new Pen(AppTheme.IsDark ? Color.FromArgb(55,75,105) : Color.FromArgb(200,205,215), 1);

                // ── TOP HALF: Spanning group headers ─────────────────────
                foreach (var (col, span, name, bg, fg, bodyBg, bodyFg) in _crewSpans)
                {
                    // A group's width is the sum of the widths of the columns it covers, which
                    // keeps the top band aligned with the labels below.
                    int x = CX(pw, col), w = System.Linq.Enumerable.Sum(System.Linq.Enumerable.Range(col,span), j => CW(pw,j));
                    using var sb = new SolidBrush(bg); g.FillRectangle(sb, x, 0, w, 22);

                    if (!string.IsNullOrEmpty(name))
                        using (var tb = new SolidBrush(fg)) g.DrawString(name, _fTblBold, tb,
                            new RectangleF(x, 0, w, 22), sf);

                    // Each group gets a left divider that runs only through the top band.
                    g.DrawLine(dp, x, 0, x, 22);
                }

                // Bottom edge of top half
                g.DrawLine(dp, 0, 22, pw, 22);

                // ── BOTTOM HALF: Individual column labels ───────────────
                for (int i = 0; i < _crewColLabels.Length; i++)
                {
                    int x = CX(pw, i), w = CW(pw, i);
                    // When no span covers column i, this yields a default tuple whose colors are
                    // empty. The next two lines then fall back to theme colors.
                    var sp = System.Linq.Enumerable.FirstOrDefault(_crewSpans, cs => i >= cs.Start && i < cs.Start + cs.Span);

                    Color bodyBg = sp.BodyBg == default ? AppTheme.GridHeader : sp.BodyBg;
                    Color bodyFg = sp.BodyFg == default ? AppTheme.TextMedium : sp.BodyFg;

                    using var sb2 = new SolidBrush(bodyBg);
                    g.FillRectangle(sb2, x, 22, w, 24);
                    using (var tb = new SolidBrush(bodyFg))
                        g.DrawString(_crewColLabels[i], _fCardSub, tb,
                            new RectangleF(x + 2, 22, w - 4, 24), sf);
                    g.DrawLine(dp, x, 22, x, 46);
                }

                // Bottom edge
                g.DrawLine(dp, 0, 45, pw, 45);
            };

            panel.Controls.Add(hdr);
        }

        /// <summary>
        /// Draws a 30-pixel bar holding a 3-pixel accent stripe, the bid label and an on/off toggle
        /// on the right that reflects isActive.
        /// </summary>
        private static void BuildCrewSectionHeader(Panel panel, string label, bool isActive)
        {
            var sec = new DoubleBufferedPanel { Dock = DockStyle.Top, Height = 30 };
            sec.Paint += (s, e) =>
            {
                var g = e.Graphics; int w = sec.Width;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using var bg = new SolidBrush(AppTheme.IsDark ? Color.FromArgb(28,50,90) : AppTheme.GridHeader);
                g.FillRectangle(bg, 0, 0, w, 30);
                using var bar = new SolidBrush(AppTheme.Blue);
                g.FillRectangle(bar, 0, 0, 3, 30);
                var textColor = AppTheme.IsDark ? Color.FromArgb(170,200,240) : Color.FromArgb(25,60,130);
                using var sf = new StringFormat { LineAlignment = StringAlignment.Center };
                using var tb = new SolidBrush(textColor);
                // The text width excludes the 12-pixel left offset, the 34-pixel toggle and 20
                // pixels around it, so at w=400 the label gets 334 pixels.
                g.DrawString(label, _fTblHdr, tb, new RectangleF(12, 0, w - 34 - 20 - 12, 30), sf);
                // The 18-pixel toggle sits 10 pixels from the right edge, with 6 pixels above and
                // below it inside the 30-pixel bar.
                DrawCrewToggle(g, new RectangleF(w - 10 - 34, 6, 34, 18), isActive);
                using var div = new Pen(AppTheme.IsDark ? Color.FromArgb(44,65,100) : Color.FromArgb(195,210,235), 1);
                // The divider is drawn on the bar's last pixel row so it stays visible.
                g.DrawLine(div, 0, 29, w, 29);
            };
            panel.Controls.Add(sec);
        }

    }
}
