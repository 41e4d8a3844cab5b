/*
 * Defines two value types for Windows GPU adapters: a key built from LUID parts plus a physical
 * index, and a canonical string id. The string id is built from vendor, device, subsystem and
 * revision numbers, a description and a physical index. Numbers are formatted as hex with the
 * invariant culture, and the description is reduced to lowercase letters and digits, so equal
 * inputs give equal strings. LooksLikePersistedAdapterId recognizes the format by its prefix and
 * its "|phys=" segment.
 */
using System.Globalization;

namespace ResourceRadar.Hardware;

public readonly record struct WindowsGpuAdapterKey(
    ulong LuidLow,
    ulong LuidHigh,
    int PhysicalIndex)
{
    public static WindowsGpuAdapterKey Empty { get; } = new();

    /// <summary>
    /// Any non-zero part makes the key known; all zeros equals Empty.
    /// </summary>
    public bool IsKnown => LuidLow != 0 || LuidHigh != 0 || PhysicalIndex != 0;

    /// <summary>
    /// Example: LuidLow 0x1A2B, LuidHigh 0, PhysicalIndex 1 → "00001A2B:00000000:1". X8 pads to at
    /// least eight digits, and wider values print in full.
    /// </summary>
    public override string ToString()
    {
        return IsKnown
            ? string.Create(
                CultureInfo.InvariantCulture,
                $"{LuidLow:X8}:{LuidHigh:X8}:{PhysicalIndex}")
            : string.Empty;
    }
}

public readonly partial record struct WindowsGpuAdapterId
{
    public WindowsGpuAdapterId()
    {
        Value = string.Empty;
    }

    public WindowsGpuAdapterId(string value)
    {
        Value = NormalizeValue(value);
    }

    public static WindowsGpuAdapterId Empty { get; } = new();

    public string Value { get; init; }

    public bool IsKnown => !string.IsNullOrWhiteSpace(Value);

    public static WindowsGpuAdapterId Create(
        uint vendorId,
        uint deviceId,
        uint subSysId,
        uint revision,
        string? description,
        int physicalIndex)
    {
        return new WindowsGpuAdapterId(
            BuildValue(vendorId, deviceId, subSysId, revision, description, physicalIndex));
    }

    /// <summary>
    /// Only the "ven=" prefix and a "|phys=" segment are checked, case-insensitively and after
    /// trimming. For example, " VEN=1|PHYS=0 " passes.
    /// </summary>
    public static bool LooksLikePersistedAdapterId(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var candidate = value.Trim();
        return candidate.StartsWith("ven=", StringComparison.OrdinalIgnoreCase) &&
               candidate.Contains("|phys=", StringComparison.OrdinalIgnoreCase);
    }

    public override string ToString()
    {
        // default(WindowsGpuAdapterId) skips the constructors and leaves Value null, so null is
        // mapped to an empty string.
        return Value ?? string.Empty;
    }

    private static string BuildValue(
        uint vendorId,
        uint deviceId,
        uint subSysId,
        uint revision,
        string? description,
        int physicalIndex)
    {
        // Example: vendor 0x1234, device 0x5678, subsys 0, rev 0xA1, description "Example GPU 3",
        // index 0 →
        // "ven=00001234|dev=00005678|subsys=00000000|rev=000000A1|desc=examplegpu3|phys=0".
        return string.Create(
            CultureInfo.InvariantCulture,
            $"ven={vendorId:X8}|dev={deviceId:X8}|subsys={subSysId:X8}|rev={revision:X8}|desc={NormalizeDescription(description)}|phys={physicalIndex}");
    }

    private static string NormalizeValue(string? value)
    {
        return (value ?? string.Empty).Trim();
    }

    /// <summary>
    /// Keeps only letters and digits, lowercased with the invariant culture. For example, "My GPU
    /// (v2)" → "mygpuv2". The buffer is sized to the input because the output can never be longer.
    /// </summary>
    private static string NormalizeDescription(string? description)
    {
        if (string.IsNullOrWhiteSpace(description))
        {
            return string.Empty;
        }

        var chars = new char[description.Length];
        var count = 0;
        foreach (var ch in description)
        {
            if (char.IsLetterOrDigit(ch))
            {
                chars[count++] = char.ToLowerInvariant(ch);
            }
        }

        return new string(chars, 0, count);
    }
}
