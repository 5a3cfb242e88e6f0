/*
 * Builds one-page PDFs from raw content-stream operators and checks that PdfTextExtractor.Extract
 * returns the shown strings of the chosen page in stream order, and nothing for an index outside
 * the file.
 */
using System.Text;
using Evtavan.Plans.Core;
using PdfSharpCore.Pdf;
using PdfSharpCore.Pdf.Advanced;
using Xunit;

namespace Evtavan.Tests.Plans;

public sealed class PdfTextExtractorTests
{
    /// <summary>A one-page PDF whose content stream is the given operators.</summary>
    private static byte[] Pdf(string content)
    {
        using var doc = new PdfDocument();
        var page = doc.AddPage();
        page.Contents.AppendContent().CreateStream(Encoding.ASCII.GetBytes(content));
        using var ms = new MemoryStream();
        doc.Save(ms, false);
        return ms.ToArray();
    }

    [Fact]
    public void Extract_returns_the_strings_of_every_text_operator_in_content_order()
    {
        // The TJ array's -250 number is dropped and its two strings joined, the " operator's two
        // leading numbers are not text, and the path operators after ET add nothing.
        var pdf = Pdf("BT /F1 12 Tf 72 700 Td (A-101) Tj [(Floor) -250 ( Plan)] TJ (Room 101) ' 0 0 (Scale 1:100) \" ET " +
                      "0 0 m 100 100 l S");

        Assert.Equal(new[] { "A-101", "Floor Plan", "Room 101", "Scale 1:100" }, PdfTextExtractor.Extract(pdf, 0));
    }

    [Theory]
    [InlineData(1)]
    [InlineData(-1)]
    public void Extract_of_a_page_the_file_lacks_is_empty(int pageIndex)
    {
        Assert.Empty(PdfTextExtractor.Extract(Pdf("BT (A-101) Tj ET"), pageIndex));
    }
}
