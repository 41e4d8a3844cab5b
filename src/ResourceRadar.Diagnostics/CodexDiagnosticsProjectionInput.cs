/*
 * Holds Codex provider state for diagnostics (enablement, credential and usage status, app-server
 * startup and rate-limit reads, refresh events and cooldown times) as init-only properties, so an
 * object initializer sets all values once and they cannot be reassigned afterward.
 */
using System;
using System.Collections.Generic;
using ResourceRadar.AiProviders.Codex;

namespace ResourceRadar.Diagnostics;

internal sealed class CodexDiagnosticsProjectionInput
{
    public bool Enabled { get; init; }

    public CodexCredentialStatus CredentialStatus { get; init; }

    public CodexUsageSnapshot UsageSnapshot { get; init; }

    public CodexAuthoritativeUsageReadOutcome AuthoritativeReadOutcome { get; init; }

    public CodexRefreshPresentation? Presentation { get; init; }

    public CodexSettingsDiagnosticDetail? DiagnosticDetail { get; init; }

    public CodexAppServerAuthoritativeUsageState? AuthoritativeUsageState { get; init; }

    public CodexAppServerStartupState? AppServerStartupState { get; init; }

    public CodexAppServerRateLimitsReadResult? LastRateLimitsReadResult { get; init; }

    /// <summary>
    /// Nullable so that an unset value stays distinct from an explicit false.
    /// </summary>
    public bool? FirstUsageEstablishmentPending { get; init; }

    public CodexAppServerRateLimitsReadTransport? ReadTransport { get; init; }

    public string? SafeStatusMessage { get; init; }

    public bool? HadPriorUsableSnapshot { get; init; }

    public bool AutoConnectSuppressed { get; init; }

    public bool RetainedPreviousSnapshot { get; init; }

    /// <summary>
    /// Starts as an empty array, so a caller that never sets it can enumerate it without a null
    /// check.
    /// </summary>
    public IReadOnlyList<CodexRefreshDiagnosticEvent> RefreshEvents { get; init; } = Array.Empty<CodexRefreshDiagnosticEvent>();

    /// <summary>
    /// Defaults to 15 when not set; because the type is nullable, an initializer may still set it
    /// to null.
    /// </summary>
    public int? StaleAfterMinutes { get; init; } = 15;

    public DateTime? CooldownUntilUtc { get; init; }

    public DateTime? BackoffUntilUtc { get; init; }

    public DateTime? WatcherCooldownUntilUtc { get; init; }

    public int AppServerRestartCount { get; init; }

    public DateTime? GeneratedAtUtc { get; init; }
}
