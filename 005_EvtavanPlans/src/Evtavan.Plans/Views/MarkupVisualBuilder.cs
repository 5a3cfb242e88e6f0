/*
 * Turns one markup record into the WPF elements that draw it on a Canvas, using a caller-supplied
 * mapping from plan coordinates to pixels. Build measures how many pixels one plan unit spans and
 * passes that factor to the per-kind helpers. The helpers use it to scale stroke widths, arrow
 * heads, cloud bumps, T-bars and count pins with zoom. Each helper maps the markup's points,
 * positions its shapes either through Canvas.SetLeft/SetTop or through absolute shape coordinates,
 * and yields them lazily. Measurement kinds add a text label built by CenteredLabel or Label.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Evtavan.Plans.Models;
using Geometry = Evtavan.Plans.Models.Geometry;

namespace Evtavan.Plans.Views;

public static class MarkupVisualBuilder
{
    /// <summary>
    /// Dispatches on the markup kind. Kinds with no case here produce no elements rather than
    /// throwing. Build itself is not an iterator, so the scale probe runs at once. Most helpers are
    /// iterators, so their toPixel calls and element creation happen only when the result is
    /// enumerated, and each enumeration makes fresh elements.
    /// </summary>
    public static IEnumerable<UIElement> Build(Markup m, Func<Point, Point> toPixel)
    {
        Point p0 = toPixel(new Point(0, 0));
        Point p1 = toPixel(new Point(1, 0));
        // Pixels per plan unit along X, taken from the images of (0,0) and (1,0). For example, a
        // mapping that puts 1 unit at 2.5 px gives 2.5, so a thickness of 2 draws 5 px wide. Any
        // difference at or below 0.1 is floored to 0.1, so strokes never reach zero or go
        // negative.
        double strokeScale = Math.Max(0.1, p1.X - p0.X);

        switch (m.Kind)
        {
            case MarkupKind.Line: return Line(m, toPixel, strokeScale);
            case MarkupKind.Arrow: return Arrow(m, toPixel, strokeScale);
            case MarkupKind.Rectangle: return Rect(m, toPixel, strokeScale);
            case MarkupKind.Ellipse: return Ellipse(m, toPixel, strokeScale);
            case MarkupKind.Cloud: return Cloud(m, toPixel, strokeScale);
            case MarkupKind.Highlighter: return Highlighter(m, toPixel, strokeScale);
            case MarkupKind.HighlightArea: return HighlightArea(m, toPixel, strokeScale);
            case MarkupKind.Freehand: return Polyline(m, toPixel, false, strokeScale);
            case MarkupKind.PolylineMeasurement: return MeasuredPolyline(m, toPixel, strokeScale);
            case MarkupKind.AreaMeasurement: return MeasuredArea(m, toPixel, strokeScale);
            // Area and perimeter share one renderer. MeasuredArea then tells them apart by Kind
            // for hole handling and label format.
            case MarkupKind.PerimeterMeasurement: return MeasuredArea(m, toPixel, strokeScale);
            case MarkupKind.DistanceMeasurement: return MeasuredDistance(m, toPixel, strokeScale);
            case MarkupKind.CountPin: return CountPin(m, toPixel, strokeScale);
            case MarkupKind.Stamp: return Stamp(m, toPixel);
            case MarkupKind.TextNote: return TextNoteVisual(m, toPixel);
            default: return Array.Empty<UIElement>();
        }
    }

    /// <summary>
    /// Alpha is a 0–1 fraction scaled to a byte and truncated by the cast, so 0.92 becomes 234. The
    /// colour's own alpha is discarded.
    /// </summary>
    private static SolidColorBrush Brush(Color c, double alpha = 1) =>
        new SolidColorBrush(Color.FromArgb((byte)(255 * alpha), c.R, c.G, c.B));

    private static IEnumerable<UIElement> Line(Markup m, Func<Point, Point> toPx, double strokeScale)
    {
        // Uses only the first two points, and any further points are ignored. With fewer than two
        // points nothing is drawn.
        if (m.Points.Count < 2) yield break;
        Point a = toPx(m.Points[0]);
        Point b = toPx(m.Points[1]);
        yield return new System.Windows.Shapes.Line
        {
            X1 = a.X, Y1 = a.Y, X2 = b.X, Y2 = b.Y,
            Stroke = Brush(m.Color, m.Opacity),
            StrokeThickness = m.Thickness * strokeScale,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round
        };
    }

    private static IEnumerable<UIElement> Arrow(Markup m, Func<Point, Point> toPx, double strokeScale)
    {
        if (m.Points.Count < 2) yield break;
        Point a = toPx(m.Points[0]);
        Point b = toPx(m.Points[1]);
        var stroke = Brush(m.Color, m.Opacity);
        yield return new System.Windows.Shapes.Line
        {
            X1 = a.X,
            Y1 = a.Y,
            X2 = b.X,
            Y2 = b.Y,
            Stroke = stroke,
            StrokeThickness = m.Thickness * strokeScale,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round
        };

        // Head triangle at end
        double dx = b.X - a.X, dy = b.Y - a.Y;
        double len = Math.Sqrt(dx * dx + dy * dy);
        // A shaft shorter than one pixel has no usable direction, because dividing by len would
        // blow up the unit vector. In that case only the shaft is drawn.
        if (len < 1) yield break;
        double ux = dx / len, uy = dy / len;
        // (px, py) is the unit vector rotated 90°, used to spread the head's base on either side
        // of the shaft.
        double px = -uy, py = ux;
        // With thickness 2 and scale 1 the head is 15 px long. Its base points sit 9 px to each
        // side, so the base is 18 px wide.
        double headLength = (12 + m.Thickness * 1.5) * strokeScale;
        double headWidth = (7 + m.Thickness) * strokeScale;
        Point tip = b;
        Point bL = new Point(b.X - ux * headLength + px * headWidth, b.Y - uy * headLength + py * headWidth);
        Point bR = new Point(b.X - ux * headLength - px * headWidth, b.Y - uy * headLength - py * headWidth);
        yield return new Polygon
        {
            Points = new PointCollection { tip, bL, bR },
            Fill = stroke
        };
    }

    private static IEnumerable<UIElement> Rect(Markup m, Func<Point, Point> toPx, double strokeScale)
    {
        if (m.Points.Count < 2) yield break;
        Point a = toPx(m.Points[0]);
        Point b = toPx(m.Points[1]);
        // Taking min and absolute difference lets the two corners be dragged in any direction and
        // still give a positive-size rectangle.
        double left = Math.Min(a.X, b.X), top = Math.Min(a.Y, b.Y);
        var rect = new System.Windows.Shapes.Rectangle
        {
            Width = Math.Abs(b.X - a.X),
            Height = Math.Abs(b.Y - a.Y),
            Stroke = Brush(m.Color, m.Opacity),
            StrokeThickness = m.Thickness * strokeScale,
        };
        // Only ShapeMarkup with a non-null Fill gets an interior, always drawn at 25% alpha
        // regardless of the markup's Opacity.
        if (m is ShapeMarkup sm && sm.Fill is Color fill)
            rect.Fill = Brush(fill, 0.25);
        Canvas.SetLeft(rect, left); Canvas.SetTop(rect, top);
        yield return rect;
    }

    private static IEnumerable<UIElement> Ellipse(Markup m, Func<Point, Point> toPx, double strokeScale)
    {
        if (m.Points.Count < 2) yield break;
        Point a = toPx(m.Points[0]);
        Point b = toPx(m.Points[1]);
        double left = Math.Min(a.X, b.X), top = Math.Min(a.Y, b.Y);
        var el = new System.Windows.Shapes.Ellipse
        {
            Width = Math.Abs(b.X - a.X),
            Height = Math.Abs(b.Y - a.Y),
            Stroke = Brush(m.Color, m.Opacity),
            StrokeThickness = m.Thickness * strokeScale,
        };
        Canvas.SetLeft(el, left); Canvas.SetTop(el, top);
        yield return el;
    }

    private static IEnumerable<UIElement> Cloud(Markup m, Func<Point, Point> toPx, double strokeScale)
    {
        if (m.Points.Count < 2) yield break;
        Point p0 = toPx(m.Points[0]);
        Point p1 = toPx(m.Points[1]);
        double left = Math.Min(p0.X, p1.X), top = Math.Min(p0.Y, p1.Y);
        double w = Math.Abs(p1.X - p0.X), h = Math.Abs(p1.Y - p0.Y);
        // Bump radius grows with thickness and zoom. For example, thickness 2 at scale 1 gives 12
        // px.
        double r = (10 + m.Thickness) * strokeScale;

        // The figure starts at the top-left corner. The four edges are appended clockwise, each
        // ending where the next begins, so the arcs chain into one closed outline.
        var fig = new PathFigure { IsClosed = true, IsFilled = false, StartPoint = new Point(left, top) };
        AppendBumps(fig, new Point(left, top), new Point(left + w, top), r);
        AppendBumps(fig, new Point(left + w, top), new Point(left + w, top + h), r);
        AppendBumps(fig, new Point(left + w, top + h), new Point(left, top + h), r);
        AppendBumps(fig, new Point(left, top + h), new Point(left, top), r);

        var geo = new PathGeometry();
        geo.Figures.Add(fig);
        yield return new System.Windows.Shapes.Path
        {
            Data = geo,
            Stroke = Brush(m.Color, m.Opacity),
            StrokeThickness = m.Thickness * strokeScale,
            StrokeLineJoin = PenLineJoin.Round
        };
    }

    private static void AppendBumps(PathFigure fig, Point from, Point to, double r)
    {
        double dx = to.X - from.X, dy = to.Y - from.Y;
        double len = Math.Sqrt(dx * dx + dy * dy);
        // A zero-length edge adds no arcs. A rectangle with zero width or height therefore skips
        // two of its edges.
        if (len == 0) return;
        // Splits the edge into roughly 2r-long pieces, with at least one. For example, a 100 px
        // edge with r = 12 gives round(4.17) = 4 arcs, each ending 25 px further along.
        int segs = Math.Max(1, (int)Math.Round(len / (r * 2)));
        double segLen = len / segs;
        double ux = dx / len, uy = dy / len;
        for (int i = 1; i <= segs; i++)
        {
            Point end = new Point(from.X + ux * segLen * i, from.Y + uy * segLen * i);
            fig.Segments.Add(new ArcSegment
            {
                Point = end,
                Size = new Size(r, r),
                IsLargeArc = false,
                SweepDirection = SweepDirection.Clockwise
            });
        }
    }

    private static IEnumerable<UIElement> Highlighter(Markup m, Func<Point, Point> toPx, double strokeScale)
    {
        if (m.Points.Count < 2) yield break;
        Point a = toPx(m.Points[0]);
        Point b = toPx(m.Points[1]);
        // Ignores the markup's thickness and opacity: the band is always 14 px at scale 1 with 35%
        // alpha. Square caps extend it half its width past each endpoint.
        yield return new System.Windows.Shapes.Line
        {
            X1 = a.X, Y1 = a.Y, X2 = b.X, Y2 = b.Y,
            Stroke = Brush(m.Color, 0.35),
            StrokeThickness = 14 * strokeScale,
            StrokeStartLineCap = PenLineCap.Square,
            StrokeEndLineCap = PenLineCap.Square,
        };
    }

    private static IEnumerable<UIElement> HighlightArea(Markup m, Func<Point, Point> toPx, double strokeScale)
    {
        if (m.Points.Count < 2) yield break;
        Point a = toPx(m.Points[0]);
        Point c = toPx(m.Points[1]);
        double left = Math.Min(a.X, c.X), top = Math.Min(a.Y, c.Y);
        double w = Math.Abs(a.X - c.X), h = Math.Abs(a.Y - c.Y);
        // A translucent fill with no outline, positioned from the normalised corners like Rect.
        var rect = new System.Windows.Shapes.Rectangle
        {
            Width = w,
            Height = h,
            Fill = Brush(m.Color, 0.30),
            Stroke = null,
        };
        Canvas.SetLeft(rect, left);
        Canvas.SetTop(rect, top);
        yield return rect;
    }

    /// <summary>
    /// closed selects a Polygon, which joins the last point back to the first, instead of an open
    /// Polyline. All points are mapped, not just the first two.
    /// </summary>
    private static IEnumerable<UIElement> Polyline(Markup m, Func<Point, Point> toPx, bool closed, double strokeScale)
    {
        if (m.Points.Count < 2) yield break;
        var pc = new PointCollection();
        foreach (var p in m.Points) pc.Add(toPx(p));

        if (closed)
        {
            yield return new Polygon
            {
                Points = pc,
                Stroke = Brush(m.Color, m.Opacity),
                StrokeThickness = m.Thickness * strokeScale,
            };
        }
        else
        {
            yield return new System.Windows.Shapes.Polyline
            {
                Points = pc,
                Stroke = Brush(m.Color, m.Opacity),
                StrokeThickness = m.Thickness * strokeScale,
                StrokeLineJoin = PenLineJoin.Round,
            };
        }
    }

    private static IEnumerable<UIElement> MeasuredDistance(Markup m, Func<Point, Point> toPx, double strokeScale)
    {
        if (m.Points.Count < 2) yield break;
        Point a = toPx(m.Points[0]);
        Point b = toPx(m.Points[1]);
        // Measurement lines use half the normal stroke width.
        double measureStroke = m.Thickness * strokeScale * 0.5; // thinner than default for measurements
        yield return new System.Windows.Shapes.Line
        {
            X1 = a.X, Y1 = a.Y, X2 = b.X, Y2 = b.Y,
            Stroke = Brush(m.Color, m.Opacity),
            StrokeThickness = measureStroke,
        };

        // T-bars at both endpoints, perpendicular to the line.
        double dx = b.X - a.X, dy = b.Y - a.Y;
        double len = Math.Sqrt(dx * dx + dy * dy);
        // The T-bars and the label offset both need a direction. Lines of half a pixel or less get
        // neither and keep the label at the plain midpoint.
        if (len > 0.5)
        {
            double barHalf = (6 + m.Thickness) * strokeScale; // half-length of each T-bar in screen px
            // For a horizontal line from (0,0) to (100,0) this gives (0,1), so the bars are
            // vertical. With thickness 2 at scale 1 each bar is 16 px long in total.
            double nx = -dy / len, ny = dx / len;              // unit perpendicular
            double tx = nx * barHalf, ty = ny * barHalf;
            yield return new System.Windows.Shapes.Line
            {
                X1 = a.X - tx, Y1 = a.Y - ty, X2 = a.X + tx, Y2 = a.Y + ty,
                Stroke = Brush(m.Color, m.Opacity),
                StrokeThickness = measureStroke,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round
            };
            yield return new System.Windows.Shapes.Line
            {
                X1 = b.X - tx, Y1 = b.Y - ty, X2 = b.X + tx, Y2 = b.Y + ty,
                Stroke = Brush(m.Color, m.Opacity),
                StrokeThickness = measureStroke,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round
            };
        }

        if (m is MeasurementMarkup mm)
        {
            var mid = new Point((a.X + b.X) / 2, (a.Y + b.Y) / 2);
            // Offset the label perpendicular so it sits beside the line, not on top.
            if (len > 0.5)
            {
                double nx = -dy / len, ny = dx / len;
                // Screen Y grows downward, so forcing ny ≤ 0 puts the label on the upper side. A
                // horizontal line flips (0,1) to (0,-1) and lifts the label 14 px. A vertical line
                // gets (-1,0) and shifts it 14 px left. The 14 px is not scaled by zoom.
                if (ny > 0) { nx = -nx; ny = -ny; } // ensure it sits above the line
                mid = new Point(mid.X + nx * 14, mid.Y + ny * 14);
            }
            yield return CenteredLabel(Geometry.FormatLength(mm.Value, mm.Unit), mid, m.Color, 11);
        }
    }

    /// <summary>A padded, centred text label: coloured text on a white pill with a coloured border.</summary>
    private static UIElement CenteredLabel(string text, Point centre, Color color, double fontSize = 11, bool bold = false)
    {
        var inner = new TextBlock
        {
            Text = text,
            FontSize = fontSize,
            FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
            Foreground = Brush(color, 1)
        };
        var outer = new Border
        {
            Background = Brush(Colors.White, 0.92),
            BorderBrush = Brush(color, 1),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(2),
            Padding = new Thickness(4, 1, 4, 1),
            Child = inner
        };
        // Measuring with unbounded space yields DesiredSize before any layout pass, which is what
        // lets the label be centred on the point rather than hung from its top-left corner.
        outer.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var size = outer.DesiredSize;
        Canvas.SetLeft(outer, centre.X - size.Width / 2);
        Canvas.SetTop(outer, centre.Y - size.Height / 2);
        return outer;
    }

    private static IEnumerable<UIElement> MeasuredPolyline(Markup m, Func<Point, Point> toPx, double strokeScale)
    {
        foreach (var v in Polyline(m, toPx, false, strokeScale)) yield return v;
        if (m is MeasurementMarkup mm && m.Points.Count >= 2)
        {
            // The label anchors at the middle vertex, index Count/2. For example, five points use
            // index 2, and two points use index 1, the end point.
            Point a = toPx(m.Points[m.Points.Count / 2]);
            yield return Label(Geometry.FormatLength(mm.Value, mm.Unit), a, m.Color);
        }
    }

    private static IEnumerable<UIElement> MeasuredArea(Markup m, Func<Point, Point> toPx, double strokeScale)
    {
        // Needs at least three points to enclose anything. Fewer yields nothing, not even an
        // outline.
        if (m.Points.Count < 3) yield break;
        var pc = new PointCollection();
        double cx = 0, cy = 0;
        foreach (var p in m.Points)
        {
            var s = toPx(p);
            pc.Add(s);
            cx += s.X; cy += s.Y;
        }
        // cx, cy is the plain average of the vertices in pixels. It is used only to place the
        // label and is not the area centroid.
        cx /= m.Points.Count; cy /= m.Points.Count;

        // Areas with holes: fill outer + holes as ONE path with FillRule.EvenOdd so the holes
        // render as real cut-outs. Plain polygon when there are no holes.
        var holes = (m as MeasurementMarkup)?.Holes;
        // Holes are honoured only for area measurements, and only when at least one hole has three
        // or more points. Perimeter measurements always draw the plain outer polygon.
        if (m.Kind == MarkupKind.AreaMeasurement && holes is not null && holes.Count > 0 && holes.Any(h => h.Count >= 3))
        {
            // EvenOdd makes any region covered by both the outer ring and a hole count as outside,
            // so holes show through without any winding-order requirement on the hole points.
            var areaGeometry = new System.Windows.Media.PathGeometry { FillRule = System.Windows.Media.FillRule.EvenOdd };
            areaGeometry.Figures.Add(BuildClosedFigure(pc));
            foreach (var hole in holes)
            {
                // Degenerate holes with under three points are skipped individually, so the valid
                // holes are still cut out.
                if (hole.Count < 3) continue;
                var hpc = new PointCollection(hole.Count);
                foreach (var p in hole) hpc.Add(toPx(p));
                areaGeometry.Figures.Add(BuildClosedFigure(hpc));
            }
            yield return new System.Windows.Shapes.Path
            {
                Data = areaGeometry,
                Stroke = Brush(m.Color, m.Opacity),
                StrokeThickness = m.Thickness * strokeScale,
                Fill = Brush(m.Color, 0.12)
            };
        }
        else
        {
            yield return new Polygon
            {
                Points = pc,
                Stroke = Brush(m.Color, m.Opacity),
                StrokeThickness = m.Thickness * strokeScale,
                Fill = Brush(m.Color, 0.12)
            };
        }

        if (m is MeasurementMarkup mm)
        {
            // The same Value is formatted as an area or as a length depending on kind.
            string t = m.Kind == MarkupKind.AreaMeasurement ? Geometry.FormatArea(mm.Value, mm.Unit) : Geometry.FormatLength(mm.Value, mm.Unit);
            yield return Label(t, new Point(cx, cy), m.Color);
        }
    }

    // Shared closed-polygon PathFigure builder. Mirrors `new Polygon { Points = pc }`:
    // every point is joined in order and IsClosed closes the figure from the last point back to the first.
    private static PathFigure BuildClosedFigure(PointCollection pts)
    {
        // Reads pts[0], so an empty collection would throw. Both callers pass at least three
        // points.
        var fig = new PathFigure { StartPoint = pts[0], IsClosed = true, IsFilled = true };
        for (int i = 1; i < pts.Count; i++)
            fig.Segments.Add(new LineSegment(pts[i], isStroked: true));
        return fig;
    }

    private static IEnumerable<UIElement> CountPin(Markup m, Func<Point, Point> toPx, double strokeScale)
    {
        // Needs a CountMarkup with at least one point. Only the first point is used.
        if (m is not CountMarkup cm || m.Points.Count == 0) yield break;
        Point p = toPx(m.Points[0]);
        // Marker size scales with zoom.
        double markerR = (5 + Math.Max(1, cm.Thickness) * 2) * strokeScale;
        double pinStroke = Math.Max(1.5, markerR * 0.16);
        // Unlisted shapes fall back to a circle.
        FrameworkElement marker = cm.Shape switch
        {
            CountShape.Square => new System.Windows.Shapes.Rectangle
            {
                Width = markerR * 2,
                Height = markerR * 2,
                Fill = Brush(m.Color),
                Stroke = Brushes.White,
                StrokeThickness = pinStroke
            },
            CountShape.Triangle => MakePolygonPin(new[]
            {
                new Point(0, -markerR),
                new Point(markerR, markerR * 0.85),
                new Point(-markerR, markerR * 0.85)
            }, m.Color, pinStroke),
            CountShape.Diamond => MakePolygonPin(new[]
            {
                new Point(0, -markerR), new Point(markerR, 0), new Point(0, markerR), new Point(-markerR, 0)
            }, m.Color, pinStroke),
            CountShape.Hexagon => MakePolygonPin(HexPoints(markerR), m.Color, pinStroke),
            CountShape.Star => MakePolygonPin(StarPoints(markerR, markerR * 0.45, 5), m.Color, pinStroke),
            _ => new System.Windows.Shapes.Ellipse
            {
                Width = markerR * 2,
                Height = markerR * 2,
                Fill = Brush(m.Color),
                Stroke = Brushes.White,
                StrokeThickness = pinStroke
            }
        };
        // Polygon pins are built around (0,0), so a translation to p centres them. Rectangle and
        // ellipse have their origin at the top-left, so they are offset by the radius instead.
        if (marker is Polygon poly)
        {
            poly.RenderTransform = new TranslateTransform(p.X, p.Y);
        }
        else
        {
            Canvas.SetLeft(marker, p.X - markerR);
            Canvas.SetTop(marker, p.Y - markerR);
        }
        yield return marker;
        var number = new TextBlock
        {
            Text = cm.SequenceNumber.ToString(),
            Foreground = Brushes.White,
            FontSize = markerR * 0.9,
            FontWeight = FontWeights.Bold
        };
        // A zero-depth shadow acts as a dark halo that keeps the white number readable on light
        // fills.
        number.Effect = new System.Windows.Media.Effects.DropShadowEffect
        {
            Color = Colors.Black,
            BlurRadius = 1.5,
            Opacity = 0.55,
            ShadowDepth = 0
        };
        // As in CenteredLabel, measuring first supplies the size needed to centre the number on
        // the pin.
        number.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        Canvas.SetLeft(number, p.X - number.DesiredSize.Width / 2);
        Canvas.SetTop(number, p.Y - number.DesiredSize.Height / 2);
        yield return number;
    }

    private static Polygon MakePolygonPin(IEnumerable<Point> centred, Color color, double stroke)
    {
        var poly = new Polygon
        {
            Fill = Brush(color),
            Stroke = Brushes.White,
            StrokeThickness = stroke
        };
        // The points are relative to the pin's centre. Placement is left to the caller's
        // transform.
        poly.Points = new PointCollection(centred);
        return poly;
    }

    private static IEnumerable<Point> HexPoints(double radius)
    {
        for (int i = 0; i < 6; i++)
        {
            // Vertices start at 30° and step by 60°. With screen Y downward this puts vertices at
            // top and bottom and flat sides left and right.
            double angle = Math.PI / 3 * i + Math.PI / 6;
            yield return new Point(radius * Math.Cos(angle), radius * Math.Sin(angle));
        }
    }

    private static IEnumerable<Point> StarPoints(double outerR, double innerR, int points)
    {
        int total = points * 2;
        for (int i = 0; i < total; i++)
        {
            double r = i % 2 == 0 ? outerR : innerR;
            // Steps of π/points alternate outer and inner radii, starting at -90°, which is
            // straight up on screen. Five points give ten vertices 36° apart.
            double angle = Math.PI / points * i - Math.PI / 2;
            yield return new Point(r * Math.Cos(angle), r * Math.Sin(angle));
        }
    }

    private static IEnumerable<UIElement> Stamp(Markup m, Func<Point, Point> toPx)
    {
        // Stamp takes no scale factor, so its 18 pt caption and border stay the same size at every
        // zoom.
        if (m is not StampMarkup sm || m.Points.Count == 0) yield break;
        Point p = toPx(m.Points[0]);
        // Caption in a bordered box, tilted like a rubber stamp.
        var border = new Border
        {
            Background = Brush(Colors.Transparent, 0),
            BorderBrush = Brush(m.Color),
            BorderThickness = new Thickness(2.5),
            Padding = new Thickness(8, 4, 8, 4),
            Child = new TextBlock
            {
                Text = sm.Caption,
                FontWeight = FontWeights.Bold,
                FontSize = 18,
                Foreground = Brush(m.Color)
            }
        };
        border.RenderTransformOrigin = new Point(0.5, 0.5);
        // The -12° tilt turns about the box's own centre. The Canvas position still places its
        // untilted top-left corner at the point.
        border.RenderTransform = new System.Windows.Media.RotateTransform(-12);
        Canvas.SetLeft(border, p.X);
        Canvas.SetTop(border, p.Y);
        yield return border;
    }

    private static IEnumerable<UIElement> TextNoteVisual(Markup m, Func<Point, Point> toPx)
    {
        // The note's top-left sits at the point, and its font size comes from the markup, not from
        // zoom.
        if (m is not TextMarkup tm || m.Points.Count == 0) yield break;
        Point p = toPx(m.Points[0]);
        var border = new Border
        {
            Background = Brush(Colors.Yellow, 0.8),
            BorderBrush = Brush(m.Color, 0.6),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(6, 3, 6, 3),
            CornerRadius = new CornerRadius(2),
            Child = new TextBlock
            {
                Text = tm.Text,
                FontSize = tm.FontSize,
                Foreground = Brush(Colors.Black)
            }
        };
        Canvas.SetLeft(border, p.X);
        Canvas.SetTop(border, p.Y);
        yield return border;
    }

    private static UIElement Label(string text, Point at, Color color, double fontSize = 11, bool bold = false)
    {
        var border = new Border
        {
            Background = Brush(Colors.White, 0.92),
            BorderBrush = Brush(color),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(2),
            Padding = new Thickness(4, 1, 4, 1),
            Child = new TextBlock
            {
                Text = text,
                FontSize = fontSize,
                FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
                Foreground = Brush(color)
            }
        };
        // Unlike CenteredLabel, this hangs the box up and to the right of the anchor: its top-left
        // is 4 px right of and 18 px above the anchor.
        Canvas.SetLeft(border, at.X + 4);
        Canvas.SetTop(border, at.Y - 18);
        return border;
    }
}
