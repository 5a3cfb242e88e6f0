/*
 * Checks PageOps's combine, page-edit and page-label operations on small PDFs written into a
 * temporary directory that each test instance gets for itself. WritePdf saves one page per given
 * width at a fixed height of 500 points. Pages reads a result back as each page's media-box width
 * and rotation, so an output page's width shows which source page it came from. Tests chain calls,
 * feeding one operation's output file into the next, and Dispose deletes the directory with every
 * file written.
 */
using Evtavan.Plans.Core;
using PdfSharpCore.Pdf;
using PdfSharpCore.Pdf.IO;
using Xunit;

namespace Evtavan.Tests.Plans;

/// <summary>Page operations on PDFs written here; each page is told apart by its width (100, 200, ... points).</summary>
public sealed class PageOpsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("evtavan-pageops-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private string WritePdf(string name, params int[] widths)
    {
        var path = Path.Combine(_dir, name);
        using var doc = new PdfDocument();
        foreach (var w in widths)
        {
            var page = doc.AddPage();
            page.Width = w;
            page.Height = 500;
        }
        doc.Save(path);
        return path;
    }

    private static List<(double width, int rotate)> Pages(string path)
    {
        using var doc = PdfReader.Open(path, PdfDocumentOpenMode.Import);
        return doc.Pages.Cast<PdfPage>().Select(p => (p.MediaBox.Width, p.Rotate)).ToList();
    }

    [Fact]
    public async Task Combine_appends_every_page_and_maps_each_to_its_source()
    {
        var a = WritePdf("a.pdf", 100, 200);
        var b = WritePdf("b.pdf", 300, 400, 500);
        var outPath = Path.Combine(_dir, "combined.pdf");

        var (path, map, count) = await PageOps.CombineWithMappingAsync(new[] { a, b }, outPath);

        Assert.Equal(5, count);
        Assert.Equal(5, await PageOps.GetPageCountAsync(path));
        // Each entry pairs a source path with the zero-based page index inside that source, in
        // output order, so b's first page is the third output page.
        Assert.Equal(new[] { (a, 0), (a, 1), (b, 0), (b, 1), (b, 2) }, map);
        Assert.Equal(new double[] { 100, 200, 300, 400, 500 }, Pages(path).Select(p => p.width));
    }

    [Fact]
    public async Task Page_edits_reorder_drop_and_rotate_on_top_of_the_existing_rotation()
    {
        var src = WritePdf("src.pdf", 100, 200, 300);
        var rotated = Path.Combine(_dir, "rotated.pdf");
        await PageOps.RotatePageInFileAsync(src, 2, 90, rotated);     // page 3 already turned 90°
        var outPath = Path.Combine(_dir, "edited.pdf");

        // Rotation keys are source page indices, not output positions: source 2 goes 90 + 180 =
        // 270, and source 0 goes 0 - 90 = -90, read back as 270. Index 7 has no page and is
        // dropped, and source 1 (width 200) is left out because the order omits it.
        await PageOps.ApplyPageEditsAsync(rotated, new[] { 2, 0, 7 }, new Dictionary<int, int> { [2] = 180, [0] = -90 }, outPath);

        Assert.Equal(new[] { (300.0, 270), (100.0, 270) }, Pages(outPath));
    }

    [Fact]
    public async Task Page_labels_become_the_outline_replacing_the_old_one()
    {
        var src = WritePdf("labels.pdf", 100, 200, 300);
        var first = Path.Combine(_dir, "first.pdf");
        await PageOps.SetPageLabelsAsync(src, new Dictionary<int, string> { [1] = "old" }, first);
        var outPath = Path.Combine(_dir, "labelled.pdf");

        // The whitespace-only label for page 1 adds no outline entry, and the earlier "old" entry
        // is gone, so only pages 0 and 2 remain.
        await PageOps.SetPageLabelsAsync(first, new Dictionary<int, string> { [0] = "A-101", [1] = " ", [2] = "A-103" }, outPath);

        using var doc = PdfReader.Open(outPath, PdfDocumentOpenMode.Import);
        var outline = doc.Outlines.Select(o => (o.Title, doc.Pages.Cast<PdfPage>().ToList().IndexOf(o.DestinationPage)));
        Assert.Equal(new[] { ("A-101", 0), ("A-103", 2) }, outline);
    }
}
