using Evtavan.Licensing;

namespace RenvaLinManager.Tests.Licensing;

/// <summary>
/// A new user's profile in a temp folder for one test, with EVTAVAN_LICENSE_API_URL pointing at a licence server.
/// Mono reads HOME once per process, but follows XDG_DATA_HOME (LocalApplicationData: license.dat, trial.dat) and
/// XDG_CONFIG_HOME (ApplicationData: the trial marker, and Mono's DPAPI key, which it keeps in memory per AppDomain
/// once loaded) when they change; the constructor checks that both folders really moved here.
/// </summary>
public sealed class TempProfile : IDisposable
{
    private static readonly string[] Variables = { "XDG_DATA_HOME", "XDG_CONFIG_HOME", "EVTAVAN_LICENSE_API_URL" };
    /// <summary>
    /// Field initializers run before the constructor body, so this captures the caller's values
    /// before they are replaced. A null value removes the variable again in Dispose.
    /// </summary>
    private readonly Dictionary<string, string?> _saved = Variables.ToDictionary(v => v, Environment.GetEnvironmentVariable);

    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, so each test gets its own folder.
    /// </summary>
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "evtavan-profile-" + Guid.NewGuid().ToString("N"));

    public TempProfile(string licenseServerUrl)
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, ".local/share"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, ".config"));
        Environment.SetEnvironmentVariable("EVTAVAN_LICENSE_API_URL", licenseServerUrl);
        // Without this check, a platform that ignores the variables would let tests read and write
        // the real user's licence files.
        foreach (var folder in new[] { Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolder.ApplicationData })
            if (!Environment.GetFolderPath(folder).StartsWith(Root))
                throw new InvalidOperationException($"{folder} does not follow the temp profile.");
    }

    /// <summary>RenvaLin Manager's licensing, as the program sets it up (Program.LicenseOpts) at each launch.</summary>
    public static LicenseOptions Options() => new()
    {
        ProductSlug = "evtavan-renvalin-manager",
        ProductName = "Evtavan RenvaLin Manager",
        AppFolder   = @"Evtavan\RenvaLin",
        StoreUrl    = "https://www.store.example/store/evtavan-renvalin-manager",
        TrialDays   = 7,
    };

    /// <summary>Path of a file in the program's licence folder (LocalApplicationData\AppFolder).</summary>
    public string LicenseFile(string name) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Options().AppFolder, name);

    public void Dispose()
    {
        foreach (var v in _saved) Environment.SetEnvironmentVariable(v.Key, v.Value);
        // Variables are restored first, then the folder is deleted with everything written into
        // it.
        if (Directory.Exists(Root)) Directory.Delete(Root, true);
    }
}
