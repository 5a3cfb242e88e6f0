using System.Text.Json.Serialization;

namespace Evtavan.Plans.Services;

/// <summary>A named rate/price in the user's library (<see cref="AppSettings.RatesLibrary"/>).</summary>
public class RateEntry
{
    /// <summary>
    /// Identity is by LookupKey, so " Concrete " and "concrete" count as the same entry.
    /// </summary>
    public string Name { get; set; } = "";
    public string Unit { get; set; } = "";
    public double Rate { get; set; }
    public string Category { get; set; } = "";
    public string Notes { get; set; } = "";

    /// <summary>Case-insensitive identity: the trimmed, lower-cased name.</summary>
    [JsonIgnore]
    public string LookupKey => (Name ?? "").Trim().ToLowerInvariant();
}
