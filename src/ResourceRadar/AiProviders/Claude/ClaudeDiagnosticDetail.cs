namespace ResourceRadar.AiProviders.Claude;

internal readonly record struct ClaudeDiagnosticContext
{
    public DateTime? CredentialFileLastWriteUtc { get; init; }
    public DateTime? AccountDataCheckUtc { get; init; }
    public DateTime? LastQuotaAttemptUtc { get; init; }
    public string? CurrentOperation { get; init; }
    public string? QuotaReadPath { get; init; }
    public string? RecoveryStatus { get; init; }
    public ClaudeRecoveryDiagnostics? RecoveryDiagnostics { get; init; }
    public ClaudeCliDiscoveryDiagnostics? CliDiscoveryDiagnostics { get; init; }
    public ClaudeSettingsActionDiagnostics? SettingsActionDiagnostics { get; init; }
    public ClaudeProviderFailureEvidence ProviderEvidence { get; init; }
    public DateTime? DesktopMetadataLastWriteUtc { get; init; }
    public bool? DesktopMetadataAccountPresent { get; init; }
}

/// <summary>
/// Presentation state for the Claude service diagnostic card.
/// </summary>
internal sealed class ClaudeDiagnosticDetail
{
    /// <summary>Stable identity of the credential storage location without exposing local paths.</summary>
    public string CredentialFilePath { get; init; } = "N/A";
    public DateTime? CredentialFileLastWriteUtc { get; init; }

    /// <summary>Populated only when a second legacy credential source is meaningful; primary identity uses CredentialFilePath.</summary>
    public string? SecondaryCredentialFilePath { get; init; }
    public string? CredentialPathNote { get; init; }

    /// <summary>Executable path of the discovered Claude CLI, shown in the diagnostic summary so a
    /// local process-launch failure is identifiable.</summary>
    public string? ClaudeCliExecutablePath { get; init; }

    /// <summary>Discovered CLI version string (safe to log). Null when discovery did not complete cleanly.</summary>
    public string? ClaudeCliVersion { get; init; }

    /// <summary>Non-sensitive textual source after known current user-private roots are anonymized; never a raw process command line.</summary>
    public string? ClaudeCliSource { get; init; }

    /// <summary>Candidate count from the discovery pass. Null when discovery did not complete cleanly.</summary>
    public int? ClaudeCliCandidateCount { get; init; }
    public string CredentialParseResult { get; init; } = "Not checked";
    public string CredentialSource { get; init; } = "None";
    public string CredentialHealth { get; init; } = "None";

    /// <summary>Local OAuth token-shape safety verdict (usable local OAuth credential / OAuth token appears expired / expiry cannot be
    /// evaluated / not a supported OAuth session). It says nothing about Claude
    /// subscription entitlement, billing or account access.</summary>
    public string LocalCredentialStatus { get; init; } = "None";
    public DateTime? OAuthExpiresAtUtc { get; init; }
    public string OAuthFresh { get; init; } = "N/A";
    public string RefreshTokenPresent { get; init; } = "no";

    /// <summary>Whether the stored OAuth token shape provides a usable refresh path.</summary>
    public string RefreshUsability { get; init; } = "not available";
    public string ScopeStatus { get; init; } = "N/A";

    /// <summary>Read-only subscription-derived plan context from known credential metadata. Shows N/A when uncertain.</summary>
    public string PlanTierDisplay { get; init; } = "N/A";
    public DateTime? AccountDataCheckUtc { get; init; }
    public DateTime? LastQuotaAttemptUtc { get; init; }
    public DateTime? LastSuccessfulQuotaReadUtc { get; init; }
    public string? CurrentOperation { get; init; }
    public string? QuotaReadPath { get; init; }

    /// <summary>Same-boundary candidate recovery status (safe category only). One of: not needed; tried, still failing;
    /// tried, availability changed; skipped, disabled; skipped, requires identity changed;
    /// skipped, requires new boundary; skipped, cooldown active; skipped, local block active;
    /// no usable candidate; app updated during recovery; completed, relaunch required; unknown.</summary>
    public string? RecoveryStatus { get; init; }

    /// <summary>Ordered automatic recovery method diagnostics (safe categories only, never tokens/secrets): one
    /// of direct refresh then CLI browserless validation / direct refresh only / CLI browserless
    /// validation only / not attempted.</summary>
    public string? RecoveryMethodSequence { get; init; }

    /// <summary>Optional direct refresh outcome diagnostics (safe category only, never tokens/secrets): direct refresh
    /// succeeded / failed / skipped with a fixed safe reason, or not attempted (settings disabled).</summary>
    public string? DirectRefreshOutcome { get; init; }

    /// <summary>Optional CLI browserless validation outcome diagnostics (safe category only, never tokens/secrets): CLI browserless
    /// validation succeeded / failed / skipped with a fixed safe reason, or not attempted.</summary>
    public string? CliBrowserlessOutcome { get; init; }

    /// <summary>Whether the optional CLI browserless validation fallback was skipped because
    /// automatic CLI validation is disabled in settings. When true, <see cref="CliFallbackSkipReason"/>
    /// carries a safe reason category. Null when unknown.</summary>
    public bool? CliFallbackSkipped { get; init; }

    /// <summary>Fixed non-sensitive reason CLI browserless validation was skipped (e.g. "automatic CLI validation disabled").
    /// Null when fallback was not skipped or the reason is unknown.</summary>
    public string? CliFallbackSkipReason { get; init; }

    /// <summary>Whether the latest sanitized same-boundary automatic recovery was blocked by a
    /// provider access result the client must not retry yet (provider 403 / rate limit / invalid
    /// grant) under the same credential state. Null when the per-service recovery state is unknown.</summary>
    public bool? RecoverySameBoundaryBlockActive { get; init; }

    /// <summary>Whether a bounded hidden snapshot-driven automatic recovery cooldown is active for the
    /// same credential state. Null when the per-service recovery state is unknown.</summary>
    public bool? RecoveryCooldownActive { get; init; }

    /// <summary>Small bucket (less-than-one-minute / minute / one-hour / multi-hour / day / unknown) label for how
    /// old the latest sanitized same-boundary automatic recovery result is. Null when unknown.</summary>
    public string? StoredRecoveryResultAgeBucket { get; init; }
    public string ActivePercentSource { get; init; } = "none";

    /// <summary>Provider billing confirmation (status/category only, never tokens/secrets/exact usage numbers): one of confirmed
    /// billed with credits, not billed until credits are used, needs credit purchase, or no
    /// billing provider response yet. Null when no provider response has been observed yet.</summary>
    public string? BillingStatusConfirmation { get; init; }
    public string ProviderAccessStatus { get; init; } = "no provider access evidence";
    public string ProviderAccessConfirmed { get; init; } = "no";

    /// <summary>Standalone Claude Desktop CLI discovery state (safe category only, never file contents, command lines,
    /// install paths, tokens, or secrets): one of present, present with version error, missing, parse failed, or unknown.</summary>
    public string? ClaudeCliDiscoveryState { get; init; }

    /// <summary>Whether Claude Desktop's CLI appears available based on standalone discovery.
    /// Null when discovery has not yet completed or state is unknown.</summary>
    public bool? ClaudeCliAvailable { get; init; }

    /// <summary>Safe non-sensitive category describing where Claude Desktop's CLI was found (e.g. direct path, PATH entry).
    /// Null when unknown. Never a full path, command line, or file contents.</summary>
    public string? ClaudeCliSourceCategory { get; init; }

    /// <summary>Number of candidate paths examined during Claude Desktop's CLI discovery. Null when unknown.</summary>
    public int? ClaudeCliDiscoveryCandidateCount { get; init; }

    /// <summary>Safe indicator of whether Claude Desktop CLI discovery produced a version string
    /// (e.g. a CLI was located). Null when unknown.</summary>
    public bool? ClaudeCliVersionPresent { get; init; }

    /// <summary>Small bucket label describing how recently Claude Desktop's CLI discovery completed
    /// (e.g. seconds, minutes, hours, older). Null when unknown. Never a precise timestamp or sensitive value.</summary>
    public string? ClaudeCliDiscoveryAgeBucket { get; init; }

    /// <summary>Whether the Claude Settings diagnostics "Sign in" action should be visible. Null when the last
    /// successful button decision is unknown.</summary>
    public bool? SignInButtonVisible { get; init; }

    /// <summary>Whether the "Sign in" action is currently usable. Null when unknown.</summary>
    public bool? SignInButtonEnabled { get; init; }

    /// <summary>Fixed safe diagnostic category explaining why the "Sign in" action is visible,
    /// hidden, or disabled (e.g. not supported for this source, already signed in, or unavailable). Null when unknown.</summary>
    public string? SignInButtonReason { get; init; }

    /// <summary>Whether the Claude Settings diagnostics "Refresh" action should be visible. Null when the last
    /// successful button decision is unknown.</summary>
    public bool? RefreshButtonVisible { get; init; }

    /// <summary>Whether the Claude "Refresh" action is currently usable. Null when unknown.</summary>
    public bool? RefreshButtonEnabled { get; init; }

    /// <summary>Fixed safe diagnostic category explaining why the "Refresh" action is visible,
    /// hidden, or disabled. Null when unknown.</summary>
    public string? RefreshButtonReason { get; init; }

    /// <summary>Fixed non-sensitive category summarizing the visible Claude action state
    /// (e.g. available, setup action, waiting on provider, or cannot be confirmed). Null when unknown.</summary>
    public string? VisibleActionState { get; init; }

    /// <summary>Timestamp of the most recent quota usage API call, for the Claude Settings diagnostics.
    /// Null when no call has been made yet.</summary>
    public DateTime? LastUsageCallUtc { get; init; }

    /// <summary>Timestamp of the most recent successful automatic poll. Null when no
    /// automatic poll has succeeded yet.</summary>
    public DateTime? LastSuccessfulPollUtc { get; init; }

    /// <summary>Last quota usage error details, safe for diagnostics. Null when no error has occurred.</summary>
    public string? UsageErrorDetail { get; init; }

    /// <summary>Provider access evidence source category. Never contains raw response bodies, tokens, cookies, or user identifiers.</summary>
    public string? ProviderEvidenceSource { get; init; }

    /// <summary>Provider access evidence summary. Never contains raw response bodies, tokens, cookies, or user identifiers.</summary>
    public string? ProviderEvidenceSummary { get; init; }

    /// <summary>Local failure or attention context.</summary>
    public string? UsageLocalFailure { get; init; }

    /// <summary>Provider access/remote failure evidence. Provider messages are sanitized and do not expose tokens, cookies, or response bodies.</summary>
    public string? UsageProviderFailure { get; init; }

    /// <summary>Age of a retained last-known-good snapshot in minutes. Null when no snapshot is retained for display.</summary>
    public int? SnapshotAgeMinutes { get; init; }

    /// <summary>For 429 errors, when the backoff expires. Null for non-429 errors or when expiration is unknown.</summary>
    public DateTime? BackoffUntilUtc { get; init; }

    /// <summary>Summary of the retained last-known-good snapshot. Null when none is retained.</summary>
    public string? RetainedSnapshotSummary { get; init; }

    /// <summary>The Claude desktop metadata file's last-modified timestamp, for the Claude Settings diagnostics. Null when the metadata file does not exist.</summary>
    public DateTime? DesktopMetadataLastWriteUtc { get; init; }

    /// <summary>Whether the desktop metadata file contains a stable account identity (present /
    /// missing / unavailable) for diagnostics.</summary>
    public string? DesktopMetadataAccountPresent { get; init; }

    public string? DesktopMetadataStatus { get; init; }

    public ClaudeProviderFailureEvidence? ProviderEvidence { get; init; }

    /// <summary>Copyable diagnostic summary, already formatted safe (no tokens, cookies, or raw response bodies).</summary>
    public string CopyableJson { get; set; } = "{}";

    /// <summary>Display text for the expanded Claude Settings diagnostics disclosure, grouped into
    /// credential, account, activity and recovery rows. Small diagnostic categories are shown through
    /// their safe category display.</summary>
    public string? FormatDisplayText() =>
        AiServiceDiagnosticPresentation.FormatDisplayText(
            new AiServiceDiagnosticRow[]
            {
                AiServiceDiagnosticRow.Text("path", CredentialFilePath),
                AiServiceDiagnosticRow.TimestampUtc("last modified", CredentialFileLastWriteUtc),
                AiServiceDiagnosticRow.Text("secondary file", SecondaryCredentialFilePath),
                AiServiceDiagnosticRow.Text("credential note", CredentialPathNote),
                AiServiceDiagnosticRow.Text("claude cli path", ClaudeCliExecutablePath),
                AiServiceDiagnosticRow.Text("claude cli version", ClaudeCliVersion),
                AiServiceDiagnosticRow.Text("claude cli source", ClaudeCliSource),
                AiServiceDiagnosticRow.Text("claude cli candidates", ClaudeCliCandidateCount?.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                AiServiceDiagnosticRow.SafeCategory("claude cli discovery state", ClaudeCliDiscoveryState),
                AiServiceDiagnosticRow.Text("claude cli available", FormatDiagnosticBool(ClaudeCliAvailable)),
                AiServiceDiagnosticRow.SafeCategory("claude cli source category", ClaudeCliSourceCategory),
                AiServiceDiagnosticRow.Text("claude cli discovery candidates", ClaudeCliDiscoveryCandidateCount?.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                AiServiceDiagnosticRow.Text("claude cli version present", FormatDiagnosticBool(ClaudeCliVersionPresent)),
                AiServiceDiagnosticRow.SafeCategory("claude cli discovery age", ClaudeCliDiscoveryAgeBucket),
                AiServiceDiagnosticRow.Text("parse result", CredentialParseResult),
                AiServiceDiagnosticRow.Text("source", CredentialSource),
                AiServiceDiagnosticRow.Text("health", CredentialHealth),
                AiServiceDiagnosticRow.Text("local status", LocalCredentialStatus),
                AiServiceDiagnosticRow.TimestampUtc("oauth expires", OAuthExpiresAtUtc),
                AiServiceDiagnosticRow.Text("oauth fresh", OAuthFresh),
                AiServiceDiagnosticRow.Text("refresh token", RefreshTokenPresent),
                AiServiceDiagnosticRow.Text("refresh usability", RefreshUsability),
                AiServiceDiagnosticRow.Text("scope", ScopeStatus),
            },
            new AiServiceDiagnosticRow[]
            {
                AiServiceDiagnosticRow.Text("plan", PlanTierDisplay),
                AiServiceDiagnosticRow.TimestampUtc("desktop metadata modified", DesktopMetadataLastWriteUtc),
                AiServiceDiagnosticRow.Text("desktop metadata", DesktopMetadataAccountPresent),
            },
            new AiServiceDiagnosticRow[]
            {
                AiServiceDiagnosticRow.Text("current operation", CurrentOperation),
                AiServiceDiagnosticRow.TimestampUtc("account data check", AccountDataCheckUtc),
                AiServiceDiagnosticRow.TimestampUtc("last quota attempt", LastQuotaAttemptUtc),
                AiServiceDiagnosticRow.TimestampUtc("last successful quota read", LastSuccessfulQuotaReadUtc),
                AiServiceDiagnosticRow.Text("quota path", QuotaReadPath),
                AiServiceDiagnosticRow.Text("snapshot age", SnapshotAgeMinutes.HasValue ? SnapshotAgeMinutes.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) + " min" : null),
            },
            new AiServiceDiagnosticRow[]
            {
                AiServiceDiagnosticRow.Text("recovery status", RecoveryStatus),
                AiServiceDiagnosticRow.SafeCategory("recovery method sequence", RecoveryMethodSequence),
                AiServiceDiagnosticRow.SafeCategory("direct refresh outcome", DirectRefreshOutcome),
                AiServiceDiagnosticRow.SafeCategory("cli browserless outcome", CliBrowserlessOutcome),
                AiServiceDiagnosticRow.Text("cli fallback skipped", FormatDiagnosticBool(CliFallbackSkipped)),
                AiServiceDiagnosticRow.SafeCategory("cli fallback skip reason", CliFallbackSkipReason),
                AiServiceDiagnosticRow.Text("recovery same boundary block", FormatDiagnosticBool(RecoverySameBoundaryBlockActive)),
                AiServiceDiagnosticRow.Text("recovery cooldown active", FormatDiagnosticBool(RecoveryCooldownActive)),
                AiServiceDiagnosticRow.SafeCategory("stored recovery result age", StoredRecoveryResultAgeBucket),
                AiServiceDiagnosticRow.Text("sign-in button visible", FormatDiagnosticBool(SignInButtonVisible)),
                AiServiceDiagnosticRow.Text("sign-in button enabled", FormatDiagnosticBool(SignInButtonEnabled)),
                AiServiceDiagnosticRow.SafeCategory("sign-in button reason", SignInButtonReason),
                AiServiceDiagnosticRow.Text("refresh button visible", FormatDiagnosticBool(RefreshButtonVisible)),
                AiServiceDiagnosticRow.Text("refresh button enabled", FormatDiagnosticBool(RefreshButtonEnabled)),
                AiServiceDiagnosticRow.SafeCategory("refresh button reason", RefreshButtonReason),
                AiServiceDiagnosticRow.SafeCategory("visible action state", VisibleActionState),
                AiServiceDiagnosticRow.Text("percent source", ActivePercentSource),
                AiServiceDiagnosticRow.Text("billing status", BillingStatusConfirmation),
                AiServiceDiagnosticRow.Text("access status", ProviderAccessStatus),
                AiServiceDiagnosticRow.Text("access confirmed", ProviderAccessConfirmed),
                AiServiceDiagnosticRow.Text("evidence source", ProviderEvidenceSource),
                AiServiceDiagnosticRow.Text("provider evidence", ProviderEvidenceSummary),
                AiServiceDiagnosticRow.Text("usage error", UsageErrorDetail),
                AiServiceDiagnosticRow.Text("local failure", UsageLocalFailure),
                AiServiceDiagnosticRow.Text("provider failure", UsageProviderFailure),
                AiServiceDiagnosticRow.TimestampUtc("backoff until", BackoffUntilUtc),
                AiServiceDiagnosticRow.Text("retained", RetainedSnapshotSummary),
            });

    private static string? FormatDiagnosticBool(bool? value) =>
        value?.ToString(System.Globalization.CultureInfo.InvariantCulture).ToLowerInvariant();
}

internal static class ClaudeServiceSnapshotSelection
{
    public static bool CanUseSnapshot(ClaudeUsageSnapshot snapshot, DateTime? lastSuccessfulSnapshotUtc, bool hasKnownCredential)
    {
        if (hasKnownCredential
            && snapshot.ErrorKind == ClaudeUsageErrorKind.RequestFailed
            && string.Equals(snapshot.ErrorMessage, "No token", StringComparison.Ordinal))
            return false;
        return ClaudeRefreshPresentationBuilder.CanDisplaySnapshot(snapshot, lastSuccessfulSnapshotUtc)
            || snapshot.ErrorKind != ClaudeUsageErrorKind.None;
    }
}
