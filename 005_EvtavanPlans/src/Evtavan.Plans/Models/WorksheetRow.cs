using System.Collections.Generic;
using System.Windows.Media;
using System.Text.Json.Serialization;
using Evtavan.Licensing.Wpf.Mvvm;

namespace Evtavan.Plans.Models;

/// <summary>
/// One line of the worksheet, a keyed bill of materials. Its quantity is
/// computed from the drawings. The user edits what a measurement is PRICED
/// as: unit and rate.
/// </summary>
public class WorksheetRow : ObservableObject
{
    /// <summary>
    /// Setters go through SetProperty, so dependent properties such as Extended, IsStale,
    /// ShowAutoSubtitle and ColorBrush are raised only on a real change.
    /// </summary>
    private double _rate;
    private bool _done;
    private double _quantity;
    private int _contributingMarkups;
    private bool _hasColor;
    /// <summary>
    /// Strings start empty; among the string setters only Tag maps null to empty.
    /// </summary>
    private string _tag = "";
    private string _description = "";
    private string _sectionId = "";
    private string _unit = "";
    private string _libraryEntryName = "";
    private string _sheets = "";
    /// <summary>
    /// Starts as the shared empty array, and a null set falls back to it, so Count is always safe
    /// to read.
    /// </summary>
    private IReadOnlyList<WorksheetSheetContribution> _sheetBreakdown = System.Array.Empty<WorksheetSheetContribution>();
    /// <summary>
    /// HasColor is set separately and is not derived from this value.
    /// </summary>
    private System.Windows.Media.Color _color = Colors.Transparent;
    private string _autoSubtitle = "";

    /// <summary>
    /// Prefix of an auto row key ("_auto:door"). Code that asks "is this an
    /// auto row" reads <see cref="LabelKey"/>, never the display text.
    /// </summary>
    public const string AutoKeyPrefix = "_auto:";

    /// <summary>
    /// The trade/specification number shown as a fixed leading column
    /// ("03300" for "03300 Concrete cast-in-place"). Defaults empty; null is
    /// stored as empty.
    /// </summary>
    public string Tag { get => _tag; set => SetProperty(ref _tag, value ?? "", nameof(Tag)); }

    /// <summary>
    /// Display text: the typed label verbatim, case-preserved.
    /// </summary>
    public string Description { get => _description; set => SetProperty(ref _description, value, nameof(Description)); }

    /// <summary>
    /// The scope section this line belongs to. "" = general/pre-scope.
    /// </summary>
    public string SectionId { get => _sectionId; set => SetProperty(ref _sectionId, value, nameof(SectionId)); }

    /// <summary>
    /// What a measurement is priced AS: "m", "m²", "kg", "Item", …
    /// </summary>
    public string Unit { get => _unit; set => SetProperty(ref _unit, value, nameof(Unit)); }

    /// <summary>Price per <see cref="Unit"/>.</summary>
    public double Rate { get => _rate; set { if (SetProperty(ref _rate, value, nameof(Rate))) OnPropertyChanged(nameof(Extended)); } }

    /// <summary>
    /// Ticked once the line is priced and booked.
    /// </summary>
    public bool Done { get => _done; set => SetProperty(ref _done, value, nameof(Done)); }

    /// <summary>
    /// The price-book entry this line was budgeted from, by name.
    /// Empty = a manually-entered rate.
    /// </summary>
    public string LibraryEntryName { get => _libraryEntryName; set => SetProperty(ref _libraryEntryName, value, nameof(LibraryEntryName)); }

    /// <summary>
    /// Stable identity for a key: trimmed and case-folded.
    /// </summary>
    public static string NormaliseKey(string label) => (label ?? "").Trim().ToLowerInvariant();

    /// <summary>
    /// The normalised identity this line was last matched under.
    /// </summary>
    public string LabelKey { get; set; } = "";

    /// <summary>
    /// Count of stored markups currently contributing to this row.
    /// </summary>
    [JsonIgnore]
    public int ContributingMarkups { get => _contributingMarkups; set { if (SetProperty(ref _contributingMarkups, value, nameof(ContributingMarkups))) { OnPropertyChanged(nameof(IsStale)); OnPropertyChanged(nameof(ShowAutoSubtitle)); } } }

    /// <summary>
    /// <see cref="ContributingMarkups"/> == 0: nothing on the drawings is
    /// behind this row.
    /// </summary>
    [JsonIgnore]
    public bool IsStale => ContributingMarkups == 0;

    /// <summary>Derived, never stored: the sheets this tag lives on (e.g. "3","14").</summary>
    [JsonIgnore]
    public string Sheets { get => _sheets; set => SetProperty(ref _sheets, value, nameof(Sheets)); }

    /// <summary>
    /// Per-sheet quantity breakdown of this row.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<WorksheetSheetContribution> SheetBreakdown
    {
        // The setter bypasses SetProperty, so assigning the same list still raises SheetBreakdown
        // and HasMultipleSheets.
        get => _sheetBreakdown;
        // A null set degrades to the shared empty instance.
        set { _sheetBreakdown = value ?? System.Array.Empty<WorksheetSheetContribution>(); OnPropertyChanged(nameof(SheetBreakdown)); OnPropertyChanged(nameof(HasMultipleSheets)); }
    }
    /// <summary>
    /// An empty or single-sheet breakdown gives false.
    /// </summary>
    [JsonIgnore]
    public bool HasMultipleSheets => SheetBreakdown.Count > 1;

    /// <summary>
    /// Auto row: <see cref="LabelKey"/> starts with <see cref="AutoKeyPrefix"/>
    /// (case-sensitive check).
    /// </summary>
    [JsonIgnore]
    public bool IsAutoKeyed => LabelKey.StartsWith(AutoKeyPrefix, System.StringComparison.Ordinal);

    /// <summary>
    /// The tag colour. Defaults to transparent.
    /// </summary>
    [JsonIgnore]
    public System.Windows.Media.Color Color { get => _color; set { if (SetProperty(ref _color, value, nameof(Color))) OnPropertyChanged(nameof(ColorBrush)); } }

    /// <summary>The DataGrid colour button's binding target.</summary>
    [JsonIgnore]
    public System.Windows.Media.Brush ColorBrush => new SolidColorBrush(_color);

    /// <summary>
    /// True while the row has a colour assigned.
    /// </summary>
    [JsonIgnore]
    public bool HasColor { get => _hasColor; set => SetProperty(ref _hasColor, value, nameof(HasColor)); }

    /// <summary>
    /// A computed subtitle shown dimmed beside the row. Presentational and
    /// never stored.
    /// </summary>
    [JsonIgnore]
    public string AutoSubtitle { get => _autoSubtitle; set { if (SetProperty(ref _autoSubtitle, value, nameof(AutoSubtitle))) OnPropertyChanged(nameof(ShowAutoSubtitle)); } }

    /// <summary>
    /// Whether the AutoSubtitle shows: only for a typed key that is not stale
    /// and has a subtitle.
    /// </summary>
    [JsonIgnore]
    public bool ShowAutoSubtitle => !IsAutoKeyed && !IsStale && !string.IsNullOrEmpty(AutoSubtitle);

    /// <summary>Derived: <c>quantity × rate</c>.</summary>
    [JsonIgnore]
    public double Extended => Quantity * Rate;

    /// <summary>
    /// Quantity is JsonIgnore'd and so is not persisted with the row; a change also raises
    /// Extended, e.g. 12.5 at rate 40 gives 500.
    /// </summary>
    [JsonIgnore]
    public double Quantity { get => _quantity; set { if (SetProperty(ref _quantity, value, nameof(Quantity))) OnPropertyChanged(nameof(Extended)); } }
}
