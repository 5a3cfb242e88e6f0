/*
 * Sums six amount fields (LAmt, MAmt, EAmt, SAmt, OAmt, Total) over a list of dynamic rows. A
 * Paint handler captures those sums and redraws them on every repaint, as grand totals with
 * per-month and per-day rows below. It places each value using the column geometry from BuildCols,
 * ColX and ColW. The painted bar and a spacer are then added to the caller's panel.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.Windows.Forms;
using Microsoft.Data.SqlClient;
using LordeNix.Data;
using LordeNix.Theme;




namespace LordeNix.Views;

public partial class ProjectsView : BaseView
{

    private static void BuildGCTotals(
        Panel panel, List<dynamic> all,
        decimal workMonths, decimal workWeek)
    {
        // Each field has its own try, so a missing or unconvertible value drops only that field's
        // amount, not the whole row.
        decimal tL=0,tM=0,tE=0,tS=0,tO=0,tT=0;
        foreach (var d in all) {
            try { tL+=Convert.ToDecimal(d.LAmt); } catch {}
            try { tM+=Convert.ToDecimal(d.MAmt); } catch {}
            try { tE+=Convert.ToDecimal(d.EAmt); } catch {}
            try { tS+=Convert.ToDecimal(d.SAmt); } catch {}
            try { tO+=Convert.ToDecimal(d.OAmt); } catch {}
            try { tT+=Convert.ToDecimal(d.Total); } catch {}
        }
        // Working days per month. For example, workWeek 5 gives 21.65, and no work week gives
        // 21.67. mon falls back to 1 so the divisions below never divide by zero.
        decimal dpm = workWeek > 0 ? workWeek * 4.33m : 21.67m;
        decimal mon = workMonths > 0 ? workMonths : 1;
        var cols = BuildCols(true);
        var bg = new Panel { Dock=DockStyle.Top, Height=76, BackColor=AppTheme.BlueDark };
        bg.Paint += (s,e) => {
            var g=e.Graphics; int W=bg.Width;
            g.SmoothingMode=SmoothingMode.AntiAlias; g.TextRenderingHint=TextRenderingHint.ClearTypeGridFit;

            using var b1=new SolidBrush(Color.White);
            using var b2=new SolidBrush(Color.FromArgb(160,255,255,255));
            using var pV=new Pen(Color.FromArgb(45,255,255,255),1f);
            using var sf=new StringFormat{Alignment=StringAlignment.Far,LineAlignment=StringAlignment.Center};
            string[] lbls={"Grand Totals","/ Month","/ Day"};
            int rows=mon>0?3:1;
            // The row labels are right-aligned so they end at the right edge of column 1.
            int finX=ColX(cols,1,W)+ColW(cols,1,W);
            for(int r=0;r<rows;r++){bool main=r==0;
                g.DrawString(lbls[r],main?_fTblBold:_fCardSub,
                    main?b1:b2,new RectangleF(4,r*25,finX-8,25),sf);}
            // amtIdx[k] is the column that shows amts[k]. Columns not listed here get only a
            // separator line.
            int[] amtIdx={9,11,13,15,17,18};
            decimal[] amts={tL,tM,tE,tS,tO,tT};
            for(int i=0;i<cols.Length;i++){
                int x=ColX(cols,i,W),cw=ColW(cols,i,W);
                if(i>0)g.DrawLine(pV,x,2,x,74);
                int ai=Array.IndexOf(amtIdx,i);
                if(ai<0)continue;
                decimal val=amts[ai]; if(val==0)continue;
                // For example, val 130000, mon 6 and dpm 21.65 show as 130,000, then 21,667 per
                // month and 1,001 per day after N0 rounding.
                decimal[] divs={val,val/mon,val/(mon*dpm)};
                bool isTot=i==18;
                for(int r=0;r<rows;r++){
                    if(divs[r]==0)continue;
                    bool main=r==0;
                    string str=isTot&&main?$"$ {divs[r]:N0}":divs[r].ToString("N0");
                    g.DrawString(str,main?_fTblBold:_fCardSub,
                        main?b1:b2,new RectangleF(x+3,r*25,cw-6,25),sf);}}
            // Blue accent line at top
            using var neon=new SolidBrush(AppTheme.Blue);
            g.FillRectangle(neon,0,0,W,2);};
        var spacer=new Panel{Dock=DockStyle.Top,Height=8,BackColor=AppTheme.BgMain};
        panel.Controls.Add(bg);panel.Controls.Add(spacer);
    }


    private void BuildBidsTab(Panel panel, List<dynamic> bidList, Panel recapTarget, Action<Guid>? onBidSelected=null)
    {
    }






    public ProjectsView(DatabaseConnection db) : base(db) { }
}
