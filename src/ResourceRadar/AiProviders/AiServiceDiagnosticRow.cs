using System.Globalization;

namespace ResourceRadar.AiProviders;

/// <summary>
/// One labelled line of an AI service diagnostics card, already made safe to show.
/// </summary>
internal readonly record struct AiServiceDiagnosticRow(string Label, string? Value)
{
    public static AiServiceDiagnosticRow Text(string label, string? value)
        => new(label, AiServiceDiagnosticPresentation.RedactSensitiveValue(value));

    public static AiServiceDiagnosticRow SafeCategory(string label, string? value)
        => new(label, AiServiceDiagnosticPresentation.RedactKnownSafeCategoryValue(value));

    public static AiServiceDiagnosticRow TimestampUtc(string label, DateTime? valueUtc)
        => new(label, valueUtc.HasValue ? AiServiceDiagnosticPresentation.FormatTimestampUtc(valueUtc.Value) : null);
}
