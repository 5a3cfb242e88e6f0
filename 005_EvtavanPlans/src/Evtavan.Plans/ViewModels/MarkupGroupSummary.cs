using System.Collections.ObjectModel;
using System.Windows.Media;
using Evtavan.Licensing.Wpf.Mvvm;

namespace Evtavan.Plans.ViewModels;

// A single markup's rolled-up total for one area/linear label.
public class MarkupGroupSummary : ObservableObject
{
    public string Category { get; init; } = "";        // "Linear" | "Area" | "Count" | "Markup"
    public Color Color { get; init; }
    /// <summary>
    /// A new brush on every read. Color is init-only, so no change notice is needed.
    /// </summary>
    public Brush ColorBrush => new SolidColorBrush(Color);

    // The auto-generated measurement name, shown when the group has no Label.
    string _autoName = "";
    /// <summary>
    /// DisplayName and SubtitleText are computed from this field, so both are re-announced when it
    /// changes.
    /// </summary>
    public string AutoName { get => _autoName; set { if (SetProperty(ref _autoName, value)) { OnPropertyChanged(nameof(DisplayName)); OnPropertyChanged(nameof(SubtitleText)); } } }

    string _countDisplay = "";
    public string CountDisplay { get => _countDisplay; set { if (SetProperty(ref _countDisplay, value)) OnPropertyChanged(nameof(SubtitleText)); } }

    // The group's total as display text.
    string _totalDisplay = "";
    public string TotalDisplay { get => _totalDisplay; set => SetProperty(ref _totalDisplay, value); }

    // Whether this group's measurements are shown.
    bool _isVisible = true;
    public bool IsVisible { get => _isVisible; set => SetProperty(ref _isVisible, value); }

    /// <summary>
    /// Notifies only when the list is replaced. Adding or removing markups in place raises nothing,
    /// since List&lt;T&gt; has no change events.
    /// </summary>
    public List<Models.Markup> SourceMarkups { get => _sourceMarkups; set => SetProperty(ref _sourceMarkups, value); }
    List<Models.Markup> _sourceMarkups = new();

    string _label;
    public string Label
    {
        get => _label;
        set
        {
            if (SetProperty(ref _label, value))
            {
                OnPropertyChanged(nameof(DisplayName));
                OnPropertyChanged(nameof(SubtitleText));
                // IsLabeled depends on the label too, so it is re-announced with the other derived
                // properties.
                OnPropertyChanged(nameof(IsLabeled));
            }
        }
    }

    public bool IsLabeled => !string.IsNullOrWhiteSpace(_label);

    // What to show as the primary name on the card: the user's name, or
    // failing that the auto-generated measurement name.
    public string DisplayName => !string.IsNullOrWhiteSpace(_label) ? _label : _autoName;

    // Secondary line shown under the name.
    //   - labeled group   → "Auto-name · Count"
    //   - unlabeled group → "Count"
    public string SubtitleText
    {
        get
        {
            // Unlabeled cards already show the auto-name as DisplayName, so repeating it here
            // would duplicate it.
            if (string.IsNullOrWhiteSpace(_label)) return _countDisplay;   // just the count
            var hasAuto = !string.IsNullOrWhiteSpace(_autoName);
            var hasCount = !string.IsNullOrWhiteSpace(_countDisplay);
            // Label "Kitchen", auto-name "Linear 3" and count "4 items" give "Linear 3 · 4 items".
            if (hasAuto && hasCount) return $"{_autoName} · {_countDisplay}";
            if (hasAuto) return _autoName;
            if (hasCount) return _countDisplay;
            return "";
        }
    }

    bool _isEditing;
    public bool IsEditing { get => _isEditing; set => SetProperty(ref _isEditing, value); }

    string _editValue = "";
    public string EditValue { get => _editValue; set => SetProperty(ref _editValue, value); }

    bool _isActive;
    public bool IsActive { get => _isActive; set => SetProperty(ref _isActive, value); }

    Models.WorksheetRow? _linkedRow;
    public Models.WorksheetRow? LinkedRow
    {
        get => _linkedRow;
        set => SetProperty(ref _linkedRow, value);
    }
}

public class MarkupCategoryGroup : ObservableObject
{
    public string Name { get; init; } = "";
    public ObservableCollection<MarkupGroupSummary> Items { get; } = new();

    bool _isExpanded = true;
    public bool IsExpanded { get => _isExpanded; set => SetProperty(ref _isExpanded, value); }

    bool _hasItems;
    /// <summary>
    /// Set by callers rather than derived from Items, so it must be updated whenever Items changes.
    /// </summary>
    public bool HasItems { get => _hasItems; set => SetProperty(ref _hasItems, value); }
}
