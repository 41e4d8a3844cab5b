/*
 * Turns Claude credential status, usage snapshot, refresh presentation, diagnostic detail and
 * provider failure evidence into a flat diagnostics report. Project resolves every value into a
 * ClaudeDiagnosticsProjection, and ProjectSnapshot passes that to BuildFields, which formats each
 * value as text inside a single "External Service Checks" section. A shared gate,
 * CanAssociateQuotaWithCurrentCredential, decides whether quota values (windows, usage source,
 * read path, attempt times, snapshot age) are reported or blanked; many resolvers call it again on
 * the same inputs. Credential file paths, CLI path, account email and organization ID are only
 * counted into the redaction summary, not emitted as fields. Missing values fall back to fixed
 * placeholders such as "Unavailable", "unknown" or "none".
 */
using System.Globalization;
using ResourceRadar.AiProviders;
using ResourceRadar.AiProviders.Claude;
using ResourceRadar.Security;

namespace ResourceRadar.Diagnostics;

internal sealed class ClaudeDiagnosticsReportProjector
{
    /// <summary>
    /// Lowercase placeholder for values nobody reported. It is distinct from the capitalised
    /// "Unknown" literal that some credential fields use, so both spellings can appear in one
    /// report.
    /// </summary>
    private const string Unknown = "unknown";
    /// <summary>
    /// Placeholder returned by SafeOptional and the Format helpers. ResolveCredentialSource
    /// compares against it to detect that no source text was given.
    /// </summary>
    private const string Unavailable = "Unavailable";

    /// <summary>
    /// Project runs first, so a null input throws ArgumentNullException there before GeneratedAtUtc
    /// is read. The whole projection becomes one report section, and its redaction summary is
    /// copied up to the snapshot.
    /// </summary>
    public DiagnosticsReportSnapshot ProjectSnapshot(ClaudeDiagnosticsProjectionInput input)
    {
        ClaudeDiagnosticsProjection projection = Project(input);
        return new DiagnosticsReportSnapshot
        {
            GeneratedAt = input.GeneratedAtUtc,
            Sections = [new DiagnosticsReportSection("External Service Checks", BuildFields(projection))],
            RedactionSummary = projection.RedactionSummary,
        };
    }

    public ClaudeDiagnosticsProjection Project(ClaudeDiagnosticsProjectionInput input)
    {
        // Every other input member may be null; only the input object itself is required.
        ArgumentNullException.ThrowIfNull(input);

        ClaudeDiagnosticDetail? detail = input.DiagnosticDetail;
        ClaudeCredentialStatus? status = input.CredentialStatus;
        // A missing snapshot becomes the default struct: not available, zero utilization and no
        // reset times. With those values neither window check passes, so no quota windows are
        // reported.
        ClaudeUsageSnapshot snapshot = input.UsageSnapshot ?? default;
        ClaudeRefreshPresentation? presentation = input.Presentation;
        ClaudeProviderFailureEvidence? providerEvidence = input.ProviderEvidence;

        // Computed once here and reused for provenance, last attempt time and snapshot age. Other
        // helpers below recompute the same gate from the same three inputs.
        bool canAssociateQuotaWithCurrentCredential = CanAssociateQuotaWithCurrentCredential(status, snapshot, detail);
        var windows = new List<ClaudeDiagnosticsQuotaWindow>();
        // Fills the list in place. It stays empty when the gate above fails or the snapshot has no
        // window evidence.
        AddQuotaWindows(windows, status, snapshot, detail);

        var unavailableReasons = new List<string>();
        // Reasons accumulate in a fixed order and may be several. BuildFields joins them with
        // commas.
        AddUnavailableReasons(unavailableReasons, status, snapshot, detail);

        // A disabled provider is never connected. When a refresh presentation exists, its builder
        // decides; otherwise the snapshot must be available and the detail health must equal
        // "Healthy" ignoring case. Example: enabled, no presentation, snapshot available, health
        // "healthy" gives true; the same with health missing gives false.
        bool connected = input.Enabled && (presentation.HasValue
            ? ClaudeRefreshPresentationBuilder.HasConnectedSettingsPresentation(presentation.Value)
            : snapshot.IsAvailable && IsHealthy(detail?.CredentialHealth));

        // Fallback order per field: CliAvailable prefers the detail value over the status flag;
        // CliCandidateCount prefers the discovery count over the plain candidate count;
        // RefreshTokenAvailable prefers the status flag and only then parses the detail text.
        // LastQuotaAttemptUtc and SnapshotAgeMinutes are nulled when quota cannot be tied to the
        // current credential. The redaction summary always marks credentials and tokens as not
        // collected.
        return new ClaudeDiagnosticsProjection(
            Enabled: input.Enabled,
            PresentationState: ResolvePresentationState(presentation, status, snapshot, detail),
            Connected: connected,
            AuthResult: ResolveAuthResult(presentation, status, detail, connected),
            StatusMessage: ResolveStatusMessage(input.SafeStatusMessage, presentation, status, snapshot, detail),
            RecoveryMethodSequence: SafeText(detail?.RecoveryMethodSequence, "none"),
            DirectRefreshOutcome: SafeText(detail?.DirectRefreshOutcome, "notAttempted"),
            CliBrowserlessOutcome: SafeText(detail?.CliBrowserlessOutcome, "notAttempted"),
            CliFallbackSkipped: detail?.CliFallbackSkipped,
            CliFallbackSkipReason: SafeText(detail?.CliFallbackSkipReason, "none"),
            RecoverySameBoundaryBlockActive: detail?.RecoverySameBoundaryBlockActive,
            RecoveryCooldownActive: detail?.RecoveryCooldownActive,
            StoredRecoveryResultAgeBucket: SafeOptional(detail?.StoredRecoveryResultAgeBucket),
            CliDiscoveryState: SafeText(detail?.ClaudeCliDiscoveryState, Unknown),
            CliAvailable: detail?.ClaudeCliAvailable
                ?? (status.HasValue ? status.Value.IsClaudeCliAvailable : null),
            CliSourceCategory: SafeText(detail?.ClaudeCliSourceCategory, "unavailable"),
            CliCandidateCount: detail?.ClaudeCliDiscoveryCandidateCount ?? detail?.ClaudeCliCandidateCount,
            CliVersionPresent: detail?.ClaudeCliVersionPresent,
            CliDiscoveryAgeBucket: SafeText(detail?.ClaudeCliDiscoveryAgeBucket, Unknown),
            SignInButtonVisible: detail?.SignInButtonVisible,
            SignInButtonEnabled: detail?.SignInButtonEnabled,
            SignInButtonReason: SafeText(detail?.SignInButtonReason, Unknown),
            RefreshButtonVisible: detail?.RefreshButtonVisible,
            RefreshButtonEnabled: detail?.RefreshButtonEnabled,
            RefreshButtonReason: SafeText(detail?.RefreshButtonReason, Unknown),
            VisibleActionState: SafeText(detail?.VisibleActionState, Unknown),
            CredentialSourceCategory: ResolveCredentialSource(status, detail),
            CredentialStatusKind: status?.Kind.ToString() ?? "Unknown",
            CredentialHealth: SafeText(detail?.CredentialHealth, "Unknown"),
            CredentialFileExists: status?.HasClaudeCredentialsFile,
            CredentialParseStatus: SafeText(detail?.CredentialParseResult, "Unknown"),
            CredentialExpiryKnown: detail?.OAuthExpiresAtUtc.HasValue,
            CredentialExpiresAtUtc: detail?.OAuthExpiresAtUtc,
            RefreshTokenAvailable: status?.HasRefreshToken ?? ParseYesNo(detail?.RefreshTokenPresent),
            ScopeStatus: SafeText(detail?.ScopeStatus, Unknown),
            AccountIdentityPresent: ResolveAccountIdentityPresent(status, detail),
            PlanTierDisplay: SafeOptional(detail?.PlanTierDisplay),
            UsageSource: ResolveUsageSource(status, detail, snapshot),
            QuotaReadPath: ResolveQuotaReadPath(status, detail, snapshot),
            UsageProvenance: ResolveUsageProvenance(status, snapshot, canAssociateQuotaWithCurrentCredential),
            Windows: windows,
            CurrentOperation: SafeOptional(detail?.CurrentOperation),
            AccountDataCheckUtc: detail?.AccountDataCheckUtc,
            LastQuotaAttemptUtc: canAssociateQuotaWithCurrentCredential ? detail?.LastQuotaAttemptUtc : null,
            LastQuotaAttemptSucceeded: ResolveLastQuotaAttemptSucceeded(status, detail, snapshot),
            LastSuccessfulQuotaReadUtc: ResolveLastSuccessfulQuotaReadUtc(status, detail, snapshot),
            CooldownUntilUtc: input.CooldownUntilUtc,
            BackoffUntilUtc: detail?.BackoffUntilUtc,
            SnapshotAgeMinutes: canAssociateQuotaWithCurrentCredential ? detail?.SnapshotAgeMinutes : null,
            StaleAfterMinutes: input.StaleAfterMinutes,
            RetainedSnapshotActive: IsRetainedSnapshotActive(snapshot, detail),
            RetainedReason: SafeOptional(detail?.RetainedSnapshotSummary),
            RecoveryCategory: SafeOptional(detail?.RecoveryStatus),
            ProviderEvidenceStatusCategory: SafeText(detail?.ProviderAccessStatus, "no provider access evidence"),
            ProviderConfirmed: ResolveProviderEvidenceConfirmed(detail, providerEvidence),
            ProviderEvidenceSource: SafeOptional(detail?.ProviderEvidenceSource ?? providerEvidence?.SourceLabel),
            ProviderEvidenceClassifier: SafeOptional(providerEvidence?.ClassifierResult),
            ProviderEvidenceHttpStatusCategory: FormatHttpStatusCategory(providerEvidence?.HttpStatusCode),
            ProviderEvidenceBodyPresent: providerEvidence?.ResponseBodyMetadata?.BodyPresent,
            ProviderEvidenceBodyLengthBucket: SafeOptional(providerEvidence?.ResponseBodyMetadata?.BodyLengthBucket),
            ProviderEvidenceContentTypeCategory: FormatContentTypeCategory(providerEvidence?.ResponseBodyMetadata?.ContentType),
            ProviderEvidenceSafeFieldCount: providerEvidence?.SafeFields.Count,
            UsageErrorCategory: SafeOptional(detail?.UsageErrorDetail),
            UsageLocalFailureCategory: SafeOptional(detail?.UsageLocalFailure),
            UsageProviderFailureCategory: SafeOptional(detail?.UsageProviderFailure),
            UnavailableReasons: unavailableReasons,
            RedactionSummary: new DiagnosticsRedactionSummary
            {
                RawIdentifierOmittedCount = CountOmittedRawIdentifiers(status, detail),
                CredentialsCollected = false,
                TokensCollected = false,
            });
    }

    /// <summary>
    /// Field order is fixed: credential and CLI fields, then five fields per quota window, then
    /// timing, retention, provider evidence and failure fields. Renaming a label changes the report
    /// text that readers of the report see.
    /// </summary>
    private static IReadOnlyList<DiagnosticsReportField> BuildFields(ClaudeDiagnosticsProjection projection)
    {
        var fields = new List<DiagnosticsReportField>
        {
            DiagnosticsReportField.Text("Claude Enabled", FormatBool(projection.Enabled)),
            DiagnosticsReportField.Text("Claude Presentation State", projection.PresentationState),
            DiagnosticsReportField.Text("Claude Connected", FormatBool(projection.Connected)),
            DiagnosticsReportField.Text("Claude Auth Result", projection.AuthResult),
            DiagnosticsReportField.Text("Claude Status Message", projection.StatusMessage),
            DiagnosticsReportField.SafeCategory("Claude Recovery Method Sequence", projection.RecoveryMethodSequence),
            DiagnosticsReportField.SafeCategory("Claude Direct Refresh Outcome", projection.DirectRefreshOutcome),
            DiagnosticsReportField.SafeCategory("Claude CLI Browserless Outcome", projection.CliBrowserlessOutcome),
            DiagnosticsReportField.Text("Claude CLI Fallback Skipped", FormatNullableBool(projection.CliFallbackSkipped)),
            DiagnosticsReportField.SafeCategory("Claude CLI Fallback Skip Reason", projection.CliFallbackSkipReason),
            DiagnosticsReportField.Text("Claude Recovery Same Boundary Block Active", FormatNullableBool(projection.RecoverySameBoundaryBlockActive)),
            DiagnosticsReportField.Text("Claude Recovery Cooldown Active", FormatNullableBool(projection.RecoveryCooldownActive)),
            DiagnosticsReportField.SafeCategory("Claude Stored Recovery Result Age Bucket", projection.StoredRecoveryResultAgeBucket),
            DiagnosticsReportField.SafeCategory("Claude CLI Discovery State", projection.CliDiscoveryState),
            DiagnosticsReportField.Text("Claude CLI Available", FormatNullableBool(projection.CliAvailable)),
            DiagnosticsReportField.SafeCategory("Claude CLI Source Category", projection.CliSourceCategory),
            DiagnosticsReportField.Text("Claude CLI Candidate Count", FormatNullableInt(projection.CliCandidateCount)),
            DiagnosticsReportField.Text("Claude CLI Version Present", FormatNullableBool(projection.CliVersionPresent)),
            DiagnosticsReportField.SafeCategory("Claude CLI Discovery Age Bucket", projection.CliDiscoveryAgeBucket),
            DiagnosticsReportField.Text("Claude Sign-In Button Visible", FormatNullableBool(projection.SignInButtonVisible)),
            DiagnosticsReportField.Text("Claude Sign-In Button Enabled", FormatNullableBool(projection.SignInButtonEnabled)),
            DiagnosticsReportField.SafeCategory("Claude Sign-In Button Reason", projection.SignInButtonReason),
            DiagnosticsReportField.Text("Claude Refresh Button Visible", FormatNullableBool(projection.RefreshButtonVisible)),
            DiagnosticsReportField.Text("Claude Refresh Button Enabled", FormatNullableBool(projection.RefreshButtonEnabled)),
            DiagnosticsReportField.SafeCategory("Claude Refresh Button Reason", projection.RefreshButtonReason),
            DiagnosticsReportField.SafeCategory("Claude Visible Action State", projection.VisibleActionState),
            DiagnosticsReportField.Text("Claude Credential Source Category", projection.CredentialSourceCategory),
            DiagnosticsReportField.Text("Claude Credential Status Kind", projection.CredentialStatusKind),
            DiagnosticsReportField.Text("Claude Credential Health", projection.CredentialHealth),
            DiagnosticsReportField.Text("Claude Credential File Exists", FormatNullableBool(projection.CredentialFileExists)),
            DiagnosticsReportField.Text("Claude Credential Parse Status", projection.CredentialParseStatus),
            DiagnosticsReportField.Text("Claude Credential Expiry Known", FormatNullableBool(projection.CredentialExpiryKnown)),
            DiagnosticsReportField.TimestampUtc("Claude Credential Expires UTC", projection.CredentialExpiresAtUtc),
            DiagnosticsReportField.Text("Claude Refresh Token Available", FormatNullableBool(projection.RefreshTokenAvailable)),
            DiagnosticsReportField.Text("Claude Scope Status", projection.ScopeStatus),
            DiagnosticsReportField.Text("Claude Account Identity Present", FormatNullableBool(projection.AccountIdentityPresent)),
            DiagnosticsReportField.Text("Claude Account Plan Tier", projection.PlanTierDisplay),
            DiagnosticsReportField.Text("Claude Quota Usage Source", projection.UsageSource),
            DiagnosticsReportField.Text("Claude Quota Read Path", projection.QuotaReadPath),
            DiagnosticsReportField.Text("Claude Usage Provenance", projection.UsageProvenance),
        };

        // Windows come in the order AddQuotaWindows added them, 5h before 7d. When quota is gated
        // off or has no window evidence, no window fields appear at all.
        foreach (ClaudeDiagnosticsQuotaWindow window in projection.Windows)
        {
            // The window name becomes part of the label, e.g. "Claude 5h Window Used Percent".
            string prefix = $"Claude {window.Name} Window";
            fields.Add(DiagnosticsReportField.Text($"{prefix} Available", FormatBool(window.Available)));
            fields.Add(DiagnosticsReportField.Text($"{prefix} Used Percent", FormatPercent(window.UsedPercent)));
            fields.Add(DiagnosticsReportField.TimestampUtc($"{prefix} Resets UTC", window.ResetsAtUtc));
            fields.Add(DiagnosticsReportField.TimestampUtc($"{prefix} Observed UTC", window.ObservedAtUtc));
            fields.Add(DiagnosticsReportField.Text($"{prefix} Source Category", window.SourceCategory));
        }

        // The tail fields follow the window fields. An empty reason list prints "none"; otherwise
        // reasons are joined with a bare comma, e.g. "CredentialExpired,BackoffActive".
        fields.AddRange(
        [
            DiagnosticsReportField.Text("Claude Refresh Current Operation", projection.CurrentOperation),
            DiagnosticsReportField.TimestampUtc("Claude Account Data Check UTC", projection.AccountDataCheckUtc),
            DiagnosticsReportField.TimestampUtc("Claude Last Quota Attempt UTC", projection.LastQuotaAttemptUtc),
            DiagnosticsReportField.Text("Claude Last Quota Attempt Succeeded", FormatNullableBool(projection.LastQuotaAttemptSucceeded)),
            DiagnosticsReportField.TimestampUtc("Claude Last Successful Quota Read UTC", projection.LastSuccessfulQuotaReadUtc),
            DiagnosticsReportField.TimestampUtc("Claude Cooldown Until UTC", projection.CooldownUntilUtc),
            DiagnosticsReportField.TimestampUtc("Claude Backoff Until UTC", projection.BackoffUntilUtc),
            DiagnosticsReportField.Text("Claude Snapshot Age Minutes", FormatNullableInt(projection.SnapshotAgeMinutes)),
            DiagnosticsReportField.Text("Claude Stale After Minutes", FormatNullableInt(projection.StaleAfterMinutes)),
            DiagnosticsReportField.Text("Claude Retained Snapshot Active", FormatBool(projection.RetainedSnapshotActive)),
            DiagnosticsReportField.Text("Claude Retained Reason", projection.RetainedReason),
            DiagnosticsReportField.Text("Claude Recovery Category", projection.RecoveryCategory),
            DiagnosticsReportField.Text("Claude Provider Evidence Status Category", projection.ProviderEvidenceStatusCategory),
            DiagnosticsReportField.Text("Claude Provider Evidence Confirmed", FormatNullableBool(projection.ProviderConfirmed)),
            DiagnosticsReportField.Text("Claude Provider Evidence Source", projection.ProviderEvidenceSource),
            DiagnosticsReportField.Text("Claude Provider Evidence Classifier", projection.ProviderEvidenceClassifier),
            DiagnosticsReportField.Text("Claude Provider Evidence HTTP Status Category", projection.ProviderEvidenceHttpStatusCategory),
            DiagnosticsReportField.Text("Claude Provider Evidence Body Present", FormatNullableBool(projection.ProviderEvidenceBodyPresent)),
            DiagnosticsReportField.Text("Claude Provider Evidence Body Length Bucket", projection.ProviderEvidenceBodyLengthBucket),
            DiagnosticsReportField.Text("Claude Provider Evidence Content Type Category", projection.ProviderEvidenceContentTypeCategory),
            DiagnosticsReportField.Text("Claude Provider Evidence Safe Field Count", FormatNullableInt(projection.ProviderEvidenceSafeFieldCount)),
            DiagnosticsReportField.Text("Claude Usage Error Category", projection.UsageErrorCategory),
            DiagnosticsReportField.Text("Claude Usage Local Failure Category", projection.UsageLocalFailureCategory),
            DiagnosticsReportField.Text("Claude Usage Provider Failure Category", projection.UsageProviderFailureCategory),
            DiagnosticsReportField.Text("Claude Unavailable Reasons", projection.UnavailableReasons.Count == 0 ? "none" : string.Join(",", projection.UnavailableReasons)),
        ]);

        return fields;
    }

    /// <summary>
    /// Adds up to two windows, each gated on its own evidence check. Both windows take the observed
    /// time from the last successful quota read and share one source category. Available is the
    /// snapshot-wide flag, not a per-window value.
    /// </summary>
    private static void AddQuotaWindows(
        ICollection<ClaudeDiagnosticsQuotaWindow> windows,
        ClaudeCredentialStatus? status,
        ClaudeUsageSnapshot snapshot,
        ClaudeDiagnosticDetail? detail)
    {
        // Returns early when quota cannot be associated with the current credential or neither
        // window has evidence, leaving the list empty.
        if (!CanReportQuotaSnapshot(status, snapshot, detail))
        {
            return;
        }

        // The 5h window is added even for an unavailable snapshot if it still carries a
        // utilization or reset time; it then reports Available false.
        if (SupportsFiveHourWindow(snapshot))
        {
            windows.Add(new ClaudeDiagnosticsQuotaWindow(
                "5h",
                snapshot.IsAvailable,
                snapshot.FiveHourUtilization,
                snapshot.FiveHourResetsAt,
                detail?.LastSuccessfulQuotaReadUtc,
                ResolveWindowSource(status, snapshot, detail)));
        }

        // The 7d window depends on its own data flag, so an available snapshot without seven-day
        // data yields only the 5h window.
        if (SupportsSevenDayWindow(snapshot))
        {
            windows.Add(new ClaudeDiagnosticsQuotaWindow(
                "7d",
                snapshot.IsAvailable,
                snapshot.SevenDayUtilization,
                snapshot.SevenDayResetsAt,
                detail?.LastSuccessfulQuotaReadUtc,
                ResolveWindowSource(status, snapshot, detail)));
        }
    }

    /// <summary>
    /// True when the snapshot is available or has any five-hour trace. Example: not available,
    /// utilization 0, reset time set gives true; not available, 0, no reset gives false.
    /// </summary>
    private static bool SupportsFiveHourWindow(ClaudeUsageSnapshot snapshot)
    {
        return snapshot.IsAvailable || snapshot.FiveHourUtilization > 0 || snapshot.FiveHourResetsAt.HasValue;
    }

    /// <summary>
    /// Unlike the 5h check, overall availability does not count here; only seven-day data, a
    /// positive seven-day utilization or a seven-day reset time.
    /// </summary>
    private static bool SupportsSevenDayWindow(ClaudeUsageSnapshot snapshot)
    {
        return snapshot.HasSevenDayUtilizationData || snapshot.SevenDayUtilization > 0 || snapshot.SevenDayResetsAt.HasValue;
    }

    /// <summary>
    /// A retained snapshot, signalled either by the read path or by a retained summary in the
    /// detail, labels the window "retainedSnapshot" before any other source is considered.
    /// </summary>
    private static string ResolveWindowSource(
        ClaudeCredentialStatus? status,
        ClaudeUsageSnapshot snapshot,
        ClaudeDiagnosticDetail? detail)
    {
        if (snapshot.QuotaReadPath == ClaudeQuotaReadPath.RetainedSnapshot || IsRetainedSnapshotActive(snapshot, detail))
        {
            return "retainedSnapshot";
        }

        return ResolveUsageSource(status, detail, snapshot);
    }

    /// <summary>
    /// Precedence: the presentation's usage state, then a credential problem, then snapshot
    /// availability, then whether a usage error was recorded.
    /// </summary>
    private static string ResolvePresentationState(
        ClaudeRefreshPresentation? presentation,
        ClaudeCredentialStatus? status,
        ClaudeUsageSnapshot snapshot,
        ClaudeDiagnosticDetail? detail)
    {
        if (presentation.HasValue)
        {
            return presentation.Value.Result.UsageState.ToString();
        }

        // Null means the credential is absent, valid, or a kind without a mapped state, so
        // resolution continues to the snapshot.
        string? credentialState = ResolveCredentialUnavailableState(status);
        if (credentialState is not null)
        {
            return credentialState;
        }

        if (snapshot.IsAvailable)
        {
            return "Available";
        }

        // A blank error detail yields "unknown"; any non-blank text yields "Error" without copying
        // the text itself.
        return string.IsNullOrWhiteSpace(detail?.UsageErrorDetail) ? Unknown : "Error";
    }

    /// <summary>
    /// "success" only when connected. Otherwise an available credential that still did not connect
    /// gives "status", an unknown one "unknown", and every other presentation state "fail". Without
    /// a presentation, a valid token kind gives "status" and any other kind "fail"; with no status
    /// either, a healthy detail gives "status".
    /// </summary>
    private static string ResolveAuthResult(
        ClaudeRefreshPresentation? presentation,
        ClaudeCredentialStatus? status,
        ClaudeDiagnosticDetail? detail,
        bool connected)
    {
        if (connected)
        {
            return "success";
        }

        if (presentation.HasValue)
        {
            return presentation.Value.Result.CredentialState switch
            {
                AiRefreshCredentialState.Available => "status",
                AiRefreshCredentialState.Unknown => Unknown,
                _ => "fail",
            };
        }

        if (status.HasValue)
        {
            return status.Value.Kind == ClaudeCredentialStatusKind.ClaudeCodeTokenValid
                ? "status"
                : "fail";
        }

        return IsHealthy(detail?.CredentialHealth) ? "status" : Unknown;
    }

    /// <summary>
    /// Precedence: presentation text, then settings text built from an associable available
    /// snapshot, then text built from the credential status, then the caller's message. Each passes
    /// through SafeOptional, so blank, "N/A" or "none" text becomes "Unavailable".
    /// </summary>
    private static string ResolveStatusMessage(
        string? safeStatusMessage,
        ClaudeRefreshPresentation? presentation,
        ClaudeCredentialStatus? status,
        ClaudeUsageSnapshot snapshot,
        ClaudeDiagnosticDetail? detail)
    {
        if (presentation.HasValue)
        {
            return SafeOptional(presentation.Value.StatusText);
        }

        if (CanAssociateQuotaWithCurrentCredential(status, snapshot, detail) && snapshot.IsAvailable)
        {
            return SafeOptional(ClaudeRefreshPresentationBuilder.BuildSettingsStatusText(snapshot));
        }

        // Reached when the credential is known but not a valid token and no retained snapshot is
        // active, so the message describes the credential rather than quota.
        if (status.HasValue && !CanAssociateQuotaWithCurrentCredential(status, snapshot, detail))
        {
            return SafeOptional(ClaudeRefreshPresentationBuilder.CreateCredentialStatus(
                status.Value,
                detail?.AccountDataCheckUtc,
                ResolveLastSuccessfulQuotaReadUtc(status, detail, snapshot)).StatusText);
        }

        return SafeOptional(safeStatusMessage);
    }

    /// <summary>
    /// The status enum name wins when status exists. Otherwise the detail text is mapped: missing,
    /// "N/A" or "none" text becomes "None" through SafeOptional, text mentioning ".claude" or
    /// "ClaudeCode" becomes "ClaudeCodeFile", and anything else is returned trimmed as given.
    /// </summary>
    private static string ResolveCredentialSource(
        ClaudeCredentialStatus? status,
        ClaudeDiagnosticDetail? detail)
    {
        if (status.HasValue)
        {
            return status.Value.Source.ToString();
        }

        string source = SafeOptional(detail?.CredentialSource);
        if (source == Unavailable)
        {
            return "None";
        }

        if (source.Contains(".claude", StringComparison.OrdinalIgnoreCase)
            || source.Contains("ClaudeCode", StringComparison.OrdinalIgnoreCase))
        {
            return "ClaudeCodeFile";
        }

        return source;
    }

    /// <summary>
    /// Returns "none" whenever quota cannot be tied to the credential. The snapshot read path is
    /// checked first, with header fallback also detected by its own flag. Only then is the detail's
    /// percent source text matched whole, ignoring case. Example: no recognised read path and
    /// source "Usage Endpoint" gives "apiOauthUsage"; unmatched text gives "none".
    /// </summary>
    private static string ResolveUsageSource(
        ClaudeCredentialStatus? status,
        ClaudeDiagnosticDetail? detail,
        ClaudeUsageSnapshot snapshot)
    {
        if (!CanAssociateQuotaWithCurrentCredential(status, snapshot, detail))
        {
            return "none";
        }

        if (snapshot.QuotaReadPath == ClaudeQuotaReadPath.HeaderFallback || snapshot.IsFromHeaderFallback)
        {
            return "headerFallback";
        }

        if (snapshot.QuotaReadPath == ClaudeQuotaReadPath.RetainedSnapshot)
        {
            return "retainedSnapshot";
        }

        if (snapshot.QuotaReadPath == ClaudeQuotaReadPath.DirectSettingsRead)
        {
            return "directSettingsRead";
        }

        if (snapshot.QuotaReadPath == ClaudeQuotaReadPath.TokenRefreshFollowedByRead)
        {
            return "tokenRefreshFollowedByRead";
        }

        if (snapshot.QuotaReadPath == ClaudeQuotaReadPath.BackgroundServiceSnapshot)
        {
            return "backgroundSnapshot";
        }

        // These comparisons need the whole string; extra words around a known source leave it
        // unmatched.
        string? source = detail?.ActivePercentSource;
        if (string.Equals(source, "usage endpoint", StringComparison.OrdinalIgnoreCase))
        {
            return "apiOauthUsage";
        }

        if (string.Equals(source, "count_tokens header fallback", StringComparison.OrdinalIgnoreCase))
        {
            return "headerFallback";
        }

        if (string.Equals(source, "retained", StringComparison.OrdinalIgnoreCase))
        {
            return "retainedSnapshot";
        }

        return "none";
    }

    /// <summary>
    /// Gated like the usage source, but the value is the detail's read-path text rather than the
    /// snapshot enum, so the two fields can differ.
    /// </summary>
    private static string ResolveQuotaReadPath(
        ClaudeCredentialStatus? status,
        ClaudeDiagnosticDetail? detail,
        ClaudeUsageSnapshot snapshot)
    {
        if (!CanAssociateQuotaWithCurrentCredential(status, snapshot, detail))
        {
            return "none";
        }

        return SafeOptional(detail?.QuotaReadPath);
    }

    private static string ResolveUsageProvenance(
        ClaudeCredentialStatus? status,
        ClaudeUsageSnapshot snapshot,
        bool canAssociateQuotaWithCurrentCredential)
    {
        // An expired token wins even over an active retained snapshot. A credential that is not
        // associable otherwise becomes Unavailable, and only associable quota is mapped from the
        // snapshot.
        AiUsageProvenance provenance = status?.Kind == ClaudeCredentialStatusKind.ClaudeCodeTokenExpired
            ? AiUsageProvenance.Expired
            : !canAssociateQuotaWithCurrentCredential
                ? AiUsageProvenance.Unavailable
            : AiUsageProvenanceMapper.MapClaude(snapshot);

        return AiUsageProvenanceMapper.FormatLabel(provenance);
    }

    /// <summary>
    /// Appends independent reasons in order: credential kind, usage error, local failure, provider
    /// failure, retained snapshot, backoff. Example: expired credential plus a backoff time gives
    /// "CredentialExpired" then "BackoffActive".
    /// </summary>
    private static void AddUnavailableReasons(
        ICollection<string> reasons,
        ClaudeCredentialStatus? status,
        ClaudeUsageSnapshot snapshot,
        ClaudeDiagnosticDetail? detail)
    {
        // No status at all is reported as unknown rather than missing.
        if (!status.HasValue)
        {
            reasons.Add("CredentialStatusUnknown");
        }
        else
        {
            // Names match ResolveCredentialUnavailableState. A valid token, or any kind not listed
            // here, adds no reason.
            switch (status.Value.Kind)
            {
                case ClaudeCredentialStatusKind.None:
                    reasons.Add("CredentialMissing");
                    break;
                case ClaudeCredentialStatusKind.ClaudeCodeTokenExpired:
                    reasons.Add("CredentialExpired");
                    break;
                case ClaudeCredentialStatusKind.ClaudeCodeTokenMissingScope:
                    reasons.Add("CredentialMissingScope");
                    break;
                case ClaudeCredentialStatusKind.ClaudeCodeTokenRejected:
                    reasons.Add("CredentialRejected");
                    break;
                case ClaudeCredentialStatusKind.CredentialsFileCorrupt:
                    reasons.Add("CredentialFileCorrupt");
                    break;
                case ClaudeCredentialStatusKind.CredentialsFilePermissionDenied:
                    reasons.Add("CredentialFilePermissionDenied");
                    break;
            }
        }

        // Only an unavailable snapshot with a real error kind counts; the enum member name is
        // prefixed, so a kind named X becomes "UsageX".
        if (!snapshot.IsAvailable && snapshot.ErrorKind != ClaudeUsageErrorKind.None)
        {
            reasons.Add($"Usage{snapshot.ErrorKind}");
        }

        // Only presence matters here; the failure text itself goes to the separate failure
        // category fields.
        if (!string.IsNullOrWhiteSpace(detail?.UsageLocalFailure))
        {
            reasons.Add("LocalFailure");
        }

        if (!string.IsNullOrWhiteSpace(detail?.UsageProviderFailure))
        {
            reasons.Add("ProviderFailure");
        }

        // A retained snapshot is listed as a reason even though its quota is still reported as
        // associable.
        if (IsRetainedSnapshotActive(snapshot, detail))
        {
            reasons.Add("RetainedSnapshot");
        }

        // Any backoff time counts, including one already in the past.
        if (detail?.BackoffUntilUtc is not null)
        {
            reasons.Add("BackoffActive");
        }
    }

    /// <summary>
    /// With status, identity is present if either email or organization ID is non-blank; the values
    /// themselves are not returned. Without status, a detail whose desktop metadata text contains
    /// "present" gives true, other or missing text gives false, and no detail gives null.
    /// </summary>
    private static bool? ResolveAccountIdentityPresent(
        ClaudeCredentialStatus? status,
        ClaudeDiagnosticDetail? detail)
    {
        if (status.HasValue)
        {
            return !string.IsNullOrWhiteSpace(status.Value.AccountEmail)
                || !string.IsNullOrWhiteSpace(status.Value.OrganizationUuid);
        }

        return detail is null
            ? null
            : detail.DesktopMetadataAccountPresent?.Contains("present", StringComparison.OrdinalIgnoreCase) == true;
    }

    /// <summary>
    /// Null means no basis to judge: no detail, or the detail reports no provider access evidence
    /// and no evidence object was passed. Otherwise the confirmation text is parsed, and
    /// unrecognised text also gives null.
    /// </summary>
    private static bool? ResolveProviderEvidenceConfirmed(
        ClaudeDiagnosticDetail? detail,
        ClaudeProviderFailureEvidence? providerEvidence)
    {
        if (detail is null)
        {
            return null;
        }

        if (string.Equals(detail.ProviderAccessStatus, "no provider access evidence", StringComparison.OrdinalIgnoreCase)
            && providerEvidence is null)
        {
            return null;
        }

        return ParseYesNo(detail.ProviderAccessConfirmed);
    }

    /// <summary>
    /// Null when no attempt was recorded or quota cannot be tied to the credential. A success at or
    /// after the attempt time counts as success. Example: attempt 10:00 and success 10:05 gives
    /// true; success 09:50 falls back to whether the snapshot is available with no error.
    /// </summary>
    private static bool? ResolveLastQuotaAttemptSucceeded(
        ClaudeCredentialStatus? status,
        ClaudeDiagnosticDetail? detail,
        ClaudeUsageSnapshot snapshot)
    {
        // This check lets the code below dereference detail and LastQuotaAttemptUtc.Value
        // directly.
        if (detail?.LastQuotaAttemptUtc is null)
        {
            return null;
        }

        if (!CanAssociateQuotaWithCurrentCredential(status, snapshot, detail))
        {
            return null;
        }

        if (detail.LastSuccessfulQuotaReadUtc is { } successAt &&
            successAt >= detail.LastQuotaAttemptUtc.Value)
        {
            return true;
        }

        return snapshot.IsAvailable &&
               snapshot.ErrorKind == ClaudeUsageErrorKind.None;
    }

    /// <summary>
    /// A success time from a credential that is no longer valid is hidden rather than attributed to
    /// the current one.
    /// </summary>
    private static DateTime? ResolveLastSuccessfulQuotaReadUtc(
        ClaudeCredentialStatus? status,
        ClaudeDiagnosticDetail? detail,
        ClaudeUsageSnapshot snapshot)
    {
        if (!CanAssociateQuotaWithCurrentCredential(status, snapshot, detail))
        {
            return null;
        }

        return detail?.LastSuccessfulQuotaReadUtc;
    }

    /// <summary>
    /// Window reporting needs both the association gate and evidence for at least one window.
    /// </summary>
    private static bool CanReportQuotaSnapshot(
        ClaudeCredentialStatus? status,
        ClaudeUsageSnapshot snapshot,
        ClaudeDiagnosticDetail? detail)
    {
        return CanAssociateQuotaWithCurrentCredential(status, snapshot, detail)
            && (SupportsFiveHourWindow(snapshot) || SupportsSevenDayWindow(snapshot));
    }

    /// <summary>
    /// An active retained snapshot is treated as associable regardless of credential state. With no
    /// status the quota is assumed to belong to the current credential; with status, only a valid
    /// token qualifies. Example: expired token plus retained summary gives true; expired token
    /// alone gives false.
    /// </summary>
    private static bool CanAssociateQuotaWithCurrentCredential(
        ClaudeCredentialStatus? status,
        ClaudeUsageSnapshot snapshot,
        ClaudeDiagnosticDetail? detail)
    {
        if (IsRetainedSnapshotActive(snapshot, detail))
        {
            return true;
        }

        return !status.HasValue || status.Value.Kind == ClaudeCredentialStatusKind.ClaudeCodeTokenValid;
    }

    /// <summary>
    /// Null for no status, a valid token, or any kind not listed, which lets
    /// ResolvePresentationState fall through to snapshot checks.
    /// </summary>
    private static string? ResolveCredentialUnavailableState(ClaudeCredentialStatus? status)
    {
        if (!status.HasValue)
        {
            return null;
        }

        return status.Value.Kind switch
        {
            ClaudeCredentialStatusKind.None => "CredentialMissing",
            ClaudeCredentialStatusKind.ClaudeCodeTokenExpired => "CredentialExpired",
            ClaudeCredentialStatusKind.ClaudeCodeTokenMissingScope => "CredentialMissingScope",
            ClaudeCredentialStatusKind.ClaudeCodeTokenRejected => "CredentialRejected",
            ClaudeCredentialStatusKind.CredentialsFileCorrupt => "CredentialFileCorrupt",
            ClaudeCredentialStatusKind.CredentialsFilePermissionDenied => "CredentialFilePermissionDenied",
            _ => null,
        };
    }

    /// <summary>
    /// Either signal suffices: the snapshot read path or any non-blank retained summary in the
    /// detail.
    /// </summary>
    private static bool IsRetainedSnapshotActive(
        ClaudeUsageSnapshot snapshot,
        ClaudeDiagnosticDetail? detail)
    {
        return snapshot.QuotaReadPath == ClaudeQuotaReadPath.RetainedSnapshot ||
               !string.IsNullOrWhiteSpace(detail?.RetainedSnapshotSummary);
    }

    /// <summary>
    /// Only the status class is reported. Example: 404 gives "4xx", 102 or 600 gives "other", and a
    /// missing code gives "Unavailable".
    /// </summary>
    private static string FormatHttpStatusCategory(int? statusCode)
    {
        if (!statusCode.HasValue)
        {
            return Unavailable;
        }

        int value = statusCode.Value;
        return value switch
        {
            >= 200 and <= 299 => "2xx",
            >= 300 and <= 399 => "3xx",
            >= 400 and <= 499 => "4xx",
            >= 500 and <= 599 => "5xx",
            _ => "other",
        };
    }

    /// <summary>
    /// Checks run json, then html, then text, so "text/html" reports "html" and "application/json"
    /// reports "json"; anything else non-blank is "other".
    /// </summary>
    private static string FormatContentTypeCategory(string? contentType)
    {
        if (string.IsNullOrWhiteSpace(contentType))
        {
            return Unavailable;
        }

        string value = contentType.Trim();
        if (value.Contains("json", StringComparison.OrdinalIgnoreCase))
        {
            return "json";
        }

        if (value.Contains("html", StringComparison.OrdinalIgnoreCase))
        {
            return "html";
        }

        return value.Contains("text", StringComparison.OrdinalIgnoreCase) ? "text" : "other";
    }

    /// <summary>
    /// Counts each non-blank identifier it finds; status and detail are counted separately, so a
    /// path present in both adds two. The detail's primary path is skipped when it is exactly "N/A"
    /// (case-sensitive), a check the other fields do not get.
    /// </summary>
    private static int CountOmittedRawIdentifiers(
        ClaudeCredentialStatus? status,
        ClaudeDiagnosticDetail? detail)
    {
        int count = 0;
        if (!string.IsNullOrWhiteSpace(status?.ActiveCredentialFilePath))
        {
            count++;
        }

        if (!string.IsNullOrWhiteSpace(status?.SecondaryCredentialFilePath))
        {
            count++;
        }

        if (!string.IsNullOrWhiteSpace(status?.ClaudeCliExecutablePath))
        {
            count++;
        }

        if (!string.IsNullOrWhiteSpace(status?.AccountEmail))
        {
            count++;
        }

        if (!string.IsNullOrWhiteSpace(status?.OrganizationUuid))
        {
            count++;
        }

        if (!string.IsNullOrWhiteSpace(detail?.CredentialFilePath) &&
            !string.Equals(detail.CredentialFilePath, "N/A", StringComparison.Ordinal))
        {
            count++;
        }

        if (!string.IsNullOrWhiteSpace(detail?.SecondaryCredentialFilePath))
        {
            count++;
        }

        if (!string.IsNullOrWhiteSpace(detail?.ClaudeCliExecutablePath))
        {
            count++;
        }

        return count;
    }

    /// <summary>
    /// Case-insensitive whole-string match; null or any other text is not healthy.
    /// </summary>
    private static bool IsHealthy(string? value)
    {
        return string.Equals(value, "Healthy", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only null or whitespace triggers the fallback; placeholder text such as "N/A" passes through
    /// trimmed, unlike SafeOptional.
    /// </summary>
    private static string SafeText(string? value, string fallback)
    {
        return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
    }

    /// <summary>
    /// Maps blank, "N/A" and "none" to "Unavailable"; any other value is trimmed.
    /// </summary>
    private static string SafeOptional(string? value)
    {
        return IsAvailableValue(value) ? value!.Trim() : Unavailable;
    }

    /// <summary>
    /// The placeholder checks trim first and ignore case, so " none " also counts as absent.
    /// </summary>
    private static bool IsAvailableValue(string? value)
    {
        return !string.IsNullOrWhiteSpace(value) &&
               !string.Equals(value.Trim(), "N/A", StringComparison.OrdinalIgnoreCase) &&
               !string.Equals(value.Trim(), "none", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Whole-string, case-insensitive and untrimmed: "YES" and "present" give true, "no" and "not
    /// available" give false, and " yes" or any other text gives null.
    /// </summary>
    private static bool? ParseYesNo(string? value)
    {
        if (string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, "present", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (string.Equals(value, "no", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, "not available", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return null;
    }

    /// <summary>
    /// Fixed lowercase text, unlike bool.ToString, which gives "True" and "False".
    /// </summary>
    private static string FormatBool(bool value)
    {
        return value ? "true" : "false";
    }

    /// <summary>
    /// A missing value prints "Unavailable" instead of an empty field.
    /// </summary>
    private static string FormatNullableBool(bool? value)
    {
        return value.HasValue ? FormatBool(value.Value) : Unavailable;
    }

    /// <summary>
    /// Invariant culture keeps digits free of locale-specific grouping or signs.
    /// </summary>
    private static string FormatNullableInt(int? value)
    {
        return value.HasValue
            ? value.Value.ToString(CultureInfo.InvariantCulture)
            : Unavailable;
    }

    /// <summary>
    /// Rounded to a whole number with invariant culture, e.g. 42.6 gives "43". NaN, infinity or a
    /// negative value prints "Unavailable".
    /// </summary>
    private static string FormatPercent(double value)
    {
        return double.IsFinite(value) && value >= 0
            ? value.ToString("F0", CultureInfo.InvariantCulture)
            : Unavailable;
    }
}
