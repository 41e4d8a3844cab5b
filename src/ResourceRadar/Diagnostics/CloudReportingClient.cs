/*
 * Posts diagnostics reports and heartbeats as versioned JSON to paths under one configured
 * endpoint. One HttpClient is shared, with its timeout taken from the options and its User-Agent
 * from the assembly version. Without an endpoint, both calls return a failure result and send
 * nothing. Diagnostics bodies are gzip-compressed, and their failure statuses become user-facing
 * messages. Heartbeats are sent uncompressed and reduce to a success flag. Exceptions from the
 * HTTP call itself are not caught here.
 */
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ResourceRadar.Diagnostics;

internal sealed class CloudReportingClient : ICloudDiagnosticsReporter, ICloudHeartbeatSender, IDisposable
{
    /// <summary>
    /// new Uri(endpoint, path) replaces the endpoint's last segment unless it ends in '/'. So a
    /// base path /api/ gives /api/v1/diagnostics, while /api gives /v1/diagnostics.
    /// </summary>
    internal const string DiagnosticsPath = "v1/diagnostics";
    internal const string HeartbeatPath = "v1/heartbeat";
    private const int SchemaVersion = 1;
    private const string ReportContentType = "text/plain; charset=utf-8";
    private const string UnavailableMessage = "Diagnostics sending is unavailable.";

    private readonly CloudReportingOptions _options;
    private readonly HttpClient _httpClient;

    public CloudReportingClient(CloudReportingOptions options)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _httpClient = new HttpClient { Timeout = options.RequestTimeout };
        _httpClient.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("ResourceRadar", GetAppVersion()));
    }

    public async Task<CloudDiagnosticsSendResult> SendDiagnosticsAsync(
        CloudDiagnosticsSendRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (_options.Endpoint is null)
        {
            return new CloudDiagnosticsSendResult(false, null, UnavailableMessage);
        }

        // User message and reply email are trimmed, while the report text is sent as is. The
        // timestamp is UTC to whole seconds with a literal Z.
        var body = new DiagnosticsUploadBody(
            SchemaVersion,
            request.AnonymousUserId.ToString("D"),
            FormatTimestampUtc(request.ReportGeneratedAtUtc),
            request.UserMessage.Trim(),
            request.ReplyEmail.Trim(),
            ReportContentType,
            request.ReportText);
        // The whole JSON is gzipped in memory. The content type stays JSON and a gzip
        // Content-Encoding is added.
        using var content = new ByteArrayContent(Compress(JsonSerializer.SerializeToUtf8Bytes(body)));
        content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
        content.Headers.ContentEncoding.Add("gzip");

        using var response = await _httpClient
            .PostAsync(new Uri(_options.Endpoint, DiagnosticsPath), content, cancellationToken)
            .ConfigureAwait(false);
        // Any success status counts, even when the response holds no readable reportId, which then
        // comes back null.
        if (response.IsSuccessStatusCode)
        {
            var responseText = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            return new CloudDiagnosticsSendResult(true, ReadReportId(responseText), null);
        }

        // 429 carries the server's Retry-After, 413 gets a size message, and every other status
        // gets a message with its numeric code.
        return response.StatusCode switch
        {
            HttpStatusCode.TooManyRequests => new CloudDiagnosticsSendResult(
                false,
                null,
                "Diagnostics were sent recently. Try again later.",
                ReadRetryAfter(response.Headers.RetryAfter)),
            HttpStatusCode.RequestEntityTooLarge => new CloudDiagnosticsSendResult(
                false,
                null,
                "The diagnostics report is too large to send."),
            _ => new CloudDiagnosticsSendResult(
                false,
                null,
                $"Could not send diagnostics (HTTP {(int)response.StatusCode})."),
        };
    }

    public async Task<CloudHeartbeatSendResult> SendHeartbeatAsync(
        CloudHeartbeatRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (_options.Endpoint is null)
        {
            return new CloudHeartbeatSendResult(false);
        }

        var body = new HeartbeatBody(
            SchemaVersion,
            request.AnonymousUserId.ToString("D"),
            request.AppVersion,
            FormatTimestampUtc(request.SentAtUtc));
        using var content = new ByteArrayContent(JsonSerializer.SerializeToUtf8Bytes(body));
        content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };

        using var response = await _httpClient
            .PostAsync(new Uri(_options.Endpoint, HeartbeatPath), content, cancellationToken)
            .ConfigureAwait(false);
        // Only the status is checked, and the response body is ignored.
        return new CloudHeartbeatSendResult(response.IsSuccessStatusCode);
    }

    public void Dispose()
    {
        _httpClient.Dispose();
    }

    internal static string GetAppVersion()
    {
        var assembly = typeof(CloudReportingClient).Assembly;
        var version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? assembly.GetName().Version?.ToString()
            ?? "unknown";
        // Everything from the first '+' onward, the build metadata, is dropped. A '+' at position
        // 0 leaves the string unchanged.
        var metadataStart = version.IndexOf('+');
        return metadataStart > 0 ? version[..metadataStart] : version;
    }

    private static string FormatTimestampUtc(DateTime value)
    {
        // Invariant culture and a fixed pattern keep the value independent of the user's locale.
        return DiagnosticsTimestamp.NormalizeUtc(value).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The GZipStream is disposed before ToArray because its final block and footer are written on
    /// dispose. leaveOpen keeps the MemoryStream readable after that.
    /// </summary>
    private static byte[] Compress(byte[] json)
    {
        using var output = new MemoryStream();
        using (var gzip = new GZipStream(output, CompressionLevel.Optimal, leaveOpen: true))
        {
            gzip.Write(json);
        }

        return output.ToArray();
    }

    /// <summary>
    /// Returns reportId only when the response is a JSON object holding it as a string. Anything
    /// else, including text that is not JSON, gives null.
    /// </summary>
    private static string? ReadReportId(string responseText)
    {
        try
        {
            using var document = JsonDocument.Parse(responseText);
            return document.RootElement.ValueKind == JsonValueKind.Object &&
                document.RootElement.TryGetProperty("reportId", out var reportId) &&
                reportId.ValueKind == JsonValueKind.String
                    ? reportId.GetString()
                    : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Uses the delta form when present, and otherwise turns a date into the time remaining from
    /// now. No header gives null.
    /// </summary>
    private static TimeSpan? ReadRetryAfter(RetryConditionHeaderValue? retryAfter)
    {
        if (retryAfter?.Delta is { } delta)
        {
            return delta;
        }

        return retryAfter?.Date is { } date ? date - DateTimeOffset.UtcNow : null;
    }

    /// <summary>
    /// Explicit property names fix the field names on the wire regardless of serializer options.
    /// </summary>
    private sealed record DiagnosticsUploadBody(
        [property: JsonPropertyName("schemaVersion")] int SchemaVersion,
        [property: JsonPropertyName("anonymousUserId")] string AnonymousUserId,
        [property: JsonPropertyName("reportGeneratedAtUtc")] string ReportGeneratedAtUtc,
        [property: JsonPropertyName("userMessage")] string UserMessage,
        [property: JsonPropertyName("replyEmail")] string ReplyEmail,
        [property: JsonPropertyName("reportContentType")] string ReportContentType,
        [property: JsonPropertyName("report")] string Report);

    private sealed record HeartbeatBody(
        [property: JsonPropertyName("schemaVersion")] int SchemaVersion,
        [property: JsonPropertyName("anonymousUserId")] string AnonymousUserId,
        [property: JsonPropertyName("appVersion")] string AppVersion,
        [property: JsonPropertyName("sentAtUtc")] string SentAtUtc);
}
