/*
 * Shows estimators' bid performance as a filterable, searchable set of painted cards, compact
 * tiles or list rows. LoadAsync runs one grouped SQL query, maps each row into an Est held in
 * _all, builds the header, KPI strip, toolbar and the scrolling _cards panel, then calls Refilter.
 * Refilter narrows _all by the chosen filter tab and search text into _shown, sorted by pipeline
 * value. RebuildCards then recreates one double-buffered panel per estimator, and each panel's
 * Paint handler draws it from its Est. Toolbar clicks, typing and resizing of _cards all lead back
 * into Refilter or RebuildCards, and Export writes _shown to a spreadsheet.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using LordeNix.Data;
using LordeNix.Helpers;
using LordeNix.Theme;
using Dapper;

namespace LordeNix.Views;

/// <summary>
/// Keeps the loaded list and the current filter, search text and view mode as instance state,
/// shared by the toolbar handlers, Refilter, RebuildCards and the paint methods.
/// </summary>
public class EstimatorsView : BaseView
{
    /// <summary>
    /// One estimator's aggregated row from the load query, plus the derived flags and values that
    /// filtering and every view share.
    /// </summary>
    private sealed class Est
    {
        public string Name = "", Email = "", Position = "";
        public int Projects, Bids, Won, Lost;
        public decimal TotalValue;
        /// <summary>
        /// True only for the row whose name matches the current Windows user name or the configured
        /// display name; the Online filter, status colors and badges all key off this flag.
        /// </summary>
        public bool IsOnline; // detected live

        /// <summary>
        /// Gives the percentage of decided bids that were won, so undecided bids don't count. For
        /// example, Won 3 and Lost 1 gives 3/4*100 = 75. With no decided bids it returns 0 instead
        /// of dividing by zero.
        /// </summary>
        public decimal WinRate => Won + Lost > 0 ? (decimal)Won / (Won + Lost) * 100 : 0;
        /// <summary>
        /// Active and New never overlap: New needs zero bids and zero projects, while Active needs
        /// at least one bid. An estimator with projects but no bids is neither.
        /// </summary>
        public bool IsActive => Bids > 0;
        public bool IsNew => Bids == 0 && Projects == 0;

        public string Initials
        {
            get
            {
                // Takes the first letters of the first and last words, so "Ana Maria Lopez" gives
                // "AL". A one-word name gives its first character and an empty name gives "?".
                // Removing empty entries keeps repeated spaces from producing empty parts.
                var p = Name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                return p.Length >= 2 ? $"{p[0][0]}{p[^1][0]}" : Name.Length > 0 ? Name[..1] : "?";
            }
        }
        /// <summary>
        /// Picks a palette slot from the name's hash, so a name keeps the same avatar color across
        /// repaints. On modern .NET, string hashes are randomized per process, so the colors can
        /// change between runs.
        /// </summary>
        public int ColorIdx => Math.Abs(Name.GetHashCode()) % _palette.Length;
    }

    /// <summary>
    /// Nine avatar colors, indexed by Est.ColorIdx.
    /// </summary>
    private static readonly Color[] _palette =
    {
        Color.FromArgb(59,130,246),  Color.FromArgb(16,185,129),  Color.FromArgb(245,158,11),
        Color.FromArgb(239,68,68),   Color.FromArgb(168,85,247),  Color.FromArgb(20,184,166),
        Color.FromArgb(249,115,22),  Color.FromArgb(99,102,241),  Color.FromArgb(236,72,153),
    };

    /// <summary>
    /// Scrolling container that RebuildCards empties and refills. It is null until BuildUI runs.
    /// </summary>
    private Panel _cards;
    /// <summary>
    /// _all holds every loaded estimator and feeds the KPI strip. _shown is the filtered, sorted
    /// subset that the card panels and export use.
    /// </summary>
    private List<Est> _all = new(), _shown = new();
    /// <summary>
    /// These strings must equal the button labels, because Refilter and RebuildCards compare them
    /// literally.
    /// </summary>
    private string _filter = "All", _search = "", _viewMode = "Cards";
    /// <summary>
    /// Kept so that a click can restyle every button in its group and highlight only the chosen
    /// one.
    /// </summary>
    private Button[] _filterBtns = Array.Empty<Button>();
    private Button[] _viewBtns = Array.Empty<Button>();

    public EstimatorsView(DatabaseConnection db) : base(db) { }

    /// <summary>
    /// Shows a spinner, loads and maps the data, then replaces the spinner with the real UI. Any
    /// exception along the way replaces the panel's contents with an error message.
    /// </summary>
    public override async Task LoadAsync(Panel panel)
    {
        panel.Controls.Clear();
        panel.Controls.Add(ViewHelper.CreateSpinner("Loading estimators..."));
        try
        {
            using var conn = await _db.OpenConnectionAsync();
            // Returns one row per employee. The LEFT JOINs keep employees with no projects or
            // bids, giving zero counts, and ISNULL turns a missing total into 0. Projects are
            // those the employee leads as lead estimator. Deleted bids are filtered in the join
            // condition, so they add nothing to any count or sum.
            var sql = @"SELECT
                e.FirstName+' '+e.LastName AS Name, e.EMail AS Email, e.Position,
                COUNT(DISTINCT bp.Uid) AS Projects, COUNT(DISTINCT b.Uid) AS Bids,
                SUM(CASE WHEN bs.IsWon=1 THEN 1 ELSE 0 END) AS Won,
                SUM(CASE WHEN bs.IsLost=1 THEN 1 ELSE 0 END) AS Lost,
                ISNULL(SUM(bt.RealTotalAmount),0) AS [Total Value]
                FROM dbo.Employee e
                LEFT JOIN dbo.BidProject bp ON e.Uid=bp.LeadEstimatorUid
                LEFT JOIN dbo.Bid b ON bp.Uid=b.BidProjectUid AND b.IsDeleted=0
                LEFT JOIN dbo.BidStatus bs ON b.BidStatusUid=bs.Uid
                LEFT JOIN dbo.BidTotal bt ON b.Uid=bt.BidUid
                GROUP BY e.Uid, e.FirstName, e.LastName, e.EMail, e.Position";
            // Dapper's untyped QueryAsync returns dynamic rows that can be read as
            // IDictionary<string,object>. Columns are then looked up by their aliases, including
            // the bracketed "Total Value".
            var raw = (await conn.QueryAsync(sql)).ToList();
            // Determines the online flag. A name equal to the Windows user name or the display
            // name, ignoring case, counts as online. The display name is tested only when it is
            // non-empty.
            string winUser = Environment.UserName, dispName = AppConfig.Load().GetCurrentDisplayName();
            _all = raw.Select(r => {
                var d = (IDictionary<string,object>)r;
                var name = d["Name"]?.ToString() ?? "";
                bool isMe = name.Equals(winUser, StringComparison.OrdinalIgnoreCase) ||
                            (dispName.Length>0 && name.Equals(dispName, StringComparison.OrdinalIgnoreCase));
                return new Est {
                    Name=name, Email=d["Email"]?.ToString()??"", Position=d["Position"]?.ToString()??"",
                    Projects=Convert.ToInt32(d["Projects"]), Bids=Convert.ToInt32(d["Bids"]),
                    Won=Convert.ToInt32(d["Won"]), Lost=Convert.ToInt32(d["Lost"]),
                    TotalValue=Convert.ToDecimal(d["Total Value"]), IsOnline=isMe
                };
            }).ToList();

            // Disposing a child removes it from the parent's collection, so the loop ends once the
            // spinner is gone. Layout stays suspended while BuildUI adds the new controls.
            panel.SuspendLayout(); while (panel.Controls.Count > 0) panel.Controls[0].Dispose();
            BuildUI(panel);
            panel.ResumeLayout(true);
            // Must run after BuildUI so that _cards exists and receives the first set of cards.
            Refilter();
        }
        catch(Exception ex) { while (panel.Controls.Count > 0) panel.Controls[0].Dispose(); panel.Controls.Add(ViewHelper.CreateError("Estimators error: "+ex.Message)); }
    }

    /// <summary>
    /// Builds the page chrome around the card area; the toolbar's controls come from BuildToolbar.
    /// </summary>
    private void BuildUI(Panel panel)
    {
        panel.BackColor = AppTheme.BgMain;
        var header = ViewHelper.CreatePageHeader("Estimators", "Team performance overview", AppTheme.Blue);
        var kpi = new Panel { Dock=DockStyle.Top, Height=44, BackColor=AppTheme.BgMain };
        // The KPI strip has no child controls. PaintKpi draws all of its figures from _all on
        // every paint.
        kpi.Paint += PaintKpi;
        var toolbar = new Panel { Dock=DockStyle.Top, Height=40, BackColor=AppTheme.BgCard };
        // Draws a one-pixel bottom border along the toolbar.
        toolbar.Paint += (_,e) => { using var bp=new Pen(AppTheme.CardBorder,1); e.Graphics.DrawLine(bp,0,toolbar.Height-1,toolbar.Width,toolbar.Height-1); };
        BuildToolbar(toolbar);

        _cards = new Panel { Dock=DockStyle.Fill, BackColor=AppTheme.BgMain, AutoScroll=true, Padding=new Padding(20,10,20,12) };
        AppTheme.ApplyDarkScrollbars(_cards);
        // Docking handles the most recently added control first, so the header ends up at the very
        // top, then the KPI strip, then the toolbar. _cards, added first and filled, takes the
        // remaining space.
        panel.Controls.Add(_cards); panel.Controls.Add(toolbar); panel.Controls.Add(kpi); panel.Controls.Add(header);
    }

    /// <summary>
    /// Lays out the filter tabs, a divider, the search box and Export from left to right, with the
    /// view-mode buttons docked on the right.
    /// </summary>
    private void BuildToolbar(Panel tb)
    {
        int tx=10;
        // Local helper that centers a control vertically in the toolbar, places it at the running
        // x and advances x by its width plus the gap. For example, the 36 px All tab at x=10 with
        // a gap of 3 moves x to 49.
        void Add(Control c, int gap=4) { c.Top=(tb.Height-c.Height)/2; c.Left=tx; tx+=c.Width+gap; tb.Controls.Add(c); }

        var tabs = new[]{"All","Active","New","Online"};
        _filterBtns = tabs.Select(lbl => {
            // Each label has a fixed width; any label other than the first three gets 62.
            var w = lbl=="All"?36: lbl=="Active"?56: lbl=="New"?44: 62;
            var b = new Button { Text=lbl, Width=w, Height=26, FlatStyle=FlatStyle.Flat, Font=AppTheme.SmallFont, Cursor=Cursors.Hand, Tag=lbl };
            StyleTab(b, lbl==_filter);
            // The handler captures lbl. It stores the filter, highlights only the button whose Tag
            // equals lbl, and reapplies filtering.
            b.Click += (_,_)=>{ _filter=lbl; foreach(var ob in _filterBtns) StyleTab(ob,ob.Tag is string t&&t==lbl); Refilter(); };
            Add(b, 3); return b;
        }).ToArray();

        var dv=new Panel{Width=1,Height=18,BackColor=AppTheme.CardBorder}; Add(dv,8);

        // The borderless TextBox sits inside a bordered 244 px panel, with a clear label at its
        // right edge at x=220.
        var box=new TextBox{BorderStyle=BorderStyle.None,Font=AppTheme.GridFont,BackColor=AppTheme.InputBg,ForeColor=AppTheme.TextDark,PlaceholderText="Search name, position, email…",Width=210,Left=8};
        var clr=new Label{Text="✕",Width=22,Height=24,Left=220,Top=0,Font=AppTheme.SmallFont,ForeColor=AppTheme.TextLight,TextAlign=ContentAlignment.MiddleCenter,Cursor=Cursors.Hand,BackColor=AppTheme.InputBg};
        // With a PreferredHeight of 20, this gives (26-20)/2-1 = 2. Math.Max keeps the result from
        // going negative for taller fonts.
        box.Top = Math.Max(0, ((26 - box.PreferredHeight) / 2) - 1); // center text vertically
        clr.Click+=(_,_)=>{box.Text="";box.Focus();}; clr.MouseEnter+=(_,_)=>clr.ForeColor=AppTheme.Red; clr.MouseLeave+=(_,_)=>clr.ForeColor=AppTheme.TextLight;
        var sWrap=new Panel{Width=244,Height=26,BackColor=AppTheme.InputBg,BorderStyle=BorderStyle.FixedSingle};
        sWrap.Controls.Add(box); sWrap.Controls.Add(clr);
        Add(sWrap, 8);

        // Every text change filters again. Clicking the clear label sets Text to "", which raises
        // this event as well.
        box.TextChanged+=(_,_)=>{ _search=box.Text.Trim(); Refilter(); };

        var btnExp=AppTheme.MakeButton("Export",false,86,false,28); btnExp.Click+=(_,_)=>DoExport();
        Add(btnExp, 0);

        // Docking this panel to the right keeps it at the toolbar's right edge at any width; its
        // buttons are placed by hand from x=6.
        var viewWrap=new Panel{Dock=DockStyle.Right,Width=190,BackColor=Color.Transparent};
        int vx=6;
        _viewBtns = new[]{"Cards","Compact","List"}.Select(m=>{
            var w=m=="Compact"?66:m=="Cards"?52:44;
            var b=new Button{Text=m,Tag=m,Width=w,Height=26,Top=(tb.Height-26)/2,Left=vx,FlatStyle=FlatStyle.Flat,Font=AppTheme.SmallFont,Cursor=Cursors.Hand};
            vx+=b.Width+3;
            StyleTab(b,m==_viewMode);
            // Switching views only rebuilds the panels from the existing _shown; filtering does
            // not run again.
            b.Click+=(_,_)=>{ _viewMode=m; foreach(var ob in _viewBtns) StyleTab(ob,(string)ob.Tag==m); RebuildCards(); };
            viewWrap.Controls.Add(b); return b;
        }).ToArray();
        tb.Controls.Add(viewWrap);
    }

    /// <summary>
    /// The filter tab and the search text combine with AND. Search matches name, email or position,
    /// ignoring case. The result is ordered by pipeline value, highest first.
    /// </summary>
    private void Refilter()
    {
        IEnumerable<Est> q=_all;
        if(_filter=="Active") q=q.Where(r=>r.IsActive);
        if(_filter=="New")    q=q.Where(r=>r.IsNew);
        if(_filter=="Online") q=q.Where(r=>r.IsOnline);
        if(_search.Length>0) q=q.Where(r=>r.Name.Contains(_search,StringComparison.OrdinalIgnoreCase)||r.Email.Contains(_search,StringComparison.OrdinalIgnoreCase)||r.Position.Contains(_search,StringComparison.OrdinalIgnoreCase));
        _shown=q.OrderByDescending(r=>r.TotalValue).ToList();
        var parent=_cards?.Parent as Panel;
        // Repaints the siblings of _cards (header, KPI strip, toolbar) so they redraw from the
        // current state.
        if (parent!=null) foreach(Control c in parent.Controls) if(c!=_cards) c.Invalidate();
        RebuildCards();
    }

    private void RebuildCards()
    {
        // Returns before BuildUI has created _cards. The resize handler is detached during the
        // rebuild and reattached at the end, so a Resize raised inside the rebuild doesn't
        // re-enter this method.
        if (_cards==null) return; _cards.Resize -= OnCardsResize;
        // Same dispose-until-empty loop as in LoadAsync, run with layout suspended.
        _cards.SuspendLayout(); while (_cards.Controls.Count > 0) _cards.Controls[0].Dispose();

        if(_viewMode=="List")
        {
            // List rows span the content width (client width minus left and right padding), with a
            // minimum of 200. A 28 px header comes first, then 42 px rows stacked downward.
            int cw=_cards.ClientSize.Width-_cards.Padding.Left-_cards.Padding.Right;
            int y=_cards.Padding.Top;
            var hdr=new DoubleBuffered{Width=Math.Max(200,cw),Height=28,Left=_cards.Padding.Left,Top=y};
            hdr.Paint+=(s,ev)=>PaintListHeaderRow(ev.Graphics,hdr);
            _cards.Controls.Add(hdr); y+=28;
            for(int i=0;i<_shown.Count;i++){
                // Odd-indexed rows get the alternate background color.
                var r=_shown[i]; bool alt=i%2==1;
                var row=new DoubleBuffered{Width=Math.Max(200,cw),Height=42,Left=_cards.Padding.Left,Top=y};
                // The lambda captures this iteration's r and alt, so each row paints its own
                // estimator.
                row.Paint+=(s,ev)=>PaintRow(ev.Graphics,row,r,alt);
                _cards.Controls.Add(row); y+=42;
            }
        }
        else
        {
            bool compact=_viewMode=="Compact";
            int cardW=compact?240:270, cardH=compact?86:172, gap=12;
            int cw=_cards.ClientSize.Width-_cards.Padding.Left-_cards.Padding.Right;
            // Counts how many cards fit per row: (content width + gap) / (card width + gap), at
            // least 1. At 900 px with 270 px cards this gives 912/282 = 3. Card index 4 then lands
            // in column 1 of row 1, at Left 20+282 = 302 and Top 10+184 = 194.
            int perRow=Math.Max(1,(cw+gap)/(cardW+gap));
            for(int i=0;i<_shown.Count;i++){
                var r=_shown[i];
                var card=new DoubleBuffered{Width=cardW,Height=cardH,
                    Left=_cards.Padding.Left+(i%perRow)*(cardW+gap),
                    Top=_cards.Padding.Top+(i/perRow)*(cardH+gap)};
                if(compact) card.Paint+=(s,ev)=>PaintCompact(ev.Graphics,card,r);
                else        card.Paint+=(s,ev)=>PaintCard(ev.Graphics,card,r);
                _cards.Controls.Add(card);
            }
        }
        // Once reattached, any later size change of _cards reflows every panel.
        _cards.Resize+=OnCardsResize;
        _cards.ResumeLayout(true);
    }

    // Multi-column list spanning the full content width.
    private static (string title, int x, int width, bool right)[] EstColumns(int w)
    {
        // (title, width (0=flex), right-aligned)
        var defs = new (string t,int d,bool r)[]{ ("Name",0,false),("Status",78,false),("Bids",56,true),
            ("Won",52,true),("Lost",52,true),("Win",58,true),("Pipeline",118,true),("Proj",56,true) };
        // The fixed column widths add up to 470. The margins add 10 on the left, 12 on the right
        // and 12 for each of the 7 gaps, 106 in total.
        int fixedSum=defs.Where(d=>d.d>0).Sum(d=>d.d);
        int margins=10+12+12*(defs.Length-1);          // left pad + right pad + gaps
        // The Name column takes the remaining width but never less than 160. At w=1000 it gets
        // 1000-576 = 424, so Status starts at 10+424+12 = 446. Below 736 px the columns run past
        // the row's right edge.
        int nameW=Math.Max(160, w-(fixedSum+margins));
        var cols=new (string,int,int,bool)[defs.Length]; int x=10;
        // Each column starts where the previous one ended plus 12; flex columns use nameW.
        for(int c=0;c<defs.Length;c++){ int cw=defs[c].d==0?nameW:defs[c].d; cols[c]=(defs[c].t,x,cw,defs[c].r); x+=cw+12; }
        return cols;
    }

    /// <summary>
    /// Draws one line of text, centered vertically over the full row height, trimmed with an
    /// ellipsis. The width is floored at 10 and null text draws as empty.
    /// </summary>
    private static void DrawCell(Graphics g, string text, Font f, Color c, int x, int wdt, int h, bool right)
    {
        using var b=new SolidBrush(c);
        using var fmt=new StringFormat{LineAlignment=StringAlignment.Center,Alignment=right?StringAlignment.Far:StringAlignment.Near,
            Trimming=StringTrimming.EllipsisCharacter,FormatFlags=StringFormatFlags.NoWrap};
        g.DrawString(text??"",f,b,new RectangleF(x,0,Math.Max(10,wdt),h),fmt);
    }

    /// <summary>
    /// Uses the same EstColumns layout as PaintRow for the same width, so the headings line up with
    /// the cells below.
    /// </summary>
    private void PaintListHeaderRow(Graphics g, Control hdr)
    {
        g.TextRenderingHint=System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        int w=hdr.Width,h=hdr.Height;
        using(var bg=new SolidBrush(AppTheme.BgCard)) g.FillRectangle(bg,0,0,w,h);
        var cols=EstColumns(w);
        using var f=new Font("Segoe UI Semibold",7.5f);
        using var t=new SolidBrush(AppTheme.TextLight);
        foreach(var (title,x,cw,right) in cols){
            // Renames three headings; all the others are the title in upper case.
            string label = title=="Name"?"ESTIMATOR":title=="Win"?"WIN%":title=="Proj"?"PROJ":title.ToUpperInvariant();
            // The Name heading moves 42 px right, past the avatar, close to where PaintRow starts
            // the name text (x+6+28+10 = x+44).
            int tx=title=="Name"?x+42:x, tw=title=="Name"?cw-42:cw;
            using var fmt=new StringFormat{LineAlignment=StringAlignment.Center,Alignment=right?StringAlignment.Far:StringAlignment.Near,FormatFlags=StringFormatFlags.NoWrap};
            g.DrawString(label,f,t,new RectangleF(tx,0,tw,h),fmt);
        }
        using var p=new Pen(AppTheme.CardBorder); g.DrawLine(p,0,h-1,w,h-1);
    }

    /// <summary>
    /// Paints one list row: a 3 px stripe in the status color at the left, then each column chosen
    /// by its title.
    /// </summary>
    private void PaintRow(Graphics g, Control row, Est r, bool alt)
    {
        g.SmoothingMode=SmoothingMode.AntiAlias; g.TextRenderingHint=System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        int w=row.Width,h=row.Height;
        using(var bg=new SolidBrush(alt?AppTheme.GridAltRow:AppTheme.BgCard)) g.FillRectangle(bg,0,0,w,h);
        // The status order used in every view is online, then new, then active, else inactive.
        using(var dot=new SolidBrush(r.IsOnline?AppTheme.Green:r.IsNew?AppTheme.Orange:r.IsActive?AppTheme.Teal:AppTheme.CardBorder))
            g.FillRectangle(dot,0,0,3,h);

        var cols=EstColumns(w);
        using var center=new StringFormat{Alignment=StringAlignment.Center,LineAlignment=StringAlignment.Center};

        foreach(var (colTitle,x,cw,right) in cols){
            switch(colTitle){
              case "Name": {
                int aSz=28,ay=(h-aSz)/2,ax=x+6;
                using(var ab=new SolidBrush(_palette[r.ColorIdx])) g.FillEllipse(ab,ax,ay,aSz,aSz);
                using(var ft=new Font(AppTheme.GridFont.FontFamily,r.Initials.Length>=2?8f:10f,FontStyle.Bold))
                using(var wt=new SolidBrush(Color.White)) g.DrawString(r.Initials,ft,wt,new RectangleF(ax,ay,aSz,aSz),center);
                // The name text starts right of the 28 px avatar and stops 6 px before the column
                // ends. The name fills the upper half of the row and the position, if present, the
                // lower half.
                int tx=ax+aSz+10, tw=x+cw-tx-6;
                using(var fDark=new SolidBrush(AppTheme.TextDark)){
                    using var sf=new StringFormat{LineAlignment=StringAlignment.Center,Trimming=StringTrimming.EllipsisCharacter,FormatFlags=StringFormatFlags.NoWrap};
                    g.DrawString(r.Name,_fRowB,fDark,new RectangleF(tx,3,tw,h/2f-1),sf);
                }
                if(!string.IsNullOrEmpty(r.Position)){
                    using var fMed=new SolidBrush(AppTheme.TextLight);
                    using var sf=new StringFormat{LineAlignment=StringAlignment.Center,Trimming=StringTrimming.EllipsisCharacter,FormatFlags=StringFormatFlags.NoWrap};
                    g.DrawString(r.Position,AppTheme.SmallFont,fMed,new RectangleF(tx,h/2f-2,tw,h/2f),sf);
                }
                break;
              }
              case "Status": {
                string lbl=r.IsOnline?"online":r.IsNew?"new":r.IsActive?"active":"inactive";
                Color bg=r.IsOnline?AppTheme.Green:r.IsNew?AppTheme.Orange:r.IsActive?AppTheme.Teal:AppTheme.TextLight;
                using var bf=new Font(AppTheme.SmallFont.FontFamily,6.5f,FontStyle.Bold);
                var sz=g.MeasureString(lbl,bf);
                // The pill is the measured label width plus 12 px, 15 px tall and centered
                // vertically.
                int bw=(int)sz.Width+12, bx=x, by=(h-15)/2;
                // Alpha 40 gives a faint tint of the status color behind label text drawn in the
                // full color.
                using(var bgB=new SolidBrush(Color.FromArgb(40,bg))) AppTheme.FillRoundedRectangle(g,bgB,bx,by,bw,15,7);
                using(var bt=new SolidBrush(bg)) { using var fmt=new StringFormat{Alignment=StringAlignment.Center,LineAlignment=StringAlignment.Center}; g.DrawString(lbl,bf,bt,new RectangleF(bx,by,bw,15),fmt); }
                break;
              }
              case "Bids":  DrawCell(g,r.Bids.ToString(),_fRowB,AppTheme.TextDark,x,cw,h,true); break;
              case "Won":   DrawCell(g,r.Won.ToString(),_fRow,r.Won>0?AppTheme.Green:AppTheme.TextLight,x,cw,h,true); break;
              case "Lost":  DrawCell(g,r.Lost.ToString(),_fRow,r.Lost>0?AppTheme.Red:AppTheme.TextLight,x,cw,h,true); break;
              // Shows "-" when there are no bids. Otherwise it is green at 50% and above, yellow
              // at 25% and above, else red. For example, Won 1 and Lost 2 shows 33% in yellow.
              // With bids but none decided, WinRate is 0 and shows as a red "0%".
              case "Win":   DrawCell(g,r.Bids==0?"-":$"{r.WinRate:N0}%",_fRowB,r.WinRate>=50?AppTheme.Green:r.WinRate>=25?AppTheme.Yellow:r.Bids==0?AppTheme.TextLight:AppTheme.Red,x,cw,h,true); break;
              // Uses Fmt's compact money text for any positive pipeline and a plain "$0"
              // otherwise.
              case "Pipeline": DrawCell(g,r.TotalValue>0?Fmt(r.TotalValue):"$0",_fRowB,r.TotalValue>0?AppTheme.Green:AppTheme.TextLight,x,cw,h,true); break;
              case "Proj":  DrawCell(g,r.Projects>0?r.Projects.ToString():"-",_fRow,AppTheme.TextMedium,x,cw,h,true); break;
            }
        }
        // The bottom line starts at x=3 so it doesn't cross the status stripe.
        using var p=new Pen(AppTheme.GridBorder); g.DrawLine(p,3,h-1,w,h-1);
    }

    /// <summary>
    /// Paints a 240x86 tile: an avatar with the name and role, then four stats below a divider.
    /// </summary>
    private void PaintCompact(Graphics g, Control card, Est r)
    {
        g.SmoothingMode=SmoothingMode.AntiAlias;
        g.TextRenderingHint=System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        int w=card.Width,h=card.Height;
        // Fills a rounded shape in the status color, then paints the card background over all but
        // its top 5 px, which leaves a colored strip. The rounded border is stroked last, tinted
        // green for online estimators.
        using(var bg=new SolidBrush(r.IsOnline?AppTheme.Green:r.IsNew?AppTheme.Orange:r.IsActive?AppTheme.Teal:AppTheme.CardBorder))
            FillRR(g,bg,0,0,w-1,h-1,8);
        using(var bb=new SolidBrush(AppTheme.BgCard)) g.FillRectangle(bb,0,5,w-1,h-6);
        using(var p=new Pen(r.IsOnline?Color.FromArgb(100,AppTheme.Green):AppTheme.CardBorder,1f)) DrawRR(g,p,0,0,w-1,h-1,8);

        int aSz=34,ax=12,ay=13;
        // Avatar
        using(var ab=new SolidBrush(_palette[r.ColorIdx])) g.FillEllipse(ab,ax,ay,aSz,aSz);
        using(var ft=new Font(AppTheme.GridFont.FontFamily,r.Initials.Length>=2?9f:12f,FontStyle.Bold))
        using(var wt=new SolidBrush(Color.White)){
            using var sf=new StringFormat{Alignment=StringAlignment.Center,LineAlignment=StringAlignment.Center};
            g.DrawString(r.Initials,ft,wt,new RectangleF(ax,ay,aSz,aSz),sf);
        }
        // Online dot
        if(r.IsOnline){
            // Draws a ring in the card color first, then a smaller green dot inside it, so the dot
            // reads as cut into the avatar.
            using(var dc=new SolidBrush(AppTheme.BgCard)) g.FillEllipse(dc,ax+aSz-12,ay+aSz-12,13,13);
            using(var dg=new SolidBrush(AppTheme.Green))  g.FillEllipse(dg,ax+aSz-10,ay+aSz-10,9,9);
        }
        // The text column starts 10 px right of the avatar and keeps a 10 px right margin.
        int tx=ax+aSz+10,tw=w-tx-10;
        // Name
        using(var fn=new SolidBrush(AppTheme.TextDark)){
            using var sf=new StringFormat{Trimming=StringTrimming.EllipsisCharacter,FormatFlags=StringFormatFlags.NoWrap};
            g.DrawString(r.Name,_fRowB,fn,new RectangleF(tx,13,tw,16),sf);
        }
        // Role
        using(var fr=new SolidBrush(AppTheme.TextMedium)){
            using var sf=new StringFormat{Trimming=StringTrimming.EllipsisCharacter,FormatFlags=StringFormatFlags.NoWrap};
            g.DrawString(r.Position,AppTheme.SmallFont,fr,new RectangleF(tx,30,tw,14),sf);
        }
        // Divider
        using(var dp=new Pen(AppTheme.CardBorder)) g.DrawLine(dp,12,53,w-12,53);
        // Stats row
        var items=new[]{("BIDS",r.Bids.ToString(),AppTheme.TextMedium),("WON",r.Won.ToString(),r.Won>0?AppTheme.Green:AppTheme.TextLight),
                        ("WIN%",r.Bids==0?"-":$"{r.WinRate:N0}%",r.WinRate>=50?AppTheme.Green:r.WinRate>=25?AppTheme.Yellow:r.Bids==0?AppTheme.TextLight:AppTheme.Red),
                        ("PIPE",r.TotalValue>0?Fmt(r.TotalValue):"$0",r.TotalValue>0?AppTheme.Green:AppTheme.TextLight)};
        // Splits the width minus 12 px into four stat columns, 57 px each at 240 px wide. Dividers
        // follow only the first three.
        int colW=(w-12)/4;
        using var center=new StringFormat{Alignment=StringAlignment.Center,LineAlignment=StringAlignment.Center};
        for(int i=0;i<4;i++){
            var(lbl,val,col)=items[i]; int x=6+i*colW;
            using(var f1=new Font(AppTheme.SmallFont.FontFamily,6.5f,FontStyle.Bold))
            using(var b1=new SolidBrush(AppTheme.TextLight)) g.DrawString(lbl,f1,b1,new RectangleF(x,58,colW,12),center);
            using(var f2=new Font(AppTheme.GridFont.FontFamily,9f,FontStyle.Bold))
            using(var b2=new SolidBrush(col)) g.DrawString(val,f2,b2,new RectangleF(x,69,colW,15),center);
            if(i<3) using(var dv=new Pen(AppTheme.CardBorder)) g.DrawLine(dv,x+colW,59,x+colW,82);
        }
    }

    /// <summary>
    /// Rebuilds on every size change, so cards per row and list row widths follow the viewport.
    /// </summary>
    private void OnCardsResize(object s, EventArgs e)
    {
        RebuildCards();
    }

    /// <summary>
    /// Paints a 270x172 card: avatar, status badge, name, role, email, four stats, then a pipeline
    /// line with the project count.
    /// </summary>
    private void PaintCard(Graphics g, Control card, Est r)
    {
        g.SmoothingMode=SmoothingMode.AntiAlias;
        g.TextRenderingHint=System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        int w=card.Width,h=card.Height;
        var clr=AppTheme.BgCard;
        using(var bg=new SolidBrush(r.IsOnline?AppTheme.Green:r.IsNew?AppTheme.Orange:r.IsActive?AppTheme.Teal:AppTheme.CardBorder))
            FillRR(g,bg,0,0,w-1,h-1,10);
        // Leaves a 6 px status-colored strip along the top, like the compact tile.
        using(var bb=new SolidBrush(clr)) g.FillRectangle(bb,0,6,w-1,h-7);
        using(var p=new Pen(r.IsOnline?Color.FromArgb(100,AppTheme.Green):AppTheme.CardBorder,1f)) DrawRR(g,p,0,0,w-1,h-1,10);

        var col=_palette[r.ColorIdx];
        int aSz=44,ax=14,ay=16;
        using(var ab=new SolidBrush(col)) g.FillEllipse(ab,ax,ay,aSz,aSz);
        float fSz=r.Initials.Length>=2?11f:14f;
        using var sf2=new StringFormat{Alignment=StringAlignment.Center,LineAlignment=StringAlignment.Center};
        using(var aFt=new Font(AppTheme.GridFont.FontFamily,fSz,FontStyle.Bold))
        using(var aWt=new SolidBrush(Color.White))
            g.DrawString(r.Initials,aFt,aWt,new RectangleF(ax,ay,aSz,aSz),sf2);
        // Online dot on avatar
        if(r.IsOnline){
            using(var dc=new SolidBrush(clr)) g.FillEllipse(dc,ax+aSz-13,ay+aSz-13,14,14);
            using(var dg=new SolidBrush(AppTheme.Green))  g.FillEllipse(dg,ax+aSz-11,ay+aSz-11,10,10);
        }

        int tx=ax+aSz+10,tw=w-tx-8;
        using var sf=new StringFormat{Trimming=StringTrimming.EllipsisCharacter,FormatFlags=StringFormatFlags.NoWrap};

        // Status badge
        int bx2=tx;
        // Draws at most one badge; inactive estimators get none.
        if(r.IsOnline) DrawBadge(g,"● online",AppTheme.Green,ref bx2,14);
        else if(r.IsNew) DrawBadge(g,"new",AppTheme.Orange,ref bx2,14);
        else if(r.IsActive) DrawBadge(g,"active",AppTheme.Teal,ref bx2,14);

        // Name
        using(var fn=new Font(AppTheme.GridFont.FontFamily,9.5f,r.IsOnline?FontStyle.Bold:FontStyle.Regular))
        using(var wn=new SolidBrush(r.IsOnline?AppTheme.IsDark?Color.FromArgb(150,210,255):Color.FromArgb(20,65,160):AppTheme.TextDark))
            g.DrawString(r.Name,fn,wn,new RectangleF(tx,28,tw,18),sf);

        // Role
        int ey=46;
        // Role and email stack from y=46. Without a position, the email moves up into the role's
        // slot.
        if(!string.IsNullOrEmpty(r.Position))
            using(var fr=new SolidBrush(AppTheme.TextMedium)){ g.DrawString(r.Position,AppTheme.SmallFont,fr,new RectangleF(tx,ey,tw,14),sf); ey+=14; }
        if(!string.IsNullOrEmpty(r.Email))
            using(var fe=new SolidBrush(AppTheme.TextLight)) g.DrawString(r.Email,AppTheme.SmallFont,fe,new RectangleF(tx,ey,tw,14),sf);

        // Divider
        using(var dp=new Pen(AppTheme.CardBorder,1f)) g.DrawLine(dp,12,78,w-12,78);

        // Stats row
        var items=new[]{("BIDS",r.Bids.ToString(),AppTheme.TextMedium),("WON",r.Won.ToString(),r.Won>0?AppTheme.Green:AppTheme.TextLight),
                        ("LOST",r.Lost.ToString(),r.Lost>0?AppTheme.Red:AppTheme.TextLight),
                        ("WIN%",r.Bids==0?"-":$"{r.WinRate:N0}%",r.WinRate>=50?AppTheme.Green:r.WinRate>=25?AppTheme.Yellow:r.Bids==0?AppTheme.TextLight:AppTheme.Red)};
        // Four stat columns, 63 px each at 270 px wide: (270-16)/4.
        int colW=(w-16)/4;
        for(int i=0;i<4;i++){
            var(lbl,val,col2)=items[i]; int x=8+i*colW;
            using(var f1=new Font(AppTheme.SmallFont.FontFamily,6.5f,FontStyle.Bold))
            using(var b1=new SolidBrush(AppTheme.TextLight)) g.DrawString(lbl,f1,b1,new RectangleF(x,85,colW,12),sf2);
            using(var f2=new Font(AppTheme.GridFont.FontFamily,10f,FontStyle.Bold))
            using(var b2=new SolidBrush(col2)) g.DrawString(val,f2,b2,new RectangleF(x,97,colW,18),sf2);
            if(i<3) using(var dv=new Pen(AppTheme.CardBorder,1f)) g.DrawLine(dv,x+colW,86,x+colW,114);
        }
        using(var f3=new Font(AppTheme.GridFont.FontFamily,6.5f,FontStyle.Bold))
        using(var b3=new SolidBrush(AppTheme.TextLight)) g.DrawString("PIPELINE",f3,b3,new RectangleF(12,122,70,12));
        // Pipeline label at the left, value from x=72, and a right-aligned project count in the
        // last 65 px when the count is nonzero.
        string vs=r.TotalValue==0?"$0":Fmt(r.TotalValue);
        using(var f4=new Font(AppTheme.GridFont.FontFamily,9.5f,FontStyle.Bold))
        using(var b4=new SolidBrush(r.TotalValue>0?AppTheme.Green:AppTheme.TextLight)) g.DrawString(vs,f4,b4,new RectangleF(72,121,w-90,16));
        if(r.Projects>0)
            using(var fp2=new Font(AppTheme.SmallFont.FontFamily,6.5f,FontStyle.Regular))
            using(var bp2=new SolidBrush(AppTheme.TextLight)){
                using var sfRight=new StringFormat{Alignment=StringAlignment.Far};
                g.DrawString($"{r.Projects} proj.",fp2,bp2,new RectangleF(w-65,123,58,12),sfRight);
            }
    }

    /// <summary>
    /// Draws a tinted pill as wide as the text plus 8 px and 14 px tall at (x, y). It then advances
    /// the caller's x by that width plus 4, so consecutive badges sit side by side.
    /// </summary>
    private static void DrawBadge(Graphics g, string text, Color clr, ref int x, int y)
    {
        using var f=new Font(AppTheme.SmallFont.FontFamily,6.5f,FontStyle.Bold);
        var sz=g.MeasureString(text,f); int w=(int)sz.Width+8;
        using(var bg=new SolidBrush(Color.FromArgb(40,clr))) AppTheme.FillRoundedRectangle(g,bg,x,y,w,14,7);
        using(var bt=new SolidBrush(clr)) g.DrawString(text,f,bt,new PointF(x+4,y+2));
        x+=(w+4);
    }

    /// <summary>
    /// Paints a title bar: a blue left edge, the heading, and count pills computed from _all, laid
    /// out from x=142 by measured text width.
    /// </summary>
    private void PaintTitle(object? s, PaintEventArgs e)
    {
        if (s is not Panel p) return;
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        using var b = new SolidBrush(AppTheme.Blue);
        g.FillRectangle(b, 0, 0, 4, p.Height);
        using var f = new Font(AppTheme.GridFont.FontFamily, 14f, FontStyle.Bold);
        using var tb = new SolidBrush(AppTheme.TextDark);
        g.DrawString("Estimators", f, tb, 16, 14);
        int t = 142;
        var tags = new (string t, Color c)[]{ ($"{_all.Count} total",AppTheme.Blue),
            ($"{_all.Count(r=>r.IsActive)} active",AppTheme.Teal),
            ($"{_all.Count(r=>r.IsOnline)} online",AppTheme.Green),
            ($"{_all.Count(r=>r.IsNew)} new",AppTheme.Orange) };
        foreach (var (txt,c) in tags) {
            int w2=(int)g.MeasureString(txt,AppTheme.SmallFont).Width+10;
            using var bg=new SolidBrush(Color.FromArgb(40,c)); AppTheme.FillRoundedRectangle(g,bg,t,16,w2,18,9);
            using var fg=new SolidBrush(c); g.DrawString(txt,AppTheme.SmallFont,fg,t+5,19); t+=w2+5;
        }
        using var bp=new Pen(AppTheme.CardBorder,1f); g.DrawLine(bp,0,p.Height-1,p.Width,p.Height-1);
    }

    /// <summary>
    /// Paints six summary figures in equal slots, recomputed from all loaded estimators, not just
    /// the filtered ones, on every paint.
    /// </summary>
    private void PaintKpi(object? s, PaintEventArgs e)
    {
        if (s is not Panel p) return;
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias; g.TextRenderingHint=System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        var topPipe = _all.Count>0 ? _all.Max(r=>r.TotalValue) : 0;
        // Averages win rate over active estimators only, each counted equally whatever its bid
        // volume; it is 0 when none are active. For example, 80% and 20% give 50%, which shows
        // green because it is at least 40.
        var avgWin  = _all.Any(r=>r.IsActive) ? _all.Where(r=>r.IsActive).Average(r=>r.WinRate) : 0;
        var items=new[]{("Estimators",_all.Count.ToString(),AppTheme.Blue),
                        ("Active",_all.Count(r=>r.IsActive).ToString(),AppTheme.Teal),
                        ("New",_all.Count(r=>r.IsNew).ToString(),AppTheme.Orange),
                        ("Total bids",_all.Sum(r=>r.Bids).ToString(),AppTheme.Purple),
                        ("Top pipeline",Fmt(topPipe),AppTheme.Green),
                        ("Avg win rate",$"{avgWin:N0}%",avgWin>=40?AppTheme.Green:AppTheme.Yellow)};
        // Each figure gets an equal slot; at 1200 px wide that is 200 px each, and dividers fall
        // between slots.
        int iw=p.Width/items.Length;
        for(int i=0;i<items.Length;i++){
            var (lbl,val,col)=items[i]; int x=i*iw+12;
            using(var db=new SolidBrush(col)) g.FillEllipse(db,x,18,6,6);
            using(var ml=new SolidBrush(AppTheme.TextMedium)) g.DrawString(lbl,AppTheme.SmallFont,ml,x+10,12);
            using(var f=new Font(AppTheme.GridFont.FontFamily,8.5f,FontStyle.Bold))
            using(var vt=new SolidBrush(col)) g.DrawString(val,f,vt,x+10+g.MeasureString(lbl,AppTheme.SmallFont).Width+4,11);
            if(i<items.Length-1) using(var dv=new Pen(AppTheme.CardBorder,1f)) g.DrawLine(dv,(i+1)*iw,8,(i+1)*iw,p.Height-8);
        }
        using var bp=new Pen(AppTheme.CardBorder,1f); g.DrawLine(bp,0,p.Height-1,p.Width,p.Height-1);
    }

    /// <summary>
    /// Exports the current filtered and sorted list, not every estimator, with win rate rounded to
    /// one decimal.
    /// </summary>
    private void DoExport()
    {
        var dt=new DataTable();
        dt.Columns.Add("Name");dt.Columns.Add("Email");dt.Columns.Add("Position");
        dt.Columns.Add("Bids",typeof(int));dt.Columns.Add("Projects",typeof(int));
        dt.Columns.Add("Won",typeof(int));dt.Columns.Add("Lost",typeof(int));
        dt.Columns.Add("Win Rate %",typeof(decimal));dt.Columns.Add("Pipeline",typeof(decimal));
        foreach(var r in _shown) dt.Rows.Add(r.Name,r.Email,r.Position,r.Bids,r.Projects,r.Won,r.Lost,Math.Round(r.WinRate,1),r.TotalValue);
        ExportHelper.ExportToExcel(dt,"Estimators","Estimators");
    }

    /// <summary>
    /// The selected button is blue with white text; the others use the card background and medium
    /// text.
    /// </summary>
    private static void StyleTab(Button b, bool on)
    {
        b.BackColor=on?AppTheme.Blue:AppTheme.BgCard; b.ForeColor=on?Color.White:AppTheme.TextMedium;
        b.FlatAppearance.BorderColor=on?AppTheme.Blue:AppTheme.CardBorder;
        b.FlatAppearance.MouseOverBackColor=on?AppTheme.BlueDark:AppTheme.SidebarHover; b.FlatAppearance.BorderSize=1;
    }
    /// <summary>
    /// For example, 1,500,000 gives "$1.5M", 25,300 gives "$25K" because N0 drops the fraction, and
    /// 850 gives "$850".
    /// </summary>
    private static string Fmt(decimal v)=>v>=1_000_000?$"${v/1_000_000:N1}M":v>=1_000?$"${v/1_000:N0}K":$"${v:N0}";
    /// <summary>
    /// Builds a rounded rectangle from four quarter arcs of diameter 2r, clockwise from the
    /// top-left, and closes it. DrawRR strokes the same path that this method fills.
    /// </summary>
    private static void FillRR(Graphics g,Brush b,int x,int y,int w,int h,int r){
        using var gp=new System.Drawing.Drawing2D.GraphicsPath();
        gp.AddArc(x,y,r*2,r*2,180,90);gp.AddArc(x+w-r*2,y,r*2,r*2,270,90);
        gp.AddArc(x+w-r*2,y+h-r*2,r*2,r*2,0,90);gp.AddArc(x,y+h-r*2,r*2,r*2,90,90);gp.CloseFigure();
        g.FillPath(b,gp);}
    private static void DrawRR(Graphics g,Pen p,int x,int y,int w,int h,int r){
        using var gp=new System.Drawing.Drawing2D.GraphicsPath();
        gp.AddArc(x,y,r*2,r*2,180,90);gp.AddArc(x+w-r*2,y,r*2,r*2,270,90);
        gp.AddArc(x+w-r*2,y+h-r*2,r*2,r*2,0,90);gp.AddArc(x,y+h-r*2,r*2,r*2,90,90);gp.CloseFigure();
        g.DrawPath(p,gp);}

    /// <summary>
    /// A panel with double buffering on, to stop paint flicker, and ResizeRedraw on, so Paint runs
    /// again whenever its size changes.
    /// </summary>
    private sealed class DoubleBuffered : Panel
    { public DoubleBuffered(){DoubleBuffered=true;ResizeRedraw=true;} }

    /// <summary>
    /// Row fonts created once and shared by every list row and card painter for names and numbers.
    /// </summary>
    private static readonly Font _fRow=new("Segoe UI",9f);
    private static readonly Font _fRowB=new("Segoe UI Semibold",9f);
}
