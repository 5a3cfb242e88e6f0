/*
 * Hand-draws a card panel in OnPaint, on every repaint: a 3-pixel accent strip across the top, a
 * rounded border around the card, then the caption, value and subtitle at fixed offsets from the
 * left edge. Fonts and brushes are created and disposed on each paint.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using LordeNix.Theme;

namespace LordeNix.Controls;

/// <summary>
/// KPI card: small caption, large value and a subtitle under a coloured accent bar.
/// </summary>
public class StatCard : Panel
{
    public string Label { get; set; } = "";
    public string Value { get; set; } = "";
    public string Subtitle { get; set; } = "";
    public Color AccentColor { get; set; } = AppTheme.Blue;

    public StatCard()
    {
        Dock      = DockStyle.Fill;
        Margin    = new Padding(4, 0, 4, 0);
        BackColor = AppTheme.BgCard;
        DoubleBuffered = true;
        // Repaints the whole card on every resize, since the strip and border span the full Width
        // and Height.
        ResizeRedraw   = true;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode     = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
        using var accBr = new SolidBrush(AccentColor);
        AppTheme.FillRoundedRectangle(g, accBr, 0, 0, Width, 3, 2);
        using var bPen  = new Pen(AppTheme.CardBorder);
        // Width - 1 and Height - 1 keep the 1-pixel border's right and bottom edges inside the
        // client area.
        AppTheme.DrawRoundedRectangle(g, bPen, 0, 0, Width - 1, Height - 1, 4);
        using var lblFont = new Font("Segoe UI Semibold", 7.5f);
        using var fBrush = new SolidBrush(AppTheme.TextLight);
        g.DrawString(Label, lblFont, fBrush, new PointF(10, 8));
        using var valFont = new Font("Segoe UI Semibold", 18f);
        using var vBrush = new SolidBrush(AppTheme.TextDark);
        g.DrawString(Value, valFont, vBrush, new PointF(10, 22));
        using var subFont = new Font("Segoe UI", 7.5f);
        using var sBrush = new SolidBrush(AppTheme.TextLight);
        g.DrawString(Subtitle, subFont, sBrush, new PointF(10, 54));
    }
}
