namespace ResourceRadar.AiProviders.Claude;

/// <summary>
/// Outcome of one production-owned recovery attempt.
/// </summary>
internal readonly record struct ClaudeBrowserlessCredentialRecoveryResult(
    ClaudeBrowserlessCredentialRecoveryOutcome Outcome,
    bool ProcessStarted,
    ClaudeBrowserlessProvisioningOutcome? ProvisioningOutcome,
    ClaudeCredentialBoundaryComparisonKind? BoundaryComparisonKind,
    DateTime? CooldownUntilUtc)
{
    /// <summary>
    /// This is for outcomes reached without starting a process. ProcessStarted is false and every
    /// detail is null.
    /// </summary>
    public ClaudeBrowserlessCredentialRecoveryResult(
        ClaudeBrowserlessCredentialRecoveryOutcome outcome)
        : this(
            outcome,
            ProcessStarted: false,
            ProvisioningOutcome: null,
            BoundaryComparisonKind: null,
            CooldownUntilUtc: null)
    {
    }

    /// <summary>
    /// RequestBoundaryChangedAfterSuccess is not Success, even though its recovery succeeded. It
    /// requires credential reinspection instead.
    /// </summary>
    public bool Success => Outcome == ClaudeBrowserlessCredentialRecoveryOutcome.Succeeded;

    /// <summary>
    /// Direct OAuth-refresh detail for a shadow candidate. Null preserves the
    /// older constructors and indicates that the direct ownership gate did not
    /// own the result. Canonical CLI results leave this null.
    /// </summary>
    public ClaudeDirectTokenRefreshOutcome? DirectRefreshOutcome { get; init; }

    /// <summary>
    /// Explicit CLI-fallback-eligibility evidence for a direct candidate
    /// CredentialRecoveryFailed result. Null means an explicit decline
    /// regardless of the outcome's diagnostic category.
    /// </summary>
    public ClaudeBrowserlessCliFallbackSkipReason? CliFallbackSkipReason { get; init; }

    /// <summary>
    /// Indicates that the caller must re-inspect Claude credentials before
    /// retrying. Equivalent observations are no longer valid, including a
    /// corrective recovery that succeeded while the caller/request boundary
    /// changed.
    /// </summary>
    public bool RequiresCredentialReinspection =>
        Outcome is ClaudeBrowserlessCredentialRecoveryOutcome.CallerExecutableChangedBeforeStart
            or ClaudeBrowserlessCredentialRecoveryOutcome.RequestBoundaryChangedBeforeStart
            or ClaudeBrowserlessCredentialRecoveryOutcome.RequestBoundaryChangedAfterSuccess;

    /// <summary>
    /// A stale retained snapshot that observes any changed-boundary outcome,
    /// including one whose corrective recovery succeeded, must not be reused
    /// unchanged.
    /// </summary>
    public bool PreventsRetainedSnapshotReuse => RequiresCredentialReinspection;
}
