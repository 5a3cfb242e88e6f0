/*
 * Opens the PDF bytes read-only with PdfSharpCore, parses one page's content stream, and collects
 * the string operands of the text-showing operators in stream order. Any failure yields an empty
 * or partial list instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using PdfSharpCore.Pdf;
using PdfSharpCore.Pdf.Content;
using PdfSharpCore.Pdf.Content.Objects;
using PdfSharpCore.Pdf.IO;

namespace Evtavan.Plans.Core;

/// <summary>
/// Text fragments from a vector PDF page, using the same PdfSharpCore content parser as
/// <see cref="PdfVectorExtractor"/>. Structured text only — scanned (raster) pages yield nothing.
/// Returned in content-stream order.
/// </summary>
public static class PdfTextExtractor
{
    /// <summary>
    /// Returns an empty list for an out-of-range page index or an unreadable content stream. An
    /// exception during the walk is swallowed, and the fragments gathered before it are returned.
    /// </summary>
    public static List<string> Extract(byte[] pdfBytes, int pageIndex)
    {
        var results = new List<string>();
        try
        {
            using var ms = new MemoryStream(pdfBytes, writable: false);
            using var doc = PdfReader.Open(ms, PdfDocumentOpenMode.ReadOnly);
            if (pageIndex < 0 || pageIndex >= doc.PageCount)
                return results;

            var page = doc.Pages[pageIndex];
            CSequence ops;
            try { ops = ContentReader.ReadContent(page); }
            catch { return results; }

            foreach (var obj in ops)
            {
                if (obj is not COperator op)
                    continue;

                // Only text-showing operators are handled. Positioning, font and graphics
                // operators are skipped, so the fragments carry no layout.
                switch (op.OpCode.Name)
                {
                    case "Tj":
                    case "'":
                        if (op.Operands.Count < 1) continue;
                        AppendIfString(results, op.Operands[0]);
                        break;
                    // The double-quote operator takes word spacing, then character spacing, then
                    // the string, so the text is the third operand.
                    case "\"":
                        if (op.Operands.Count < 3) continue;
                        AppendIfString(results, op.Operands[2]);
                        break;
                    case "TJ":
                        if (op.Operands.Count < 1) continue;
                        if (op.Operands[0] is not CArray arr) continue;
                        var sb = new StringBuilder();
                        // TJ arrays interleave strings with numeric kerning adjustments. The
                        // numbers are dropped and the strings are joined into one fragment.
                        foreach (var el in arr)
                            if (el is CString cs)
                                sb.Append(cs.Value);
                        if (sb.Length > 0) results.Add(sb.ToString());
                        break;
                }
            }
        }
        catch { }

        return results;
    }

    private static void AppendIfString(List<string> results, CObject obj)
    {
        if (obj is CString cs && !string.IsNullOrEmpty(cs.Value))
            results.Add(cs.Value);
    }
}
