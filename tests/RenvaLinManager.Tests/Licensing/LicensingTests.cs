/*
 * Tests the licensing service and its activation form for a fresh user against the collection's
 * licence server, which refuses every key. Each test first creates a TempProfile, so licence and
 * trial files land in a temp folder and the server URL is set before LicenseService reads its
 * options; disposing the profile restores the environment. Activation runs by pumping
 * Application.DoEvents until its task completes. Trial and stored-licence states are set up by
 * writing the files the service reads.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Forms;
using Evtavan.Licensing;
using Evtavan.Licensing.WindowsForms;
using Xunit;

namespace RenvaLinManager.Tests.Licensing;

/// <summary>
/// RenvaLin Manager's licensing (Evtavan.Licensing under Mono) for a new user, against the licence-server
/// stand-in, which refuses every key.
/// </summary>
[Collection("Licensing")]
public class LicensingTests(LicenseStandIn server)
{
    // An empty key is refused before any request: with no server to reach, a request would say so instead.
    [Theory]
    [InlineData("made-up-key", true, "License key MADE-UP-KEY is not recognised by the license server.")]
    [InlineData("  ", false, "Please enter your license key.")]
    [InlineData("made-up-key", false, "Could not reach the license server. Check your internet connection.")]
    public void Activation_form_shows_why_the_key_was_refused_and_stores_nothing(string key, bool serverUp, string expected)
    {
        // When the server is down, the URL uses a port nothing listens on, so the request cannot
        // connect.
        using var profile = new TempProfile(serverUp ? server.Url : $"http://127.0.0.1:{LicenseStandIn.FreePort()}");
        var license = new LicenseService(TempProfile.Options());
        using var form = new ActivationForm(license);

        // The form has exactly one TextBox, the key field.
        form.Controls.OfType<TextBox>().Single().Text = key;
        var activation = form.ActivateAsync();
        while (!activation.IsCompleted) Application.DoEvents();   // the form's awaits come back through its message loop

        Assert.Equal(expected, form.StatusMessage);
        Assert.False(license.IsActivated);
        // A refused key leaves no license.dat in the profile.
        Assert.False(File.Exists(profile.LicenseFile("license.dat")));
    }

    [Fact]
    public void Started_trial_runs_for_its_days_and_cannot_be_started_again()
    {
        using var profile = new TempProfile(server.Url);
        using var form = new ActivationForm(new LicenseService(TempProfile.Options()));

        form.StartTrial();

        // A new service reads the saved trial state, as a later launch would.
        var relaunched = new LicenseService(TempProfile.Options());
        Assert.Equal(DialogResult.OK, form.DialogResult);
        Assert.True(relaunched.IsTrialActive);
        // The expected 7 is TrialDays from TempProfile.Options.
        Assert.Equal(7, relaunched.TrialDaysRemaining);
        Assert.False(relaunched.TrialAvailable);
    }

    [Fact]
    public void Trial_started_longer_ago_than_its_days_is_expired()
    {
        using var profile = new TempProfile(server.Url);
        // Eight days back is one day past the 7-day trial.
        var record = JsonSerializer.SerializeToUtf8Bytes(new { StartUtc = DateTime.UtcNow.AddDays(-8), MachineId = MachineFingerprint.Compute() });
        Directory.CreateDirectory(Path.GetDirectoryName(profile.LicenseFile("trial.dat"))!);
        // Encrypted with DPAPI for the current user, whose key lives under the temp profile's
        // config folder.
        File.WriteAllBytes(profile.LicenseFile("trial.dat"), ProtectedData.Protect(record, null, DataProtectionScope.CurrentUser));

        var license = new LicenseService(TempProfile.Options());
        using var form = new ActivationForm(license);

        Assert.True(license.TrialExpired);
        Assert.False(license.IsTrialActive || license.TrialAvailable);
        Assert.Equal("Your free trial has expired. Enter a license key to continue.", form.StatusMessage);
    }

    [Fact]
    public async Task Deactivate_clears_the_stored_license_though_the_server_refuses()
    {
        using var profile = new TempProfile(server.Url);
        // Saves a licence directly, so the service starts out activated without contacting the
        // server.
        new LicenseStorage(TempProfile.Options()).Save(new LicenseInfo { LicenseKey = "STORED-KEY", IssuedAt = DateTime.UtcNow, LastValidatedAt = DateTime.UtcNow });
        var license = new LicenseService(TempProfile.Options());
        Assert.True(license.IsActivated);

        var result = await license.DeactivateAsync();

        // DeactivateResult is compared by value: success together with this exact message.
        Assert.Equal(new LicenseService.DeactivateResult(true, "Deactivated."), result);
        Assert.False(File.Exists(profile.LicenseFile("license.dat")));
        // A fresh service reading the same profile also finds no licence.
        Assert.False(new LicenseService(TempProfile.Options()).IsActivated);
    }
}
