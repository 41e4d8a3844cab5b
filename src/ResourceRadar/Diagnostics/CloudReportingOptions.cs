namespace ResourceRadar.Diagnostics;

internal sealed record CloudReportingOptions
{
    // The code names no endpoint for the product's reporting service, so the production options carry
    // none: sends report "unavailable" until an endpoint is set here.
    public static CloudReportingOptions Production { get; } = new();

    public Uri? Endpoint { get; init; }
    public TimeSpan RequestTimeout { get; init; } = TimeSpan.FromSeconds(30);
    public TimeSpan HeartbeatInterval { get; init; } = TimeSpan.FromHours(24);
    public TimeSpan HeartbeatCheckInterval { get; init; } = TimeSpan.FromHours(1);
}
