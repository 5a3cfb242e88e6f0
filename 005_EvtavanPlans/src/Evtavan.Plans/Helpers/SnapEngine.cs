using System;
using System.Collections.Generic;
using System.Windows;
using Evtavan.Plans.Models;

namespace Evtavan.Plans.Helpers;

/// <summary>What kind of geometric anchor a candidate snap point represents. Drives the indicator's shape/colour.</summary>
public enum SnapKind
{
    /// <summary>The start/end of a markup's polyline. Square indicator.</summary>
    Endpoint,
    /// <summary>An interior vertex of a multi-point markup. Triangle distinct from endpoint.</summary>
    Vertex,
    /// <summary>The middle of a markup segment (between two adjacent points of a poly). Diamond — AutoCAD/Acrobat convention.</summary>
    Midpoint,
    /// <summary>A rectangle's corner (Rectangle / Ellipse / HighlightArea). Square, distinct colour from endpoint.</summary>
    Corner,
    /// <summary>A closed shape's centroid. Cross indicator.</summary>
    Center,
    /// <summary>A virtual snap onto the edge of an existing line/polyline segment. Targets the nearest point along the edge, not just discrete vertices.</summary>
    Near,
    /// <summary>A snap onto a point of the PDF content underneath the markup.</summary>
    PdfContent,
}

/// <summary>One snap point the cursor can lock onto, plus its kind. Used by the displayed indicator and to label tooltips ("snaps to: endpoint").</summary>
public readonly record struct SnapTarget(Point Point, SnapKind Kind)
{
    /// <summary>
    /// Any value outside the enum yields an empty label.
    /// </summary>
    public string Label => Kind switch
    {
        SnapKind.Endpoint => "endpoint",
        SnapKind.Vertex => "vertex",
        SnapKind.Midpoint => "midpoint",
        SnapKind.Corner => "corner",
        SnapKind.Center => "center",
        SnapKind.Near => "on line",
        SnapKind.PdfContent => "on plan",
        _ => "",
    };
}

/// <summary>Object snap engine. Computes candidate snap points from existing markups and from in-progress tool state, then picks the nearest within tolerance. Pure WPF Point arithmetic.</summary>
public static class SnapEngine
{
    /// <summary>Enumerates every snap candidate from the committed markups on this page. Closed shapes yield corners, edge midpoints and their center; single-point markups yield a center; other markups yield endpoints, interior vertices and segment midpoints.</summary>
    public static IEnumerable<SnapTarget> EnumerateTargets(IReadOnlyList<Markup> markups, int pageIndex, Markup? exclude = null)
    {
        // This is a lazy iterator: markups are read only as the caller enumerates, so results
        // reflect the list at that moment.
        foreach (var m in markups)
        {
            if (m.PageIndex != pageIndex) continue;
            if (exclude is not null && m == exclude) continue;
            // A markup without points offers nothing. The closed-kind cases below also need two
            // points, so a closed kind with one point falls to default and yields a single Center.
            if (m.Points.Count == 0) continue;

            switch (m.Kind)
            {
                case MarkupKind.Rectangle when m.Points.Count >= 2:
                case MarkupKind.Ellipse when m.Points.Count >= 2:
                case MarkupKind.HighlightArea when m.Points.Count >= 2:
                case MarkupKind.Callout when m.Points.Count >= 2:
                case MarkupKind.Cloud when m.Points.Count >= 2:
                {
                    // Only the first two points count, as opposite corners, and min/max handle any
                    // drag direction. E.g. (10,40) and (30,20) span (10,20) to (30,40), with
                    // center (20,30).
                    var a = m.Points[0]; var b = m.Points[1];
                    var x1 = Math.Min(a.X, b.X); var x2 = Math.Max(a.X, b.X);
                    var y1 = Math.Min(a.Y, b.Y); var y2 = Math.Max(a.Y, b.Y);
                    // The four corners, the four edge midpoints and the centroid.
                    yield return new SnapTarget(new Point(x1, y1), SnapKind.Corner);    // TL
                    yield return new SnapTarget(new Point(x2, y1), SnapKind.Corner);    // TR
                    yield return new SnapTarget(new Point(x1, y2), SnapKind.Corner);    // BL
                    yield return new SnapTarget(new Point(x2, y2), SnapKind.Corner);    // BR
                    yield return new SnapTarget(new Point((x1 + x2) / 2, y1), SnapKind.Midpoint);
                    yield return new SnapTarget(new Point((x1 + x2) / 2, y2), SnapKind.Midpoint);
                    yield return new SnapTarget(new Point(x1, (y1 + y2) / 2), SnapKind.Midpoint);
                    yield return new SnapTarget(new Point(x2, (y1 + y2) / 2), SnapKind.Midpoint);
                    yield return new SnapTarget(new Point((x1 + x2) / 2, (y1 + y2) / 2), SnapKind.Center);
                    break;
                }
                default:
                {
                    if (m.Points.Count == 1)
                    {
                        yield return new SnapTarget(m.Points[0], SnapKind.Center);
                        break;
                    }
                    // Two points give two endpoints, no vertices and one midpoint. When the first
                    // and last points coincide, the same point is yielded twice.
                    yield return new SnapTarget(m.Points[0], SnapKind.Endpoint);
                    yield return new SnapTarget(m.Points[^1], SnapKind.Endpoint);
                    for (int i = 1; i < m.Points.Count - 1; i++)
                        yield return new SnapTarget(m.Points[i], SnapKind.Vertex);
                    for (int i = 0; i < m.Points.Count - 1; i++)
                    {
                        var a = m.Points[i]; var b = m.Points[i + 1];
                        yield return new SnapTarget(new Point((a.X + b.X) / 2, (a.Y + b.Y) / 2), SnapKind.Midpoint);
                    }
                    break;
                }
            }
        }
    }

    /// <summary>Snap targets from the vertices of a polyline that is still being drawn: the first and latest points as endpoints, the rest as vertices.</summary>
    public static IEnumerable<SnapTarget> EnumerateInProgress(IReadOnlyList<Point> inProgress)
    {
        if (inProgress.Count == 0) yield break;
        yield return new SnapTarget(inProgress[0], SnapKind.Endpoint);
        for (int i = 1; i < inProgress.Count; i++)
            yield return new SnapTarget(inProgress[i], i == inProgress.Count - 1 ? SnapKind.Endpoint : SnapKind.Vertex);
    }

    /// <summary>Picks the nearest target within <paramref name="tolerancePts"/> of the cursor. Returns false when nothing is in range — caller falls back to raw cursor.</summary>
    public static bool TryFindNearest(IEnumerable<SnapTarget> candidates, Point cursor, double tolerancePts, out SnapTarget result)
    {
        // Squared distances avoid square roots: a tolerance of 5 compares against 25. Squaring
        // also drops the sign of the tolerance.
        double best = tolerancePts * tolerancePts;
        var found = false;
        result = default;
        foreach (var c in candidates)
        {
            var dx = c.Point.X - cursor.X;
            var dy = c.Point.Y - cursor.Y;
            var d2 = dx * dx + dy * dy;
            // The strict comparison excludes a target exactly at the tolerance. On equal distances
            // the earlier candidate wins, so candidate order sets priority.
            if (d2 >= best) continue;
            best = d2;
            result = c;
            found = true;
        }
        return found;
    }

    /// <summary>Continuous segment-snap: for every straight segment of every committed markup on this page, project the cursor onto it, clamped to the segment, and emit that point if it falls within tolerance, so a point can land anywhere along an existing line's length, not just at its discrete vertices. Closed shapes (Rectangle, Ellipse, HighlightArea, Callout, Cloud) are skipped.</summary>
    public static IEnumerable<SnapTarget> EnumerateOnSegment(IReadOnlyList<Markup> markups, int pageIndex, Point cursor, double tolerancePts, Markup? exclude = null)
    {
        var tolSq = tolerancePts * tolerancePts;
        foreach (var m in markups)
        {
            if (m.PageIndex != pageIndex) continue;
            if (exclude is not null && m == exclude) continue;
            // A segment needs two points.
            if (m.Points.Count < 2) continue;
            switch (m.Kind)
            {
                case MarkupKind.Rectangle:
                case MarkupKind.Ellipse:
                case MarkupKind.HighlightArea:
                case MarkupKind.Callout:
                case MarkupKind.Cloud:
                    // Inside a switch, continue moves on to the next markup.
                    continue;   // closed shapes are handled by the vertices + centroid pass
            }
            for (int i = 0; i < m.Points.Count - 1; i++)
            {
                var a = m.Points[i]; var b = m.Points[i + 1];
                var foot = ClosestPointOnSegment(a, b, cursor);
                var dx = foot.X - cursor.X; var dy = foot.Y - cursor.Y;
                // As in TryFindNearest, the test is strict: a foot exactly at the tolerance is not
                // emitted.
                if (dx * dx + dy * dy < tolSq)
                    yield return new SnapTarget(foot, SnapKind.Near);
            }
        }
    }

    /// <summary>Closed-form projection of <paramref name="p"/> onto the segment <paramref name="a"/>–<paramref name="b"/>, clamped to [0, 1] so the foot never overshoots past an endpoint (t = ((p-a)·(b-a))/|b-a|²); returns the start point when the segment is degenerate (zero length).</summary>
    internal static Point ClosestPointOnSegment(Point a, Point b, Point p)
    {
        var abx = b.X - a.X; var aby = b.Y - a.Y;
        var lenSq = abx * abx + aby * aby;
        // A squared length under 1e-9 means a segment shorter than about 3.2e-5 units. It is
        // treated as a point to avoid dividing by near zero.
        if (lenSq < 1e-9) return a;
        // E.g. a=(0,0), b=(10,0), p=(4,3): t = 40/100 = 0.4, giving foot (4,0). For p=(15,2), t =
        // 1.5 clamps to 1, giving foot (10,0).
        var t = ((p.X - a.X) * abx + (p.Y - a.Y) * aby) / lenSq;
        if (t < 0) t = 0; else if (t > 1) t = 1;
        return new Point(a.X + t * abx, a.Y + t * aby);
    }

    /// <summary>Discrete snap candidates from a batch of straight segments: for each segment, its two endpoints and its midpoint, each emitted when within tolerance of the cursor. Lets the snap collect candidates from several lines at once instead of a single primary line.</summary>
    public static IEnumerable<SnapTarget> EnumerateSegmentDiscretePoints(IReadOnlyList<(Point A, Point B)> segments, Point cursor, double tolerancePts)
    {
        var tolSq = tolerancePts * tolerancePts;
        for (int i = 0; i < segments.Count; i++)
        {
            var (a, b) = segments[i];
            // Cheap bbox prefilter so a view with dozens of segments only does the distance math on the candidates close to the cursor.
            var minX = a.X < b.X ? a.X : b.X; var maxX = a.X > b.X ? a.X : b.X;
            var minY = a.Y < b.Y ? a.Y : b.Y; var maxY = a.Y > b.Y ? a.Y : b.Y;
            // Any point within tolerance of the segment lies inside its box grown by the
            // tolerance, so this filter drops no real candidate. The box is wider than the round
            // band, so the exact tests below still decide.
            if (cursor.X < minX - tolerancePts || cursor.X > maxX + tolerancePts) continue;
            if (cursor.Y < minY - tolerancePts || cursor.Y > maxY + tolerancePts) continue;

            // Endpoints + midpoint, each independently tested against the tolerance band.
            var dxA = a.X - cursor.X; var dyA = a.Y - cursor.Y;
            // Each point is tested on its own, so one segment can yield up to three targets. An
            // endpoint shared by two segments is yielded once per segment.
            if (dxA * dxA + dyA * dyA < tolSq) yield return new SnapTarget(a, SnapKind.Endpoint);
            var dxB = b.X - cursor.X; var dyB = b.Y - cursor.Y;
            if (dxB * dxB + dyB * dyB < tolSq) yield return new SnapTarget(b, SnapKind.Endpoint);
            var mid = new Point((a.X + b.X) / 2, (a.Y + b.Y) / 2);
            var mdx = mid.X - cursor.X; var mdy = mid.Y - cursor.Y;
            if (mdx * mdx + mdy * mdy < tolSq) yield return new SnapTarget(mid, SnapKind.Midpoint);
        }
    }

    /// <summary>Perpendicular-foot candidates: project the cursor onto each segment (clamped to the segment's [0,1] parameter), emit the foot when its distance is inside tolerance. Separate from <see cref="EnumerateSegmentDiscretePoints"/> so callers can combine the two sets as they need.</summary>
    public static IEnumerable<SnapTarget> EnumerateNearSegments(IReadOnlyList<(Point A, Point B)> segments, Point cursor, double tolerancePts)
    {
        var tolSq = tolerancePts * tolerancePts;
        for (int i = 0; i < segments.Count; i++)
        {
            var (a, b) = segments[i];
            // This is the same prefilter as in EnumerateSegmentDiscretePoints; the exact distance
            // test below still decides.
            var minX = a.X < b.X ? a.X : b.X; var maxX = a.X > b.X ? a.X : b.X;
            var minY = a.Y < b.Y ? a.Y : b.Y; var maxY = a.Y > b.Y ? a.Y : b.Y;
            if (cursor.X < minX - tolerancePts || cursor.X > maxX + tolerancePts) continue;
            if (cursor.Y < minY - tolerancePts || cursor.Y > maxY + tolerancePts) continue;
            var foot = ClosestPointOnSegment(a, b, cursor);
            var dx = foot.X - cursor.X; var dy = foot.Y - cursor.Y;
            if (dx * dx + dy * dy < tolSq) yield return new SnapTarget(foot, SnapKind.Near);
        }
    }

    /// <summary>Lock-to-square: move <paramref name="cursor"/> onto the diagonal through <paramref name="anchor"/> in the cursor's quadrant, using the larger delta as the side length. Shared by Rectangle/Ellipse/HighlightArea draws.</summary>
    public static Point LockToSquare(Point anchor, Point cursor)
    {
        var dx = cursor.X - anchor.X;
        var dy = cursor.Y - anchor.Y;
        var size = Math.Max(Math.Abs(dx), Math.Abs(dy));
        // A zero delta counts as positive. E.g. anchor (0,0) and cursor (3,-7) give size 7 and
        // result (7,-7).
        return new Point(anchor.X + (dx >= 0 ? size : -size), anchor.Y + (dy >= 0 ? size : -size));
    }
}
