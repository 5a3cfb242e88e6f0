/*
 * Persists a SheetSet's pages, calibrations, bookmarks, markups and cost worksheet in one of two
 * forms: a plain JSON file beside the PDF, or a ZIP bundle holding that JSON plus a copy of the
 * PDF. Saving turns the document into a SidecarDto through BuildDto, serializes it with one shared
 * options object, and writes a .tmp file that then replaces the target. Loading yields a
 * SidecarDto, or a BundleLoadResult with an extracted temp PDF, and Apply must then copy it onto a
 * SheetSet whose pages already exist. Custom converters store colors as hex strings and points as
 * two-number arrays.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Media;
using Evtavan.Plans.Models;

namespace Evtavan.Plans.Services;

/// <summary>Saves/loads the markup document to/from a .versoplans sidecar next to the PDF.</summary>
public static class MarkupPersistence
{
    /// <summary>
    /// BuildDto stamps every saved file with this value, and Apply compares a loaded file's version
    /// against it to decide whether to run the legacy cost mapping.
    /// </summary>
    public const int CurrentSchemaVersion = 2;
    public const int LegacySidecarSchemaVersion = 1;

    /// <summary>
    /// Save and load both look up the bundle's entries by these two names, so renaming either makes
    /// bundles written earlier unreadable.
    /// </summary>
    const string EntryProjectJson = "project.json";
    const string EntrySourcePdf = "source.pdf";

    /// <summary>
    /// Built once on first use and shared by every serialize and deserialize call here.
    /// WhenWritingDefault omits zero numbers, false flags and null objects such as a missing
    /// Worksheet, so a GlobalMarginPercent of 0 or Done = false does not appear in the JSON.
    /// </summary>
    static readonly Lazy<JsonSerializerOptions> Options = new(() => new JsonSerializerOptions
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault,
        // Forward-compat: extra JSON members from a newer Evtavan.Plans (e.g. new markup or page fields)
        // are skipped instead of failing deserialization.
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip,
        Converters =
        {
            new ColorJsonConverter(),
            new NullableColorJsonConverter(),
            new PointJsonConverter()
        }
    });

    /// <summary>
    /// Only the extension changes, so "C:\plans\A.pdf" maps to "C:\plans\A.versoplans" in the same
    /// folder.
    /// </summary>
    public static string GetSidecarPath(string pdfPath) => Path.ChangeExtension(pdfPath, ".versoplans");

    /// <summary>Suggested project path when saving an unsaved document (Save As).</summary>
    public static string SuggestProjectPath(string pdfPath) => Path.ChangeExtension(pdfPath, ".versoplans");

    /// <summary>
    /// Writes a <c>.versoplans</c> bundle (ZIP): deflate metadata (<c>project.json</c>) and
    /// store the PDF (<c>source.pdf</c>) for reliable random access on load.
    /// </summary>
    public static async Task<string> SaveBundleAsync(SheetSet doc, string outBundlePath, string sourcePdfPath)
    {
        // Both checks run before anything is written, so a missing source leaves any existing
        // bundle untouched.
        if (string.IsNullOrEmpty(sourcePdfPath))
            throw new InvalidOperationException("Cannot save bundle: no source PDF path.");
        if (!File.Exists(sourcePdfPath))
            throw new FileNotFoundException("Source PDF is missing on disk.", sourcePdfPath);

        var dto = BuildDto(doc);
        var jsonBytes = JsonSerializer.SerializeToUtf8Bytes(dto, Options.Value);
        // The whole PDF is held in memory before the archive is opened, so the file read is
        // finished before any writing starts.
        var pdfBytes = await File.ReadAllBytesAsync(sourcePdfPath).ConfigureAwait(true);
        var tmpPath = outBundlePath + ".tmp";
        await Task.Run(() =>
        {
            // A leftover .tmp from an earlier failed save is removed first, because File.Create on
            // the same path would otherwise overwrite it anyway and a stale file must not be moved
            // into place.
            if (File.Exists(tmpPath)) File.Delete(tmpPath);
            using (var fs = File.Create(tmpPath))
            using (var zip = new System.IO.Compression.ZipArchive(fs, System.IO.Compression.ZipArchiveMode.Create, leaveOpen: false))
            {
                // The JSON is compressed, while the PDF is stored uncompressed so its bytes can be
                // read directly on load.
                var jsonEntry = zip.CreateEntry(EntryProjectJson, System.IO.Compression.CompressionLevel.Optimal);
                using (var es = jsonEntry.Open())
                    es.Write(jsonBytes, 0, jsonBytes.Length);

                var pdfEntry = zip.CreateEntry(EntrySourcePdf, System.IO.Compression.CompressionLevel.NoCompression);
                using (var es = pdfEntry.Open())
                    es.Write(pdfBytes, 0, pdfBytes.Length);
            }
            // The using blocks have closed the archive by this point, which is when ZipArchive
            // writes its central directory. File.Move throws if the destination exists, so the old
            // bundle is deleted just before the finished temp file takes its name.
            if (File.Exists(outBundlePath)) File.Delete(outBundlePath);
            File.Move(tmpPath, outBundlePath);
        }).ConfigureAwait(true);

        return outBundlePath;
    }

    /// <summary>
    /// Returns null if either entry is missing, if the JSON deserializes to null, or if any
    /// exception is thrown while opening, parsing or extracting.
    /// </summary>
    public static async Task<BundleLoadResult?> TryLoadBundleAsync(string bundlePath)
    {
        return await Task.Run(() =>
        {
            try
            {
                using var fs = File.OpenRead(bundlePath);
                using var zip = new System.IO.Compression.ZipArchive(fs, System.IO.Compression.ZipArchiveMode.Read);
                var jsonEntry = zip.GetEntry(EntryProjectJson);
                var pdfEntry = zip.GetEntry(EntrySourcePdf);
                if (jsonEntry == null || pdfEntry == null) return null;

                SidecarDto? dto;
                using (var js = jsonEntry.Open())
                    dto = JsonSerializer.Deserialize<SidecarDto>(js, Options.Value);
                if (dto == null) return null;

                // Extract PDF to a fresh temp file named after the bundle.
                var tempPdf = Path.Combine(Path.GetTempPath(),
                    $"EvtavanPlans_bundle_{Path.GetFileNameWithoutExtension(bundlePath)}_{System.Guid.NewGuid():N}.pdf");
                using (var ps = pdfEntry.Open())
                using (var outFs = File.Create(tempPdf))
                    ps.CopyTo(outFs);

                return new BundleLoadResult { ExtractedPdfPath = tempPdf, Data = dto };
            }
            catch { return null; }
        }).ConfigureAwait(true);
    }

    /// <summary>
    /// Reads up to four bytes and returns true only when exactly four were read and they match the
    /// header checked on the next line. Unreadable or missing files return false instead of
    /// throwing.
    /// </summary>
    public static async Task<bool> IsBundleAsync(string path)
    {
        try
        {
            await using var fs = File.OpenRead(path);
            var magic = new byte[4];
            var n = await fs.ReadAsync(magic.AsMemory(0, 4)).ConfigureAwait(false);
            return n == 4 && magic[0] == 0x50 && magic[1] == 0x4B && magic[2] == 0x03 && magic[3] == 0x04;
        }
        catch { return false; }
    }

    /// <summary>
    /// Writes plain JSON beside doc.SourcePath rather than a bundle. The await using block disposes
    /// the stream, flushing the serialized data, before the temp file replaces the old sidecar.
    /// </summary>
    public static async Task<string> SaveAsync(SheetSet doc)
    {
        if (string.IsNullOrEmpty(doc.SourcePath))
            throw new InvalidOperationException("Cannot save sidecar: document has no source path.");

        var dto = BuildDto(doc);
        var path = GetSidecarPath(doc.SourcePath);
        var tmp = path + ".tmp";
        await Task.Run(async () =>
        {
            await using (var fs = File.Create(tmp))
                await JsonSerializer.SerializeAsync(fs, dto, Options.Value).ConfigureAwait(false);
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }).ConfigureAwait(true);

        return path;
    }

    /// <summary>
    /// Returns null when no sidecar exists, when the file is a ZIP bundle, or when it cannot be
    /// read or parsed.
    /// </summary>
    public static async Task<SidecarDto?> TryLoadAsync(string pdfPath)
    {
        var path = GetSidecarPath(pdfPath);
        if (!File.Exists(path)) return null;
        // If this ".versoplans" file is itself a ZIP bundle, refuse to parse it as JSON sidecar.
        if (await IsBundleAsync(path).ConfigureAwait(true)) return null;
        return await Task.Run(async () =>
        {
            try
            {
                await using var fs = File.OpenRead(path);
                return await JsonSerializer.DeserializeAsync<SidecarDto>(fs, Options.Value).ConfigureAwait(false);
            }
            catch { return null; }
        }).ConfigureAwait(true);
    }

    /// <summary>
    /// Merges a loaded DTO into an existing document. Calibrations, bookmarks and markups are
    /// appended to whatever doc already holds, while the worksheet's sections, rows and both cost
    /// lists are cleared and rebuilt.
    /// </summary>
    public static void Apply(SidecarDto dto, SheetSet doc)
    {
        if (dto.Pages != null)
        {
            foreach (var pd in dto.Pages)
            {
                // Page entries are matched by Index, not by list order. An index outside the
                // document's current page range is skipped, so a sidecar from a PDF with more
                // pages loses only the extra entries.
                if (pd.Index < 0 || pd.Index >= doc.Pages.Count) continue;
                var p = doc.Pages[pd.Index];
                // Empty plan numbers and titles keep the page's current values, but RotationOffset
                // is always overwritten, including with 0.
                if (!string.IsNullOrEmpty(pd.PlanNumber)) p.PlanNumber = pd.PlanNumber;
                if (!string.IsNullOrEmpty(pd.Title)) p.Title = pd.Title;
                p.RotationOffset = pd.RotationOffset;
            }
        }

        if (dto.Calibrations != null)
            foreach (var c in dto.Calibrations)
                doc.Calibrations.Add(c);

        if (dto.Bookmarks != null)
            foreach (var b in dto.Bookmarks)
                doc.Bookmarks.Add(b);

        if (dto.Worksheet != null)
        {
            var ws = doc.Worksheet;
            ws.GlobalMarginPercent = dto.Worksheet.GlobalMarginPercent;
            ws.Sections.Clear();
            foreach (var sec in dto.Worksheet.Sections ?? new List<WorksheetSectionDto>())
                ws.Sections.Add(new WorksheetSection { Id = sec.Id, Name = sec.Name });
            ws.Rows.Clear();
            foreach (var r in dto.Worksheet.Rows ?? new List<WorksheetRowDto>())
            {
                // Only the exact string "EA" is lowered to "ea". Other spellings such as "Ea" pass
                // through unchanged.
                ws.Rows.Add(new WorksheetRow
                {
                    LabelKey = r.LabelKey, Description = r.Description, SectionId = r.SectionId,
                    Unit = r.Unit == "EA" ? "ea" : r.Unit,
                    Rate = r.Rate, Done = r.Done,
                    LibraryEntryName = r.LibraryEntryName, Tag = r.Tag,
                });
            }
            ws.AdditionalCosts.Clear();
            ws.IndirectCosts.Clear();
            // The legacy path needs three things: a version below 2, no additional costs, and at
            // least one indirect cost. For example, a version 1 file with two indirectCosts and no
            // additionalCosts puts both into AdditionalCosts and leaves IndirectCosts empty. A
            // file without a "version" member keeps the DTO default of 2, so it never takes this
            // path.
            var legacyOnly = dto.Version < CurrentSchemaVersion
                && dto.Worksheet.AdditionalCosts is not { Count: > 0 }
                && dto.Worksheet.IndirectCosts is { Count: > 0 };
            var addSrc = legacyOnly
                ? dto.Worksheet.IndirectCosts
                : dto.Worksheet.AdditionalCosts ?? new List<IndirectCostDto>();
            foreach (var c in addSrc)
            {
                // A type string that is missing or does not name an IndirectCostType falls back to
                // Percentage, and a missing Id gets a new 32-character GUID, so every loaded cost
                // has a usable type and id.
                if (!Enum.TryParse(c.Type, ignoreCase: true, out Models.IndirectCostType ct))
                    ct = Models.IndirectCostType.Percentage;
                ws.AdditionalCosts.Add(new IndirectCost
                {
                    Id = string.IsNullOrEmpty(c.Id) ? System.Guid.NewGuid().ToString("N") : c.Id,
                    Name = c.Name ?? "", Type = ct, Value = c.Value,
                });
            }
            // In the non-legacy case each JSON list fills its own worksheet list, so a version 2
            // file with both lists restores both unchanged.
            if (!legacyOnly)
            {
                foreach (var c in dto.Worksheet.IndirectCosts ?? new List<IndirectCostDto>())
                {
                    if (!Enum.TryParse(c.Type, ignoreCase: true, out Models.IndirectCostType ct))
                        ct = Models.IndirectCostType.Percentage;
                    ws.IndirectCosts.Add(new IndirectCost
                    {
                        Id = string.IsNullOrEmpty(c.Id) ? System.Guid.NewGuid().ToString("N") : c.Id,
                        Name = c.Name ?? "", Type = ct, Value = c.Value,
                    });
                }
            }
        }

        if (dto.Markups != null)
            foreach (var m in dto.Markups)
                doc.Markups.Add(m);
    }

    /// <summary>
    /// Pages, worksheet rows, sections and costs are copied into DTOs, but calibrations, markups
    /// and bookmarks are serialized as the model objects themselves, placed into new lists.
    /// </summary>
    static SidecarDto BuildDto(SheetSet doc) => new()
    {
        Version = CurrentSchemaVersion,
        CreatedBy = $"Evtavan.Plans {typeof(MarkupPersistence).Assembly.GetName().Version}",
        SavedAt = System.DateTime.UtcNow,
        Pages = doc.Pages.Select(p => new PageDto
        {
            Index = p.Index,
            PlanNumber = p.PlanNumber,
            Title = p.Title,
            RotationOffset = p.RotationOffset,
        }).ToList(),
        Calibrations = doc.Calibrations.ToList(),
        Markups = doc.Markups.ToList(),
        Bookmarks = doc.Bookmarks.ToList(),
        Worksheet = new WorksheetDto
        {
            Rows = doc.Worksheet.Rows.Select(r => new WorksheetRowDto
            {
                LabelKey = r.LabelKey, Description = r.Description, SectionId = r.SectionId,
                Unit = r.Unit, Rate = r.Rate, Done = r.Done,
                LibraryEntryName = r.LibraryEntryName, Tag = r.Tag,
            }).ToList(),
            Sections = doc.Worksheet.Sections.Select(s => new WorksheetSectionDto { Id = s.Id, Name = s.Name }).ToList(),
            AdditionalCosts = doc.Worksheet.AdditionalCosts.Select(c => new IndirectCostDto
            { Id = c.Id, Name = c.Name, Type = c.Type.ToString(), Value = c.Value }).ToList(),
            IndirectCosts = doc.Worksheet.IndirectCosts.Select(c => new IndirectCostDto
            { Id = c.Id, Name = c.Name, Type = c.Type.ToString(), Value = c.Value }).ToList(),
            GlobalMarginPercent = doc.Worksheet.GlobalMarginPercent,
        },
    };
}

/// <summary>
/// ExtractedPdfPath names the temp copy written by TryLoadBundleAsync, and the PDF should be opened
/// from there rather than from the bundle.
/// </summary>
public sealed class BundleLoadResult
{
    public string ExtractedPdfPath { get; set; } = "";
    public SidecarDto Data { get; set; } = new();
}

public class SidecarDto
{
    /// <summary>
    /// Starts at the current version, so JSON that omits "version" is read as version 2.
    /// </summary>
    public int Version { get; set; } = MarkupPersistence.CurrentSchemaVersion;
    public string CreatedBy { get; set; } = "";
    public System.DateTime SavedAt { get; set; }
    public List<PageDto> Pages { get; set; } = new();
    public List<Calibration> Calibrations { get; set; } = new();
    public List<Markup> Markups { get; set; } = new();
    public List<Evtavan.Plans.Models.Bookmark> Bookmarks { get; set; } = new();
    /// <summary>
    /// Null when the JSON has no worksheet object, in which case Apply leaves the document's
    /// worksheet unchanged.
    /// </summary>
    public WorksheetDto? Worksheet { get; set; }
}

public class WorksheetDto
{
    public List<WorksheetRowDto> Rows { get; set; } = new();
    public List<WorksheetSectionDto> Sections { get; set; } = new();
    /// <summary>New name. Also read from <c>indirectCosts</c> for old files.</summary>
    public List<IndirectCostDto> AdditionalCosts { get; set; } = new();
    /// <summary>Legacy name; copied into an active list if <see cref="AdditionalCosts"/> is empty.</summary>
    public List<IndirectCostDto> IndirectCosts { get; set; } = new();
    public double GlobalMarginPercent { get; set; }
}
public class WorksheetRowDto
{
    public string LabelKey { get; set; } = "";
    public string Description { get; set; } = "";
    public string SectionId { get; set; } = "";
    public string Unit { get; set; } = "";
    public double Rate { get; set; }
    public bool Done { get; set; }
    public string LibraryEntryName { get; set; } = "";
    public string Tag { get; set; } = "";
}

public class WorksheetSectionDto
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
}

public class IndirectCostDto
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// Holds an IndirectCostType name as text. Apply parses it case-insensitively and falls back to
    /// Percentage.
    /// </summary>
    public string Type { get; set; } = "Percentage";
    public double Value { get; set; }
}

public class PageDto
{
    /// <summary>
    /// Zero-based position that Apply uses to find the target page.
    /// </summary>
    public int Index { get; set; }
    public int RotationOffset { get; set; }
    public string PlanNumber { get; set; } = "";
    public string Title { get; set; } = "";
}

// --- System.Text.Json converters --------------------------------------------

public class ColorJsonConverter : JsonConverter<Color>
{
    public override Color Read(ref Utf8JsonReader reader, System.Type typeToConvert, JsonSerializerOptions options)
    {
        var s = reader.GetString();
        // A null or empty string, or any text ColorConverter cannot parse, loads as black instead
        // of failing the whole file.
        if (string.IsNullOrEmpty(s)) return Colors.Black;
        try { return (Color)ColorConverter.ConvertFromString(s); }
        catch { return Colors.Black; }
    }

    public override void Write(Utf8JsonWriter writer, Color value, JsonSerializerOptions options)
    {
        // Alpha is not written, so Color.FromArgb(128, 255, 128, 0) is saved as "#FF8000" and
        // reloads fully opaque.
        writer.WriteStringValue($"#{value.R:X2}{value.G:X2}{value.B:X2}");
    }
}

public class NullableColorJsonConverter : JsonConverter<Color?>
{
    public override Color? Read(ref Utf8JsonReader reader, System.Type typeToConvert, JsonSerializerOptions options)
    {
        // Null tokens, empty strings and unparseable text all load as null.
        if (reader.TokenType == JsonTokenType.Null) return null;
        var s = reader.GetString();
        if (string.IsNullOrEmpty(s)) return null;
        try { return (Color)ColorConverter.ConvertFromString(s); }
        catch { return null; }
    }

    public override void Write(Utf8JsonWriter writer, Color? value, JsonSerializerOptions options)
    {
        // Null is written as JSON null, and any color as "#RRGGBB" without alpha.
        if (value is null) { writer.WriteNullValue(); return; }
        var c = value.Value;
        writer.WriteStringValue($"#{c.R:X2}{c.G:X2}{c.B:X2}");
    }
}

public class PointJsonConverter : JsonConverter<Point>
{
    public override Point Read(ref Utf8JsonReader reader, System.Type typeToConvert, JsonSerializerOptions options)
    {
        // Format: [x, y].
        if (reader.TokenType != JsonTokenType.StartArray)
            throw new JsonException("Expected [x, y] array for Point.");
        // Each Read moves to the next token. For [12.5, 40] the calls land on 12.5, then 40, then
        // the closing bracket, leaving the reader on EndArray as the serializer expects after a
        // converter returns.
        reader.Read();
        var x = reader.GetDouble();
        reader.Read();
        var y = reader.GetDouble();
        reader.Read(); // Should be EndArray
        // A third element such as [1, 2, 3] stops here with a JsonException. A single element such
        // as [1] fails earlier, because GetDouble cannot read the closing bracket.
        if (reader.TokenType != JsonTokenType.EndArray)
            throw new JsonException("Point array has more than two values.");
        return new Point(x, y);
    }

    public override void Write(Utf8JsonWriter writer, Point value, JsonSerializerOptions options)
    {
        // Writes the point as a compact array, so Point(12.5, 40) becomes [12.5,40], the shape
        // Read accepts.
        writer.WriteStartArray();
        writer.WriteNumberValue(value.X);
        writer.WriteNumberValue(value.Y);
        writer.WriteEndArray();
    }
}
