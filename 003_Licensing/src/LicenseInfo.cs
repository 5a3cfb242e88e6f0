namespace Evtavan.Licensing
{
    /// <summary>
    /// Cached license state, persisted to user-profile storage so the
    /// app can boot without an internet connection.
    /// </summary>
    public class LicenseInfo
    {
        public string LicenseKey { get; set; } = "";
        public string LicensedToName { get; set; } = "";
        public string LicensedToEmail { get; set; } = "";
        public string ProductSlug { get; set; } = "";
        public string ProductName { get; set; } = "";
        public string Status { get; set; } = "Active";
        /// <summary>
        /// Defaults to one seat. The service also stores 1 whenever the server reports zero.
        /// </summary>
        public int MaxSeats { get; set; } = 1;
        public DateTime IssuedAt { get; set; }
        public DateTime? ExpiresAt { get; set; }
        public DateTime LastValidatedAt { get; set; }
        public string MachineId { get; set; } = "";

        /// <summary>
        /// Compared against UtcNow, so ExpiresAt is expected in UTC. A null ExpiresAt never
        /// expires.
        /// </summary>
        public bool IsExpired => ExpiresAt.HasValue && ExpiresAt.Value < DateTime.UtcNow;
    }
}
