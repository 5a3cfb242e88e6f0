using Evtavan.Licensing.Models;

namespace Evtavan.Licensing
{
    /// <summary>
    /// Top-level entry point for the embedded licensing flow.
    /// </summary>
    public class LicenseService
    {
        private readonly LicenseOptions _options;
        private readonly LicenseClient _client;
        private readonly LicenseStorage _storage;
        private readonly TrialStorage _trialStorage;
        private readonly string _machineId;
        private DateTime? _trialStart;

        public LicenseInfo? Current { get; private set; }

        /// <summary>The options the service was constructed with — read-only after construction.</summary>
        public LicenseOptions Options => _options;

        public LicenseService(LicenseOptions options)
        {
            if (string.IsNullOrWhiteSpace(options.ProductSlug))
                throw new ArgumentException("LicenseOptions.ProductSlug is required.");
            if (string.IsNullOrWhiteSpace(options.ProductName))
                throw new ArgumentException("LicenseOptions.ProductName is required.");
            if (string.IsNullOrWhiteSpace(options.AppFolder))
                throw new ArgumentException("LicenseOptions.AppFolder is required.");

            _options = options;
            _client = new LicenseClient(options);
            _storage = new LicenseStorage(options);
            _trialStorage = new TrialStorage(options);
            // Computed once per service. The same ID is sent on activation and deactivation and is
            // checked against the trial record, so all three must agree.
            _machineId = MachineFingerprint.Compute();
            // A missing, corrupt or other-user license file loads as null, which leaves the
            // service unactivated.
            Current = _storage.Load();
            // Trial storage is read only when a trial window is configured. With TrialDays at
            // zero, _trialStart stays null and every trial property reports false or zero.
            _trialStart = options.TrialDays > 0 ? _trialStorage.Load(_machineId) : null;
        }

        /// <summary>
        /// An expired cached license counts as not activated, which lets the trial properties apply
        /// again.
        /// </summary>
        public bool IsActivated => Current is not null && !Current.IsExpired;

        // ---------------------------------------------------------------
        // Free trial
        // ---------------------------------------------------------------

        /// <summary>True if the product was built with a trial window.</summary>
        public bool TrialEnabled => _options.TrialDays > 0;

        /// <summary>True once the user has explicitly started their trial on this machine.</summary>
        public bool TrialStarted => _trialStart.HasValue;

        /// <summary>UTC timestamp at which the trial expires, or null if not started / disabled.</summary>
        public DateTime? TrialEndsAt => _trialStart?.AddDays(_options.TrialDays);

        /// <summary>True if a trial has been started and is still within its window.</summary>
        public bool IsTrialActive =>
            !IsActivated && TrialEndsAt is { } end && DateTime.UtcNow < end;

        /// <summary>Whole days left in the trial. Zero if not active.</summary>
        public int TrialDaysRemaining =>
            IsTrialActive
                ? Math.Max(1, (int)Math.Ceiling((TrialEndsAt!.Value - DateTime.UtcNow).TotalDays))
                : 0;

        /// <summary>True if the product has a trial configured and the user has not yet started it.</summary>
        public bool TrialAvailable => TrialEnabled && !TrialStarted && !IsActivated;

        /// <summary>True if the trial was started but has now expired (and the user is not activated).</summary>
        public bool TrialExpired => TrialEnabled && TrialStarted && !IsTrialActive && !IsActivated;

        /// <summary>
        /// User-initiated trial start. Idempotent: a second call after
        /// the trial has begun has no effect. Returns true if the trial
        /// is currently active after the call.
        /// </summary>
        public bool StartTrial()
        {
            // Returns false without touching storage when trials are off or a license is active,
            // so an activated user never starts a trial clock.
            if (!TrialEnabled || IsActivated) return false;
            // Start keeps any earlier recorded start, so a repeat call gets the original timestamp
            // instead of a fresh window.
            _trialStart = _trialStorage.Start(_machineId);
            // False here means the stored start is already more than TrialDays old.
            return IsTrialActive;
        }

        /// <summary>
        /// Validate the given key against the server, and on success
        /// register this machine as one of its seats and persist the
        /// license locally. Returns a user-presentable result.
        /// </summary>
        public async Task<ActivationResult> ActivateAsync(string key)
        {
            // The key is trimmed and upper-cased before it is sent or stored. For example, "
            // abcd-1234 " becomes "ABCD-1234".
            var trimmed = (key ?? "").Trim().ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(trimmed))
                return new ActivationResult(false, "Please enter your license key.");

            try
            {
                // Activation must succeed before validation is tried. Any failure in either step
                // returns before anything is written locally.
                var act = await _client.ActivateAsync(trimmed, _machineId);
                if (act is null) return new ActivationResult(false, "Server returned an unexpected response.");
                if (!act.Activated) return new ActivationResult(false, act.Message ?? "Activation failed.");

                // Re-validate to get the canonical metadata back.
                var val = await _client.ValidateAsync(trimmed);
                if (val is null || !val.Valid)
                    return new ActivationResult(false, val?.Message ?? "License could not be verified after activation.");

                // Null server fields fall back to the options or defaults. A MaxSeats of zero,
                // which is also what an absent field deserialises to, is stored as 1.
                var info = new LicenseInfo
                {
                    LicenseKey = trimmed,
                    LicensedToName = val.LicensedTo ?? "",
                    LicensedToEmail = val.Email ?? "",
                    ProductSlug = val.ProductSlug ?? _options.ProductSlug,
                    ProductName = val.Product ?? _options.ProductName,
                    Status = val.Status ?? "Active",
                    MaxSeats = val.MaxSeats == 0 ? 1 : val.MaxSeats,
                    IssuedAt = val.IssuedAt ?? DateTime.UtcNow,
                    ExpiresAt = val.ExpiresAt,
                    LastValidatedAt = DateTime.UtcNow,
                    MachineId = _machineId,
                };
                // Saved before Current is set, so if Save throws, the catch below reports it and
                // Current keeps its previous value.
                _storage.Save(info);
                Current = info;

                return new ActivationResult(true, act.Message ?? "Activated.");
            }
            catch (HttpRequestException)
            {
                return new ActivationResult(false, "Could not reach the license server. Check your internet connection.");
            }
            catch (TaskCanceledException)
            {
                // This also covers the HttpClient timeout taken from HttpTimeout.
                return new ActivationResult(false, "License server request timed out. Please try again.");
            }
            catch (Exception ex)
            {
                return new ActivationResult(false, $"Unexpected error: {ex.Message}");
            }
        }

        /// <summary>
        /// Re-validate the cached license. Cheap, so call it at app
        /// launch. If the server is unreachable, falls back to the
        /// cached state for up to <see cref="LicenseOptions.OfflineGracePeriod"/>.
        /// </summary>
        public async Task<RefreshResult> RefreshAsync()
        {
            if (Current is null)
                return new RefreshResult(false, "No license to refresh.");

            try
            {
                var val = await _client.ValidateAsync(Current.LicenseKey);
                if (val is null) return new RefreshResult(false, "Server returned an unexpected response.");

                // A definite "invalid" from the server removes the cached license at once. Only
                // network failures and timeouts reach the offline grace period.
                if (!val.Valid)
                {
                    _storage.Delete();
                    Current = null;
                    return new RefreshResult(false, val.Message ?? "License is no longer valid.");
                }

                // Null or zero fields keep their cached values, but ExpiresAt is copied as-is, so
                // a null from the server clears the expiry.
                Current.LicensedToName = val.LicensedTo ?? Current.LicensedToName;
                Current.LicensedToEmail = val.Email ?? Current.LicensedToEmail;
                Current.Status = val.Status ?? Current.Status;
                Current.MaxSeats = val.MaxSeats == 0 ? Current.MaxSeats : val.MaxSeats;
                Current.ExpiresAt = val.ExpiresAt;
                // Only a successful validation moves LastValidatedAt, which anchors the offline
                // grace period.
                Current.LastValidatedAt = DateTime.UtcNow;
                _storage.Save(Current);

                return new RefreshResult(true, "License is valid.");
            }
            catch (HttpRequestException)
            {
                return GraceOrFail();
            }
            catch (TaskCanceledException)
            {
                return GraceOrFail();
            }
            catch (Exception ex)
            {
                // Other exceptions, such as a malformed JSON body, fail without the grace period
                // and without deleting the cached license.
                return new RefreshResult(false, $"Unexpected error: {ex.Message}");
            }
        }

        private RefreshResult GraceOrFail()
        {
            if (Current is null) return new RefreshResult(false, "No license to refresh.");

            // Example: last validated 3.6 days ago with a 7-day grace period succeeds with "3d
            // ago". TotalDays is truncated, so anything under 24 hours reads "earlier today".
            var sinceLast = DateTime.UtcNow - Current.LastValidatedAt;
            if (sinceLast < _options.OfflineGracePeriod)
            {
                var days = (int)sinceLast.TotalDays;
                return new RefreshResult(true, days == 0
                    ? "Offline - last verified earlier today."
                    : $"Offline - last verified {days}d ago.");
            }

            return new RefreshResult(false,
                $"Could not reach license server and grace period " +
                $"({_options.OfflineGracePeriod.TotalDays:0} days) has expired.");
        }

        public async Task<DeactivateResult> DeactivateAsync()
        {
            // Having no cached license counts as success, so repeated calls are harmless.
            if (Current is null) return new DeactivateResult(true, "Already deactivated.");

            try
            {
                // The response is ignored. Neither a false Deactivated nor a network error keeps
                // the local license.
                await _client.DeactivateAsync(Current.LicenseKey, _machineId);
            }
            catch
            {
                // Best-effort — clear local state regardless.
            }

            _storage.Delete();
            Current = null;
            return new DeactivateResult(true, "Deactivated.");
        }

        public record ActivationResult(bool Success, string Message);
        public record RefreshResult(bool Success, string Message);
        public record DeactivateResult(bool Success, string Message);
    }
}
