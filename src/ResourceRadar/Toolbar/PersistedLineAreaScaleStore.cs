/*
 * Keeps two per-source maps in step: scale values by source key and last-used Unix times by source
 * key. Callers queue scale writes and last-used touches in pending dictionaries, then apply them
 * with the Apply methods, which normalize keys through AppSettings. Prune then drops touches that
 * have no scale and, once scales exceed the cap, evicts stale entries. Each method returns true
 * only if it actually modified a map.
 */
namespace ResourceRadar.Toolbar;

internal static class PersistedLineAreaScaleStore
{
    /// <summary>
    /// Prune trims scale entries toward this cap. It only evicts stale, unprotected keys, so a map
    /// can stay above this count.
    /// </summary>
    public const int MaxEntriesPerMetric = 32;
    /// <summary>
    /// Entries last touched at or before now minus this age (7,776,000 seconds) count as stale in
    /// Prune.
    /// </summary>
    private static readonly TimeSpan StaleEntryAge = TimeSpan.FromDays(90);

    public static long GetCurrentUnixTimeSeconds()
    {
        return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    }

    public static void QueueLastUsedTouch(
        Dictionary<string, long> pendingTouches,
        string sourceKey,
        long unixTimeSeconds)
    {
        ArgumentNullException.ThrowIfNull(pendingTouches);

        var normalizedSourceKey = AppSettings.NormalizePersistedLineAreaSourceKey(sourceKey);
        // Empty normalized keys and non-positive times are dropped. A later touch for the same key
        // overwrites the earlier one, so only the last queued time is kept.
        if (normalizedSourceKey.Length == 0 || unixTimeSeconds <= 0)
        {
            return;
        }

        pendingTouches[normalizedSourceKey] = unixTimeSeconds;
    }

    public static bool ApplyPendingScaleWrites(
        Dictionary<string, float> scalesBySource,
        IReadOnlyDictionary<string, float> pendingWrites)
    {
        ArgumentNullException.ThrowIfNull(scalesBySource);
        ArgumentNullException.ThrowIfNull(pendingWrites);

        var changed = false;
        foreach (var entry in pendingWrites)
        {
            var normalizedSourceKey = AppSettings.NormalizePersistedLineAreaSourceKey(entry.Key);
            // Rejects empty keys and values that are NaN, infinite, zero or negative, leaving any
            // existing scale for that key unchanged.
            if (normalizedSourceKey.Length == 0 ||
                float.IsNaN(entry.Value) ||
                float.IsInfinity(entry.Value) ||
                entry.Value <= 0f)
            {
                continue;
            }

            // Writes only when the key is new or the value differs by more than 0.0001. For
            // example, an existing 1.0 and a pending 1.00005 leave both the map and the changed
            // flag untouched.
            if (!scalesBySource.TryGetValue(normalizedSourceKey, out var existingScale) ||
                Math.Abs(existingScale - entry.Value) > 0.0001f)
            {
                scalesBySource[normalizedSourceKey] = entry.Value;
                changed = true;
            }
        }

        return changed;
    }

    public static bool ApplyPendingTouches(
        Dictionary<string, long> lastUsedBySource,
        Dictionary<string, long> pendingTouches)
    {
        // The cast selects the read-only overload; without it, overload resolution would pick this
        // method again and recurse. The queue is then cleared, including entries skipped as
        // invalid.
        var changed = ApplyPendingTouches(lastUsedBySource, (IReadOnlyDictionary<string, long>)pendingTouches);
        pendingTouches.Clear();
        return changed;
    }

    public static bool ApplyPendingTouches(
        Dictionary<string, long> lastUsedBySource,
        IReadOnlyDictionary<string, long> pendingTouches)
    {
        ArgumentNullException.ThrowIfNull(lastUsedBySource);
        ArgumentNullException.ThrowIfNull(pendingTouches);

        var changed = false;
        foreach (var entry in pendingTouches)
        {
            var normalizedSourceKey = AppSettings.NormalizePersistedLineAreaSourceKey(entry.Key);
            // Touches for keys with no scale entry are still stored here; Prune removes them later
            // as orphans.
            if (normalizedSourceKey.Length == 0 || entry.Value <= 0)
            {
                continue;
            }

            if (!lastUsedBySource.TryGetValue(normalizedSourceKey, out var existingTouch) ||
                existingTouch != entry.Value)
            {
                lastUsedBySource[normalizedSourceKey] = entry.Value;
                changed = true;
            }
        }

        return changed;
    }

    public static bool Prune(
        Dictionary<string, float> scalesBySource,
        Dictionary<string, long> lastUsedBySource,
        IReadOnlyCollection<string>? protectedSourceKeys,
        long nowUnixTimeSeconds)
    {
        ArgumentNullException.ThrowIfNull(scalesBySource);
        ArgumentNullException.ThrowIfNull(lastUsedBySource);

        // Orphaned touches are removed on every call, even when the scale count is within the cap
        // or the time is not positive.
        var changed = RemoveOrphanedTouches(scalesBySource, lastUsedBySource);
        if (scalesBySource.Count <= MaxEntriesPerMetric || nowUnixTimeSeconds <= 0)
        {
            return changed;
        }

        var safeProtected = protectedSourceKeys is null || protectedSourceKeys.Count == 0
            ? new HashSet<string>()
            : new HashSet<string>(
                protectedSourceKeys.Where(key => !string.IsNullOrWhiteSpace(key)),
                StringComparer.OrdinalIgnoreCase);

        var cutoff = nowUnixTimeSeconds - (long)StaleEntryAge.TotalSeconds;
        var stale = new List<(string Key, long LastUsed)>();

        foreach (var key in scalesBySource.Keys)
        {
            if (safeProtected.Contains(key))
            {
                continue;
            }

            var lastUsed = lastUsedBySource.TryGetValue(key, out var knownLastUsed)
                ? knownLastUsed
                : 0;
            // A key with no recorded touch counts as stale, with last-used 0.
            if (lastUsed == 0 || lastUsed <= cutoff)
            {
                stale.Add((key, lastUsed));
            }
        }

        // Sorts oldest first, so never-touched entries (0) come ahead of all others. Ties are
        // broken by key, so the eviction order is repeatable.
        stale.Sort(static (left, right) =>
        {
            var comparison = left.LastUsed.CompareTo(right.LastUsed);
            return comparison != 0
                ? comparison
                : StringComparer.OrdinalIgnoreCase.Compare(left.Key, right.Key);
        });

        // Removes from the front of the sorted list only until the count is back at the cap,
        // dropping both the scale and its touch. With 35 scales and 5 stale keys, the 3 oldest go
        // and 32 remain; with too few stale keys, the map stays above the cap.
        foreach (var candidate in stale)
        {
            if (scalesBySource.Count <= MaxEntriesPerMetric)
            {
                break;
            }

            if (scalesBySource.Remove(candidate.Key))
            {
                changed = true;
            }

            if (lastUsedBySource.Remove(candidate.Key))
            {
                changed = true;
            }
        }

        return changed;
    }

    private static bool RemoveOrphanedTouches(
        Dictionary<string, float> scalesBySource,
        Dictionary<string, long> lastUsedBySource)
    {
        var changed = false;
        // Keys are gathered first and removed in a second pass, so the dictionary is not changed
        // while its Keys are being enumerated.
        var orphanedKeys = new List<string>();
        foreach (var key in lastUsedBySource.Keys)
        {
            if (!scalesBySource.ContainsKey(key))
            {
                orphanedKeys.Add(key);
            }
        }

        foreach (var key in orphanedKeys)
        {
            if (lastUsedBySource.Remove(key))
            {
                changed = true;
            }
        }

        return changed;
    }
}
