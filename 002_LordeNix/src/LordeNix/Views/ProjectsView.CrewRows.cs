/*
 * Draws the crew data table as owner-painted panels. BuildCrewDataRows adds one 28px panel per
 * CrewRow, and its Paint handler lays out twelve column slots through CX and CW.
 * BuildCrewTotalsRow adds a 30px blue footer with the summed days and an active toggle. Both
 * docking each panel Top inside the caller's panel. Each data row reads its CrewRow fields at
 * every paint, while the totals row sums TotalDays once when it is built. DrawCrewCheckbox paints
 * the column 0 glyph and DrawCrewToggle paints the column 11 glyph.
 */
using LordeNix.Theme;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Linq;
using System.Windows.Forms;
using Dapper;
using Microsoft.Data.SqlClient;

namespace LordeNix.Views
{
    public partial class ProjectsView : BaseView
    {
        // ── Crew Data table helpers ───────────────────────────────────────────

        private static void BuildCrewDataRows(System.Windows.Forms.Panel panel,List<CrewRow> rows)
        {
            // ri only drives the alternating background: even positions get BgCard and odd
            // positions get GridAltRow.
            int ri=0;
            foreach(CrewRow cr in rows)
            {
                // The 28px height is repeated as a literal throughout the Paint handler: band
                // heights, checkbox centring and the bottom divider at y=27 all assume it.
                var rp=new DoubleBufferedPanel{Dock=System.Windows.Forms.DockStyle.Top,Height=28,BackColor=ri++%2==0?AppTheme.BgCard:LordeNix.Theme.AppTheme.GridAltRow};
                rp.Paint+=(s,e)=>{
                    var g=e.Graphics;int W=rp.Width;
                    g.SmoothingMode=SmoothingMode.AntiAlias;
                    g.TextRenderingHint=TextRenderingHint.ClearTypeGridFit;
                    // Formats, pens and brushes are created on every paint and released by using
                    // when the lambda ends.
                    using var fmtC=new StringFormat{Alignment=StringAlignment.Center,LineAlignment=StringAlignment.Center};
                    using var fmtL=new StringFormat{Alignment=StringAlignment.Near,LineAlignment=StringAlignment.Center,Trimming=StringTrimming.EllipsisCharacter,FormatFlags=StringFormatFlags.NoWrap};
                    using var fmtR=new StringFormat{Alignment=StringAlignment.Far,LineAlignment=StringAlignment.Center};
                    using var divP=new Pen(AppTheme.IsDark ? Color.FromArgb(38,52,80) : Color.FromArgb(222,226,234),1f);
                    // Alpha 10 on black gives an almost invisible separator between cells.
                    using var firstColDivP=new Pen(Color.FromArgb(10,0,0,0),1f);
                    // Highlighted day columns (cols 4-9) — light blue bg
                    for(int hi=4;hi<=8;hi+=2){
                        // Each pass pairs a column with the one after it, so hi=4, 6 and 8 shade
                        // three separate bands: 4+5, 6+7 and 8+9.
                        int hx=CX(W,hi),hw=CW(W,hi)+CW(W,hi+1);
                        using var hb=new SolidBrush(Color.FromArgb(9,15,108,189));
                        g.FillRectangle(hb,hx,0,hw,28);}
                    // Col 10 total highlight
                    {int hx=CX(W,10);using var hb=new SolidBrush(Color.FromArgb(8,44,90,145));g.FillRectangle(hb,hx,0,CW(W,10),28);}
                    // P2 multiplies by 100, and Replace strips any space the current culture puts
                    // before the sign: 0.125m becomes "12.50%". A zero or negative burden gives
                    // "", which becomes a null cell below.
                    string burdenStr=cr.BurdenPct>0m?cr.BurdenPct.ToString("P2").Replace(" ",""):"";
                    // The array index is the column index. Zero or negative numbers become null so
                    // their cells stay blank, slots 0, 7, 9 and 11 are always null, and TotalDays
                    // fills both column 5 and column 10.
                    var vals=new object[]{null,cr.ClassName,cr.ComputedDailyRate>0m?(object)cr.ComputedDailyRate:null,burdenStr.Length>0?burdenStr:null,cr.RTRate>0m?(object)cr.RTRate:null,cr.TotalDays>0m?(object)cr.TotalDays:null,cr.OTRate>0m?(object)cr.OTRate:null,null,cr.DTRate>0m?(object)cr.DTRate:null,null,cr.TotalDays>0m?(object)cr.TotalDays:null,null};
                    for(int ci=0;ci<vals.Length;ci++){
                        int cx=CX(W,ci),cw=CW(W,ci);
                        // The separator is drawn before the null check, so empty cells still show
                        // their left edge.
                        if(ci>0)g.DrawLine(firstColDivP,cx,3,cx,25);
                        if(ci==0){
                            // OT checkbox — centered in col0
                            int cbSz=13, cbX=cx+(cw-cbSz)/2, cbY=(28-cbSz)/2;
                            DrawCrewCheckbox(g,new Rectangle(cbX,cbY,cbSz,cbSz),cr.OTEnabled);
                            continue;
                        }
                        if(vals[ci]==null)continue;
                        // Column 2 always shows two decimals. Other decimals drop them when whole:
                        // 5m gives "5", 5.5m gives "5.50", and 45.00m gives "45".
                        string txt=vals[ci] is decimal d2?(ci==2?d2.ToString("N2"):d2==System.Math.Floor(d2)?d2.ToString("N0"):d2.ToString("N2")):vals[ci].ToString()!;
                        // The class name is dark, columns 4-9 medium blue, column 10 a deeper blue
                        // and the rest medium grey, each with its own dark-theme shade.
                        Color tc=ci==1?AppTheme.TextDark:(ci>=4&&ci<=9)?(AppTheme.IsDark?Color.FromArgb(150,185,235):Color.FromArgb(30,78,126)):ci==10?(AppTheme.IsDark?Color.FromArgb(140,175,230):Color.FromArgb(21,66,120)):AppTheme.TextMedium;
                        using var txtB=new SolidBrush(tc);
                        // Column 1 is left-aligned with 6px padding on each side and an ellipsis
                        // when too long. Columns 2 and up are right-aligned inside 4px padding,
                        // and columns 1 and 10 use the bold font.
                        g.DrawString(txt,ci==1||ci==10?_fTblBold:_fTblCell,txtB,new RectangleF(cx+(ci==1?6:4),0,cw-(ci==1?6:4)*2,28),ci==1?fmtL:fmtR);
                    }
                    // y=27 is the last pixel row of the 28px panel, so the divider sits exactly on
                    // the row's bottom edge.
                    g.DrawLine(divP,0,27,W,27);};
                panel.Controls.Add(rp);}
        }
        private static void BuildCrewTotalsRow(System.Windows.Forms.Panel panel,List<CrewRow> rows,bool isActive)
        {
            // Summed once here and captured by the Paint closure, so the footer keeps this value
            // until it is rebuilt.
            decimal totDays=rows.Sum(r=>r.TotalDays);
            var tot=new DoubleBufferedPanel{Dock=System.Windows.Forms.DockStyle.Top,Height=30,BackColor=AppTheme.Blue};
            tot.Paint+=(s,e)=>{
                var g=e.Graphics;int W=tot.Width;
                g.SmoothingMode=SmoothingMode.AntiAlias;
                using var wC=new SolidBrush(Color.White);
                using var fmtR=new StringFormat{Alignment=StringAlignment.Far,LineAlignment=StringAlignment.Center};
                using var fmtL=new StringFormat{Alignment=StringAlignment.Near,LineAlignment=StringAlignment.Center};
                using var divP=new Pen(Color.FromArgb(50,255,255,255),1f);
                // Crew Totals label
                int c0x=CX(W,10);
                // The label box runs from x=4 to 4px short of column 10 and is right-aligned, so
                // the text ends against the days total.
                g.DrawString("Crew Totals",_fTblBold,wC,new RectangleF(4,0,c0x-8,30),fmtR);
                // col10 (Days) — sum = totDays
                if(totDays>0m){int tx=CX(W,10),tw=CW(W,10);g.DrawLine(divP,tx,4,tx,26);g.DrawString(totDays.ToString("N0"),_fTblBold,wC,new RectangleF(tx+3,0,tw-6,30),fmtR);}
                // col11 (Active toggle)
                int c11x=CX(W,11),c11w=CW(W,11);
                // The 34×18 toggle is centred in column 11. toggleY=6 centres 18px inside the 30px
                // row (6+18+6).
                float toggleX=c11x+(c11w-34)/2f, toggleY=6f;
                DrawCrewToggle(g,new RectangleF(toggleX,toggleY,34,18),isActive);};
            panel.Controls.Add(tot);}
        private static void DrawCrewToggle(Graphics g,RectangleF r,bool on)
        {
            using var path=new System.Drawing.Drawing2D.GraphicsPath();
            // Two half-circles of diameter Height, the left one sweeping 90°→270° and the right
            // one 270°→90°, joined by CloseFigure into a pill shape.
            path.AddArc(r.X,r.Y,r.Height,r.Height,90,180);
            path.AddArc(r.Right-r.Height,r.Y,r.Height,r.Height,270,180);
            path.CloseFigure();
            using var trackB=new SolidBrush(on?AppTheme.Blue:Color.FromArgb(180,195,210));
            g.FillPath(trackB,path);
            // Thumb
            float thumbR=r.Height-4f;
            // The thumb is inset 2px with diameter Height-4. For the 34×18 toggle it is a 14px
            // circle at X+2 when off and at Right-16 when on.
            float thumbX=on?r.Right-thumbR-2f:r.X+2f;
            using var thumbB=new SolidBrush(Color.White);
            g.FillEllipse(thumbB,thumbX,r.Y+2,thumbR,thumbR);}
        private static void DrawCrewCheckbox(Graphics g,Rectangle r,bool on)
        {
            // Square checkbox: filled blue with white check when on, outlined when off
            Color border=on?AppTheme.Blue:AppTheme.IsDark?Color.FromArgb(90,110,145):Color.FromArgb(170,185,205);
            // When on, the box gets a faint 30-alpha wash of the theme blue. When off, the
            // transparent fill leaves the row background showing.
            using var fill=new SolidBrush(on?Color.FromArgb(30,AppTheme.Blue):Color.Transparent);
            g.FillRectangle(fill,r);
            using var pen=new Pen(border,1.5f);
            g.DrawRectangle(pen,r);
            if(on)
            {   
                // Draw checkmark
                using var checkPen=new Pen(AppTheme.Blue,2f){LineJoin=LineJoin.Round};
                // The tick runs from the left middle down to about 38% of the width near the
                // bottom, then up to the top-right corner, inset about 2px.
                var pts=new PointF[]{
                    new PointF(r.X+2.5f,r.Y+r.Height*0.5f),
                    new PointF(r.X+r.Width*0.38f,r.Y+r.Height-2.5f),
                    new PointF(r.X+r.Width-2f,r.Y+2.5f)
                };
                g.DrawLines(checkPen,pts);
            }
        }
    }
}
