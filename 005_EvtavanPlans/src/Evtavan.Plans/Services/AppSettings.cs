using System.Windows;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Evtavan.Plans.Services;

/// <summary>User settings, persisted as JSON under the local application data folder.</summary>
public class AppSettings
{
    /// <summary>
    /// NaN marks a value never captured; ApplyTo skips NaN, so a first run keeps the window's own
    /// default placement and size.
    /// </summary>
    public double WindowX { get; set; } = double.NaN;
    public double WindowY { get; set; } = double.NaN;
    public double WindowWidth { get; set; } = double.NaN;
    public double WindowHeight { get; set; } = double.NaN;
    /// <summary>
    /// Paired with CaptureFrom: while this is true the four bounds keep the last normal-state
    /// values, so un-maximizing returns to them.
    /// </summary>
    public bool WindowMaximized { get; set; }

    public string DefaultUnit { get; set; } = "ft";
    public string LastMarkupColor { get; set; } = "#DC2626";
    public double LastMarkupThickness { get; set; } = 4.0;

    public List<string> RecentFiles { get; set; } = new();
    public List<string> RecentFolders { get; set; } = new();

    // Recent projects with metadata (display name, sheet count, thumbnail, pin).
    public List<RecentProjectEntry> Recents { get; set; } = new();

    public List<string> LibraryFolders { get; set; } = new();

    // Global library of named rates/prices the user keeps across projects.
    public List<RateEntry> RatesLibrary { get; set; } = new();

    // Category names the user has pinned. Priority is positional — index 0 is
    // the highest priority. Cap at 5.
    public List<string> PinnedRateCategories { get; set; } = new();
    /// <summary>
    /// A const is never serialized, so this cap is not read from or written to the settings file.
    /// </summary>
    [JsonIgnore]
    public const int MaxPinnedCategories = 5;

    public string DismissedUpdateVersion { get; set; } = "";

    /// <summary>Overlay visibility — whether each canvas overlay is shown.
    /// Defaults all ON.</summary>
    public bool ShowThumbnailPanel { get; set; } = true;
    public bool ShowSidePanel { get; set; } = true;
    public bool ShowBookmarkPanel { get; set; } = true;
    public bool ShowPageNavOverlay { get; set; } = true;
    public bool ShowSelectionOverlay { get; set; } = true;
    public bool ShowScaleOverlay { get; set; } = true;

    /// <summary>Filmstrip thumbnail style: true = the drawing area cropped to a
    /// markup-focused frame; false = the whole page fit. Default: false.</summary>
    public bool ThumbnailMarkupOnly { get; set; }

    /// <summary>Markup spreadsheet category expanders — persists which categories
    /// are collapsed across sessions. Defaults all expanded.</summary>
    public bool MarkupCategoryLinearExpanded { get; set; } = true;
    public bool MarkupCategoryAreaExpanded { get; set; } = true;
    public bool MarkupCategoryCountExpanded { get; set; } = true;
    public bool MarkupCategoryMarkupExpanded { get; set; } = true;

    /// <summary>Crash-recovery pointer. Set to the autosave path when an autosave
    /// has been written; cleared on a successful manual Save / Save As.</summary>
    public string PendingAutosavePath { get; set; } = "";

    /// <summary>
    /// Excluded from JSON and only assigned in Load, so a file cannot redirect where settings are
    /// written.
    /// </summary>
    [JsonIgnore]
    public string SettingsPath { get; private set; } = "";

    /// <summary>
    /// Reads settings.json, falling back to defaults when it is missing, unreadable or malformed.
    /// Only instances from Load get a SettingsPath, so only they can Save.
    /// </summary>
    public static AppSettings Load()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evtavan", "Plans");
        // This runs outside the try, so a failure to create the folder reaches the caller instead
        // of falling back to defaults.
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, "settings.json");
        try
        {
            if (File.Exists(path))
            {
                // A file holding the JSON literal null gives a null result, which is replaced with
                // defaults here.
                var loaded = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path)) ?? new AppSettings();
                loaded.SettingsPath = path;
                return loaded;
            }
        }
        catch { }
        return new AppSettings { SettingsPath = path };
    }

    /// <summary>
    /// Any write or serialization error is swallowed, so callers never learn whether the save
    /// happened.
    /// </summary>
    public void Save()
    {
        if (string.IsNullOrEmpty(SettingsPath)) return;
        try
        {
            var json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(SettingsPath, json);
        }
        catch { }
    }

    public void ApplyTo(Window w)
    {
        if (!double.IsNaN(WindowX) && !double.IsNaN(WindowY)) { w.Left = WindowX; w.Top = WindowY; }
        // Sizes of 400×300 or less are ignored, so a tiny saved window cannot be restored.
        if (!double.IsNaN(WindowWidth) && !double.IsNaN(WindowHeight) && WindowWidth > 400 && WindowHeight > 300)
        { w.Width = WindowWidth; w.Height = WindowHeight; }
        if (WindowMaximized) w.WindowState = WindowState.Maximized;
    }

    public void CaptureFrom(Window w)
    {
        // The bounds below are captured only when not maximized. Otherwise the maximized screen
        // size would overwrite the restore bounds.
        WindowMaximized = w.WindowState == WindowState.Maximized;
        if (!WindowMaximized)
        {
            WindowX = w.Left;
            WindowY = w.Top;
            WindowWidth = w.ActualWidth;
            WindowHeight = w.ActualHeight;
        }
    }

    /// <summary>Move a path to the top of RecentFiles, keeping at most 12.</summary>
    public void AddRecentFile(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        // Duplicates are matched case-insensitively. The re-inserted entry takes the casing of the
        // new path.
        RecentFiles.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        RecentFiles.Insert(0, path);
        while (RecentFiles.Count > 12) RecentFiles.RemoveAt(RecentFiles.Count - 1);
    }

    public void AddRecentFolder(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        RecentFolders.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        RecentFolders.Insert(0, path);
        while (RecentFolders.Count > 8) RecentFolders.RemoveAt(RecentFolders.Count - 1);
    }

    /// <summary>Promote a path to the top of Recents and bump its LastOpenedUtc.
    /// The existing thumbnail is kept when thumbPath is null. Pinned state is
    /// preserved.</summary>
    public void TouchRecent(string path, int sheetCount = 0, string thumbPath = null)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        // The old entry is looked up before removal so its pin and thumbnail carry over.
        // SheetCount does not: the default of 0 replaces the stored count.
        var existing = Recents.Find(e => string.Equals(e.Path, path, StringComparison.OrdinalIgnoreCase));
        bool priorPin = existing?.Pinned ?? false;
        if (existing != null) Recents.Remove(existing);
        Recents.Insert(0, new RecentProjectEntry
        {
            Path = path,
            DisplayName = Path.GetFileNameWithoutExtension(path),
            SheetCount = sheetCount,
            ThumbnailPath = thumbPath ?? existing?.ThumbnailPath,
            Pinned = priorPin,
            LastOpenedUtc = DateTime.UtcNow
        });
        // Trimming runs after the insert, so the list may briefly hold one entry over the cap.
        TrimRecents();
    }

    /// <summary>Toggle the pinned flag on a recent. No path is added to Recents;
    /// if the path isn't there, this is a no-op.</summary>
    public void TogglePin(string path)
    {
        var entry = Recents.Find(e => string.Equals(e.Path, path, StringComparison.OrdinalIgnoreCase));
        if (entry is null) return;
        entry.Pinned = !entry.Pinned;
    }

    private void TrimRecents()
    {
        // Cap at 20 by dropping the oldest unpinned entries. Pinned always stay.
        if (Recents.Count <= 20) return;
        // Scans from the oldest end. If every other entry is pinned, even the entry just inserted
        // at index 0 can be dropped. If all entries are pinned, the list stays above 20.
        for (int i = Recents.Count - 1; i >= 0 && Recents.Count > 20; i--)
            if (!Recents[i].Pinned) Recents.RemoveAt(i);
    }

    public bool AddLibraryFolder(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        // Returns false for a blank or already-listed path, compared case-insensitively. Insertion
        // order is kept.
        if (LibraryFolders.Exists(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase))) return false;
        LibraryFolders.Add(path);
        return true;
    }

    public void RemoveLibraryFolder(string path)
    {
        LibraryFolders.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
    }

    // --- Rates library ---

    /// <summary>Find a rate by name (case-insensitive). Returns null if not found.</summary>
    public RateEntry FindRate(string description)
    {
        if (string.IsNullOrWhiteSpace(description)) return null;
        if (RatesLibrary.Count == 0) return null;
        // Built the same way in SaveRate and DeleteRate, e.g. "  Drywall " → "drywall", so all
        // three match the same entry.
        var key = description.Trim().ToLowerInvariant();
        return RatesLibrary.Find(r => r.LookupKey == key);
    }

    /// <summary>Insert a new rate or update an existing one by name.
    /// A null category or notes leaves the existing value untouched.</summary>
    public void SaveRate(string name, string unit, double rate, string category = null, string notes = null)
    {
        if (string.IsNullOrWhiteSpace(name)) return;
        var trimmed = name.Trim();
        var key = trimmed.ToLowerInvariant();
        // An update keeps the entry's position in the list. Unit is always overwritten, with null
        // stored as "", unlike category and notes.
        var existing = RatesLibrary.Find(r => r.LookupKey == key);
        if (existing is not null)
        {
            existing.Name = trimmed;     // refresh display casing
            existing.Unit = unit ?? "";
            existing.Rate = rate;
            if (category is not null) existing.Category = category.Trim();
            if (notes is not null) existing.Notes = notes.Trim();
        }
        else
            RatesLibrary.Add(new RateEntry
            {
                Name = trimmed,
                Unit = unit ?? "",
                Rate = rate,
                Category = (category ?? "").Trim(),
                Notes = (notes ?? "").Trim()
            });
    }

    public void DeleteRate(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return;
        var key = name.Trim().ToLowerInvariant();
        RatesLibrary.RemoveAll(r => r.LookupKey == key);
    }

    // --- Pinned rate categories ---

    /// <summary>Whether a category is currently pinned (case-insensitive).</summary>
    public bool IsCategoryPinned(string category)
    {
        if (string.IsNullOrWhiteSpace(category)) return false;
        EnsurePinnedList();
        var key = category.Trim();
        return PinnedRateCategories.Exists(c => string.Equals(c, key, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>1-based priority position of a pinned category (1 = highest).
    /// 0 means the category is not pinned.</summary>
    public int PinPriorityOf(string category)
    {
        if (string.IsNullOrWhiteSpace(category)) return 0;
        EnsurePinnedList();
        var key = category.Trim();
        for (int i = 0; i < PinnedRateCategories.Count; i++)
            if (string.Equals(PinnedRateCategories[i], key, StringComparison.OrdinalIgnoreCase))
                return i + 1;
        return 0;
    }

    /// <summary>Pin a category at the bottom priority slot. Returns false when
    /// already pinned or the cap (MaxPinnedCategories) is reached.</summary>
    public bool PinCategory(string category)
    {
        if (string.IsNullOrWhiteSpace(category)) return false;
        EnsurePinnedList();
        var key = category.Trim();
        // The duplicate check comes before the cap, so re-pinning at a full list also returns
        // false.
        if (IsCategoryPinned(key)) return false;
        if (PinnedRateCategories.Count >= MaxPinnedCategories) return false;
        PinnedRateCategories.Add(key);
        return true;
    }

    /// <summary>Remove a category from the pinned list. Remaining entries shift up.</summary>
    public bool UnpinCategory(string category)
    {
        if (string.IsNullOrWhiteSpace(category)) return false;
        EnsurePinnedList();
        var key = category.Trim();
        // Removes every case-insensitive match, so stray duplicates from an edited file go too.
        return PinnedRateCategories.RemoveAll(c => string.Equals(c, key, StringComparison.OrdinalIgnoreCase)) > 0;
    }

    private void EnsurePinnedList()
    {
        // A JSON null for this property would replace the initialized list, so pin methods call
        // this before touching it.
        PinnedRateCategories ??= new List<string>();
    }
}

/// <summary>Recent-project entry with display metadata.</summary>
public class RecentProjectEntry
{
    public string Path { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public DateTime LastOpenedUtc { get; set; } = DateTime.UtcNow;
    public int SheetCount { get; set; }
    public string ThumbnailPath { get; set; }       // nullable until first render
    public bool Pinned { get; set; }
}
