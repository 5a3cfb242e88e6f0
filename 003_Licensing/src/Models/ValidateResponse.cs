/*
 * Maps the validate reply that LicenseService copies into LicenseInfo on activation and refresh.
 * Missing strings stay null, so callers fall back to cached or configured values.
 */
using System.Text.Json.Serialization;

namespace Evtavan.Licensing.Models
{
    /// <summary>
    /// Response shape returned by the license-server's
    /// <c>GET /api/license/validate</c> endpoint.
    /// </summary>
    public class ValidateResponse
    {
        [JsonPropertyName("valid")]
        public bool Valid { get; set; }

        [JsonPropertyName("message")]
        public string? Message { get; set; }

        [JsonPropertyName("product")]
        public string? Product { get; set; }

        [JsonPropertyName("productSlug")]
        public string? ProductSlug { get; set; }

        [JsonPropertyName("licensedTo")]
        public string? LicensedTo { get; set; }

        [JsonPropertyName("email")]
        public string? Email { get; set; }

        [JsonPropertyName("status")]
        public string? Status { get; set; }

        /// <summary>
        /// A missing maxSeats reads as 0, which LicenseService replaces with 1 on activation and
        /// with the cached count on refresh.
        /// </summary>
        [JsonPropertyName("maxSeats")]
        public int MaxSeats { get; set; }

        /// <summary>
        /// Null when absent, and refresh copies it over the cached ExpiresAt, so a null there
        /// clears the stored expiry.
        /// </summary>
        [JsonPropertyName("expiresAt")]
        public DateTime? ExpiresAt { get; set; }

        [JsonPropertyName("issuedAt")]
        public DateTime? IssuedAt { get; set; }
    }
}
