/*
 * Shows a modal that lets the user choose which sheets of a SheetSet to print, and reports that
 * choice through Scope. The constructor computes counts from the document, writes them into each
 * option's sub-label and disables options that would resolve to nothing. OK maps the checked
 * option to a PrintScope and closes with DialogResult true. The caller can then pass Scope, the
 * same document and current index to the static ResolvePageIndices to get zero-based page indices.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Evtavan.Plans.Models;

namespace Evtavan.Plans.Views;

/// <summary>
/// Modal asking the user which pages to print. Options that would
/// resolve to nothing are disabled.
/// </summary>
public partial class PrintScopeDialog : Window
{
    /// <summary>
    /// Set only by the OK handler; on cancel it keeps the enum's default value.
    /// </summary>
    public PrintScope Scope { get; private set; }

    public PrintScopeDialog(Plans.Models.SheetSet doc, int currentPageIndex)
    {
        InitializeComponent();

        int total = doc.PageCount;
        int withMarkups = CountPagesWithMarkups(doc);

        // Populate sub-labels with concrete counts so the user knows what
        // each option resolves to before they commit.
        ScopeAllSub.Text = total == 1 ? "1 page" : $"{total} pages";
        // The sheet number is shown one-based; an index outside the page list, such as -1,
        // disables this option.
        if (currentPageIndex >= 0 && currentPageIndex < doc.Pages.Count)
            ScopeCurrentSub.Text = $"Sheet {currentPageIndex + 1} — {doc.Pages[currentPageIndex].DisplayName}";
        else
        {
            ScopeCurrent.IsEnabled = false;
            ScopeCurrentSub.Text = "No page is active";
        }
        if (withMarkups > 0)
            ScopeWithMarkupsSub.Text = withMarkups == 1 ? "1 page has markups" : $"{withMarkups} pages have markups";
        else
        {
            ScopeWithMarkups.IsEnabled = false;
            ScopeWithMarkupsSub.Text = "No pages have markups yet";
        }
    }

    /// <summary>
    /// Each page counts once however many markups it holds, and markups with out-of-range indices
    /// are ignored: markups on pages 2, 2 and 5 of a 6-page set give 2.
    /// </summary>
    private static int CountPagesWithMarkups(Plans.Models.SheetSet doc)
    {
        if (doc.PageCount <= 0) return 0;
        var seen = new bool[doc.PageCount];
        foreach (var m in doc.Markups)
            if (m.PageIndex >= 0 && m.PageIndex < seen.Length) seen[m.PageIndex] = true;
        int n = 0;
        for (int i = 0; i < seen.Length; i++) if (seen[i]) n++;
        return n;
    }

    /// <summary>
    /// Materializes the page indices for the chosen scope.
    /// </summary>
    public static List<int> ResolvePageIndices(PrintScope scope, Plans.Models.SheetSet doc, int currentPageIndex)
    {
        switch (scope)
        {
            case PrintScope.CurrentPage:
                return currentPageIndex >= 0 && currentPageIndex < doc.PageCount
                    ? new List<int> { currentPageIndex }
                    : new List<int>();
            case PrintScope.PagesWithMarkups:
                var seen = new bool[doc.PageCount];
                foreach (Markup m in doc.Markups)
                    if (m.PageIndex >= 0 && m.PageIndex < seen.Length) seen[m.PageIndex] = true;
                // Uses the same marking as CountPagesWithMarkups and returns indices in ascending
                // page order.
                return Enumerable.Range(0, doc.PageCount).Where(i => seen[i]).ToList();
            default:
                // AllPages and any other value yield every index from 0 to PageCount - 1.
                return Enumerable.Range(0, doc.PageCount).ToList();
        }
    }

    private void OnOkClick(object sender, RoutedEventArgs e)
    {
        // If neither specific option is checked, the scope falls back to AllPages.
        if (ScopeCurrent.IsChecked == true) Scope = PrintScope.CurrentPage;
        else if (ScopeWithMarkups.IsChecked == true) Scope = PrintScope.PagesWithMarkups;
        else Scope = PrintScope.AllPages;
        DialogResult = true;
        Close();
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
