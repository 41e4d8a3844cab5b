namespace ResourceRadar.AiProviders;

/// <summary>
/// A short diagnostic category value (such as "fresh" or "cliAvailable") that may go into copyable JSON as is.
/// </summary>
internal sealed class AiServiceDiagnosticSafeCategory
{
    public AiServiceDiagnosticSafeCategory(string? value)
    {
        Value = AiServiceDiagnosticPresentation.RedactKnownSafeCategoryValue(value);
    }

    public string? Value { get; }

    public override string? ToString() => Value;
}
