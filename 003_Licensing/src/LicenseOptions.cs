namespace Evtavan.Licensing
{
    /// <summary>
    /// Configuration for an embedded license client. Set on the consuming
    /// application's <see cref="LicenseService"/> via <see cref="LicenseService.Options"/>.
    /// </summary>
    public class LicenseOptions
    {
        /// <summary>URL of the Evtavan license-server, e.g. https://license.example</summary>
        // Override with the EVTAVAN_LICENSE_API_URL env var to use another license-server.
        public string ApiBaseUrl { get; set; } =
            Environment.GetEnvironmentVariable("EVTAVAN_LICENSE_API_URL") is { } url && !string.IsNullOrWhiteSpace(url) ? url : "https://license.example";

        /// <summary>The product's slug as registered on the license-server (e.g. "evtavan-companion").</summary>
        public string ProductSlug { get; set; } = "";

        /// <summary>Display name of the product, shown in the activation dialog.</summary>
        public string ProductName { get; set; } = "";

        /// <summary>Subfolder under %LOCALAPPDATA% where license.dat is stored.</summary>
        public string AppFolder { get; set; } = "";

        /// <summary>URL the user is sent to when they don't yet have a key.</summary>
        public string StoreUrl { get; set; } = "";

        /// <summary>How long a previously-validated license may be used without contacting the server.</summary>
        public TimeSpan OfflineGracePeriod { get; set; } = TimeSpan.FromDays(14);

        /// <summary>User-Agent string sent to the server.</summary>
        public string UserAgent { get; set; } = "EvtavanLicensingClient/1.0";

        /// <summary>HTTP timeout for license-server requests.</summary>
        public TimeSpan HttpTimeout { get; set; } = TimeSpan.FromSeconds(15);

        /// <summary>
        /// Free trial length in days. Set to 0 (the default) to disable
        /// the trial entirely — the product then behaves as a hard gate
        /// exactly as before. When greater than 0, the consuming app
        /// can check <see cref="LicenseService.TrialAvailable"/> at
        /// launch and call <see cref="LicenseService.StartTrial"/> to
        /// grant a clock-locked, machine-locked free period. After the
        /// trial expires, the standard activation flow is the only way
        /// to continue.
        /// </summary>
        public int TrialDays { get; set; } = 0;
    }
}
