namespace ResourceRadar.AiProviders.Codex;

/// <summary>
/// Reads the local Codex credentials (~/.codex/auth.json) and refreshes their tokens.
/// </summary>
public sealed class CodexCredentialProvider
{
}
