/*
 * Holds an immutable summary of Codex authentication state, recording credentials only as presence
 * flags, never the tokens themselves.
 */
namespace ResourceRadar.AiProviders.Codex;

/// <summary>
/// AccountEmail may be omitted and then defaults to null; the nullable timestamps leave room for
/// unknown times.
/// </summary>
public readonly record struct CodexAuthMetadataSnapshot(
    string AuthFilePath,
    string AuthMode,
    bool HasApiKey,
    bool HasChatGptAccessToken,
    bool HasChatGptRefreshToken,
    string AccountId,
    bool AccountIdPresent,
    DateTime? LastRefreshUtc,
    DateTime? AuthFileLastWriteUtc,
    string DetailMessage,
    string? AccountEmail = null);
