/*
 * Bundles the tone, status text and Use-auto button visibility for auto-detect status.
 */
namespace ResourceRadar.AiProviders.Codex;

internal readonly record struct CodexAutoDetectStatusResult(
    CodexAutoDetectStatusTone Tone,
    string StatusText,
    bool ShowUseAutoButton);
