/*
 * Reads the current temperature of one AMD GPU through the ADLX native library, whose handle the
 * instance owns and frees in Dispose. The first ReadTemperature call initializes ADLX and keeps
 * the returned system interface for later calls. Each read walks the system's GPU list and
 * compares each GPU's PCI ids, read from ADLX, with ids parsed from the selected adapter id. It
 * then queries the single matching GPU first for temperature support and then for its current
 * temperature. Interface methods are called through function pointers read from each interface's
 * vtable at fixed slots, and each interface obtained is released in a finally block.
 */
using System.Runtime.InteropServices;

namespace ResourceRadar.Hardware;

/// <summary>
/// Minimal native ADLX binding that reads the GPU temperature of the
/// selected AMD adapter, matched by its PCI identity.
/// </summary>
internal sealed class AmdAdlxNativeApi : IAmdAdlxTemperatureNativeApi, IDisposable
{
    /// <summary>
    /// Return codes compared with ADLX results; IsAdlxSuccess accepts the first three as success,
    /// and UnavailableFromAdlxReturn maps the others to error types.
    /// </summary>
    private const int AdlxOk = 0;
    private const int AdlxAlreadyEnabled = 1;
    private const int AdlxAlreadyInitialized = 2;
    private const int AdlxBadVersion = 5;
    private const int AdlxUnknownInterface = 6;
    private const int AdlxTerminated = 7;
    private const int AdlxAdlInitError = 8;
    private const int AdlxNotSupported = 12;
    private const int AdlxGpuInactive = 14;
    private const int AdlxTimeoutOperation = 16;
    private const int AdlxNotActive = 17;

    /// <summary>
    /// Version passed to ADLXInitialize, packed from three fields: 1 in bits 48 and up, 5 in bits
    /// 32–47 and 124 in the low 32 bits.
    /// </summary>
    private const ulong AdlxFullVersion = (1UL << 48) | (5UL << 32) | 124UL;

    /// <summary>
    /// Zero-based vtable indexes of interface methods. GetInterfaceDelegate reads the entry at slot
    /// × IntPtr.Size bytes, so in a 64-bit process slot 7 is the pointer at byte offset 56. A wrong
    /// slot calls a different native function through the wrong signature.
    /// </summary>
    private const int AdlxListSizeSlot = 3;
    private const int AdlxListAtSlot = 7;
    private const int AdlxInterfaceReleaseSlot = 1;
    private const int AdlxGpuVendorIdSlot = 3;
    private const int AdlxGpuDeviceIdSlot = 14;
    private const int AdlxGpuRevisionIdSlot = 15;
    private const int AdlxGpuSubSystemIdSlot = 16;
    private const int AdlxSystemGetGpusSlot = 1;
    private const int AdlxSystemGetPerformanceMonitoringServicesSlot = 9;
    private const int AdlxGpuMetricsSupportIsSupportedGpuTemperatureSlot = 6;
    private const int AdlxGpuMetricsGpuTemperatureSlot = 7;
    private const int AdlxPerformanceGetCurrentGpuMetricsSlot = 18;
    private const int AdlxPerformanceGetSupportedGpuMetricsSlot = 21;

    /// <summary>
    /// Native library handle owned by this instance; Dispose frees it after terminating ADLX.
    /// </summary>
    private readonly IntPtr _libraryHandle;
    private readonly AdlxInitialize _initialize;
    private readonly AdlxTerminate _terminate;
    /// <summary>
    /// ADLX system interface from the first successful initialize; it is meaningful only while
    /// _initialized is true and is reused by every later read.
    /// </summary>
    private IntPtr _system;
    private bool _initialized;
    private bool _disposed;

    /// <summary>
    /// Resolves both exports up front, so a library lacking either export fails here, with the
    /// exception NativeLibrary.GetExport throws, rather than on the first read.
    /// </summary>
    public AmdAdlxNativeApi(IntPtr libraryHandle)
    {
        if (libraryHandle == IntPtr.Zero)
        {
            throw new ArgumentException("ADLX library handle must not be zero.", nameof(libraryHandle));
        }

        _libraryHandle = libraryHandle;
        _initialize = GetRequiredDelegate<AdlxInitialize>("ADLXInitialize");
        _terminate = GetRequiredDelegate<AdlxTerminate>("ADLXTerminate");
    }

    /// <summary>
    /// Initializes ADLX lazily on the first call. If initialization fails or yields a null system,
    /// _initialized stays false and the next call tries again.
    /// </summary>
    public AmdAdlxTemperatureNativeResult ReadTemperature(
        SelectedGpuIdentity selectedGpu,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        if (!_initialized)
        {
            int initializeResult = _initialize(AdlxFullVersion, out IntPtr system);
            if (!IsAdlxSuccess(initializeResult) || system == IntPtr.Zero)
            {
                return UnavailableFromAdlxReturn(initializeResult);
            }

            _system = system;
            _initialized = true;
        }

        return ReadTemperatureFromSystem(_system, selectedGpu, cancellationToken);
    }

    /// <summary>
    /// Repeated calls do nothing because of _disposed. ADLXTerminate runs only if an initialize
    /// succeeded, and the library is freed last so the terminate export is still loaded when it is
    /// called.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        if (_initialized)
        {
            _terminate();
            _initialized = false;
            _system = IntPtr.Zero;
        }

        NativeLibrary.Free(_libraryHandle);
    }

    private TDelegate GetRequiredDelegate<TDelegate>(string entryPoint) where TDelegate : Delegate
    {
        return Marshal.GetDelegateForFunctionPointer<TDelegate>(NativeLibrary.GetExport(_libraryHandle, entryPoint));
    }

    /// <summary>
    /// Acquires the GPU list and then the performance monitoring services, and releases them in
    /// reverse order through nested finally blocks, so each is released even when the matched read
    /// returns early or throws.
    /// </summary>
    private static AmdAdlxTemperatureNativeResult ReadTemperatureFromSystem(
        IntPtr system,
        SelectedGpuIdentity selectedGpu,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var getGpusResult = GetInterfaceDelegate<AdlxSystemGetGpus>(system, AdlxSystemGetGpusSlot)(system, out IntPtr gpuList);
        if (!IsAdlxSuccess(getGpusResult) || gpuList == IntPtr.Zero)
        {
            return UnavailableFromAdlxReturn(getGpusResult);
        }

        try
        {
            var getServicesResult = GetInterfaceDelegate<AdlxSystemGetPerformanceMonitoringServices>(
                    system,
                    AdlxSystemGetPerformanceMonitoringServicesSlot)(
                        system,
                        out IntPtr performanceServices);
            if (!IsAdlxSuccess(getServicesResult) || performanceServices == IntPtr.Zero)
            {
                return UnavailableFromAdlxReturn(getServicesResult);
            }

            try
            {
                return ReadMatchedGpuTemperature(
                    gpuList,
                    performanceServices,
                    selectedGpu,
                    cancellationToken);
            }
            finally
            {
                ReleaseAdlxInterface(performanceServices);
            }
        }
        finally
        {
            ReleaseAdlxInterface(gpuList);
        }
    }

    /// <summary>
    /// Picks the one GPU whose ADLX PCI identity matches the identity parsed from the selected
    /// adapter id, then reads its temperature; the candidate and rejected counts are carried into
    /// every result.
    /// </summary>
    private static AmdAdlxTemperatureNativeResult ReadMatchedGpuTemperature(
        IntPtr gpuList,
        IntPtr performanceServices,
        SelectedGpuIdentity selectedGpu,
        CancellationToken cancellationToken)
    {
        uint candidateCount = GetInterfaceDelegate<AdlxListSize>(gpuList, AdlxListSizeSlot)(gpuList);
        // Clamps the native count to fit the int fields of the result: a count above int.MaxValue
        // is reported as int.MaxValue, while the loop still uses the full unsigned count.
        int boundedCandidateCount = (int)Math.Min(candidateCount, int.MaxValue);
        // An empty GPU list is reported as a mismatch with supported false, unlike the later
        // mismatches, which report supported true.
        if (candidateCount == 0)
        {
            return AmdAdlxTemperatureNativeResult.Unavailable(
                GpuTemperatureProviderErrorType.SelectedAdapterMismatch,
                supported: false,
                selected: false,
                HardwareTemperaturePhysicalDomain.Unknown,
                sensorPresentButNull: false,
                boundedCandidateCount,
                boundedCandidateCount);
        }

        // An adapter id that is not a persisted id, or that lacks parseable ven and dev fields,
        // cannot be matched against any GPU.
        if (!TryParseSelectedPciIdentity(selectedGpu, out var expectedIdentity))
        {
            return AmdAdlxTemperatureNativeResult.Unavailable(
                GpuTemperatureProviderErrorType.SelectedAdapterMismatch,
                supported: true,
                selected: false,
                HardwareTemperaturePhysicalDomain.Unknown,
                sensorPresentButNull: false,
                boundedCandidateCount,
                boundedCandidateCount);
        }

        var getGpuAt = GetInterfaceDelegate<AdlxListAt>(gpuList, AdlxListAtSlot);
        IntPtr matchedGpu = IntPtr.Zero;
        int selectedCount = 0;
        int rejectedCount = 0;
        // Each non-matching GPU is released at once. A matching GPU is kept, and a later match
        // releases the earlier one and replaces it, so at most one GPU reference is held after the
        // loop.
        for (uint index = 0; index < candidateCount; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            int getGpuResult = getGpuAt(gpuList, index, out IntPtr gpu);
            if (!IsAdlxSuccess(getGpuResult) || gpu == IntPtr.Zero)
            {
                // A failing list access stops the scan with the ADLX-based error and the rejected
                // count so far.
                return UnavailableFromAdlxReturn(getGpuResult, boundedCandidateCount, rejectedCount);
            }

            bool selectedCandidate = false;
            // selectedCandidate starts false, so if reading the identity throws, the finally block
            // still releases this GPU.
            try
            {
                selectedCandidate = TryReadAdlxGpuPciIdentity(gpu, out var actualIdentity)
                                    && MatchesSelectedPciIdentity(actualIdentity, expectedIdentity);
            }
            finally
            {
                if (!selectedCandidate)
                {
                    ReleaseAdlxInterface(gpu);
                }
            }

            if (selectedCandidate)
            {
                if (matchedGpu != IntPtr.Zero)
                {
                    ReleaseAdlxInterface(matchedGpu);
                }

                matchedGpu = gpu;
                selectedCount++;
            }
            else
            {
                rejectedCount++;
            }
        }

        // Exactly one match is required. With two GPUs carrying identical ids, selectedCount ends
        // at 2, the kept GPU is released and the result is a mismatch rather than an arbitrary
        // pick.
        if (selectedCount != 1)
        {
            if (matchedGpu != IntPtr.Zero)
            {
                ReleaseAdlxInterface(matchedGpu);
            }

            return AmdAdlxTemperatureNativeResult.Unavailable(
                GpuTemperatureProviderErrorType.SelectedAdapterMismatch,
                supported: true,
                selected: false,
                HardwareTemperaturePhysicalDomain.Unknown,
                sensorPresentButNull: false,
                boundedCandidateCount,
                rejectedCount);
        }

        // The matched GPU is released after the read, whatever the read's outcome.
        try
        {
            return ReadGpuTemperature(performanceServices, matchedGpu, boundedCandidateCount, rejectedCount, cancellationToken);
        }
        finally
        {
            ReleaseAdlxInterface(matchedGpu);
        }
    }

    /// <summary>
    /// Checks that the GPU reports temperature support before reading current metrics, and releases
    /// the support interface before the metrics query starts. Every result here marks the GPU as
    /// selected with the GpuEdge domain.
    /// </summary>
    private static AmdAdlxTemperatureNativeResult ReadGpuTemperature(
        IntPtr performanceServices,
        IntPtr gpu,
        int candidateCount,
        int rejectedCandidateCount,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var getSupportedMetricsResult = GetInterfaceDelegate<AdlxPerformanceGetSupportedGpuMetrics>(
                performanceServices,
                AdlxPerformanceGetSupportedGpuMetricsSlot)(
                    performanceServices,
                    gpu,
                    out IntPtr supportedMetrics);
        if (!IsAdlxSuccess(getSupportedMetricsResult) || supportedMetrics == IntPtr.Zero)
        {
            return UnavailableFromAdlxReturn(
                getSupportedMetricsResult,
                candidateCount,
                rejectedCandidateCount,
                selectedGpu: true);
        }

        try
        {
            var supportResult = GetInterfaceDelegate<AdlxGpuMetricsSupportIsSupportedGpuTemperature>(
                    supportedMetrics,
                    AdlxGpuMetricsSupportIsSupportedGpuTemperatureSlot)(
                        supportedMetrics,
                        out byte supported);
            if (!IsAdlxSuccess(supportResult))
            {
                return UnavailableFromAdlxReturn(
                    supportResult,
                    candidateCount,
                    rejectedCandidateCount,
                    selectedGpu: true);
            }

            // A zero support byte is reported as an unsupported sensor that is present but null,
            // and it does not ask for a session reload.
            if (supported == 0)
            {
                return AmdAdlxTemperatureNativeResult.Unavailable(
                    GpuTemperatureProviderErrorType.UnsupportedSensor,
                    supported: false,
                    selected: true,
                    HardwareTemperaturePhysicalDomain.GpuEdge,
                    sensorPresentButNull: true,
                    candidateCount,
                    rejectedCandidateCount,
                    requiresSessionReload: false);
            }
        }
        finally
        {
            ReleaseAdlxInterface(supportedMetrics);
        }

        cancellationToken.ThrowIfCancellationRequested();

        var getCurrentMetricsResult = GetInterfaceDelegate<AdlxPerformanceGetCurrentGpuMetrics>(
                performanceServices,
                AdlxPerformanceGetCurrentGpuMetricsSlot)(
                    performanceServices,
                    gpu,
                    out IntPtr currentMetrics);
        if (!IsAdlxSuccess(getCurrentMetricsResult) || currentMetrics == IntPtr.Zero)
        {
            return UnavailableFromAdlxReturn(
                getCurrentMetricsResult,
                candidateCount,
                rejectedCandidateCount,
                selectedGpu: true);
        }

        try
        {
            var temperatureResult = GetInterfaceDelegate<AdlxGpuMetricsGpuTemperature>(
                    currentMetrics,
                    AdlxGpuMetricsGpuTemperatureSlot)(currentMetrics, out double temperatureC);
            if (!IsAdlxSuccess(temperatureResult))
            {
                return UnavailableFromAdlxReturn(
                    temperatureResult,
                    candidateCount,
                    rejectedCandidateCount,
                    selectedGpu: true);
            }

            // The native double reading is narrowed to float for the result.
            return AmdAdlxTemperatureNativeResult.Success(
                (float)temperatureC,
                HardwareTemperaturePhysicalDomain.GpuEdge,
                candidateCount,
                rejectedCandidateCount);
        }
        finally
        {
            ReleaseAdlxInterface(currentMetrics);
        }
    }

    /// <summary>
    /// The vendor, device and subsystem ids must read and parse. The revision read is optional:
    /// when it fails, revisionId stays 0, which MatchesOptionalPciField treats as matching
    /// anything. The &amp;&amp; chain stops at the first failure, so later properties are not
    /// queried.
    /// </summary>
    private static bool TryReadAdlxGpuPciIdentity(
        IntPtr gpu,
        out AdlxPciIdentity identity)
    {
        identity = default;
        return TryReadAdlxHexString(gpu, AdlxGpuVendorIdSlot, out uint vendorId)
               && TryReadAdlxHexString(gpu, AdlxGpuDeviceIdSlot, out uint deviceId)
               && TryReadAdlxHexString(gpu, AdlxGpuSubSystemIdSlot, out uint subSystemId)
               && TryReadAdlxHexString(gpu, AdlxGpuRevisionIdSlot, out uint revisionId, required: false)
               && CreateAdlxPciIdentity(vendorId, deviceId, subSystemId, revisionId, out identity);
    }

    /// <summary>
    /// Reads an ANSI string property from the given vtable slot and parses it as hex. With required
    /// false, a failed call or unparseable text still returns true with value 0; with required
    /// true, either one returns false.
    /// </summary>
    private static bool TryReadAdlxHexString(
        IntPtr gpu,
        int vtableSlot,
        out uint value,
        bool required = true)
    {
        value = 0;
        var getString = GetInterfaceDelegate<AdlxGpuStringProperty>(gpu, vtableSlot);
        int result = getString(gpu, out IntPtr rawValue);
        if (!IsAdlxSuccess(result) || rawValue == IntPtr.Zero)
        {
            return !required;
        }

        string? text = Marshal.PtrToStringAnsi(rawValue);
        return TryParseHexValue(text, out value) || !required;
    }

    /// <summary>
    /// Fails when the vendor or device id is 0, since IsKnown needs both to be non-zero.
    /// </summary>
    private static bool CreateAdlxPciIdentity(
        uint vendorId,
        uint deviceId,
        uint subSystemId,
        uint revisionId,
        out AdlxPciIdentity identity)
    {
        identity = new AdlxPciIdentity(vendorId, deviceId, subSystemId, revisionId);
        return identity.IsKnown;
    }

    /// <summary>
    /// The ven and dev fields are required. The subsys and rev fields fall back to 0 when they are
    /// absent or unparseable, which makes them wildcards in MatchesOptionalPciField.
    /// </summary>
    private static bool TryParseSelectedPciIdentity(
        SelectedGpuIdentity selectedGpu,
        out SelectedPciIdentity identity)
    {
        identity = default;
        if (!WindowsGpuAdapterId.LooksLikePersistedAdapterId(selectedGpu.AdapterId))
        {
            return false;
        }

        if (!TryReadAdapterIdHexField(selectedGpu.AdapterId, "ven", out uint vendorId)
            || !TryReadAdapterIdHexField(selectedGpu.AdapterId, "dev", out uint deviceId))
        {
            return false;
        }

        TryReadAdapterIdHexField(selectedGpu.AdapterId, "subsys", out uint subSystemId);
        TryReadAdapterIdHexField(selectedGpu.AdapterId, "rev", out uint revisionId);
        identity = new SelectedPciIdentity(vendorId, deviceId, subSystemId, revisionId);
        return identity.IsKnown;
    }

    /// <summary>
    /// Scans the '|'-separated, trimmed segments for the first one starting with the field name
    /// plus '=', ignoring case; that segment decides the result even if its value fails to parse.
    /// Including '=' keeps 'dev' from matching a segment such as 'device=…'. Example: in 'ven=1A2B
    /// | dev=3C4D', field 'dev' finds 'dev=3C4D' and yields 0x3C4D.
    /// </summary>
    private static bool TryReadAdapterIdHexField(string adapterId, string fieldName, out uint value)
    {
        value = 0;
        string token = fieldName + "=";
        foreach (string segment in adapterId.Split('|', StringSplitOptions.TrimEntries))
        {
            if (!segment.StartsWith(token, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            return TryParseHexValue(segment[token.Length..], out value);
        }

        return false;
    }

    /// <summary>
    /// Accepts an optional '0x' prefix, which NumberStyles.HexNumber alone rejects. For example, '
    /// 0x3c4d ' trims to '0x3c4d', loses the prefix and parses to 0x3C4D. Text of only '0x', or a
    /// value above uint.MaxValue, fails with value 0.
    /// </summary>
    private static bool TryParseHexValue(string? text, out uint value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        string normalized = text.Trim();
        if (normalized.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        {
            normalized = normalized[2..];
        }

        return uint.TryParse(
            normalized,
            System.Globalization.NumberStyles.HexNumber,
            System.Globalization.CultureInfo.InvariantCulture,
            out value);
    }

    /// <summary>
    /// Vendor and device ids must be equal; subsystem and revision ids only have to agree when both
    /// sides are non-zero.
    /// </summary>
    private static bool MatchesSelectedPciIdentity(
        AdlxPciIdentity adlxPci,
        SelectedPciIdentity selectedPci)
    {
        return adlxPci.VendorId == selectedPci.VendorId
               && adlxPci.DeviceId == selectedPci.DeviceId
               && MatchesOptionalPciField(adlxPci.SubSystemId, selectedPci.SubSystemId)
               && MatchesOptionalPciField(adlxPci.RevisionId, selectedPci.RevisionId);
    }

    /// <summary>
    /// Zero on either side matches anything: a selected 0 matches an ADLX 0x1234, while 0x1234 does
    /// not match 0x5678.
    /// </summary>
    private static bool MatchesOptionalPciField(uint adlxValue, uint selectedValue)
    {
        return adlxValue == 0 || selectedValue == 0 || adlxValue == selectedValue;
    }

    /// <summary>
    /// Maps an ADLX failure code to an error type: the not-supported, inactive and timeout codes
    /// get their own types, and every other code becomes DependencyUnavailable. Supported is
    /// reported as false only for UnsupportedSensor, which is also the only type flagged as present
    /// but null.
    /// </summary>
    private static AmdAdlxTemperatureNativeResult UnavailableFromAdlxReturn(
        int adlxReturn,
        int candidateCount = 0,
        int rejectedCandidateCount = 0,
        bool selectedGpu = false)
    {
        var errorType = adlxReturn switch
        {
            AdlxNotSupported => GpuTemperatureProviderErrorType.UnsupportedSensor,
            AdlxGpuInactive or AdlxNotActive => GpuTemperatureProviderErrorType.SleepingGpu,
            AdlxTimeoutOperation => GpuTemperatureProviderErrorType.Timeout,
            AdlxBadVersion or AdlxUnknownInterface or AdlxTerminated or AdlxAdlInitError
                => GpuTemperatureProviderErrorType.DependencyUnavailable,
            _ => GpuTemperatureProviderErrorType.DependencyUnavailable
        };

        // Only the four listed codes ask for a session reload. An unlisted code such as 3 also
        // maps to DependencyUnavailable, but with requiresSessionReload false.
        bool dependencyUnavailable = adlxReturn is AdlxBadVersion or AdlxUnknownInterface or AdlxTerminated or AdlxAdlInitError;
        return AmdAdlxTemperatureNativeResult.Unavailable(
            errorType,
            errorType != GpuTemperatureProviderErrorType.UnsupportedSensor,
            selectedGpu,
            selectedGpu ? HardwareTemperaturePhysicalDomain.GpuEdge : HardwareTemperaturePhysicalDomain.Unknown,
            sensorPresentButNull: errorType == GpuTemperatureProviderErrorType.UnsupportedSensor,
            candidateCount,
            rejectedCandidateCount,
            requiresSessionReload: dependencyUnavailable);
    }

    /// <summary>
    /// Treats the already-enabled and already-initialized codes as success, alongside OK.
    /// </summary>
    private static bool IsAdlxSuccess(int result)
    {
        return result is AdlxOk or AdlxAlreadyEnabled or AdlxAlreadyInitialized;
    }

    /// <summary>
    /// Calls the release method from vtable slot 1; a null pointer is ignored, so callers can
    /// release unconditionally.
    /// </summary>
    private static void ReleaseAdlxInterface(IntPtr nativeInterface)
    {
        if (nativeInterface == IntPtr.Zero)
        {
            return;
        }

        var release = GetInterfaceDelegate<AdlxInterfaceRelease>(nativeInterface, AdlxInterfaceReleaseSlot);
        release(nativeInterface);
    }

    /// <summary>
    /// The first pointer-sized word of a native interface is its vtable pointer. The function
    /// pointer is read slot × IntPtr.Size bytes into that table, so slot 18 in a 64-bit process is
    /// at offset 144.
    /// </summary>
    private static TDelegate GetInterfaceDelegate<TDelegate>(IntPtr nativeInterface, int vtableSlot)
        where TDelegate : Delegate
    {
        IntPtr vtable = Marshal.ReadIntPtr(nativeInterface);
        IntPtr functionPointer = Marshal.ReadIntPtr(vtable, vtableSlot * IntPtr.Size);
        return Marshal.GetDelegateForFunctionPointer<TDelegate>(functionPointer);
    }

    /// <summary>
    /// Ids parsed from the selected adapter id; IsKnown needs non-zero vendor and device ids.
    /// </summary>
    private readonly record struct SelectedPciIdentity(
        uint VendorId,
        uint DeviceId,
        uint SubSystemId,
        uint RevisionId)
    {
        public bool IsKnown => VendorId != 0 && DeviceId != 0;
    }

    /// <summary>
    /// Ids read from an ADLX GPU, under the same IsKnown rule as the selected identity.
    /// </summary>
    private readonly record struct AdlxPciIdentity(
        uint VendorId,
        uint DeviceId,
        uint SubSystemId,
        uint RevisionId)
    {
        public bool IsKnown => VendorId != 0 && DeviceId != 0;
    }

    /// <summary>
    /// The two library exports use cdecl, while the interface methods reached through vtables below
    /// are declared stdcall.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int AdlxInitialize(ulong version, out IntPtr system);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int AdlxTerminate();

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int AdlxSystemGetGpus(IntPtr system, out IntPtr gpuList);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int AdlxSystemGetPerformanceMonitoringServices(IntPtr system, out IntPtr performanceServices);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate uint AdlxListSize(IntPtr list);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int AdlxListAt(IntPtr list, uint location, out IntPtr item);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int AdlxInterfaceRelease(IntPtr nativeInterface);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int AdlxGpuStringProperty(IntPtr gpu, out IntPtr value);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int AdlxPerformanceGetSupportedGpuMetrics(
        IntPtr performanceServices,
        IntPtr gpu,
        out IntPtr supportedMetrics);

    /// <summary>
    /// supported is a one-byte flag, and any non-zero value counts as supported.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int AdlxGpuMetricsSupportIsSupportedGpuTemperature(IntPtr supportedMetrics, out byte supported);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int AdlxPerformanceGetCurrentGpuMetrics(
        IntPtr performanceServices,
        IntPtr gpu,
        out IntPtr metrics);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int AdlxGpuMetricsGpuTemperature(IntPtr metrics, out double temperatureC);
}
