using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Evtavan.Licensing;
using Evtavan.Licensing.WindowsForms;
using LordeNix;
using Xunit;

// Tests change process-wide state (profile folders, the stand-ins): run them one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenvaLinManager.Tests;

/// <summary>
/// The start: the licence gate Program puts before MainForm, and the shell it opens.
/// Each test runs in a temporary profile (XDG folders), never the real one.
/// </summary>
public class StartTests : IDisposable
{
    private readonly string _profile = Path.Combine(Path.GetTempPath(), "renvalin-start-" + Guid.NewGuid().ToString("N"));
    private readonly string? _dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly string? _configHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    public StartTests()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_profile, "data"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(_profile, "config"));
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _configHome);
        try { Directory.Delete(_profile, true); } catch { }
    }

    /// <summary>The options Program itself gives the licence service.</summary>
    private static LicenseOptions ProgramOptions() =>
        (LicenseOptions)typeof(Program).GetField("LicenseOpts", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;

    [Fact]
    public void MainForm_LoadsTheConfiguredDatabaseAndListsTheViews()
    {
        using var form = new MainForm();

        Assert.Equal("RenvaLin", form.Database.CurrentDatabase);
        Assert.Equal(new[] { "RenvaLin", "RenvaLin_Archive" }, form.Database.KnownDatabases);
        Assert.NotEmpty(form.ViewTitles);
        Assert.Contains("RenvaLin", form.Text);
    }

    [Fact]
    public void Gate_StartingTheTrialLetsTheProgramIn()
    {
        var license = new LicenseService(ProgramOptions());
        Assert.False(license.IsActivated || license.IsTrialActive);   // the gate shows the activation form

        using var form = new ActivationForm(license);
        form.StartTrial();

        Assert.Equal(DialogResult.OK, form.DialogResult);
        Assert.True(license.IsTrialActive);
        Assert.Equal(7, license.TrialDaysRemaining);
        Assert.True(new LicenseService(ProgramOptions()).IsTrialActive);   // the next start lets it in too
    }

    [Fact]
    public void Gate_AnExpiredTrialKeepsTheProgramOut()
    {
        var options = ProgramOptions();
        WriteTrialStart(options, DateTime.UtcNow.AddDays(-8));
        var license = new LicenseService(options);

        Assert.True(license.TrialExpired);
        Assert.False(license.IsActivated || license.IsTrialActive);

        using var form = new ActivationForm(license);
        Assert.Contains("expired", form.StatusMessage);
        form.StartTrial();
        Assert.False(license.IsTrialActive);
        Assert.NotEqual(DialogResult.OK, form.DialogResult);
    }

    /// <summary>Writes the trial record TrialStorage keeps: DPAPI-protected JSON beside license.dat.</summary>
    private static void WriteTrialStart(LicenseOptions options, DateTime startUtc)
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), options.AppFolder, "trial.dat");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var json = $"{{\"StartUtc\":\"{startUtc:O}\",\"MachineId\":\"{MachineFingerprint.Compute()}\"}}";
        File.WriteAllBytes(path, ProtectedData.Protect(Encoding.UTF8.GetBytes(json), null, DataProtectionScope.CurrentUser));
    }
}
