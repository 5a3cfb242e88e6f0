using System.IO;
using System.Windows.Media.Imaging;

namespace Evtavan.Plans.Services;

/// <summary>Recent-project thumbnails, read from disk once per path.</summary>
public static class ThumbnailCache
{
    private static readonly Dictionary<string, BitmapImage> Cache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The image at path, or null when there is none (yet) or it can't be read.</summary>
    public static BitmapImage? Load(string? path)
    {
        // Existence is checked before the cache, so a deleted file returns null even when an image
        // is cached.
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
        if (Cache.TryGetValue(path, out var cached)) return cached;
        try
        {
            var img = new BitmapImage();
            img.BeginInit();
            img.CacheOption = BitmapCacheOption.OnLoad;   // don't hold the file open
            img.UriSource = new Uri(path);
            img.EndInit();
            // Frozen so the cached image can be shared across threads; failures are not cached, so
            // a later call retries.
            img.Freeze();
            Cache[path] = img;
            return img;
        }
        catch { return null; }
    }
}
