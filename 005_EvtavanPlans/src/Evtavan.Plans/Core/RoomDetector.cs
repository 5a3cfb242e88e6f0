/*
 * Traces the outline of the enclosed region around a clicked point from vector wall segments.
 * Segments are culled to those long enough and within MaxRadius of the click, with duplicates
 * removed. Then 360 rays, one per degree, are cast from the click to the nearest kept segment.
 * Rays that overshoot their neighbours are pulled back to close wall gaps, and the ring of hit
 * points is simplified with Douglas–Peucker into a polygon. Fewer than three kept walls or polygon
 * vertices yields an empty result.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace Evtavan.Plans.Core;

public static class RoomDetector
{
    /// <summary>
    /// Rays that hit nothing stop at this distance. Segments whose bounding box lies farther than
    /// this from the click are never considered.
    /// </summary>
    public const double MaxRadius = 600;

    /// <summary>
    /// Segments shorter than this are discarded as stray marks before rays are cast.
    /// </summary>
    public const double AbsoluteMinSegmentLength = 1.0;

    private const int RayCount = 360;
    private const double SimplifyTolerance = 2.0;

    public static IReadOnlyList<Point> Detect(Point click, PdfVectorGeometry geometry)
    {
        if (geometry == null || geometry.Segments.Count == 0)
            return Array.Empty<Point>();

        const double maxDistanceSq = MaxRadius * MaxRadius;
        const double absMinLenSq = AbsoluteMinSegmentLength * AbsoluteMinSegmentLength;

        // Pass 1 — keep segments that are long enough and whose bounding box lies within
        // reach of the click, dropping duplicates.
        var walls = new List<(Point A, Point B)>();
        var seen = new HashSet<long>();
        foreach (var seg in geometry.Segments)
        {
            double dx = seg.B.X - seg.A.X;
            double dy = seg.B.Y - seg.A.Y;
            if (dx * dx + dy * dy < absMinLenSq)
                continue;

            double minX = Math.Min(seg.A.X, seg.B.X);
            double maxX = Math.Max(seg.A.X, seg.B.X);
            double minY = Math.Min(seg.A.Y, seg.B.Y);
            double maxY = Math.Max(seg.A.Y, seg.B.Y);
            // This is the per-axis distance from the click to the segment's bounding box, zero
            // when the click lies within that axis range. For example, click (0,0) and a box with
            // x 700..800 and y 0..10 give 700² > 600², so the segment is dropped.
            double ox = click.X < minX ? minX - click.X : click.X > maxX ? click.X - maxX : 0;
            double oy = click.Y < minY ? minY - click.Y : click.Y > maxY ? click.Y - maxY : 0;
            if (ox * ox + oy * oy > maxDistanceSq)
                continue;

            if (seen.Add(SegKey(seg.A, seg.B)))
                walls.Add(seg);
        }

        if (walls.Count < 3)
            return Array.Empty<Point>();

        // Pass 2 — cast rays over the kept walls.
        var rawHits = new Point[RayCount];
        var rawDists = new double[RayCount];
        double fullTurn = 2 * Math.PI;

        for (int i = 0; i < RayCount; i++)
        {
            double angle = i * fullTurn / RayCount;
            CastRay(click, angle, walls, out rawHits[i], out rawDists[i]);
        }

        // Pass 3 — gap patch. A ray that runs far beyond its neighbours has escaped through a
        // gap in the outline; pull it back to the median distance of 8 samples per side so the
        // silhouette closes.
        const int neighborWindow = 8;
        double[] sorted = new double[neighborWindow * 2];
        for (int i = 0; i < RayCount; i++)
        {
            int k = 0;
            for (int j = -neighborWindow; j <= neighborWindow; j++)
            {
                if (j == 0) continue;
                int ni = ((i + j) % RayCount + RayCount) % RayCount;
                sorted[k++] = rawDists[ni];
            }

            Array.Sort(sorted, 0, k);
            double median = sorted[k / 2];

            // Example: if the neighbour median is 100 and this ray is at 250, then 250 exceeds
            // 220, so the hit moves to distance 100 along the same angle. rawDists keeps the raw
            // value, so later rays' medians are unaffected.
            if (rawDists[i] > median * 2.2 && median < 540)
            {
                double angle = i * fullTurn / RayCount;
                rawHits[i] = new Point(
                    click.X + Math.Cos(angle) * median,
                    click.Y + Math.Sin(angle) * median);
            }
        }

        // Simplify
        var ordered = new List<Point>(rawHits) { rawHits[0] };
        // The ring is closed by repeating the first hit at the end, so Douglas–Peucker anchors on
        // it at both ends. The duplicate closing point is removed afterwards.
        var simplified = DouglasPeucker(ordered, SimplifyTolerance);
        if (simplified.Count > 0 && simplified[simplified.Count - 1] == simplified[0])
            simplified.RemoveAt(simplified.Count - 1);

        if (simplified.Count < 3)
            return Array.Empty<Point>();

        return simplified;
    }

    // ------------------------------------------------------------------ geometry

    /// <summary>
    /// Distance along the ray from <paramref name="origin"/> at <paramref name="angle"/> to the
    /// nearest segment (capped at <see cref="MaxRadius"/>), and the hit point.
    /// </summary>
    private static void CastRay(Point origin, double angle,
        List<(Point A, Point B)> segments, out Point hit, out double dist)
    {
        double cosA = Math.Cos(angle);
        double sinA = Math.Sin(angle);
        double bestDist = MaxRadius;

        foreach (var (a, b) in segments)
        {
            double sdx = b.X - a.X;
            double sdy = b.Y - a.Y;
            double denom = cosA * sdy - sinA * sdx;
            if (Math.Abs(denom) < 1e-12)
                continue;

            double wx = a.X - origin.X;
            double wy = a.Y - origin.Y;
            double t = (wx * sdy - wy * sdx) / denom;
            double u = (wx * sinA - wy * cosA) / denom;

            // t is the distance along the unit-length ray and u is the position along the segment,
            // so hits at or behind the origin or past either endpoint are rejected. Example:
            // origin (0,0), angle 0 and segment (5,−1)–(5,1) give denom 2, t 5 and u 0.5.
            if (t <= 1e-6 || u < -1e-6 || u > 1.0 + 1e-6)
                continue;

            if (t < bestDist)
                bestDist = t;
        }

        hit = new Point(origin.X + cosA * bestDist, origin.Y + sinA * bestDist);
        dist = bestDist;
    }

    // ------------------------------------------------------------------ Douglas–Peucker

    private static List<Point> DouglasPeucker(List<Point> pts, double tolerance)
    {
        if (pts.Count < 3)
            return new List<Point>(pts);

        bool[] keep = new bool[pts.Count];
        keep[0] = keep[pts.Count - 1] = true;

        // An explicit stack replaces recursion. Each span keeps its point farthest from the chord
        // and splits there if that distance exceeds the tolerance; otherwise its interior points
        // are dropped.
        var stack = new Stack<(int From, int To)>();
        stack.Push((0, pts.Count - 1));

        while (stack.Count > 0)
        {
            var (from, to) = stack.Pop();
            if (to - from < 2) continue;

            double maxDist = 0;
            int maxIdx = -1;

            for (int i = from + 1; i < to; i++)
            {
                double d = PerpDistance(pts[i], pts[from], pts[to]);
                if (d > maxDist)
                {
                    maxDist = d;
                    maxIdx = i;
                }
            }

            if (maxIdx >= 0 && maxDist > tolerance)
            {
                keep[maxIdx] = true;
                stack.Push((from, maxIdx));
                stack.Push((maxIdx, to));
            }
        }

        var result = new List<Point>();
        for (int i = 0; i < pts.Count; i++)
            if (keep[i]) result.Add(pts[i]);
        return result;
    }

    private static double PerpDistance(Point p, Point a, Point b)
    {
        double dx = b.X - a.X;
        double dy = b.Y - a.Y;
        double lenSq = dx * dx + dy * dy;
        // When the chord's endpoints coincide, as in the closed ring's first span, the distance to
        // that single point is used instead.
        if (lenSq < 1e-12)
            return Math.Sqrt((p.X - a.X) * (p.X - a.X) + (p.Y - a.Y) * (p.Y - a.Y));

        double t = ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / lenSq;
        t = Math.Clamp(t, 0, 1);
        double projX = a.X + t * dx;
        double projY = a.Y + t * dy;
        return Math.Sqrt((p.X - projX) * (p.X - projX) + (p.Y - projY) * (p.Y - projY));
    }

    private static long SegKey(Point a, Point b)
    {
        // Coordinates are rounded to tenths and the endpoints are ordered, so a segment and its
        // reverse produce the same key. Each value keeps only its low 16 bits when packed.
        long ax = (long)Math.Round(a.X * 10), ay = (long)Math.Round(a.Y * 10);
        long bx = (long)Math.Round(b.X * 10), by = (long)Math.Round(b.Y * 10);
        if (ax > bx || (ax == bx && ay > by))
        {
            (ax, bx) = (bx, ax);
            (ay, by) = (by, ay);
        }

        return ((ax & 0xFFFFL) << 48) | ((ay & 0xFFFFL) << 32) | ((bx & 0xFFFFL) << 16) | (by & 0xFFFFL);
    }
}
