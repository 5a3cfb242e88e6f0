namespace LordeNix;

/// <summary>
/// State of the running instance shared between views (imported with
/// <c>using static</c>): the labor rate set last loaded and the accent tokens
/// of the Default region.
/// </summary>
public static class BidInstance
{
    public static readonly BidManager Bidmgr = new();

    public static readonly Color Bronze      = Color.FromArgb(176, 122, 62);
    public static readonly Font  HeadingFont = new Font("Segoe UI Semibold", 11f, FontStyle.Regular);
}

/// <summary>The labor class whose rates are loaded: rate items in order and the cells by (region, item).</summary>
public sealed class BidManager
{
    public List<string> RateItems { get; set; } = new();
    public System.Collections.IDictionary? ClassCells { get; set; }
}
