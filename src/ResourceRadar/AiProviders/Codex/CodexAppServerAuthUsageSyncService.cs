/*
 * Turns an app-server runtime auth read into an authoritative auth snapshot and stores it, with a
 * usage switch boundary, on the credential provider. `Sync` reads the provider's current state,
 * builds a snapshot from the session result, and stops early when no snapshot can be built or the
 * new snapshot equals the stored one. Otherwise it picks a switch boundary, stores the new state
 * and asks the usage service to reset its snapshot for the new read scope. Snapshot values are
 * trimmed, blanks become null, and email and plan type are lower-cased, so equality is not
 * affected by spacing or case. Time comes from an injectable clock so boundaries can be
 * controlled.
 */
using System;

namespace ResourceRadar.AiProviders.Codex;

internal readonly record struct CodexAppServerAuthoritativeAuthSnapshot(
    CodexAppServerAuthoritativeAuthSnapshotKind Kind,
    string AccountType,
    string AccountId,
    string Email,
    string AuthMode,
    string PlanType = null)
{
    /// <summary>
    /// Usage is suppressed for every kind that lacks a usable identity or auth mode. These are
    /// logged out, API-key auth, the two ChatGPT kinds with no account id or email, and an unknown
    /// auth mode. `ManagedChatGpt` and `HostOwnedChatGptAuthTokens` do not suppress usage.
    /// </summary>
    public bool SuppressUsage
        => Kind is CodexAppServerAuthoritativeAuthSnapshotKind.LoggedOut
            or CodexAppServerAuthoritativeAuthSnapshotKind.UnsupportedApiKey
            or CodexAppServerAuthoritativeAuthSnapshotKind.ManagedChatGptMissingAccount
            or CodexAppServerAuthoritativeAuthSnapshotKind.HostOwnedChatGptAuthTokensMissingAccount
            or CodexAppServerAuthoritativeAuthSnapshotKind.UnknownAuthMode;
}

internal readonly record struct CodexAppServerAuthoritativeUsageState(
    CodexAppServerAuthoritativeAuthSnapshot? Snapshot,
    DateTime? SwitchBoundaryUtc)
{
    public bool HasSnapshot => Snapshot.HasValue;

    /// <summary>
    /// With no snapshot the state does not suppress usage, because the null-conditional yields
    /// null, which is not `true`.
    /// </summary>
    public bool SuppressUsage => Snapshot?.SuppressUsage == true;

    public CodexUsageReadScope ToUsageReadScope()
    {
        return new CodexUsageReadScope(
            SwitchBoundaryUtc,
            SuppressUsage);
    }
}

/// <summary>
/// `IsAuthoritative` is false only when no snapshot could be built. `StateChanged` is true only
/// when a different snapshot was stored. `ResetUsageSnapshot` reflects whether the usage service
/// reported a reset.
/// </summary>
internal readonly record struct CodexAppServerAuthUsageSyncResult(
    bool IsAuthoritative,
    bool StateChanged,
    bool ResetUsageSnapshot,
    CodexAppServerAuthoritativeUsageState CurrentState)
{
    public static CodexAppServerAuthUsageSyncResult NotApplied(
        CodexAppServerAuthoritativeUsageState currentState)
    {
        return new CodexAppServerAuthUsageSyncResult(
            IsAuthoritative: false,
            StateChanged: false,
            ResetUsageSnapshot: false,
            currentState);
    }
}

internal sealed class CodexAppServerAuthUsageSyncSystemClock : ICodexAppServerAuthUsageSyncClock
{
    public DateTime UtcNow => DateTime.UtcNow;
}

internal sealed class CodexAppServerAuthUsageSyncService : ICodexAppServerAuthUsageSyncService
{
    private readonly ICodexAppServerAuthUsageSyncClock _clock;

    public CodexAppServerAuthUsageSyncService()
        : this(new CodexAppServerAuthUsageSyncSystemClock())
    {
    }

    /// <summary>
    /// The parameterless constructor uses the system clock. Tests can pass a fixed clock here to
    /// make the switch boundaries predictable.
    /// </summary>
    internal CodexAppServerAuthUsageSyncService(ICodexAppServerAuthUsageSyncClock clock)
    {
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
    }

    /// <summary>
    /// `diagnosticReadResult` and `usageService` are not null-checked. A null `usageService` skips
    /// the reset and is treated as having no usage data.
    /// </summary>
    public CodexAppServerAuthUsageSyncResult Sync(
        CodexAppServerRuntimeDiagnosticReadResult diagnosticReadResult,
        CodexCredentialProvider credentialProvider,
        CodexUsageService usageService)
    {
        if (credentialProvider == null)
        {
            throw new ArgumentNullException(nameof(credentialProvider));
        }

        var currentState = credentialProvider.GetAuthoritativeUsageState();
        if (!TryCreateAuthoritativeSnapshot(diagnosticReadResult.SessionResult, out var snapshot))
        {
            return CodexAppServerAuthUsageSyncResult.NotApplied(currentState);
        }

        // Comparison relies on record-struct value equality over every snapshot field, including
        // `PlanType`. Re-reading an identical auth state therefore leaves the boundary and usage
        // untouched.
        if (currentState.Snapshot is CodexAppServerAuthoritativeAuthSnapshot currentSnapshot &&
            currentSnapshot == snapshot)
        {
            return new CodexAppServerAuthUsageSyncResult(
                IsAuthoritative: true,
                StateChanged: false,
                ResetUsageSnapshot: false,
                currentState);
        }

        var nextSwitchBoundaryUtc = ResolveSwitchBoundaryUtc(currentState, snapshot, usageService);
        var nextState = new CodexAppServerAuthoritativeUsageState(
            snapshot,
            nextSwitchBoundaryUtc);

        // The state is stored before the reset so the provider already holds the new scope when
        // usage is cleared.
        credentialProvider.SetAuthoritativeUsageState(nextState);
        var resetUsageSnapshot = usageService?.ResetSnapshot(nextState.ToUsageReadScope()) == true;

        return new CodexAppServerAuthUsageSyncResult(
            IsAuthoritative: true,
            StateChanged: true,
            ResetUsageSnapshot: resetUsageSnapshot,
            nextState);
    }

    /// <summary>
    /// The existing boundary is kept only on the very first snapshot, when that snapshot does not
    /// suppress usage and no usage data exists yet. Nothing collected so far could belong to a
    /// previous account. Every other change stamps the current time. For example, going from no
    /// snapshot to `LoggedOut` stamps now, because `LoggedOut` suppresses usage.
    /// </summary>
    private DateTime? ResolveSwitchBoundaryUtc(
        CodexAppServerAuthoritativeUsageState currentState,
        CodexAppServerAuthoritativeAuthSnapshot nextSnapshot,
        CodexUsageService usageService)
    {
        if (!currentState.HasSnapshot &&
            !nextSnapshot.SuppressUsage &&
            usageService?.HasUsageData != true)
        {
            return currentState.SwitchBoundaryUtc;
        }

        return NormalizeUtc(_clock.UtcNow);
    }

    /// <summary>
    /// Returns false, meaning leave the state alone, when the read did not complete, carried no
    /// auth result, or bootstrap failed. An unknown auth mode still yields a snapshot, and any
    /// other status throws.
    /// </summary>
    private static bool TryCreateAuthoritativeSnapshot(
        CodexAppServerRuntimeAuthReadResult sessionResult,
        out CodexAppServerAuthoritativeAuthSnapshot snapshot)
    {
        snapshot = default;
        if (sessionResult.Status != CodexAppServerRuntimeAuthReadStatus.Completed ||
            !sessionResult.HasAuthResult)
        {
            return false;
        }

        var authResult = sessionResult.AuthResult.Value;
        switch (authResult.Status)
        {
            case CodexAppServerRuntimeAuthStatus.BootstrapFailed:
                return false;
            case CodexAppServerRuntimeAuthStatus.UnknownAuthMode:
                snapshot = new CodexAppServerAuthoritativeAuthSnapshot(
                    CodexAppServerAuthoritativeAuthSnapshotKind.UnknownAuthMode,
                    AccountType: null,
                    AccountId: null,
                    Email: null,
                    ResolveAuthoritativeAuthMode(authResult.AccountState?.AuthMode));
                return true;
            case CodexAppServerRuntimeAuthStatus.Succeeded:
                return TryCreateSucceededSnapshot(authResult, out snapshot);
            default:
                throw new InvalidOperationException(
                    $"Unsupported runtime auth status '{authResult.Status}'.");
        }
    }

    /// <summary>
    /// A succeeded result must carry a runtime auth state, or this throws. Logged-out and API-key
    /// states record only the auth mode. The two ChatGPT states record the normalized identity, and
    /// fall back to a `MissingAccount` kind when neither an account id nor an email is present.
    /// </summary>
    private static bool TryCreateSucceededSnapshot(
        CodexAppServerRuntimeAuthResult authResult,
        out CodexAppServerAuthoritativeAuthSnapshot snapshot)
    {
        var runtimeAuthState = authResult.RuntimeAuthState
            ?? throw new InvalidOperationException("Succeeded runtime auth result must include a runtime auth state.");
        var account = authResult.AccountState?.Account;
        var hasAuthoritativeIdentity = HasAuthoritativeIdentity(account);

        switch (runtimeAuthState)
        {
            case CodexAppServerRuntimeAuthStateKind.LoggedOut:
                snapshot = new CodexAppServerAuthoritativeAuthSnapshot(
                    CodexAppServerAuthoritativeAuthSnapshotKind.LoggedOut,
                    AccountType: null,
                    AccountId: null,
                    Email: null,
                    ResolveAuthoritativeAuthMode(authResult.AccountState?.AuthMode));
                return true;
            case CodexAppServerRuntimeAuthStateKind.UnsupportedApiKey:
                snapshot = new CodexAppServerAuthoritativeAuthSnapshot(
                    CodexAppServerAuthoritativeAuthSnapshotKind.UnsupportedApiKey,
                    AccountType: null,
                    AccountId: null,
                    Email: null,
                    ResolveAuthoritativeAuthMode(authResult.AccountState?.AuthMode));
                return true;
            case CodexAppServerRuntimeAuthStateKind.ManagedChatGpt:
                snapshot = new CodexAppServerAuthoritativeAuthSnapshot(
                    hasAuthoritativeIdentity
                        ? CodexAppServerAuthoritativeAuthSnapshotKind.ManagedChatGpt
                        : CodexAppServerAuthoritativeAuthSnapshotKind.ManagedChatGptMissingAccount,
                    Normalize(account?.AccountType),
                    Normalize(account?.AccountId),
                    NormalizeEmail(account?.Email),
                    ResolveAuthoritativeAuthMode(authResult.AccountState?.AuthMode),
                    hasAuthoritativeIdentity
                        ? NormalizePlanType(account?.PlanType)
                        : null);
                return true;
            case CodexAppServerRuntimeAuthStateKind.HostOwnedChatGptAuthTokens:
                snapshot = new CodexAppServerAuthoritativeAuthSnapshot(
                    hasAuthoritativeIdentity
                        ? CodexAppServerAuthoritativeAuthSnapshotKind.HostOwnedChatGptAuthTokens
                        : CodexAppServerAuthoritativeAuthSnapshotKind.HostOwnedChatGptAuthTokensMissingAccount,
                    Normalize(account?.AccountType),
                    Normalize(account?.AccountId),
                    NormalizeEmail(account?.Email),
                    ResolveAuthoritativeAuthMode(authResult.AccountState?.AuthMode),
                    hasAuthoritativeIdentity
                        ? NormalizePlanType(account?.PlanType)
                        : null);
                return true;
            default:
                throw new InvalidOperationException(
                    $"Unsupported runtime auth state '{authResult.RuntimeAuthState}'.");
        }
    }

    /// <summary>
    /// The account type alone does not count as an identity: an account whose id and email are both
    /// blank is treated as missing.
    /// </summary>
    private static bool HasAuthoritativeIdentity(
        CodexCanonicalAccountIdentity account)
    {
        return account is not null &&
            (!string.IsNullOrWhiteSpace(account.AccountId) ||
             !string.IsNullOrWhiteSpace(account.Email));
    }

    /// <summary>
    /// `RawValue` is used only when `Value` is null. A blank, non-null `Value` normalizes to null
    /// without falling back.
    /// </summary>
    private static string ResolveAuthoritativeAuthMode(CodexCanonicalAuthMode authMode)
    {
        return Normalize(authMode?.Value ?? authMode?.RawValue);
    }

    private static DateTime? NormalizeUtc(DateTime? valueUtc)
    {
        if (!valueUtc.HasValue)
        {
            return null;
        }

        // A `Local` or `Unspecified` clock value is converted with `ToUniversalTime`, which treats
        // `Unspecified` as local time. This keeps stored boundaries in UTC.
        return valueUtc.Value.Kind == DateTimeKind.Utc
            ? valueUtc.Value
            : valueUtc.Value.ToUniversalTime();
    }

    /// <summary>
    /// Trims the value and maps null, empty or whitespace-only input to null, so " x " becomes "x"
    /// and "   " becomes null.
    /// </summary>
    private static string Normalize(string value)
    {
        var normalized = value?.Trim();
        return string.IsNullOrWhiteSpace(normalized) ? null : normalized;
    }

    private static string NormalizeEmail(string email)
    {
        return Normalize(email)?.ToLowerInvariant();
    }

    /// <summary>
    /// Lower-casing with the invariant culture means " Pro " and "pro" both become "pro", so they
    /// compare equal in snapshots.
    /// </summary>
    private static string NormalizePlanType(string planType)
    {
        return Normalize(planType)?.ToLowerInvariant();
    }
}
