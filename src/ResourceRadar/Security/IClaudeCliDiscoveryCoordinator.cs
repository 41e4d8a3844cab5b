/*
 * A disposable coordinator that exposes the current discovery snapshot and raises SnapshotChanged.
 * RequestRefresh returns nothing to await, while RefreshAsync and RefreshIfStaleAsync return the
 * resulting snapshot. Invalidate and CancelRefresh round out the control calls.
 */
using System.Threading;

namespace ResourceRadar.Security;

internal interface IClaudeCliDiscoveryCoordinator : IDisposable
{
    event EventHandler<ClaudeCliDiscoverySnapshot>? SnapshotChanged;

    ClaudeCliDiscoverySnapshot CurrentSnapshot { get; }

    void RequestRefresh();

    Task<ClaudeCliDiscoverySnapshot> RefreshAsync(CancellationToken cancellationToken = default);

    Task<ClaudeCliDiscoverySnapshot> RefreshIfStaleAsync(CancellationToken cancellationToken = default);

    void Invalidate();

    void CancelRefresh();
}
