/*
 * Builds display names for the machine's CPU, GPU and memory modules and caches them for a
 * settings view. CPU and GPU names come first from an injected hardware snapshot and otherwise
 * from WMI queries, while RAM comes only from WMI. CaptureSnapshot resolves all three once under a
 * lock and keeps the result, so later calls on the same instance return the same values.
 * Exceptions thrown by the snapshot reader or the WMI query are swallowed and treated as no data.
 * Names are trimmed and placeholder strings are dropped, and the record struct maps metric keys to
 * these names, showing "--" when a name is empty.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;
using ResourceRadar.Hardware;

namespace ResourceRadar.SettingsUi;

internal sealed class DetectedDeviceIdentityProvider
{
    /// <summary>
    /// Each query selects only the columns that ReadString and TryReadPositiveLong later look up by
    /// name in the row dictionaries.
    /// </summary>
    private const string CpuQuery = "SELECT Name FROM Win32_Processor";
    private const string GpuQuery = "SELECT Name FROM Win32_VideoController";
    private const string RamQuery = "SELECT Manufacturer, PartNumber, Speed, ConfiguredClockSpeed FROM Win32_PhysicalMemory";
    /// <summary>
    /// Guards the check-then-build sequence in CaptureSnapshot so that concurrent first callers
    /// build the snapshot once.
    /// </summary>
    private readonly object _lock = new();
    private readonly Func<HardwareReadSnapshot> _readHardwareSnapshot;
    private readonly Func<string, IReadOnlyList<IReadOnlyDictionary<string, object>>> _queryWmi;
    /// <summary>
    /// Stays null until the first CaptureSnapshot finishes; nothing ever clears it afterwards.
    /// </summary>
    private DetectedDevicePresentationSnapshot? _cachedSnapshot;

    /// <summary>
    /// Supplies an empty hardware snapshot, so with this constructor the CPU and GPU names can only
    /// come from WMI.
    /// </summary>
    public DetectedDeviceIdentityProvider()
        : this(() => HardwareReadSnapshot.Empty, QueryWmi)
    {
    }

    internal DetectedDeviceIdentityProvider(Func<HardwareReadSnapshot> readHardwareSnapshot)
        : this(readHardwareSnapshot, QueryWmi)
    {
    }

    /// <summary>
    /// Both delegates are required, which lets the snapshot reader and the WMI query be replaced by
    /// supplied functions.
    /// </summary>
    internal DetectedDeviceIdentityProvider(
        Func<HardwareReadSnapshot> readHardwareSnapshot,
        Func<string, IReadOnlyList<IReadOnlyDictionary<string, object>>> queryWmi)
    {
        _readHardwareSnapshot = readHardwareSnapshot ?? throw new ArgumentNullException(nameof(readHardwareSnapshot));
        _queryWmi = queryWmi ?? throw new ArgumentNullException(nameof(queryWmi));
    }

    public DetectedDevicePresentationSnapshot CaptureSnapshot()
    {
        lock (_lock)
        {
            // The nullable struct uses HasValue, so a cached snapshot whose fields are all empty
            // is still a cache hit and is not rebuilt.
            if (_cachedSnapshot.HasValue)
                return _cachedSnapshot.Value;

            var hardwareSnapshot = TryReadHardwareSnapshot();
            var snapshot = new DetectedDevicePresentationSnapshot(
                ResolveCpuDevice(hardwareSnapshot),
                ResolveGpuDevice(hardwareSnapshot),
                ResolveRamDevice());

            _cachedSnapshot = snapshot;
            return snapshot;
        }
    }

    private HardwareReadSnapshot TryReadHardwareSnapshot()
    {
        try
        {
            // Catches exceptions of every type, so a failing reader simply makes the resolvers
            // fall through to WMI.
            return _readHardwareSnapshot();
        }
        catch
        {
            return HardwareReadSnapshot.Empty;
        }
    }

    private string ResolveCpuDevice(HardwareReadSnapshot hardwareSnapshot)
    {
        var hardwareName = NormalizeHardwareName(hardwareSnapshot.CpuName);
        if (hardwareName.Length > 0)
        {
            return hardwareName;
        }

        // The first WMI row with a usable name wins, so only one processor name is shown even when
        // WMI returns several rows.
        foreach (var row in TryQueryWmi(CpuQuery))
        {
            var displayName = NormalizeHardwareName(ReadString(row, "Name"));
            if (displayName.Length > 0)
            {
                return displayName;
            }
        }

        return string.Empty;
    }

    private string ResolveGpuDevice(HardwareReadSnapshot hardwareSnapshot)
    {
        var selectedGpuName = NormalizeHardwareName(hardwareSnapshot.SelectedGpu.DisplayName);
        if (selectedGpuName.Length > 0)
        {
            return selectedGpuName;
        }

        foreach (var row in TryQueryWmi(GpuQuery))
        {
            var displayName = NormalizeHardwareName(ReadString(row, "Name"));
            // Skips the software adapters so that a real GPU listed after them is chosen; if only
            // software adapters exist, the result is empty.
            if (displayName.Length > 0 && !IsSoftwareDisplayAdapter(displayName))
            {
                return displayName;
            }
        }

        return string.Empty;
    }

    private string ResolveRamDevice()
    {
        var moduleNames = new List<string>();
        // Each physical module yields one row; modules without a usable name are left out of the
        // list.
        foreach (var row in TryQueryWmi(RamQuery))
        {
            var moduleName = FormatRamModule(row);
            if (moduleName.Length > 0)
            {
                moduleNames.Add(moduleName);
            }
        }

        return CollapseRamModules(moduleNames);
    }

    /// <summary>
    /// A failed query becomes an empty row list, so each resolver returns an empty string instead
    /// of throwing.
    /// </summary>
    private IReadOnlyList<IReadOnlyDictionary<string, object>> TryQueryWmi(string query)
    {
        try
        {
            return _queryWmi(query);
        }
        catch
        {
            return Array.Empty<IReadOnlyDictionary<string, object>>();
        }
    }

    private static IReadOnlyList<IReadOnlyDictionary<string, object>> QueryWmi(string query)
    {
        var rows = new List<IReadOnlyDictionary<string, object>>();
        using var searcher = new ManagementObjectSearcher(query);
        using var entries = searcher.Get();

        foreach (ManagementObject entry in entries)
        {
            // Each ManagementObject is disposed once its properties have been copied into the
            // plain dictionary.
            using (entry)
            {
                // The case-insensitive keys let lookups such as "Name" match WMI property names
                // whatever their casing.
                var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (PropertyData property in entry.Properties)
                {
                    row[property.Name] = property.Value;
                }

                rows.Add(row);
            }
        }

        return rows;
    }

    /// <summary>
    /// For example, manufacturer "ABC", part number "X1" and ConfiguredClockSpeed 3200 give "ABC X1
    /// 3200 MHz".
    /// </summary>
    private static string FormatRamModule(IReadOnlyDictionary<string, object> row)
    {
        var manufacturer = NormalizeHardwareName(ReadString(row, "Manufacturer"));
        var partNumber = NormalizeHardwareName(ReadString(row, "PartNumber"));
        var speedText = ResolveRamSpeedText(row);

        var parts = new List<string>(3);
        if (manufacturer.Length > 0)
            parts.Add(manufacturer);
        // A part number equal to the manufacturer is dropped so the name does not read "ABC ABC".
        if (partNumber.Length > 0 &&
            !string.Equals(partNumber, manufacturer, StringComparison.OrdinalIgnoreCase))
        {
            parts.Add(partNumber);
        }

        // A module that has only a speed and no name returns empty, so it is left out rather than
        // shown as a bare frequency.
        if (parts.Count == 0)
            return string.Empty;

        if (speedText.Length > 0)
            parts.Add(speedText);

        return string.Join(" ", parts);
    }

    private static string ResolveRamSpeedText(IReadOnlyDictionary<string, object> row)
    {
        // ConfiguredClockSpeed is tried first and Speed second; a zero value and an unreadable
        // value both count as missing.
        if (!TryReadPositiveLong(row, "ConfiguredClockSpeed", out var mhz) &&
            !TryReadPositiveLong(row, "Speed", out mhz))
        {
            return string.Empty;
        }

        return string.Create(CultureInfo.InvariantCulture, $"{mhz} MHz");
    }

    /// <summary>
    /// Examples: ["A"] gives "A", ["A","A"] gives "2x A", ["A","B"] gives "A + B", and
    /// ["A","B","C","D"] gives "A + B + 2 more". Distinct keeps first-seen order, and with mixed
    /// modules the per-name counts are lost, so ["A","A","B"] gives "A + B".
    /// </summary>
    private static string CollapseRamModules(IReadOnlyList<string> moduleNames)
    {
        if (moduleNames.Count == 0)
            return string.Empty;

        var distinct = moduleNames.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (distinct.Length == 1)
        {
            // The count covers every module including duplicates, so four identical modules give
            // "4x A".
            return moduleNames.Count == 1
                ? distinct[0]
                : string.Create(CultureInfo.InvariantCulture, $"{moduleNames.Count}x {distinct[0]}");
        }

        return distinct.Length <= 2
            ? string.Join(" + ", distinct)
            : string.Create(CultureInfo.InvariantCulture, $"{distinct[0]} + {distinct[1]} + {distinct.Length - 2} more");
    }

    private static bool TryReadPositiveLong(
        IReadOnlyDictionary<string, object> row,
        string propertyName,
        out long value)
    {
        value = default;
        if (!row.TryGetValue(propertyName, out var rawValue) || rawValue == null)
            return false;

        try
        {
            // Numeric WMI values convert directly here. If the conversion succeeds but gives zero
            // or less, the method returns false at once without trying the string path.
            if (rawValue is IConvertible convertible)
            {
                value = convertible.ToInt64(CultureInfo.InvariantCulture);
                return value > 0;
            }
        }
        catch (FormatException)
        {
        }
        catch (InvalidCastException)
        {
        }
        catch (OverflowException)
        {
        }

        // Reached for non-IConvertible values or after one of the three caught conversion
        // exceptions; the text "3200" parses to 3200.
        return long.TryParse(
            Convert.ToString(rawValue, CultureInfo.InvariantCulture),
            NumberStyles.Integer,
            CultureInfo.InvariantCulture,
            out value)
            && value > 0;
    }

    private static string ReadString(IReadOnlyDictionary<string, object> row, string propertyName)
    {
        // A key that is present with a null value also yields an empty string.
        return row.TryGetValue(propertyName, out var rawValue)
            ? Convert.ToString(rawValue, CultureInfo.InvariantCulture) ?? string.Empty
            : string.Empty;
    }

    private static string NormalizeHardwareName(string? value)
    {
        // Placeholder checks run on the trimmed text, so "  Unknown " is also treated as
        // unavailable.
        var trimmed = string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
        return IsUnavailableHardwareName(trimmed) ? string.Empty : trimmed;
    }

    private static bool IsUnavailableHardwareName(string value)
    {
        // Only whole-value matches count, so "Unknown CPU" is kept while "unknown" is dropped,
        // because most of the checks ignore case.
        return value.Length == 0 ||
            string.Equals(value, "--", StringComparison.Ordinal) ||
            string.Equals(value, "0", StringComparison.Ordinal) ||
            string.Equals(value, "None", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, "Unknown", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, "Not Available", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, "Not Specified", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, "To Be Filled By O.E.M.", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, "Default string", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, "Detecting...", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsSoftwareDisplayAdapter(string value)
    {
        // A substring match, so any adapter name containing these phrases is skipped whatever text
        // surrounds them.
        return value.Contains("Microsoft Basic Display", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("Microsoft Remote Display", StringComparison.OrdinalIgnoreCase);
    }
}

internal readonly record struct DetectedDevicePresentationSnapshot(
    string CpuDevice,
    string GpuDevice,
    string RamDevice)
{
    /// <summary>
    /// These property initializers replace the positional properties, so every constructed value is
    /// trimmed and a whitespace-only name is stored as empty.
    /// </summary>
    public string CpuDevice { get; } = NormalizeDeviceText(CpuDevice);
    public string GpuDevice { get; } = NormalizeDeviceText(GpuDevice);
    public string RamDevice { get; } = NormalizeDeviceText(RamDevice);
    private const string UnavailableText = "--";

    public static DetectedDevicePresentationSnapshot Empty { get; } = new(string.Empty, string.Empty, string.Empty);

    public bool TryGetDisplayValue(string metricKey, out string displayValue)
    {
        // Temperature metrics show the same device name as their component. Known keys always
        // return true and show "--" for an empty name, while unknown keys return false with an
        // empty output.
        switch (AppSettings.NormalizeMetricKey(metricKey))
        {
            case "Cpu":
            case "CpuTemp":
                displayValue = ToDisplayValue(CpuDevice);
                return true;
            case "Gpu":
            case "GpuTemp":
                displayValue = ToDisplayValue(GpuDevice);
                return true;
            case "Ram":
                displayValue = ToDisplayValue(RamDevice);
                return true;
            default:
                displayValue = string.Empty;
                return false;
        }
    }

    private static string ToDisplayValue(string value)
    {
        return value.Length > 0 ? value : UnavailableText;
    }

    private static string NormalizeDeviceText(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
    }
}
