using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Evtavan.Plans.Models;

/// <summary>The open document: the pages of one PDF drawing set and everything drawn and priced on them.</summary>
public class SheetSet
{
    /// <summary>The PDF the set was opened from; null for a bundle, whose PDF is extracted.</summary>
    public string? SourcePath { get; set; }

    /// <summary>The <c>.versoplans</c> bundle this set was opened from or last saved to.</summary>
    public string? ProjectPath { get; set; }

    /// <summary>The temp copy of a bundle's PDF.</summary>
    public string? ExtractedTempPdfPath { get; set; }

    public List<SheetPage> Pages { get; } = new();
    public int PageCount => Pages.Count;

    public ObservableCollection<Markup> Markups { get; } = new();
    public List<Calibration> Calibrations { get; } = new();
    public List<Bookmark> Bookmarks { get; } = new();
    public Worksheet Worksheet { get; } = new();
}

/// <summary>One page (sheet) of the set.</summary>
public class SheetPage
{
    public int Index { get; set; }
    /// <summary>Sheet number from the title block, e.g. "A-102".</summary>
    public string PlanNumber { get; set; } = "";
    public string Title { get; set; } = "";
    /// <summary>Display rotation on top of the PDF's own, in degrees.</summary>
    public int RotationOffset { get; set; }

    public string DisplayName
    {
        get
        {
            var name = $"{PlanNumber} {Title}".Trim();
            return name.Length > 0 ? name : $"Page {Index + 1}";
        }
    }
}

/// <summary>The priced bill of materials of the set.</summary>
public class Worksheet
{
    public double GlobalMarginPercent { get; set; }
    public ObservableCollection<WorksheetSection> Sections { get; } = new();
    public ObservableCollection<WorksheetRow> Rows { get; } = new();
    public ObservableCollection<IndirectCost> AdditionalCosts { get; } = new();
    /// <summary>Legacy list, kept as loaded; new costs go to <see cref="AdditionalCosts"/>.</summary>
    public ObservableCollection<IndirectCost> IndirectCosts { get; } = new();
}

/// <summary>A scope section grouping worksheet rows (<see cref="WorksheetRow.SectionId"/>).</summary>
public class WorksheetSection
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
}

/// <summary>The drawing scale of one page: how many units one page unit stands for.</summary>
public class Calibration
{
    public int PageIndex { get; set; }
    public double UnitsPerPoint { get; set; }
    public string Unit { get; set; } = "ft";
}

/// <summary>A named place in the set.</summary>
public class Bookmark
{
    public int PageIndex { get; set; }
    public string Title { get; set; } = "";
}

public enum IndirectCostType
{
    Percentage,
    Amount
}
