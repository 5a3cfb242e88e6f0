/*
 * Tells the user that the evaluation period has ended. It shows the expiry date in local time when
 * the trial records one, and it can open a purchase page through the shell. The caller reads
 * DialogResult, which OnEnterKey sets to true and OnQuit sets to false.
 */
using System;
using System.Diagnostics;
using System.Windows;
using Evtavan.Licensing;
using Evtavan.Plans.Services;

namespace Evtavan.Plans.Views;

/// <summary>
/// Shown when the 30-day evaluation has run out.
/// </summary>
public partial class TrialExpiredDialog : Window
{
    private readonly LicenseService _license;

    public TrialExpiredDialog(LicenseService license, TrialState trial)
    {
        InitializeComponent();
        _license = license;

        // ExpiresAt is nullable; the property pattern binds exp only when it holds a value, and
        // otherwise the undated message is used.
        if (trial.ExpiresAt is { } exp)
        {
            DateTime local = exp.ToLocalTime();
            ExpiryDetailText.Text =
                $"Your 30-day evaluation ended on {local:MMMM d, yyyy}. " +
                "Saved projects, exports, and PDFs you've already produced are unaffected.";
        }
        else
        {
            ExpiryDetailText.Text =
                "Your 30-day evaluation has ended. " +
                "Saved projects, exports, and PDFs you've already produced are unaffected.";
        }
    }

    private void OnBuy(object sender, RoutedEventArgs e)
    {
        // Falls back to ApiBaseUrl when StoreUrl is null, empty or whitespace.
        string url = string.IsNullOrWhiteSpace(_license.Options.StoreUrl)
            ? _license.Options.ApiBaseUrl
            : _license.Options.StoreUrl;
        // UseShellExecute lets the shell open the URL in its default handler; any launch failure
        // is swallowed, so the click does nothing.
        try { Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true }); }
        catch { /* if no browser, nothing to do */ }
    }

    private void OnEnterKey(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    private void OnQuit(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
