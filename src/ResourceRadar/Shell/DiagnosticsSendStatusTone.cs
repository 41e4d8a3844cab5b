namespace ResourceRadar;

/// <summary>
/// Tone of the diagnostics send status.
/// </summary>
internal enum DiagnosticsSendStatusTone
{
    Neutral,
    Success,
    Error,
}
