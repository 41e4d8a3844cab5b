using System.IO;
using System.Threading;

namespace ResourceRadar.Security;

/// <summary>
/// Turns a discovery snapshot into an executable path that still exists on disk.
/// </summary>
internal static class ClaudeCliExecutablePathResolver
{
    public static string? GetValidatedExecutablePath(ClaudeCliDiscoverySnapshot snapshot)
    {
        if (!snapshot.IsClaudeCliAvailable || string.IsNullOrWhiteSpace(snapshot.ExecutablePath))
        {
            return null;
        }

        return File.Exists(snapshot.ExecutablePath) ? snapshot.ExecutablePath : null;
    }

    public static async Task<string?> RefreshIfStaleAndGetValidatedExecutablePathAsync(
        IClaudeCliDiscoveryCoordinator coordinator,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(coordinator);

        var snapshot = await coordinator.RefreshIfStaleAsync(cancellationToken).ConfigureAwait(false);
        var executablePath = GetValidatedExecutablePath(snapshot);
        if (executablePath is not null || !snapshot.IsClaudeCliAvailable)
        {
            return executablePath;
        }

        // The remembered executable is gone: look again instead of waiting for the cache to expire.
        coordinator.Invalidate();
        snapshot = await coordinator.RefreshAsync(cancellationToken).ConfigureAwait(false);
        return GetValidatedExecutablePath(snapshot);
    }
}
