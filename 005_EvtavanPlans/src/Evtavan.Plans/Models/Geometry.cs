namespace Evtavan.Plans.Models;

/// <summary>Display text of measured values.</summary>
public static class Geometry
{
    /// <summary>"12.50 ft"</summary>
    public static string FormatLength(double value, string unit) => $"{value:N2} {unit}".TrimEnd();

    /// <summary>"125.00 sf" for a value measured in ft: the area unit of a length unit.</summary>
    public static string FormatArea(double value, string unit) => $"{value:N2} {AreaUnit(unit)}".TrimEnd();

    private static string AreaUnit(string unit) => (unit ?? "").Trim().ToLowerInvariant() switch
    {
        "ft" => "sf",
        "in" => "si",
        "yd" => "sy",
        "m" => "sm",
        "cm" => "scm",
        "mm" => "smm",
        _ => string.IsNullOrWhiteSpace(unit) ? "" : unit + "²"
    };
}
