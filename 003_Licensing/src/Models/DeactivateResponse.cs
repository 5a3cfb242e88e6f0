/*
 * Maps the deactivate reply; LicenseService awaits the call but ignores this result.
 */
using System.Text.Json.Serialization;

namespace Evtavan.Licensing.Models
{
    public class DeactivateResponse
    {
        [JsonPropertyName("deactivated")]
        public bool Deactivated { get; set; }

        [JsonPropertyName("message")]
        public string? Message { get; set; }
    }
}
