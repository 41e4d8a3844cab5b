/*
 * Immutable value record bundling scheduler state, last change kind and two status flags.
 */
namespace ResourceRadar.Diagnostics;

internal readonly record struct CodexWatcherDiagnosticsProjection(
    string SchedulerState,
    string LastChangeKind,
    bool TrailingRefreshScheduled,
    bool EventDropped);
