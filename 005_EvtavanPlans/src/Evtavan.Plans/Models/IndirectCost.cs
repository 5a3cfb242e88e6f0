/*
 * Holds one named indirect cost that notifies bound views when it changes and computes its cost
 * from a base amount.
 */
using System;
using System.Text.Json.Serialization;
using Evtavan.Licensing.Wpf.Mvvm;

namespace Evtavan.Plans.Models;

public class IndirectCost : ObservableObject
{
    private string _name = "";
    private IndirectCostType _type;
    private double _value;

    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public string Name { get => _name; set => SetProperty(ref _name, value); }
    public IndirectCostType Type
    {
        get => _type;
        // Also raises change notices for IsPercentage and IsAmount, which have no setters and
        // derive from Type.
        set { if (SetProperty(ref _type, value)) { OnPropertyChanged(nameof(IsPercentage)); OnPropertyChanged(nameof(IsAmount)); } }
    }
    [JsonIgnore] public bool IsPercentage => _type == IndirectCostType.Percentage;
    [JsonIgnore] public bool IsAmount => _type == IndirectCostType.Amount;
    public double Value { get => _value; set => SetProperty(ref _value, value); }

    /// <summary>
    /// For example, Percentage with Value 12.5 on a base of 2000 gives 250, Amount returns Value
    /// unchanged, and any other type gives 0.
    /// </summary>
    public double ComputedAmount(double baseAmount) => _type switch
    {
        IndirectCostType.Percentage => baseAmount * _value / 100.0,
        IndirectCostType.Amount => _value,
        _ => 0.0
    };
}
