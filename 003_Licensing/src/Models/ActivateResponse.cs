/*
 * Maps the activate endpoint's JSON reply. LicenseService reads only Activated and Message, and
 * any missing field keeps its default.
 */
using System.Text.Json.Serialization;

namespace Evtavan.Licensing.Models
{
    public class ActivateResponse
    {
        [JsonPropertyName("activated")]
        public bool Activated { get; set; }

        [JsonPropertyName("message")]
        public string? Message { get; set; }

        [JsonPropertyName("seatsUsed")]
        public int SeatsUsed { get; set; }

        [JsonPropertyName("maxSeats")]
        public int MaxSeats { get; set; }
    }
}
