using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using PdfSharpCore.Pdf;
using PdfSharpCore.Pdf.Content;
using PdfSharpCore.Pdf.Content.Objects;
using PdfSharpCore.Pdf.IO;

namespace Evtavan.Plans.Core;

public sealed class PdfVectorGeometry
{
    /// <summary>
    /// Wall candidate segments as raw geometric strokes: position and length only. Stroke
    /// attributes (width, cap, join) and paint operators (f, S, B...) are ignored, so a filled
    /// region yields its outline and anything left unclosed stays an open polyline. Filtering
    /// for walls is the detector's job, not the parser's. (x1,y1)−(x2,y2), markup space, page units.
    /// </summary>
    public IReadOnlyList<(Point A, Point B)> Segments { get; init; } = Array.Empty<(Point, Point)>();

    public static readonly PdfVectorGeometry Empty = new();
}

/// <summary>
/// Extracts wall-candidate vector segments from a PDF page by walking PdfSharpCore's parsed
/// content stream. That parser understands hex strings, escapes, and dictionary bodies, so
/// geometric operators are located structurally.
///
/// Scope: vector content only. Raster plans yield no segments. Stroke attributes (width, cap,
/// join) are ignored.
/// </summary>
public static class PdfVectorExtractor
{
    /// <summary>
    /// Any failure yields Empty rather than an exception: a page index out of range, an unreadable
    /// PDF or an unparsable content stream. Points come out in rotated markup space.
    /// </summary>
    public static PdfVectorGeometry Extract(byte[] pdfBytes, int pageIndex)
    {
        try
        {
            using var ms = new MemoryStream(pdfBytes, writable: false);
            using var doc = PdfReader.Open(ms, PdfDocumentOpenMode.ReadOnly);
            if (pageIndex < 0 || pageIndex >= doc.PageCount)
                return PdfVectorGeometry.Empty;

            var page = doc.Pages[pageIndex];
            double pageW = page.Width.Point;
            double pageH = page.Height.Point;
            // Normalises /Rotate into 0..359 so ToMarkup matches negative values too, e.g. -90
            // becomes 270.
            int rotate = ((page.Rotate % 360) + 360) % 360;

            CSequence ops;
            try { ops = ContentReader.ReadContent(page); }
            catch { return PdfVectorGeometry.Empty; }

            var segs = new List<(Point A, Point B)>(512);

            // Graphics state: only the CTM is tracked — stroke width never gates acceptance.
            var stack = new Stack<double[]>();
            // Identity CTM in PDF order [a b c d e f].
            double[] ctm = { 1, 0, 0, 1, 0, 0 };
            // cx,cy and startX,startY hold CTM-transformed user-space points; conversion to markup
            // space happens only when a segment is emitted.
            double cx = 0, cy = 0, startX = 0, startY = 0;
            // Until an m or re sets a current point, l, c, v and y are skipped.
            bool hasStart = false;

            foreach (var obj in ops)
            {
                if (obj is not COperator op)
                    continue;
                var os = op.Operands;

                switch (op.OpCode.Name)
                {
                    case "q":
                        // Push a copy so later changes to ctm cannot alter the saved state.
                        stack.Push((double[])ctm.Clone());
                        continue;

                    case "Q":
                        // An unbalanced Q with an empty stack is ignored instead of throwing.
                        if (stack.Count > 0)
                            ctm = stack.Pop();
                        continue;

                    case "cm":
                        if (os.Count < 6) continue;
                        // The operand matrix is applied before the existing CTM, as PDF cm
                        // requires.
                        ctm = MatMul(new[] { Num(os[0]), Num(os[1]), Num(os[2]),
                                             Num(os[3]), Num(os[4]), Num(os[5]) }, ctm);
                        continue;

                    case "m":
                        if (os.Count < 2) continue;
                        (cx, cy) = Apply(ctm, Num(os[0]), Num(os[1]));
                        (startX, startY) = (cx, cy);
                        hasStart = true;
                        continue;

                    case "l":
                        if (os.Count < 2 || !hasStart) continue;
                        (double lx, double ly) = Apply(ctm, Num(os[0]), Num(os[1]));
                        segs.Add((ToMarkup(cx, cy, pageW, pageH, rotate),
                                  ToMarkup(lx, ly, pageW, pageH, rotate)));
                        (cx, cy) = (lx, ly);
                        continue;

                    case "re":
                        if (os.Count < 4) continue;
                        double rx = Num(os[0]), ry = Num(os[1]);
                        double rw = Num(os[2]), rh = Num(os[3]);
                        (double ax, double ay) = Apply(ctm, rx, ry);
                        (double bx2, double by2) = Apply(ctm, rx + rw, ry);
                        (double cx2, double cy2) = Apply(ctm, rx + rw, ry + rh);
                        (double dx, double dy) = Apply(ctm, rx, ry + rh);
                        // Four transformed corners become four closed edges; under rotation or
                        // skew they form a parallelogram, not an axis-aligned box.
                        var pa = ToMarkup(ax, ay, pageW, pageH, rotate);
                        var pb = ToMarkup(bx2, by2, pageW, pageH, rotate);
                        var pc = ToMarkup(cx2, cy2, pageW, pageH, rotate);
                        var pd = ToMarkup(dx, dy, pageW, pageH, rotate);
                        segs.Add((pa, pb));
                        segs.Add((pb, pc));
                        segs.Add((pc, pd));
                        segs.Add((pd, pa));
                        (cx, cy) = (ax, ay);
                        (startX, startY) = (cx, cy);
                        // re starts a new subpath at its origin corner, so a following h closes
                        // back there.
                        hasStart = true;
                        continue;

                    case "c":
                        if (os.Count < 6 || !hasStart) continue;
                        (double curveX, double curveY) = Apply(ctm, Num(os[4]), Num(os[5]));
                        segs.Add((ToMarkup(cx, cy, pageW, pageH, rotate),
                                  ToMarkup(curveX, curveY, pageW, pageH, rotate)));
                        (cx, cy) = (curveX, curveY);
                        continue;

                    case "v":
                    case "y":
                        // v and y carry their end point in operands 2 and 3.
                        if (os.Count < 4 || !hasStart) continue;
                        (double endx, double endy) = Apply(ctm, Num(os[2]), Num(os[3]));
                        segs.Add((ToMarkup(cx, cy, pageW, pageH, rotate),
                                  ToMarkup(endx, endy, pageW, pageH, rotate)));
                        (cx, cy) = (endx, endy);
                        continue;

                    case "h":
                        // The closing edge is added only when the current point is more than 1e-6
                        // from the start, so no zero-length segment appears.
                        if (hasStart
                            && (Math.Abs(cx - startX) > 1e-6 || Math.Abs(cy - startY) > 1e-6))
                        {
                            segs.Add((ToMarkup(cx, cy, pageW, pageH, rotate),
                                      ToMarkup(startX, startY, pageW, pageH, rotate)));
                            (cx, cy) = (startX, startY);
                        }
                        continue;
                }
            }

            return new PdfVectorGeometry { Segments = segs };
        }
        catch
        {
            return PdfVectorGeometry.Empty;
        }
    }

    // ================================================================== helpers

    private static double Num(CObject obj) => obj switch
    {
        CReal r => r.Value,
        CInteger i => i.Value,
        _ => 0,
    };

    /// <summary>
    /// Example: translation [1 0 0 1 10 20] maps (5,5) to (15,25).
    /// </summary>
    private static (double X, double Y) Apply(double[] m, double x, double y)
        => (m[0] * x + m[2] * y + m[4], m[1] * x + m[3] * y + m[5]);

    /// <summary>a then b: row-vector convention (point × a × b).</summary>
    private static double[] MatMul(double[] a, double[] b) => new[]
    {
        a[0] * b[0] + a[1] * b[2], a[0] * b[1] + a[1] * b[3],
        a[2] * b[0] + a[3] * b[2], a[2] * b[1] + a[3] * b[3],
        a[4] * b[0] + a[5] * b[2] + b[4], a[4] * b[1] + a[5] * b[3] + b[5],
    };

    /// <summary>
    /// PDF user space (y-up) → markup space (y-down), applying the page `/Rotate` so detected
    /// walls land on the displayed plan.
    /// </summary>
    private static System.Windows.Point ToMarkup(
        double x, double y, double pageWidth, double pageHeight, int rotate)
    {
        double u = x;             // page-space x (left→right)
        // Flips y against the page height, e.g. height 792 and y 100 give v 692.
        double v = pageHeight - y; // page-space y (top→bottom)
        // For 90, u=10 and v=0 on a 792-high page map to (792, 10).
        return rotate switch
        {
            90 => new System.Windows.Point(pageHeight - v, u),
            180 => new System.Windows.Point(pageWidth - u, pageHeight - v),
            270 => new System.Windows.Point(v, pageWidth - u),
            _ => new System.Windows.Point(u, v),
        };
    }
}
