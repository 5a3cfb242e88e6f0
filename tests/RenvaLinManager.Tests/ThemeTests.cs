using LordeNix.Theme;
using Xunit;

namespace RenvaLinManager.Tests;

/// <summary>The theme's rounded shapes on a rectangle too small for its corners, such as a 1-px bar.</summary>
public class ThemeTests
{
    [Fact]
    public void RoundedRectangles_OnePixelWide_DrawAsPlainRectangles()
    {
        using var bmp = new Bitmap(8, 8);
        using var g = Graphics.FromImage(bmp);
        // A width of 1 is far smaller than the radius of 6, yet the bar must still be filled.
        AppTheme.FillRoundedRectangle(g, Brushes.Red, 0, 0, 1, 8, 6);
        AppTheme.DrawRoundedRectangle(g, Pens.Blue, 4, 0, 1, 7, 6);
        // Checked at mid-height, away from where corners would be cut.
        Assert.Equal(Color.Red.ToArgb(), bmp.GetPixel(0, 4).ToArgb());
        Assert.Equal(Color.Blue.ToArgb(), bmp.GetPixel(4, 4).ToArgb());
    }
}
