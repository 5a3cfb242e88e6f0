using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Extensibility;

namespace LordeNix;

/// <summary>
/// Thin wrapper over Application Insights. With an empty connection string
/// nothing is created and every call is a no-op, so nothing is sent.
/// </summary>
public static class Telemetry
{
    private static TelemetryClient? _client;

    public static void Init(string connectionString, string version, string displayName)
    {
        if (string.IsNullOrWhiteSpace(connectionString)) return;

        var config = TelemetryConfiguration.CreateDefault();
        config.ConnectionString = connectionString;
        _client = new TelemetryClient(config);
        _client.Context.Component.Version = version;
        _client.Context.User.AuthenticatedUserId = displayName;
    }

    public static void TrackException(Exception ex, string where)
    {
        _client?.TrackException(ex, new Dictionary<string, string> { ["Where"] = where });
    }

    public static void TrackCrash(string section, string message)
    {
        _client?.TrackEvent("Crash", new Dictionary<string, string> { ["Section"] = section, ["Message"] = message });
    }

    public static void Flush()
    {
        _client?.Flush();
    }
}
