using Evtavan.Licensing;

namespace Evtavan.Plans.Services;

/// <summary>
/// The 30-day evaluation, as the start-up gate and the trial dialogs see it. Kept by the
/// licence service's own machine-locked trial (<see cref="LicenseOptions.TrialDays"/>).
/// </summary>
public class TrialState
{
    private readonly LicenseService _license;

    /// <summary>
    /// Binds to the app-wide App.License.
    /// </summary>
    public TrialState() : this(App.License) { }

    public TrialState(LicenseService license) { _license = license; }

    /// <summary>
    /// Every value is read live from the licence service, so it changes as the trial starts or
    /// ends.
    /// </summary>
    public bool IsTrialActive => _license.IsTrialActive;
    public bool IsTrialExpired => _license.TrialExpired;
    public bool CanStartTrial => _license.TrialAvailable;

    /// <summary>UTC end of the trial; null until it is started.</summary>
    public DateTime? ExpiresAt => _license.TrialEndsAt;

    /// <summary>Starts the trial on this machine. False when it can't (already used, or activated).
    /// The trial is held per machine; the e-mail is only asked for by the dialog.</summary>
    public bool Start(string email) => _license.StartTrial();
}
