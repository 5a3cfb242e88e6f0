using LordeNix;
using Xunit;

// Tests change process-wide state (profile folders, the stand-ins): run them one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenvaLinManager.Tests;

/// <summary>
/// The start: the shell Program opens behind the licence gate (the gate itself: Licensing/LicensingTests).
/// Each test runs in a temporary profile (XDG folders), never the real one.
/// </summary>
public class StartTests : IDisposable
{
    /// <summary>
    /// A unique folder per test instance, so no two tests share a profile.
    /// </summary>
    private readonly string _profile = Path.Combine(Path.GetTempPath(), "renvalin-start-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The previous values are saved so Dispose can restore them.
    /// </summary>
    private readonly string? _dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly string? _configHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    public StartTests()
    {
        // Set before any MainForm is created, so it reads and writes only under the temporary
        // profile.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_profile, "data"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(_profile, "config"));
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _configHome);
        // A failed delete is ignored so cleanup cannot fail the test.
        try { Directory.Delete(_profile, true); } catch { }
    }

    [Fact]
    public void MainForm_LoadsTheConfiguredDatabaseAndListsTheViews()
    {
        using var form = new MainForm();

        Assert.Equal("RenvaLin", form.Database.CurrentDatabase);
        Assert.Equal(new[] { "RenvaLin", "RenvaLin_Archive" }, form.Database.KnownDatabases);
        Assert.NotEmpty(form.ViewTitles);
        Assert.Contains("RenvaLin", form.Text);
    }
}
