using System.Windows.Media.Imaging;
using Evtavan.Plans.Services;

namespace Evtavan.Plans.ViewModels;

// Bridges a RecentProjectEntry from AppSettings into something a recent-project
// card can bind to (display-name, subtitle line, thumbnail bitmap, pinned state).
public sealed class RecentCard
{
    private readonly RecentProjectEntry _entry;

    /// <summary>
    /// Reads through to the shared entry, so later pin toggles show on the next read. The card
    /// raises no change notices, though.
    /// </summary>
    public RecentCard(RecentProjectEntry entry) { _entry = entry; }

    public string Path        => _entry.Path;
    public string DisplayName => _entry.DisplayName;
    public bool   Pinned      => _entry.Pinned;

    // "12 sheets · 2 hours ago" — joined when both are known, else just the
    // relative time so the line never reads "0 sheets · …".
    public string Subtitle
    {
        get
        {
            string sheets = _entry.SheetCount > 0
                ? $"{_entry.SheetCount} sheet{(_entry.SheetCount == 1 ? "" : "s")}"
                : null;
            string rel = _entry.LastOpenedUtc == DateTime.MinValue ? "Not opened yet"
                : RelativeTime(_entry.LastOpenedUtc);
            return sheets is null ? rel : sheets + " · " + rel;
        }
    }

    /// <summary>The cached thumbnail, or null when there isn't one yet.</summary>
    public BitmapImage ThumbnailImage => ThumbnailCache.Load(_entry.ThumbnailPath);

    /// <summary>Whether to show the thumbnail, or fall back to the placeholder.</summary>
    public bool HasThumbnail => ThumbnailImage is not null;

    public string PinMenuText => _entry.Pinned ? "Unpin" : "Pin to top";

    // Short phrasing for "how long since you opened it".
    private static string RelativeTime(DateTime utc)
    {
        // A time in the future gives a negative span and reads "Just now".
        TimeSpan d = DateTime.UtcNow - utc;
        if (d.TotalSeconds < 60)        return "Just now";
        if (d.TotalMinutes < 60)        return $"{(int)d.TotalMinutes} min ago";
        if (d.TotalHours   < 24)        return $"{(int)d.TotalHours} hr ago";
        // Any span from 24 to under 48 hours reads "Yesterday", e.g. 36 hours.
        if (d.TotalDays    < 2)         return "Yesterday";
        if (d.TotalDays    < 30)        return $"{(int)d.TotalDays} days ago";
        // Months are counted as 30 days, truncated: 75 days gives "2 months ago".
        if (d.TotalDays    < 365)       return $"{(int)(d.TotalDays / 30)} months ago";
        return $"{(int)(d.TotalDays / 365)} years ago";
    }
}
