/*
 * Builds the WinForms pieces that pages share: themed labels, spacers, card and chart rows, a
 * loading placeholder and a custom-painted page header, with fonts and colours taken from
 * AppTheme. Most of these controls dock to the top. A page stacks them through Add, which brings
 * each new control to the front so they appear down the page in the order they were added.
 */
using LordeNix.Theme;

namespace LordeNix.Helpers;

public static class ViewHelper
{
    public const int PAGE_PAD = 20;

    public static Label CreateTitle(string text) => new()
    {
        Text      = text,
        AutoSize  = true,
        Dock      = DockStyle.Top,
        Font      = AppTheme.TitleFont,
        ForeColor = AppTheme.TextDark,
        Padding   = new Padding(0, 4, 0, 4)
    };

    public static Label CreateSubtitle(string text) => new()
    {
        Text      = text,
        AutoSize  = true,
        Dock      = DockStyle.Top,
        Font      = AppTheme.SubtitleFont,
        ForeColor = AppTheme.TextDark,
        Padding   = new Padding(0, 10, 0, 4)
    };

    public static Label CreateInfo(string text) => new()
    {
        Text      = text,
        AutoSize  = true,
        Dock      = DockStyle.Top,
        Font      = AppTheme.SmallFont,
        ForeColor = AppTheme.TextMedium,
        Padding   = new Padding(0, 0, 0, 2)
    };

    /// <summary>
    /// A MaximumSize with height 0 caps the width at 900 pixels and leaves height unlimited, so
    /// long AutoSize error text wraps onto more lines instead of widening the page.
    /// </summary>
    public static Label CreateError(string text) => new()
    {
        Text      = text,
        AutoSize  = true,
        Dock      = DockStyle.Top,
        Font      = AppTheme.BodyFont,
        ForeColor = AppTheme.Red,
        Padding   = new Padding(0, 4, 0, 4),
        MaximumSize = new Size(900, 0)
    };

    /// <summary>
    /// An empty top-docked panel whose height, 12 pixels by default, sets the vertical gap between
    /// stacked controls.
    /// </summary>
    public static Panel CreateSpacer(int h = 12) => new() { Height = h, Dock = DockStyle.Top };

    /// <summary>
    /// GrowAndShrink together with WrapContents lets the row's height follow its cards, which wrap
    /// onto extra lines when the page narrows.
    /// </summary>
    public static FlowLayoutPanel CreateCardRow() => new()
    {
        Dock          = DockStyle.Top,
        AutoSize      = true,
        AutoSizeMode  = AutoSizeMode.GrowAndShrink,
        WrapContents  = true,
        BackColor     = Color.Transparent,
        Padding       = new Padding(0)
    };

    /// <summary>
    /// Unlike the card row this is not AutoSize, so its fixed height, 310 by default, does not grow
    /// when charts wrap.
    /// </summary>
    public static FlowLayoutPanel CreateChartRow(int height = 310) => new()
    {
        Dock         = DockStyle.Top,
        Height       = height,
        WrapContents = true,
        BackColor    = Color.Transparent,
        Padding      = new Padding(0)
    };

    /// <summary>
    /// Fills its parent, centres the text and uses the page background colour, so it covers the
    /// whole area while data loads.
    /// </summary>
    public static Label CreateSpinner(string text = "Loading...") => new()
    {
        Text      = text,
        AutoSize  = false,
        Dock      = DockStyle.Fill,
        Font      = AppTheme.SubtitleFont,
        ForeColor = AppTheme.TextMedium,
        BackColor = AppTheme.BgMain,
        TextAlign = ContentAlignment.MiddleCenter
    };

    public static void Add(Panel p, Control c)
    {
        p.Controls.Add(c);
        // WinForms docks controls at the front of the z-order last, so BringToFront places this
        // control below the ones already added.
        c.BringToFront();
    }

    public static Panel CreatePageHeader(string title, string subtitle, Color accent)
    {
        var header = new Panel
        {
            Dock      = DockStyle.Top,
            Height    = 58,
            BackColor = AppTheme.BgCard
        };
        // The header is drawn fresh on every Paint using the captured title, subtitle and accent,
        // so it has no child controls. Fonts, brushes and the pen are created and disposed within
        // each paint.
        header.Paint += (_, e) =>
        {
            var g = e.Graphics;
            g.SmoothingMode    = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            // Accent pill bar on the left
            using var bar = new SolidBrush(accent);
            AppTheme.FillRoundedRectangle(g, bar, 14, 14, 4, 30, 2);

            // Title
            using var titleFont  = new Font("Segoe UI Semibold", 14f);
            using var titleBrush = new SolidBrush(AppTheme.TextDark);
            g.DrawString(title, titleFont, titleBrush, new PointF(26f, 15f));

            // Subtitle
            if (!string.IsNullOrEmpty(subtitle))
            {
                // The subtitle starts 10 pixels past the measured title width, on the same line
                // just right of the title. Its y of 22 against the title's 15 lowers the smaller
                // text.
                var titleW = g.MeasureString(title, titleFont).Width;
                using var subFont  = new Font("Segoe UI", 8f);
                using var subBrush = new SolidBrush(AppTheme.TextLight);
                g.DrawString(subtitle, subFont, subBrush, new PointF(26f + titleW + 10f, 22f));
            }

            // Bottom border
            using var border = new Pen(AppTheme.CardBorder);
            // Drawn at Height - 1 so the one-pixel line falls inside the panel's last row of
            // pixels.
            g.DrawLine(border, 0, header.Height - 1, header.Width, header.Height - 1);
        };
        return header;
    }
}
