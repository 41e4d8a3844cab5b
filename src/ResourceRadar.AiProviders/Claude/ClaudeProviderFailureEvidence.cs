/*
 * Holds a reduced record of a failed Claude call: where it failed, the HTTP status or CLI exit
 * code, a classifier label, body shape metadata and the detected billing keyword. FromHttpResponse
 * builds it from a raw response by handing the body to the metadata reducer and turning the
 * billing classification into a label. FormatSummary joins the parts that are present into one
 * line.
 */
namespace ResourceRadar.AiProviders.Claude;

/// <summary>
/// What the provider said when a Claude request failed, reduced to fields that are safe to show and report.
/// </summary>
internal sealed class ClaudeProviderFailureEvidence
{
    public ClaudeProviderFailureEvidence(
        ClaudeProviderFailureEvidenceSource source,
        int? httpStatusCode,
        ClaudeProviderResponseBodyMetadata? responseBodyMetadata,
        string classifierResult = "None",
        string detectedKeyword = "None",
        int? cliExitCode = null)
    {
        Source = source;
        HttpStatusCode = httpStatusCode;
        ResponseBodyMetadata = responseBodyMetadata;
        ClassifierResult = classifierResult;
        CliExitCode = cliExitCode;
        // SafeFields always holds exactly one entry, the detected keyword, which defaults to
        // "None".
        SafeFields = new[] { new SafeField("detectedKeyword", detectedKeyword) };
    }

    public ClaudeProviderFailureEvidenceSource Source { get; }
    public string SourceLabel => Source.ToString();
    public int? HttpStatusCode { get; }
    public int? CliExitCode { get; }
    public string ClassifierResult { get; }
    public ClaudeProviderResponseBodyMetadata? ResponseBodyMetadata { get; }
    public IReadOnlyList<SafeField> SafeFields { get; }

    public static ClaudeProviderFailureEvidence FromHttpResponse(
        ClaudeProviderFailureEvidenceSource source,
        int httpStatusCode,
        string? body,
        string? contentType,
        ClaudeProviderErrorClassification classification)
        => new(
            source,
            httpStatusCode,
            ClaudeProviderResponseBodyMetadata.FromBody(body, contentType),
            classification.IsBillingStatus ? "BillingStatus" : "NotBillingStatus",
            classification.DetectedKeyword);

    /// <summary>
    /// Parts appear in a fixed order and absent ones are skipped, e.g. "DirectTokenRefreshFailure,
    /// HTTP 401, classifier=NotBillingStatus, body=128-1023 Parsed". Metadata for a missing body
    /// prints body=none, and null metadata adds nothing.
    /// </summary>
    public string FormatSummary()
    {
        var parts = new List<string> { SourceLabel };
        if (HttpStatusCode.HasValue)
        {
            parts.Add($"HTTP {HttpStatusCode.Value}");
        }

        if (CliExitCode.HasValue)
        {
            parts.Add($"exit {CliExitCode.Value}");
        }

        parts.Add($"classifier={ClassifierResult}");
        if (ResponseBodyMetadata is { } body)
        {
            parts.Add(body.BodyPresent ? $"body={body.BodyLengthBucket} {body.JsonParseStatus}" : "body=none");
        }

        return string.Join(", ", parts);
    }

    internal readonly record struct SafeField(string Name, string Value);
}
