namespace ResourceRadar.Diagnostics;

internal sealed record CloudReportingOptions
{
    internal const string EndpointEnvironmentVariable = "RESOURCERADAR_REPORTING_ENDPOINT";

    // The code names no endpoint for the product's reporting service: the production options take it from
    // the RESOURCERADAR_REPORTING_ENDPOINT environment variable (an absolute http/https URI). Unset or not
    // such a URI leaves it null, and sends report "unavailable".
    public static CloudReportingOptions Production => new()
    {
        Endpoint = Uri.TryCreate(Environment.GetEnvironmentVariable(EndpointEnvironmentVariable), UriKind.Absolute, out var endpoint) &&
            (endpoint.Scheme == Uri.UriSchemeHttp || endpoint.Scheme == Uri.UriSchemeHttps)
                ? endpoint
                : null,
    };

    public Uri? Endpoint { get; init; }
    public TimeSpan RequestTimeout { get; init; } = TimeSpan.FromSeconds(30);
    public TimeSpan HeartbeatInterval { get; init; } = TimeSpan.FromHours(24);
    public TimeSpan HeartbeatCheckInterval { get; init; } = TimeSpan.FromHours(1);
}
