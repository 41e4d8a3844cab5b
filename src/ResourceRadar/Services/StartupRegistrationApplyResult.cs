/*
 * Carries the outcome of applying a startup registration: success, or failure with an optional
 * reason. A failure caused by the user disabling the startup task in Windows is flagged
 * separately, so callers can tell it apart from other failures.
 */
namespace ResourceRadar;

public readonly record struct StartupRegistrationApplyResult(
    bool Succeeded,
    string? FailureReason)
{
    public bool Succeeded { get; init; } = Succeeded;

    public string? FailureReason { get; init; } = FailureReason;

    public bool StartupTaskDisabledByUser { get; init; }

    public static StartupRegistrationApplyResult Success() => new(Succeeded: true, FailureReason: null);

    public static StartupRegistrationApplyResult Failed(string? failureReason) =>
        new(Succeeded: false, FailureReason: failureReason);

    /// <summary>
    /// This is the only factory that sets StartupTaskDisabledByUser, so the flag is true only on
    /// results built here.
    /// </summary>
    public static StartupRegistrationApplyResult FailedBecauseStartupTaskDisabledByUser(string? failureReason) =>
        new(Succeeded: false, FailureReason: failureReason) { StartupTaskDisabledByUser = true };
}
