/*
 * Holds one sheet's quantity and unit, formatted for display.
 */
using System.Text.Json.Serialization;
namespace Evtavan.Plans.Models;

public sealed class WorksheetSheetContribution
{
    public string Sheet { get; init; } = "";
    public double Quantity { get; init; }
    public string Unit { get; init; } = "";
    /// <summary>
    /// TrimEnd drops the trailing space when Unit is blank.
    /// </summary>
    public string DisplayValue => $"{Quantity:N2} {Unit}".TrimEnd();
}
