/*
 * Defines what the Codex settings status is presented with: a status kind and its texts, an
 * optional presentation state, and an optional diagnostic detail object. The detail keeps
 * display-ready fields about the auth file, the credential, account alignment, quota reads and the
 * app server. It also keeps a prebuilt JSON string for copying. FormatDisplayText turns the fields
 * into four row groups for AiServiceDiagnosticPresentation. WithCurrentOperation builds an updated
 * detail when only the current operation changes, and it rebuilds the JSON so that the rows and
 * the JSON stay in step.
 */
using System;
using System.Globalization;

namespace ResourceRadar.AiProviders.Codex;

/// <summary>
/// As a positional record struct, equality compares all seven members. DiagnosticDetail is a class
/// without an Equals override, so it compares by reference. PresentationState defaults to Unknown
/// and DiagnosticDetail to null when a caller omits them.
/// </summary>
internal readonly record struct CodexSettingsStatusPresentation(
    CodexSettingsStatusKind Kind,
    string StatusText,
    string DetailText,
    string SourceLabel,
    string HintText,
    CodexSettingsPresentationStateKind PresentationState = CodexSettingsPresentationStateKind.Unknown,
    CodexSettingsDiagnosticDetail? DiagnosticDetail = null);

/// <summary>
/// This is a class rather than a record, so no with-expression is available. WithCurrentOperation
/// therefore copies every property by hand.
/// </summary>
internal sealed class CodexSettingsDiagnosticDetail
{
    public string AuthFilePath { get; init; } = string.Empty;
    public bool AuthFileExists { get; init; }
    public DateTime? AuthFileLastWriteUtc { get; init; }
    /// <summary>
    /// Placeholder defaults such as "Not checked", "Unknown", "Not started", "None" and "N/A" are
    /// what the display shows when a property is never set. The other string members default to
    /// null.
    /// </summary>
    public string AuthFileParseStatus { get; init; } = "Not checked";
    public string AccountIdMasked { get; init; }
    public string AccountAlignment { get; init; } = "Unknown";
    public string LocalAccountIdMasked { get; init; }
    public string RuntimeAccountIdMasked { get; init; }
    public bool? LocalEmailPresent { get; init; }
    public bool? RuntimeEmailPresent { get; init; }
    public string RuntimeAuthStateKind { get; init; } = "Unknown";
    public string RuntimePlanType { get; init; }
    public string AppServerProcessState { get; init; } = "Not started";
    public string AppServerExecutableSource { get; init; }
    public string AppServerExecutablePath { get; init; }
    public int AppServerRestartCount { get; init; }
    public string CredentialSource { get; init; } = "None";
    public string CredentialHealth { get; init; } = "None";
    public string CredentialScope { get; init; } = "N/A";
    public DateTime? AccountDataCheckUtc { get; init; }
    public DateTime? LastQuotaAttemptUtc { get; init; }
    public bool? LastQuotaAttemptSucceeded { get; init; }
    public string LastQuotaAttemptError { get; init; }
    public DateTime? LastSuccessfulQuotaReadUtc { get; init; }
    public string CurrentOperation { get; init; }
    public string QuotaReadPath { get; init; }
    public DateTime? LastRateLimitsReadUtc { get; init; }
    public bool? LastRateLimitsReadSucceeded { get; init; }
    public string LastRateLimitsReadError { get; init; }
    public string LastPayloadBuckets { get; init; }
    public string QuotaFreshnessDetail { get; init; }
    public string SuppressionReason { get; init; }
    public int? SnapshotAgeMinutes { get; init; }
    public string LifecycleFailureStep { get; init; }
    public string ScopeNote { get; init; }
    /// <summary>
    /// This starts as an empty JSON object. It matches the other properties only as of the call
    /// that built it, which is why WithCurrentOperation regenerates it.
    /// </summary>
    public string CopyableJson { get; init; } = "{}";

    /// <summary>
    /// Renders four row groups in this order: auth file and credential, account alignment and
    /// suppression, quota activity, then app-server lifecycle. AuthFileExists always becomes "yes"
    /// or "no". A SnapshotAgeMinutes of 12 becomes "12 min", using invariant culture. Nullable
    /// values stay null instead of getting a placeholder. The rate-limit read properties are not
    /// included in these rows.
    /// </summary>
    public string FormatDisplayText()
        => AiServiceDiagnosticPresentation.FormatDisplayText(
        [
            AiServiceDiagnosticRow.Text("path", AuthFilePath),
            AiServiceDiagnosticRow.Text("exists", AuthFileExists ? "yes" : "no"),
            AiServiceDiagnosticRow.TimestampUtc("last modified", AuthFileLastWriteUtc),
            AiServiceDiagnosticRow.Text("parse result", AuthFileParseStatus),
            AiServiceDiagnosticRow.Text("source", CredentialSource),
            AiServiceDiagnosticRow.Text("health", CredentialHealth),
            AiServiceDiagnosticRow.Text("scope", CredentialScope),
            AiServiceDiagnosticRow.Text("account id", AccountIdMasked)
        ],
        [
            AiServiceDiagnosticRow.Text("alignment", AccountAlignment),
            AiServiceDiagnosticRow.Text("local account id", LocalAccountIdMasked),
            AiServiceDiagnosticRow.Text("runtime account id", RuntimeAccountIdMasked),
            AiServiceDiagnosticRow.Text("local email present", FormatDiagnosticBoolean(LocalEmailPresent)),
            AiServiceDiagnosticRow.Text("runtime email present", FormatDiagnosticBoolean(RuntimeEmailPresent)),
            AiServiceDiagnosticRow.Text("runtime state", RuntimeAuthStateKind),
            AiServiceDiagnosticRow.Text("plan", RuntimePlanType),
            AiServiceDiagnosticRow.Text("suppressed", SuppressionReason)
        ],
        [
            AiServiceDiagnosticRow.Text("current operation", CurrentOperation),
            AiServiceDiagnosticRow.TimestampUtc("account data check", AccountDataCheckUtc),
            AiServiceDiagnosticRow.TimestampUtc("last quota attempt", LastQuotaAttemptUtc),
            AiServiceDiagnosticRow.Text("attempt result", BuildLastQuotaAttemptResult()),
            AiServiceDiagnosticRow.TimestampUtc("last successful quota read", LastSuccessfulQuotaReadUtc),
            AiServiceDiagnosticRow.Text("quota path", QuotaReadPath),
            AiServiceDiagnosticRow.Text("last payload buckets", LastPayloadBuckets),
            AiServiceDiagnosticRow.Text("quota freshness", QuotaFreshnessDetail),
            AiServiceDiagnosticRow.Text("snapshot age", SnapshotAgeMinutes.HasValue
                ? SnapshotAgeMinutes.Value.ToString(CultureInfo.InvariantCulture) + " min"
                : null)
        ],
        [
            AiServiceDiagnosticRow.Text("app server", AppServerProcessState),
            AiServiceDiagnosticRow.Text("restart count", AppServerRestartCount.ToString(CultureInfo.InvariantCulture)),
            AiServiceDiagnosticRow.Text("executable source", AppServerExecutableSource),
            AiServiceDiagnosticRow.Text("executable path", AppServerExecutablePath),
            AiServiceDiagnosticRow.Text("failed at", LifecycleFailureStep),
            AiServiceDiagnosticRow.Text("scope note", ScopeNote)
        ]);

    /// <summary>
    /// Returns a detail whose CurrentOperation is the sanitized input, with every other property
    /// carried over. Any property added to the class must also be added to this copy, or the result
    /// silently falls back to that property's default.
    /// </summary>
    public CodexSettingsDiagnosticDetail WithCurrentOperation(string? currentOperation)
    {
        // Sanitizing first means the comparison and the stored value both use the cleaned text.
        // Two inputs that sanitize to the same string therefore count as no change.
        var sanitized = CodexSettingsStatusFormatter.SanitizeDiagnosticText(currentOperation);
        if (string.Equals(CurrentOperation, sanitized, StringComparison.Ordinal))
        {
            // Returning the same instance means a presentation holding this detail still compares
            // equal, because the detail is compared by reference.
            return this;
        }

        // CopyableJson is rebuilt instead of copied so that it carries the new operation.
        // BuildCopyableJson takes its values by position, so keep this argument order matched to
        // its parameters, with sanitized in the current-operation slot.
        return new CodexSettingsDiagnosticDetail
        {
            AuthFilePath = AuthFilePath,
            AuthFileExists = AuthFileExists,
            AuthFileLastWriteUtc = AuthFileLastWriteUtc,
            AuthFileParseStatus = AuthFileParseStatus,
            AccountIdMasked = AccountIdMasked,
            AccountAlignment = AccountAlignment,
            LocalAccountIdMasked = LocalAccountIdMasked,
            RuntimeAccountIdMasked = RuntimeAccountIdMasked,
            LocalEmailPresent = LocalEmailPresent,
            RuntimeEmailPresent = RuntimeEmailPresent,
            RuntimeAuthStateKind = RuntimeAuthStateKind,
            RuntimePlanType = RuntimePlanType,
            AppServerProcessState = AppServerProcessState,
            AppServerExecutableSource = AppServerExecutableSource,
            AppServerExecutablePath = AppServerExecutablePath,
            AppServerRestartCount = AppServerRestartCount,
            AccountDataCheckUtc = AccountDataCheckUtc,
            LastQuotaAttemptUtc = LastQuotaAttemptUtc,
            LastQuotaAttemptSucceeded = LastQuotaAttemptSucceeded,
            LastQuotaAttemptError = LastQuotaAttemptError,
            LastSuccessfulQuotaReadUtc = LastSuccessfulQuotaReadUtc,
            CurrentOperation = sanitized,
            QuotaReadPath = QuotaReadPath,
            LastRateLimitsReadUtc = LastRateLimitsReadUtc,
            LastRateLimitsReadSucceeded = LastRateLimitsReadSucceeded,
            LastRateLimitsReadError = LastRateLimitsReadError,
            LastPayloadBuckets = LastPayloadBuckets,
            QuotaFreshnessDetail = QuotaFreshnessDetail,
            SuppressionReason = SuppressionReason,
            SnapshotAgeMinutes = SnapshotAgeMinutes,
            LifecycleFailureStep = LifecycleFailureStep,
            ScopeNote = ScopeNote,
            CredentialSource = CredentialSource,
            CredentialHealth = CredentialHealth,
            CredentialScope = CredentialScope,
            CopyableJson = CodexSettingsStatusFormatter.BuildCopyableJson(
                AuthFilePath,
                AuthFileExists,
                AuthFileLastWriteUtc,
                AuthFileParseStatus,
                AccountIdMasked,
                AccountAlignment,
                LocalAccountIdMasked,
                RuntimeAccountIdMasked,
                LocalEmailPresent,
                RuntimeEmailPresent,
                CredentialSource,
                CredentialHealth,
                CredentialScope,
                RuntimeAuthStateKind,
                RuntimePlanType,
                AppServerProcessState,
                AppServerExecutableSource,
                AppServerExecutablePath,
                AppServerRestartCount,
                LifecycleFailureStep,
                AccountDataCheckUtc,
                LastQuotaAttemptUtc,
                LastQuotaAttemptSucceeded,
                LastQuotaAttemptError,
                LastSuccessfulQuotaReadUtc,
                sanitized,
                QuotaReadPath,
                LastPayloadBuckets,
                QuotaFreshnessDetail,
                SuppressionReason,
                SnapshotAgeMinutes,
                ScopeNote)
        };
    }

    /// <summary>
    /// Maps the three-state flag to text. True gives "OK". False gives the stored error, or
    /// "failed" when the error is null. Null passes LastQuotaAttemptError through unchanged, and
    /// that value may itself be null.
    /// </summary>
    private string BuildLastQuotaAttemptResult() =>
        LastQuotaAttemptSucceeded == true
            ? "OK"
            : LastQuotaAttemptSucceeded == false
                ? LastQuotaAttemptError ?? "failed"
                : LastQuotaAttemptError;

    /// <summary>
    /// Keeps an unknown value apart from false: true becomes "yes", false becomes "no", and null
    /// stays null, so an unknown value is never shown as "no".
    /// </summary>
    private static string? FormatDiagnosticBoolean(bool? value) =>
        value.HasValue ? (value.Value ? "yes" : "no") : null;
}
