/*
 * Wraps the license server's validate, activate and deactivate calls. Each call builds its URL
 * from ApiBaseUrl, sends one request and deserializes the JSON body into its response model.
 * LicenseService holds one instance and turns the results and exceptions into user-facing
 * messages.
 */
using System.Net.Http.Json;
using Evtavan.Licensing.Models;

namespace Evtavan.Licensing
{
    /// <summary>
    /// HTTP client for the license-server endpoints. Stateless — one
    /// instance per consuming application is fine.
    /// </summary>
    public class LicenseClient
    {
        private readonly HttpClient _http;
        private readonly LicenseOptions _options;

        public LicenseClient(LicenseOptions options)
        {
            _options = options;
            // When this timeout elapses the call throws TaskCanceledException, which
            // LicenseService reports as a timeout, or falls back to the offline grace period on
            // refresh.
            _http = new HttpClient { Timeout = options.HttpTimeout };
            _http.DefaultRequestHeaders.UserAgent.ParseAdd(options.UserAgent);
        }

        public async Task<ValidateResponse?> ValidateAsync(string key, CancellationToken ct = default)
        {
            // The key and slug are escaped so characters such as '&' or '+' cannot split or alter
            // the query string.
            var url = $"{_options.ApiBaseUrl}/api/license/validate" +
                      $"?key={Uri.EscapeDataString(key)}&product={Uri.EscapeDataString(_options.ProductSlug)}";
            var resp = await _http.GetAsync(url, ct);
            // The body is parsed without checking the status code; a literal JSON null returns
            // null and a non-JSON body throws.
            return await resp.Content.ReadFromJsonAsync<ValidateResponse>(cancellationToken: ct);
        }

        public async Task<ActivateResponse?> ActivateAsync(string key, string machineId, CancellationToken ct = default)
        {
            // The anonymous object's property names become the request's JSON field names.
            var body = new { licenseKey = key, machineId };
            var resp = await _http.PostAsJsonAsync($"{_options.ApiBaseUrl}/api/license/activate", body, ct);
            return await resp.Content.ReadFromJsonAsync<ActivateResponse>(cancellationToken: ct);
        }

        public async Task<DeactivateResponse?> DeactivateAsync(string key, string machineId, CancellationToken ct = default)
        {
            var body = new { licenseKey = key, machineId };
            var resp = await _http.PostAsJsonAsync($"{_options.ApiBaseUrl}/api/license/deactivate", body, ct);
            return await resp.Content.ReadFromJsonAsync<DeactivateResponse>(cancellationToken: ct);
        }
    }
}
