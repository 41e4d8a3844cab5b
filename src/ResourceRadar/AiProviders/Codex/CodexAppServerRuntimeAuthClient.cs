/*
 * Turns account bootstrap reads into runtime auth results that classify the reported auth mode.
 * The same client can do one follow-up read when the current state is managed ChatGPT but has no
 * account identity. ReadInitialAuthState passes the bootstrap client's initial read through
 * MapBootstrapResult. RefreshManagedAuthIfNeeded takes an earlier result and tests skip conditions
 * in a fixed order. Only when none match does it call ReadAccount, then it wraps the earlier and
 * refreshed results together. The two result structs use factory methods to decide which fields
 * are filled for each status, and the only shared state is the injected bootstrap client.
 */
using System;
using System.Threading;

namespace ResourceRadar.AiProviders.Codex;

/// <summary>
/// Each factory sets a fixed field layout. Succeeded fills RuntimeAuthState and AccountState.
/// UnknownAuthMode fills AccountState and DetailMessage but leaves RuntimeAuthState null.
/// BootstrapFailed carries the bootstrap's message and RPC error with no account.
/// </summary>
internal readonly record struct CodexAppServerRuntimeAuthResult(
    CodexAppServerRuntimeAuthStatus Status,
    CodexAppServerAccountBootstrapStatus BootstrapStatus,
    CodexAppServerStartupState StartupState,
    CodexAppServerRuntimeAuthStateKind? RuntimeAuthState,
    CodexCanonicalAccountState? AccountState,
    string? DetailMessage,
    CodexJsonRpcError? RpcError)
{
    /// <summary>
    /// Needs the status plus both payload fields, so only values built by Succeeded pass; an
    /// UnknownAuthMode result holds an account but still reports false.
    /// </summary>
    public bool IsSuccess =>
        Status == CodexAppServerRuntimeAuthStatus.Succeeded &&
        RuntimeAuthState.HasValue &&
        AccountState is not null;

    public static CodexAppServerRuntimeAuthResult FromBootstrapFailure(
        CodexAppServerAccountBootstrapResult bootstrapResult)
    {
        // Rejects successful bootstraps, so a BootstrapFailed status always rests on a real
        // bootstrap failure.
        if (bootstrapResult.IsSuccess)
        {
            throw new ArgumentException(
                "Bootstrap result must be a failure.",
                nameof(bootstrapResult));
        }

        // Copies the bootstrap status, startup state, message and RPC error so callers can see why
        // the read failed.
        return new CodexAppServerRuntimeAuthResult(
            CodexAppServerRuntimeAuthStatus.BootstrapFailed,
            bootstrapResult.Status,
            bootstrapResult.StartupState,
            RuntimeAuthState: null,
            AccountState: null,
            bootstrapResult.DetailMessage,
            bootstrapResult.RpcError);
    }

    public static CodexAppServerRuntimeAuthResult Succeeded(
        CodexAppServerAccountBootstrapResult bootstrapResult,
        CodexCanonicalAccountState accountState,
        CodexAppServerRuntimeAuthStateKind runtimeAuthState)
    {
        // Both success factories require a successful bootstrap, so a failed read can only surface
        // through FromBootstrapFailure.
        if (!bootstrapResult.IsSuccess)
        {
            throw new ArgumentException(
                "Bootstrap result must be successful.",
                nameof(bootstrapResult));
        }

        // The account state is null-checked at run time even though the parameter is non-nullable,
        // so a null throws ArgumentNullException.
        return new CodexAppServerRuntimeAuthResult(
            CodexAppServerRuntimeAuthStatus.Succeeded,
            bootstrapResult.Status,
            bootstrapResult.StartupState,
            runtimeAuthState,
            accountState ?? throw new ArgumentNullException(nameof(accountState)),
            DetailMessage: null,
            RpcError: null);
    }

    /// <summary>
    /// Keeps the mapped account state for callers to inspect even though its auth mode is
    /// unsupported, and a detail message is mandatory here.
    /// </summary>
    public static CodexAppServerRuntimeAuthResult UnknownAuthMode(
        CodexAppServerAccountBootstrapResult bootstrapResult,
        CodexCanonicalAccountState accountState,
        string detailMessage)
    {
        if (!bootstrapResult.IsSuccess)
        {
            throw new ArgumentException(
                "Bootstrap result must be successful.",
                nameof(bootstrapResult));
        }

        return new CodexAppServerRuntimeAuthResult(
            CodexAppServerRuntimeAuthStatus.UnknownAuthMode,
            bootstrapResult.Status,
            bootstrapResult.StartupState,
            RuntimeAuthState: null,
            accountState ?? throw new ArgumentNullException(nameof(accountState)),
            detailMessage ?? throw new ArgumentNullException(nameof(detailMessage)),
            RpcError: null);
    }
}

/// <summary>
/// InitialAuthResult is always the result that was passed in; RefreshedAuthResult is set only by
/// Attempted, so it is null for every skipped status.
/// </summary>
internal readonly record struct CodexAppServerManagedAuthRefreshResult(
    CodexAppServerManagedAuthRefreshStatus Status,
    CodexAppServerRuntimeAuthResult InitialAuthResult,
    CodexAppServerRuntimeAuthResult? RefreshedAuthResult,
    string? DetailMessage)
{
    /// <summary>
    /// This list of three statuses matches the set that Attempted accepts and Skipped rejects, so
    /// the flag agrees with whether RefreshedAuthResult is set.
    /// </summary>
    public bool IsRefreshAttempted =>
        Status is CodexAppServerManagedAuthRefreshStatus.RefreshedSucceeded or
        CodexAppServerManagedAuthRefreshStatus.RefreshedBootstrapFailed or
        CodexAppServerManagedAuthRefreshStatus.RefreshedUnknownAuthMode;

    public static CodexAppServerManagedAuthRefreshResult Skipped(
        CodexAppServerManagedAuthRefreshStatus status,
        CodexAppServerRuntimeAuthResult initialAuthResult,
        string detailMessage)
    {
        // Any status other than the three refreshed ones is accepted, and the detail message must
        // not be null.
        if (status is CodexAppServerManagedAuthRefreshStatus.RefreshedSucceeded or
            CodexAppServerManagedAuthRefreshStatus.RefreshedBootstrapFailed or
            CodexAppServerManagedAuthRefreshStatus.RefreshedUnknownAuthMode)
        {
            throw new ArgumentException(
                "Refresh attempted status cannot be used for a skipped result.",
                nameof(status));
        }

        return new CodexAppServerManagedAuthRefreshResult(
            status,
            initialAuthResult,
            RefreshedAuthResult: null,
            detailMessage ?? throw new ArgumentNullException(nameof(detailMessage)));
    }

    public static CodexAppServerManagedAuthRefreshResult Attempted(
        CodexAppServerManagedAuthRefreshStatus status,
        CodexAppServerRuntimeAuthResult initialAuthResult,
        CodexAppServerRuntimeAuthResult refreshedAuthResult)
    {
        if (status is not (CodexAppServerManagedAuthRefreshStatus.RefreshedSucceeded or
            CodexAppServerManagedAuthRefreshStatus.RefreshedBootstrapFailed or
            CodexAppServerManagedAuthRefreshStatus.RefreshedUnknownAuthMode))
        {
            throw new ArgumentException(
                "Refresh attempted result requires an attempted status.",
                nameof(status));
        }

        // The detail message is taken from the refreshed result. For example, it is null after a
        // successful refresh and is the bootstrap's message after a failed one.
        return new CodexAppServerManagedAuthRefreshResult(
            status,
            initialAuthResult,
            refreshedAuthResult,
            refreshedAuthResult.DetailMessage);
    }
}

/// <summary>
/// Does not cache or change any auth data itself; each call delegates reading to the bootstrap
/// client and then maps the outcome.
/// </summary>
internal sealed class CodexAppServerRuntimeAuthClient : ICodexAppServerRuntimeAuthClient
{
    private readonly ICodexAppServerAccountBootstrapClient _bootstrapClient;

    internal CodexAppServerRuntimeAuthClient(ICodexAppServerAccountBootstrapClient bootstrapClient)
    {
        _bootstrapClient = bootstrapClient ?? throw new ArgumentNullException(nameof(bootstrapClient));
    }

    public CodexAppServerRuntimeAuthResult ReadInitialAuthState(
        string? explicitExecutablePath = null,
        CancellationToken cancellationToken = default)
    {
        // Performs the initial account read; failures come back as a BootstrapFailed result rather
        // than an exception from this method.
        return MapBootstrapResult(_bootstrapClient.ReadInitialAccount(
            explicitExecutablePath,
            cancellationToken));
    }

    /// <summary>
    /// The checks run in order and the first match decides the skip reason. For example, a
    /// BootstrapFailed input yields SkippedInitialBootstrapFailed, not the not-managed-ChatGPT
    /// reason.
    /// </summary>
    public CodexAppServerManagedAuthRefreshResult RefreshManagedAuthIfNeeded(
        CodexAppServerRuntimeAuthResult currentAuthResult,
        string? explicitExecutablePath = null,
        CancellationToken cancellationToken = default)
    {
        if (currentAuthResult.Status == CodexAppServerRuntimeAuthStatus.BootstrapFailed)
        {
            return CodexAppServerManagedAuthRefreshResult.Skipped(
                CodexAppServerManagedAuthRefreshStatus.SkippedInitialBootstrapFailed,
                currentAuthResult,
                "Managed auth refresh was skipped because the current auth result reflects a bootstrap failure.");
        }

        if (currentAuthResult.Status == CodexAppServerRuntimeAuthStatus.UnknownAuthMode)
        {
            return CodexAppServerManagedAuthRefreshResult.Skipped(
                CodexAppServerManagedAuthRefreshStatus.SkippedInitialUnknownAuthMode,
                currentAuthResult,
                "Managed auth refresh was skipped because the current auth result reported an unknown auth mode.");
        }

        // Catches every remaining case: any non-success value, such as a default struct, and
        // successful results whose state is logged out, API key or host-owned tokens.
        if (!currentAuthResult.IsSuccess ||
            currentAuthResult.RuntimeAuthState != CodexAppServerRuntimeAuthStateKind.ManagedChatGpt)
        {
            return CodexAppServerManagedAuthRefreshResult.Skipped(
                CodexAppServerManagedAuthRefreshStatus.SkippedRuntimeAuthStateNotManagedChatGpt,
                currentAuthResult,
                "Managed auth refresh was skipped because the current runtime auth state is not managed ChatGPT.");
        }

        // A managed ChatGPT state that already has account identity needs no second read.
        if (currentAuthResult.AccountState?.Account is not null)
        {
            return CodexAppServerManagedAuthRefreshResult.Skipped(
                CodexAppServerManagedAuthRefreshStatus.SkippedManagedAuthAlreadyResolved,
                currentAuthResult,
                "Managed auth refresh was skipped because the current managed auth state already has account identity metadata.");
        }

        // This is the only path that reaches ReadAccount: a successful managed ChatGPT result with
        // no account; true is passed as its first argument.
        var refreshedBootstrapResult = _bootstrapClient.ReadAccount(
            true,
            explicitExecutablePath,
            cancellationToken);

        // The refreshed read uses the same mapping as the initial read, so a failed refresh
        // becomes a BootstrapFailed result rather than an exception.
        var refreshedAuthResult = MapBootstrapResult(refreshedBootstrapResult);
        // Each runtime status maps to its Refreshed counterpart; any status outside these three
        // throws.
        return refreshedAuthResult.Status switch
        {
            CodexAppServerRuntimeAuthStatus.Succeeded =>
                CodexAppServerManagedAuthRefreshResult.Attempted(
                    CodexAppServerManagedAuthRefreshStatus.RefreshedSucceeded,
                    currentAuthResult,
                    refreshedAuthResult),
            CodexAppServerRuntimeAuthStatus.BootstrapFailed =>
                CodexAppServerManagedAuthRefreshResult.Attempted(
                    CodexAppServerManagedAuthRefreshStatus.RefreshedBootstrapFailed,
                    currentAuthResult,
                    refreshedAuthResult),
            CodexAppServerRuntimeAuthStatus.UnknownAuthMode =>
                CodexAppServerManagedAuthRefreshResult.Attempted(
                    CodexAppServerManagedAuthRefreshStatus.RefreshedUnknownAuthMode,
                    currentAuthResult,
                    refreshedAuthResult),
            _ => throw new InvalidOperationException(
                $"Unsupported runtime auth status after refresh attempt: {refreshedAuthResult.Status}.")
        };
    }

    /// <summary>
    /// Failures pass straight to FromBootstrapFailure; successes map the payload to canonical
    /// account state and then choose the runtime state by auth mode kind.
    /// </summary>
    private static CodexAppServerRuntimeAuthResult MapBootstrapResult(
        CodexAppServerAccountBootstrapResult bootstrapResult)
    {
        if (!bootstrapResult.IsSuccess)
        {
            return CodexAppServerRuntimeAuthResult.FromBootstrapFailure(bootstrapResult);
        }

        var accountState = CodexAppServerCanonicalMapper.MapAccountState(bootstrapResult.Payload);

        // Four kinds map to runtime states: None to LoggedOut, ApiKey to UnsupportedApiKey,
        // ChatGpt to ManagedChatGpt and ChatGptAuthTokens to HostOwnedChatGptAuthTokens. Other
        // becomes UnknownAuthMode, and any kind not listed throws.
        return accountState.AuthMode.Kind switch
        {
            CodexCanonicalAuthModeKind.None =>
                CodexAppServerRuntimeAuthResult.Succeeded(
                    bootstrapResult,
                    accountState,
                    CodexAppServerRuntimeAuthStateKind.LoggedOut),
            CodexCanonicalAuthModeKind.ApiKey =>
                CodexAppServerRuntimeAuthResult.Succeeded(
                    bootstrapResult,
                    accountState,
                    CodexAppServerRuntimeAuthStateKind.UnsupportedApiKey),
            CodexCanonicalAuthModeKind.ChatGpt =>
                CodexAppServerRuntimeAuthResult.Succeeded(
                    bootstrapResult,
                    accountState,
                    CodexAppServerRuntimeAuthStateKind.ManagedChatGpt),
            CodexCanonicalAuthModeKind.ChatGptAuthTokens =>
                CodexAppServerRuntimeAuthResult.Succeeded(
                    bootstrapResult,
                    accountState,
                    CodexAppServerRuntimeAuthStateKind.HostOwnedChatGptAuthTokens),
            CodexCanonicalAuthModeKind.Other =>
                CodexAppServerRuntimeAuthResult.UnknownAuthMode(
                    bootstrapResult,
                    accountState,
                    CreateUnknownAuthModeDetailMessage(accountState.AuthMode)),
            _ => throw new InvalidOperationException(
                $"Unsupported canonical auth mode kind: {accountState.AuthMode.Kind}.")
        };
    }

    private static string CreateUnknownAuthModeDetailMessage(CodexCanonicalAuthMode authMode)
    {
        if (authMode is null)
        {
            throw new ArgumentNullException(nameof(authMode));
        }

        // RawValue is preferred, then Value, then the literal text null. For example, a null
        // RawValue with Value "x" gives 'x' in the message.
        var observedMode = authMode.RawValue ?? authMode.Value ?? "null";
        return $"Codex app-server reported unsupported auth mode '{observedMode}'.";
    }
}
