/*
 * Turns a Codex diagnostics input into a flat list of labelled text and UTC-timestamp report
 * fields without touching Codex state. Project first decides whether quota-read data can be tied
 * to the current credential, which holds when usage data exists or a credential is detected. When
 * it can't, the read outcome, rate-limits result and quota timestamps are blanked before anything
 * else uses them. Each value then prefers the supplied diagnostic detail and falls back to values
 * derived from credential status, usage snapshot and read outcome, alongside reason codes, quota
 * windows and watcher state. BuildFields renders that projection under fixed labels, and
 * ProjectSnapshot wraps the result in one report section with a redaction summary.
 */
using System.Globalization;
using ResourceRadar.AiProviders;
using ResourceRadar.AiProviders.Codex;

namespace ResourceRadar.Diagnostics;

/// <summary>Projects typed Codex diagnostics into bounded saved-report fields.</summary>
internal sealed class CodexDiagnosticsReportProjector
{
    /// <summary>
    /// Returned by ResolveAuthResult when the connection failed for no listed credential reason and
    /// the presentation state is the enum's default value.
    /// </summary>
    private const string Unknown = "unknown";
    /// <summary>
    /// Placeholder text for blank optional strings, null booleans and integers, unusable
    /// percentages, empty watcher history and bucket lists with no usable labels.
    /// </summary>
    private const string Unavailable = "Unavailable";

    /// <summary>Builds a complete exportable Codex diagnostics snapshot.</summary>
    public DiagnosticsReportSnapshot ProjectSnapshot(
        CodexDiagnosticsProjectionInput input)
    {
        // Project runs first and throws on a null input, so input.GeneratedAtUtc below is only
        // read from a validated object.
        CodexDiagnosticsProjection projection = Project(input);
        // Field order in the saved report is fixed by BuildFields and does not depend on which
        // values are present.
        IReadOnlyList<DiagnosticsReportField> fields = BuildFields(projection);
        // Every field goes into the one section; the redaction summary is passed through from the
        // projection and is not recomputed here.
        return new DiagnosticsReportSnapshot
        {
            GeneratedAt = input.GeneratedAtUtc,
            Sections =
            [
                new DiagnosticsReportSection(
                    "External Service Checks",
                    fields)
            ],
            RedactionSummary = projection.RedactionSummary
        };
    }

    /// <summary>Builds a bounded Codex projection without changing Codex state.</summary>
    public CodexDiagnosticsProjection Project(
        CodexDiagnosticsProjectionInput input)
    {
        ArgumentNullException.ThrowIfNull(input);

        CodexCredentialStatus status = input.CredentialStatus;
        CodexUsageSnapshot snapshot = input.UsageSnapshot;
        CodexAuthoritativeUsageReadOutcome outcome = input.AuthoritativeReadOutcome;
        // An explicit DiagnosticDetail wins over the one carried by the presentation. Detail may
        // still be null, and most fields below fall back to status, snapshot or outcome when it
        // is.
        CodexSettingsDiagnosticDetail? detail = input.DiagnosticDetail ??
            input.Presentation?.DiagnosticDetail;
        // This gate is true when the snapshot has usage data or the credential status counts as a
        // credential. Example: no credential and no usage data gives false, which nulls the quota
        // timestamps, read-success flags and rate-limits result below and forces the read path to
        // "none".
        bool canAssociateQuotaReadWithCurrentCredential =
            CanAssociateQuotaReadWithCurrentCredential(status, snapshot);
        // When the gate is false, a default-constructed outcome replaces the real one.
        // Presentation state, reasons, provenance, read status and first-establishment state are
        // then all computed from that empty outcome instead of from the last read.
        CodexAuthoritativeUsageReadOutcome associatedOutcome =
            canAssociateQuotaReadWithCurrentCredential
                ? outcome
                : new CodexAuthoritativeUsageReadOutcome();
        CodexAppServerRateLimitsReadResult? lastRateLimitsReadResult =
            canAssociateQuotaReadWithCurrentCredential
                ? input.LastRateLimitsReadResult
                : null;
        // Derived once here and reused for the connected flag, the auth result and the unavailable
        // reasons, so all three agree.
        CodexSettingsPresentationStateKind presentationState =
            ResolvePresentationState(
                input,
                status,
                snapshot,
                associatedOutcome,
                detail);
        // With a presentation, its result decides and Enabled is not consulted. Without one, the
        // projector counts as connected only when Codex is enabled and the derived state is
        // Connected.
        bool connected = input.Presentation is { } presentation
            ? presentation.Result.IsConnected
            : input.Enabled &&
                presentationState ==
                CodexSettingsPresentationStateKind.Connected;
        // Null means no association or no attempt to judge. A supplied success only counts when
        // the snapshot also holds usage data.
        bool? lastQuotaReadProducedCurrentSnapshot =
            canAssociateQuotaReadWithCurrentCredential
                ? ResolveProducedCurrentSnapshot(
                    detail?.LastQuotaAttemptSucceeded,
                    associatedOutcome.Attempted,
                    snapshot)
                : null;
        // The same rule as the quota flag, but it reads the detail's rate-limits success. Its
        // result decides whether a retained snapshot is reported below.
        bool? lastRateLimitsReadProducedCurrentSnapshot =
            canAssociateQuotaReadWithCurrentCredential
                ? ResolveProducedCurrentSnapshot(
                    detail?.LastRateLimitsReadSucceeded,
                    associatedOutcome.Attempted,
                    snapshot)
                : null;
        // The retained flag is trimmed here, before the reasons and provenance use it. It stays
        // true only when a read could not be shown to have produced the current usage data.
        bool retainedPreviousSnapshot = ResolveRetainedPreviousSnapshot(
            input.RetainedPreviousSnapshot,
            snapshot,
            lastRateLimitsReadProducedCurrentSnapshot);
        // Nullable on purpose: after the blocking checks, the input's own flag passes through, and
        // it may be null when unknown.
        bool? firstUsageEstablishmentPending =
            ResolveFirstUsageEstablishmentPending(
                input,
                status,
                snapshot,
                associatedOutcome,
                detail);
        // Uses the resolved pending value, not the raw input flag, so any blocking condition found
        // above can't leave a pending state behind.
        string firstUsageEstablishmentState =
            ResolveFirstUsageEstablishmentState(
                input,
                snapshot,
                associatedOutcome,
                detail,
                firstUsageEstablishmentPending);
        // Filled by AddQuotaWindows below; it stays empty when the snapshot has no primary or
        // secondary data at all.
        List<CodexDiagnosticsQuotaWindow> windows = [];
        // Only computed for an associated read; ResolveQuotaSnapshotObservedUtc returns null as
        // well when the snapshot has no usage data.
        DateTime? quotaSnapshotObservedAtUtc =
            canAssociateQuotaReadWithCurrentCredential
                ? ResolveQuotaSnapshotObservedUtc(snapshot, detail, associatedOutcome)
                : null;
        // The detail's recorded success time wins over the snapshot's observed time. Both are
        // dropped when the read can't be tied to the current credential.
        DateTime? lastSuccessfulQuotaReadUtc =
            canAssociateQuotaReadWithCurrentCredential
                ? detail?.LastSuccessfulQuotaReadUtc ??
                    quotaSnapshotObservedAtUtc
                : null;
        // Both windows get the same observed time because the snapshot carries one observation
        // time, not one per window.
        AddQuotaWindows(
            windows,
            snapshot,
            quotaSnapshotObservedAtUtc);

        List<string> unavailableReasons = [];
        // Reasons are appended in a fixed order by AddUnavailableReasons, so the joined report
        // string is stable for the same inputs.
        AddUnavailableReasons(
            unavailableReasons,
            status,
            snapshot,
            associatedOutcome,
            detail,
            presentationState,
            input,
            retainedPreviousSnapshot);
        // Filtering happens once, so the scheduler state, the flags and the cooldown all see only
        // watcher events. First-establishment state instead scans the full RefreshEvents list.
        IReadOnlyList<CodexRefreshDiagnosticEvent> watcherSourceEvents =
            FilterWatcherEvents(input.RefreshEvents);
        CodexWatcherDiagnosticsProjection watcherProjection =
            BuildWatcherProjection(watcherSourceEvents);
        // A cooldown supplied on the input wins over one computed from the newest filtered event
        // that reports remaining cooldown time.
        DateTime? watcherCooldownUntilUtc =
            ResolveWatcherCooldownUntilUtc(
                input.WatcherCooldownUntilUtc,
                watcherSourceEvents);

        // Detail values win where present, each with a derived fallback. AuthFileExists takes the
        // detail's value even when it is null. QuotaSucceeded and RateLimitsProjectionSucceeded
        // both mirror HasUsageData. PendingAccountSwitch uses the same test as the
        // PendingAccountSwitch reason. The attempt timestamps fall back to the outcome's
        // completion time only when it was attempted. The snapshot age falls back to a value
        // computed from the generation and observed times. The redaction summary always reports no
        // credentials or tokens collected.
        return new CodexDiagnosticsProjection(
            Enabled: input.Enabled,
            PresentationState: presentationState.ToString(),
            Connected: connected,
            AuthResult: ResolveAuthResult(
                status,
                presentationState,
                connected),
            StatusMessage: ResolveStatusMessage(
                input.Presentation,
                input.SafeStatusMessage),
            CredentialSourceCategory: ResolveCredentialSource(
                status,
                detail),
            CredentialHealth: SafeText(
                detail?.CredentialHealth,
                BuildCredentialHealth(status.Kind)),
            CredentialScope: SafeText(
                detail?.CredentialScope,
                BuildCredentialScope(status)),
            AuthFileExists: detail is not null
                ? detail.AuthFileExists
                : ResolveAuthFileExists(status.Kind),
            AuthFileParseStatus: SafeText(
                detail?.AuthFileParseStatus,
                ResolveAuthFileParseStatus(status.Kind)),
            AccountLocalIdentityPresent: detail?.LocalEmailPresent ??
                HasMaskedIdentity(detail?.LocalAccountIdMasked),
            AccountRuntimeIdentityPresent: detail?.RuntimeEmailPresent ??
                HasMaskedIdentity(detail?.RuntimeAccountIdMasked),
            AccountAlignment: SafeText(
                detail?.AccountAlignment,
                "Unknown"),
            AccountEmailPresent: ResolveEmailPresent(detail),
            RuntimeAuthState: SafeText(
                detail?.RuntimeAuthStateKind,
                ResolveRuntimeAuthState(input.AuthoritativeUsageState)),
            RuntimeSuppressionReason: SafeOptional(
                detail?.SuppressionReason),
            RuntimePlanType: SafeOptional(
                detail?.RuntimePlanType ?? snapshot.PlanType),
            AppServerStatus: SafeText(
                detail?.AppServerProcessState,
                input.AppServerStartupState?.Status.ToString() ??
                    "Unknown"),
            AppServerProcessStartStatus:
                input.AppServerStartupState?.ProcessStartStatus?.ToString() ??
                Unavailable,
            AppServerExecutableSource: SafeOptional(
                detail?.AppServerExecutableSource),
            AppServerRestartCount: detail?.AppServerRestartCount ??
                input.AppServerRestartCount,
            AppServerLifecycleFailureStep: SafeOptional(
                detail?.LifecycleFailureStep),
            QuotaUsageSource: ResolveUsageSource(snapshot),
            QuotaReadPath: canAssociateQuotaReadWithCurrentCredential
                ? ResolveQuotaReadPath(detail)
                : "none",
            UsageProvenance: ResolveUsageProvenance(
                status,
                snapshot,
                canAssociateQuotaReadWithCurrentCredential,
                input.GeneratedAtUtc,
                lastSuccessfulQuotaReadUtc,
                retainedPreviousSnapshot),
            QuotaReadOrigin: associatedOutcome.Origin.ToString(),
            QuotaReadTransport: lastRateLimitsReadResult?.Transport
                .ToString() ??
                input.ReadTransport?.ToString() ??
                Unavailable,
            QuotaAttempted: associatedOutcome.Attempted,
            QuotaSucceeded: snapshot.HasUsageData,
            RateLimitsReadStatus: lastRateLimitsReadResult?.Status
                .ToString() ??
                ResolveRateLimitsReadStatus(associatedOutcome),
            RateLimitsPayloadParsed: lastRateLimitsReadResult?.IsSuccess,
            RateLimitsProjectionSucceeded: snapshot.HasUsageData,
            FirstUsageEstablishmentPending: firstUsageEstablishmentPending,
            FirstUsageEstablishmentState: firstUsageEstablishmentState,
            Windows: windows,
            SelectedBucketLabels: SafeBucketLabels(
                detail?.LastPayloadBuckets),
            QuotaBucketCount: CountBuckets(
                detail?.LastPayloadBuckets),
            CurrentOperation: SafeOptional(
                detail?.CurrentOperation),
            AccountDataCheckUtc: detail?.AccountDataCheckUtc,
            LastQuotaAttemptUtc: canAssociateQuotaReadWithCurrentCredential
                ? detail?.LastQuotaAttemptUtc ??
                    (associatedOutcome.Attempted
                        ? associatedOutcome.CompletedAtUtc
                        : null)
                : null,
            LastQuotaAttemptSucceeded: lastQuotaReadProducedCurrentSnapshot,
            LastSuccessfulQuotaReadUtc: lastSuccessfulQuotaReadUtc,
            LastRateLimitsReadUtc: canAssociateQuotaReadWithCurrentCredential
                ? detail?.LastRateLimitsReadUtc ??
                    (associatedOutcome.Attempted
                        ? associatedOutcome.CompletedAtUtc
                        : null)
                : null,
            LastRateLimitsReadSucceeded:
                lastRateLimitsReadProducedCurrentSnapshot,
            CooldownUntilUtc: input.CooldownUntilUtc,
            BackoffUntilUtc: input.BackoffUntilUtc,
            SnapshotAgeMinutes: canAssociateQuotaReadWithCurrentCredential
                ? detail?.SnapshotAgeMinutes ??
                    CalculateSnapshotAgeMinutes(
                        input.GeneratedAtUtc,
                        quotaSnapshotObservedAtUtc)
                : null,
            StaleAfterMinutes: input.StaleAfterMinutes,
            PendingAccountSwitch: !snapshot.HasUsageData &&
                (snapshot.HasUsageReadBoundary ||
                    snapshot.IsPendingPostSwitchActivity),
            AutoConnectSuppressed: input.AutoConnectSuppressed,
            RetainedPreviousSnapshot: retainedPreviousSnapshot,
            SuppressedUsage: input.AuthoritativeUsageState?.SuppressUsage ??
                IsSuppressedRuntime(detail),
            WatcherSchedulerState: watcherProjection.SchedulerState,
            WatcherLastChangeKind: watcherProjection.LastChangeKind,
            WatcherCooldownUntilUtc: watcherCooldownUntilUtc,
            WatcherTrailingRefreshScheduled:
                watcherProjection.TrailingRefreshScheduled,
            WatcherEventDropped: watcherProjection.EventDropped,
            UnavailableReasons: unavailableReasons,
            RedactionSummary: new DiagnosticsRedactionSummary
            {
                RawIdentifierOmittedCount = CountOmittedRawIdentifiers(
                    status,
                    detail,
                    snapshot),
                CredentialsCollected = false,
                TokensCollected = false
            });
    }

    /// <summary>
    /// Labels booleans as lowercase "true"/"false", null values as Unavailable and integers in
    /// invariant culture. General fields come first, then six fields per quota window, then timing,
    /// watcher and reason fields, so the field count grows by six for each window present.
    /// </summary>
    private static IReadOnlyList<DiagnosticsReportField> BuildFields(
        CodexDiagnosticsProjection projection)
    {
        // The "Raw Identity Included" field is the literal "false" for every projection; the
        // projection holds only presence flags for identities.
        List<DiagnosticsReportField> fields = new()
        {
            DiagnosticsReportField.Text(
                "Codex Enabled",
                FormatBool(projection.Enabled)),
            DiagnosticsReportField.Text(
                "Codex Presentation State",
                projection.PresentationState),
            DiagnosticsReportField.Text(
                "Codex Connected",
                FormatBool(projection.Connected)),
            DiagnosticsReportField.Text(
                "Codex Auth Result",
                projection.AuthResult),
            DiagnosticsReportField.Text(
                "Codex Status Message",
                projection.StatusMessage),
            DiagnosticsReportField.Text(
                "Codex Credential Source Category",
                projection.CredentialSourceCategory),
            DiagnosticsReportField.Text(
                "Codex Credential Health",
                projection.CredentialHealth),
            DiagnosticsReportField.Text(
                "Codex Credential Scope",
                projection.CredentialScope),
            DiagnosticsReportField.Text(
                "Codex Auth File Exists",
                FormatNullableBool(projection.AuthFileExists)),
            DiagnosticsReportField.Text(
                "Codex Auth File Parse Status",
                projection.AuthFileParseStatus),
            DiagnosticsReportField.Text(
                "Codex Account Local Identity Present",
                FormatNullableBool(projection.AccountLocalIdentityPresent)),
            DiagnosticsReportField.Text(
                "Codex Account Runtime Identity Present",
                FormatNullableBool(projection.AccountRuntimeIdentityPresent)),
            DiagnosticsReportField.Text(
                "Codex Account Alignment",
                projection.AccountAlignment),
            DiagnosticsReportField.Text(
                "Codex Account Email Present",
                FormatNullableBool(projection.AccountEmailPresent)),
            DiagnosticsReportField.Text(
                "Codex Account Raw Identity Included",
                "false"),
            DiagnosticsReportField.Text(
                "Codex Runtime Auth State",
                projection.RuntimeAuthState),
            DiagnosticsReportField.Text(
                "Codex Runtime Suppression Reason",
                projection.RuntimeSuppressionReason),
            DiagnosticsReportField.Text(
                "Codex Runtime Plan Type",
                projection.RuntimePlanType),
            DiagnosticsReportField.Text(
                "Codex App Server Status",
                projection.AppServerStatus),
            DiagnosticsReportField.Text(
                "Codex App Server Process Start Status",
                projection.AppServerProcessStartStatus),
            DiagnosticsReportField.Text(
                "Codex App Server Executable Source",
                projection.AppServerExecutableSource),
            DiagnosticsReportField.Text(
                "Codex App Server Restart Count",
                projection.AppServerRestartCount.ToString(
                    CultureInfo.InvariantCulture)),
            DiagnosticsReportField.Text(
                "Codex App Server Lifecycle Failure Step",
                projection.AppServerLifecycleFailureStep),
            DiagnosticsReportField.Text(
                "Codex Quota Usage Source",
                projection.QuotaUsageSource),
            DiagnosticsReportField.Text(
                "Codex Quota Read Path",
                projection.QuotaReadPath),
            DiagnosticsReportField.Text(
                "Codex Usage Provenance",
                projection.UsageProvenance),
            DiagnosticsReportField.Text(
                "Codex Quota Read Origin",
                projection.QuotaReadOrigin),
            DiagnosticsReportField.Text(
                "Codex Quota Read Transport",
                projection.QuotaReadTransport),
            DiagnosticsReportField.Text(
                "Codex Quota Read Attempted",
                FormatBool(projection.QuotaAttempted)),
            DiagnosticsReportField.Text(
                "Codex Current Quota Snapshot Available",
                FormatBool(projection.QuotaSucceeded)),
            DiagnosticsReportField.Text(
                "Codex RateLimits Read Status",
                projection.RateLimitsReadStatus),
            DiagnosticsReportField.Text(
                "Codex RateLimits Payload Parsed",
                FormatNullableBool(projection.RateLimitsPayloadParsed)),
            DiagnosticsReportField.Text(
                "Codex RateLimits Projection Available",
                FormatBool(projection.RateLimitsProjectionSucceeded)),
            DiagnosticsReportField.Text(
                "Codex First Establishment Pending",
                FormatNullableBool(projection.FirstUsageEstablishmentPending)),
            DiagnosticsReportField.Text(
                "Codex First Establishment State",
                projection.FirstUsageEstablishmentState)
        };
        // Example: a projection with one window named "5h" adds labels from "Codex 5h Window
        // Available" to "Codex 5h Window Source Category". No window fields appear when the list
        // is empty.
        foreach (CodexDiagnosticsQuotaWindow window in projection.Windows)
        {
            string prefix = $"Codex {window.Name} Window";
            fields.Add(DiagnosticsReportField.Text(
                $"{prefix} Available",
                FormatBool(window.Available)));
            fields.Add(DiagnosticsReportField.Text(
                $"{prefix} Used Percent",
                FormatPercent(window.UsedPercent)));
            // Reset and observed times go through the timestamp factory instead of being formatted
            // here, unlike the text fields around them.
            fields.Add(DiagnosticsReportField.TimestampUtc(
                $"{prefix} Resets UTC",
                window.ResetsAtUtc));
            fields.Add(DiagnosticsReportField.TimestampUtc(
                $"{prefix} Observed UTC",
                window.ObservedAtUtc));
            // Duration is shown in whole minutes from the snapshot, or Unavailable when the
            // snapshot has no duration for that window.
            fields.Add(DiagnosticsReportField.Text(
                $"{prefix} Duration Minutes",
                FormatNullableInt(window.WindowMinutes)));
            fields.Add(DiagnosticsReportField.Text(
                $"{prefix} Source Category",
                window.SourceCategory));
        }

        // Reasons are joined with commas and no spaces. Example: ["CredentialMissing",
        // "UsageUnavailable"] gives "CredentialMissing,UsageUnavailable", and an empty list gives
        // "none", not Unavailable.
        fields.AddRange(
        [
            DiagnosticsReportField.Text(
                "Codex Quota Bucket Count",
                FormatNullableInt(projection.QuotaBucketCount)),
            DiagnosticsReportField.Text(
                "Codex Selected Bucket Labels",
                projection.SelectedBucketLabels),
            DiagnosticsReportField.Text(
                "Codex Refresh Current Operation",
                projection.CurrentOperation),
            DiagnosticsReportField.TimestampUtc(
                "Codex Account Data Check UTC",
                projection.AccountDataCheckUtc),
            DiagnosticsReportField.TimestampUtc(
                "Codex Last Quota Attempt UTC",
                projection.LastQuotaAttemptUtc),
            DiagnosticsReportField.Text(
                "Codex Last Quota Attempt Produced Current Snapshot",
                FormatNullableBool(projection.LastQuotaAttemptSucceeded)),
            DiagnosticsReportField.TimestampUtc(
                "Codex Last Successful Quota Read UTC",
                projection.LastSuccessfulQuotaReadUtc),
            DiagnosticsReportField.TimestampUtc(
                "Codex Last RateLimits Read UTC",
                projection.LastRateLimitsReadUtc),
            DiagnosticsReportField.Text(
                "Codex Last RateLimits Read Produced Current Snapshot",
                FormatNullableBool(projection.LastRateLimitsReadSucceeded)),
            DiagnosticsReportField.TimestampUtc(
                "Codex Cooldown Until UTC",
                projection.CooldownUntilUtc),
            DiagnosticsReportField.TimestampUtc(
                "Codex Backoff Until UTC",
                projection.BackoffUntilUtc),
            DiagnosticsReportField.Text(
                "Codex Snapshot Age Minutes",
                FormatNullableInt(projection.SnapshotAgeMinutes)),
            DiagnosticsReportField.Text(
                "Codex Stale After Minutes",
                FormatNullableInt(projection.StaleAfterMinutes)),
            DiagnosticsReportField.Text(
                "Codex Pending Account Switch",
                FormatBool(projection.PendingAccountSwitch)),
            DiagnosticsReportField.Text(
                "Codex Retained Previous Snapshot",
                FormatBool(projection.RetainedPreviousSnapshot)),
            DiagnosticsReportField.Text(
                "Codex Suppressed Usage",
                FormatBool(projection.SuppressedUsage)),
            DiagnosticsReportField.Text(
                "Codex Watcher Scheduler State",
                projection.WatcherSchedulerState),
            DiagnosticsReportField.Text(
                "Codex Watcher Last Change Kind",
                projection.WatcherLastChangeKind),
            DiagnosticsReportField.TimestampUtc(
                "Codex Watcher Cooldown Until UTC",
                projection.WatcherCooldownUntilUtc),
            DiagnosticsReportField.Text(
                "Codex Watcher Trailing Refresh Scheduled",
                FormatBool(projection.WatcherTrailingRefreshScheduled)),
            DiagnosticsReportField.Text(
                "Codex Watcher Event Dropped",
                FormatBool(projection.WatcherEventDropped)),
            DiagnosticsReportField.Text(
                "Codex Unavailable Reasons",
                projection.UnavailableReasons.Count == 0
                    ? "none"
                    : string.Join(",",
                        projection.UnavailableReasons)),
        ]);

        return fields;
    }

    /// <summary>
    /// Uses a three-step precedence: a presentation's own state; else a state derived from the
    /// detail's parsed runtime auth kind; else a state derived from the input's authoritative usage
    /// state. The last two both go through the status formatter with the same status, snapshot and
    /// outcome.
    /// </summary>
    private static CodexSettingsPresentationStateKind ResolvePresentationState(
        CodexDiagnosticsProjectionInput input,
        CodexCredentialStatus status,
        CodexUsageSnapshot snapshot,
        CodexAuthoritativeUsageReadOutcome outcome,
        CodexSettingsDiagnosticDetail? detail)
    {
        // A supplied presentation short-circuits all derivation, so snapshot and outcome don't
        // affect the state on this path.
        if (input.Presentation is { } presentation)
        {
            return presentation.StatusPresentation.PresentationState;
        }

        // Enum.TryParse returns false for a null or unmatched string, and this overload is
        // case-sensitive, so a detail kind that differs only in letter case falls through to the
        // last path.
        if (Enum.TryParse(
                detail?.RuntimeAuthStateKind,
                out CodexAppServerAuthoritativeAuthSnapshotKind runtimeKind))
        {
            CodexSettingsDiagnosticContext context = new()
            {
                AuthoritativeUsageState = new CodexAppServerAuthoritativeUsageState(
                    new CodexAppServerAuthoritativeAuthSnapshot(
                        runtimeKind,
                        null,
                        null,
                        null,
                        null,
                        null),
                    null),
                AppServerStartupState = input.AppServerStartupState,
                HadPriorUsableSnapshot = input.HadPriorUsableSnapshot
            };

            return CodexSettingsStatusFormatter.DerivePresentationState(
                status.Kind,
                snapshot,
                outcome,
                context);
        }

        // Used when there is neither a presentation nor a parseable detail kind; the input's
        // authoritative usage state may itself be null here.
        return CodexSettingsStatusFormatter.DerivePresentationState(
            status.Kind,
            snapshot,
            outcome,
            new CodexSettingsDiagnosticContext
            {
                AuthoritativeUsageState = input.AuthoritativeUsageState,
                AppServerStartupState = input.AppServerStartupState,
                HadPriorUsableSnapshot = input.HadPriorUsableSnapshot
            });
    }

    /// <summary>
    /// Adds at most two windows, primary then secondary. A window is added when it has usage, a
    /// reset time or a duration. So a window with only a reset time still appears, with Available
    /// false and Used Percent rendered as Unavailable.
    /// </summary>
    private static void AddQuotaWindows(
        ICollection<CodexDiagnosticsQuotaWindow> windows,
        CodexUsageSnapshot snapshot,
        DateTime? observedAtUtc)
    {
        if (snapshot.HasPrimaryUsageData ||
            snapshot.PrimaryResetsAtUtc.HasValue ||
            snapshot.PrimaryWindowMinutes.HasValue)
        {
            // Every window gets the snapshot-wide usage source, so both windows show the same
            // source category.
            windows.Add(new CodexDiagnosticsQuotaWindow(
                "5h",
                snapshot.HasPrimaryUsageData,
                snapshot.PrimaryUsedPercent,
                snapshot.PrimaryResetsAtUtc,
                observedAtUtc,
                snapshot.PrimaryWindowMinutes,
                ResolveUsageSource(snapshot)));
        }

        // Checked independently of the primary window, so the report can hold only the "7d" window
        // when primary data is absent.
        if (snapshot.HasSecondaryUsageData ||
            snapshot.SecondaryResetsAtUtc.HasValue ||
            snapshot.SecondaryWindowMinutes.HasValue)
        {
            windows.Add(new CodexDiagnosticsQuotaWindow(
                "7d",
                snapshot.HasSecondaryUsageData,
                snapshot.SecondaryUsedPercent,
                snapshot.SecondaryResetsAtUtc,
                observedAtUtc,
                snapshot.SecondaryWindowMinutes,
                ResolveUsageSource(snapshot)));
        }
    }

    /// <summary>
    /// Takes the first non-null of the snapshot's rate-limits time, its last-update time, the
    /// detail's last successful read, and the outcome's completion time. The completion time is
    /// used only if that read produced a snapshot. Example: RateLimitsObservedAtUtc null and
    /// LastUpdatedAtUtc 10:00 gives 10:00.
    /// </summary>
    private static DateTime? ResolveQuotaSnapshotObservedUtc(
        CodexUsageSnapshot snapshot,
        CodexSettingsDiagnosticDetail? detail,
        CodexAuthoritativeUsageReadOutcome outcome)
    {
        // Without usage data, no observation time is reported, even when the detail records an
        // earlier successful read.
        if (!snapshot.HasUsageData)
        {
            return null;
        }

        return snapshot.RateLimitsObservedAtUtc ??
            snapshot.LastUpdatedAtUtc ??
            detail?.LastSuccessfulQuotaReadUtc ??
            (outcome.ProducedUsageSnapshot ? outcome.CompletedAtUtc : null);
    }

    /// <summary>
    /// Adds reason codes from independent checks, in a fixed order, so several can hold at once.
    /// Example: a NotConnected credential, a non-Connected state and no usage data give
    /// "CredentialMissing", then the state name, then "UsageUnavailable", plus any later reasons
    /// that also hold.
    /// </summary>
    private static void AddUnavailableReasons(
        ICollection<string> reasons,
        CodexCredentialStatus status,
        CodexUsageSnapshot snapshot,
        CodexAuthoritativeUsageReadOutcome outcome,
        CodexSettingsDiagnosticDetail? detail,
        CodexSettingsPresentationStateKind state,
        CodexDiagnosticsProjectionInput input,
        bool retainedPreviousSnapshot)
    {
        // Credential kinds without a case here, such as OAuthTokenValid, add no credential reason.
        switch (status.Kind)
        {
            // A missing auth file yields two reasons: the missing credential and which storage
            // location went uninspected.
            case CodexCredentialStatusKind.AuthFileMissing:
                reasons.Add("CredentialMissing");
                // Only CodexHomeAuthFile selects the home-file reason; every other storage value,
                // including the enum default, reports the keyring reason.
                reasons.Add(status.UninspectedStorage ==
                    CodexUninspectedCredentialStorage.CodexHomeAuthFile
                        ? "CodexHomeAuthFileNotInspected"
                        : "KeyringAutoStorageNotInspected");
                break;
            case CodexCredentialStatusKind.NotConnected:
                reasons.Add("CredentialMissing");
                break;
            case CodexCredentialStatusKind.AuthFileCorrupt:
                reasons.Add("AuthFileCorrupt");
                break;
            case CodexCredentialStatusKind.AuthFilePermissionDenied:
                reasons.Add("AuthFilePermissionDenied");
                break;
            case CodexCredentialStatusKind.AuthFileInvalid:
                reasons.Add("AuthFileInvalid");
                break;
            case CodexCredentialStatusKind.OAuthTokenExpired:
                reasons.Add("CredentialExpired");
                break;
            case CodexCredentialStatusKind.OAuthTokenRejected:
                reasons.Add("CredentialRejected");
                break;
            case CodexCredentialStatusKind.UnsupportedApiKeyMode:
                reasons.Add("UnsupportedApiKeyMode");
                break;
            case CodexCredentialStatusKind.OAuthTokenUnknownExpiry:
                reasons.Add("CredentialExpiryUnknown");
                break;
        }

        // The state's enum name is used directly as a reason code, so new presentation states show
        // up here without changes to this method.
        if (state != CodexSettingsPresentationStateKind.Connected)
        {
            reasons.Add(state.ToString());
        }

        // The property pattern only matches a startup state that is present and not started; a
        // null startup state adds no reason.
        if (input.AppServerStartupState is { IsStarted: false })
        {
            reasons.Add("AppServerProcessUnavailable");
        }

        // Suppression counts when either the authoritative state asks for it or the detail carries
        // a non-blank suppression reason.
        if (input.AuthoritativeUsageState?.SuppressUsage == true ||
            IsSuppressedRuntime(detail))
        {
            reasons.Add("SuppressedRuntime");
        }

        // Same test as the projection's PendingAccountSwitch field, so that field and this reason
        // always agree.
        if (!snapshot.HasUsageData &&
            (snapshot.HasUsageReadBoundary ||
                snapshot.IsPendingPostSwitchActivity))
        {
            reasons.Add("PendingAccountSwitch");
        }

        // Uses the associated outcome, so a failed read that can't be tied to the current
        // credential adds no failure reason.
        if (outcome.Attempted && !outcome.ProducedUsageSnapshot)
        {
            reasons.Add("RateLimitsReadFailed");
        }

        // Both reasons below require Codex to be enabled and the state that marks a detected
        // credential whose quota read never succeeded.
        bool quotaReadNeverSucceeded = input.Enabled &&
            state ==
            CodexSettingsPresentationStateKind.AuthDetectedQuotaReadNeverSucceeded;
        // Added only when no read was attempted, no usage exists and a credential is present.
        if (quotaReadNeverSucceeded &&
            !outcome.Attempted &&
            !snapshot.HasUsageData &&
            CodexConnectionState.HasCredential(status))
        {
            reasons.Add("QuotaReadNotAttempted");
        }

        // Reads the raw input flag, not the resolved pending value, so this reason can appear even
        // when the resolver returned false, for example after an attempted read.
        if (quotaReadNeverSucceeded &&
            input.FirstUsageEstablishmentPending == true)
        {
            reasons.Add("FirstEstablishmentPending");
        }

        // Added whenever usage data is absent, regardless of the reasons above, so it often
        // appears alongside a more specific cause.
        if (!snapshot.HasUsageData)
        {
            reasons.Add("UsageUnavailable");
        }

        // Takes the already-trimmed retained flag, which is false whenever the latest rate-limits
        // read produced the current usage data.
        if (retainedPreviousSnapshot)
        {
            reasons.Add("RetainedPreviousSnapshot");
        }

        // The reason name is "RateLimits" followed by the status enum name. Only results present
        // and not successful match the pattern.
        if (input.LastRateLimitsReadResult is { IsSuccess: false } readResult)
        {
            reasons.Add("RateLimits" + readResult.Status);
        }

        if (input.AutoConnectSuppressed)
        {
            reasons.Add("AutoConnectSuppressed");
        }
    }

    /// <summary>
    /// Reads the events as ordered oldest to newest and takes the last one as the current scheduler
    /// state. An empty list yields Unavailable for both text values and false for both flags.
    /// </summary>
    private static CodexWatcherDiagnosticsProjection BuildWatcherProjection(
        IReadOnlyList<CodexRefreshDiagnosticEvent> events)
    {
        if (events.Count == 0)
        {
            return new CodexWatcherDiagnosticsProjection(
                Unavailable,
                Unavailable,
                false,
                false);
        }

        // Assumes chronological order; if the list were unordered, the reported state would come
        // from an arbitrary event.
        CodexRefreshDiagnosticEvent latest = events[events.Count - 1];
        bool trailingScheduled = false;
        bool eventDropped = false;
        // Both flags become true if any event in the list has that kind, even one older than the
        // latest event.
        foreach (CodexRefreshDiagnosticEvent diagnosticEvent in events)
        {
            trailingScheduled |= diagnosticEvent.Kind ==
                CodexRefreshDiagnosticKind.TrailingScheduled;
            eventDropped |= diagnosticEvent.Kind ==
                CodexRefreshDiagnosticKind.WatcherEventDropped;
        }

        // Known kinds map to camelCase labels, and any other kind falls back to its enum name, so
        // new kinds still render.
        string schedulerState = latest.Kind switch
        {
            CodexRefreshDiagnosticKind.CooldownDeferred => "cooldownDeferred",
            CodexRefreshDiagnosticKind.TrailingScheduled =>
                "trailingScheduled",
            CodexRefreshDiagnosticKind.RefreshStarted => "refreshStarted",
            CodexRefreshDiagnosticKind.RefreshSkippedInFlight =>
                "refreshSkippedInFlight",
            CodexRefreshDiagnosticKind.RefreshFailed => "refreshFailed",
            CodexRefreshDiagnosticKind.RefreshCompleted =>
                "refreshCompleted",
            CodexRefreshDiagnosticKind.WatcherEventDropped =>
                "eventDropped",
            _ => latest.Kind.ToString()
        };
        // The change kind comes from the latest event only, matching the scheduler state beside
        // it.
        return new CodexWatcherDiagnosticsProjection(
            schedulerState,
            latest.ChangeKind.ToString(),
            trailingScheduled,
            eventDropped);
    }

    /// <summary>
    /// Keeps events whose origin is the watcher, plus dropped-event records from any origin, and
    /// preserves their order for BuildWatcherProjection.
    /// </summary>
    private static IReadOnlyList<CodexRefreshDiagnosticEvent>
        FilterWatcherEvents(
            IReadOnlyList<CodexRefreshDiagnosticEvent> events)
    {
        // An empty input is returned as the same instance instead of allocating a new list.
        if (events.Count == 0)
        {
            return events;
        }

        List<CodexRefreshDiagnosticEvent> watcherEvents = [];
        foreach (CodexRefreshDiagnosticEvent diagnosticEvent in events)
        {
            if (diagnosticEvent.Origin ==
                    CodexUsageRefreshOrigin.Watcher ||
                diagnosticEvent.Kind ==
                    CodexRefreshDiagnosticKind.WatcherEventDropped)
            {
                watcherEvents.Add(diagnosticEvent);
            }
        }

        return watcherEvents;
    }

    /// <summary>
    /// A supplied cooldown wins outright. Otherwise the newest event with positive remaining
    /// cooldown gives its normalized timestamp plus that many milliseconds. Example: an event at
    /// 12:00:00 with 1500 ms remaining gives 12:00:01.5.
    /// </summary>
    private static DateTime? ResolveWatcherCooldownUntilUtc(
        DateTime? suppliedCooldownUntilUtc,
        IReadOnlyList<CodexRefreshDiagnosticEvent> events)
    {
        if (suppliedCooldownUntilUtc is not null)
        {
            return suppliedCooldownUntilUtc.Value;
        }

        for (int index = events.Count - 1; index >= 0; index--)
        {
            CodexRefreshDiagnosticEvent diagnosticEvent = events[index];
            // The relational pattern rejects null, zero and negative remaining times, so those
            // events are skipped and the scan moves to older ones.
            if (diagnosticEvent.RemainingCooldownMs is > 0)
            {
                // The timestamp is normalized to UTC before the offset is added, so the result is
                // expressed in UTC.
                return DiagnosticsTimestamp.NormalizeUtc(
                        diagnosticEvent.TimestampUtc)
                    .AddMilliseconds(diagnosticEvent.RemainingCooldownMs.Value);
            }
        }

        return null;
    }

    /// <summary>
    /// Gives "success" when connected and "fail" for the listed credential problems. Otherwise it
    /// gives "status" when a non-default presentation state exists, else "unknown". OAuthTokenValid
    /// and OAuthTokenUnknownExpiry are not in the failure list, so an unconnected valid token
    /// reports "status" or "unknown".
    /// </summary>
    private static string ResolveAuthResult(
        CodexCredentialStatus status,
        CodexSettingsPresentationStateKind state,
        bool connected)
    {
        if (connected)
        {
            return "success";
        }

        if (status.Kind is CodexCredentialStatusKind.AuthFileMissing or
            CodexCredentialStatusKind.AuthFileCorrupt or
            CodexCredentialStatusKind.AuthFilePermissionDenied or
            CodexCredentialStatusKind.AuthFileInvalid or
            CodexCredentialStatusKind.OAuthTokenRejected or
            CodexCredentialStatusKind.UnsupportedApiKeyMode or
            CodexCredentialStatusKind.OAuthTokenExpired or
            CodexCredentialStatusKind.NotConnected)
        {
            return "fail";
        }

        // Compares against the enum's default value, which is its zero member.
        return state != default(CodexSettingsPresentationStateKind)
            ? "status"
            : Unknown;
    }

    /// <summary>
    /// A presentation with non-blank text wins after trimming. Otherwise the input's message is
    /// trimmed, or Unavailable if it is blank.
    /// </summary>
    private static string ResolveStatusMessage(
        CodexRefreshPresentation? presentation,
        string? safeStatusMessage)
    {
        if (presentation is { } value &&
            !string.IsNullOrWhiteSpace(
                value.StatusPresentation.StatusText))
        {
            return value.StatusPresentation.StatusText.Trim();
        }

        return SafeOptional(safeStatusMessage);
    }

    /// <summary>
    /// A non-blank detail source is trimmed and used as is; otherwise the status source's enum name
    /// is reported.
    /// </summary>
    private static string ResolveCredentialSource(
        CodexCredentialStatus status,
        CodexSettingsDiagnosticDetail? detail)
    {
        string? source = detail?.CredentialSource;
        if (!string.IsNullOrWhiteSpace(source))
        {
            return source.Trim();
        }

        return status.Source.ToString();
    }

    /// <summary>
    /// Only app-server rate-limit data maps to "codexAppServer"; every other data status reports
    /// "none".
    /// </summary>
    private static string ResolveUsageSource(CodexUsageSnapshot snapshot)
    {
        return snapshot.UsageDataStatus == CodexUsageDataStatus.AppServerRateLimits
            ? "codexAppServer"
            : "none";
    }

    /// <summary>
    /// Uses a fixed precedence: an expired token always reports Expired, a read that can't be tied
    /// to the credential reports Unavailable, and only then does the mapper weigh snapshot,
    /// timestamps and retention. The chosen value is turned into text by the mapper's label
    /// formatter.
    /// </summary>
    private static string ResolveUsageProvenance(
        CodexCredentialStatus status,
        CodexUsageSnapshot snapshot,
        bool canAssociateQuotaReadWithCurrentCredential,
        DateTime? generatedAtUtc,
        DateTime? lastSuccessfulQuotaReadUtc,
        bool retainedPreviousSnapshot)
    {
        AiUsageProvenance provenance =
            status.Kind == CodexCredentialStatusKind.OAuthTokenExpired
                ? AiUsageProvenance.Expired
                : !canAssociateQuotaReadWithCurrentCredential
                    ? AiUsageProvenance.Unavailable
                    : AiUsageProvenanceMapper.MapCodex(
                        snapshot,
                        generatedAtUtc,
                        lastSuccessfulQuotaReadUtc,
                        retainedPreviousSnapshot);
        return AiUsageProvenanceMapper.FormatLabel(provenance);
    }

    /// <summary>
    /// Normalizes the detail's path. Blank gives "none". A path without "rateLimits" is only
    /// trimmed. A path with it collapses to one of two fixed strings, chosen by whether "updated"
    /// also occurs, ignoring letter case. Example: " Account/RateLimits/Updated " gives
    /// "account/rateLimits/updated", and "rateLimits read" gives "account/rateLimits/read".
    /// </summary>
    private static string ResolveQuotaReadPath(
        CodexSettingsDiagnosticDetail? detail)
    {
        string? path = detail?.QuotaReadPath;
        if (string.IsNullOrWhiteSpace(path))
        {
            return "none";
        }

        if (!path.Contains("rateLimits", StringComparison.OrdinalIgnoreCase))
        {
            return SafeOptional(path);
        }

        return path.Contains("updated", StringComparison.OrdinalIgnoreCase)
            ? "account/rateLimits/updated"
            : "account/rateLimits/read";
    }

    /// <summary>
    /// Fallback used only when there is no rate-limits read result. The labels differ in case:
    /// "notAttempted" versus "Succeeded" and "Failed".
    /// </summary>
    private static string ResolveRateLimitsReadStatus(
        CodexAuthoritativeUsageReadOutcome outcome)
    {
        if (!outcome.Attempted)
        {
            return "notAttempted";
        }

        return outcome.ProducedUsageSnapshot ? "Succeeded" : "Failed";
    }

    /// <summary>
    /// Returns false as soon as any blocking condition holds; since every early exit returns false,
    /// their order does not change the result. Only when none hold is the input's flag passed
    /// through, and that flag may be null.
    /// </summary>
    private static bool? ResolveFirstUsageEstablishmentPending(
        CodexDiagnosticsProjectionInput input,
        CodexCredentialStatus status,
        CodexUsageSnapshot snapshot,
        CodexAuthoritativeUsageReadOutcome outcome,
        CodexSettingsDiagnosticDetail? detail)
    {
        if (!input.Enabled)
        {
            return false;
        }

        // Usage data already present means the first establishment is complete, so nothing is
        // pending.
        if (snapshot.HasUsageData)
        {
            return false;
        }

        // Without a credential there is nothing to establish, so the flag is false rather than
        // unknown.
        if (!CodexConnectionState.HasCredential(status))
        {
            return false;
        }

        if (input.AuthoritativeUsageState?.SuppressUsage == true ||
            IsSuppressedRuntime(detail))
        {
            return false;
        }

        if (input.AppServerStartupState is { IsStarted: false })
        {
            return false;
        }

        // A pending account switch takes precedence over first establishment, so the flag is
        // cleared while the switch settles.
        if (snapshot.HasUsageReadBoundary ||
            snapshot.IsPendingPostSwitchActivity)
        {
            return false;
        }

        // Once a read was attempted, whatever its result, establishment is no longer reported as
        // pending.
        if (outcome.Attempted)
        {
            return false;
        }

        return input.FirstUsageEstablishmentPending;
    }

    /// <summary>
    /// Checks run in order and the first match wins. Unlike the pending resolver, there is no
    /// credential check here. So a missing credential lands in the final branch and reports
    /// "notPendingNoReadAttempted", because the pending flag was resolved to false.
    /// </summary>
    private static string ResolveFirstUsageEstablishmentState(
        CodexDiagnosticsProjectionInput input,
        CodexUsageSnapshot snapshot,
        CodexAuthoritativeUsageReadOutcome outcome,
        CodexSettingsDiagnosticDetail? detail,
        bool? firstUsageEstablishmentPending)
    {
        if (!input.Enabled)
        {
            return "disabled";
        }

        // Usage data present always reports "established", ahead of the suppression and app-server
        // checks.
        if (snapshot.HasUsageData)
        {
            return "established";
        }

        if (input.AuthoritativeUsageState?.SuppressUsage == true ||
            IsSuppressedRuntime(detail))
        {
            return "skippedSuppressedRuntime";
        }

        if (input.AppServerStartupState is { IsStarted: false })
        {
            return "blockedAppServerUnavailable";
        }

        if (snapshot.HasUsageReadBoundary ||
            snapshot.IsPendingPostSwitchActivity)
        {
            return "skippedAccountSwitchPending";
        }

        // An attempted read that produced a snapshot reports "established" even though the
        // snapshot checked above held no usage data.
        if (outcome.Attempted)
        {
            return outcome.ProducedUsageSnapshot
                ? "established"
                : "readAttemptedNoSnapshot";
        }

        // Only a true pending value looks at refresh history to say more precisely why
        // establishment is still pending.
        if (firstUsageEstablishmentPending == true)
        {
            return ResolvePendingFirstUsageEstablishmentState(
                input.RefreshEvents);
        }

        // False and null are told apart: false gives "notPendingNoReadAttempted", and null,
        // meaning unknown, gives "noReadAttempted".
        return firstUsageEstablishmentPending == false
            ? "notPendingNoReadAttempted"
            : "noReadAttempted";
    }

    /// <summary>
    /// Walks the full refresh list from newest to oldest and classifies only the first quota
    /// refresh event it finds. Watcher filtering does not apply here, so refreshes from any
    /// non-None origin count.
    /// </summary>
    private static string ResolvePendingFirstUsageEstablishmentState(
        IReadOnlyList<CodexRefreshDiagnosticEvent> refreshEvents)
    {
        for (int index = refreshEvents.Count - 1; index >= 0; index--)
        {
            CodexRefreshDiagnosticEvent diagnosticEvent =
                refreshEvents[index];
            if (!IsQuotaRefreshEvent(diagnosticEvent))
            {
                continue;
            }

            // A plain snapshot read is classed with a completed refresh, since both finished
            // without producing usage data here.
            return diagnosticEvent.Kind switch
            {
                CodexRefreshDiagnosticKind.RefreshStarted =>
                    "pendingRefreshRunning",
                CodexRefreshDiagnosticKind.RefreshSkippedInFlight =>
                    "pendingRefreshSkippedInFlight",
                CodexRefreshDiagnosticKind.RefreshFailed =>
                    "pendingAfterRefreshFailed",
                CodexRefreshDiagnosticKind.RefreshCompleted or
                    CodexRefreshDiagnosticKind.SnapshotRead =>
                    "pendingAfterRefreshCompletedNoSnapshot",
                _ => "pendingNoReadAttempted"
            };
        }

        // Reached for an empty list or one with no quota refresh events.
        return "pendingNoReadAttempted";
    }

    /// <summary>
    /// Events with origin None never count, whatever their kind. Only the five refresh and snapshot
    /// kinds qualify.
    /// </summary>
    private static bool IsQuotaRefreshEvent(
        CodexRefreshDiagnosticEvent diagnosticEvent)
    {
        return diagnosticEvent.Origin != CodexUsageRefreshOrigin.None &&
            diagnosticEvent.Kind is
                CodexRefreshDiagnosticKind.RefreshStarted or
                CodexRefreshDiagnosticKind.RefreshSkippedInFlight or
                CodexRefreshDiagnosticKind.RefreshCompleted or
                CodexRefreshDiagnosticKind.RefreshFailed or
                CodexRefreshDiagnosticKind.SnapshotRead;
    }

    /// <summary>
    /// Usage data already present is enough on its own, so a snapshot still counts when the
    /// credential check fails.
    /// </summary>
    private static bool CanAssociateQuotaReadWithCurrentCredential(
        CodexCredentialStatus status,
        CodexUsageSnapshot snapshot)
    {
        return snapshot.HasUsageData ||
            CodexConnectionState.HasCredential(status);
    }

    /// <summary>
    /// Returns "Unknown" for a missing state, the snapshot kind's enum name when one exists, and
    /// "NoSnapshot" otherwise. The null-forgiving access relies on HasSnapshot being true only when
    /// Snapshot holds a value.
    /// </summary>
    private static string ResolveRuntimeAuthState(
        CodexAppServerAuthoritativeUsageState? usageState)
    {
        if (usageState is null)
        {
            return "Unknown";
        }

        return usageState.Value.HasSnapshot
            ? usageState.Value.Snapshot!.Value.Kind.ToString()
            : "NoSnapshot";
    }

    /// <summary>
    /// Returns only true or false; the nullable type matches the detail-supplied value it stands in
    /// for. Every kind except AuthFileMissing, including NotConnected, reports that the file
    /// exists.
    /// </summary>
    private static bool? ResolveAuthFileExists(
        CodexCredentialStatusKind kind)
    {
        return kind != CodexCredentialStatusKind.AuthFileMissing;
    }

    /// <summary>
    /// Only the four auth-file kinds have their own label; every other kind, including NotConnected
    /// and expired tokens, reports "OK".
    /// </summary>
    private static string ResolveAuthFileParseStatus(
        CodexCredentialStatusKind kind)
    {
        return kind switch
        {
            CodexCredentialStatusKind.AuthFileMissing => "Missing",
            CodexCredentialStatusKind.AuthFileCorrupt => "Corrupt",
            CodexCredentialStatusKind.AuthFilePermissionDenied =>
                "PermissionDenied",
            CodexCredentialStatusKind.AuthFileInvalid => "Invalid",
            _ => "OK"
        };
    }

    /// <summary>
    /// Tri-state result: true if either the runtime or local email flag is true, false if either is
    /// false and neither is true, and null when both are null or detail is missing.
    /// </summary>
    private static bool? ResolveEmailPresent(
        CodexSettingsDiagnosticDetail? detail)
    {
        if (detail?.RuntimeEmailPresent == true ||
            detail?.LocalEmailPresent == true)
        {
            return true;
        }

        return detail?.RuntimeEmailPresent == false ||
                detail?.LocalEmailPresent == false
            ? false
            : null;
    }

    /// <summary>
    /// Fallback health label when the detail has none. AuthFileMissing, NotConnected and any
    /// unlisted kind all report "None".
    /// </summary>
    private static string BuildCredentialHealth(
        CodexCredentialStatusKind kind)
    {
        return kind switch
        {
            CodexCredentialStatusKind.OAuthTokenValid => "Healthy",
            CodexCredentialStatusKind.OAuthTokenUnknownExpiry =>
                "Unknown expiry",
            CodexCredentialStatusKind.OAuthTokenExpired => "Expired",
            CodexCredentialStatusKind.OAuthTokenRejected => "Rejected",
            CodexCredentialStatusKind.UnsupportedApiKeyMode => "Unsupported",
            CodexCredentialStatusKind.AuthFileCorrupt => "Corrupt",
            CodexCredentialStatusKind.AuthFilePermissionDenied =>
                "Permission denied",
            CodexCredentialStatusKind.AuthFileInvalid => "Invalid",
            _ => "None"
        };
    }

    /// <summary>
    /// Auth mode "chatgpt" wins in any letter case. Otherwise an API key reports "unsupported key
    /// mode", and anything else reports "N/A".
    /// </summary>
    private static string BuildCredentialScope(
        CodexCredentialStatus status)
    {
        if (string.Equals(
            status.AuthMode,
            "chatgpt",
            StringComparison.OrdinalIgnoreCase))
        {
            return "chatgpt";
        }

        return status.HasApiKey ? "unsupported key mode" : "N/A";
    }

    /// <summary>
    /// Counts non-blank entries after splitting on commas and trimming. Example: "a, ,b" gives 2.
    /// Entries that the label filter drops are still counted, so the count can be larger than the
    /// number of labels shown.
    /// </summary>
    private static int? CountBuckets(string? value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? null
            : value.Split(
                    ',',
                    StringSplitOptions.RemoveEmptyEntries |
                    StringSplitOptions.TrimEntries)
                .Length;
    }

    /// <summary>
    /// Keeps labels of at most 64 characters that contain no backslash, slash or '@', joined with
    /// commas. Example: "primary, a/b" gives "primary". When nothing survives, including blank
    /// input, the result is Unavailable.
    /// </summary>
    private static string SafeBucketLabels(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return Unavailable;
        }

        string[] labels = value.Split(
            ',',
            StringSplitOptions.RemoveEmptyEntries |
            StringSplitOptions.TrimEntries);
        List<string> safeLabels = new();
        foreach (string label in labels)
        {
            string trimmed = label.Trim();
            if (trimmed.Length <= 64 &&
                !trimmed.Contains('\\', StringComparison.Ordinal) &&
                !trimmed.Contains('/', StringComparison.Ordinal) &&
                !trimmed.Contains('@', StringComparison.Ordinal))
            {
                safeLabels.Add(trimmed);
            }
        }

        return safeLabels.Count == 0
            ? Unavailable
            : string.Join(",", safeLabels);
    }

    /// <summary>
    /// Gives whole minutes between generation and observation, rounded down, with negative ages
    /// clamped to 0. Example: generated 12:10:30 and observed 12:00:00 give 10.5, reported as 10;
    /// an observation later than generation reports 0. Either time missing gives null.
    /// </summary>
    private static int? CalculateSnapshotAgeMinutes(
        DateTime? generatedAtUtc,
        DateTime? observedAtUtc)
    {
        if (generatedAtUtc is null || observedAtUtc is null)
        {
            return null;
        }

        TimeSpan age = DiagnosticsTimestamp.NormalizeUtc(
                generatedAtUtc.Value) -
            DiagnosticsTimestamp.NormalizeUtc(observedAtUtc.Value);
        return age.TotalMinutes >= 0
            ? (int)Math.Floor(age.TotalMinutes)
            : 0;
    }

    /// <summary>
    /// A supplied result is ANDed with current usage data. Without one, no attempt gives null and
    /// an attempt reports whether usage data exists. Example: supplied true but no usage data gives
    /// false.
    /// </summary>
    private static bool? ResolveProducedCurrentSnapshot(
        bool? suppliedResult,
        bool attempted,
        CodexUsageSnapshot snapshot)
    {
        if (suppliedResult is not null)
        {
            return suppliedResult.Value && snapshot.HasUsageData;
        }

        if (!attempted)
        {
            return null;
        }

        return snapshot.HasUsageData;
    }

    /// <summary>
    /// Keeps the input's retained flag only when there is no current usage data, or when the last
    /// rate-limits read is not known to have produced it, meaning false or null. Example: retained
    /// true, usage present and last read true give false.
    /// </summary>
    private static bool ResolveRetainedPreviousSnapshot(
        bool retainedPreviousSnapshot,
        CodexUsageSnapshot snapshot,
        bool? lastRateLimitsReadProducedCurrentSnapshot)
    {
        if (!retainedPreviousSnapshot)
        {
            return false;
        }

        return !snapshot.HasUsageData ||
            lastRateLimitsReadProducedCurrentSnapshot != true;
    }

    /// <summary>
    /// Any non-blank suppression reason in the detail counts as suppressed; a missing detail does
    /// not.
    /// </summary>
    private static bool IsSuppressedRuntime(
        CodexSettingsDiagnosticDetail? detail)
    {
        return !string.IsNullOrWhiteSpace(detail?.SuppressionReason);
    }

    /// <summary>
    /// Yields true or null, never false, because a blank masked id can't show that the identity is
    /// absent.
    /// </summary>
    private static bool? HasMaskedIdentity(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : true;
    }

    /// <summary>
    /// Counts how many identifier, path, message or session values are present in status, detail
    /// and snapshot without being copied into any text field. Each of the ten checks adds at most
    /// one, so the result ranges from 0 to 10.
    /// </summary>
    private static int CountOmittedRawIdentifiers(
        CodexCredentialStatus status,
        CodexSettingsDiagnosticDetail? detail,
        CodexUsageSnapshot snapshot)
    {
        int count = 0;
        if (!string.IsNullOrWhiteSpace(status.AuthFilePath))
        {
            count++;
        }

        if (!string.IsNullOrWhiteSpace(status.DetailMessage))
        {
            count++;
        }

        if (!string.IsNullOrWhiteSpace(detail?.AuthFilePath))
        {
            count++;
        }

        if (!string.IsNullOrWhiteSpace(detail?.AccountIdMasked))
        {
            count++;
        }

        if (!string.IsNullOrWhiteSpace(detail?.LocalAccountIdMasked))
        {
            count++;
        }

        if (!string.IsNullOrWhiteSpace(detail?.RuntimeAccountIdMasked))
        {
            count++;
        }

        if (!string.IsNullOrWhiteSpace(
                detail?.AppServerExecutablePath))
        {
            count++;
        }

        if (!string.IsNullOrWhiteSpace(
                detail?.LastRateLimitsReadError))
        {
            count++;
        }

        if (!string.IsNullOrWhiteSpace(snapshot.ActiveSessionId))
        {
            count++;
        }

        if (!string.IsNullOrWhiteSpace(snapshot.ActiveSessionPath))
        {
            count++;
        }

        return count;
    }

    /// <summary>
    /// Returns the trimmed value, or the caller's fallback when the value is null, empty or
    /// whitespace.
    /// </summary>
    private static string SafeText(string? value, string fallback)
    {
        return string.IsNullOrWhiteSpace(value)
            ? fallback
            : value.Trim();
    }

    /// <summary>
    /// Same as SafeText with Unavailable as the fixed fallback.
    /// </summary>
    private static string SafeOptional(string? value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? Unavailable
            : value.Trim();
    }

    /// <summary>
    /// Produces lowercase text independent of culture; bool.ToString would give "True" and "False".
    /// </summary>
    private static string FormatBool(bool value)
    {
        return value ? "true" : "false";
    }

    /// <summary>
    /// A null value renders as Unavailable, so report readers can tell unknown apart from false.
    /// </summary>
    private static string FormatNullableBool(bool? value)
    {
        return value is null ? Unavailable : FormatBool(value.Value);
    }

    /// <summary>
    /// Uses invariant culture, so the digits never carry culture-specific formatting.
    /// </summary>
    private static string FormatNullableInt(int? value)
    {
        return value?.ToString(CultureInfo.InvariantCulture) ?? Unavailable;
    }

    /// <summary>
    /// Rounds to a whole number with invariant culture, so 42.6 gives "43". Null, NaN, infinite and
    /// negative values report Unavailable. Values above 100 are not capped.
    /// </summary>
    private static string FormatPercent(double? value)
    {
        return value is not null &&
            double.IsFinite(value.Value) &&
            value.Value >= 0
                ? value.Value.ToString("F0", CultureInfo.InvariantCulture)
                : Unavailable;
    }
}
