/*
 * Assembles a diagnostic snapshot of Claude credential, quota, recovery, CLI discovery and
 * settings-button state for the settings window. BuildClaudeDiagnosticDetail gathers current
 * values, with explicit arguments overriding cached fields, and computes one normalized generation
 * time that it hands to the recovery and CLI builders, so every age and cooldown comparison uses
 * the same instant. The recovery builders turn the stored automatic browserless recovery result
 * into fixed string labels for method sequence, outcomes and skip reason. The CLI and button
 * builders translate the discovery snapshot and live WPF button state into category strings, and
 * RebuildClaudeDiagnosticDetail caches the result in _claudeDiagnosticDetail.
 */
using ResourceRadar.AiProviders;
using ResourceRadar.AiProviders.Claude;
using ResourceRadar.Diagnostics;
using ResourceRadar.Security;
using System.Collections.Frozen;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;

namespace ResourceRadar;

public partial class SettingsWindow
{
    /// <summary>
    /// Each optional argument replaces a live source when supplied, so a caller can build a detail
    /// from a status, usage snapshot or time it already holds instead of reading cached fields
    /// again.
    /// </summary>
    private ClaudeDiagnosticDetail BuildClaudeDiagnosticDetail(
        bool clearStaleProviderEvidence = true,
        ClaudeCredentialStatus? credentialStatus = null,
        ClaudeUsageSnapshot? usageSnapshot = null,
        DateTime? generatedUtc = null)
    {
        // With no explicit status, the last cached credential status is used, and its
        // ActiveCredentialFilePath drives the credential-file timestamp and provider evidence
        // below.
        var status = credentialStatus
            ?? _lastClaudeCredentialStatus;
        var usage = usageSnapshot
            ?? GetClaudeDiagnosticUsageSnapshot();
        // The time comes from the explicit argument, else the injected clock, else a new system
        // clock, and is normalized once here so the recovery and CLI age buckets compare against
        // the same value.
        var normalizedGenerated = DiagnosticsTimestamp.NormalizeUtc(
            generatedUtc ?? (_diagnosticsClock ?? new DiagnosticsSystemClock()).UtcNow);
        var lastSuccess = GetClaudeLastSuccessfulUpdateUtc();
        // Combines the service's last-checked time with the locally recorded quota attempt time;
        // both may be null when no service exists or no attempt was made.
        var lastQuotaAttempt = GetMostRecentUtc(_claudeService?.GetLastCheckedUtc(), _lastClaudeQuotaAttemptUtc);
        var retryAfter = _claudeService?.GetBackoffUntilUtc();
        var checkedUtc = _lastClaudeCheckUtc;
        var credentialLastWrite = GetCredentialFileLastWriteUtc(status.ActiveCredentialFilePath);
        // The clearStaleProviderEvidence flag is passed straight through, so only this call
        // decides whether outdated evidence is dropped while building a detail.
        var providerEvidence = GetCurrentClaudeProviderEvidence(
            status,
            credentialLastWrite,
            clearStaleProviderEvidence);
        var desktopLastWrite = GetClaudeDesktopMetadataLastWriteUtc();
        var cliSnapshot = _claudeCredentialProvider.CurrentClaudeCliDiscoverySnapshot;
        // The usage snapshot is scoped to the provider evidence before use, so the recovery status
        // and the presentation builder both see the same scoped snapshot.
        var usageSnapshotForDiagnostics = ScopeClaudeDiagnosticSnapshotProviderEvidence(usage, providerEvidence);
        var recoveryStatus = ResolveClaudeDiagnosticRecoveryStatus(
            _claudeRecoveryStatusText,
            status,
            usageSnapshotForDiagnostics,
            lastQuotaAttempt,
            lastSuccess);

        // checkedUtc is passed both as the checked time and as AccountDataCheckUtc, and
        // DesktopMetadataAccountPresent is true exactly when a desktop metadata write time was
        // found.
        return ClaudeRefreshPresentationBuilder.BuildDiagnosticDetail(
            status,
            usageSnapshotForDiagnostics,
            checkedUtc,
            lastSuccess,
            retryAfter,
            new ClaudeDiagnosticContext
            {
                CredentialFileLastWriteUtc = credentialLastWrite,
                AccountDataCheckUtc = checkedUtc,
                LastQuotaAttemptUtc = lastQuotaAttempt,
                CurrentOperation = _claudeCurrentOperationText,
                QuotaReadPath = _claudeQuotaReadPathText,
                RecoveryStatus = recoveryStatus,
                RecoveryDiagnostics = BuildClaudeRecoveryDiagnostics(status, normalizedGenerated),
                CliDiscoveryDiagnostics = BuildClaudeCliDiscoveryDiagnostics(cliSnapshot, normalizedGenerated),
                SettingsActionDiagnostics = BuildClaudeSettingsActionDiagnostics(status, cliSnapshot),
                ProviderEvidence = providerEvidence,
                DesktopMetadataLastWriteUtc = desktopLastWrite,
                DesktopMetadataAccountPresent = desktopLastWrite.HasValue
            });
    }

    /// <summary>
    /// Rebuilds with every default: stale provider evidence cleared, cached credential status,
    /// current usage snapshot and the current clock time.
    /// </summary>
    private void RebuildClaudeDiagnosticDetail()
    {
        _claudeDiagnosticDetail = BuildClaudeDiagnosticDetail();
    }

    private ClaudeRecoveryDiagnostics BuildClaudeRecoveryDiagnostics(
        ClaudeCredentialStatus status,
        DateTime generatedUtc)
    {
        // When no current result exists, every field takes its idle value, and the age bucket
        // reports "unavailable" even if a completion timestamp is stored.
        var result = GetCurrentAutomaticClaudeBrowserlessRecoveryResult(status);
        if (result is null)
        {
            return new ClaudeRecoveryDiagnostics(
                MethodSequence: "none",
                DirectRefreshOutcome: "notAttempted",
                CliBrowserlessOutcome: "notAttempted",
                CliFallbackSkipped: false,
                CliFallbackSkipReason: "none",
                SameBoundaryBlockActive: false,
                CooldownActive: false,
                StoredResultAgeBucket: "unavailable");
        }

        var recoveryResult = result.Value;
        // A skip reason recorded on the result wins; otherwise one is derived from the outcome,
        // and CLI fallback counts as skipped whenever either source yields a reason.
        var skipReason = recoveryResult.CliFallbackSkipReason ?? MapClaudeRecoveryOutcomeToCliFallbackSkipReason(recoveryResult);
        var skipped = skipReason.HasValue;

        return new ClaudeRecoveryDiagnostics(
            MethodSequence: ResolveClaudeRecoveryMethodSequence(recoveryResult, skipReason),
            DirectRefreshOutcome: FormatClaudeDirectRefreshOutcome(recoveryResult.DirectRefreshOutcome),
            CliBrowserlessOutcome: ResolveClaudeCliBrowserlessOutcome(recoveryResult, skipped),
            CliFallbackSkipped: skipped,
            CliFallbackSkipReason: FormatClaudeCliFallbackSkipReason(skipReason),
            SameBoundaryBlockActive: IsClaudeSameBoundaryRecoveryBlockActive(recoveryResult),
            CooldownActive: IsClaudeRecoveryCooldownActive(recoveryResult, generatedUtc),
            StoredResultAgeBucket: FormatClaudeStoredRecoveryResultAgeBucket(generatedUtc));
    }

    /// <summary>
    /// The stored result is only returned when it has a value and the scope check accepts the given
    /// status; otherwise null, which BuildClaudeRecoveryDiagnostics reports as nothing attempted.
    /// </summary>
    private ClaudeBrowserlessCredentialRecoveryResult? GetCurrentAutomaticClaudeBrowserlessRecoveryResult(
        ClaudeCredentialStatus status)
    {
        return _lastAutomaticClaudeBrowserlessRecoveryResult.HasValue
            && IsAutomaticClaudeBrowserlessRecoveryScopeCurrent(status)
                ? _lastAutomaticClaudeBrowserlessRecoveryResult
                : null;
    }

    /// <summary>
    /// Any direct refresh outcome means the direct path ran first. For example, RequestFailed with
    /// a CliUnavailable skip reason still gives "directThenCli", while Succeeded or a
    /// DirectRefreshSucceeded skip gives "directRefreshOnly". Without a direct outcome, a started
    /// process, a provisioning outcome or overall success counts as "cliOnly".
    /// </summary>
    private static string ResolveClaudeRecoveryMethodSequence(
        ClaudeBrowserlessCredentialRecoveryResult result,
        ClaudeBrowserlessCliFallbackSkipReason? skipReason)
    {
        if (result.DirectRefreshOutcome.HasValue)
        {
            return result.DirectRefreshOutcome == ClaudeDirectTokenRefreshOutcome.Succeeded
                || skipReason == ClaudeBrowserlessCliFallbackSkipReason.DirectRefreshSucceeded
                    ? "directRefreshOnly"
                    : "directThenCli";
        }

        return result.ProcessStarted || result.ProvisioningOutcome.HasValue || result.Outcome == ClaudeBrowserlessCredentialRecoveryOutcome.Succeeded
            ? "cliOnly"
            : "none";
    }

    /// <summary>
    /// A null outcome or any value not listed maps to "notAttempted".
    /// </summary>
    private static string FormatClaudeDirectRefreshOutcome(ClaudeDirectTokenRefreshOutcome? outcome)
    {
        return outcome switch
        {
            ClaudeDirectTokenRefreshOutcome.Succeeded => "succeeded",
            ClaudeDirectTokenRefreshOutcome.RefreshTokenRejected => "refreshTokenRejected",
            ClaudeDirectTokenRefreshOutcome.RequestFailed => "requestFailed",
            ClaudeDirectTokenRefreshOutcome.InvalidResponse => "invalidResponse",
            _ => "notAttempted"
        };
    }

    /// <summary>
    /// A skipped fallback overrides the outcome. Both rejected outcomes collapse into
    /// "refreshTokenRejected", every process or recovered-credential failure collapses into
    /// "failed", and any other outcome reads as "notAttempted".
    /// </summary>
    private static string ResolveClaudeCliBrowserlessOutcome(
        ClaudeBrowserlessCredentialRecoveryResult result,
        bool cliFallbackSkipped)
    {
        if (cliFallbackSkipped)
        {
            return "skipped";
        }

        return result.Outcome switch
        {
            ClaudeBrowserlessCredentialRecoveryOutcome.Succeeded => "succeeded",
            ClaudeBrowserlessCredentialRecoveryOutcome.RejectedRefreshTokenBlocked
                or ClaudeBrowserlessCredentialRecoveryOutcome.RefreshTokenRejected => "refreshTokenRejected",
            ClaudeBrowserlessCredentialRecoveryOutcome.ProcessTimedOut => "timedOut",
            ClaudeBrowserlessCredentialRecoveryOutcome.Cancelled => "cancelled",
            ClaudeBrowserlessCredentialRecoveryOutcome.ProcessStartFailed
                or ClaudeBrowserlessCredentialRecoveryOutcome.ProcessFailed
                or ClaudeBrowserlessCredentialRecoveryOutcome.RecoveredCredentialCorrupt
                or ClaudeBrowserlessCredentialRecoveryOutcome.RecoveredCredentialAccessDenied
                or ClaudeBrowserlessCredentialRecoveryOutcome.RecoveredAccessTokenMissing
                or ClaudeBrowserlessCredentialRecoveryOutcome.RecoveredAccessTokenNotFutureValid
                or ClaudeBrowserlessCredentialRecoveryOutcome.RecoveredAccessTokenUnchanged
                or ClaudeBrowserlessCredentialRecoveryOutcome.RecoveredScopesMissing
                or ClaudeBrowserlessCredentialRecoveryOutcome.RecoveredRequiredScopesMissing
                or ClaudeBrowserlessCredentialRecoveryOutcome.BoundaryInsufficient
                or ClaudeBrowserlessCredentialRecoveryOutcome.BoundaryChanged
                or ClaudeBrowserlessCredentialRecoveryOutcome.BoundaryMismatch => "failed",
            _ => "notAttempted"
        };
    }

    /// <summary>
    /// A started process or a provisioning outcome means the CLI path actually ran, so no skip
    /// reason is derived. Otherwise each pre-check outcome maps to the skip reason of the same
    /// name, and the rest give null. Because RejectedRefreshTokenBlocked maps here, a blocked
    /// result with no process shows the CLI outcome as "skipped" rather than
    /// "refreshTokenRejected".
    /// </summary>
    private static ClaudeBrowserlessCliFallbackSkipReason? MapClaudeRecoveryOutcomeToCliFallbackSkipReason(
        ClaudeBrowserlessCredentialRecoveryResult result)
    {
        if (result.ProcessStarted || result.ProvisioningOutcome.HasValue)
        {
            return null;
        }

        return result.Outcome switch
        {
            ClaudeBrowserlessCredentialRecoveryOutcome.PolicyDisabled => ClaudeBrowserlessCliFallbackSkipReason.PolicyDisabled,
            ClaudeBrowserlessCredentialRecoveryOutcome.CredentialFileMissing => ClaudeBrowserlessCliFallbackSkipReason.CredentialFileMissing,
            ClaudeBrowserlessCredentialRecoveryOutcome.CredentialFileCorrupt => ClaudeBrowserlessCliFallbackSkipReason.CredentialFileCorrupt,
            ClaudeBrowserlessCredentialRecoveryOutcome.CredentialFileAccessDenied => ClaudeBrowserlessCliFallbackSkipReason.CredentialFileAccessDenied,
            ClaudeBrowserlessCredentialRecoveryOutcome.ActiveSourceNotClaudeCodeFile => ClaudeBrowserlessCliFallbackSkipReason.ActiveSourceNotClaudeCodeFile,
            ClaudeBrowserlessCredentialRecoveryOutcome.AccessTokenMissing => ClaudeBrowserlessCliFallbackSkipReason.AccessTokenMissing,
            ClaudeBrowserlessCredentialRecoveryOutcome.AccessTokenNotExpired => ClaudeBrowserlessCliFallbackSkipReason.AccessTokenNotExpired,
            ClaudeBrowserlessCredentialRecoveryOutcome.AccessTokenUnusable => ClaudeBrowserlessCliFallbackSkipReason.AccessTokenUnusable,
            ClaudeBrowserlessCredentialRecoveryOutcome.RefreshTokenMissing => ClaudeBrowserlessCliFallbackSkipReason.RefreshTokenMissing,
            ClaudeBrowserlessCredentialRecoveryOutcome.ScopesMissing => ClaudeBrowserlessCliFallbackSkipReason.ScopesMissing,
            ClaudeBrowserlessCredentialRecoveryOutcome.RequiredScopesMissing => ClaudeBrowserlessCliFallbackSkipReason.RequiredScopesMissing,
            ClaudeBrowserlessCredentialRecoveryOutcome.CliUnavailable => ClaudeBrowserlessCliFallbackSkipReason.CliUnavailable,
            ClaudeBrowserlessCredentialRecoveryOutcome.RejectedRefreshTokenBlocked => ClaudeBrowserlessCliFallbackSkipReason.RejectedRefreshTokenBlocked,
            ClaudeBrowserlessCredentialRecoveryOutcome.CooldownActive => ClaudeBrowserlessCliFallbackSkipReason.CooldownActive,
            _ => null
        };
    }

    /// <summary>
    /// Most labels mirror the enum names, but CredentialFileMissing becomes "credentialMissing" and
    /// RejectedRefreshTokenBlocked becomes "rejectedBlocked"; null gives "none".
    /// DirectRefreshSucceeded only reaches this switch from the result's own skip reason, because
    /// the outcome mapping never produces it.
    /// </summary>
    private static string FormatClaudeCliFallbackSkipReason(ClaudeBrowserlessCliFallbackSkipReason? reason)
    {
        return reason switch
        {
            ClaudeBrowserlessCliFallbackSkipReason.DirectRefreshSucceeded => "directRefreshSucceeded",
            ClaudeBrowserlessCliFallbackSkipReason.PolicyDisabled => "policyDisabled",
            ClaudeBrowserlessCliFallbackSkipReason.CredentialFileMissing => "credentialMissing",
            ClaudeBrowserlessCliFallbackSkipReason.CredentialFileCorrupt => "credentialFileCorrupt",
            ClaudeBrowserlessCliFallbackSkipReason.CredentialFileAccessDenied => "credentialFileAccessDenied",
            ClaudeBrowserlessCliFallbackSkipReason.ActiveSourceNotClaudeCodeFile => "activeSourceNotClaudeCodeFile",
            ClaudeBrowserlessCliFallbackSkipReason.AccessTokenMissing => "accessTokenMissing",
            ClaudeBrowserlessCliFallbackSkipReason.AccessTokenNotExpired => "accessTokenNotExpired",
            ClaudeBrowserlessCliFallbackSkipReason.AccessTokenUnusable => "accessTokenUnusable",
            ClaudeBrowserlessCliFallbackSkipReason.RefreshTokenMissing => "refreshTokenMissing",
            ClaudeBrowserlessCliFallbackSkipReason.ScopesMissing => "scopesMissing",
            ClaudeBrowserlessCliFallbackSkipReason.RequiredScopesMissing => "requiredScopesMissing",
            ClaudeBrowserlessCliFallbackSkipReason.CliUnavailable => "cliUnavailable",
            ClaudeBrowserlessCliFallbackSkipReason.RejectedRefreshTokenBlocked => "rejectedBlocked",
            ClaudeBrowserlessCliFallbackSkipReason.CooldownActive => "cooldownActive",
            _ => "none"
        };
    }

    /// <summary>
    /// Both the blocked and the plain rejected outcome count as an active same-boundary block.
    /// </summary>
    private static bool IsClaudeSameBoundaryRecoveryBlockActive(
        ClaudeBrowserlessCredentialRecoveryResult result)
    {
        return result.Outcome is ClaudeBrowserlessCredentialRecoveryOutcome.RejectedRefreshTokenBlocked
            or ClaudeBrowserlessCredentialRecoveryOutcome.RefreshTokenRejected;
    }

    /// <summary>
    /// A CooldownActive outcome is reported as active without checking any timestamp.
    /// </summary>
    private static bool IsClaudeRecoveryCooldownActive(
        ClaudeBrowserlessCredentialRecoveryResult result,
        DateTime generatedUtc)
    {
        if (result.Outcome == ClaudeBrowserlessCredentialRecoveryOutcome.CooldownActive)
        {
            return true;
        }

        // Otherwise the cooldown end must be strictly later than the generation time: an end of
        // 12:05 against 12:04 is active, while equal times are not.
        return result.CooldownUntilUtc.HasValue
            && DiagnosticsTimestamp.NormalizeUtc(result.CooldownUntilUtc.Value)
                > DiagnosticsTimestamp.NormalizeUtc(generatedUtc);
    }

    /// <summary>
    /// Reads the stored completion timestamp directly, not the scoped result, so the bucket
    /// reflects the last completion even when the result's scope is no longer current.
    /// </summary>
    private string FormatClaudeStoredRecoveryResultAgeBucket(DateTime generatedUtc)
    {
        if (!_lastAutomaticClaudeBrowserlessRecoveryCompletedUtc.HasValue)
        {
            return "unavailable";
        }

        var recoveryCompletedUtc = DiagnosticsTimestamp.NormalizeUtc(_lastAutomaticClaudeBrowserlessRecoveryCompletedUtc.Value);
        var age = DiagnosticsTimestamp.NormalizeUtc(generatedUtc) - recoveryCompletedUtc;
        // A completion later than the generation time gives a negative age, which is reported as
        // "unknown" rather than bucketed.
        if (age < TimeSpan.Zero)
        {
            return "unknown";
        }

        // Boundaries: 59 seconds is "under1m", exactly 60 seconds and exactly 5 minutes are both
        // "1-5m", and 5 minutes 1 second is "over5m".
        if (age < TimeSpan.FromMinutes(1))
        {
            return "under1m";
        }

        if (age <= TimeSpan.FromMinutes(5))
        {
            return "1-5m";
        }

        return "over5m";
    }

    /// <summary>
    /// Candidate count and availability pass through unchanged; the other fields are derived by the
    /// helpers below from the same snapshot and generation time.
    /// </summary>
    private static ClaudeCliDiscoveryDiagnostics BuildClaudeCliDiscoveryDiagnostics(
        ClaudeCliDiscoverySnapshot snapshot,
        DateTime generatedUtc)
    {
        return new ClaudeCliDiscoveryDiagnostics(
            DiscoveryState: FormatClaudeCliDiscoveryState(snapshot.State),
            Available: snapshot.IsClaudeCliAvailable,
            SourceCategory: ResolveClaudeCliSourceCategory(snapshot),
            CandidateCount: snapshot.CandidateCount,
            VersionPresent: ResolveClaudeCliVersionPresent(snapshot),
            DiscoveryAgeBucket: ResolveClaudeCliDiscoveryAgeBucket(snapshot, generatedUtc));
    }

    /// <summary>
    /// Any state value not listed falls back to "unknown".
    /// </summary>
    private static string FormatClaudeCliDiscoveryState(ClaudeCliDiscoverySnapshotState state)
    {
        return state switch
        {
            ClaudeCliDiscoverySnapshotState.Unknown => "unknown",
            ClaudeCliDiscoverySnapshotState.Refreshing => "refreshing",
            ClaudeCliDiscoverySnapshotState.Available => "available",
            ClaudeCliDiscoverySnapshotState.Unavailable => "unavailable",
            ClaudeCliDiscoverySnapshotState.Failed => "failed",
            ClaudeCliDiscoverySnapshotState.Stale => "stale",
            _ => "unknown"
        };
    }

    /// <summary>
    /// An unavailable CLI reports "unavailable" even when a source string is set.
    /// </summary>
    private static string ResolveClaudeCliSourceCategory(ClaudeCliDiscoverySnapshot snapshot)
    {
        if (!snapshot.IsClaudeCliAvailable || string.IsNullOrWhiteSpace(snapshot.Source))
        {
            return "unavailable";
        }

        var source = snapshot.Source!.Trim();
        // The checks run in order, so a source containing both "claude-code" and ".local" is
        // classed as "appDataClaudeCode".
        if (source.Contains("APPDATA", StringComparison.OrdinalIgnoreCase)
            || source.Contains("claude-code", StringComparison.OrdinalIgnoreCase))
        {
            return "appDataClaudeCode";
        }

        if (source.Contains(".local", StringComparison.OrdinalIgnoreCase))
        {
            return "userLocalBin";
        }

        if (source.Contains("winget", StringComparison.OrdinalIgnoreCase))
        {
            return "wingetPackage";
        }

        // Only a trimmed source equal to "PATH", ignoring case, counts as "path"; a longer string
        // that merely contains it falls to "other".
        return string.Equals(source, "PATH", StringComparison.OrdinalIgnoreCase) ? "path" : "other";
    }

    /// <summary>
    /// Returns null while discovery is unknown or refreshing; every other state reports whether the
    /// version text is non-blank.
    /// </summary>
    private static bool? ResolveClaudeCliVersionPresent(ClaudeCliDiscoverySnapshot snapshot)
    {
        if (snapshot.State is ClaudeCliDiscoverySnapshotState.Unknown or ClaudeCliDiscoverySnapshotState.Refreshing)
        {
            return null;
        }

        return !string.IsNullOrWhiteSpace(snapshot.Version);
    }

    private static string ResolveClaudeCliDiscoveryAgeBucket(
        ClaudeCliDiscoverySnapshot snapshot,
        DateTime generatedUtc)
    {
        // A default timestamp means the snapshot was never stamped, so no age can be computed.
        if (snapshot.State == ClaudeCliDiscoverySnapshotState.Unknown || snapshot.UpdatedAtUtc == default)
        {
            return "unknown";
        }

        // The Stale state wins over the timestamp, so a recently stamped stale snapshot still
        // reports "stale".
        if (snapshot.State == ClaudeCliDiscoverySnapshotState.Stale)
        {
            return "stale";
        }

        var age = DiagnosticsTimestamp.NormalizeUtc(generatedUtc) - DiagnosticsTimestamp.NormalizeUtc(snapshot.UpdatedAtUtc);
        if (age < TimeSpan.Zero)
        {
            return "unknown";
        }

        // Up to 30 seconds inclusive is fresh: updated 10:00:00 against generated 10:00:30 is
        // "fresh", against 10:00:31 is "stale".
        return age <= TimeSpan.FromSeconds(30) ? "fresh" : "stale";
    }

    /// <summary>
    /// Reads live WPF button properties, so this runs on the window's UI thread like the other
    /// control access.
    /// </summary>
    private ClaudeSettingsActionDiagnostics BuildClaudeSettingsActionDiagnostics(
        ClaudeCredentialStatus status,
        ClaudeCliDiscoverySnapshot cliSnapshot)
    {
        // A missing button fails the property pattern and counts as hidden, and a button only
        // counts as enabled when it is also visible.
        var signInVisible = ClaudeSignInButton is { Visibility: Visibility.Visible };
        var signInEnabled = signInVisible && ClaudeSignInButton is { IsEnabled: true };
        var refreshVisible = ClaudeAiRefreshButton is { Visibility: Visibility.Visible };
        var refreshEnabled = refreshVisible && ClaudeAiRefreshButton is { IsEnabled: true };

        return new ClaudeSettingsActionDiagnostics(
            SignInButtonVisible: signInVisible,
            SignInButtonEnabled: signInEnabled,
            SignInButtonReason: ResolveClaudeSignInButtonReason(signInVisible, signInEnabled, cliSnapshot),
            RefreshButtonVisible: refreshVisible,
            RefreshButtonEnabled: refreshEnabled,
            RefreshButtonReason: ResolveClaudeRefreshButtonReason(status),
            VisibleActionState: ResolveClaudeVisibleActionState(
                status,
                cliSnapshot,
                signInVisible,
                signInEnabled,
                refreshVisible,
                refreshEnabled));
    }

    /// <summary>
    /// Precedence: hidden gives "notNeeded"; an active sign-in wins over the enabled state; enabled
    /// means the CLI is available; a disabled button during discovery gives "checkingCli";
    /// otherwise "cliUnavailable", or "unknown" if the snapshot claims the CLI is available.
    /// </summary>
    private string ResolveClaudeSignInButtonReason(
        bool signInVisible,
        bool signInEnabled,
        ClaudeCliDiscoverySnapshot cliSnapshot)
    {
        if (!signInVisible)
        {
            return "notNeeded";
        }

        if (_isClaudeSigningIn)
        {
            return "signingIn";
        }

        if (signInEnabled)
        {
            return "cliAvailable";
        }

        if (IsClaudeCliDiscoveryChecking(cliSnapshot))
        {
            return "checkingCli";
        }

        return !cliSnapshot.IsClaudeCliAvailable ? "cliUnavailable" : "unknown";
    }

    /// <summary>
    /// Ignores button visibility; the signing-in and refreshing flags take precedence over the
    /// computed explicit refresh state.
    /// </summary>
    private string ResolveClaudeRefreshButtonReason(ClaudeCredentialStatus status)
    {
        if (_isClaudeSigningIn)
        {
            return "signingIn";
        }

        if (_isClaudeRefreshing)
        {
            return "refreshing";
        }

        var state = BuildClaudeExplicitRefreshButtonState(status);
        // A None reason only reads as "enabled" when the state is enabled; None with a disabled
        // state and any unlisted reason give "unknown".
        return state.Reason switch
        {
            AiExplicitRefreshButtonStateReason.None when state.IsEnabled => "enabled",
            AiExplicitRefreshButtonStateReason.SignInRequired => "signInRequired",
            AiExplicitRefreshButtonStateReason.LocalCooldown => "localCooldown",
            AiExplicitRefreshButtonStateReason.ServiceCooldown => "serviceCooldown",
            AiExplicitRefreshButtonStateReason.ProviderBackoff => "providerBackoff",
            _ => "unknown"
        };
    }
}
