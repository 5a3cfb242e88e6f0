using PdfSharpCore.Pdf;
using PdfSharpCore.Pdf.IO;

namespace Evtavan.Plans.Core;

public static class PageOps
{
    /// <summary>
    /// Concatenate the pages of all source PDFs into a single output PDF, in sequence.
    /// Returns the output path and the resulting page count.
    /// </summary>
    public static async Task<(string outPath, int pageCount)> CombineAsync(
        IEnumerable<string> sourcePaths, string outPath)
    {
        var (path, _, count) = await CombineWithMappingAsync(sourcePaths, outPath);
        return (path, count);
    }

    /// <summary>
    /// Same as <see cref="CombineAsync"/> but also returns a mapping of output page index
    /// to (source path, original page index within that source).
    /// </summary>
    public static async Task<(string outPath, List<(string src, int pageIndex)> map, int pageCount)> CombineWithMappingAsync(
        IEnumerable<string> sourcePaths, string outPath)
    {
        return await Task.Run(() =>
        {
            using var dest = new PdfDocument();
            var map = new List<(string, int)>();
            foreach (var src in sourcePaths)
            {
                // Pages can only be added to another document from a source opened in Import mode.
                using var doc = PdfReader.Open(src, PdfDocumentOpenMode.Import);
                for (int i = 0; i < doc.PageCount; i++)
                {
                    dest.AddPage(doc.Pages[i], AnnotationCopyingType.ShallowCopy);
                    // Entries are added in the same order as the pages, so the list position
                    // equals the output page index.
                    map.Add((src, i));
                }
            }
            dest.Save(outPath);
            return (outPath, map, dest.PageCount);
        });
    }

    /// <summary>
    /// Apply a set of per-page edits to a source PDF and write the result to outPath.
    /// newOrder: list of ORIGINAL page indices, in the desired output order.
    /// rotationsByOriginalIndex: rotation delta (in degrees, 90-degree multiples) to apply
    /// on top of each ORIGINAL page's existing rotation.
    /// </summary>
    public static async Task ApplyPageEditsAsync(
        string sourcePath, IList<int> newOrder, IDictionary<int, int> rotationsByOriginalIndex, string outPath)
    {
        await Task.Run(() =>
        {
            using var src = PdfReader.Open(sourcePath, PdfDocumentOpenMode.Import);
            using var dest = new PdfDocument();
            foreach (var origIdx in newOrder)
            {
                // Out-of-range indices are skipped silently. Pages missing from newOrder are
                // dropped, and repeated indices produce duplicate pages.
                if (origIdx < 0 || origIdx >= src.PageCount) continue;
                var page = dest.AddPage(src.Pages[origIdx], AnnotationCopyingType.ShallowCopy);
                if (rotationsByOriginalIndex.TryGetValue(origIdx, out var delta))
                {
                    // Normalizes any delta, including negative ones, into 0..359 before adding.
                    // For example, -90 gives ((-90 % 360) + 360) % 360 = 270, and 450 gives 90.
                    var dRot = ((delta % 360) + 360) % 360;
                    // A page already at 270 turned by 180 ends at (270 + 180) % 360 = 90.
                    page.Rotate = (page.Rotate + dRot) % 360;
                }
            }
            dest.Save(outPath);
        });
    }

    /// <summary>
    /// Save a modified copy of the file with one page's rotation applied.
    /// pageIndex is the ZERO-BASED index in the source file. delta is a multiple of 90 degrees.
    /// </summary>
    public static async Task RotatePageInFileAsync(string sourcePath, int pageIndex, int delta, string outPath)
    {
        var count = await GetPageCountAsync(sourcePath);
        // This keeps every page in place. If pageIndex is out of range, no page matches and the
        // copy is unchanged.
        var order = Enumerable.Range(0, count).ToList();
        var rotations = new Dictionary<int, int> { [pageIndex] = delta };
        await ApplyPageEditsAsync(sourcePath, order, rotations, outPath);
    }

    /// <summary>Get the number of pages in a PDF.</summary>
    public static Task<int> GetPageCountAsync(string path) => Task.Run(() =>
    {
        using var doc = PdfReader.Open(path, PdfDocumentOpenMode.InformationOnly);
        return doc.PageCount;
    });

    /// <summary>
    /// Save a copy of the PDF at sourcePath with the given page-name labels applied as top-level
    /// bookmarks (entries in the PDF's Outlines tree). Existing bookmarks are removed first.
    /// Keys of labelsByPageIndex are zero-based page indices; missing or blank entries are skipped.
    /// </summary>
    public static async Task SetPageLabelsAsync(
        string sourcePath, IDictionary<int, string> labelsByPageIndex, string outPath)
    {
        await Task.Run(() =>
        {
            using var doc = PdfReader.Open(sourcePath, PdfDocumentOpenMode.Modify);
            // Clearing first means only the given labels remain as bookmarks.
            doc.Outlines.Clear();
            for (int i = 0; i < doc.PageCount; i++)
            {
                // Labels keyed beyond the page count are never read.
                if (labelsByPageIndex.TryGetValue(i, out var label) && !string.IsNullOrWhiteSpace(label))
                    doc.Outlines.Add(label, doc.Pages[i], true);
            }
            doc.Save(outPath);
        });
    }
}
