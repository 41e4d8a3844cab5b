/*
 * Turns Claude credential status, quota snapshots and browserless recovery outcomes into
 * ClaudeRefreshPresentation objects, each carrying an AiRefreshStatusResult plus status, detail
 * and hint text for the settings UI. Credential-only checks go through CreateCredentialStatus,
 * quota reads through CreateUsageSnapshot (a fixed priority chain of branches), and recovery
 * attempts through the browserless builders; BuildSettingsStatusPresentation then reduces any
 * presentation to a header, a tone and a detail line. Every result is built by CreateResult, which
 * always marks the operation phase Completed. A separate path, BuildDiagnosticDetail, collects
 * redacted credential, CLI, recovery and usage facts into a ClaudeDiagnosticDetail and an indented
 * copyable JSON document. The class keeps no mutable state; besides its arguments it reads only
 * constants, one shared regex, the UTC clock and the user profile folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Globalization;
using ResourceRadar.Security;

namespace ResourceRadar.AiProviders.Claude;

/// <summary>
/// Every member is static and works only from its arguments, the constants below, the current UTC
/// time and the user profile path, so the builders can be called in any order and from any thread
/// without shared setup.
/// </summary>
internal static class ClaudeRefreshPresentationBuilder
{
    /// <summary>
    /// Window lengths handed to UsageResetTimeFormatter.FormatResetSlot: 300 is 5 × 60 minutes for
    /// the "5h" slot, and 10080 is 7 × 24 × 60 minutes for the "7d" slot.
    /// </summary>
    private const int FiveHourWindowMinutes = 300;
    private const int SevenDayWindowMinutes = 10080;
    /// <summary>
    /// SignInUsageStatusText is also used as a sentinel: EnsureSettingsStatusResetSlots compares
    /// against it ordinally and leaves it bare, so changing its wording changes which statuses skip
    /// the reset-slot suffix.
    /// </summary>
    private const string SignInUsageStatusText = "Sign in to display 5h and 7d usage.";
    private const string ConnectUsageStatusText = "Connect to display 5h and 7d usage.";
    /// <summary>
    /// These four header texts are what BuildSettingsHeaderText returns; ConnectedHeaderText is
    /// additionally compared ordinally in BuildSettingsHeaderTone, where it alone yields the Active
    /// tone.
    /// </summary>
    private const string ConnectedHeaderText = "Connected";
    private const string TokenFoundHeaderText = "Token Found";
    private const string TokenNotFoundHeaderText = "Token not Found";
    private const string DisconnectedHeaderText = "Disconnected";
    /// <summary>
    /// Shared lead text for most browserless recovery outcomes; it becomes the first part of the
    /// status line before the 5h and 7d reset slots are appended.
    /// </summary>
    private const string ManualClaudeCodeSignInRequiredStatusText = "Manual Claude Code sign-in required";
    private const string AutomaticRecoveryFailedSignInHint = "Automatic refresh failed for the saved Claude credential. Sign in with Claude Code to continue.";
    private const string ClaudeCodeNotFoundSignInHint = "Claude Code was not found. Install or sign in to Claude Code, then try again.";
    /// <summary>
    /// Prefix written by BuildSettingsStatusText(snapshot) and stripped again by
    /// BuildSettingsDetailStatusText; a status built from the literal "Token found (Claude Code)"
    /// also starts with it, because BuildSettingsStatusText joins parts with " - ".
    /// </summary>
    private const string TokenFoundStatusPrefix = "Token found (Claude Code) - ";
    private const string AccessUnavailableWarningText = "Warning: Claude Code access unavailable. Check account and billing status or organization access.";
    /// <summary>
    /// Placeholders used by ResolveClaudeAccountIdentifier only when the caller's fallback mode
    /// asks for them and an organization UUID is known.
    /// </summary>
    private const string AccountCheckingPlaceholder = "Checking...";
    private const string AccountNoEmailPlaceholder = "No email data";
    /// <summary>
    /// Case-insensitive, unanchored pattern: a local part, "@", a domain containing at least one
    /// dot, and a final label of two or more letters; Match returns the first address found inside
    /// longer text, as used by ExtractEmailAddress.
    /// </summary>
    private static readonly Regex EmailPattern = new(
        @"[A-Z0-9._%+\-]+@[A-Z0-9.\-]+\.[A-Z]{2,}",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Builds the presentation for a credential check made without a quota read. Corrupt,
    /// permission-denied and missing-scope files are built inline; expired, rejected and valid
    /// tokens are delegated; any other kind, including None, falls to the sign-in default with
    /// NeedsSignIn health. Every branch except a valid token reports isConnected false and shows
    /// the refresh button, and serviceEnabled affects only the valid branch. The permission-denied
    /// and missing-scope hints prefer the status's own DetailMessage over the fixed text.
    /// </summary>
    public static ClaudeRefreshPresentation CreateCredentialStatus(
        ClaudeCredentialStatus status,
        DateTime? lastCheckedUtc,
        DateTime? lastSuccessfulUpdateUtc,
        bool serviceEnabled = true)
        => status.Kind switch
        {
            ClaudeCredentialStatusKind.CredentialsFileCorrupt => new ClaudeRefreshPresentation(
                CreateResult(
                    AiRefreshCredentialState.Missing,
                    AiRefreshUsageState.Unavailable,
                    lastCheckedUtc,
                    lastSuccessfulUpdateUtc,
                    AiRefreshRecommendedAction.SignIn,
                    AiRefreshTone.Warning,
                    isConnected: false),
                BuildSettingsStatusText("Claude credentials file cannot be read (corrupted)", null, null),
                BuildSourceDetailText(status),
                "The credentials file exists but contains invalid JSON. Sign in again via Claude Code to recreate it.",
                credentialFileBlocked: false,
                showRefreshButton: true)
            {
                CredentialHealth = ProjectToCredentialHealth(ClaudeCredentialStatusKind.CredentialsFileCorrupt),
            },
            ClaudeCredentialStatusKind.CredentialsFilePermissionDenied => new ClaudeRefreshPresentation(
                CreateResult(
                    AiRefreshCredentialState.Missing,
                    AiRefreshUsageState.Unavailable,
                    lastCheckedUtc,
                    lastSuccessfulUpdateUtc,
                    AiRefreshRecommendedAction.SignIn,
                    AiRefreshTone.Warning,
                    isConnected: false),
                BuildSettingsStatusText("Claude credentials file cannot be read (access denied)", null, null),
                BuildSourceDetailText(status),
                status.DetailMessage ?? "Check file permissions or sign in again via Claude Code.",
                credentialFileBlocked: false,
                showRefreshButton: true)
            {
                CredentialHealth = ProjectToCredentialHealth(ClaudeCredentialStatusKind.CredentialsFilePermissionDenied),
            },
            ClaudeCredentialStatusKind.ClaudeCodeTokenExpired => CreateExpiredCredentialStatus(
                status,
                lastCheckedUtc,
                lastSuccessfulUpdateUtc),
            ClaudeCredentialStatusKind.ClaudeCodeTokenMissingScope => new ClaudeRefreshPresentation(
                CreateResult(
                    AiRefreshCredentialState.MissingScope,
                    AiRefreshUsageState.Unavailable,
                    lastCheckedUtc,
                    lastSuccessfulUpdateUtc,
                    AiRefreshRecommendedAction.SignIn,
                    AiRefreshTone.Warning,
                    isConnected: false),
                BuildSettingsStatusText("Saved Claude token is missing required scope", null, null),
                BuildSourceDetailText(status),
                status.DetailMessage ?? "Sign in again via Claude Code to obtain a token with the required scope.",
                credentialFileBlocked: false,
                showRefreshButton: true)
            {
                CredentialHealth = ProjectToCredentialHealth(ClaudeCredentialStatusKind.ClaudeCodeTokenMissingScope),
            },
            ClaudeCredentialStatusKind.ClaudeCodeTokenRejected => CreateRejectedCredentialStatus(
                status,
                lastCheckedUtc,
                lastSuccessfulUpdateUtc),
            ClaudeCredentialStatusKind.ClaudeCodeTokenValid => CreateValidCredentialStatus(
                status,
                lastCheckedUtc,
                lastSuccessfulUpdateUtc,
                serviceEnabled),
            _ => new ClaudeRefreshPresentation(
                CreateResult(
                    AiRefreshCredentialState.Missing,
                    AiRefreshUsageState.Unavailable,
                    lastCheckedUtc,
                    lastSuccessfulUpdateUtc,
                    AiRefreshRecommendedAction.SignIn,
                    AiRefreshTone.Warning,
                    isConnected: false),
                SignInUsageStatusText,
                BuildSourceDetailText(status),
                "Click 'Sign In via Claude Code' to authenticate.",
                credentialFileBlocked: false,
                showRefreshButton: true)
            {
                CredentialHealth = CredentialHealthKind.NeedsSignIn,
            },
        };

    /// <summary>
    /// A rejected token is split on whether its detail message names billing status. Billing yields
    /// credential state Rejected, the access-unavailable warning and the provider-confirmed flag;
    /// any other rejection is shown as Expired with the sign-in hint. Both use usage state Error
    /// and NeedsSignIn health.
    /// </summary>
    private static ClaudeRefreshPresentation CreateRejectedCredentialStatus(
        ClaudeCredentialStatus status,
        DateTime? lastCheckedUtc,
        DateTime? lastSuccessfulUpdateUtc)
    {
        // IsBillingStatusRejected requires the Rejected kind (always true on this path) and a
        // trimmed detail equal to "Billing status" or starting with "Billing status:", ignoring
        // case.
        var isBillingStatus = IsBillingStatusRejected(status);
        var statusText = isBillingStatus ? SignInUsageStatusText : SignInUsageStatusText;
        var hint = isBillingStatus
            ? AccessUnavailableWarningText
            : BuildSignInRefreshUnavailableHint();

        // HasProviderConfirmedAccessUnavailableWarning mirrors isBillingStatus so later code can
        // tell a provider-confirmed access problem from a plain expired sign-in without re-parsing
        // the detail text.
        return new ClaudeRefreshPresentation(
            CreateResult(
                isBillingStatus ? AiRefreshCredentialState.Rejected : AiRefreshCredentialState.Expired,
                AiRefreshUsageState.Error,
                lastCheckedUtc,
                lastSuccessfulUpdateUtc,
                AiRefreshRecommendedAction.SignIn,
                AiRefreshTone.Warning,
                isConnected: false),
            statusText,
            BuildSourceDetailText(status),
            hint,
            credentialFileBlocked: false,
            showRefreshButton: true)
        {
            HasProviderConfirmedAccessUnavailableWarning = isBillingStatus,
            CredentialHealth = ProjectToCredentialHealth(ClaudeCredentialStatusKind.ClaudeCodeTokenRejected),
        };
    }

    /// <summary>
    /// Expired token found locally: usage is Unavailable rather than Error because no quota read
    /// failed; the status reads "Claude Code sign-in expired" followed by both reset slots
    /// formatted from null times.
    /// </summary>
    private static ClaudeRefreshPresentation CreateExpiredCredentialStatus(
        ClaudeCredentialStatus status,
        DateTime? lastCheckedUtc,
        DateTime? lastSuccessfulUpdateUtc)
        => new ClaudeRefreshPresentation(
            CreateResult(
                AiRefreshCredentialState.Expired,
                AiRefreshUsageState.Unavailable,
                lastCheckedUtc,
                lastSuccessfulUpdateUtc,
                AiRefreshRecommendedAction.SignIn,
                AiRefreshTone.Warning,
                isConnected: false),
            BuildSettingsStatusText("Claude Code sign-in expired", null, null),
            BuildSourceDetailText(status),
            BuildExpiredHint(),
            credentialFileBlocked: false,
            showRefreshButton: true)
        {
            CredentialHealth = ProjectToCredentialHealth(ClaudeCredentialStatusKind.ClaudeCodeTokenExpired),
        };

    /// <summary>
    /// A valid token with no quota read yet: usage state is Unknown, the tone Active, no hint, and
    /// the refresh button hidden; isConnected follows serviceEnabled, so with the service off the
    /// header falls back to "Token Found".
    /// </summary>
    private static ClaudeRefreshPresentation CreateValidCredentialStatus(
        ClaudeCredentialStatus status,
        DateTime? lastCheckedUtc,
        DateTime? lastSuccessfulUpdateUtc,
        bool serviceEnabled)
    {
        // Blocked only when the token came from the Claude Code file and the service is off.
        // Example: Source ClaudeCodeFile with serviceEnabled false gives blocked true, action
        // EnableAutomaticRefresh and isConnected false; BuildSettingsDetailStatusText then shows
        // ConnectUsageStatusText instead of the status line.
        var credentialFileBlocked = status.Source == CredentialSource.ClaudeCodeFile && !serviceEnabled;
        return new ClaudeRefreshPresentation(
            CreateResult(
                AiRefreshCredentialState.Available,
                AiRefreshUsageState.Unknown,
                lastCheckedUtc,
                lastSuccessfulUpdateUtc,
                credentialFileBlocked
                    ? AiRefreshRecommendedAction.EnableAutomaticRefresh
                    : AiRefreshRecommendedAction.None,
                AiRefreshTone.Active,
                serviceEnabled),
            BuildSettingsStatusText("Token found (Claude Code)", null, null),
            BuildSourceDetailText(status),
            null,
            credentialFileBlocked,
            showRefreshButton: false)
        {
            CredentialHealth = CredentialHealthKind.Healthy,
        };
    }

    /// <summary>
    /// Maps one quota read result to a presentation, testing in this order: available data, rate
    /// limiting, a displayable retained snapshot, expired token, missing scope, billing status,
    /// forbidden, then a generic failure. The order decides what surfaces: a TokenExpired snapshot
    /// that still carries a plan name or reset time passes CanDisplaySnapshot first and is shown as
    /// Stale, not as an expired sign-in. credentialStatus feeds only the dual-file warning and, in
    /// the final branch, the source detail.
    /// </summary>
    public static ClaudeRefreshPresentation CreateUsageSnapshot(
        ClaudeUsageSnapshot snapshot,
        CredentialSource source,
        bool serviceEnabled,
        DateTime? lastCheckedUtc,
        DateTime? lastSuccessfulUpdateUtc,
        DateTime? backoffUntilUtc,
        ClaudeCredentialStatus credentialStatus = default,
        bool showRetainedSnapshotHint = false)
    {
        // Fresh data: both credential and usage are Available and the status line is the
        // token-found prefix followed by the snapshot's own reset slots.
        if (snapshot.IsAvailable)
        {
            // Same blocking rule as CreateValidCredentialStatus: a Claude Code file credential
            // with the service off recommends EnableAutomaticRefresh.
            var credentialFileBlocked = source == CredentialSource.ClaudeCodeFile && !serviceEnabled;
            return new ClaudeRefreshPresentation(
                CreateResult(
                    AiRefreshCredentialState.Available,
                    AiRefreshUsageState.Available,
                    lastCheckedUtc,
                    lastSuccessfulUpdateUtc,
                    credentialFileBlocked
                        ? AiRefreshRecommendedAction.EnableAutomaticRefresh
                        : AiRefreshRecommendedAction.None,
                    AiRefreshTone.Active,
                    serviceEnabled),
                BuildAvailableStatusText(snapshot),
                CombineDetailText(BuildSnapshotDetailText(snapshot), BuildDualFileWarning(credentialStatus)),
                BuildAvailableHintText(lastSuccessfulUpdateUtc, backoffUntilUtc, showRetainedSnapshotHint),
                credentialFileBlocked,
                showRefreshButton: false)
            {
                // Health is Healthy because the read succeeded; the recovery diagnostic is set
                // only when the read followed a token refresh, and is null otherwise.
                CredentialHealth = CredentialHealthKind.Healthy,
                DiagnosticRecoveryStatus = BuildCredentialRecoveryQuotaStatus(snapshot, "quota read succeeded"),
            };
        }

        // Rate limiting is checked before the retained-snapshot branch so that a rate-limited
        // snapshot with data keeps usage state RateLimited rather than Stale; the hint then
        // chooses between "showing the last snapshot" and "backing off" wording.
        if (snapshot.ErrorKind == ClaudeUsageErrorKind.RateLimited)
        {
            // Example: ErrorKind RateLimited with zero utilization and no reset times but a last
            // success set still returns true through the final clause of CanDisplaySnapshot, so
            // the hint quotes the snapshot age.
            var showRetainedRateLimitedSnapshot = CanDisplaySnapshot(snapshot, lastSuccessfulUpdateUtc);
            // The retry text begins with a space, so it reads correctly when appended directly
            // after the sentence's period.
            var retryHint = BuildRetryHintText(backoffUntilUtc);
            var hint = showRetainedRateLimitedSnapshot
                ? $"Showing the last successful snapshot of Claude quota from {FormatSnapshotAge(lastSuccessfulUpdateUtc)}.{retryHint}"
                : $"Claude quota read is backing off after rate limiting.{retryHint}";

            // isConnected stays serviceEnabled here, so with a last successful update
            // HasConnectedSettingsPresentation can still report "Connected" while rate limited.
            return new ClaudeRefreshPresentation(
                CreateResult(
                    AiRefreshCredentialState.Available,
                    AiRefreshUsageState.RateLimited,
                    lastCheckedUtc,
                    lastSuccessfulUpdateUtc,
                    AiRefreshRecommendedAction.WaitForBackgroundRefresh,
                    AiRefreshTone.Warning,
                    serviceEnabled),
                BuildSettingsStatusText("Claude usage temporarily rate limited", snapshot),
                CombineDetailText(BuildSnapshotDetailText(snapshot), BuildDualFileWarning(credentialStatus)),
                hint,
                credentialFileBlocked: false,
                showRefreshButton: false)
            {
                CredentialHealth = CredentialHealthKind.Healthy,
                DiagnosticRecoveryStatus = BuildCredentialRecoveryQuotaStatus(snapshot, "quota read rate limited"),
            };
        }

        // Any remaining error whose snapshot still has data (or qualifies through the last-success
        // clause) is shown as a Stale retained snapshot, with health left Healthy because the
        // credential is not blamed.
        if (CanDisplaySnapshot(snapshot, lastSuccessfulUpdateUtc))
        {
            // The hint is chosen by exact ordinal match on two known background error messages;
            // any other message falls back to the snapshot-age sentence.
            var retainedHint = BuildRetainedSnapshotHintText(snapshot, lastSuccessfulUpdateUtc, backoffUntilUtc);

            return new ClaudeRefreshPresentation(
                CreateResult(
                    AiRefreshCredentialState.Available,
                    AiRefreshUsageState.Stale,
                    lastCheckedUtc,
                    lastSuccessfulUpdateUtc,
                    AiRefreshRecommendedAction.WaitForBackgroundRefresh,
                    AiRefreshTone.Warning,
                    serviceEnabled),
                BuildSettingsStatusText("Showing older Claude usage snapshot", snapshot),
                CombineDetailText(BuildSnapshotDetailText(snapshot), BuildDualFileWarning(credentialStatus)),
                retainedHint,
                credentialFileBlocked: false,
                showRefreshButton: false)
            {
                CredentialHealth = CredentialHealthKind.Healthy,
            };
        }

        // Reached only when no displayable data exists. The detail carries just the dual-file
        // warning without plan text, and health projects from (Valid, TokenExpired) to
        // NeedsSignIn.
        if (snapshot.ErrorKind == ClaudeUsageErrorKind.TokenExpired)
        {
            return new ClaudeRefreshPresentation(
                CreateResult(
                    AiRefreshCredentialState.Expired,
                    AiRefreshUsageState.Error,
                    lastCheckedUtc,
                    lastSuccessfulUpdateUtc,
                    AiRefreshRecommendedAction.SignIn,
                    AiRefreshTone.Warning,
                    isConnected: false),
                BuildSettingsStatusText("Claude Code sign-in expired", snapshot),
                BuildDualFileWarning(credentialStatus),
                BuildExpiredHint(),
                credentialFileBlocked: false,
                showRefreshButton: true)
            {
                CredentialHealth = ProjectToCredentialHealth(
                    ClaudeCredentialStatusKind.ClaudeCodeTokenValid,
                    ClaudeUsageErrorKind.TokenExpired),
            };
        }

        // Missing scope reported by the usage endpoint: the hint uses the snapshot's own error
        // message when present and the fixed scope text otherwise; health projects to NeedsSignIn.
        if (snapshot.ErrorKind == ClaudeUsageErrorKind.InsufficientScope)
        {
            return new ClaudeRefreshPresentation(
                CreateResult(
                    AiRefreshCredentialState.MissingScope,
                    AiRefreshUsageState.Error,
                    lastCheckedUtc,
                    lastSuccessfulUpdateUtc,
                    AiRefreshRecommendedAction.SignIn,
                    AiRefreshTone.Warning,
                    isConnected: false),
                BuildSettingsStatusText("Claude Code token is missing required scope", snapshot),
                BuildDualFileWarning(credentialStatus),
                snapshot.ErrorMessage ?? "Sign in again via Claude Code to obtain a token with the required scope.",
                credentialFileBlocked: false,
                showRefreshButton: true)
            {
                CredentialHealth = ProjectToCredentialHealth(
                    ClaudeCredentialStatusKind.ClaudeCodeTokenValid,
                    ClaudeUsageErrorKind.InsufficientScope),
            };
        }

        // Billing status from the provider: the status line is the bare sign-in text without reset
        // slots, the recommended action is Retry, the provider-confirmed warning flag is set, and
        // health projects to NeedsRefresh.
        if (snapshot.ErrorKind == ClaudeUsageErrorKind.BillingStatus)
        {
            return new ClaudeRefreshPresentation(
                CreateResult(
                    AiRefreshCredentialState.Rejected,
                    AiRefreshUsageState.Error,
                    lastCheckedUtc,
                    lastSuccessfulUpdateUtc,
                    AiRefreshRecommendedAction.Retry,
                    AiRefreshTone.Warning,
                    isConnected: false),
                SignInUsageStatusText,
                BuildDualFileWarning(credentialStatus),
                AccessUnavailableWarningText,
                credentialFileBlocked: false,
                showRefreshButton: true)
            {
                HasProviderConfirmedAccessUnavailableWarning = true,
                CredentialHealth = ProjectToCredentialHealth(
                    ClaudeCredentialStatusKind.ClaudeCodeTokenValid, snapshot.ErrorKind),
            };
        }

        // Forbidden keeps credential state Available, so the settings header reads "Token Found",
        // while the Retry action and NeedsRefresh health point the user at trying again.
        if (snapshot.ErrorKind == ClaudeUsageErrorKind.Forbidden)
        {
            return new ClaudeRefreshPresentation(
                CreateResult(
                    AiRefreshCredentialState.Available,
                    AiRefreshUsageState.Error,
                    lastCheckedUtc,
                    lastSuccessfulUpdateUtc,
                    AiRefreshRecommendedAction.Retry,
                    AiRefreshTone.Warning,
                    isConnected: false),
                BuildSettingsStatusText("Claude usage access unavailable", snapshot),
                BuildDualFileWarning(credentialStatus),
                BuildForbiddenHint(),
                credentialFileBlocked: false,
                showRefreshButton: true)
            {
                CredentialHealth = ProjectToCredentialHealth(
                    ClaudeCredentialStatusKind.ClaudeCodeTokenValid, snapshot.ErrorKind),
            };
        }

        // Fallback for every other failure, including RequestFailed and None without data. When
        // the read path shows a token refresh ran first, the recovery succeeded but the read did
        // not, so the branch recommends Retry and explains this; otherwise it recommends nothing
        // and gives no hint.
        var recoveryFailedBeforeQuotaRead = snapshot.QuotaReadPath == ClaudeQuotaReadPath.TokenRefreshFollowedByRead;

        // Unlike the earlier error branches, this one keeps isConnected at serviceEnabled, uses
        // BuildSourceDetailText (which names the active file even without a secondary one) and
        // reports Healthy credential health.
        return new ClaudeRefreshPresentation(
            CreateResult(
                AiRefreshCredentialState.Available,
                AiRefreshUsageState.Error,
                lastCheckedUtc,
                lastSuccessfulUpdateUtc,
                recoveryFailedBeforeQuotaRead
                    ? AiRefreshRecommendedAction.Retry
                    : AiRefreshRecommendedAction.None,
                AiRefreshTone.Warning,
                serviceEnabled),
            BuildSettingsStatusText(
                recoveryFailedBeforeQuotaRead
                    ? "Claude usage read failed after sign-in recovery"
                    : "Claude usage read failed",
                snapshot),
            BuildSourceDetailText(credentialStatus),
            recoveryFailedBeforeQuotaRead
                ? "Claude sign-in was recovered, but quota could not be read. Try Refresh again or wait for the background read."
                : null,
            credentialFileBlocked: false,
            showRefreshButton: false)
        {
            CredentialHealth = CredentialHealthKind.Healthy,
            DiagnosticRecoveryStatus = BuildCredentialRecoveryQuotaStatus(snapshot, "quota read failed"),
        };
    }

    /// <summary>
    /// Recovery skipped because the user disconnected: the fixed info maps to Expired/Unavailable,
    /// the SignIn action, NeedsSignIn health and the diagnostic tag "suppressed by user intent".
    /// </summary>
    public static ClaudeRefreshPresentation CreateBrowserlessRecoverySuppressedStatus(
        ClaudeCredentialStatus status,
        DateTime? lastCheckedUtc,
        DateTime? lastSuccessfulUpdateUtc)
        => CreateBrowserlessRecoveryStatus(
            status,
            lastCheckedUtc,
            lastSuccessfulUpdateUtc,
            new BrowserlessRecoveryPresentationInfo(
                ManualClaudeCodeSignInRequiredStatusText,
                "Automatic Claude recovery is suppressed because Claude was disconnected. Sign in with Claude Code to reconnect.",
                "suppressed by user intent",
                AiRefreshCredentialState.Expired,
                AiRefreshUsageState.Unavailable,
                AiRefreshRecommendedAction.SignIn,
                CredentialHealthKind.NeedsSignIn));

    /// <summary>
    /// Same shape as the suppressed case, but the texts, states and health come from the recovery
    /// outcome through BuildBrowserlessRecoveryPresentationInfo.
    /// </summary>
    public static ClaudeRefreshPresentation CreateBrowserlessRecoveryResultStatus(
        ClaudeCredentialStatus status,
        ClaudeBrowserlessCredentialRecoveryResult recoveryResult,
        DateTime? lastCheckedUtc,
        DateTime? lastSuccessfulUpdateUtc)
        => CreateBrowserlessRecoveryStatus(
            status,
            lastCheckedUtc,
            lastSuccessfulUpdateUtc,
            BuildBrowserlessRecoveryPresentationInfo(recoveryResult));

    /// <summary>
    /// Both in-progress texts are returned without reset slots; since they contain neither "5h:"
    /// nor "7d:", passing them through EnsureSettingsStatusResetSlots would append both slots.
    /// </summary>
    public static string BuildBrowserlessRecoveryPendingStatusText()
        => "Recovering Claude Code sign-in...";

    public static string BuildPostRecoveryUsageReadStatusText()
        => "Fetching Claude usage after sign-in recovery...";

    /// <summary>
    /// The header text is computed first because the tone is derived from it: only the Connected
    /// header keeps the Active tone.
    /// </summary>
    public static ClaudeSettingsStatusPresentation BuildSettingsStatusPresentation(ClaudeRefreshPresentation presentation)
    {
        var headerText = BuildSettingsHeaderText(presentation);
        return new ClaudeSettingsStatusPresentation(
            headerText,
            BuildSettingsHeaderTone(headerText, presentation.Result.Tone),
            BuildSettingsDetailStatusText(presentation));
    }

    /// <summary>
    /// Generic refresh failure: credential state is always Expired, and showSignInButton decides
    /// the action (SignIn or Retry), refresh button visibility and health (NeedsSignIn or
    /// NeedsRefresh). With the provider-confirmed flag set, statusText is ignored and the bare
    /// sign-in text is shown. The detail text is always null.
    /// </summary>
    public static ClaudeRefreshPresentation CreateRefreshFailure(
        string statusText,
        string hintText,
        DateTime? lastCheckedUtc,
        DateTime? lastSuccessfulUpdateUtc,
        bool showSignInButton,
        bool hasProviderConfirmedAccessUnavailableWarning = false)
        => new ClaudeRefreshPresentation(
            CreateResult(
                AiRefreshCredentialState.Expired,
                AiRefreshUsageState.Error,
                lastCheckedUtc,
                lastSuccessfulUpdateUtc,
                showSignInButton
                    ? AiRefreshRecommendedAction.SignIn
                    : AiRefreshRecommendedAction.Retry,
                AiRefreshTone.Warning,
                isConnected: false),
            hasProviderConfirmedAccessUnavailableWarning
                ? SignInUsageStatusText
                : BuildSettingsStatusText(statusText, null, null),
            null,
            hintText,
            credentialFileBlocked: false,
            showRefreshButton: showSignInButton)
        {
            HasProviderConfirmedAccessUnavailableWarning = hasProviderConfirmedAccessUnavailableWarning,
            CredentialHealth = showSignInButton ? CredentialHealthKind.NeedsSignIn : CredentialHealthKind.NeedsRefresh,
        };

    /// <summary>
    /// Connected wins whenever HasConnectedSettingsPresentation holds; otherwise Missing maps to
    /// "Token not Found", Available to "Token Found", and Expired, Rejected, MissingScope or any
    /// other state to "Disconnected". Example: the Forbidden branch (Available, not connected)
    /// shows "Token Found".
    /// </summary>
    private static string BuildSettingsHeaderText(ClaudeRefreshPresentation presentation)
    {
        if (HasConnectedSettingsPresentation(presentation))
        {
            return ConnectedHeaderText;
        }

        return presentation.Result.CredentialState switch
        {
            AiRefreshCredentialState.Missing => TokenNotFoundHeaderText,
            AiRefreshCredentialState.Available => TokenFoundHeaderText,
            _ => DisconnectedHeaderText,
        };
    }

    /// <summary>
    /// Connected requires IsConnected plus either usage Available, or a past successful update
    /// while RateLimited or Stale. Example: a retained Stale snapshot with serviceEnabled true and
    /// a last success is Connected; a valid token with usage Unknown is not, even with isConnected
    /// true.
    /// </summary>
    internal static bool HasConnectedSettingsPresentation(ClaudeRefreshPresentation presentation)
    {
        if (!presentation.Result.IsConnected)
        {
            return false;
        }

        if (presentation.Result.UsageState == AiRefreshUsageState.Available)
        {
            return true;
        }

        return presentation.Result.LastSuccessfulUpdateUtc.HasValue
               && presentation.Result.UsageState is AiRefreshUsageState.RateLimited or AiRefreshUsageState.Stale;
    }

    /// <summary>
    /// Only the Connected header is Active; any other header keeps Error if the result had it and
    /// is Warning otherwise. Example: a valid-token presentation created with Active tone but usage
    /// Unknown gets header "Token Found" with Warning tone.
    /// </summary>
    private static AiRefreshTone BuildSettingsHeaderTone(string headerText, AiRefreshTone fallbackTone)
    {
        if (string.Equals(headerText, ConnectedHeaderText, StringComparison.Ordinal))
        {
            return AiRefreshTone.Active;
        }

        return fallbackTone == AiRefreshTone.Error ? AiRefreshTone.Error : AiRefreshTone.Warning;
    }

    /// <summary>
    /// Detail line under the header: the EnableAutomaticRefresh action overrides everything with
    /// ConnectUsageStatusText; a blank status gives null; otherwise the trimmed status is returned
    /// with the token-found prefix removed. Example: "Token found (Claude Code) - &lt;5h slot&gt; -
    /// &lt;7d slot&gt;" becomes "&lt;5h slot&gt; - &lt;7d slot&gt;".
    /// </summary>
    private static string? BuildSettingsDetailStatusText(ClaudeRefreshPresentation presentation)
    {
        if (presentation.Result.RecommendedAction == AiRefreshRecommendedAction.EnableAutomaticRefresh)
        {
            return ConnectUsageStatusText;
        }

        var statusText = NormalizeSummaryValue(presentation.StatusText);
        if (string.IsNullOrWhiteSpace(statusText))
        {
            return null;
        }

        // Ordinal match, so the prefix is stripped only when its capitalization is exactly that of
        // TokenFoundStatusPrefix.
        if (statusText.StartsWith(TokenFoundStatusPrefix, StringComparison.Ordinal))
        {
            return NormalizeSummaryValue(statusText.Substring(TokenFoundStatusPrefix.Length));
        }

        return statusText;
    }

    /// <summary>
    /// Shared builder for recovery presentations: tone is always Warning and isConnected always
    /// false, even for a successful recovery, because no quota has been read yet. The refresh
    /// button is shown for NeedsSignIn and NeedsRefresh health and hidden for Healthy; the status
    /// gets both reset slots from null times.
    /// </summary>
    private static ClaudeRefreshPresentation CreateBrowserlessRecoveryStatus(
        ClaudeCredentialStatus status,
        DateTime? lastCheckedUtc,
        DateTime? lastSuccessfulUpdateUtc,
        BrowserlessRecoveryPresentationInfo info)
    {
        var result = CreateResult(
            info.CredentialState,
            info.UsageState,
            lastCheckedUtc,
            lastSuccessfulUpdateUtc,
            info.RecommendedAction,
            AiRefreshTone.Warning,
            isConnected: false);

        return new ClaudeRefreshPresentation(
            result,
            BuildSettingsStatusText(info.StatusLead, null, null),
            BuildSourceDetailText(status),
            info.HintText,
            credentialFileBlocked: false,
            showRefreshButton: info.CredentialHealth is CredentialHealthKind.NeedsSignIn or CredentialHealthKind.NeedsRefresh)
        {
            CredentialHealth = info.CredentialHealth,
            DiagnosticRecoveryStatus = info.DiagnosticRecoveryStatus,
        };
    }

    /// <summary>
    /// Maps each recovery outcome to texts and states. Outcomes are grouped: rejected refresh
    /// tokens become Rejected with Error usage, the four scope outcomes become MissingScope,
    /// process failures and verification failures become Expired with Error usage, and any outcome
    /// not listed gets the generic "recovery unavailable" mapping. CooldownActive is the only
    /// outcome mapped to the Retry action and NeedsRefresh health.
    /// </summary>
    private static BrowserlessRecoveryPresentationInfo BuildBrowserlessRecoveryPresentationInfo(
        ClaudeBrowserlessCredentialRecoveryResult recoveryResult)
    {
        return recoveryResult.Outcome switch
        {
            ClaudeBrowserlessCredentialRecoveryOutcome.Succeeded => new BrowserlessRecoveryPresentationInfo(
                "Token found (Claude Code)",
                "Claude Code sign-in was recovered. Quota values will appear after a successful quota read.",
                "credential recovery succeeded",
                AiRefreshCredentialState.Available,
                AiRefreshUsageState.Unknown,
                AiRefreshRecommendedAction.None,
                CredentialHealthKind.Healthy),
            ClaudeBrowserlessCredentialRecoveryOutcome.PolicyDisabled => new BrowserlessRecoveryPresentationInfo(
                ManualClaudeCodeSignInRequiredStatusText,
                "Automatic Claude recovery is disabled by policy. Sign in with Claude Code to continue.",
                "policy disabled",
                AiRefreshCredentialState.Expired,
                AiRefreshUsageState.Unavailable,
                AiRefreshRecommendedAction.SignIn,
                CredentialHealthKind.NeedsSignIn),
            ClaudeBrowserlessCredentialRecoveryOutcome.RefreshTokenMissing => new BrowserlessRecoveryPresentationInfo(
                ManualClaudeCodeSignInRequiredStatusText,
                AutomaticRecoveryFailedSignInHint,
                "missing refresh token",
                AiRefreshCredentialState.Expired,
                AiRefreshUsageState.Unavailable,
                AiRefreshRecommendedAction.SignIn,
                CredentialHealthKind.NeedsSignIn),
            ClaudeBrowserlessCredentialRecoveryOutcome.RejectedRefreshTokenBlocked or
            ClaudeBrowserlessCredentialRecoveryOutcome.RefreshTokenRejected => new BrowserlessRecoveryPresentationInfo(
                ManualClaudeCodeSignInRequiredStatusText,
                AutomaticRecoveryFailedSignInHint,
                "refresh token rejected",
                AiRefreshCredentialState.Rejected,
                AiRefreshUsageState.Error,
                AiRefreshRecommendedAction.SignIn,
                CredentialHealthKind.NeedsSignIn),
            ClaudeBrowserlessCredentialRecoveryOutcome.ScopesMissing or
            ClaudeBrowserlessCredentialRecoveryOutcome.RequiredScopesMissing or
            ClaudeBrowserlessCredentialRecoveryOutcome.RecoveredScopesMissing or
            ClaudeBrowserlessCredentialRecoveryOutcome.RecoveredRequiredScopesMissing => new BrowserlessRecoveryPresentationInfo(
                ManualClaudeCodeSignInRequiredStatusText,
                "The saved Claude credential is missing required access. Sign in with Claude Code to continue.",
                "required scopes missing",
                AiRefreshCredentialState.MissingScope,
                AiRefreshUsageState.Unavailable,
                AiRefreshRecommendedAction.SignIn,
                CredentialHealthKind.NeedsSignIn),
            ClaudeBrowserlessCredentialRecoveryOutcome.CliUnavailable => new BrowserlessRecoveryPresentationInfo(
                ManualClaudeCodeSignInRequiredStatusText,
                ClaudeCodeNotFoundSignInHint,
                "CLI unavailable",
                AiRefreshCredentialState.Expired,
                AiRefreshUsageState.Unavailable,
                AiRefreshRecommendedAction.SignIn,
                CredentialHealthKind.NeedsSignIn),
            ClaudeBrowserlessCredentialRecoveryOutcome.CooldownActive => new BrowserlessRecoveryPresentationInfo(
                "Claude Code sign-in recovery waiting",
                BuildBrowserlessRecoveryCooldownHint(recoveryResult.CooldownUntilUtc),
                "cooldown active",
                AiRefreshCredentialState.Expired,
                AiRefreshUsageState.Error,
                AiRefreshRecommendedAction.Retry,
                CredentialHealthKind.NeedsRefresh),
            ClaudeBrowserlessCredentialRecoveryOutcome.ProcessStartFailed or
            ClaudeBrowserlessCredentialRecoveryOutcome.ProcessFailed or
            ClaudeBrowserlessCredentialRecoveryOutcome.ProcessTimedOut or
            ClaudeBrowserlessCredentialRecoveryOutcome.Cancelled => new BrowserlessRecoveryPresentationInfo(
                ManualClaudeCodeSignInRequiredStatusText,
                AutomaticRecoveryFailedSignInHint,
                "recovery failed",
                AiRefreshCredentialState.Expired,
                AiRefreshUsageState.Error,
                AiRefreshRecommendedAction.SignIn,
                CredentialHealthKind.NeedsSignIn),
            ClaudeBrowserlessCredentialRecoveryOutcome.RecoveredCredentialCorrupt or
            ClaudeBrowserlessCredentialRecoveryOutcome.RecoveredCredentialAccessDenied or
            ClaudeBrowserlessCredentialRecoveryOutcome.RecoveredAccessTokenMissing or
            ClaudeBrowserlessCredentialRecoveryOutcome.RecoveredAccessTokenNotFutureValid or
            ClaudeBrowserlessCredentialRecoveryOutcome.RecoveredAccessTokenUnchanged or
            ClaudeBrowserlessCredentialRecoveryOutcome.BoundaryInsufficient or
            ClaudeBrowserlessCredentialRecoveryOutcome.BoundaryChanged or
            ClaudeBrowserlessCredentialRecoveryOutcome.BoundaryMismatch => new BrowserlessRecoveryPresentationInfo(
                ManualClaudeCodeSignInRequiredStatusText,
                "Automatic refresh could not verify the saved Claude credential. Sign in with Claude Code to continue.",
                "recovery verification failed",
                AiRefreshCredentialState.Expired,
                AiRefreshUsageState.Error,
                AiRefreshRecommendedAction.SignIn,
                CredentialHealthKind.NeedsSignIn),
            _ => new BrowserlessRecoveryPresentationInfo(
                ManualClaudeCodeSignInRequiredStatusText,
                AutomaticRecoveryFailedSignInHint,
                "recovery unavailable",
                AiRefreshCredentialState.Expired,
                AiRefreshUsageState.Unavailable,
                AiRefreshRecommendedAction.SignIn,
                CredentialHealthKind.NeedsSignIn),
        };
    }

    /// <summary>
    /// The cooldown end is shown in local time as 24-hour "HH:mm" with invariant culture; for
    /// example a cooldown ending at 13:30 local time reads "Next retry around 13:30." Without a
    /// cooldown time the hint says the retry happens in the background.
    /// </summary>
    private static string BuildBrowserlessRecoveryCooldownHint(DateTime? cooldownUntilUtc)
        => cooldownUntilUtc is DateTime cooldownUntil
            ? $"Automatic Claude recovery is cooling down after a failed attempt. Next retry around {cooldownUntil.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture)}."
            : "Automatic Claude recovery is cooling down after a failed attempt. Retry will happen in the background.";

    /// <summary>
    /// Returns a diagnostic status only when the snapshot was read right after a token refresh,
    /// e.g. "credential recovery succeeded; quota read failed"; other read paths give null.
    /// </summary>
    private static string? BuildCredentialRecoveryQuotaStatus(ClaudeUsageSnapshot snapshot, string quotaStatus)
        => snapshot.QuotaReadPath == ClaudeQuotaReadPath.TokenRefreshFollowedByRead
            ? $"credential recovery succeeded; {quotaStatus}"
            : null;

    internal static string BuildRetryableRefreshFailureHint()
        => "Claude Code sign-in recovery failed. Sign in again via Claude Code.";

    private static string BuildExpiredHint()
        => "Claude Code sign-in expired. Sign in again via Claude Code.";

    private static string BuildForbiddenHint()
        => "Claude usage access was unavailable. Sign in again via Claude Code.";

    private static string BuildSignInRefreshUnavailableHint()
        => "Claude Code sign-in expired. Sign in again via Claude Code.";

    internal static string BuildRefreshTokenUnavailableHint()
        => "Claude Code sign-in expired. Sign in again via Claude Code.";

    /// <summary>
    /// True only for the Rejected kind with a billing-status detail message; used for presentation,
    /// local status, refresh usability and billing confirmation.
    /// </summary>
    private static bool IsBillingStatusRejected(ClaudeCredentialStatus status)
        => status.Kind == ClaudeCredentialStatusKind.ClaudeCodeTokenRejected
           && IsBillingStatusDetail(status.DetailMessage);

    /// <summary>
    /// Example: "  billing status: overdue " is trimmed and starts with "Billing status:" ignoring
    /// case, so it matches; "Billing statuses" neither equals "Billing status" nor carries the
    /// colon, so it does not; null normalizes to null and fails both tests.
    /// </summary>
    private static bool IsBillingStatusDetail(string? detailMessage)
    {
        var normalized = NormalizeSummaryValue(detailMessage);
        return string.Equals(normalized, "Billing status", StringComparison.OrdinalIgnoreCase)
               || normalized?.StartsWith("Billing status:", StringComparison.OrdinalIgnoreCase) == true;
    }

    private static string BuildAvailableStatusText(ClaudeUsageSnapshot snapshot)
        => BuildSettingsStatusText(snapshot);

    /// <summary>
    /// Passes the snapshot's reset times so the slots show real reset times instead of the
    /// null-time form used by credential-only presentations.
    /// </summary>
    private static string BuildSettingsStatusText(string statusText, ClaudeUsageSnapshot snapshot)
        => BuildSettingsStatusText(statusText, snapshot.FiveHourResetsAt, snapshot.SevenDayResetsAt);

    /// <summary>
    /// Hint for fresh data. Nothing unless the caller asks for the retained-snapshot hint; with a
    /// backoff time the age and retry time are always shown; without one the age is shown only when
    /// the last success is at least 4 minutes old. Example: 3 minutes old gives null, 10 minutes
    /// old gives "...from 10 min ago."
    /// </summary>
    private static string? BuildAvailableHintText(
        DateTime? lastSuccessfulUpdateUtc,
        DateTime? backoffUntilUtc,
        bool showRetainedSnapshotHint)
    {
        if (!showRetainedSnapshotHint)
        {
            return null;
        }

        if (backoffUntilUtc.HasValue)
        {
            return $"Showing the last successful snapshot of Claude quota from {FormatSnapshotAge(lastSuccessfulUpdateUtc)}.{BuildRetryHintText(backoffUntilUtc)}";
        }

        // The age compares against DateTime.UtcNow, so the same inputs can give different hints
        // depending on when the builder runs; a missing last success also gives null.
        if (!lastSuccessfulUpdateUtc.HasValue || DateTime.UtcNow - lastSuccessfulUpdateUtc.Value < TimeSpan.FromMinutes(4))
        {
            return null;
        }

        return $"Showing the last successful snapshot of Claude quota from {FormatSnapshotAge(lastSuccessfulUpdateUtc)}.";
    }

    /// <summary>
    /// Hint for the Stale branch: two exact background messages get dedicated wording, and the
    /// backing-off wording appends the retry time; every other error message shows the snapshot
    /// age.
    /// </summary>
    private static string BuildRetainedSnapshotHintText(
        ClaudeUsageSnapshot snapshot,
        DateTime? lastSuccessfulUpdateUtc,
        DateTime? backoffUntilUtc)
    {
        if (string.Equals(snapshot.ErrorMessage, "Background refresh is still running", StringComparison.Ordinal))
        {
            return "Background quota refresh is still running. Last successful read remains visible.";
        }

        if (string.Equals(snapshot.ErrorMessage, "Background refresh is backing off after rate limiting", StringComparison.Ordinal))
        {
            return $"Claude quota read is backing off after rate limiting.{BuildRetryHintText(backoffUntilUtc)}";
        }

        return $"Showing the last successful snapshot of Claude quota from {FormatSnapshotAge(lastSuccessfulUpdateUtc)}.";
    }

    /// <summary>
    /// The leading space lets callers append this directly after a sentence; a backoff time prints
    /// as local "HH:mm", otherwise the retry is described as happening in the background.
    /// </summary>
    private static string BuildRetryHintText(DateTime? backoffUntilUtc)
        => backoffUntilUtc.HasValue
            ? $" Next retry around {backoffUntilUtc.Value.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture)}."
            : " Retry will happen in the background.";

    /// <summary>
    /// A window counts as not yet started only when it has no reset time and utilization is zero or
    /// below. Example: null reset with 0 gives true; null reset with 12.5 gives false, and the slot
    /// is then formatted from the null reset time.
    /// </summary>
    private static bool IsUnstartedResetWindow(DateTime? resetTimeUtc, double utilization)
        => !resetTimeUtc.HasValue && utilization <= 0d;

    /// <summary>
    /// When both windows are unstarted a single combined start-after-first-use text covers 5h and
    /// 7d; otherwise each window gets its own start hint or reset slot, joined with " - ".
    /// </summary>
    private static string BuildSettingsResetSlotText(ClaudeUsageSnapshot snapshot)
    {
        var fiveHourUnstarted = IsUnstartedResetWindow(snapshot.FiveHourResetsAt, snapshot.FiveHourUtilization);
        var sevenDayUnstarted = IsUnstartedResetWindow(snapshot.SevenDayResetsAt, snapshot.SevenDayUtilization);
        if (fiveHourUnstarted && sevenDayUnstarted)
        {
            return UsageWindowStartHintFormatter.FormatStartAfterFirstUse("5h", "7d");
        }

        var fiveHourSlot = fiveHourUnstarted
            ? UsageWindowStartHintFormatter.FormatStartAfterFirstUse("5h")
            : UsageResetTimeFormatter.FormatResetSlot("5h", snapshot.FiveHourResetsAt, FiveHourWindowMinutes);
        var sevenDaySlot = sevenDayUnstarted
            ? UsageWindowStartHintFormatter.FormatStartAfterFirstUse("7d")
            : UsageResetTimeFormatter.FormatResetSlot("7d", snapshot.SevenDayResetsAt, SevenDayWindowMinutes);
        return $"{fiveHourSlot} - {sevenDaySlot}";
    }

    /// <summary>
    /// Detail naming the credential file in use; null when no active file is known, and when a
    /// secondary file also exists the text notes it is present but ignored.
    /// </summary>
    private static string? BuildSourceDetailText(ClaudeCredentialStatus status)
    {
        if (status.ActiveCredentialFilePath == null)
        {
            return null;
        }

        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var activeDisplay = FormatCredentialPath(status.ActiveCredentialFilePath, userProfile);

        if (status.SecondaryCredentialFilePath == null)
        {
            return $"Using {activeDisplay}";
        }

        var secondaryDisplay = FormatCredentialPath(status.SecondaryCredentialFilePath, userProfile);
        return $"Using {activeDisplay}; secondary file at {secondaryDisplay} is present but ignored.";
    }

    /// <summary>
    /// Unlike BuildSourceDetailText, this returns text only when both files exist, so usage
    /// branches mention the files only when there is a second file to warn about.
    /// </summary>
    private static string? BuildDualFileWarning(ClaudeCredentialStatus status)
    {
        if (status.ActiveCredentialFilePath == null || status.SecondaryCredentialFilePath == null)
        {
            return null;
        }

        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var activeDisplay = FormatCredentialPath(status.ActiveCredentialFilePath, userProfile);
        var secondaryDisplay = FormatCredentialPath(status.SecondaryCredentialFilePath, userProfile);
        return $"Using {activeDisplay}; secondary file at {secondaryDisplay} is present but ignored.";
    }

    private static string FormatCredentialPath(string path, string userProfile)
    {
        if (!path.StartsWith(userProfile, StringComparison.OrdinalIgnoreCase))
        {
            return path;
        }

        return "%USERPROFILE%" + path[userProfile.Length..];
    }

    /// <summary>
    /// Joins the two parts with " | "; if either is null or empty the other is returned alone, so
    /// two empty inputs give the snapshot part back (possibly empty or null).
    /// </summary>
    private static string? CombineDetailText(string? snapshotDetail, string? sourceDetail)
    {
        if (string.IsNullOrEmpty(sourceDetail))
        {
            return snapshotDetail;
        }

        if (string.IsNullOrEmpty(snapshotDetail))
        {
            return sourceDetail;
        }

        return snapshotDetail + " | " + sourceDetail;
    }

    /// <summary>
    /// Plan name is preferred; a raw tier is shown only when no plan name exists, as "Plan: Unknown
    /// (raw: ...)". A header-fallback read adds its source note. With neither, the result is an
    /// empty string, which CombineDetailText treats as absent.
    /// </summary>
    public static string BuildSnapshotDetailText(ClaudeUsageSnapshot snapshot)
    {
        var details = new List<string>();

        if (!string.IsNullOrWhiteSpace(snapshot.PlanName))
        {
            details.Add($"Plan: {snapshot.PlanName}");
        }
        else if (!string.IsNullOrWhiteSpace(snapshot.RawPlanTier))
        {
            details.Add($"Plan: Unknown (raw: {snapshot.RawPlanTier})");
        }

        if (snapshot.IsFromHeaderFallback)
        {
            details.Add("source: count_tokens header fallback");
        }

        return string.Join(" | ", details);
    }

    /// <summary>
    /// Every result built by this class reports phase Completed, so presentations here always
    /// describe finished work; in-progress states use only the plain pending texts.
    /// </summary>
    private static AiRefreshStatusResult CreateResult(
        AiRefreshCredentialState credentialState,
        AiRefreshUsageState usageState,
        DateTime? lastCheckedUtc,
        DateTime? lastSuccessfulUpdateUtc,
        AiRefreshRecommendedAction recommendedAction,
        AiRefreshTone tone,
        bool isConnected)
        => new(
            credentialState,
            usageState,
            AiRefreshOperationPhase.Completed,
            lastCheckedUtc,
            lastSuccessfulUpdateUtc,
            recommendedAction,
            tone,
            isConnected);

    /// <summary>
    /// Decides whether a non-available snapshot still has something worth showing: any positive
    /// utilization, any reset time or a non-blank plan name. Otherwise it needs a past success plus
    /// a RateLimited or RequestFailed error or the exact "Data stale" message. Example:
    /// RequestFailed with no data but a last success returns true.
    /// </summary>
    public static bool CanDisplaySnapshot(
        ClaudeUsageSnapshot snapshot,
        DateTime? lastSuccessfulSnapshotUtc)
    {
        if (snapshot.IsAvailable)
        {
            return true;
        }

        if (snapshot.FiveHourUtilization > 0 || snapshot.SevenDayUtilization > 0)
        {
            return true;
        }

        if (snapshot.FiveHourResetsAt.HasValue || snapshot.SevenDayResetsAt.HasValue)
        {
            return true;
        }

        if (!string.IsNullOrWhiteSpace(snapshot.PlanName))
        {
            return true;
        }

        // Without any past success this final clause is always false, so an empty failed snapshot
        // is never shown as retained.
        return lastSuccessfulSnapshotUtc.HasValue
               && (snapshot.ErrorKind is ClaudeUsageErrorKind.RateLimited or ClaudeUsageErrorKind.RequestFailed
                   || string.Equals(snapshot.ErrorMessage, "Data stale", StringComparison.Ordinal));
    }

    /// <summary>
    /// Status for a snapshot with data: the token-found prefix followed by its reset slots or start
    /// hints.
    /// </summary>
    public static string BuildSettingsStatusText(ClaudeUsageSnapshot snapshot)
        => TokenFoundStatusPrefix + BuildSettingsResetSlotText(snapshot);

    /// <summary>
    /// Blank or null status text becomes "Unknown"; the text is then followed by both reset slots.
    /// Example: "  " with no reset times gives "Unknown - &lt;5h slot&gt; - &lt;7d slot&gt;".
    /// </summary>
    public static string BuildSettingsStatusText(
        string? statusText,
        DateTime? fiveHourResetsAt,
        DateTime? sevenDayResetsAt)
    {
        var normalizedStatus = NormalizeSummaryValue(statusText) ?? "Unknown";
        return $"{normalizedStatus} - {UsageResetTimeFormatter.FormatResetSlot("5h", fiveHourResetsAt, FiveHourWindowMinutes)} - {UsageResetTimeFormatter.FormatResetSlot("7d", sevenDayResetsAt, SevenDayWindowMinutes)}";
    }

    /// <summary>
    /// Adds reset slots to a status only when needed: the bare sign-in text is kept as is, a status
    /// that already carries both slots is kept, and anything else gets both slots from null times,
    /// so repeated calls do not append slots twice.
    /// </summary>
    public static string EnsureSettingsStatusResetSlots(string? statusText)
    {
        var normalizedStatus = NormalizeSummaryValue(statusText) ?? "Unknown";
        if (string.Equals(normalizedStatus, SignInUsageStatusText, StringComparison.Ordinal))
        {
            return normalizedStatus;
        }

        if (HasSettingsResetSlotText(normalizedStatus))
        {
            return normalizedStatus;
        }

        return BuildSettingsStatusText(normalizedStatus, null, null);
    }

    /// <summary>
    /// Both windows must be accounted for: either the combined start hint, or for each window a
    /// "5h:"/"7d:" label or that window's own start hint. Example: a status containing only "5h:"
    /// returns false and gets full slots appended.
    /// </summary>
    private static bool HasSettingsResetSlotText(string normalizedStatus)
    {
        if (normalizedStatus.Contains(
                UsageWindowStartHintFormatter.FormatStartAfterFirstUse("5h", "7d"),
                StringComparison.Ordinal))
        {
            return true;
        }

        var has5h = normalizedStatus.Contains("5h:", StringComparison.Ordinal)
                    || normalizedStatus.Contains(
                        UsageWindowStartHintFormatter.FormatStartAfterFirstUse("5h"),
                        StringComparison.Ordinal);
        var has7d = normalizedStatus.Contains("7d:", StringComparison.Ordinal)
                    || normalizedStatus.Contains(
                        UsageWindowStartHintFormatter.FormatStartAfterFirstUse("7d"),
                        StringComparison.Ordinal);
        return has5h && has7d;
    }

    /// <summary>
    /// Both public overloads use OrganizationId fallback, which shows the organization UUID when
    /// the auth snapshot cannot be used.
    /// </summary>
    public static string BuildSettingsAccountText(ClaudeCredentialStatus status)
        => BuildSettingsAccountText(status, null, ClaudeSettingsAccountFallbackMode.OrganizationId);

    public static string BuildSettingsAccountText(
        ClaudeCredentialStatus status,
        ClaudeAuthStatusSnapshot? authStatus)
        => BuildSettingsAccountText(status, authStatus, ClaudeSettingsAccountFallbackMode.OrganizationId);

    /// <summary>
    /// Resolves an identifier (auth email, organization id or a placeholder) and returns "Account:
    /// No account data" when none exists. The account type in parentheses is added only when
    /// allowed and when the identifier is the auth status email, so a type is never attached to a
    /// bare organization id.
    /// </summary>
    internal static string BuildSettingsAccountText(
        ClaudeCredentialStatus status,
        ClaudeAuthStatusSnapshot? authStatus,
        ClaudeSettingsAccountFallbackMode fallbackMode,
        bool includeAccountType = true)
    {
        var organizationUuid = NormalizeSummaryValue(status.OrganizationUuid);
        var accountIdentifier = ResolveClaudeAccountIdentifier(status, authStatus, organizationUuid, fallbackMode);
        if (accountIdentifier == null)
        {
            return "Account: No account data";
        }

        var accountType = CanShowClaudeAccountType(status, authStatus, accountIdentifier, includeAccountType)
            ? ResolveClaudeAccountType(status, authStatus)
            : null;
        return accountType != null ? $"Account: {accountIdentifier} ({accountType})" : $"Account: {accountIdentifier}";
    }

    /// <summary>
    /// Fixed description of where the settings page takes its data from; it contains no runtime
    /// values.
    /// </summary>
    public static string BuildSettingsDataSourceText()
        => "Data Source: Claude Code credentials file provides the account and OAuth token; quota is read from Anthropic usage.";

    /// <summary>
    /// Two lines joined with Environment.NewLine, each timestamp in local "ddd HH:mm:ss" or a fixed
    /// text when missing.
    /// </summary>
    public static string BuildSettingsTimestampText(DateTime? accountDataCheckUtc, DateTime? lastQuotaReadUtc)
        => $"Account Data Check: {FormatSettingsTimestamp(accountDataCheckUtc, "No account check yet")}{Environment.NewLine}Last Quota Read: {FormatSettingsTimestamp(lastQuotaReadUtc, "No successful quota read yet")}";

    /// <summary>
    /// Relative age of the last good snapshot. Under one minute (including future times) gives
    /// "just now"; under an hour rounds minutes; under a day rounds hours; older shows local
    /// weekday and time. Example: 89 seconds gives 1.48, rounded to "1 min ago"; 59.6 minutes
    /// rounds to "60 min ago".
    /// </summary>
    public static string FormatSnapshotAge(DateTime? lastSuccessfulSnapshotUtc)
    {
        if (!lastSuccessfulSnapshotUtc.HasValue)
        {
            return "earlier";
        }

        var age = DateTime.UtcNow - lastSuccessfulSnapshotUtc.Value;
        if (age < TimeSpan.FromMinutes(1))
        {
            return "just now";
        }

        if (age < TimeSpan.FromHours(1))
        {
            // Math.Round uses banker's rounding by default, so 2.5 minutes shows "2 min ago";
            // Math.Max keeps the value at least 1.
            return $"{Math.Max(1, (int)Math.Round(age.TotalMinutes))} min ago";
        }

        if (age < TimeSpan.FromDays(1))
        {
            return $"{Math.Max(1, (int)Math.Round(age.TotalHours))}h ago";
        }

        // Beyond a day the text switches from relative to an absolute local "ddd HH:mm" with
        // invariant day names.
        return lastSuccessfulSnapshotUtc.Value.ToLocalTime().ToString("ddd HH:mm", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Reduces a credential kind, plus a usage error for valid tokens, to a health kind. For a
    /// valid token, TokenExpired and InsufficientScope need sign-in, Forbidden and BillingStatus
    /// need refresh, and anything else is Healthy. For other kinds every listed failure, including
    /// None, needs sign-in; unlisted kinds are Unknown.
    /// </summary>
    public static CredentialHealthKind ProjectToCredentialHealth(
        ClaudeCredentialStatusKind kind,
        ClaudeUsageErrorKind usageErrorKind = ClaudeUsageErrorKind.None)
    {
        if (kind == ClaudeCredentialStatusKind.ClaudeCodeTokenValid)
        {
            return usageErrorKind switch
            {
                ClaudeUsageErrorKind.TokenExpired => CredentialHealthKind.NeedsSignIn,
                ClaudeUsageErrorKind.Forbidden or ClaudeUsageErrorKind.BillingStatus => CredentialHealthKind.NeedsRefresh,
                ClaudeUsageErrorKind.InsufficientScope => CredentialHealthKind.NeedsSignIn,
                _ => CredentialHealthKind.Healthy,
            };
        }

        return kind switch
        {
            ClaudeCredentialStatusKind.ClaudeCodeTokenExpired => CredentialHealthKind.NeedsSignIn,
            ClaudeCredentialStatusKind.ClaudeCodeTokenMissingScope => CredentialHealthKind.NeedsSignIn,
            ClaudeCredentialStatusKind.ClaudeCodeTokenRejected => CredentialHealthKind.NeedsSignIn,
            ClaudeCredentialStatusKind.CredentialsFileCorrupt => CredentialHealthKind.NeedsSignIn,
            ClaudeCredentialStatusKind.CredentialsFilePermissionDenied => CredentialHealthKind.NeedsSignIn,
            ClaudeCredentialStatusKind.None => CredentialHealthKind.NeedsSignIn,
            _ => CredentialHealthKind.Unknown,
        };
    }

    /// <summary>
    /// With a usable auth snapshot, the identifier is its email, then its organization id, then the
    /// credential's organization UUID. Without one, the fallback mode decides: Checking or NoEmail
    /// substitute a placeholder when a UUID exists, and otherwise the UUID itself (possibly null)
    /// is returned.
    /// </summary>
    private static string? ResolveClaudeAccountIdentifier(
        ClaudeCredentialStatus status,
        ClaudeAuthStatusSnapshot? authStatus,
        string? organizationUuid,
        ClaudeSettingsAccountFallbackMode fallbackMode)
    {
        if (IsClaudeAuthStatusUsableForStatus(status, authStatus))
        {
            // Value is read only after IsClaudeAuthStatusUsableForStatus has confirmed HasValue
            // and LoggedIn.
            var snapshot = authStatus!.Value;
            return ResolveAuthStatusAccountEmail(snapshot)
                   ?? NormalizeSummaryValue(snapshot.OrganizationId)
                   ?? organizationUuid;
        }

        // Example: NoEmail with a UUID gives "No email data"; NoEmail with a null UUID gives null,
        // which the caller turns into "Account: No account data".
        return fallbackMode switch
        {
            ClaudeSettingsAccountFallbackMode.Checking when organizationUuid != null => AccountCheckingPlaceholder,
            ClaudeSettingsAccountFallbackMode.NoEmail when organizationUuid != null => AccountNoEmailPlaceholder,
            _ => organizationUuid,
        };
    }

    /// <summary>
    /// Account type precedence: the auth snapshot's subscription type (only when usable), then the
    /// credential's subscription type, then its rate-limit tier; each is capitalized for display
    /// and blanks are skipped.
    /// </summary>
    private static string? ResolveClaudeAccountType(
        ClaudeCredentialStatus status,
        ClaudeAuthStatusSnapshot? authStatus = null)
    {
        if (IsClaudeAuthStatusUsableForStatus(status, authStatus))
        {
            return FormatAccountTypeForDisplay(authStatus!.Value.SubscriptionType)
                   ?? FormatAccountTypeForDisplay(status.SubscriptionType)
                   ?? FormatAccountTypeForDisplay(status.RateLimitTier);
        }

        return FormatAccountTypeForDisplay(status.SubscriptionType)
               ?? FormatAccountTypeForDisplay(status.RateLimitTier);
    }

    /// <summary>
    /// The type is shown only when it is wanted, the auth snapshot is usable, and the chosen
    /// identifier equals the auth email ignoring case; an identifier taken from an organization id
    /// never gets a type.
    /// </summary>
    private static bool CanShowClaudeAccountType(
        ClaudeCredentialStatus status,
        ClaudeAuthStatusSnapshot? authStatus,
        string accountIdentifier,
        bool includeAccountType)
    {
        if (!includeAccountType || !IsClaudeAuthStatusUsableForStatus(status, authStatus))
        {
            return false;
        }

        var authEmail = NormalizeSummaryValue(ResolveAuthStatusAccountEmail(authStatus!.Value));
        return authEmail != null
               && string.Equals(accountIdentifier, authEmail, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Decides whether the CLI auth snapshot describes the same account as the credential. It must
    /// exist and be logged in. If the credential has an organization UUID, the auth organization
    /// must match it ignoring case. Without one, a credential email must match the auth email; with
    /// neither, any auth email or organization is accepted. Example: credential email set, auth
    /// email missing gives false.
    /// </summary>
    private static bool IsClaudeAuthStatusUsableForStatus(
        ClaudeCredentialStatus status,
        ClaudeAuthStatusSnapshot? authStatus)
    {
        if (!authStatus.HasValue || !authStatus.Value.LoggedIn)
        {
            return false;
        }

        var statusOrganization = NormalizeSummaryValue(status.OrganizationUuid);
        var authOrganization = NormalizeSummaryValue(authStatus.Value.OrganizationId);
        if (statusOrganization == null)
        {
            var statusEmail = NormalizeSummaryValue(status.AccountEmail);
            var authEmail = NormalizeSummaryValue(ResolveAuthStatusAccountEmail(authStatus.Value));
            if (statusEmail != null)
            {
                return authEmail != null
                       && string.Equals(statusEmail, authEmail, StringComparison.OrdinalIgnoreCase);
            }

            return authEmail != null || authOrganization != null;
        }

        if (authOrganization == null)
        {
            return false;
        }

        return string.Equals(statusOrganization, authOrganization, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Uses the snapshot's email field, or else the first email-shaped substring of the
    /// organization name; null when neither yields one.
    /// </summary>
    internal static string? ResolveAuthStatusAccountEmail(ClaudeAuthStatusSnapshot snapshot)
        => NormalizeSummaryValue(snapshot.Email) ?? ExtractEmailAddress(snapshot.OrganizationName);

    private static string? ExtractEmailAddress(string? value)
    {
        var normalized = NormalizeSummaryValue(value);
        if (normalized == null)
        {
            return null;
        }

        var match = EmailPattern.Match(normalized);
        return match.Success ? match.Value : null;
    }

    /// <summary>
    /// Trims and capitalizes only the first character, leaving the rest as is. Example: "team"
    /// gives "Team", "x" gives "X"; blank input gives null so the caller's ?? chain moves on.
    /// </summary>
    private static string? FormatAccountTypeForDisplay(string? value)
    {
        var normalized = NormalizeSummaryValue(value);
        if (normalized == null)
        {
            return null;
        }

        if (normalized.Length == 1)
        {
            return normalized.ToUpperInvariant();
        }

        return char.ToUpperInvariant(normalized[0]) + normalized.Substring(1);
    }

    /// <summary>
    /// Collapses null, empty and whitespace-only values to null and trims the rest; most checks in
    /// this class rely on this to treat blanks as missing.
    /// </summary>
    private static string? NormalizeSummaryValue(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Local time with invariant weekday names, e.g. "Tue 14:05:09"; the unavailable text is used
    /// when no value is given.
    /// </summary>
    private static string FormatSettingsTimestamp(DateTime? valueUtc, string unavailableText)
    {
        if (!valueUtc.HasValue)
        {
            return unavailableText;
        }

        return valueUtc.Value.ToLocalTime().ToString("ddd HH:mm:ss", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Assembles the diagnostic view. Each value is computed once and then written both into the
    /// ClaudeDiagnosticDetail properties and into the copyable JSON, so the two views agree.
    /// Free-text values pass through SanitizeDiagnosticMessage and category values through
    /// SanitizeDiagnosticCategory before use; paths under the user profile are shown as
    /// %USERPROFILE%.
    /// </summary>
    public static ClaudeDiagnosticDetail BuildDiagnosticDetail(
        ClaudeCredentialStatus status,
        ClaudeUsageSnapshot snapshot,
        DateTime? lastCheckedUtc,
        DateTime? lastSuccessfulPollUtc,
        DateTime? backoffUntilUtc,
        ClaudeDiagnosticContext diagnosticContext = default)
    {
        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // The account check time falls back to lastCheckedUtc; the quota attempt time falls back
        // first to the context's account check time and then to lastCheckedUtc.
        var accountDataCheckUtc = diagnosticContext.AccountDataCheckUtc ?? lastCheckedUtc;
        var lastQuotaAttemptUtc = diagnosticContext.LastQuotaAttemptUtc ?? diagnosticContext.AccountDataCheckUtc ?? lastCheckedUtc;
        var currentOperation = SanitizeDiagnosticMessage(diagnosticContext.CurrentOperation);
        var quotaReadPath = BuildQuotaReadPathText(snapshot, diagnosticContext.QuotaReadPath);
        var recoveryStatus = SanitizeDiagnosticMessage(diagnosticContext.RecoveryStatus);
        var recoveryDiagnostics = diagnosticContext.RecoveryDiagnostics;
        // Recovery, CLI discovery and settings-action diagnostics are optional; the
        // null-conditional reads give null for every field when their group is absent.
        var recoveryMethodSequence = SanitizeDiagnosticCategory(
            recoveryDiagnostics?.MethodSequence);
        var directRefreshOutcome = SanitizeDiagnosticCategory(
            recoveryDiagnostics?.DirectRefreshOutcome);
        var cliBrowserlessOutcome = SanitizeDiagnosticCategory(
            recoveryDiagnostics?.CliBrowserlessOutcome);
        var cliFallbackSkipReason = SanitizeDiagnosticCategory(
            recoveryDiagnostics?.CliFallbackSkipReason);
        var recoveryStoredResultAgeBucket = SanitizeDiagnosticCategory(
            recoveryDiagnostics?.StoredResultAgeBucket);
        var cliDiscoveryDiagnostics = diagnosticContext.CliDiscoveryDiagnostics;
        var cliDiscoveryState = SanitizeDiagnosticCategory(
            cliDiscoveryDiagnostics?.DiscoveryState);
        var cliDiscoverySourceCategory = SanitizeDiagnosticCategory(
            cliDiscoveryDiagnostics?.SourceCategory);
        var cliDiscoveryAgeBucket = SanitizeDiagnosticCategory(
            cliDiscoveryDiagnostics?.DiscoveryAgeBucket);
        var settingsActionDiagnostics = diagnosticContext.SettingsActionDiagnostics;
        var signInButtonReason = SanitizeDiagnosticCategory(
            settingsActionDiagnostics?.SignInButtonReason);
        var refreshButtonReason = SanitizeDiagnosticCategory(
            settingsActionDiagnostics?.RefreshButtonReason);
        var visibleActionState = SanitizeDiagnosticCategory(
            settingsActionDiagnostics?.VisibleActionState);
        // "N/A" marks a missing active file in the display, while a missing secondary file stays
        // null so the note below is also null.
        var credentialPath = status.ActiveCredentialFilePath != null
            ? FormatCredentialPath(status.ActiveCredentialFilePath, userProfile)
            : "N/A";
        string? secondaryPath = status.SecondaryCredentialFilePath != null
            ? FormatCredentialPath(status.SecondaryCredentialFilePath, userProfile)
            : null;

        string? note = secondaryPath != null
            ? $"Secondary credentials file present but ignored: {secondaryPath}"
            : null;

        string? cliPath = status.ClaudeCliExecutablePath != null
            ? SanitizeDiagnosticMessage(FormatCredentialPath(status.ClaudeCliExecutablePath, userProfile))
            : null;
        string? cliVersion = SanitizeDiagnosticMessage(status.ClaudeCliVersion);
        string? cliSource = SanitizeDiagnosticMessage(status.ClaudeCliSource);
        var cliCandidateCount = status.ClaudeCliCandidateCount;

        // For kind None, an existing active path means the file was found but gave no credential
        // ("Empty or unreadable"); no path means "File not found". Any token kind counts as a
        // successful parse.
        var credentialParseResult = status.Kind switch
        {
            ClaudeCredentialStatusKind.CredentialsFileCorrupt => "JSON parse error",
            ClaudeCredentialStatusKind.CredentialsFilePermissionDenied => "Access denied",
            ClaudeCredentialStatusKind.None => status.ActiveCredentialFilePath != null
                ? "Empty or unreadable"
                : "File not found",
            _ => "OK",
        };

        var credentialSource = ResolveCredentialSourceLabel(status.ActiveCredentialFilePath, userProfile);
        // Short health label per credential kind; unlisted kinds, including None, read "None".
        var credentialHealth = status.Kind switch
        {
            ClaudeCredentialStatusKind.ClaudeCodeTokenValid => "Healthy",
            ClaudeCredentialStatusKind.ClaudeCodeTokenExpired => "Expired",
            ClaudeCredentialStatusKind.ClaudeCodeTokenMissingScope => "Missing scope",
            ClaudeCredentialStatusKind.ClaudeCodeTokenRejected => "Rejected",
            ClaudeCredentialStatusKind.CredentialsFileCorrupt => "Corrupt",
            ClaudeCredentialStatusKind.CredentialsFilePermissionDenied => "Permission denied",
            _ => "None",
        };

        var localCredentialStatus = BuildLocalCredentialStatus(status);
        var oauthExpiresAtUtc = status.ExpiresAtUtc;
        var oauthFresh = BuildOAuthFreshText(status);
        var refreshTokenPresent = status.HasRefreshToken ? "yes" : "no";
        var refreshUsability = BuildRefreshUsabilityText(status);

        // Scope is "missing" for the missing-scope kind, "present" for valid and rejected tokens,
        // and "N/A" where no token was evaluated.
        var scopeStatus = status.Kind == ClaudeCredentialStatusKind.ClaudeCodeTokenMissingScope
            ? "missing"
            : status.Kind is ClaudeCredentialStatusKind.ClaudeCodeTokenValid or ClaudeCredentialStatusKind.ClaudeCodeTokenRejected
                ? "present"
                : "N/A";

        // Same precedence as BuildSnapshotDetailText (plan name, then raw tier), but without the
        // "Plan:" label and with "N/A" when neither exists.
        string planTierDisplay;
        if (!string.IsNullOrWhiteSpace(snapshot.PlanName))
        {
            planTierDisplay = snapshot.PlanName;
        }
        else if (!string.IsNullOrWhiteSpace(snapshot.RawPlanTier))
        {
            planTierDisplay = $"Unknown (raw: {snapshot.RawPlanTier})";
        }
        else
        {
            planTierDisplay = "N/A";
        }

        var activePercentSource = ResolveActivePercentSource(snapshot);
        var usageErrorDetail = BuildUsageErrorDetail(snapshot, status);
        // Evidence carried on the snapshot takes precedence over evidence passed in the context.
        var providerEvidence = snapshot.ProviderEvidence ?? diagnosticContext.ProviderEvidence;
        var billingStatusConfirmation = BuildBillingStatusConfirmation(snapshot, status, providerEvidence);
        var providerAccessStatus = BuildProviderAccessStatus(
            snapshot,
            status,
            providerEvidence,
            billingStatusConfirmation);
        // "yes" only when the billing confirmation is exactly "provider-confirmed"; null or "not
        // provider-confirmed" give "no".
        var providerAccessConfirmed = string.Equals(
            billingStatusConfirmation,
            "provider-confirmed",
            StringComparison.Ordinal)
            ? "yes"
            : "no";
        var providerEvidenceSource = providerEvidence?.SourceLabel;
        var providerEvidenceSummary = providerEvidence?.FormatSummary();
        var usageLocalFailure = BuildUsageLocalFailure(snapshot);
        var usageProviderFailure = BuildUsageProviderFailure(snapshot);
        var desktopMetadataStatus = BuildDesktopMetadataStatus(diagnosticContext.DesktopMetadataAccountPresent);
        // Age in whole minutes, truncated: 119 seconds gives 1. A last success in the future gives
        // a negative age and leaves the value null.
        int? snapshotAgeMinutes = null;
        if (lastSuccessfulPollUtc is DateTime lastSuccessfulPollValue)
        {
            var snapshotAge = DateTime.UtcNow - lastSuccessfulPollValue;
            if (snapshotAge >= TimeSpan.Zero)
            {
                snapshotAgeMinutes = (int)snapshotAge.TotalMinutes;
            }
        }

        var retainedSnapshotSummary = BuildRetainedSnapshotSummary(snapshot, lastSuccessfulPollUtc);
        var detail = new ClaudeDiagnosticDetail
        {
            CredentialFilePath = credentialPath,
            CredentialFileLastWriteUtc = diagnosticContext.CredentialFileLastWriteUtc,
            SecondaryCredentialFilePath = secondaryPath,
            CredentialPathNote = note,
            ClaudeCliExecutablePath = cliPath,
            ClaudeCliVersion = cliVersion,
            ClaudeCliSource = cliSource,
            ClaudeCliCandidateCount = cliCandidateCount,
            CredentialParseResult = credentialParseResult,
            CredentialSource = credentialSource,
            CredentialHealth = credentialHealth,
            LocalCredentialStatus = localCredentialStatus,
            OAuthExpiresAtUtc = oauthExpiresAtUtc,
            OAuthFresh = oauthFresh,
            RefreshTokenPresent = refreshTokenPresent,
            RefreshUsability = refreshUsability,
            ScopeStatus = scopeStatus,
            PlanTierDisplay = planTierDisplay,
            AccountDataCheckUtc = accountDataCheckUtc,
            LastQuotaAttemptUtc = lastQuotaAttemptUtc,
            LastSuccessfulQuotaReadUtc = lastSuccessfulPollUtc,
            CurrentOperation = currentOperation,
            QuotaReadPath = quotaReadPath,
            RecoveryStatus = recoveryStatus,
            RecoveryMethodSequence = recoveryMethodSequence,
            DirectRefreshOutcome = directRefreshOutcome,
            CliBrowserlessOutcome = cliBrowserlessOutcome,
            CliFallbackSkipped = recoveryDiagnostics?.CliFallbackSkipped,
            CliFallbackSkipReason = cliFallbackSkipReason,
            RecoverySameBoundaryBlockActive = recoveryDiagnostics?.SameBoundaryBlockActive,
            RecoveryCooldownActive = recoveryDiagnostics?.CooldownActive,
            StoredRecoveryResultAgeBucket = recoveryStoredResultAgeBucket,
            ClaudeCliDiscoveryState = cliDiscoveryState,
            ClaudeCliAvailable = cliDiscoveryDiagnostics?.Available,
            ClaudeCliSourceCategory = cliDiscoverySourceCategory,
            ClaudeCliDiscoveryCandidateCount = cliDiscoveryDiagnostics?.CandidateCount,
            ClaudeCliVersionPresent = cliDiscoveryDiagnostics?.VersionPresent,
            ClaudeCliDiscoveryAgeBucket = cliDiscoveryAgeBucket,
            SignInButtonVisible = settingsActionDiagnostics?.SignInButtonVisible,
            SignInButtonEnabled = settingsActionDiagnostics?.SignInButtonEnabled,
            SignInButtonReason = signInButtonReason,
            RefreshButtonVisible = settingsActionDiagnostics?.RefreshButtonVisible,
            RefreshButtonEnabled = settingsActionDiagnostics?.RefreshButtonEnabled,
            RefreshButtonReason = refreshButtonReason,
            VisibleActionState = visibleActionState,
            LastUsageCallUtc = lastQuotaAttemptUtc,
            LastSuccessfulPollUtc = lastSuccessfulPollUtc,
            ActivePercentSource = activePercentSource,
            UsageErrorDetail = usageErrorDetail,
            BillingStatusConfirmation = billingStatusConfirmation,
            ProviderAccessStatus = providerAccessStatus,
            ProviderAccessConfirmed = providerAccessConfirmed,
            ProviderEvidenceSource = providerEvidenceSource,
            ProviderEvidenceSummary = providerEvidenceSummary,
            ProviderEvidence = providerEvidence,
            UsageLocalFailure = usageLocalFailure,
            UsageProviderFailure = usageProviderFailure,
            SnapshotAgeMinutes = snapshotAgeMinutes,
            BackoffUntilUtc = backoffUntilUtc,
            RetainedSnapshotSummary = retainedSnapshotSummary,
            DesktopMetadataLastWriteUtc = diagnosticContext.DesktopMetadataLastWriteUtc,
            DesktopMetadataAccountPresent = desktopMetadataStatus,
            DesktopMetadataStatus = desktopMetadataStatus,
        };

        // The JSON receives the already sanitized and formatted values, plus the raw evidence
        // object for its own section.
        detail.CopyableJson = BuildClaudeCopyableJson(
            credentialPath,
            status.HasClaudeCredentialsFile,
            diagnosticContext.CredentialFileLastWriteUtc,
            secondaryPath,
            note,
            cliPath,
            cliVersion,
            cliSource,
            cliCandidateCount,
            credentialParseResult,
            credentialSource,
            credentialHealth,
            localCredentialStatus,
            oauthExpiresAtUtc,
            oauthFresh,
            refreshTokenPresent,
            refreshUsability,
            scopeStatus,
            planTierDisplay,
            accountDataCheckUtc,
            lastQuotaAttemptUtc,
            lastSuccessfulPollUtc,
            currentOperation,
            quotaReadPath,
            recoveryStatus,
            recoveryMethodSequence,
            directRefreshOutcome,
            cliBrowserlessOutcome,
            recoveryDiagnostics?.CliFallbackSkipped,
            cliFallbackSkipReason,
            recoveryDiagnostics?.SameBoundaryBlockActive,
            recoveryDiagnostics?.CooldownActive,
            recoveryStoredResultAgeBucket,
            cliDiscoveryState,
            cliDiscoveryDiagnostics?.Available,
            cliDiscoverySourceCategory,
            cliDiscoveryDiagnostics?.CandidateCount,
            cliDiscoveryDiagnostics?.VersionPresent,
            cliDiscoveryAgeBucket,
            settingsActionDiagnostics?.SignInButtonVisible,
            settingsActionDiagnostics?.SignInButtonEnabled,
            signInButtonReason,
            settingsActionDiagnostics?.RefreshButtonVisible,
            settingsActionDiagnostics?.RefreshButtonEnabled,
            refreshButtonReason,
            visibleActionState,
            activePercentSource,
            usageErrorDetail,
            billingStatusConfirmation,
            providerAccessStatus,
            providerAccessConfirmed,
            providerEvidenceSource,
            providerEvidenceSummary,
            providerEvidence,
            usageLocalFailure,
            usageProviderFailure,
            snapshotAgeMinutes,
            backoffUntilUtc,
            retainedSnapshotSummary,
            diagnosticContext.DesktopMetadataLastWriteUtc,
            diagnosticContext.DesktopMetadataAccountPresent,
            desktopMetadataStatus);

        return detail;
    }

    /// <summary>
    /// Path text precedence: a non-blank explicit path after redaction, then the snapshot's known
    /// read path, then the header-fallback label when the snapshot came from that fallback;
    /// otherwise null.
    /// </summary>
    public static string? BuildQuotaReadPathText(
        ClaudeUsageSnapshot snapshot,
        string? explicitPath = null)
    {
        var sanitizedExplicit = SanitizeDiagnosticMessage(explicitPath);
        if (!string.IsNullOrWhiteSpace(sanitizedExplicit))
        {
            return sanitizedExplicit;
        }

        if (snapshot.QuotaReadPath != ClaudeQuotaReadPath.Unknown)
        {
            return BuildQuotaReadPathText(snapshot.QuotaReadPath);
        }

        return snapshot.IsFromHeaderFallback
            ? BuildQuotaReadPathText(ClaudeQuotaReadPath.HeaderFallback)
            : null;
    }

    /// <summary>
    /// Human-readable labels for known read paths; Unknown and any unlisted value give null.
    /// </summary>
    internal static string? BuildQuotaReadPathText(ClaudeQuotaReadPath quotaReadPath)
        => quotaReadPath switch
        {
            ClaudeQuotaReadPath.BackgroundServiceSnapshot => "Claude background service snapshot",
            ClaudeQuotaReadPath.RetainedSnapshot => "Claude retained snapshot",
            ClaudeQuotaReadPath.DirectSettingsRead => "Claude direct Settings read",
            ClaudeQuotaReadPath.TokenRefreshFollowedByRead => "Claude credential recovery followed by quota read",
            ClaudeQuotaReadPath.HeaderFallback => "Claude count_tokens header fallback",
            _ => null,
        };

    /// <summary>
    /// Labels the active credential location: null path gives "None", the .claude folder "primary",
    /// the .config\claude folder "alternate", and anything else the profile-shortened path. The
    /// .claude check runs first.
    /// </summary>
    private static string ResolveCredentialSourceLabel(string? path, string userProfile)
    {
        if (path == null)
        {
            return "None";
        }

        var claudeDir = Path.Combine(userProfile, ".claude");
        var altDir = Path.Combine(userProfile, ".config", "claude");

        if (path.StartsWith(claudeDir, StringComparison.OrdinalIgnoreCase))
        {
            return ".claude (primary)";
        }

        if (path.StartsWith(altDir, StringComparison.OrdinalIgnoreCase))
        {
            return @".config\claude (alternate)";
        }

        return FormatCredentialPath(path, userProfile);
    }

    /// <summary>
    /// "usage endpoint" or "count_tokens header fallback" for fresh data; for unavailable data,
    /// "retained" if any utilization, reset time or plan name survives, else "none".
    /// </summary>
    private static string ResolveActivePercentSource(ClaudeUsageSnapshot snapshot)
    {
        if (snapshot.IsAvailable)
        {
            return snapshot.IsFromHeaderFallback ? "count_tokens header fallback" : "usage endpoint";
        }

        var hasMeaningfulData = snapshot.FiveHourUtilization > 0
            || snapshot.SevenDayUtilization > 0
            || snapshot.FiveHourResetsAt.HasValue
            || snapshot.SevenDayResetsAt.HasValue
            || !string.IsNullOrEmpty(snapshot.PlanName);

        return hasMeaningfulData ? "retained" : "none";
    }

    /// <summary>
    /// Only unavailable snapshots with positive utilization get a summary. Percentages use "F0" and
    /// so show whole numbers: 42.6 and 7.2 give "5h 43% / 7d 7%", followed by the age or "age
    /// unknown".
    /// </summary>
    private static string? BuildRetainedSnapshotSummary(ClaudeUsageSnapshot snapshot, DateTime? lastSuccessfulPollUtc)
    {
        if (snapshot.IsAvailable)
        {
            return null;
        }

        var hasData = snapshot.FiveHourUtilization > 0
            || snapshot.SevenDayUtilization > 0;
        if (!hasData)
        {
            return null;
        }

        var ageText = lastSuccessfulPollUtc.HasValue
            ? $"from {FormatSnapshotAge(lastSuccessfulPollUtc)}"
            : "age unknown";

        return $"5h {snapshot.FiveHourUtilization:F0}% / 7d {snapshot.SevenDayUtilization:F0}% ({ageText})";
    }

    /// <summary>
    /// Local credential wording; rejected tokens are split by billing detail, and for unlisted
    /// kinds the text depends on whether a credentials file exists.
    /// </summary>
    private static string BuildLocalCredentialStatus(ClaudeCredentialStatus status)
        => status.Kind switch
        {
            ClaudeCredentialStatusKind.ClaudeCodeTokenValid => "available",
            ClaudeCredentialStatusKind.ClaudeCodeTokenExpired => "expired",
            ClaudeCredentialStatusKind.ClaudeCodeTokenMissingScope => "missing scope",
            ClaudeCredentialStatusKind.ClaudeCodeTokenRejected => IsBillingStatusRejected(status)
                ? "provider-confirmed access unavailable"
                : "access unavailable, not provider-confirmed",
            ClaudeCredentialStatusKind.CredentialsFileCorrupt => "credential file corrupt",
            ClaudeCredentialStatusKind.CredentialsFilePermissionDenied => "credential file permission denied",
            _ => status.HasClaudeCredentialsFile ? "credential unavailable" : "credential file missing",
        };

    /// <summary>
    /// "yes"/"no" compare the expiry with the current UTC time; without an expiry, a valid token
    /// reads "unknown" and any other kind "N/A".
    /// </summary>
    private static string BuildOAuthFreshText(ClaudeCredentialStatus status)
    {
        if (!status.ExpiresAtUtc.HasValue)
        {
            return status.Kind == ClaudeCredentialStatusKind.ClaudeCodeTokenValid ? "unknown" : "N/A";
        }

        return status.ExpiresAtUtc.Value > DateTime.UtcNow ? "yes" : "no";
    }

    /// <summary>
    /// Without a refresh token the answer is "not available"; with one, a billing-status rejection
    /// marks it blocked, and any other case reports it as managed by Claude Code.
    /// </summary>
    private static string BuildRefreshUsabilityText(ClaudeCredentialStatus status)
    {
        if (!status.HasRefreshToken)
        {
            return "not available";
        }

        return IsBillingStatusRejected(status)
            ? "blocked by provider-confirmed access unavailable"
            : "present, managed by Claude Code";
    }

    /// <summary>
    /// Checks in priority order: provider-confirmed billing, forbidden, missing scope (from
    /// snapshot or credential), expired token (from either), a no-token snapshot (never sent), then
    /// whether any provider evidence exists. The first match wins, so a billing confirmation hides
    /// a simultaneous forbidden error.
    /// </summary>
    private static string BuildProviderAccessStatus(
        ClaudeUsageSnapshot snapshot,
        ClaudeCredentialStatus status,
        ClaudeProviderFailureEvidence? providerEvidence,
        string? billingStatusConfirmation)
    {
        if (string.Equals(billingStatusConfirmation, "provider-confirmed", StringComparison.Ordinal))
        {
            return "access unavailable";
        }

        if (snapshot.ErrorKind == ClaudeUsageErrorKind.Forbidden)
        {
            return "forbidden, not billing-confirmed";
        }

        if (snapshot.ErrorKind == ClaudeUsageErrorKind.InsufficientScope
            || status.Kind == ClaudeCredentialStatusKind.ClaudeCodeTokenMissingScope)
        {
            return "missing required scope";
        }

        if (snapshot.ErrorKind == ClaudeUsageErrorKind.TokenExpired
            || status.Kind == ClaudeCredentialStatusKind.ClaudeCodeTokenExpired)
        {
            return "token expired";
        }

        if (IsNoTokenSnapshot(snapshot))
        {
            return "not contacted";
        }

        return providerEvidence != null ? "provider evidence present" : "no provider access evidence";
    }

    /// <summary>
    /// A local failure is reported only for the "No token" request failure; every other outcome,
    /// including provider errors, gives null.
    /// </summary>
    private static string? BuildUsageLocalFailure(ClaudeUsageSnapshot snapshot)
        => IsNoTokenSnapshot(snapshot)
            ? "LocalCredentialUnavailable: No usable Claude Code OAuth token"
            : null;

    /// <summary>
    /// Provider-side failure text: None and RequestFailed are excluded, so a no-token snapshot
    /// shows only as a local failure; other kinds reuse the snapshot error detail.
    /// </summary>
    private static string? BuildUsageProviderFailure(ClaudeUsageSnapshot snapshot)
    {
        if (snapshot.ErrorKind is ClaudeUsageErrorKind.None or ClaudeUsageErrorKind.RequestFailed)
        {
            return null;
        }

        return BuildSnapshotUsageErrorDetail(snapshot);
    }

    /// <summary>
    /// Null stays null when the caller did not check desktop metadata, which keeps the JSON "usage"
    /// note in that section null too.
    /// </summary>
    private static string? BuildDesktopMetadataStatus(bool? accountPresent)
    {
        if (accountPresent is null)
        {
            return null;
        }

        return accountPresent.Value
            ? "present, diagnostic only"
            : "not present";
    }

    /// <summary>
    /// Prefers the snapshot's error detail; when it has none, a billing-status rejection of the
    /// credential supplies the detail instead.
    /// </summary>
    private static string? BuildUsageErrorDetail(ClaudeUsageSnapshot snapshot, ClaudeCredentialStatus status)
    {
        var snapshotDetail = BuildSnapshotUsageErrorDetail(snapshot);
        if (!string.IsNullOrWhiteSpace(snapshotDetail))
        {
            return snapshotDetail;
        }

        return BuildBillingStatusCredentialDetail(status);
    }

    /// <summary>
    /// "provider-confirmed" when the snapshot, the credential detail or the evidence classifier
    /// names billing status. Otherwise "not provider-confirmed" for a generic rejection, a no-token
    /// snapshot, a forbidden error or any evidence at all, and null when none apply.
    /// </summary>
    private static string? BuildBillingStatusConfirmation(
        ClaudeUsageSnapshot snapshot,
        ClaudeCredentialStatus status,
        ClaudeProviderFailureEvidence? providerEvidence)
    {
        if (snapshot.ErrorKind == ClaudeUsageErrorKind.BillingStatus
            || IsBillingStatusRejected(status)
            || IsBillingStatusProviderEvidence(providerEvidence))
        {
            return "provider-confirmed";
        }

        return IsGenericRejectedStatus(status)
               || IsNoTokenSnapshot(snapshot)
               || snapshot.ErrorKind == ClaudeUsageErrorKind.Forbidden
               || providerEvidence != null
            ? "not provider-confirmed"
            : null;
    }

    /// <summary>
    /// Exact ordinal match on the classifier text "BillingStatus"; null evidence is never billing
    /// evidence.
    /// </summary>
    private static bool IsBillingStatusProviderEvidence(ClaudeProviderFailureEvidence? providerEvidence)
        => providerEvidence is not null
           && string.Equals(
               providerEvidence.ClassifierResult,
               "BillingStatus",
               StringComparison.Ordinal);

    /// <summary>
    /// A rejected token whose detail does not name billing status.
    /// </summary>
    private static bool IsGenericRejectedStatus(ClaudeCredentialStatus status)
        => status.Kind == ClaudeCredentialStatusKind.ClaudeCodeTokenRejected
           && !IsBillingStatusRejected(status);

    /// <summary>
    /// Only RequestFailed errors qualify, and the redacted message must equal "No token" ignoring
    /// case.
    /// </summary>
    private static bool IsNoTokenSnapshot(ClaudeUsageSnapshot snapshot)
    {
        if (snapshot.ErrorKind != ClaudeUsageErrorKind.RequestFailed)
        {
            return false;
        }

        return string.Equals(
            SanitizeDiagnosticMessage(snapshot.ErrorMessage),
            "No token",
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Error text for diagnostics: a no-token snapshot gets the fixed local-failure text; None
    /// returns the redacted message alone (possibly null); other kinds return "Kind: message", or
    /// just the kind name when there is no message. Example: Forbidden with "HTTP 403" gives
    /// "Forbidden: HTTP 403".
    /// </summary>
    private static string? BuildSnapshotUsageErrorDetail(ClaudeUsageSnapshot snapshot)
    {
        if (IsNoTokenSnapshot(snapshot))
        {
            return "LocalCredentialUnavailable: No usable Claude Code OAuth token";
        }

        var message = SanitizeDiagnosticMessage(snapshot.ErrorMessage);
        return snapshot.ErrorKind switch
        {
            ClaudeUsageErrorKind.None => message,
            _ when message != null => $"{snapshot.ErrorKind}: {message}",
            _ => snapshot.ErrorKind.ToString(),
        };
    }

    /// <summary>
    /// Null unless the credential was rejected for billing; the redacted detail is returned when it
    /// still reads as billing status after redaction, otherwise the fixed text "Billing status".
    /// </summary>
    private static string? BuildBillingStatusCredentialDetail(ClaudeCredentialStatus status)
    {
        if (!IsBillingStatusRejected(status))
        {
            return null;
        }

        var detail = SanitizeDiagnosticMessage(status.DetailMessage);
        return IsBillingStatusDetail(detail) ? detail : "Billing status";
    }

    /// <summary>
    /// All free-text diagnostic values go through the shared redactor before display or export.
    /// </summary>
    private static string? SanitizeDiagnosticMessage(string? value)
        => AiServiceDiagnosticPresentation.RedactSensitiveValue(value);

    /// <summary>
    /// Category values use the separate category redactor from the shared diagnostic presentation.
    /// </summary>
    private static string? SanitizeDiagnosticCategory(string? value)
        => AiServiceDiagnosticPresentation.RedactKnownSafeCategoryValue(value);

    /// <summary>
    /// Builds the copyable JSON. A "common" section goes through the shared BuildCommonJson, then
    /// provider-specific sections repeat many values grouped by area: credentialFile, claudeCli,
    /// usage, desktopMetadata, recovery and settingsActions. Timestamps in those sections use the
    /// round-trip "o" format; missing values are written as JSON null.
    /// </summary>
    private static string? BuildClaudeCopyableJson(
        string? credentialFilePath,
        bool credentialFileExists,
        DateTime? credentialFileLastWriteUtc,
        string? secondaryCredentialFilePath,
        string? credentialPathNote,
        string? claudeCliExecutablePath,
        string? claudeCliVersion,
        string? claudeCliSource,
        int? claudeCliCandidateCount,
        string? credentialParseResult,
        string? credentialSource,
        string? credentialHealth,
        string? localCredentialStatus,
        DateTime? oauthExpiresAtUtc,
        string? oauthFresh,
        string? refreshTokenPresent,
        string? refreshUsability,
        string? scopeStatus,
        string? planTierDisplay,
        DateTime? accountDataCheckUtc,
        DateTime? lastQuotaAttemptUtc,
        DateTime? lastSuccessfulQuotaReadUtc,
        string? currentOperation,
        string? quotaReadPath,
        string? recoveryStatus,
        string? recoveryMethodSequence,
        string? directRefreshOutcome,
        string? cliBrowserlessOutcome,
        bool? cliFallbackSkipped,
        string? cliFallbackSkipReason,
        bool? recoverySameBoundaryBlockActive,
        bool? recoveryCooldownActive,
        string? storedRecoveryResultAgeBucket,
        string? cliDiscoveryState,
        bool? cliAvailable,
        string? cliSourceCategory,
        int? cliDiscoveryCandidateCount,
        bool? cliVersionPresent,
        string? cliDiscoveryAgeBucket,
        bool? signInButtonVisible,
        bool? signInButtonEnabled,
        string? signInButtonReason,
        bool? refreshButtonVisible,
        bool? refreshButtonEnabled,
        string? refreshButtonReason,
        string? visibleActionState,
        string? activePercentSource,
        string? usageErrorDetail,
        string? billingStatusConfirmation,
        string? providerAccessStatus,
        string? providerAccessConfirmed,
        string? providerEvidenceSource,
        string? providerEvidenceSummary,
        ClaudeProviderFailureEvidence? providerEvidence,
        string? usageLocalFailure,
        string? usageProviderFailure,
        int? snapshotAgeMinutes,
        DateTime? backoffUntilUtc,
        string? retainedSnapshotSummary,
        DateTime? desktopMetadataLastWriteUtc,
        bool? desktopMetadataAccountPresent,
        string? desktopMetadataStatus)
    {
        // Path values and the credential source label are passed through the redactor here, before
        // being written into both the common and the credentialFile sections.
        var sanitizedCredentialFilePath = SanitizeDiagnosticMessage(credentialFilePath);
        var sanitizedSecondaryCredentialFilePath = SanitizeDiagnosticMessage(secondaryCredentialFilePath);
        var sanitizedCredentialPathNote = SanitizeDiagnosticMessage(credentialPathNote);
        var sanitizedClaudeCliExecutablePath = SanitizeDiagnosticMessage(claudeCliExecutablePath);
        var sanitizedCredentialSource = SanitizeDiagnosticMessage(credentialSource);

        // In the common section, category values are wrapped in AiServiceDiagnosticSafeCategory
        // and timestamps are passed as DateTime values, while the later sections receive the same
        // values as plain strings and pre-formatted text.
        var root = new JsonObject
        {
            ["common"] = AiServiceDiagnosticPresentation.BuildCommonJson(
                "Claude",
                new Dictionary<string, object?>
                {
                    ["path"] = sanitizedCredentialFilePath,
                    ["exists"] = credentialFileExists,
                    ["parseStatus"] = credentialParseResult,
                    ["source"] = sanitizedCredentialSource,
                    ["health"] = credentialHealth,
                    ["localStatus"] = localCredentialStatus,
                    ["oauthExpiresAtUtc"] = oauthExpiresAtUtc,
                    ["oauthFresh"] = oauthFresh,
                    ["refreshPresent"] = refreshTokenPresent,
                    ["refreshUsability"] = refreshUsability,
                    ["scope"] = scopeStatus,
                },
                new Dictionary<string, object?>
                {
                    ["plan"] = planTierDisplay,
                },
                new Dictionary<string, object?>
                {
                    ["currentOperation"] = currentOperation,
                    ["accountDataCheckUtc"] = accountDataCheckUtc,
                    ["lastQuotaAttemptUtc"] = lastQuotaAttemptUtc,
                    ["lastQuotaAttemptError"] = usageErrorDetail,
                    ["lastSuccessfulQuotaReadUtc"] = lastSuccessfulQuotaReadUtc,
                    ["quotaPath"] = quotaReadPath,
                    ["snapshotAgeMinutes"] = snapshotAgeMinutes,
                },
                new Dictionary<string, object?>
                {
                    ["secondaryCredentialPath"] = sanitizedSecondaryCredentialFilePath,
                    ["credentialPathNote"] = sanitizedCredentialPathNote,
                    ["claudeCliPath"] = sanitizedClaudeCliExecutablePath,
                    ["claudeCliVersion"] = claudeCliVersion,
                    ["claudeCliSource"] = claudeCliSource,
                    ["claudeCliCandidateCount"] = claudeCliCandidateCount,
                    ["claudeCliDiscoveryState"] = new AiServiceDiagnosticSafeCategory(cliDiscoveryState),
                    ["claudeCliAvailable"] = cliAvailable,
                    ["claudeCliSourceCategory"] = new AiServiceDiagnosticSafeCategory(cliSourceCategory),
                    ["claudeCliDiscoveryCandidateCount"] = cliDiscoveryCandidateCount,
                    ["claudeCliVersionPresent"] = cliVersionPresent,
                    ["claudeCliDiscoveryAgeBucket"] = new AiServiceDiagnosticSafeCategory(cliDiscoveryAgeBucket),
                    ["activePercentSource"] = activePercentSource,
                    ["billingStatus"] = billingStatusConfirmation,
                    ["providerAccessStatus"] = providerAccessStatus,
                    ["providerAccessConfirmed"] = providerAccessConfirmed,
                    ["recoveryStatus"] = recoveryStatus,
                    ["recoveryMethodSequence"] = new AiServiceDiagnosticSafeCategory(recoveryMethodSequence),
                    ["directRefreshOutcome"] = new AiServiceDiagnosticSafeCategory(directRefreshOutcome),
                    ["cliBrowserlessOutcome"] = new AiServiceDiagnosticSafeCategory(cliBrowserlessOutcome),
                    ["cliFallbackSkipped"] = cliFallbackSkipped,
                    ["cliFallbackSkipReason"] = new AiServiceDiagnosticSafeCategory(cliFallbackSkipReason),
                    ["recoverySameBoundaryBlockActive"] = recoverySameBoundaryBlockActive,
                    ["recoveryCooldownActive"] = recoveryCooldownActive,
                    ["storedRecoveryResultAgeBucket"] = new AiServiceDiagnosticSafeCategory(storedRecoveryResultAgeBucket),
                    ["signInButtonVisible"] = signInButtonVisible,
                    ["signInButtonEnabled"] = signInButtonEnabled,
                    ["signInButtonReason"] = new AiServiceDiagnosticSafeCategory(signInButtonReason),
                    ["refreshButtonVisible"] = refreshButtonVisible,
                    ["refreshButtonEnabled"] = refreshButtonEnabled,
                    ["refreshButtonReason"] = new AiServiceDiagnosticSafeCategory(refreshButtonReason),
                    ["visibleActionState"] = new AiServiceDiagnosticSafeCategory(visibleActionState),
                    ["providerEvidenceSource"] = providerEvidenceSource,
                    ["providerEvidence"] = providerEvidenceSummary,
                    ["usageError"] = usageErrorDetail,
                    ["usageLocalFailure"] = usageLocalFailure,
                    ["usageProviderFailure"] = usageProviderFailure,
                    ["backoffUntilUtc"] = backoffUntilUtc,
                    ["retainedSnapshot"] = retainedSnapshotSummary,
                }),
            ["credentialFile"] = new JsonObject
            {
                ["path"] = sanitizedCredentialFilePath,
                ["lastWriteUtc"] = credentialFileLastWriteUtc?.ToString("o", CultureInfo.InvariantCulture),
                ["secondaryPath"] = sanitizedSecondaryCredentialFilePath,
                ["pathNote"] = sanitizedCredentialPathNote,
                ["parseResult"] = credentialParseResult,
                ["source"] = sanitizedCredentialSource,
                ["health"] = credentialHealth,
                ["localStatus"] = localCredentialStatus,
                ["oauthExpiresAtUtc"] = oauthExpiresAtUtc?.ToString("o", CultureInfo.InvariantCulture),
                ["oauthFresh"] = oauthFresh,
                ["refreshPresent"] = refreshTokenPresent,
                ["refreshUsability"] = refreshUsability,
                ["scopeUserProfile"] = scopeStatus,
            },
            ["claudeCli"] = new JsonObject
            {
                ["path"] = sanitizedClaudeCliExecutablePath,
                ["version"] = claudeCliVersion,
                ["source"] = claudeCliSource,
                ["candidateCount"] = claudeCliCandidateCount is not null ? (JsonNode?)claudeCliCandidateCount : null,
                ["discoveryState"] = cliDiscoveryState,
                ["available"] = cliAvailable is not null ? (JsonNode?)cliAvailable : null,
                ["sourceCategory"] = cliSourceCategory,
                ["discoveryCandidateCount"] = cliDiscoveryCandidateCount is not null ? (JsonNode?)cliDiscoveryCandidateCount : null,
                ["versionPresent"] = cliVersionPresent is not null ? (JsonNode?)cliVersionPresent : null,
                ["discoveryAgeBucket"] = cliDiscoveryAgeBucket,
            },
            ["usage"] = new JsonObject
            {
                ["planTier"] = planTierDisplay,
                ["currentOperation"] = currentOperation,
                ["accountDataCheckUtc"] = accountDataCheckUtc?.ToString("o", CultureInfo.InvariantCulture),
                ["lastQuotaAttemptUtc"] = lastQuotaAttemptUtc?.ToString("o", CultureInfo.InvariantCulture),
                ["lastSuccessfulQuotaReadUtc"] = lastSuccessfulQuotaReadUtc?.ToString("o", CultureInfo.InvariantCulture),
                ["lastCallUtc"] = lastQuotaAttemptUtc?.ToString("o", CultureInfo.InvariantCulture),
                ["lastSuccessfulPollUtc"] = lastSuccessfulQuotaReadUtc?.ToString("o", CultureInfo.InvariantCulture),
                ["quotaPath"] = quotaReadPath,
                ["activePercentSource"] = activePercentSource,
                ["billingStatus"] = billingStatusConfirmation,
                ["providerAccessStatus"] = providerAccessStatus,
                ["providerAccessConfirmed"] = providerAccessConfirmed,
                ["recoveryStatus"] = recoveryStatus,
                ["recoveryMethodSequence"] = recoveryMethodSequence,
                ["directRefreshOutcome"] = directRefreshOutcome,
                ["cliBrowserlessOutcome"] = cliBrowserlessOutcome,
                ["cliFallbackSkipped"] = cliFallbackSkipped is not null ? (JsonNode?)cliFallbackSkipped : null,
                ["cliFallbackSkipReason"] = cliFallbackSkipReason,
                ["recoverySameBoundaryBlockActive"] = recoverySameBoundaryBlockActive is not null ? (JsonNode?)recoverySameBoundaryBlockActive : null,
                ["recoveryCooldownActive"] = recoveryCooldownActive is not null ? (JsonNode?)recoveryCooldownActive : null,
                ["storedRecoveryResultAgeBucket"] = storedRecoveryResultAgeBucket,
                ["providerEvidenceSource"] = providerEvidenceSource,
                ["error"] = usageErrorDetail,
                ["localFailure"] = usageLocalFailure,
                ["providerFailure"] = usageProviderFailure,
                ["snapshotAgeMinutes"] = snapshotAgeMinutes is not null ? (JsonNode?)snapshotAgeMinutes : null,
                ["backoffUntilUtc"] = backoffUntilUtc?.ToString("o", CultureInfo.InvariantCulture),
                ["retainedSnapshot"] = retainedSnapshotSummary,
            },
            ["desktopMetadata"] = new JsonObject
            {
                ["lastWriteUtc"] = desktopMetadataLastWriteUtc?.ToString("o", CultureInfo.InvariantCulture),
                ["accountPresent"] = desktopMetadataAccountPresent is not null ? (JsonNode?)desktopMetadataAccountPresent : null,
                ["status"] = desktopMetadataStatus,
                ["usage"] = desktopMetadataStatus is null ? null : "diagnostic only",
            },
            ["recovery"] = new JsonObject
            {
                ["methodSequence"] = recoveryMethodSequence,
                ["directRefreshOutcome"] = directRefreshOutcome,
                ["cliBrowserlessOutcome"] = cliBrowserlessOutcome,
                ["cliFallbackSkipped"] = cliFallbackSkipped is not null ? (JsonNode?)cliFallbackSkipped : null,
                ["cliFallbackSkipReason"] = cliFallbackSkipReason,
                ["sameBoundaryBlockActive"] = recoverySameBoundaryBlockActive is not null ? (JsonNode?)recoverySameBoundaryBlockActive : null,
                ["cooldownActive"] = recoveryCooldownActive is not null ? (JsonNode?)recoveryCooldownActive : null,
                ["storedResultAgeBucket"] = storedRecoveryResultAgeBucket,
            },
            ["settingsActions"] = new JsonObject
            {
                ["signInButtonVisible"] = signInButtonVisible is not null ? (JsonNode?)signInButtonVisible : null,
                ["signInButtonEnabled"] = signInButtonEnabled is not null ? (JsonNode?)signInButtonEnabled : null,
                ["signInButtonReason"] = signInButtonReason,
                ["refreshButtonVisible"] = refreshButtonVisible is not null ? (JsonNode?)refreshButtonVisible : null,
                ["refreshButtonEnabled"] = refreshButtonEnabled is not null ? (JsonNode?)refreshButtonEnabled : null,
                ["refreshButtonReason"] = refreshButtonReason,
                ["visibleActionState"] = visibleActionState,
            },
        };

        // The evidence section is added only when evidence exists, so the key is absent rather
        // than null otherwise.
        if (providerEvidence is not null)
        {
            root["providerEvidence"] = BuildProviderEvidenceJson(providerEvidence);
        }

        // Serialized indented so the text reads well when copied.
        return root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// Evidence JSON always has source, classifier result and safe fields; HTTP status, CLI exit
    /// code and body metadata are added only when present.
    /// </summary>
    private static JsonObject BuildProviderEvidenceJson(ClaudeProviderFailureEvidence providerEvidence)
    {
        var evidence = new JsonObject
        {
            ["source"] = providerEvidence.SourceLabel,
            ["classifierResult"] = providerEvidence.ClassifierResult,
            ["safeFields"] = BuildProviderEvidenceSafeFieldsJson(providerEvidence),
        };

        if (providerEvidence.HttpStatusCode.HasValue)
        {
            evidence["httpStatus"] = providerEvidence.HttpStatusCode.Value;
        }

        if (providerEvidence.CliExitCode.HasValue)
        {
            evidence["cliExitCode"] = providerEvidence.CliExitCode.Value;
        }

        if (providerEvidence.ResponseBodyMetadata is { } body)
        {
            AddProviderEvidenceBodyMetadataJson(evidence, body);
        }

        return evidence;
    }

    /// <summary>
    /// Each field's name and value are redacted individually; the array is empty when the evidence
    /// has no safe fields.
    /// </summary>
    private static JsonArray BuildProviderEvidenceSafeFieldsJson(ClaudeProviderFailureEvidence providerEvidence)
    {
        var safeFields = new JsonArray();
        foreach (var field in providerEvidence.SafeFields)
        {
            safeFields.Add(new JsonObject
            {
                ["name"] = AiServiceDiagnosticPresentation.RedactSensitiveValue(field.Name),
                ["value"] = AiServiceDiagnosticPresentation.RedactSensitiveValue(field.Value),
            });
        }

        return safeFields;
    }

    /// <summary>
    /// Body metadata is copied as is, while each JSON field shape is redacted and dropped when
    /// redaction returns null; the shapes array is always written, possibly empty.
    /// </summary>
    private static void AddProviderEvidenceBodyMetadataJson(
        JsonObject evidence,
        ClaudeProviderResponseBodyMetadata body)
    {
        evidence["bodyPresent"] = body.BodyPresent;
        evidence["bodyLengthBucket"] = body.BodyLengthBucket;
        evidence["contentType"] = body.ContentType;
        evidence["jsonParseStatus"] = body.JsonParseStatus;

        var fieldShapes = new JsonArray();
        foreach (var shape in body.JsonFieldShapes)
        {
            var shapeText = AiServiceDiagnosticPresentation.RedactSensitiveValue(shape);
            if (shapeText != null)
            {
                fieldShapes.Add(shapeText);
            }
        }

        evidence["jsonFieldShapes"] = fieldShapes;
    }

    /// <summary>
    /// Bundles everything one recovery outcome contributes, so CreateBrowserlessRecoveryStatus can
    /// build suppressed and outcome-based presentations the same way.
    /// </summary>
    private readonly record struct BrowserlessRecoveryPresentationInfo(
        string StatusLead,
        string HintText,
        string DiagnosticRecoveryStatus,
        AiRefreshCredentialState CredentialState,
        AiRefreshUsageState UsageState,
        AiRefreshRecommendedAction RecommendedAction,
        CredentialHealthKind CredentialHealth);
}
