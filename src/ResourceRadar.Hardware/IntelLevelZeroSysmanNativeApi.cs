/*
 * Wraps the Level Zero Sysman loader whose handle the caller passes in, binding six exports to
 * delegates at construction and freeing the handle on Dispose. ReadTemperature initializes Sysman
 * once, enumerates drivers with the count-then-fill call pattern and counts the devices each
 * driver reports. It never reads a sensor: it always returns an unavailable result, either a
 * mapped native error or SelectedAdapterMismatch carrying the device count. The per-device helpers
 * enumerate temperature sensors, keep only global and GPU sensors with plausible readings, and
 * report the hottest one. Native failure codes pass through UnavailableFromLevelZeroReturn, which
 * picks the provider error type and whether the session should be reloaded.
 */
using System.Runtime.InteropServices;

namespace ResourceRadar.Hardware;

internal sealed class IntelLevelZeroSysmanNativeApi : IIntelLevelZeroSysmanTemperatureNativeApi
{
    /// <summary>
    /// Result codes compared against every zes* return value; any code not listed here becomes
    /// DependencyUnavailable without a session reload.
    /// </summary>
    private const int ZeResultSuccess = 0;
    private const int ZeResultErrorDeviceLost = 0x70000001;
    private const int ZeResultErrorDependencyUnavailable = 0x70020000;
    private const int ZeResultErrorUnsupportedFeature = 0x78000003;
    private const int ZeResultErrorInvalidArgument = 0x78000004;
    private const int ZeResultErrorDeviceInLowPowerState = 0x70000007;
    /// <summary>
    /// Structure-type tag written into Stype before the properties call.
    /// </summary>
    private const int ZesStructureTypeTempProperties = 20;
    /// <summary>
    /// Sensor type values as reported in ZesTemperatureProperties.Type; MapTemperatureSensorDomain
    /// gives the *Min variants their own mappings.
    /// </summary>
    private const uint ZesTempSensorsGlobal = 0x00000000;
    private const uint ZesTempSensorsGpu = 0x00000001;
    private const uint ZesTempSensorsMemory = 0x00000002;
    private const uint ZesTempSensorsGlobalMin = 0x00000003;
    private const uint ZesTempSensorsGpuMin = 0x00000004;
    private const uint ZesTempSensorsMemoryMin = 0x00000005;
    private const uint ZesTempSensorsGpuBoard = 0x00000006;
    private const uint ZesTempSensorsGpuBoardMin = 0x00000007;
    private const uint ZesTempSensorsVoltageRegulator = 0x00000008;

    /// <summary>
    /// Owned by this instance: Dispose frees it, so no delegate below may be invoked after Dispose.
    /// </summary>
    private readonly nint _libraryHandle;
    private readonly ZesInit _init;
    private readonly ZesDriverGet _driverGet;
    private readonly ZesDeviceGet _deviceGet;
    private readonly ZesDeviceEnumTemperatureSensors _deviceEnumTemperatureSensors;
    private readonly ZesTemperatureGetProperties _temperatureGetProperties;
    private readonly ZesTemperatureGetState _temperatureGetState;
    /// <summary>
    /// Set only after zesInit succeeds, so a failed initialization is retried on the next
    /// ReadTemperature call.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// Guards against freeing the library handle twice.
    /// </summary>
    private bool _disposed;

    public IntelLevelZeroSysmanNativeApi(nint libraryHandle)
    {
        if (libraryHandle == nint.Zero)
        {
            throw new ArgumentException("Level Zero loader handle must not be zero.", nameof(libraryHandle));
        }

        _libraryHandle = libraryHandle;
        // NativeLibrary.GetExport throws when an entry point is missing, so construction fails
        // unless all six exports resolve.
        _init = GetRequiredDelegate<ZesInit>("zesInit");
        _driverGet = GetRequiredDelegate<ZesDriverGet>("zesDriverGet");
        _deviceGet = GetRequiredDelegate<ZesDeviceGet>("zesDeviceGet");
        _deviceEnumTemperatureSensors = GetRequiredDelegate<ZesDeviceEnumTemperatureSensors>("zesDeviceEnumTemperatureSensors");
        _temperatureGetProperties = GetRequiredDelegate<ZesTemperatureGetProperties>("zesTemperatureGetProperties");
        _temperatureGetState = GetRequiredDelegate<ZesTemperatureGetState>("zesTemperatureGetState");
    }

    public IntelLevelZeroSysmanTemperatureNativeResult ReadTemperature(
        SelectedGpuIdentity selectedGpu,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        if (!_initialized)
        {
            var initResult = _init(0);
            if (initResult != ZeResultSuccess)
            {
                return UnavailableFromLevelZeroReturn(initResult);
            }

            _initialized = true;
        }

        uint driverCount = 0;
        // First call passes a null buffer so the loader only writes the driver count.
        var driverCountResult = _driverGet(ref driverCount, nint.Zero);
        if (driverCountResult != ZeResultSuccess)
        {
            return UnavailableFromLevelZeroReturn(driverCountResult);
        }

        // With no drivers, no device can match the selected GPU; the result carries no candidate
        // counts.
        if (driverCount == 0)
        {
            return IntelLevelZeroSysmanTemperatureNativeResult.Unavailable(
                GpuTemperatureProviderErrorType.SelectedAdapterMismatch);
        }

        // Clamps the uint count so the allocation size stays within int; each slot holds one
        // pointer-sized driver handle.
        var driverCapacity = (int)Math.Min(driverCount, int.MaxValue);
        var drivers = Marshal.AllocHGlobal(IntPtr.Size * driverCapacity);
        try
        {
            // Second call fills the buffer and may rewrite driverCount, so the count is re-read
            // below.
            var driverResult = _driverGet(ref driverCount, drivers);
            if (driverResult != ZeResultSuccess)
            {
                return UnavailableFromLevelZeroReturn(driverResult);
            }

            // Never walks past the allocated slots: with capacity 2 and a reported count of 3,
            // only 2 handles are read.
            var drivenCount = Math.Min((int)Math.Min(driverCount, int.MaxValue), driverCapacity);
            if (!TryCountProviderVisibleDevices(
                    drivers,
                    drivenCount,
                    cancellationToken,
                    out var providerVisibleDeviceCount,
                    out var countFailure))
            {
                return countFailure;
            }

            // This bounded Sysman client observes Level Zero's subdevice-only hierarchy. Two
            // observed devices are not a card relationship, and there is no non-ambiguous
            // device-level selected-card topology. A count mismatch or actual multi-device
            // sibling ambiguity must never be satisfied by reading a nonselected sibling.
            return IntelLevelZeroSysmanTemperatureNativeResult.Unavailable(
                GpuTemperatureProviderErrorType.SelectedAdapterMismatch,
                providerVisibleDeviceCount > 0,
                domain: HardwareTemperaturePhysicalDomain.Unknown,
                candidateCount: providerVisibleDeviceCount,
                rejectedCandidateCount: providerVisibleDeviceCount);
        }
        finally
        {
            // Runs on every path, including early error returns and cancellation exceptions thrown
            // from the device loop.
            Marshal.FreeHGlobal(drivers);
        }
    }

    /// <summary>
    /// Sums device counts across drivers without touching device handles, and returns false with
    /// the mapped failure at the first driver whose count query fails, discarding the partial sum.
    /// </summary>
    private bool TryCountProviderVisibleDevices(
        nint drivers,
        int driverCount,
        CancellationToken cancellationToken,
        out int providerVisibleDeviceCount,
        out IntelLevelZeroSysmanTemperatureNativeResult failure)
    {
        providerVisibleDeviceCount = 0;
        failure = default;

        for (var driverIndex = 0; driverIndex < driverCount; driverIndex++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Reads the handle in slot driverIndex of the buffer filled by ReadTemperature.
            var driver = Marshal.ReadIntPtr(drivers, driverIndex * IntPtr.Size);
            uint deviceCount = 0;
            var deviceCountResult = _deviceGet(driver, ref deviceCount, nint.Zero);
            if (deviceCountResult != ZeResultSuccess)
            {
                failure = UnavailableFromLevelZeroReturn(deviceCountResult);
                return false;
            }

            if (deviceCount == 0)
            {
                continue;
            }

            // Count only. This client intentionally avoids constructing or dereferencing Level
            // Zero device structures for adapter-name or topology inference.
            providerVisibleDeviceCount = AddClamped(providerVisibleDeviceCount, deviceCount);
        }

        return true;
    }

    /// <summary>
    /// Adds a native count without overflowing int: with currentCount at int.MaxValue - 5 and
    /// additionalCount 10, remaining is 5 and the result is int.MaxValue.
    /// </summary>
    private static int AddClamped(int currentCount, uint additionalCount)
    {
        if (currentCount == int.MaxValue)
        {
            return int.MaxValue;
        }

        var remaining = (uint)(int.MaxValue - currentCount);
        return currentCount + (int)Math.Min(additionalCount, remaining);
    }

    /// <summary>
    /// Idempotent: only the first call frees the library handle.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        NativeLibrary.Free(_libraryHandle);
    }

    /// <summary>
    /// Uses the same count-then-fill pattern as driver enumeration, applied to one device's
    /// temperature sensors. Errors are reported with selected set to true. A zero sensor count on
    /// either call yields UnsupportedSensor with zero candidates.
    /// </summary>
    private IntelLevelZeroSysmanTemperatureNativeResult ReadDeviceTemperature(
        nint device,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        uint sensorCount = 0;
        var countResult = _deviceEnumTemperatureSensors(device, ref sensorCount, nint.Zero);
        if (countResult != ZeResultSuccess)
        {
            return UnavailableFromLevelZeroReturn(countResult, selected: true);
        }

        var sensorCapacity = (int)Math.Min(sensorCount, int.MaxValue);
        if (sensorCount == 0)
        {
            return IntelLevelZeroSysmanTemperatureNativeResult.Unavailable(
                GpuTemperatureProviderErrorType.UnsupportedSensor,
                false,
                true,
                HardwareTemperaturePhysicalDomain.Unknown,
                true,
                0,
                0,
                false);
        }

        // Allocated only after the zero-count check, so the buffer size is at least one pointer.
        var sensors = Marshal.AllocHGlobal(IntPtr.Size * sensorCapacity);
        try
        {
            // Refills sensorCount; taking the minimum with sensorCapacity below keeps reads inside
            // the buffer.
            var enumResult = _deviceEnumTemperatureSensors(device, ref sensorCount, sensors);
            if (enumResult != ZeResultSuccess)
            {
                return UnavailableFromLevelZeroReturn(enumResult, sensorCapacity, selected: true);
            }

            var result = Math.Min((int)Math.Min(sensorCount, int.MaxValue), sensorCapacity);
            if (result == 0)
            {
                return IntelLevelZeroSysmanTemperatureNativeResult.Unavailable(
                    GpuTemperatureProviderErrorType.UnsupportedSensor,
                    false,
                    true,
                    HardwareTemperaturePhysicalDomain.Unknown,
                    true,
                    0,
                    0,
                    false);
            }

            return ReadBestTemperatureSensor(sensors, result, cancellationToken);
        }
        finally
        {
            Marshal.FreeHGlobal(sensors);
        }
    }

    /// <summary>
    /// Queries each sensor's properties, rejects types other than global or GPU and readings
    /// outside the plausible range, then keeps the hottest remaining reading. For example, global
    /// 55, memory 70 and GPU 61 give rejectedCount 1 and a GpuCore result of 61. Any native error
    /// stops the loop and returns with the rejections counted so far.
    /// </summary>
    private IntelLevelZeroSysmanTemperatureNativeResult ReadBestTemperatureSensor(
        nint sensors,
        int candidateCount,
        CancellationToken cancellationToken)
    {
        double? bestGpuTemp = null;
        var bestDomain = HardwareTemperaturePhysicalDomain.Unknown;
        var rejectedCount = 0;

        for (var index = 0; index < candidateCount; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var sensor = Marshal.ReadIntPtr(sensors, index * IntPtr.Size);
            // Stype must identify the structure before the call, and PNext zero means no extension
            // chain; the native side fills the remaining fields.
            var properties = new ZesTemperatureProperties
            {
                Stype = ZesStructureTypeTempProperties,
                PNext = nint.Zero
            };

            var propertiesResult = _temperatureGetProperties(sensor, ref properties);
            if (propertiesResult != ZeResultSuccess)
            {
                return UnavailableFromLevelZeroReturn(propertiesResult, candidateCount, rejectedCount, true);
            }

            var domain = MapTemperatureSensorDomain(properties.Type);
            if (!IsDefaultSysmanSensor(properties.Type, domain))
            {
                rejectedCount++;
                continue;
            }

            var stateResult = _temperatureGetState(sensor, out var temperatureC);
            if (stateResult != ZeResultSuccess)
            {
                return UnavailableFromLevelZeroReturn(stateResult, candidateCount, rejectedCount, true);
            }

            // The double reading is narrowed to float for the range check, the same precision used
            // for the returned value.
            if (!IsPlausibleTemperature((float)temperatureC))
            {
                rejectedCount++;
                continue;
            }

            // Strictly greater keeps the earlier sensor when two readings tie.
            if (bestGpuTemp is null || temperatureC > bestGpuTemp.Value)
            {
                bestGpuTemp = temperatureC;
                bestDomain = domain;
            }
        }

        // Reached when every candidate was rejected; the candidate and rejection counts still
        // travel with the result.
        if (bestGpuTemp is null)
        {
            return IntelLevelZeroSysmanTemperatureNativeResult.Unavailable(
                GpuTemperatureProviderErrorType.UnsupportedSensor,
                false,
                true,
                HardwareTemperaturePhysicalDomain.Unknown,
                candidateCount > 0,
                candidateCount,
                rejectedCount,
                false);
        }

        return IntelLevelZeroSysmanTemperatureNativeResult.Success(
            (float)bestGpuTemp.Value,
            bestDomain,
            candidateCount: candidateCount,
            rejectedCandidateCount: rejectedCount);
    }

    /// <summary>
    /// Of these mappings, IsDefaultSysmanSensor accepts only the Global and Gpu types. GlobalMin,
    /// GpuMin and unrecognized types map to Unknown.
    /// </summary>
    private static HardwareTemperaturePhysicalDomain MapTemperatureSensorDomain(uint sensorType)
    {
        return sensorType switch
        {
            ZesTempSensorsGlobal => HardwareTemperaturePhysicalDomain.GpuGlobal,
            ZesTempSensorsGpu => HardwareTemperaturePhysicalDomain.GpuCore,
            ZesTempSensorsMemory => HardwareTemperaturePhysicalDomain.GpuMemory,
            ZesTempSensorsGpuBoard or ZesTempSensorsGpuBoardMin => HardwareTemperaturePhysicalDomain.GpuBoard,
            ZesTempSensorsVoltageRegulator => HardwareTemperaturePhysicalDomain.GpuVrm,
            ZesTempSensorsMemoryMin => HardwareTemperaturePhysicalDomain.GpuMemory,
            ZesTempSensorsGlobalMin or ZesTempSensorsGpuMin => HardwareTemperaturePhysicalDomain.Unknown,
            _ => HardwareTemperaturePhysicalDomain.Unknown
        };
    }

    /// <summary>
    /// Both conditions must hold: the type must be Global or Gpu, and its mapped domain must be
    /// GpuGlobal or GpuCore.
    /// </summary>
    private static bool IsDefaultSysmanSensor(uint sensorType, HardwareTemperaturePhysicalDomain domain)
    {
        return (sensorType == ZesTempSensorsGlobal || sensorType == ZesTempSensorsGpu)
            && (domain == HardwareTemperaturePhysicalDomain.GpuGlobal || domain == HardwareTemperaturePhysicalDomain.GpuCore);
    }

    /// <summary>
    /// Accepts finite readings strictly between 0 and 130 °C; exactly 0 or 130 is rejected.
    /// </summary>
    private static bool IsPlausibleTemperature(float temperatureC)
    {
        return !float.IsNaN(temperatureC)
            && !float.IsInfinity(temperatureC)
            && temperatureC > 0
            && temperatureC < 130;
    }

    /// <summary>
    /// For example, an unlisted code maps to DependencyUnavailable but leaves requiresSessionReload
    /// false, because the reload flag tests the raw code and not the mapped error type.
    /// </summary>
    private static IntelLevelZeroSysmanTemperatureNativeResult UnavailableFromLevelZeroReturn(
        int levelZeroReturn,
        int candidateCount = 0,
        int rejectedCandidateCount = 0,
        bool selected = false)
    {
        var providerError = levelZeroReturn switch
        {
            ZeResultErrorUnsupportedFeature or ZeResultErrorInvalidArgument => GpuTemperatureProviderErrorType.UnsupportedSensor,
            ZeResultErrorDeviceLost => GpuTemperatureProviderErrorType.DeviceLost,
            ZeResultErrorDeviceInLowPowerState => GpuTemperatureProviderErrorType.SleepingGpu,
            ZeResultErrorDependencyUnavailable => GpuTemperatureProviderErrorType.DependencyUnavailable,
            _ => GpuTemperatureProviderErrorType.DependencyUnavailable
        };

        var requiresSessionReload = levelZeroReturn == ZeResultErrorDeviceLost || levelZeroReturn == ZeResultErrorDependencyUnavailable;
        // UnsupportedFeature and InvalidArgument are the only codes that clear deviceMatched and
        // set the unsupported-sensor flag passed below.
        var deviceMatched = !(providerError == GpuTemperatureProviderErrorType.UnsupportedSensor);

        return IntelLevelZeroSysmanTemperatureNativeResult.Unavailable(
            providerError,
            deviceMatched,
            selected,
            HardwareTemperaturePhysicalDomain.Unknown,
            providerError == GpuTemperatureProviderErrorType.UnsupportedSensor,
            candidateCount,
            rejectedCandidateCount,
            requiresSessionReload);
    }

    /// <summary>
    /// Marshal.GetDelegateForFunctionPointer does not check signatures, so each delegate type must
    /// match its export exactly.
    /// </summary>
    private TDelegate GetRequiredDelegate<TDelegate>(string entryPoint)
        where TDelegate : Delegate
    {
        var export = NativeLibrary.GetExport(_libraryHandle, entryPoint);
        return Marshal.GetDelegateForFunctionPointer<TDelegate>(export);
    }

    /// <summary>
    /// Each entry point uses cdecl and returns the Level Zero result code as an int, checked
    /// against the ZeResult constants.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int ZesInit(uint flags);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int ZesDriverGet(ref uint count, nint drivers);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int ZesDeviceGet(nint driver, ref uint count, nint devices);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int ZesDeviceEnumTemperatureSensors(nint device, ref uint count, nint temperatureSensors);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int ZesTemperatureGetProperties(nint temperatureSensor, ref ZesTemperatureProperties properties);

    /// <summary>
    /// The reading comes back as a double in degrees Celsius.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int ZesTemperatureGetState(nint temperatureSensor, out double temperatureC);

    /// <summary>
    /// Default sequential layout mirrors the native properties structure, so field order and types
    /// must not change even though only Type is read.
    /// </summary>
    private struct ZesTemperatureProperties
    {
        public int Stype;
        public nint PNext;
        public uint Type;
        public uint OnSubdevice;
        public uint SubdeviceId;
        public double MaxTemperature;
        public uint IsCriticalTempSupported;
        public uint IsThreshold1Supported;
        public uint IsThreshold2Supported;
    }
}
