/*
 * Immutable value that records one reconnect attempt, including its backoff delay and whether
 * another retry follows.
 */
namespace ResourceRadar.AiProviders.Codex;

internal readonly record struct CodexAppServerReconnectAttempt(
    int OperationAttemptNumber,
    CodexAppServerRuntimeDisconnectReason DisconnectReason,
    CodexAppServerStartupState StartupState,
    TimeSpan BackoffDelay,
    bool WillRetry,
    string? DetailMessage);
