/*
 * Defines the report data model: a versioned snapshot that holds titled sections of labelled
 * fields, recent events, errors and warnings, and an aggregate redaction summary. Properties are
 * get-only or init-only, and redaction summaries are combined by Add into new instances.
 */
namespace ResourceRadar.Diagnostics;

internal sealed class DiagnosticsReportSnapshot
{
    public const int CurrentSchemaVersion = 1;
    /// <summary>
    /// A snapshot built without setting this property gets version 1.
    /// </summary>
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;
    public DateTime? GeneratedAt { get; init; }
    /// <summary>
    /// The collections default to empty arrays, so an unset list is never null.
    /// </summary>
    public IReadOnlyList<DiagnosticsReportSection> Sections { get; init; } = [];
    public IReadOnlyList<DiagnosticsEventEntry> RecentEvents { get; init; } = [];
    public IReadOnlyList<DiagnosticsErrorEntry> ErrorsAndWarnings { get; init; } = [];
    /// <summary>
    /// Sharing the Empty instance works because a summary has only init properties.
    /// </summary>
    public DiagnosticsRedactionSummary RedactionSummary { get; init; } = DiagnosticsRedactionSummary.Empty;
}

internal sealed class DiagnosticsReportSection
{
    public DiagnosticsReportSection(string title, IEnumerable<DiagnosticsReportField>? fields = null)
    {
        // A null or blank title becomes "Unknown", and other titles are trimmed, so "  System "
        // becomes "System".
        Title = string.IsNullOrWhiteSpace(title) ? "Unknown" : title.Trim();
        // ToArray copies the sequence, so later changes to the source do not appear here, and a
        // null argument gives an empty list.
        Fields = fields?.ToArray() ?? [];
    }

    public string Title { get; }
    public IReadOnlyList<DiagnosticsReportField> Fields { get; }
}

internal readonly record struct DiagnosticsReportField(
    string Label,
    string? Value,
    bool IsSafeCategory)
{
    public static DiagnosticsReportField Text(string label, string? value) => new(label, value, false);
    public static DiagnosticsReportField SafeCategory(string label, string? value) => new(label, value, true);
    /// <summary>
    /// A null timestamp gives a null field value.
    /// </summary>
    public static DiagnosticsReportField TimestampUtc(string label, DateTime? value)
        => new(label, value is { } timestamp ? DiagnosticsTextBuilder.FormatTimestampUtc(timestamp) : null, false);
}

internal sealed class DiagnosticsRedactionSummary
{
    /// <summary>
    /// In Empty, all counts are zero and both flags are false.
    /// </summary>
    public static DiagnosticsRedactionSummary Empty { get; } = new();

    public int RedactedFieldCount { get; init; }
    public int OmittedFieldCount { get; init; }
    public int RawIdentifierOmittedCount { get; init; }
    public bool CredentialsCollected { get; init; }
    public bool TokensCollected { get; init; }

    /// <summary>
    /// Counts are summed and flags are ORed. For example, {Redacted 1} added to {Omitted 1, Tokens
    /// true} gives 1, 1, 0, false, true, and neither operand changes.
    /// </summary>
    internal DiagnosticsRedactionSummary Add(DiagnosticsRedactionSummary other) => new()
    {
        RedactedFieldCount = RedactedFieldCount + other.RedactedFieldCount,
        OmittedFieldCount = OmittedFieldCount + other.OmittedFieldCount,
        RawIdentifierOmittedCount = RawIdentifierOmittedCount + other.RawIdentifierOmittedCount,
        CredentialsCollected = CredentialsCollected || other.CredentialsCollected,
        TokensCollected = TokensCollected || other.TokensCollected
    };
}

internal sealed class DiagnosticsRedactionResult
{
    /// <summary>
    /// The constructor stores both arguments as given, with no null check.
    /// </summary>
    public DiagnosticsRedactionResult(string? value, DiagnosticsRedactionSummary summary)
    {
        Value = value;
        Summary = summary;
    }

    public string? Value { get; }
    public DiagnosticsRedactionSummary Summary { get; }
}
