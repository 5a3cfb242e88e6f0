using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Media;

namespace Evtavan.Plans.Models;

public enum MarkupKind
{
    Line,
    Arrow,
    Rectangle,
    Ellipse,
    Cloud,
    Highlighter,
    HighlightArea,
    Freehand,
    Callout,
    PolylineMeasurement,
    AreaMeasurement,
    PerimeterMeasurement,
    DistanceMeasurement,
    CountPin,
    Stamp,
    TextNote
}

/// <summary>
/// One drawn item on a page. Points are in page units, y-down. Saved in the
/// <c>.versoplans</c> project as a list of the base type; the "$type" member keeps the kind's class.
/// A kind this version doesn't know loads as a plain markup.
/// </summary>
[JsonPolymorphic(IgnoreUnrecognizedTypeDiscriminators = true)]
[JsonDerivedType(typeof(ShapeMarkup), "shape")]
[JsonDerivedType(typeof(MeasurementMarkup), "measurement")]
[JsonDerivedType(typeof(CountMarkup), "count")]
[JsonDerivedType(typeof(StampMarkup), "stamp")]
[JsonDerivedType(typeof(TextMarkup), "text")]
public class Markup
{
    public MarkupKind Kind { get; set; }
    public int PageIndex { get; set; }
    public List<Point> Points { get; set; } = new();
    public Color Color { get; set; }
    public double Opacity { get; set; } = 1.0;
    public double Thickness { get; set; }
}

/// <summary>Lines, arrows, boxes, ellipses, clouds, highlights and freehand strokes.</summary>
public class ShapeMarkup : Markup
{
    /// <summary>Optional fill of a closed shape; null = outline only.</summary>
    public Color? Fill { get; set; }
}

/// <summary>A measured length, perimeter or area. <see cref="Value"/> is in <see cref="Unit"/> (or its square).</summary>
public class MeasurementMarkup : Markup
{
    public double Value { get; set; }
    public string Unit { get; set; } = "ft";
    /// <summary>Cut-outs of an area measurement, each a closed outline.</summary>
    public List<List<Point>>? Holes { get; set; }
}

public enum CountShape
{
    Circle,
    Square,
    Triangle,
    Diamond,
    Hexagon,
    Star
}

/// <summary>A numbered count pin.</summary>
public class CountMarkup : Markup
{
    public CountShape Shape { get; set; }
    public int SequenceNumber { get; set; }
}

public class StampMarkup : Markup
{
    public string Caption { get; set; } = "";
}

public class TextMarkup : Markup
{
    public string Text { get; set; } = "";
    public double FontSize { get; set; } = 14;
}
