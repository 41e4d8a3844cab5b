/*
 * Identifies the selected GPU by a Windows adapter key, a persisted adapter id string, or a
 * free-form legacy id, together with descriptive fields. The StableId init setter routes its
 * input. A string shaped like a persisted id goes into PersistedAdapterId and clears
 * LegacyStableId, and any other string is trimmed into LegacyStableId. Reading StableId prefers
 * the persisted id.
 */
namespace ResourceRadar.Hardware;

public readonly record struct SelectedGpuIdentity
{
    public static SelectedGpuIdentity Empty { get; } = new();

    public SelectedGpuIdentity()
    {
    }

    public WindowsGpuAdapterKey AdapterKey { get; init; } = WindowsGpuAdapterKey.Empty;

    public WindowsGpuAdapterId PersistedAdapterId { get; init; } = WindowsGpuAdapterId.Empty;

    public string LegacyStableId { get; init; } = string.Empty;

    public string AdapterId
    {
        get => PersistedAdapterId.Value;
    }

    public string StableId
    {
        // Example: an AdapterId of "ven=…|phys=0" wins, and a blank AdapterId falls back to the
        // legacy string.
        get => string.IsNullOrWhiteSpace(AdapterId) ? LegacyStableId : AdapterId;
        init
        {
            if (WindowsGpuAdapterId.LooksLikePersistedAdapterId(value))
            {
                PersistedAdapterId = new WindowsGpuAdapterId(value);
                LegacyStableId = string.Empty;
            }
            else
            {
                // This branch leaves PersistedAdapterId as it was. In an object initializer, a
                // later PersistedAdapterId or LegacyStableId init overrides what this setter
                // wrote.
                LegacyStableId = NormalizeLegacyStableId(value);
            }
        }
    }

    public GpuHardwareType HardwareType { get; init; } = GpuHardwareType.Unknown;

    public bool IsIntegrated { get; init; }

    public bool IsDiscrete { get; init; }

    public string DisplayName { get; init; } = string.Empty;

    public string Vendor { get; init; } = string.Empty;

    public bool HasWindowsAdapterIdentity =>
        AdapterKey.IsKnown || PersistedAdapterId.IsKnown;

    /// <summary>
    /// A DisplayName alone is enough for the identity to count as known.
    /// </summary>
    public bool IsKnown =>
        HasWindowsAdapterIdentity ||
        !string.IsNullOrWhiteSpace(LegacyStableId) ||
        !string.IsNullOrWhiteSpace(DisplayName);

    private static string NormalizeLegacyStableId(string value)
    {
        return (value ?? string.Empty).Trim();
    }
}
