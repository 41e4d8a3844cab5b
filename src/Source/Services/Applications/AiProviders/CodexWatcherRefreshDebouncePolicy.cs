using ResourceRadar.AiProviders.Codex;

namespace ResourceRadar;

/// <summary>
/// Centralizes the Codex watcher debounce and refresh classification rules.
/// The UI layer still owns when refreshes are scheduled, but this policy keeps
/// the watcher semantics consistent in one place.
/// </summary>
internal static class CodexWatcherRefreshDebouncePolicy
{
    internal const int SlowPathDelayMs = 650;
    internal const int BackgroundRefreshMinimumGapMs = 1500;

    /// <summary>
    /// changeKind is ignored; every kind waits SlowPathDelayMs.
    /// </summary>
    public static int ResolveDelayMs(CodexLocalStateChangeKind changeKind) =>
        // The watcher only calls the App's authoritative gate in the callback;
        // trigger-file membership must not select a shortcut branch before it.
        SlowPathDelayMs;

    /// <summary>
    /// Only auth-file and Codex root lifecycle changes invalidate credentials; the refresh handler
    /// drops every other kind.
    /// </summary>
    public static bool IsAuthInvalidatingChange(CodexLocalStateChangeKind changeKind) =>
        changeKind is CodexLocalStateChangeKind.AuthFile or
            CodexLocalStateChangeKind.CodexRootLifecycle;

    /// <summary>
    /// Both branches tag the refresh with Watcher origin; they differ only in whether the
    /// credential cache is invalidated.
    /// </summary>
    public static CodexUsageRefreshOptions ResolveRefreshOptions(
        CodexLocalStateChangeKind changeKind) =>
        IsAuthInvalidatingChange(changeKind)
            ? new CodexUsageRefreshOptions(
                InvalidateCredentialCache: true,
                Origin: CodexUsageRefreshOrigin.Watcher)
            : new CodexUsageRefreshOptions(
                InvalidateCredentialCache: false,
                Origin: CodexUsageRefreshOrigin.Watcher);
}
