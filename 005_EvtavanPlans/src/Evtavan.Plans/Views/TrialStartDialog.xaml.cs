/*
 * Collects an email on first launch and asks TrialState to start an evaluation for it. The dialog
 * closes with DialogResult true only when that start succeeds. Input is trimmed and checked
 * against a loose pattern before Start is called. A false return from Start is reported as an
 * existing trial, and the dialog stays open. Any status message is hidden again as soon as the
 * email text changes.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Windows;
using Evtavan.Licensing;
using Evtavan.Plans.Services;

namespace Evtavan.Plans.Views;

/// <summary>
/// First-launch dialog. Collects an email and starts the 30-day evaluation.
/// </summary>
public partial class TrialStartDialog : Window
{
    private readonly LicenseService _license;
    private readonly TrialState _trial;

    public TrialStartDialog(LicenseService license, TrialState trial)
    {
        InitializeComponent();
        _license = license;
        _trial = trial;
    }

    private void OnEmailChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        StatusText.Visibility = Visibility.Collapsed;
    }

    private void OnStartTrial(object sender, RoutedEventArgs e)
    {
        // Null text is treated as empty and trimmed, so surrounding spaces don't fail the pattern
        // check.
        string email = (EmailBox.Text ?? "").Trim();
        if (!IsLikelyEmail(email))
        {
            ShowStatus("Please enter a valid email address.", isError: true);
            EmailBox.Focus();
            return;
        }

        // When Start returns false, the dialog stays open with DialogResult unset so the user can
        // cancel or buy.
        if (!_trial.Start(email))
        {
            ShowStatus(
                "A trial is already recorded for this machine.",
                isError: true);
            return;
        }

        DialogResult = true;
        Close();
    }

    private void OnEnterKey(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void OnBuy(object sender, RoutedEventArgs e)
    {
        string url = string.IsNullOrWhiteSpace(_license.Options.StoreUrl)
            ? _license.Options.ApiBaseUrl
            : _license.Options.StoreUrl;
        try { Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true }); }
        catch { /* if no browser, nothing to do */ }
    }

    /// <summary>
    /// The status line is made visible here because OnEmailChanged collapses it on every edit.
    /// </summary>
    private void ShowStatus(string text, bool isError)
    {
        StatusText.Text = text;
        StatusText.Foreground = new System.Windows.Media.SolidColorBrush(isError
            ? System.Windows.Media.Color.FromRgb(0xB9, 0x1C, 0x1C)
            : System.Windows.Media.Color.FromRgb(0x16, 0xA3, 0x4A));
        StatusText.Visibility = Visibility.Visible;
    }

    private static bool IsLikelyEmail(string s)
        => !string.IsNullOrWhiteSpace(s) && Regex.IsMatch(s, @"^[^@\s]+@[^@\s]+\.[^@\s]+$");
}
