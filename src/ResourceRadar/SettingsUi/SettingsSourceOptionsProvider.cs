/*
 * Builds the option lists for the settings screen's disk, network and GPU source pickers, where
 * each item pairs a stored value with the text shown for it. Disk and network names come from
 * performance-counter instance names, and GPU identities come from DXGI with WMI as the fallback.
 * Each list is filtered, deduplicated, sorted and headed by a "Choose..." item with an empty
 * value, and any failure yields a fixed fallback list instead. Companion methods build
 * "Loading..." lists and re-insert a saved selection that the fresh list no longer contains.
 * Static override delegates, swapped in and restored through a disposable scope, replace the
 * system enumeration.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Management;
using ResourceRadar.Hardware;

namespace ResourceRadar.SettingsUi;

internal static class SettingsSourceOptionsProvider
{
    private const string ChooseDisplay = "Choose...";
    private const string LoadingDisplay = "Loading...";
    private const string DiskUnavailableDisplay = "No disk sources available";
    private const string NetworkUnavailableDisplay = "No network adapters available";
    private const string SelectedGpuDisplay = "Previously selected GPU";
    private const string MissingGpuDisplay = "Previously selected GPU (missing)";
    private const string AmbiguousGpuDisplay = "Previously selected GPU (ambiguous)";
    /// <summary>
    /// Long display texts are cut to this many characters by CompactSourceDisplay, which keeps the
    /// head and tail around SourceDisplayOmission.
    /// </summary>
    private const int SourceDisplayMaxLength = 48;
    private const string SourceDisplayOmission = "...";

    /// <summary>
    /// These overrides are shared static state. A null field, or a delegate that returns null,
    /// falls through the `?.Invoke() ??` chains to the real system enumeration.
    /// </summary>
    private static Func<IEnumerable<string>>? s_diskInstancesProviderOverride;
    private static Func<IEnumerable<string>>? s_networkInstancesProviderOverride;
    private static Func<IEnumerable<SelectedGpuIdentity>>? s_gpuIdentitiesProviderOverride;

    public static List<SettingsOptionItem> BuildDiskOptions()
    {
        // Any exception, whether from the counter category or from display formatting, is
        // swallowed so that the picker still gets the fallback list.
        try
        {
            IEnumerable<string> instances = s_diskInstancesProviderOverride?.Invoke()
                ?? new PerformanceCounterCategory("PhysicalDisk").GetInstanceNames();

            var options = BuildDiskOptionsFromInstances(instances);
            // An empty result, such as when only "_Total" exists, also falls through to the "No
            // disk sources available" list.
            if (options.Count > 0)
            {
                return options;
            }
        }
        catch (Exception)
        {
        }

        return BuildDiskFallbackOptions();
    }

    internal static List<SettingsOptionItem> BuildDiskOptionsFromInstances(
        IEnumerable<string>? instances,
        Func<string, DiskSourceVolumeMetadata?>? volumeMetadataResolver = null)
    {
        if (instances is null)
        {
            return new List<SettingsOptionItem>();
        }

        // Names are trimmed before they are deduplicated, so " C: " and "c:" count as one instance
        // and the first one seen is kept. "_Total" is dropped because it is the aggregate instance
        // rather than a disk.
        var options = instances
            .Where(static name => !string.IsNullOrWhiteSpace(name))
            .Select(static name => name.Trim())
            .Where(static name => !string.Equals(name, "_Total", StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(static name => name, StringComparer.OrdinalIgnoreCase)
            .Select(name => new SettingsOptionItem(
                name,
                CompactSourceDisplay(DiskSourceDisplayFormatter.FormatDisplayName(name, volumeMetadataResolver))))
            .ToList();

        // The "Choose..." header is added only when real entries exist, so an empty result stays
        // empty and the caller can detect it.
        if (options.Count == 0)
        {
            return options;
        }

        options.Insert(0, new SettingsOptionItem(string.Empty, ChooseDisplay));
        return options;
    }

    public static List<SettingsOptionItem> BuildDiskFallbackOptions()
    {
        return new List<SettingsOptionItem>
        {
            new SettingsOptionItem(string.Empty, DiskUnavailableDisplay)
        };
    }

    public static List<SettingsOptionItem> BuildDiskLoadingOptions()
    {
        return new List<SettingsOptionItem>
        {
            new SettingsOptionItem(string.Empty, LoadingDisplay)
        };
    }

    /// <summary>
    /// A blank selection gives the plain loading list. Otherwise the trimmed selection comes first,
    /// shown with the disk formatter and no volume metadata, followed by "Loading...".
    /// </summary>
    public static List<SettingsOptionItem> BuildDiskLoadingOptions(string? selectedValue)
    {
        string normalizedSelection = NormalizeLoadingSelection(selectedValue);
        if (normalizedSelection.Length == 0)
        {
            return BuildDiskLoadingOptions();
        }

        return BuildLoadingOptionsWithSelectedValue(
            normalizedSelection,
            static value => CompactSourceDisplay(DiskSourceDisplayFormatter.FormatDisplayName(value, null)));
    }

    public static List<SettingsOptionItem> PreserveSelectedDiskOption(
        IEnumerable<SettingsOptionItem> options,
        string? selectedValue)
    {
        // The disk formatter runs without volume metadata here, so a preserved entry may read
        // differently from how it looked when the list was enumerated.
        return PreserveSelectedOption(options, selectedValue, static value => CompactSourceDisplay(DiskSourceDisplayFormatter.FormatDisplayName(value, null)));
    }

    public static List<SettingsOptionItem> BuildNetworkOptions()
    {
        try
        {
            IEnumerable<string> instances = s_networkInstancesProviderOverride?.Invoke()
                ?? new PerformanceCounterCategory("Network Interface").GetInstanceNames();

            var options = BuildNetworkOptionsFromInstances(instances);
            if (options.Count > 0)
            {
                return options;
            }
        }
        catch (Exception)
        {
        }

        return BuildNetworkFallbackOptions();
    }

    internal static List<SettingsOptionItem> BuildNetworkOptionsFromInstances(IEnumerable<string>? instances)
    {
        if (instances is null)
        {
            return new List<SettingsOptionItem>();
        }

        // Same pipeline as the disk list, except that no "_Total" instance is filtered out. The
        // display text is the compacted adapter name itself.
        var options = instances
            .Where(static name => !string.IsNullOrWhiteSpace(name))
            .Select(static name => name.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(static name => name, StringComparer.OrdinalIgnoreCase)
            .Select(name => new SettingsOptionItem(name, CompactSourceDisplay(name)))
            .ToList();

        if (options.Count == 0)
        {
            return options;
        }

        options.Insert(0, new SettingsOptionItem(string.Empty, ChooseDisplay));
        return options;
    }

    public static List<SettingsOptionItem> BuildNetworkFallbackOptions()
    {
        return new List<SettingsOptionItem>
        {
            new SettingsOptionItem(string.Empty, NetworkUnavailableDisplay)
        };
    }

    public static List<SettingsOptionItem> BuildNetworkLoadingOptions()
    {
        return new List<SettingsOptionItem>
        {
            new SettingsOptionItem(string.Empty, LoadingDisplay)
        };
    }

    public static List<SettingsOptionItem> BuildNetworkLoadingOptions(string? selectedValue)
    {
        string normalizedSelection = NormalizeLoadingSelection(selectedValue);
        if (normalizedSelection.Length == 0)
        {
            return BuildNetworkLoadingOptions();
        }

        return BuildLoadingOptionsWithSelectedValue(
            normalizedSelection,
            static value => CompactSourceDisplay(value));
    }

    public static List<SettingsOptionItem> PreserveSelectedNetworkOption(
        IEnumerable<SettingsOptionItem> options,
        string? selectedValue)
    {
        return PreserveSelectedOption(options, selectedValue, static value => CompactSourceDisplay(value));
    }

    public static List<SettingsOptionItem> BuildGpuOptions()
    {
        try
        {
            // The override is invoked first. If it is unset or returns null, DXGI and then WMI are
            // queried.
            var options = BuildGpuOptionsFromIdentities(
                s_gpuIdentitiesProviderOverride?.Invoke() ?? EnumerateWindowsGpuIdentities());
            if (options.Count > 0)
            {
                return options;
            }
        }
        catch (Exception)
        {
        }

        return BuildGpuFallbackOptions();
    }

    public static List<SettingsOptionItem> BuildGpuOptions(string? selectedValue)
    {
        try
        {
            // The identities are materialised once because the same sequence is read twice, once
            // to build options and once for the ambiguity check. The WMI source is a lazy iterator
            // that would otherwise run a second query.
            var identities = (s_gpuIdentitiesProviderOverride?.Invoke() ?? EnumerateWindowsGpuIdentities()).ToList();
            var options = BuildGpuOptionsFromIdentities(identities);
            // When no options are built, the fallback list is used, so a saved selection still
            // gets inserted after its "Choose..." item.
            return PreserveSelectedGpuOption(
                options.Count > 0 ? options : BuildGpuFallbackOptions(),
                selectedValue,
                identities);
        }
        catch (Exception)
        {
        }

        // This runs only when enumeration threw. With no identities, a missing selection is always
        // labelled as missing and never as ambiguous.
        return PreserveSelectedGpuOption(BuildGpuFallbackOptions(), selectedValue);
    }

    internal static List<SettingsOptionItem> BuildGpuOptionsFromIdentities(IEnumerable<SelectedGpuIdentity>? identities)
    {
        if (identities is null)
        {
            return new List<SettingsOptionItem>();
        }

        // Identities whose adapter ID is unknown, or whose display name is blank, are dropped.
        // Grouping by ID then removes every identity whose ID appears more than once, not just the
        // extra copies. Sorting is by trimmed display name, then by ID, which makes the numbering
        // below stable.
        var options = identities
            .Select(static (identity, index) => new GpuOptionCandidate(identity, index))
            .Where(static candidate => candidate.Identity.PersistedAdapterId.IsKnown)
            .Where(static candidate => !string.IsNullOrWhiteSpace(candidate.Identity.DisplayName))
            .GroupBy(static candidate => candidate.Identity.PersistedAdapterId.Value, StringComparer.OrdinalIgnoreCase)
            .Where(static group => group.Count() == 1)
            .Select(static group => group.Single())
            .OrderBy(static candidate => candidate.Identity.DisplayName!.Trim(), StringComparer.OrdinalIgnoreCase)
            .ThenBy(static candidate => candidate.Identity.PersistedAdapterId.Value, StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (options.Count == 0)
        {
            return new List<SettingsOptionItem>();
        }

        // Each display name shared by two or more remaining adapters gets a counter that starts at
        // 0. Names that appear only once get no entry.
        var duplicateCounts = options
            .GroupBy(static candidate => candidate.Identity.DisplayName!.Trim(), StringComparer.OrdinalIgnoreCase)
            .Where(static group => group.Count() > 1)
            .ToDictionary(static group => group.Key, static _ => 0, StringComparer.OrdinalIgnoreCase);

        var items = new List<SettingsOptionItem>
        {
            new SettingsOptionItem(string.Empty, ChooseDisplay)
        };

        foreach (var candidate in options)
        {
            string displayName = candidate.Identity.DisplayName!.Trim();
            // For example, two adapters both named "Graphics X", sorted by ID, become "Graphics X
            // (Adapter 1)" and "Graphics X (Adapter 2)". Unique names are left unchanged.
            if (duplicateCounts.TryGetValue(displayName, out int duplicateIndex))
            {
                duplicateIndex++;
                duplicateCounts[displayName] = duplicateIndex;
                displayName = string.Create(CultureInfo.InvariantCulture, $"{displayName} (Adapter {duplicateIndex})");
            }

            items.Add(new SettingsOptionItem(candidate.Identity.PersistedAdapterId.Value, CompactSourceDisplay(displayName)));
        }

        return items;
    }

    /// <summary>
    /// Unlike the disk and network fallbacks, this one is a bare "Choose..." item rather than an
    /// "unavailable" message.
    /// </summary>
    public static List<SettingsOptionItem> BuildGpuFallbackOptions()
    {
        return new List<SettingsOptionItem>
        {
            new SettingsOptionItem(string.Empty, ChooseDisplay)
        };
    }

    public static List<SettingsOptionItem> BuildGpuLoadingOptions()
    {
        return new List<SettingsOptionItem>
        {
            new SettingsOptionItem(string.Empty, LoadingDisplay)
        };
    }

    public static List<SettingsOptionItem> BuildGpuLoadingOptions(string? selectedValue)
    {
        string normalizedSelection = NormalizeLoadingSelection(selectedValue);
        if (normalizedSelection.Length == 0)
        {
            return BuildGpuLoadingOptions();
        }

        // Every GPU selection is labelled with the same fixed text while loading, since no
        // identity lookup happens here.
        return BuildLoadingOptionsWithSelectedValue(
            normalizedSelection,
            static _ => SelectedGpuDisplay);
    }

    public static List<SettingsOptionItem> PreserveSelectedGpuOption(
        IEnumerable<SettingsOptionItem> options,
        string? selectedValue)
    {
        return PreserveSelectedGpuOption(options, selectedValue, null);
    }

    internal static List<SettingsOptionItem> PreserveSelectedGpuOption(
        IEnumerable<SettingsOptionItem> options,
        string? selectedValue,
        IEnumerable<SelectedGpuIdentity>? identities)
    {
        // A selection missing from the options gets the "ambiguous" label when two or more known
        // identities share its ID. Such IDs were removed when the options were built, so this
        // label explains why the selection has no entry. Otherwise it gets the "missing" label.
        // With null identities the label is always "missing".
        return PreserveSelectedOption(
            options,
            selectedValue,
            _ => IsAmbiguousGpuSelectionFromIdentities(identities, selectedValue) ? AmbiguousGpuDisplay : MissingGpuDisplay);
    }

    /// <summary>
    /// Any enumeration failure is reported as not ambiguous.
    /// </summary>
    public static bool IsAmbiguousGpuSelection(string? selectedValue)
    {
        try
        {
            return IsAmbiguousGpuSelectionFromIdentities(
                s_gpuIdentitiesProviderOverride?.Invoke() ?? EnumerateWindowsGpuIdentities(),
                selectedValue);
        }
        catch (Exception)
        {
            return false;
        }
    }

    internal static IDisposable PushEnumerationOverrides(
        Func<IEnumerable<string>>? diskInstancesProvider,
        Func<IEnumerable<string>>? networkInstancesProvider)
    {
        // The GPU override is set to an empty sequence rather than null, so code under this scope
        // builds only the GPU fallback list and never queries DXGI or WMI.
        return PushEnumerationOverrides(diskInstancesProvider, networkInstancesProvider, static () => Array.Empty<SelectedGpuIdentity>());
    }

    internal static IDisposable PushEnumerationOverrides(
        Func<IEnumerable<string>>? diskInstancesProvider,
        Func<IEnumerable<string>>? networkInstancesProvider,
        Func<IEnumerable<SelectedGpuIdentity>>? gpuIdentitiesProvider)
    {
        // The current values are captured before being replaced, and the returned scope writes
        // them back on Dispose. Nested scopes must be disposed in reverse order, or an outer
        // scope's values are overwritten by an inner one's saved state.
        Func<IEnumerable<string>>? previousDiskProvider = s_diskInstancesProviderOverride;
        Func<IEnumerable<string>>? previousNetworkProvider = s_networkInstancesProviderOverride;
        Func<IEnumerable<SelectedGpuIdentity>>? previousGpuProvider = s_gpuIdentitiesProviderOverride;
        s_diskInstancesProviderOverride = diskInstancesProvider;
        s_networkInstancesProviderOverride = networkInstancesProvider;
        s_gpuIdentitiesProviderOverride = gpuIdentitiesProvider;
        return new RestoreEnumerationOverridesScope(previousDiskProvider, previousNetworkProvider, previousGpuProvider);
    }

    /// <summary>
    /// Used for any selection value, not only during loading: whitespace or null becomes the empty
    /// string, and everything else is trimmed.
    /// </summary>
    private static string NormalizeLoadingSelection(string? selectedValue)
    {
        return !string.IsNullOrWhiteSpace(selectedValue)
            ? selectedValue.Trim()
            : string.Empty;
    }

    private static List<SettingsOptionItem> BuildLoadingOptionsWithSelectedValue(
        string selectedValue,
        Func<string, string> displaySelector)
    {
        return new List<SettingsOptionItem>
        {
            new SettingsOptionItem(selectedValue, displaySelector(selectedValue)),
            new SettingsOptionItem(string.Empty, LoadingDisplay)
        };
    }

    private static List<SettingsOptionItem> PreserveSelectedOption(
        IEnumerable<SettingsOptionItem> options,
        string? selectedValue,
        Func<string, string> displaySelector)
    {
        // The input is copied, so the caller's sequence is never changed.
        var items = options.ToList();
        string normalizedSelection = NormalizeLoadingSelection(selectedValue);
        if (normalizedSelection.Length == 0)
        {
            return items;
        }

        // Matching ignores case. When a match exists, the list is returned as is and keeps the
        // enumerated value's own casing.
        bool hasSelectedValue = items.Any(option =>
            !string.IsNullOrWhiteSpace(option.Value) &&
            string.Equals(option.Value, normalizedSelection, StringComparison.OrdinalIgnoreCase));
        if (hasSelectedValue)
        {
            return items;
        }

        // The trimmed selection goes right after the "Choose..." item, or first when there is
        // none, as in the disk and network "unavailable" fallbacks.
        items.Insert(
            FindPreservedSelectionInsertIndex(items),
            new SettingsOptionItem(
                normalizedSelection,
                displaySelector(normalizedSelection)));
        return items;
    }

    private static bool IsAmbiguousGpuSelectionFromIdentities(
        IEnumerable<SelectedGpuIdentity>? identities,
        string? selectedValue)
    {
        string normalizedSelection = NormalizeLoadingSelection(selectedValue);
        if (normalizedSelection.Length == 0 || identities is null)
        {
            return false;
        }

        // The loop stops at the second match, because one duplicate is enough to call the
        // selection ambiguous.
        int matchCount = 0;
        foreach (var identity in identities)
        {
            if (!identity.PersistedAdapterId.IsKnown)
            {
                continue;
            }

            if (!string.Equals(identity.PersistedAdapterId.Value, normalizedSelection, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            matchCount++;
            if (matchCount > 1)
            {
                return true;
            }
        }

        return false;
    }

    private static int FindPreservedSelectionInsertIndex(IReadOnlyList<SettingsOptionItem> options)
    {
        // The placeholder is recognised by an empty value together with the exact "Choose..."
        // text, so the "Loading..." and "unavailable" items are not treated as headers.
        int chooseIndex = options.ToList().FindIndex(static option =>
            string.IsNullOrWhiteSpace(option.Value) &&
            string.Equals(option.Display, ChooseDisplay, StringComparison.Ordinal));

        return chooseIndex < 0
            ? 0
            : chooseIndex + 1;
    }

    private static string CompactSourceDisplay(string display)
    {
        // Texts of 48 characters or fewer are returned unchanged.
        if (display.Length <= SourceDisplayMaxLength)
        {
            return display;
        }

        // With a limit of 48 and a 3-character omission, the prefix is 45 / 2 = 22 characters and
        // the suffix is 48 - 3 - 22 = 23. A 60-character name keeps its first 22 and last 23
        // characters around "...". Trimming at the cut can make the result shorter than 48.
        int prefixLength = (SourceDisplayMaxLength - SourceDisplayOmission.Length) / 2;
        int suffixLength = SourceDisplayMaxLength - SourceDisplayOmission.Length - prefixLength;
        string prefix = display[..prefixLength].TrimEnd();
        string suffix = display[^suffixLength..].TrimStart();
        return prefix + SourceDisplayOmission + suffix;
    }

    private readonly record struct GpuOptionCandidate(SelectedGpuIdentity Identity, int Index);

    private static IEnumerable<SelectedGpuIdentity> EnumerateWindowsGpuIdentities()
    {
        // DXGI adapter identities are preferred, and the WMI query is used only when DXGI returns
        // nothing or throws.
        return EnumerateWindowsGpuIdentities(
            HardwareMonitorService.EnumerateDxgiGpuAdapterIdentities,
            EnumerateWmiGpuIdentities);
    }

    internal static IEnumerable<SelectedGpuIdentity> EnumerateWindowsGpuIdentities(
        Func<IReadOnlyList<SelectedGpuIdentity>> dxgiIdentitiesProvider,
        Func<IEnumerable<SelectedGpuIdentity>> fallbackIdentitiesProvider)
    {
        try
        {
            // Exceptions from the DXGI provider are caught here, but exceptions from the fallback
            // provider propagate to the callers, which catch them.
            var identities = dxgiIdentitiesProvider();
            if (identities.Count > 0)
            {
                return identities;
            }
        }
        catch (Exception)
        {
        }

        return fallbackIdentitiesProvider();
    }

    private static IEnumerable<SelectedGpuIdentity> EnumerateWmiGpuIdentities()
    {
        // This is a lazy iterator, so the searcher and the result collection stay open until
        // enumeration finishes or the enumerator is disposed.
        using var searcher = new ManagementObjectSearcher(
            "SELECT Name, PNPDeviceID FROM Win32_VideoController");
        using var collection = searcher.Get();
        int physicalIndex = 0;
        foreach (var item in collection.Cast<ManagementObject>())
        {
            string name = ReadWmiString(item, "Name");
            string pnpDeviceId = ReadWmiString(item, "PNPDeviceID");
            // Controllers without a name, or without parseable vendor and device tokens, are
            // skipped before the index increments. The index therefore counts only accepted
            // adapters, passed as 0, 1, 2 and so on to ID creation.
            if (string.IsNullOrWhiteSpace(name) ||
                !TryCreateGpuAdapterId(pnpDeviceId, name, physicalIndex, out var adapterId, out var hardwareType))
            {
                continue;
            }
            physicalIndex++;

            // IsIntegrated is set only for the Intel vendor, and IsDiscrete only for the NVIDIA
            // and AMD vendors. Other vendors get neither flag and an empty Vendor string.
            yield return new SelectedGpuIdentity
            {
                PersistedAdapterId = adapterId,
                DisplayName = name.Trim(),
                Vendor = ResolveGpuVendor(hardwareType),
                HardwareType = hardwareType,
                IsIntegrated = hardwareType == GpuHardwareType.Intel,
                IsDiscrete = hardwareType is GpuHardwareType.Nvidia or GpuHardwareType.Amd
            };
        }
    }

    private static string ReadWmiString(ManagementBaseObject item, string propertyName)
    {
        // A null or non-string property value becomes the empty string, which the callers then
        // reject as blank.
        return item[propertyName] as string ?? string.Empty;
    }

    private static bool TryCreateGpuAdapterId(
        string pnpDeviceId,
        string displayName,
        int physicalIndex,
        out WindowsGpuAdapterId adapterId,
        out GpuHardwareType hardwareType)
    {
        adapterId = WindowsGpuAdapterId.Empty;
        hardwareType = GpuHardwareType.Unknown;
        // Vendor and device tokens are required. The subsystem and revision tokens are optional,
        // and each is left as 0 when absent or unparseable.
        if (!TryReadHexToken(pnpDeviceId, "VEN_", out uint vendorId) ||
            !TryReadHexToken(pnpDeviceId, "DEV_", out uint deviceId))
        {
            return false;
        }

        _ = TryReadHexToken(pnpDeviceId, "SUBSYS_", out uint subsystemId);
        _ = TryReadHexToken(pnpDeviceId, "REV_", out uint revision);
        hardwareType = ResolveGpuHardwareType(vendorId);
        adapterId = WindowsGpuAdapterId.Create(
            vendorId,
            deviceId,
            subsystemId,
            revision,
            displayName,
            physicalIndex);
        // Success depends on whether the created ID reports itself as known, not only on the token
        // parsing.
        return adapterId.IsKnown;
    }

    private static bool TryReadHexToken(string value, string prefix, out uint result)
    {
        result = 0;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // Only the first case-insensitive occurrence of the prefix is read. For
        // "VEN_1234&DEV_ABCD", the "VEN_" token gives 0x1234 and stops at '&'.
        int start = value.IndexOf(prefix, StringComparison.OrdinalIgnoreCase);
        if (start < 0)
        {
            return false;
        }

        start += prefix.Length;
        int length = 0;
        while (start + length < value.Length && IsHexDigit(value[start + length]))
        {
            length++;
        }

        // The method fails when no hex digit follows the prefix. It also fails when more than
        // eight digits are present, because the value then overflows a uint in TryParse.
        return length > 0 &&
            uint.TryParse(
                value.AsSpan(start, length),
                NumberStyles.HexNumber,
                CultureInfo.InvariantCulture,
                out result);
    }

    private static bool IsHexDigit(char value)
    {
        // Only ASCII hex digits are accepted, matching what NumberStyles.HexNumber parses.
        return value is (>= '0' and <= '9') or (>= 'A' and <= 'F') or (>= 'a' and <= 'f');
    }

    private static GpuHardwareType ResolveGpuHardwareType(uint vendorId)
    {
        // Any vendor ID not listed here, including 0, maps to Other.
        return vendorId switch
        {
            0x10DE => GpuHardwareType.Nvidia,
            0x1002 => GpuHardwareType.Amd,
            0x8086 => GpuHardwareType.Intel,
            _ => GpuHardwareType.Other
        };
    }

    private static string ResolveGpuVendor(GpuHardwareType hardwareType)
    {
        return hardwareType switch
        {
            GpuHardwareType.Intel => "Intel",
            GpuHardwareType.Nvidia => "NVIDIA",
            GpuHardwareType.Amd => "AMD",
            _ => string.Empty
        };
    }

    /// <summary>
    /// Holds the override delegates that were active before a push and writes them back into the
    /// static fields on Dispose. Disposing twice writes the same values again.
    /// </summary>
    private sealed class RestoreEnumerationOverridesScope : IDisposable
    {
        private readonly Func<IEnumerable<string>>? _diskInstancesProvider;
        private readonly Func<IEnumerable<string>>? _networkInstancesProvider;
        private readonly Func<IEnumerable<SelectedGpuIdentity>>? _gpuIdentitiesProvider;

        public RestoreEnumerationOverridesScope(
            Func<IEnumerable<string>>? diskInstancesProvider,
            Func<IEnumerable<string>>? networkInstancesProvider,
            Func<IEnumerable<SelectedGpuIdentity>>? gpuIdentitiesProvider)
        {
            _diskInstancesProvider = diskInstancesProvider;
            _networkInstancesProvider = networkInstancesProvider;
            _gpuIdentitiesProvider = gpuIdentitiesProvider;
        }

        public void Dispose()
        {
            s_diskInstancesProviderOverride = _diskInstancesProvider;
            s_networkInstancesProviderOverride = _networkInstancesProvider;
            s_gpuIdentitiesProviderOverride = _gpuIdentitiesProvider;
        }
    }
}
