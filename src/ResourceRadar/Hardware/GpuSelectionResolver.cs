/*
 * Chooses one GPU from an inventory by the user's selection policy and returns its identity, or an
 * empty identity when nothing qualifies. The Pinned policy matches the configured adapter ID, or
 * the legacy stable ID only when no adapter ID is set, and selects nothing when the match is
 * missing or ambiguous. AutoDynamic takes the busiest GPU with a usable reading. When AutoDynamic
 * finds no reading, and under any other policy, the first discrete GPU is used, or else the first
 * entry. Each candidate pairs an identity with an optional usage sample supplied by the caller.
 */
namespace ResourceRadar.Hardware;

internal readonly record struct GpuSelectionCandidate(SelectedGpuIdentity Identity, float? UsagePercent);

internal static class GpuSelectionResolver
{
    public static SelectedGpuIdentity SelectPreferredGpuIdentity(
        IReadOnlyList<GpuSelectionCandidate> gpuInventory,
        HardwareSensorPreferences preferences)
    {
        int index = SelectPreferredGpuIndex(gpuInventory, preferences);
        // An index of -1 means no selection and becomes SelectedGpuIdentity.Empty instead of an
        // exception.
        return index >= 0 ? gpuInventory[index].Identity : SelectedGpuIdentity.Empty;
    }

    private static int SelectPreferredGpuIndex(
        IReadOnlyList<GpuSelectionCandidate> gpuInventory,
        HardwareSensorPreferences preferences)
    {
        if (gpuInventory.Count == 0)
        {
            return -1;
        }

        if (preferences.PreferredGpuPolicy == PreferredGpuPolicy.Pinned)
        {
            if (!string.IsNullOrWhiteSpace(preferences.PreferredGpuAdapterId))
            {
                return TryFindPinnedGpu(gpuInventory, preferences.PreferredGpuAdapterId, useAdapterId: true);
            }

            if (!string.IsNullOrWhiteSpace(preferences.LegacyPreferredGpuStableId))
            {
                return TryFindPinnedGpu(gpuInventory, preferences.LegacyPreferredGpuStableId, useAdapterId: false);
            }

            // Pinned with neither ID configured selects nothing rather than falling back to
            // automatic choice.
            return -1;
        }

        if (preferences.PreferredGpuPolicy == PreferredGpuPolicy.AutoDynamic)
        {
            int activeIndex = SelectActiveGpuIndex(gpuInventory);
            if (activeIndex >= 0)
            {
                return activeIndex;
            }
        }

        return SelectAutoDedicatedGpuIndex(gpuInventory);
    }

    private static int TryFindPinnedGpu(
        IReadOnlyList<GpuSelectionCandidate> gpuInventory,
        string configuredId,
        bool useAdapterId)
    {
        if (string.IsNullOrWhiteSpace(configuredId))
        {
            return -1;
        }

        int index = -1;
        for (int i = 0; i < gpuInventory.Count; i++)
        {
            string candidate = useAdapterId
                ? gpuInventory[i].Identity.AdapterId
                : gpuInventory[i].Identity.LegacyStableId;
            if (!string.Equals(candidate, configuredId, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // A second match makes the pin ambiguous, so no GPU is chosen; for example, two
            // adapters both matching "abc" return -1.
            if (index >= 0)
            {
                return -1;
            }

            index = i;
        }

        return index;
    }

    private static int SelectAutoDedicatedGpuIndex(IReadOnlyList<GpuSelectionCandidate> gpuInventory)
    {
        for (int i = 0; i < gpuInventory.Count; i++)
        {
            if (gpuInventory[i].Identity.IsDiscrete)
            {
                return i;
            }
        }

        // No discrete GPU was found, so the first entry is used; the list is nonempty here because
        // the caller returns early on zero.
        return 0;
    }

    private static int SelectActiveGpuIndex(IReadOnlyList<GpuSelectionCandidate> gpuInventory)
    {
        int bestIndex = -1;
        float bestUsage = float.NegativeInfinity;

        for (int i = 0; i < gpuInventory.Count; i++)
        {
            GpuSelectionCandidate candidate = gpuInventory[i];
            if (candidate.UsagePercent is not { } usage)
            {
                continue;
            }

            // Only readings in (0, 100] count, so a GPU at exactly 0% is treated as idle rather
            // than active.
            if (float.IsNaN(usage) || float.IsInfinity(usage) || usage <= 0f || usage > 100f)
            {
                continue;
            }

            if (bestIndex < 0 || usage > bestUsage)
            {
                bestIndex = i;
                bestUsage = usage;
                continue;
            }

            // On equal usage, a discrete GPU beats an integrated one, then the case-insensitively
            // smaller StableId wins. For example, an integrated GPU at 40 followed by a discrete
            // GPU at 40 ends with the discrete one.
            if (!usage.Equals(bestUsage))
            {
                continue;
            }

            SelectedGpuIdentity bestIdentity = gpuInventory[bestIndex].Identity;
            if (candidate.Identity.IsDiscrete && !bestIdentity.IsDiscrete)
            {
                bestIndex = i;
                continue;
            }

            if (!candidate.Identity.IsDiscrete && bestIdentity.IsDiscrete)
            {
                continue;
            }

            if (string.Compare(candidate.Identity.StableId, bestIdentity.StableId, StringComparison.OrdinalIgnoreCase) < 0)
            {
                bestIndex = i;
            }
        }

        return bestIndex;
    }
}
