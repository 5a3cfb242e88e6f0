namespace Evtavan.Plans.Views;

/// <summary>Which pages <see cref="PrintScopeDialog"/> resolves to.</summary>
public enum PrintScope
{
    /// <summary>
    /// OnOkClick falls back to AllPages when neither of the other two options is checked.
    /// </summary>
    AllPages,
    CurrentPage,
    PagesWithMarkups
}
