/*
 * Turns a credential status, a usage snapshot, an optional authoritative read outcome and optional
 * diagnostic context into the text and state values a settings page shows. Format derives one
 * presentation state first, then builds the status kind, the one-line status, the detail lines, a
 * source label, a hint and an optional diagnostic record; the hint is the part that depends on
 * that state. The diagnostic record repeats its values as an indented JSON string for copying,
 * with file paths, the current operation and built read errors passed through one redaction
 * helper. Reset-slot text for the 5h and 7d windows is shared by the status line, the usage line
 * and the hint. All members are static and keep no state between calls.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ResourceRadar.AiProviders.Codex;

internal static class CodexSettingsStatusFormatter
{
    /// <summary>
    /// Attached unchanged to every diagnostic record and to its copyable JSON as the scope note.
    /// </summary>
    private const string ScopeNoteText = "VS Code Codex extension and browser ChatGPT sessions are not visible to Resource Radar.";
    /// <summary>
    /// Narrower warning, chosen only when the failure text of a failing read contains one of the
    /// quota-fetch markers checked by ContainsQuotaFetchFailure.
    /// </summary>
    private const string QuotaDataUnavailableWarningText =
        "Warning: Codex quota data is unavailable. Check Codex account access, usage limits, or billing/credit status.";
    /// <summary>
    /// Broader warning, used for a failing read without a quota-fetch marker and for the
    /// app-server-unavailable, runtime-account-missing and unknown-auth-mode states.
    /// </summary>
    private const string AccountOrQuotaDataUnavailableWarningText =
        "Warning: Codex account or quota data is unavailable. Check Codex account access, usage limits, or billing/credit status.";
    /// <summary>
    /// Hint for the state where no authoritative read has been attempted yet.
    /// </summary>
    private const string QuotaNotReadYetText = "Codex quota has not been read yet.";
    /// <summary>
    /// Fallback account text when alignment yields no email to display.
    /// </summary>
    private const string NoEmailDataText = "No email data";

    /// <summary>
    /// The hint receives the read outcome only when the credential is ready; otherwise it gets
    /// default. The presentation state is still derived from the real outcome, so a failing read on
    /// an unready credential shows the broader warning, because an empty outcome never matches a
    /// quota-fetch marker.
    /// </summary>
    public static CodexSettingsStatusPresentation Format(
        CodexCredentialStatus credentialStatus,
        CodexUsageSnapshot snapshot,
        CodexAuthoritativeUsageReadOutcome authoritativeReadOutcome = default,
        CodexSettingsDiagnosticContext diagnosticContext = default)
    {
        // isReady gates the status kind, whether reset slots are appended to the status line, the
        // refresh guidance in the usage line, and whether the hint sees the read outcome.
        bool isReady = CodexConnectionState.IsReady(credentialStatus);
        // Computed before the hint because BuildHintText keys its account and quota warnings on
        // this state.
        var presentationState = DerivePresentationState(credentialStatus.Kind, snapshot, authoritativeReadOutcome, diagnosticContext);
        var diagnosticDetail = BuildDiagnosticDetail(credentialStatus, snapshot, authoritativeReadOutcome, diagnosticContext);

        return new CodexSettingsStatusPresentation(
            ResolveKind(credentialStatus.Kind, snapshot.HasUsageData, isReady),
            BuildStatusText(credentialStatus.Kind, snapshot, isReady),
            BuildDetailText(credentialStatus, snapshot, isReady),
            snapshot.HasUsageData ? GetSourceLabel(snapshot.UsageDataStatus) : null,
            BuildHintText(credentialStatus, presentationState, snapshot, isReady ? authoritativeReadOutcome : default),
            presentationState,
            diagnosticDetail);
    }

    /// <summary>
    /// Only AppServerRateLimits maps to a label; every other status gives null. Format also passes
    /// null whenever the snapshot has no usage data.
    /// </summary>
    internal static string? GetSourceLabel(CodexUsageDataStatus usageDataStatus)
    {
        return usageDataStatus switch
        {
            CodexUsageDataStatus.AppServerRateLimits => "App server",
            _ => null
        };
    }

    /// <summary>
    /// The prefix matches the OAuthTokenValid status label. Reset slots are appended whether or not
    /// the snapshot holds usage data.
    /// </summary>
    public static string BuildSettingsStatusText(CodexUsageSnapshot snapshot)
    {
        return "Token found (Codex) - " + BuildSettingsResetSlotText(snapshot);
    }

    public static string EnsureSettingsStatusResetSlots(string statusText)
    {
        // Blank or null input becomes "Unknown"; other input is trimmed before the slot check and
        // before being returned.
        string normalized = NormalizeSummaryValue(statusText) ?? "Unknown";
        // Text that already names both windows is returned as-is. For example, "Token found
        // (Codex)" contains neither "5h:" nor "7d:", so slots built from a snapshot constructed
        // with zeros and false are appended after " - ".
        return HasSettingsResetSlotText(normalized)
            ? normalized
            : normalized + " - " + BuildSettingsResetSlotText(new CodexUsageSnapshot(0, 0, false));
    }

    /// <summary>
    /// The email comes only from the alignment decision. An account type is added only when a
    /// runtime snapshot exists and the displayed email came from the runtime. With a runtime
    /// snapshot but no display email, the method skips the else branch and returns the "No email
    /// data" text.
    /// </summary>
    public static string BuildSettingsAccountText(
        CodexAppServerAuthoritativeUsageState runtimeState,
        CodexUsageSnapshot usageSnapshot = default,
        CodexAuthMetadataSnapshot? authMetadata = null)
    {
        var alignment = CodexAccountAlignment.Evaluate(authMetadata, runtimeState);
        if (runtimeState.HasSnapshot)
        {
            // HasSnapshot was checked on the line above, so the value is read directly.
            var authSnapshot = runtimeState.Snapshot!.Value;
            // A plan type other than "chatgpt" wins over the runtime account type. For example,
            // plan "pro_lite" displays as "Account: <email> (Pro)", while plan "chatgpt" falls
            // back to the runtime account type.
            var accountType = CanShowCodexAccountType(alignment)
                ? ResolveCodexAccountType(authSnapshot.AccountType, usageSnapshot.PlanType)
                : null;
            if (alignment.DisplayEmail is not null)
            {
                return accountType is null
                    ? "Account: " + alignment.DisplayEmail
                    : $"Account: {alignment.DisplayEmail} ({accountType})";
            }
        }
        else if (alignment.DisplayEmail is not null)
        {
            return "Account: " + alignment.DisplayEmail;
        }

        return "Account: " + NoEmailDataText;
    }

    /// <summary>
    /// Requires the runtime to be both the chosen email source and a holder of an email, so a type
    /// label is never paired with an email that came from local metadata.
    /// </summary>
    private static bool CanShowCodexAccountType(CodexAccountAlignmentDecision alignment)
    {
        return alignment.DisplayEmailSource == CodexAccountEmailSource.Runtime && alignment.HasRuntimeEmail;
    }

    public static string BuildSettingsDataSourceText()
    {
        return "Data Source: Account is read from Codex app-server when available; quota is read via account/rateLimits using local ChatGPT sign-in.";
    }

    /// <summary>
    /// Ordered checks where the first match wins: credential-file and token failures, then runtime
    /// auth snapshot kinds, then an unstarted app-server without usage, then present usage, then an
    /// account-switch boundary, then the read outcome. OAuthTokenValid and OAuthTokenUnknownExpiry
    /// fall through the switch to the later checks.
    /// </summary>
    internal static CodexSettingsPresentationStateKind DerivePresentationState(
        CodexCredentialStatusKind credentialKind,
        CodexUsageSnapshot snapshot,
        CodexAuthoritativeUsageReadOutcome authoritativeReadOutcome,
        CodexSettingsDiagnosticContext diagnosticContext)
    {
        // NotConnected shares the AuthFileMissing state, so both render the same presentation
        // state.
        switch (credentialKind)
        {
            case CodexCredentialStatusKind.AuthFileMissing:
            case CodexCredentialStatusKind.NotConnected:
                return CodexSettingsPresentationStateKind.AuthFileMissing;
            case CodexCredentialStatusKind.AuthFileCorrupt:
                return CodexSettingsPresentationStateKind.AuthFileCorrupt;
            case CodexCredentialStatusKind.AuthFilePermissionDenied:
                return CodexSettingsPresentationStateKind.AuthFilePermissionDenied;
            case CodexCredentialStatusKind.AuthFileInvalid:
                return CodexSettingsPresentationStateKind.AuthFileInvalid;
            case CodexCredentialStatusKind.OAuthTokenExpired:
                return CodexSettingsPresentationStateKind.CredentialExpired;
            case CodexCredentialStatusKind.OAuthTokenRejected:
                return CodexSettingsPresentationStateKind.CredentialRejected;
            case CodexCredentialStatusKind.UnsupportedApiKeyMode:
                return CodexSettingsPresentationStateKind.UnsupportedMode;
        }

        // Missing-account runtime kinds outrank everything after them, including snapshots that
        // carry usage data.
        if (diagnosticContext.AuthoritativeUsageState is { } authState
            && authState.HasSnapshot
            && authState.Snapshot!.Value.Kind is CodexAppServerAuthoritativeAuthSnapshotKind.ManagedChatGptMissingAccount
            or CodexAppServerAuthoritativeAuthSnapshotKind.HostOwnedChatGptAuthTokensMissingAccount)
        {
            return CodexSettingsPresentationStateKind.AuthDetectedButRuntimeAccountMissing;
        }

        if (diagnosticContext.AuthoritativeUsageState is { } authState2
            && authState2.HasSnapshot
            && authState2.Snapshot!.Value.Kind == CodexAppServerAuthoritativeAuthSnapshotKind.UnknownAuthMode)
        {
            return CodexSettingsPresentationStateKind.RuntimeUnknownAuthMode;
        }

        // An unstarted app-server counts only when there is no usage data; when usage exists, the
        // usage checks below decide.
        if (diagnosticContext.AppServerStartupState is { } startup
            && !startup.IsStarted
            && !snapshot.HasUsageData)
        {
            return CodexSettingsPresentationStateKind.AppServerProcessUnavailable;
        }

        if (snapshot.HasUsageData)
        {
            // Connected needs OAuthTokenValid. With no runtime state at all, auth counts as
            // available; with runtime state present, it also needs a snapshot that does not
            // suppress usage. For example, a valid token plus a runtime state lacking a snapshot
            // yields UsageUnavailableNoActivity, and OAuthTokenUnknownExpiry with usage always
            // does.
            bool authAvailableForCurrentUsage = credentialKind == CodexCredentialStatusKind.OAuthTokenValid
                && (diagnosticContext.AuthoritativeUsageState is not { } authValue
                    || (authValue.HasSnapshot && !authValue.SuppressUsage));

            return authAvailableForCurrentUsage
                ? CodexSettingsPresentationStateKind.Connected
                : CodexSettingsPresentationStateKind.UsageUnavailableNoActivity;
        }

        if (snapshot.HasUsageReadBoundary)
        {
            // A null HadPriorUsableSnapshot is treated as true, so only an explicit false turns a
            // boundary into UsageUnavailableNoActivity instead of a pending account switch.
            return diagnosticContext.HadPriorUsableSnapshot.GetValueOrDefault(true)
                ? CodexSettingsPresentationStateKind.UsagePendingAccountSwitch
                : CodexSettingsPresentationStateKind.UsageUnavailableNoActivity;
        }

        // A read was attempted but produced no usage snapshot.
        if (authoritativeReadOutcome.Attempted && !authoritativeReadOutcome.ProducedUsageSnapshot)
        {
            return CodexSettingsPresentationStateKind.AuthDetectedQuotaReadFailing;
        }

        // No read attempt is on record.
        if (!authoritativeReadOutcome.Attempted)
        {
            return CodexSettingsPresentationStateKind.AuthDetectedQuotaReadNeverSucceeded;
        }

        // Reached only when a read was attempted and produced a snapshot, yet the snapshot shows
        // neither usage data nor a boundary.
        return CodexSettingsPresentationStateKind.UsageUnavailableNoActivity;
    }

    /// <summary>
    /// Returns null when the context carries no metadata, states, timestamps, operation or path and
    /// no read was attempted. The restart count, bucket ids and last-attempt success or error alone
    /// do not make a record.
    /// </summary>
    private static CodexSettingsDiagnosticDetail? BuildDiagnosticDetail(
        CodexCredentialStatus credentialStatus,
        CodexUsageSnapshot snapshot,
        CodexAuthoritativeUsageReadOutcome authoritativeReadOutcome,
        CodexSettingsDiagnosticContext diagnosticContext)
    {
        if (diagnosticContext.AuthMetadata is null
            && diagnosticContext.AuthoritativeUsageState is null
            && diagnosticContext.AppServerStartupState is null
            && diagnosticContext.AccountDataCheckUtc is null
            && diagnosticContext.LastQuotaAttemptUtc is null
            && diagnosticContext.LastSuccessfulQuotaReadUtc is null
            && string.IsNullOrWhiteSpace(diagnosticContext.CurrentOperation)
            && string.IsNullOrWhiteSpace(diagnosticContext.QuotaReadPath)
            && !authoritativeReadOutcome.Attempted)
        {
            return null;
        }

        // A path from local metadata takes priority over the path on the credential status.
        string authFilePath = diagnosticContext.AuthMetadata?.AuthFilePath
            ?? credentialStatus.AuthFilePath;
        // Existence is inferred from the credential kind rather than checked on disk, so every
        // kind except AuthFileMissing, including NotConnected, reports true.
        bool authFileExists = credentialStatus.Kind != CodexCredentialStatusKind.AuthFileMissing;
        DateTime? authFileLastWriteUtc = diagnosticContext.AuthMetadata?.AuthFileLastWriteUtc;
        // Kinds that are not file errors, such as OAuthTokenExpired, report "OK" because the file
        // itself was parsed.
        string authFileParseStatus = credentialStatus.Kind switch
        {
            CodexCredentialStatusKind.AuthFileMissing => "Missing",
            CodexCredentialStatusKind.AuthFileCorrupt => "Corrupt (JSON parse error)",
            CodexCredentialStatusKind.AuthFilePermissionDenied => "Permission denied",
            CodexCredentialStatusKind.AuthFileInvalid => "Invalid",
            _ => "OK"
        };

        string credentialSource = credentialStatus.Source.ToString();
        string credentialHealth = BuildCredentialHealth(credentialStatus.Kind);
        string credentialScope = BuildCredentialScope(credentialStatus);

        // The masked account id comes only from local auth metadata, never from the runtime state.
        string? accountIdMasked = diagnosticContext.AuthMetadata?.AccountId is { } accountId
            ? CodexAccountIdMasker.MaskAccountId(accountId)
            : null;

        var accountProjection = BuildDiagnosticAccountAlignment(diagnosticContext);
        // Stays "Unknown" with no runtime state, becomes "NoSnapshot" when a state has no
        // snapshot, and otherwise becomes the snapshot kind's enum name.
        string runtimeAuthStateKind = "Unknown";
        string? runtimePlanType = null;
        string? suppressionReason = null;

        if (diagnosticContext.AuthoritativeUsageState is { } authState)
        {
            if (authState.HasSnapshot)
            {
                var authSnapshot = authState.Snapshot!.Value;
                runtimeAuthStateKind = authSnapshot.Kind.ToString();
                // A suppression reason is recorded only when the runtime snapshot suppresses
                // usage.
                if (authSnapshot.SuppressUsage)
                {
                    suppressionReason = BuildSuppressionReason(authSnapshot.Kind);
                }
            }
            else
            {
                runtimeAuthStateKind = "NoSnapshot";
            }
        }

        // Taken from the usage snapshot, not from the runtime auth snapshot.
        runtimePlanType = snapshot.PlanType;

        // "Unknown" when no startup state was supplied; otherwise the startup status enum name.
        string appServerProcessState = diagnosticContext.AppServerStartupState is { } startupState
            ? startupState.Status.ToString()
            : "Unknown";
        string? appServerExecutableSource = diagnosticContext.AppServerStartupState is { } startupSrc
            ? CodexExecutableLocationDiagnostics.FormatSource(startupSrc.ExecutableLocation)
            : null;
        // Redacted here and again inside BuildCopyableJson.
        string? appServerExecutablePath = SanitizeDiagnosticText(
            diagnosticContext.AppServerStartupState?.ExecutableLocation?.ExecutablePath);

        // Context values win, and the read outcome fills the gap only when a read was attempted.
        // For example, with no context timestamp and an attempt completed at time T, the result is
        // T; with no attempt, it stays null.
        DateTime? lastQuotaAttemptUtc = diagnosticContext.LastQuotaAttemptUtc
            ?? (authoritativeReadOutcome.Attempted ? authoritativeReadOutcome.CompletedAtUtc : null);
        bool? lastQuotaAttemptSucceeded = diagnosticContext.LastQuotaAttemptSucceeded
            ?? (authoritativeReadOutcome.Attempted ? authoritativeReadOutcome.ProducedUsageSnapshot : null);
        // The error fallback applies only when the outcome reports a failure and is built through
        // BuildReadError, which redacts it. A context-supplied error is used as given.
        string? lastQuotaAttemptError = diagnosticContext.LastQuotaAttemptError
            ?? (authoritativeReadOutcome.HasFailure ? BuildReadError(authoritativeReadOutcome) : null);

        // Falls back, when usage data exists, to the rate-limit observation time and then to the
        // snapshot's last update time; without usage data it stays null.
        DateTime? lastSuccessfulQuotaReadUtc = diagnosticContext.LastSuccessfulQuotaReadUtc
            ?? (snapshot.HasUsageData
                ? snapshot.RateLimitsObservedAtUtc ?? snapshot.LastUpdatedAtUtc
                : null);

        string? currentOperation = SanitizeDiagnosticText(diagnosticContext.CurrentOperation);
        string? quotaReadPath = CodexUsageFreshnessFormatter.BuildQuotaReadPathText(
            snapshot,
            authoritativeReadOutcome,
            diagnosticContext.QuotaReadPath);

        // Null or empty bucket arrays give null; otherwise the ids are joined with ", ".
        string? lastPayloadBuckets = diagnosticContext.LastPayloadBucketIds is { Length: > 0 } buckets
            ? string.Join(", ", buckets)
            : null;

        string? quotaFreshnessDetail = CodexUsageFreshnessFormatter.BuildQuotaUnchangedHint(snapshot);

        int? snapshotAgeMinutes = null;
        // Local and Unspecified times are converted with ToUniversalTime, which treats Unspecified
        // as local time.
        if (snapshot.RateLimitsObservedAtUtc is { } observedAt)
        {
            var observedUtc = observedAt.Kind == DateTimeKind.Utc
                ? observedAt
                : observedAt.ToUniversalTime();
            var ageSpan = DateTime.UtcNow - observedUtc;
            // A timestamp in the future leaves the age null rather than negative. The cast
            // truncates, so an observation 125 seconds old gives TotalMinutes 2.08, which becomes
            // 2.
            if (ageSpan >= TimeSpan.Zero)
            {
                snapshotAgeMinutes = (int)ageSpan.TotalMinutes;
            }
        }

        // Startup failure outranks runtime auth problems, which in turn outrank a rate-limit read
        // failure.
        string? lifecycleFailureStep = BuildLifecycleFailureStep(diagnosticContext.AppServerStartupState, diagnosticContext.AuthoritativeUsageState, authoritativeReadOutcome);

        // Built from the same locals as the record below, so the copied JSON and the displayed
        // fields agree.
        string copyableJson = BuildCopyableJson(
            authFilePath, authFileExists, authFileLastWriteUtc, authFileParseStatus,
            accountIdMasked, accountProjection.AccountAlignment, accountProjection.LocalAccountIdMasked, accountProjection.RuntimeAccountIdMasked,
            accountProjection.LocalEmailPresent, accountProjection.RuntimeEmailPresent,
            credentialSource, credentialHealth, credentialScope,
            runtimeAuthStateKind, runtimePlanType,
            appServerProcessState, appServerExecutableSource, appServerExecutablePath,
            diagnosticContext.AppServerRestartCount, lifecycleFailureStep,
            diagnosticContext.AccountDataCheckUtc,
            lastQuotaAttemptUtc, lastQuotaAttemptSucceeded, lastQuotaAttemptError,
            lastSuccessfulQuotaReadUtc, currentOperation, quotaReadPath,
            lastPayloadBuckets, quotaFreshnessDetail, suppressionReason,
            snapshotAgeMinutes, ScopeNoteText);

        // The LastRateLimitsRead values repeat the LastQuotaAttempt values.
        return new CodexSettingsDiagnosticDetail
        {
            AuthFilePath = authFilePath,
            AuthFileExists = authFileExists,
            AuthFileLastWriteUtc = authFileLastWriteUtc,
            AuthFileParseStatus = authFileParseStatus,
            AccountIdMasked = accountIdMasked,
            AccountAlignment = accountProjection.AccountAlignment,
            LocalAccountIdMasked = accountProjection.LocalAccountIdMasked,
            RuntimeAccountIdMasked = accountProjection.RuntimeAccountIdMasked,
            LocalEmailPresent = accountProjection.LocalEmailPresent,
            RuntimeEmailPresent = accountProjection.RuntimeEmailPresent,
            CredentialSource = credentialSource,
            CredentialHealth = credentialHealth,
            CredentialScope = credentialScope,
            RuntimeAuthStateKind = runtimeAuthStateKind,
            RuntimePlanType = runtimePlanType,
            AppServerProcessState = appServerProcessState,
            AppServerExecutableSource = appServerExecutableSource,
            AppServerExecutablePath = appServerExecutablePath,
            AppServerRestartCount = diagnosticContext.AppServerRestartCount,
            AccountDataCheckUtc = diagnosticContext.AccountDataCheckUtc,
            LastQuotaAttemptUtc = lastQuotaAttemptUtc,
            LastQuotaAttemptSucceeded = lastQuotaAttemptSucceeded,
            LastQuotaAttemptError = lastQuotaAttemptError,
            LastSuccessfulQuotaReadUtc = lastSuccessfulQuotaReadUtc,
            CurrentOperation = currentOperation,
            QuotaReadPath = quotaReadPath,
            LastRateLimitsReadUtc = lastQuotaAttemptUtc,
            LastRateLimitsReadSucceeded = lastQuotaAttemptSucceeded,
            LastRateLimitsReadError = lastQuotaAttemptError,
            LastPayloadBuckets = lastPayloadBuckets,
            QuotaFreshnessDetail = quotaFreshnessDetail,
            SuppressionReason = suppressionReason,
            SnapshotAgeMinutes = snapshotAgeMinutes,
            LifecycleFailureStep = lifecycleFailureStep,
            ScopeNote = ScopeNoteText,
            CopyableJson = copyableJson
        };
    }

    /// <summary>
    /// Groups the alignment fields that both the record and the JSON need. The nullable bools keep
    /// "unknown" distinct from false.
    /// </summary>
    private readonly record struct DiagnosticAccountAlignmentProjection(
        string AccountAlignment,
        string? LocalAccountIdMasked,
        string? RuntimeAccountIdMasked,
        bool? LocalEmailPresent,
        bool? RuntimeEmailPresent);

    private static DiagnosticAccountAlignmentProjection BuildDiagnosticAccountAlignment(
        CodexSettingsDiagnosticContext diagnosticContext)
    {
        // With neither local metadata nor runtime state, alignment is "Unknown" and every other
        // field is null.
        if (diagnosticContext.AuthMetadata is null && diagnosticContext.AuthoritativeUsageState is null)
        {
            return new DiagnosticAccountAlignmentProjection("Unknown", null, null, null, null);
        }

        // A missing runtime state is replaced with an empty state so Evaluate always receives one;
        // the metadata may still be null.
        var alignment = CodexAccountAlignment.Evaluate(
            diagnosticContext.AuthMetadata,
            diagnosticContext.AuthoritativeUsageState ?? new CodexAppServerAuthoritativeUsageState(null, null));

        return new DiagnosticAccountAlignmentProjection(
            alignment.Kind.ToString(),
            alignment.LocalAccountIdMasked,
            alignment.RuntimeAccountIdMasked,
            alignment.HasLocalEmail,
            alignment.HasRuntimeEmail);
    }

    /// <summary>
    /// Returns the first failing step in lifecycle order: process launch, then runtime auth, then
    /// the rate-limits read. Returns null when none applies.
    /// </summary>
    private static string? BuildLifecycleFailureStep(
        CodexAppServerStartupState? startupState,
        CodexAppServerAuthoritativeUsageState? authoritativeUsageState,
        CodexAuthoritativeUsageReadOutcome authoritativeReadOutcome)
    {
        if (startupState is { } startup && !startup.IsStarted)
        {
            // NotStarted is checked first. Then an Unsuitable process start status reports the
            // executable as not found, together with its source. Any other status reports a failed
            // launch, naming the process start status when one exists; for example, a null status
            // gives "Process launch: failed".
            return startup.Status switch
            {
                CodexAppServerStartupStatus.NotStarted => "Process launch: not started",
                _ when startup.ProcessStartStatus == CodexAppServerProcessStartStatus.Unsuitable =>
                    "Process launch: executable not found (" + CodexExecutableLocationDiagnostics.FormatSource(startup.ExecutableLocation) + ")",
                _ => startup.ProcessStartStatus == null ? "Process launch: failed" : "Process launch: failed (" + startup.ProcessStartStatus.Value + ")"
            };
        }

        if (authoritativeUsageState is { } authState && authState.HasSnapshot)
        {
            var authSnapshot = authState.Snapshot!.Value;
            // Snapshot kinds not listed give null and fall through to the read-failure check.
            string? authStep = authSnapshot.Kind switch
            {
                CodexAppServerAuthoritativeAuthSnapshotKind.LoggedOut =>
                    "Runtime auth: logged out from ChatGPT session",
                CodexAppServerAuthoritativeAuthSnapshotKind.UnsupportedApiKey =>
                    "Runtime auth: API key only - quota monitoring requires ChatGPT sign-in",
                CodexAppServerAuthoritativeAuthSnapshotKind.ManagedChatGptMissingAccount =>
                    "Runtime auth: ChatGPT auth mode but account identity not exposed",
                CodexAppServerAuthoritativeAuthSnapshotKind.HostOwnedChatGptAuthTokensMissingAccount =>
                    "Runtime auth: host-owned tokens but account identity not exposed",
                CodexAppServerAuthoritativeAuthSnapshotKind.UnknownAuthMode =>
                    "Runtime auth: unrecognized auth mode",
                _ => null
            };
            if (authStep is not null)
            {
                return authStep;
            }
        }

        if (authoritativeReadOutcome.HasFailure)
        {
            // Uses the failure summary alone, without the technical suffix and without the
            // redaction that BuildReadError applies.
            return "Rate limits read: " + authoritativeReadOutcome.FailureSummary;
        }

        return null;
    }

    /// <summary>
    /// Returns the kind name plus an explanation for the five listed kinds; any other kind returns
    /// its bare enum name.
    /// </summary>
    private static string? BuildSuppressionReason(CodexAppServerAuthoritativeAuthSnapshotKind kind)
    {
        return kind switch
        {
            CodexAppServerAuthoritativeAuthSnapshotKind.LoggedOut =>
                "LoggedOut - no active ChatGPT session in app-server",
            CodexAppServerAuthoritativeAuthSnapshotKind.UnsupportedApiKey =>
                "UnsupportedApiKey - quota monitoring requires ChatGPT sign-in",
            CodexAppServerAuthoritativeAuthSnapshotKind.ManagedChatGptMissingAccount =>
                "ManagedChatGptMissingAccount - auth mode is chatgpt but no account identity is exposed",
            CodexAppServerAuthoritativeAuthSnapshotKind.HostOwnedChatGptAuthTokensMissingAccount =>
                "HostOwnedChatGptAuthTokensMissingAccount - host-owned auth tokens present but no account identity exposed",
            CodexAppServerAuthoritativeAuthSnapshotKind.UnknownAuthMode =>
                "UnknownAuthMode - app-server reported an unrecognized authentication mode",
            _ => kind.ToString()
        };
    }

    /// <summary>
    /// AuthFileMissing and NotConnected both read "None"; kinds not listed read "Unknown".
    /// </summary>
    private static string BuildCredentialHealth(CodexCredentialStatusKind kind)
    {
        return kind switch
        {
            CodexCredentialStatusKind.OAuthTokenValid => "Healthy",
            CodexCredentialStatusKind.OAuthTokenUnknownExpiry => "Unknown expiry",
            CodexCredentialStatusKind.OAuthTokenExpired => "Expired",
            CodexCredentialStatusKind.OAuthTokenRejected => "Rejected",
            CodexCredentialStatusKind.UnsupportedApiKeyMode => "Unsupported",
            CodexCredentialStatusKind.AuthFileCorrupt => "Corrupt",
            CodexCredentialStatusKind.AuthFilePermissionDenied => "Permission denied",
            CodexCredentialStatusKind.AuthFileInvalid => "Invalid",
            CodexCredentialStatusKind.AuthFileMissing => "None",
            CodexCredentialStatusKind.NotConnected => "None",
            _ => "Unknown"
        };
    }

    /// <summary>
    /// Compares the trimmed auth mode case-insensitively. "chatgpt" maps to itself, the four
    /// key-mode spellings map to "unsupported key mode", and any other non-blank mode is returned
    /// trimmed. With no mode, HasApiKey decides. For example, " API-KEY " trims to "API-KEY" and
    /// maps to "unsupported key mode".
    /// </summary>
    private static string BuildCredentialScope(CodexCredentialStatus status)
    {
        string? authMode = NormalizeSummaryValue(status.AuthMode);
        if (string.Equals(authMode, "chatgpt", StringComparison.OrdinalIgnoreCase))
        {
            return "chatgpt";
        }

        if (authMode is not null
            && (string.Equals(authMode, "api_key", StringComparison.OrdinalIgnoreCase)
                || string.Equals(authMode, "api-key", StringComparison.OrdinalIgnoreCase)
                || string.Equals(authMode, "apikey", StringComparison.OrdinalIgnoreCase)
                || string.Equals(authMode, "openai_api_key", StringComparison.OrdinalIgnoreCase)))
        {
            return "unsupported key mode";
        }

        if (authMode is not null)
        {
            return authMode;
        }

        return status.HasApiKey
            ? "unsupported key mode"
            : "N/A";
    }

    /// <summary>
    /// Returns null when the summary is blank. Otherwise it returns the redacted summary, followed
    /// by the redacted technical suffix in parentheses when that suffix is non-blank; for example,
    /// "timeout" and "code 5" give "timeout (code 5)".
    /// </summary>
    private static string? BuildReadError(CodexAuthoritativeUsageReadOutcome outcome)
    {
        if (string.IsNullOrWhiteSpace(outcome.FailureSummary))
        {
            return null;
        }

        string? summary = SanitizeDiagnosticText(outcome.FailureSummary);
        string? technical = SanitizeDiagnosticText(outcome.FailureTechnicalSuffix);

        return string.IsNullOrWhiteSpace(technical)
            ? summary
            : summary + " (" + technical + ")";
    }

    /// <summary>
    /// The single redaction point for diagnostic text; every caller in this class goes through it.
    /// </summary>
    internal static string? SanitizeDiagnosticText(string? value)
    {
        return AiServiceDiagnosticPresentation.RedactSensitiveValue(value);
    }

    /// <summary>
    /// Produces two views of the same values. One is a "common" section built by the shared helper
    /// from four dictionaries: credential, account, quota timing and app-server. The others are
    /// nested Codex-specific objects whose timestamps are round-trip "o" strings in invariant
    /// culture. The common dictionaries pass DateTime values straight to the helper.
    /// </summary>
    internal static string BuildCopyableJson(
        string? authFilePath,
        bool authFileExists,
        DateTime? authFileLastWriteUtc,
        string? authFileParseStatus,
        string? accountIdMasked,
        string? accountAlignment,
        string? localAccountIdMasked,
        string? runtimeAccountIdMasked,
        bool? localEmailPresent,
        bool? runtimeEmailPresent,
        string? credentialSource,
        string? credentialHealth,
        string? credentialScope,
        string? runtimeAuthStateKind,
        string? runtimePlanType,
        string? appServerProcessState,
        string? appServerExecutableSource,
        string? appServerExecutablePath,
        int appServerRestartCount,
        string? lifecycleFailureStep,
        DateTime? accountDataCheckUtc,
        DateTime? lastQuotaAttemptUtc,
        bool? lastQuotaAttemptSucceeded,
        string? lastQuotaAttemptError,
        DateTime? lastSuccessfulQuotaReadUtc,
        string? currentOperation,
        string? quotaReadPath,
        string? lastPayloadBuckets,
        string? quotaFreshnessDetail,
        string? suppressionReason,
        int? snapshotAgeMinutes,
        string? scopeNote)
    {
        // Both path fields are redacted here, regardless of what the caller already did.
        string? safeAuthFilePath = SanitizeDiagnosticText(authFilePath);
        string? safeAppServerExecutablePath = SanitizeDiagnosticText(appServerExecutablePath);

        // Null values become explicit JSON nulls, so every key is always present. The nullable
        // bools and the age are wrapped with JsonValue.Create only when they have a value.
        var json = new JsonObject
        {
            ["common"] = AiServiceDiagnosticPresentation.BuildCommonJson(
                "Codex",
                new Dictionary<string, object?>
                {
                    ["path"] = safeAuthFilePath,
                    ["exists"] = authFileExists,
                    ["parseStatus"] = authFileParseStatus,
                    ["source"] = credentialSource,
                    ["health"] = credentialHealth,
                    ["scope"] = credentialScope,
                    ["accountIdMasked"] = accountIdMasked
                },
                new Dictionary<string, object?>
                {
                    ["accountAlignment"] = accountAlignment,
                    ["localAccountIdMasked"] = localAccountIdMasked,
                    ["runtimeAccountIdMasked"] = runtimeAccountIdMasked,
                    ["localEmailPresent"] = localEmailPresent,
                    ["runtimeEmailPresent"] = runtimeEmailPresent,
                    ["plan"] = runtimePlanType,
                    ["runtimeState"] = runtimeAuthStateKind,
                    ["suppressionReason"] = suppressionReason
                },
                new Dictionary<string, object?>
                {
                    ["currentOperation"] = currentOperation,
                    ["accountDataCheckUtc"] = accountDataCheckUtc,
                    ["lastQuotaAttemptUtc"] = lastQuotaAttemptUtc,
                    ["lastQuotaAttemptSucceeded"] = lastQuotaAttemptSucceeded,
                    ["lastQuotaAttemptError"] = lastQuotaAttemptError,
                    ["lastSuccessfulQuotaReadUtc"] = lastSuccessfulQuotaReadUtc,
                    ["quotaPath"] = quotaReadPath,
                    ["snapshotAgeMinutes"] = snapshotAgeMinutes
                },
                new Dictionary<string, object?>
                {
                    ["appServerProcessState"] = appServerProcessState,
                    ["appServerExecutableSource"] = appServerExecutableSource,
                    ["appServerExecutablePath"] = safeAppServerExecutablePath,
                    ["appServerRestartCount"] = appServerRestartCount,
                    ["lifecycleFailureStep"] = lifecycleFailureStep,
                    ["lastRateLimitsReadUtc"] = lastQuotaAttemptUtc,
                    ["lastRateLimitsReadSucceeded"] = lastQuotaAttemptSucceeded,
                    ["lastRateLimitsReadError"] = lastQuotaAttemptError,
                    ["lastPayloadBuckets"] = lastPayloadBuckets,
                    ["quotaFreshness"] = quotaFreshnessDetail,
                    ["scopeNote"] = scopeNote
                }),
            ["authFile"] = new JsonObject
            {
                ["path"] = safeAuthFilePath,
                ["exists"] = authFileExists,
                ["lastWriteUtc"] = authFileLastWriteUtc?.ToString("o", CultureInfo.InvariantCulture),
                ["parseStatus"] = authFileParseStatus,
                ["accountIdMasked"] = accountIdMasked
            },
            ["accountAlignment"] = new JsonObject
            {
                ["state"] = accountAlignment,
                ["localAccountIdMasked"] = localAccountIdMasked,
                ["runtimeAccountIdMasked"] = runtimeAccountIdMasked,
                ["localEmailPresent"] = localEmailPresent is { } local ? JsonValue.Create(local) : null,
                ["runtimeEmailPresent"] = runtimeEmailPresent is { } runtime ? JsonValue.Create(runtime) : null
            },
            ["runtime"] = new JsonObject
            {
                ["authStateKind"] = runtimeAuthStateKind,
                ["planType"] = runtimePlanType,
                ["suppressionReason"] = suppressionReason
            },
            ["appServer"] = new JsonObject
            {
                ["processState"] = appServerProcessState,
                ["executableSource"] = appServerExecutableSource,
                ["executablePath"] = safeAppServerExecutablePath,
                ["restartCount"] = appServerRestartCount,
                ["lifecycleFailureStep"] = lifecycleFailureStep
            },
            ["currentOperation"] = currentOperation,
            ["quotaPath"] = quotaReadPath,
            ["accountDataCheckUtc"] = accountDataCheckUtc?.ToString("o", CultureInfo.InvariantCulture),
            ["lastQuotaAttempt"] = new JsonObject
            {
                ["timestampUtc"] = lastQuotaAttemptUtc?.ToString("o", CultureInfo.InvariantCulture),
                ["succeeded"] = lastQuotaAttemptSucceeded is { } succ ? JsonValue.Create(succ) : null,
                ["error"] = lastQuotaAttemptError
            },
            ["lastSuccessfulQuotaReadUtc"] = lastSuccessfulQuotaReadUtc?.ToString("o", CultureInfo.InvariantCulture),
            ["lastRateLimitsRead"] = new JsonObject
            {
                ["timestampUtc"] = lastQuotaAttemptUtc?.ToString("o", CultureInfo.InvariantCulture),
                ["succeeded"] = lastQuotaAttemptSucceeded is { } succ2 ? JsonValue.Create(succ2) : null,
                ["error"] = lastQuotaAttemptError,
                ["buckets"] = lastPayloadBuckets
            },
            ["quotaFreshness"] = quotaFreshnessDetail,
            ["snapshotAgeMinutes"] = snapshotAgeMinutes is { } age ? JsonValue.Create(age) : null,
            ["scopeNote"] = scopeNote
        };

        // Serialized indented for reading and copying; new options are created on each call.
        return json.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// Missing applies only to AuthFileMissing. Any unready credential, or a ready one without
    /// usage data, gives Warning; only a ready credential with usage data gives Active.
    /// </summary>
    private static CodexSettingsStatusKind ResolveKind(CodexCredentialStatusKind credentialKind, bool hasUsageData, bool isReady)
    {
        if (credentialKind == CodexCredentialStatusKind.AuthFileMissing)
        {
            return CodexSettingsStatusKind.Missing;
        }

        if (!isReady)
        {
            return CodexSettingsStatusKind.Warning;
        }

        return hasUsageData
            ? CodexSettingsStatusKind.Active
            : CodexSettingsStatusKind.Warning;
    }

    /// <summary>
    /// Unlisted kinds, including AuthFileInvalid, fall to the "Auth file invalid" label. With usage
    /// data, the reset slots are appended regardless of readiness.
    /// </summary>
    private static string BuildStatusText(CodexCredentialStatusKind credentialKind, CodexUsageSnapshot snapshot, bool isReady)
    {
        string authState = credentialKind switch
        {
            CodexCredentialStatusKind.OAuthTokenValid => "Token found (Codex)",
            CodexCredentialStatusKind.OAuthTokenUnknownExpiry => "Credential found (Codex)",
            CodexCredentialStatusKind.OAuthTokenExpired => "Saved Codex sign-in expired",
            CodexCredentialStatusKind.OAuthTokenRejected => "Saved Codex sign-in was rejected",
            CodexCredentialStatusKind.UnsupportedApiKeyMode => "Unsupported (API key only)",
            CodexCredentialStatusKind.NotConnected => "Not connected",
            CodexCredentialStatusKind.AuthFileMissing => "Auth file missing",
            CodexCredentialStatusKind.AuthFileCorrupt => "Auth file corrupt",
            CodexCredentialStatusKind.AuthFilePermissionDenied => "Auth file inaccessible",
            _ => "Auth file invalid"
        };

        if (snapshot.HasUsageData)
        {
            string suffix = BuildInlineUsageSuffix(snapshot);
            return suffix.Length > 0
                ? authState + suffix
                : authState;
        }

        // A boundary shows its own suffix only for valid or unknown-expiry tokens. For example, a
        // valid token with PendingPostSwitchActivity reads "Token found (Codex) - Usage pending";
        // any other session status reads "Usage unavailable".
        if (snapshot.HasUsageReadBoundary && credentialKind is CodexCredentialStatusKind.OAuthTokenValid or CodexCredentialStatusKind.OAuthTokenUnknownExpiry)
        {
            return snapshot.SessionStatus == CodexSessionReadStatus.PendingPostSwitchActivity
                ? authState + " - Usage pending"
                : authState + " - Usage unavailable";
        }

        // Without usage data or a qualifying boundary, the slots are appended only when the
        // credential is ready.
        return isReady
            ? authState + BuildInlineUsageSuffix(snapshot)
            : authState;
    }

    private static string BuildInlineUsageSuffix(CodexUsageSnapshot snapshot)
    {
        return " - " + BuildSettingsResetSlotText(snapshot);
    }

    /// <summary>
    /// When both windows are unstarted, they share one combined hint. Otherwise each window gets
    /// its own slot, joined by " - ". The 300 and 10080 passed to FormatResetSlot equal 5 hours and
    /// 7 days in minutes, matching the "5h" and "7d" labels.
    /// </summary>
    private static string BuildSettingsResetSlotText(CodexUsageSnapshot snapshot)
    {
        bool primaryUnstarted = IsUnstartedResetWindow(snapshot.PrimaryResetsAtUtc, snapshot.PrimaryUsedPercent);
        bool secondaryUnstarted = IsUnstartedResetWindow(snapshot.SecondaryResetsAtUtc, snapshot.SecondaryUsedPercent);

        if (primaryUnstarted && secondaryUnstarted)
        {
            return UsageWindowStartHintFormatter.FormatStartAfterFirstUse("5h", "7d");
        }

        string primarySlot = primaryUnstarted
            ? UsageWindowStartHintFormatter.FormatStartAfterFirstUse("5h")
            : UsageResetTimeFormatter.FormatResetSlot("5h", snapshot.PrimaryResetsAtUtc, 300);
        string secondarySlot = secondaryUnstarted
            ? UsageWindowStartHintFormatter.FormatStartAfterFirstUse("7d")
            : UsageResetTimeFormatter.FormatResetSlot("7d", snapshot.SecondaryResetsAtUtc, 10080);
        return primarySlot + " - " + secondarySlot;
    }

    /// <summary>
    /// The credential line always comes first. The usage line follows when non-blank, and blank
    /// lines are dropped before joining with the platform newline. When usage exists and both
    /// windows have started, the usage line is empty, so the detail is the credential line alone.
    /// </summary>
    private static string BuildDetailText(CodexCredentialStatus credentialStatus, CodexUsageSnapshot snapshot, bool isReady)
    {
        List<string> lines = [BuildCredentialLine(credentialStatus)];

        string? usageLine = BuildUsageLine(snapshot, isReady);
        if (!string.IsNullOrWhiteSpace(usageLine))
        {
            lines.Add(usageLine);
        }

        return string.Join(Environment.NewLine, lines.FindAll(line => !string.IsNullOrWhiteSpace(line)));
    }

    /// <summary>
    /// AuthFileMissing chooses between two messages, depending on whether an uninspected CODEX_HOME
    /// auth file was noticed.
    /// </summary>
    private static string BuildCredentialLine(CodexCredentialStatus credentialStatus)
    {
        return credentialStatus.Kind switch
        {
            CodexCredentialStatusKind.OAuthTokenValid
                => "Local Codex sign-in is managed by Codex / VS Code.",
            CodexCredentialStatusKind.OAuthTokenUnknownExpiry
                => "Local Codex sign-in is managed by Codex / VS Code, but the saved token expiry is currently unknown.",
            CodexCredentialStatusKind.OAuthTokenExpired
                => BuildExpiredRefreshMessage(credentialStatus.HasRefreshToken),
            CodexCredentialStatusKind.OAuthTokenRejected
                => BuildRejectedRefreshMessage(credentialStatus.HasRefreshToken, credentialStatus.IsRefreshTokenRejected),
            CodexCredentialStatusKind.UnsupportedApiKeyMode
                => "Codex quota monitoring does not support API-key-only auth. Sign in through Codex / VS Code with ChatGPT.",
            CodexCredentialStatusKind.NotConnected
                => "No local ChatGPT credential was detected.",
            CodexCredentialStatusKind.AuthFileMissing
                => credentialStatus.UninspectedStorage == CodexUninspectedCredentialStorage.CodexHomeAuthFile
                    ? "A Codex auth file under CODEX_HOME is not inspected. Only ~/.codex/auth.json is monitored."
                    : "Sign in through Codex / VS Code to create ~/.codex/auth.json. Keyring/auto storage is not inspected.",
            CodexCredentialStatusKind.AuthFileCorrupt
                => "The auth file at ~/.codex/auth.json could not be parsed (JSON error). Sign out and back in through Codex / VS Code to recreate it.",
            CodexCredentialStatusKind.AuthFilePermissionDenied
                => "The auth file at ~/.codex/auth.json could not be read (permission denied). Check file permissions.",
            _ => "Fix the local Codex auth file before editing credentials here."
        };
    }

    /// <summary>
    /// With usage data, only the unstarted-window hint can appear. Without it, the boundary and
    /// session messages below apply, and refresh guidance is appended only when the credential is
    /// ready.
    /// </summary>
    private static string? BuildUsageLine(CodexUsageSnapshot snapshot, bool isReady)
    {
        if (snapshot.HasUsageData)
        {
            return HasUnstartedResetWindows(snapshot)
                ? BuildUnstartedResetHint(snapshot)
                : string.Empty;
        }

        if (snapshot.HasUsageReadBoundary)
        {
            // Chooses the boundary message by session status; statuses not listed get the generic
            // switch message.
            string boundaryMessage = snapshot.SessionStatus switch
            {
                CodexSessionReadStatus.PendingPostSwitchActivity
                    => "Account switch detected. Older usage is hidden until the new account produces fresh Codex activity.",
                CodexSessionReadStatus.ActiveSessionAvailable
                    => "Account switch detected. A new Codex session was found, but a post-switch quota snapshot is not available yet. Older usage remains hidden.",
                _ => "Account switch detected. Older usage is hidden until fresh Codex activity is recorded."
            };

            return isReady
                ? AppendRefreshGuidance(boundaryMessage)
                : boundaryMessage;
        }

        // The five missing-file and no-session statuses share one "no activity" message, and
        // unlisted statuses get the generic one.
        string baseMessage = snapshot.SessionStatus switch
        {
            CodexSessionReadStatus.ActiveSessionAvailable
                => "A Codex session was found, but no quota snapshot is available yet.",
            CodexSessionReadStatus.ActiveSessionReadFailed
                => "The current Codex session could not be read.",
            CodexSessionReadStatus.SessionsRootMissing
                or CodexSessionReadStatus.SessionIndexMissing
                or CodexSessionReadStatus.NoActiveSession
                or CodexSessionReadStatus.ActiveSessionFileMissing
                or CodexSessionReadStatus.ActiveSessionFileNotFound
                => "No Codex activity was detected yet.",
            _ => "Codex usage is unavailable."
        };

        return isReady
            ? AppendRefreshGuidance(baseMessage)
            : baseMessage;
    }

    /// <summary>
    /// Returns the first hint that applies, in this order: unsupported key mode, expired token,
    /// rejected token, account or quota warning, unstarted windows, unchanged-quota freshness,
    /// account-switch boundary, read failure text. Returns null when none applies.
    /// </summary>
    private static string? BuildHintText(
        CodexCredentialStatus credentialStatus,
        CodexSettingsPresentationStateKind presentationState,
        CodexUsageSnapshot snapshot,
        CodexAuthoritativeUsageReadOutcome authoritativeReadOutcome)
    {
        if (credentialStatus.Kind == CodexCredentialStatusKind.UnsupportedApiKeyMode)
        {
            return "Codex quota monitoring requires ChatGPT sign-in. Click 'Sign In with Codex' to switch from API-key-only auth, or run 'codex auth login' in a terminal.";
        }

        if (credentialStatus.Kind == CodexCredentialStatusKind.OAuthTokenExpired)
        {
            return BuildExpiredRefreshMessage(credentialStatus.HasRefreshToken);
        }

        if (credentialStatus.Kind == CodexCredentialStatusKind.OAuthTokenRejected)
        {
            return BuildRejectedRefreshMessage(credentialStatus.HasRefreshToken, credentialStatus.IsRefreshTokenRejected);
        }

        // Depends on the state from DerivePresentationState. When the credential is not ready,
        // Format passes a default outcome here, which never matches a quota-fetch marker.
        string? accountOrQuotaWarningText = BuildAccountOrQuotaUnavailableWarningText(presentationState, authoritativeReadOutcome);
        if (!string.IsNullOrWhiteSpace(accountOrQuotaWarningText))
        {
            return accountOrQuotaWarningText;
        }

        if (HasUnstartedResetWindows(snapshot))
        {
            return BuildUnstartedResetHint(snapshot);
        }

        // Comes from the shared freshness formatter; the diagnostic record stores the same text as
        // QuotaFreshnessDetail.
        string freshnessHint = CodexUsageFreshnessFormatter.BuildQuotaUnchangedHint(snapshot);
        if (!string.IsNullOrWhiteSpace(freshnessHint))
        {
            return freshnessHint;
        }

        // The boundary hint is considered only when no usage data exists.
        if (!snapshot.HasUsageData && snapshot.HasUsageReadBoundary)
        {
            return snapshot.SessionStatus switch
            {
                CodexSessionReadStatus.PendingPostSwitchActivity
                    => "Account switched. Older usage is hidden until the new account sends a Codex request.",
                CodexSessionReadStatus.ActiveSessionAvailable
                    => "Account switched. Current session found, but the post-switch quota snapshot is still pending.",
                _ => "Account switched. Older usage is hidden until fresh Codex activity appears."
            };
        }

        if (!snapshot.HasUsageData)
        {
            // Reached only without usage data, and only when the outcome yields non-blank failure
            // text.
            string authFailure = CodexUsageFreshnessFormatter.BuildAuthoritativeReadFailureText(authoritativeReadOutcome);
            if (!string.IsNullOrWhiteSpace(authFailure))
            {
                return authFailure;
            }
        }

        return null;
    }

    /// <summary>
    /// A failing read picks the narrower quota warning only when its failure text matches a
    /// quota-fetch marker. The never-attempted state gets the "not read yet" text, three runtime
    /// and process states get the broader warning, and every other state gets null.
    /// </summary>
    private static string? BuildAccountOrQuotaUnavailableWarningText(
        CodexSettingsPresentationStateKind presentationState,
        CodexAuthoritativeUsageReadOutcome authoritativeReadOutcome)
    {
        return presentationState switch
        {
            CodexSettingsPresentationStateKind.AuthDetectedQuotaReadFailing =>
                IsQuotaFetchFailure(authoritativeReadOutcome)
                    ? QuotaDataUnavailableWarningText
                    : AccountOrQuotaDataUnavailableWarningText,
            CodexSettingsPresentationStateKind.AuthDetectedQuotaReadNeverSucceeded => QuotaNotReadYetText,
            CodexSettingsPresentationStateKind.AppServerProcessUnavailable
                or CodexSettingsPresentationStateKind.AuthDetectedButRuntimeAccountMissing
                or CodexSettingsPresentationStateKind.RuntimeUnknownAuthMode =>
                AccountOrQuotaDataUnavailableWarningText,
            _ => null
        };
    }

    /// <summary>
    /// A match in either the summary or the technical suffix is enough.
    /// </summary>
    private static bool IsQuotaFetchFailure(CodexAuthoritativeUsageReadOutcome authoritativeReadOutcome)
    {
        return ContainsQuotaFetchFailure(authoritativeReadOutcome.FailureSummary)
            || ContainsQuotaFetchFailure(authoritativeReadOutcome.FailureTechnicalSuffix);
    }

    /// <summary>
    /// Case-insensitive substring checks against three fixed markers; blank or null text never
    /// matches.
    /// </summary>
    private static bool ContainsQuotaFetchFailure(string? value)
    {
        return !string.IsNullOrWhiteSpace(value)
            && (value.Contains("failed to fetch codex rate limits", StringComparison.OrdinalIgnoreCase)
                || value.Contains("could not fetch quota data from ChatGPT", StringComparison.OrdinalIgnoreCase)
                || value.Contains("wham/usage", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The hint is exactly the reset-slot text, so it matches the suffix on the status line.
    /// </summary>
    private static string BuildUnstartedResetHint(CodexUsageSnapshot snapshot)
    {
        return BuildSettingsResetSlotText(snapshot);
    }

    /// <summary>
    /// Requires usage data, plus at least one window that IsUnstartedResetWindow reports as
    /// unstarted.
    /// </summary>
    private static bool HasUnstartedResetWindows(CodexUsageSnapshot snapshot)
    {
        return snapshot.HasUsageData
            && (IsUnstartedResetWindow(snapshot.PrimaryResetsAtUtc, snapshot.PrimaryUsedPercent)
                || IsUnstartedResetWindow(snapshot.SecondaryResetsAtUtc, snapshot.SecondaryUsedPercent));
    }

    /// <summary>
    /// A window is unstarted only when there is no reset time and the used percent is known and at
    /// most zero. For example, no reset with 0% gives true, no reset with an unknown percent gives
    /// false, and a reset time with 0% gives false.
    /// </summary>
    private static bool IsUnstartedResetWindow(DateTime? resetTimeUtc, double? usedPercent)
    {
        return !resetTimeUtc.HasValue && usedPercent.HasValue && usedPercent.Value <= 0;
    }

    /// <summary>
    /// Checks with ordinal, case-sensitive matching. Either the combined hint or a marker for each
    /// window counts; for example, text containing "5h:" but nothing for 7d returns false, so slots
    /// get appended.
    /// </summary>
    private static bool HasSettingsResetSlotText(string normalizedStatus)
    {
        if (normalizedStatus.Contains(UsageWindowStartHintFormatter.FormatStartAfterFirstUse("5h", "7d"), StringComparison.Ordinal))
        {
            return true;
        }

        bool hasPrimary = normalizedStatus.Contains("5h:", StringComparison.Ordinal)
            || normalizedStatus.Contains(UsageWindowStartHintFormatter.FormatStartAfterFirstUse("5h"), StringComparison.Ordinal);
        bool hasSecondary = normalizedStatus.Contains("7d:", StringComparison.Ordinal)
            || normalizedStatus.Contains(UsageWindowStartHintFormatter.FormatStartAfterFirstUse("7d"), StringComparison.Ordinal);
        return hasPrimary && hasSecondary;
    }

    /// <summary>
    /// Offers a refresh only when a refresh token was saved. The detail line and the hint both use
    /// this same text.
    /// </summary>
    internal static string BuildExpiredRefreshMessage(bool hasRefreshToken)
    {
        return hasRefreshToken
            ? "The saved Codex sign-in has expired. Click 'Refresh' to try the saved refresh token, or sign in again through Codex / VS Code."
            : "The saved Codex sign-in has expired. Sign in again through Codex / VS Code.";
    }

    /// <summary>
    /// A fixed status label, kept with the other refresh messages.
    /// </summary>
    internal static string BuildRetryableRefreshFailureStatusText()
    {
        return "Saved Codex sign-in could not be refreshed";
    }

    /// <summary>
    /// CodexConnectionState.CanUseSavedRefreshToken decides whether a refresh is offered. Both
    /// flags default to false.
    /// </summary>
    internal static string BuildRejectedRefreshMessage(bool hasRefreshToken = false, bool isRefreshTokenRejected = false)
    {
        return CodexConnectionState.CanUseSavedRefreshToken(hasRefreshToken, isRefreshTokenRejected)
            ? "The saved Codex access token was rejected. Click 'Refresh' to try the saved refresh token, or sign in again through Codex / VS Code."
            : "The saved Codex sign-in was rejected and can no longer refresh automatically. Sign in again through Codex / VS Code.";
    }

    /// <summary>
    /// Appended only for ready credentials, after usage messages that describe missing or pending
    /// data.
    /// </summary>
    private static string AppendRefreshGuidance(string message)
    {
        return message + " Open Codex / VS Code and send a request, then click Refresh.";
    }

    /// <summary>
    /// The plan type wins unless it is blank or "chatgpt" in any case; otherwise the account type
    /// is formatted. For example, plan "pro_lite" gives "Pro", and plan "chatgpt" with account type
    /// "chatgpt" gives "ChatGPT".
    /// </summary>
    private static string? ResolveCodexAccountType(string? accountType, string? planType)
    {
        string? normalizedPlanType = NormalizeSummaryValue(planType);
        if (normalizedPlanType is not null
            && !string.Equals(normalizedPlanType, "chatgpt", StringComparison.OrdinalIgnoreCase))
        {
            return FormatAccountTypeForDisplay(normalizedPlanType);
        }

        return FormatAccountTypeForDisplay(accountType);
    }

    /// <summary>
    /// Trims the value, then tries the known aliases, then splits on underscore, hyphen and space
    /// and capitalizes each part. For example, "team-plan" gives "Team Plan" and "enterprise" gives
    /// "Enterprise". Blank input gives null.
    /// </summary>
    private static string? FormatAccountTypeForDisplay(string? value)
    {
        string? normalized = NormalizeSummaryValue(value);
        if (normalized is null)
        {
            return null;
        }

        string? knownDisplayName = GetKnownAccountTypeDisplayName(normalized);
        if (knownDisplayName is not null)
        {
            return knownDisplayName;
        }

        // The split comes after the alias lookup, so "pro_lite" becomes "Pro" rather than "Pro
        // Lite".
        string[] parts = normalized.Split(['_', '-', ' '], StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length <= 1)
        {
            return FormatAccountTypePart(normalized);
        }

        var formattedParts = new List<string>(parts.Length);
        foreach (string part in parts)
        {
            formattedParts.Add(FormatAccountTypePart(part));
        }

        return string.Join(" ", formattedParts);
    }

    /// <summary>
    /// Lowercased first, so "Pro-Lite" and "PRO5X" map to "Pro" as well.
    /// </summary>
    private static string? GetKnownAccountTypeDisplayName(string value)
    {
        string normalized = value.ToLowerInvariant();
        return normalized switch
        {
            "prolite" or "pro_lite" or "pro-lite" or "pro5x" or "pro_5x" or "pro-5x" => "Pro",
            _ => null
        };
    }

    /// <summary>
    /// "chatgpt" in any case gets fixed capitalization, for example "chatgpt_plus" becomes "ChatGPT
    /// Plus". Other parts only get an uppercase first character, and the rest keeps its casing.
    /// </summary>
    private static string FormatAccountTypePart(string value)
    {
        if (string.Equals(value, "chatgpt", StringComparison.OrdinalIgnoreCase))
        {
            return "ChatGPT";
        }

        if (value.Length == 1)
        {
            return value.ToUpperInvariant();
        }

        return char.ToUpperInvariant(value[0]) + value[1..];
    }

    /// <summary>
    /// Null and whitespace-only values become null; anything else is trimmed.
    /// </summary>
    private static string? NormalizeSummaryValue(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}
