/*
 * Turns one raw diagnostic value into a DiagnosticsRedactionResult that pairs the text to emit, or
 * null, with a per-field summary of counts. Blank input, or a null from the
 * AiServiceDiagnosticPresentation redactor, gives a null value and one omitted field. A redacted
 * result equal to the literal "redacted" counts as one redacted field and one raw identifier
 * omitted. SanitizeField passes a GUID labelled "Anonymous User ID" through in canonical form
 * before it falls back to Sanitize.
 */
using ResourceRadar.AiProviders;

namespace ResourceRadar.Diagnostics;

internal static class DiagnosticsRedactionGuard
{
    public static DiagnosticsRedactionResult Sanitize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return new DiagnosticsRedactionResult(
                null,
                new DiagnosticsRedactionSummary { OmittedFieldCount = 1 });
        }

        // The redactor does the actual masking, and a null return is counted as an omitted field
        // rather than as a redacted one.
        string? sanitized = AiServiceDiagnosticPresentation.RedactSensitiveValue(value);
        if (sanitized is null)
        {
            return new DiagnosticsRedactionResult(
                null,
                new DiagnosticsRedactionSummary { OmittedFieldCount = 1 });
        }

        // The ordinal comparison is exact, so "Redacted" or a padded variant keeps both counts at
        // 0. For example, "redacted" gives 1 and 1, while any other text is emitted with zero
        // counts.
        bool identifierLike = string.Equals(sanitized, "redacted", StringComparison.Ordinal);
        return new DiagnosticsRedactionResult(
            sanitized,
            new DiagnosticsRedactionSummary
            {
                RedactedFieldCount = identifierLike ? 1 : 0,
                RawIdentifierOmittedCount = identifierLike ? 1 : 0
            });
    }

    public static DiagnosticsRedactionResult SanitizeSafeCategory(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return new DiagnosticsRedactionResult(
                null,
                new DiagnosticsRedactionSummary { OmittedFieldCount = 1 });
        }

        // This follows the same flow as Sanitize but calls the category-specific redactor.
        string? sanitized = AiServiceDiagnosticPresentation.RedactKnownSafeCategoryValue(value);
        if (sanitized is null)
        {
            return new DiagnosticsRedactionResult(
                null,
                new DiagnosticsRedactionSummary { OmittedFieldCount = 1 });
        }

        bool identifierLike = string.Equals(sanitized, "redacted", StringComparison.Ordinal);
        return new DiagnosticsRedactionResult(
            sanitized,
            new DiagnosticsRedactionSummary
            {
                RedactedFieldCount = identifierLike ? 1 : 0,
                RawIdentifierOmittedCount = identifierLike ? 1 : 0
            });
    }

    public static DiagnosticsRedactionResult SanitizeField(string? label, string? value)
    {
        // Trim allows whitespace around the label, but the case must match exactly, and a null
        // label never matches.
        if (string.Equals(label?.Trim(), "Anonymous User ID", StringComparison.Ordinal)
            && Guid.TryParse(value, out Guid anonymousUserId))
        {
            // The "D" format gives the hyphenated 36-character form, and the Empty summary means
            // this field adds no counts.
            return new DiagnosticsRedactionResult(anonymousUserId.ToString("D"), DiagnosticsRedactionSummary.Empty);
        }

        // Values that are not GUIDs under this label, and all other labels, take the normal
        // redaction path.
        return Sanitize(value);
    }
}
