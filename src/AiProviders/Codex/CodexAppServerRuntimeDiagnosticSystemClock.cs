/*
 * Backs the diagnostic clock interface with the real current UTC time.
 */
namespace ResourceRadar.AiProviders.Codex;

internal sealed class CodexAppServerRuntimeDiagnosticSystemClock : ICodexAppServerRuntimeDiagnosticClock
{
    public DateTime UtcNow => DateTime.UtcNow;
}
