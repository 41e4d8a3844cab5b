/*
 * Holds a summary of a startup trace as a readonly record struct whose fields are all string
 * labels or buckets, not raw values. Static presets and factories cover the cases where no session
 * detail is available: unknown, absent, parse failure, metadata only, and partial without a
 * session. Each of them goes through the private Create helper, so only the status, completeness,
 * outcome and the two count buckets differ between them. Every other field is filled with a fixed
 * placeholder.
 */
namespace ResourceRadar.Diagnostics;

internal readonly record struct DiagnosticsStartupTraceSummary(
    string SummaryStatus,
    string LatestSessionCompleteness,
    string LatestSessionOutcome,
    string StartupCountBucket,
    string ToolbarShown,
    string ToolbarShowDelayBucket,
    string HardwareStartState,
    string HardwareStartDelayBucket,
    string StartupGuardState,
    string StartupRegistrationState,
    string CodexStartupState,
    string CodexAppServerStartStatus,
    string CodexAppServerLocationStatus,
    string CodexRuntimeAuthCategory,
    string ClaudeStartupState,
    string ClaudeBrowserlessRecoveryState,
    string LifecycleRecoveryCountBucket,
    string SettingsWindowOpenCountBucket,
    string SettingsWindowStaleReferenceCountBucket,
    string FailureCategories,
    string SkippedUnsafeLineCountBucket)
{
    /// <summary>
    /// These three init-only properties sit outside the primary constructor, so Deconstruct does
    /// not return them. Create never sets them, so every preset here reports "unknown" unless a
    /// with-expression sets them. They still count toward record equality.
    /// </summary>
    public string OwnerProcessElevation { get; init; } = "unknown";

    public string SingleInstanceOwnership { get; init; } = "unknown";

    public string OwnerSessionCorrelation { get; init; } = "unknown";

    /// <summary>
    /// Both count buckets take Create's "unknown" default here.
    /// </summary>
    public static DiagnosticsStartupTraceSummary Unknown { get; } = Create(
        status: "unknown",
        completeness: "unknown",
        outcome: "unknown");

    /// <summary>
    /// Unlike Unknown, this preset sets both count buckets to "0" instead of "unknown".
    /// </summary>
    public static DiagnosticsStartupTraceSummary Absent { get; } = Create(
        status: "absent",
        completeness: "unknown",
        outcome: "unknown",
        startupCountBucket: "0",
        skippedUnsafeLineCountBucket: "0");

    /// <summary>
    /// The caller supplies both buckets, and they are passed through unchanged.
    /// </summary>
    public static DiagnosticsStartupTraceSummary ParseFailed(
        string startupCountBucket,
        string skippedUnsafeLineCountBucket)
    {
        return Create(
            status: "parseFailed",
            completeness: "unknown",
            outcome: "unknown",
            startupCountBucket: startupCountBucket,
            skippedUnsafeLineCountBucket: skippedUnsafeLineCountBucket);
    }

    public static DiagnosticsStartupTraceSummary MetadataOnly { get; } = Create(
        status: "metadataOnly",
        completeness: "unknown",
        outcome: "unknown");

    /// <summary>
    /// Shares every placeholder with ParseFailed, but its status is "partial".
    /// </summary>
    public static DiagnosticsStartupTraceSummary PartialWithoutSession(
        string startupCountBucket,
        string skippedUnsafeLineCountBucket)
    {
        return Create(
            status: "partial",
            completeness: "unknown",
            outcome: "unknown",
            startupCountBucket: startupCountBucket,
            skippedUnsafeLineCountBucket: skippedUnsafeLineCountBucket);
    }

    private static DiagnosticsStartupTraceSummary Create(
        string status,
        string completeness,
        string outcome,
        string startupCountBucket = "unknown",
        string skippedUnsafeLineCountBucket = "unknown")
    {
        // The placeholders differ by field: toolbar and bucket fields use "unknown", state fields
        // use "notObserved", and the two app-server fields use capitalised "Unknown". Any code
        // that compares these strings must match each exact spelling.
        return new DiagnosticsStartupTraceSummary(
            SummaryStatus: status,
            LatestSessionCompleteness: completeness,
            LatestSessionOutcome: outcome,
            StartupCountBucket: startupCountBucket,
            ToolbarShown: "unknown",
            ToolbarShowDelayBucket: "unknown",
            HardwareStartState: "notObserved",
            HardwareStartDelayBucket: "unknown",
            StartupGuardState: "notObserved",
            StartupRegistrationState: "notObserved",
            CodexStartupState: "notObserved",
            CodexAppServerStartStatus: "Unknown",
            CodexAppServerLocationStatus: "Unknown",
            CodexRuntimeAuthCategory: "notObserved",
            ClaudeStartupState: "notObserved",
            ClaudeBrowserlessRecoveryState: "notObserved",
            LifecycleRecoveryCountBucket: "unknown",
            SettingsWindowOpenCountBucket: "unknown",
            SettingsWindowStaleReferenceCountBucket: "unknown",
            FailureCategories: "unknown",
            SkippedUnsafeLineCountBucket: skippedUnsafeLineCountBucket);
    }
}
