/*
 * Reads one GPU's temperature through NVML functions bound from a native library handle, which
 * this instance owns and frees in Dispose. The constructor resolves the four required exports and
 * throws if neither temperature export exists. ReadTemperature initialises NVML lazily, counts
 * devices and matches exactly one of them by PCI ids parsed from the selected adapter id. It then
 * reads that device's temperature, trying the versioned call before the legacy one. Each NVML
 * return code is mapped to a provider error type with supported, selected and reload flags. Calls
 * from several threads at once share _initialized without locking.
 */
using System.Runtime.InteropServices;

namespace ResourceRadar.Hardware;

internal sealed class NvidiaNvmlNativeApi : INvidiaNvmlTemperatureNativeApi
{
    /// <summary>
    /// NVML return codes recognised by the mapping in UnavailableFromNvmlReturn; any other code
    /// falls to its default DependencyUnavailable branch.
    /// </summary>
    private const int NvmlSuccess = 0;
    private const int NvmlErrorUninitialized = 1;
    private const int NvmlErrorInvalidArgument = 2;
    private const int NvmlErrorNotSupported = 3;
    private const int NvmlErrorDriverNotLoaded = 9;
    private const int NvmlErrorTimeout = 10;
    private const int NvmlErrorLibraryNotFound = 12;
    private const int NvmlErrorFunctionNotFound = 13;
    private const int NvmlErrorGpuIsLost = 15;
    private const int NvmlErrorOperatingSystem = 17;
    private const int NvmlErrorLibRmVersionMismatch = 18;
    private const int NvmlErrorNoData = 21;
    private const int NvmlErrorUnknown = 999;
    private const uint NvmlTemperatureSensorsGpu = 0;
    /// <summary>
    /// A version stamp written into NvmlTemperature before the versioned temperature call.
    /// </summary>
    private const uint NvmlTemperatureVersion1 = 0x100000C;
    /// <summary>
    /// Every export below is resolved from this handle, and Dispose frees it.
    /// </summary>
    private readonly IntPtr _libraryHandle;
    private readonly NvmlInitV2 _init;
    private readonly NvmlShutdown _shutdown;
    private readonly NvmlDeviceGetCountV2 _deviceGetCount;
    private readonly NvmlDeviceGetHandleByIndexV2 _deviceGetHandleByIndex;
    /// <summary>
    /// Optional exports stay null when the library lacks them. Without the PCI info export, no
    /// device can be matched, so every read reports SelectedAdapterMismatch.
    /// </summary>
    private readonly NvmlDeviceGetPciInfoV3? _deviceGetPciInfoV3;
    private readonly NvmlDeviceGetTemperatureV? _deviceGetTemperatureV;
    private readonly NvmlDeviceGetTemperature? _deviceGetTemperature;
    /// <summary>
    /// Set only after nvmlInit_v2 succeeds. It gates the nvmlShutdown call in Dispose.
    /// </summary>
    private bool _initialized;
    private bool _disposed;

    public NvidiaNvmlNativeApi(IntPtr libraryHandle)
    {
        // A zero handle is rejected before any export lookup is attempted against it.
        if (libraryHandle == IntPtr.Zero)
        {
            throw new ArgumentException("NVML library handle must not be zero.", nameof(libraryHandle));
        }

        _libraryHandle = libraryHandle;
        // NativeLibrary.GetExport throws when an entry point is missing, so an incomplete library
        // fails during construction.
        _init = GetRequiredDelegate<NvmlInitV2>("nvmlInit_v2");
        _shutdown = GetRequiredDelegate<NvmlShutdown>("nvmlShutdown");
        _deviceGetCount = GetRequiredDelegate<NvmlDeviceGetCountV2>("nvmlDeviceGetCount_v2");
        _deviceGetHandleByIndex = GetRequiredDelegate<NvmlDeviceGetHandleByIndexV2>("nvmlDeviceGetHandleByIndex_v2");
        _deviceGetPciInfoV3 = TryGetDelegate<NvmlDeviceGetPciInfoV3>("nvmlDeviceGetPciInfo_v3");
        _deviceGetTemperatureV = TryGetDelegate<NvmlDeviceGetTemperatureV>("nvmlDeviceGetTemperatureV");
        _deviceGetTemperature = TryGetDelegate<NvmlDeviceGetTemperature>("nvmlDeviceGetTemperature");

        // At least one temperature export must exist, because ReadDeviceTemperature has no other
        // way to obtain a value.
        if (_deviceGetTemperatureV is null && _deviceGetTemperature is null)
        {
            throw new MissingMethodException(NvmlLibraryName(), "nvmlDeviceGetTemperatureV");
        }
    }

    public NvidiaNvmlTemperatureNativeResult ReadTemperature(
        SelectedGpuIdentity selectedGpu,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Initialisation happens on the first read. If nvmlInit_v2 fails, the flag stays false and
        // the next read retries it.
        if (!_initialized)
        {
            var initResult = _init();
            if (initResult != NvmlSuccess)
            {
                return UnavailableFromNvmlReturn(initResult);
            }

            _initialized = true;
        }

        var countResult = _deviceGetCount(out var deviceCount);
        if (countResult != NvmlSuccess)
        {
            return UnavailableFromNvmlReturn(countResult);
        }

        // With no devices, the result marks the provider as not supported rather than merely
        // unmatched.
        if (deviceCount == 0)
        {
            return NvidiaNvmlTemperatureNativeResult.Unavailable(
                GpuTemperatureProviderErrorType.SelectedAdapterMismatch,
                supported: false,
                selected: false,
                sensorPresentButNull: false,
                candidateCount: 0,
                rejectedCandidateCount: 0,
                requiresSessionReload: false);
        }

        return ReadMatchedDeviceTemperature(selectedGpu, deviceCount, cancellationToken);
    }

    public void Dispose()
    {
        // Repeat calls return at once, so shutdown and the library free happen only once.
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        if (_initialized)
        {
            _shutdown();
            _initialized = false;
        }

        // The handle is freed even when NVML was never initialised.
        NativeLibrary.Free(_libraryHandle);
    }

    private NvidiaNvmlTemperatureNativeResult ReadMatchedDeviceTemperature(
        SelectedGpuIdentity selectedGpu,
        uint deviceCount,
        CancellationToken cancellationToken)
    {
        // The count is clamped to int.MaxValue so that the uint count fits the int fields of the
        // result.
        var candidateCount = (int)Math.Min(deviceCount, int.MaxValue);
        // When the PCI export is missing or the adapter id yields no vendor and device id, every
        // device is counted as rejected.
        if (_deviceGetPciInfoV3 is null || !TryParseSelectedPciIdentity(selectedGpu, out var selectedPci))
        {
            return NvidiaNvmlTemperatureNativeResult.Unavailable(
                GpuTemperatureProviderErrorType.SelectedAdapterMismatch,
                supported: true,
                selected: false,
                sensorPresentButNull: false,
                candidateCount: candidateCount,
                rejectedCandidateCount: candidateCount,
                requiresSessionReload: false);
        }

        var matchedDevice = IntPtr.Zero;
        var matchedCount = 0;
        var rejectedCount = 0;

        for (uint index = 0; index < deviceCount; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // A failing handle or PCI query aborts the whole read. That result reports the
            // candidate count but zero rejected devices.
            var handleResult = _deviceGetHandleByIndex(index, out var device);
            if (handleResult != NvmlSuccess)
            {
                return UnavailableFromNvmlReturn(handleResult, candidateCount, 0);
            }

            var pciInfo = default(NvmlPciInfo);
            var pciResult = _deviceGetPciInfoV3(device, ref pciInfo);
            if (pciResult != NvmlSuccess)
            {
                return UnavailableFromNvmlReturn(pciResult, candidateCount, 0);
            }

            // Matched devices are not counted as rejected. If several devices match, the last one
            // is kept, but the count check below rejects that case.
            if (MatchesSelectedPciIdentity(pciInfo, selectedPci))
            {
                matchedDevice = device;
                matchedCount++;
                continue;
            }

            rejectedCount++;
        }

        // Both zero matches and more than one match count as a mismatch. For example, two
        // identical cards that report subsystem 0 both match, so matchedCount is 2 and no
        // temperature is read.
        if (matchedCount != 1)
        {
            return NvidiaNvmlTemperatureNativeResult.Unavailable(
                GpuTemperatureProviderErrorType.SelectedAdapterMismatch,
                supported: true,
                selected: false,
                sensorPresentButNull: false,
                candidateCount: candidateCount,
                rejectedCandidateCount: rejectedCount,
                requiresSessionReload: false);
        }

        return ReadDeviceTemperature(matchedDevice, cancellationToken, candidateCount, rejectedCount);
    }

    private NvidiaNvmlTemperatureNativeResult ReadDeviceTemperature(
        IntPtr device,
        CancellationToken cancellationToken,
        int candidateCount = 1,
        int rejectedCandidateCount = 0)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // The versioned call is preferred. Its struct carries the version stamp and sensor type
        // in, and the reading comes back in the Temperature field.
        if (_deviceGetTemperatureV is not null)
        {
            var temperature = new NvmlTemperature
            {
                Version = NvmlTemperatureVersion1,
                SensorType = NvmlTemperatureSensorsGpu
            };

            var versionedResult = _deviceGetTemperatureV(device, ref temperature);
            if (versionedResult == NvmlSuccess)
            {
                return NvidiaNvmlTemperatureNativeResult.Success(temperature.Temperature, candidateCount, rejectedCandidateCount);
            }

            // Only InvalidArgument, NotSupported and FunctionNotFound move on to the legacy call.
            // Every other failure is returned directly.
            if (!CanUseLegacyFallback(versionedResult))
            {
                return UnavailableFromNvmlReturn(versionedResult, candidateCount, rejectedCandidateCount);
            }
        }

        // This point is reached when the versioned export is absent or its failure allowed
        // fallback.
        if (_deviceGetTemperature is null)
        {
            return NvidiaNvmlTemperatureNativeResult.Unavailable(
                GpuTemperatureProviderErrorType.DependencyUnavailable,
                supported: true,
                selected: true,
                sensorPresentButNull: false,
                candidateCount: candidateCount,
                rejectedCandidateCount: rejectedCandidateCount,
                requiresSessionReload: false);
        }

        var result = _deviceGetTemperature(device, NvmlTemperatureSensorsGpu, out var fallbackTemperature);
        if (result != NvmlSuccess)
        {
            return UnavailableFromNvmlReturn(result, candidateCount, rejectedCandidateCount);
        }

        return NvidiaNvmlTemperatureNativeResult.Success(fallbackTemperature, candidateCount, rejectedCandidateCount);
    }

    private static bool CanUseLegacyFallback(int nvmlReturn)
    {
        return nvmlReturn is NvmlErrorInvalidArgument or NvmlErrorNotSupported or NvmlErrorFunctionNotFound;
    }

    private static NvidiaNvmlTemperatureNativeResult UnavailableFromNvmlReturn(
        int nvmlReturn,
        int candidateCount = 0,
        int rejectedCandidateCount = 0)
    {
        // NotSupported, GpuIsLost, Timeout and NoData each get their own error type. The listed
        // dependency codes and all unlisted codes map to DependencyUnavailable.
        var errorType = nvmlReturn switch
        {
            NvmlErrorNotSupported => GpuTemperatureProviderErrorType.UnsupportedSensor,
            NvmlErrorGpuIsLost => GpuTemperatureProviderErrorType.DeviceLost,
            NvmlErrorTimeout => GpuTemperatureProviderErrorType.Timeout,
            NvmlErrorNoData => GpuTemperatureProviderErrorType.SleepingGpu,
            NvmlErrorDriverNotLoaded or NvmlErrorLibraryNotFound or NvmlErrorFunctionNotFound or NvmlErrorOperatingSystem or NvmlErrorLibRmVersionMismatch
                => GpuTemperatureProviderErrorType.DependencyUnavailable,
            _ => GpuTemperatureProviderErrorType.DependencyUnavailable
        };

        // supported is false and sensorPresentButNull is true only for NotSupported. The switch
        // never yields SelectedAdapterMismatch, so selected is true here. requiresSessionReload
        // depends on the raw code, not on the mapped type.
        return NvidiaNvmlTemperatureNativeResult.Unavailable(
            errorType,
            supported: errorType is not GpuTemperatureProviderErrorType.UnsupportedSensor,
            selected: errorType is not GpuTemperatureProviderErrorType.SelectedAdapterMismatch,
            sensorPresentButNull: errorType is GpuTemperatureProviderErrorType.UnsupportedSensor,
            candidateCount: candidateCount,
            rejectedCandidateCount: rejectedCandidateCount,
            requiresSessionReload: nvmlReturn is NvmlErrorUninitialized or NvmlErrorDriverNotLoaded or NvmlErrorGpuIsLost or NvmlErrorLibRmVersionMismatch or NvmlErrorUnknown);
    }

    /// <summary>
    /// The adapter id must pass the persisted-id shape check and contain parseable ven and dev
    /// fields. A missing subsys leaves the subsystem id at 0, which matching treats as unknown.
    /// </summary>
    private static bool TryParseSelectedPciIdentity(SelectedGpuIdentity selectedGpu, out SelectedPciIdentity identity)
    {
        identity = default;
        if (!WindowsGpuAdapterId.LooksLikePersistedAdapterId(selectedGpu.AdapterId))
        {
            return false;
        }

        if (!TryReadAdapterIdHexField(selectedGpu.AdapterId, "ven", out var vendorId) ||
            !TryReadAdapterIdHexField(selectedGpu.AdapterId, "dev", out var deviceId))
        {
            return false;
        }

        // The result is ignored because a subsystem id is optional.
        _ = TryReadAdapterIdHexField(selectedGpu.AdapterId, "subsys", out var subsystemId);
        identity = new SelectedPciIdentity(vendorId, deviceId, subsystemId);
        // This still fails when vendor or device parsed as 0.
        return identity.IsKnown;
    }

    /// <summary>
    /// The id is split on '|' with segments trimmed, and the prefix is compared case-insensitively.
    /// For example, " VEN=1a2b " with field "ven" yields 0x1A2B. Only the first segment with the
    /// prefix is tried, and a value with a "0x" prefix fails to parse under HexNumber.
    /// </summary>
    private static bool TryReadAdapterIdHexField(string adapterId, string fieldName, out uint value)
    {
        value = 0;
        var prefix = fieldName + "=";
        var segments = adapterId.Split('|', StringSplitOptions.TrimEntries);
        foreach (var segment in segments)
        {
            if (!segment.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            return uint.TryParse(
                segment[prefix.Length..],
                System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture,
                out value);
        }

        return false;
    }

    private static bool MatchesSelectedPciIdentity(NvmlPciInfo pciInfo, SelectedPciIdentity selectedPci)
    {
        if (!MatchesDeviceVendor(pciInfo.PciDeviceId, selectedPci))
        {
            return false;
        }

        // A subsystem id of 0 on either side acts as a wildcard, so only two non-zero ids that
        // differ cause rejection.
        return selectedPci.SubSystemId == 0 ||
               pciInfo.PciSubSystemId == 0 ||
               pciInfo.PciSubSystemId == selectedPci.SubSystemId;
    }

    /// <summary>
    /// The packed 32-bit id is split into low and high 16-bit halves, and both assignments to
    /// vendor and device are accepted. For example, vendor 0x1234 and device 0x5678 match
    /// 0x56781234 through the first clause and 0x12345678 through the second.
    /// </summary>
    private static bool MatchesDeviceVendor(uint pciDeviceId, SelectedPciIdentity selectedPci)
    {
        var expectedVendorId = selectedPci.VendorId & 0xFFFFu;
        var expectedDeviceId = selectedPci.DeviceId & 0xFFFFu;
        var nvmlDeviceId = pciDeviceId & 0xFFFFu;
        var nvmlVendorId = (pciDeviceId >> 16) & 0xFFFFu;
        return (nvmlDeviceId == expectedVendorId && nvmlVendorId == expectedDeviceId) ||
               (nvmlDeviceId == expectedDeviceId && nvmlVendorId == expectedVendorId);
    }

    private TDelegate GetRequiredDelegate<TDelegate>(string entryPoint)
        where TDelegate : Delegate
    {
        var export = NativeLibrary.GetExport(_libraryHandle, entryPoint);
        return Marshal.GetDelegateForFunctionPointer<TDelegate>(export);
    }

    /// <summary>
    /// Returns null rather than throwing when the export is absent.
    /// </summary>
    private TDelegate? TryGetDelegate<TDelegate>(string entryPoint)
        where TDelegate : Delegate
    {
        return NativeLibrary.TryGetExport(_libraryHandle, entryPoint, out var export)
            ? Marshal.GetDelegateForFunctionPointer<TDelegate>(export)
            : null;
    }

    /// <summary>
    /// Used only as the type name in the constructor's missing-export exception.
    /// </summary>
    private static string NvmlLibraryName() => "nvml.dll";

    /// <summary>
    /// The ids parsed from the selected adapter id; SubSystemId 0 means it was absent or unknown.
    /// </summary>
    private readonly record struct SelectedPciIdentity(uint VendorId, uint DeviceId, uint SubSystemId)
    {
        public bool IsKnown => VendorId != 0 && DeviceId != 0;
    }

    /// <summary>
    /// Every native entry point uses cdecl, and each returns an NVML status code where 0 means
    /// success.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int NvmlInitV2();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int NvmlShutdown();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int NvmlDeviceGetCountV2(out uint deviceCount);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int NvmlDeviceGetHandleByIndexV2(uint index, out IntPtr device);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int NvmlDeviceGetPciInfoV3(IntPtr device, ref NvmlPciInfo pciInfo);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int NvmlDeviceGetTemperatureV(IntPtr device, ref NvmlTemperature temperature);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int NvmlDeviceGetTemperature(IntPtr device, uint sensorType, out uint temperature);

    /// <summary>
    /// The field order and sizes must match the native struct, since it is passed by reference.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NvmlTemperature
    {
        public uint Version;
        public uint SensorType;
        public uint Temperature;
    }

    /// <summary>
    /// The two fixed-size ANSI strings take 16 and 32 bytes. They are not read here, but they set
    /// the offsets of the numeric fields between and after them.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    private struct NvmlPciInfo
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string? BusIdLegacy;
        public uint Domain;
        public uint Bus;
        public uint Device;
        public uint PciDeviceId;
        public uint PciSubSystemId;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string? BusId;
    }
}
