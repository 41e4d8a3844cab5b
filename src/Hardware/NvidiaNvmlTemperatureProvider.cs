/*
 * Reads a GPU core temperature through the NVML library and keeps one loaded native session per
 * selected GPU behind a lock. ReadTemperature turns away selections that are not NVIDIA, asks the
 * loader for a session only when none is cached, passes the read to that session and maps its
 * result, rejecting missing or implausible values. The cached session is dropped when the selected
 * GPU's StableId changes, when the native result asks for a reload, or when the read throws
 * anything other than a cancellation. The system loader only tries nvml.dll from the system
 * directory and frees the handle if building the API wrapper throws.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace ResourceRadar.Hardware;

internal readonly record struct NvidiaNvmlTemperatureNativeResult(
    bool Available,
    float? TemperatureC,
    GpuTemperatureProviderErrorType ErrorType,
    bool Supported,
    bool Selected,
    bool SensorPresentButNull,
    int CandidateCount,
    int RejectedCandidateCount,
    bool RequiresSessionReload)
{
    /// <summary>
    /// Sets Available, Supported and Selected to true and RequiresSessionReload to false, so a
    /// success never triggers a reload; one candidate with none rejected is assumed unless given.
    /// </summary>
    public static NvidiaNvmlTemperatureNativeResult Success(
        float temperatureC,
        int candidateCount = 1,
        int rejectedCandidateCount = 0) =>
        new(
            true,
            temperatureC,
            GpuTemperatureProviderErrorType.None,
            true,
            true,
            false,
            candidateCount,
            rejectedCandidateCount,
            false);

    /// <summary>
    /// TemperatureC is null here; the flags and counts default to false and zero unless the native
    /// layer supplies them.
    /// </summary>
    public static NvidiaNvmlTemperatureNativeResult Unavailable(
        GpuTemperatureProviderErrorType errorType,
        bool supported = false,
        bool selected = false,
        bool sensorPresentButNull = false,
        int candidateCount = 0,
        int rejectedCandidateCount = 0,
        bool requiresSessionReload = false) =>
        new(
            false,
            null,
            errorType,
            supported,
            selected,
            sensorPresentButNull,
            candidateCount,
            rejectedCandidateCount,
            requiresSessionReload);
}

internal sealed class NvidiaNvmlTemperatureProvider :
    IGpuTemperatureProviderClient
{
    /// <summary>
    /// Guards _session and _sessionIdentityKey; every read, load and disposal of the session
    /// happens while this lock is held.
    /// </summary>
    private readonly object _sessionLock = new();
    private readonly INvidiaNvmlTemperatureNativeLoader _loader;

    private INvidiaNvmlTemperatureNativeApi? _session;
    /// <summary>
    /// StableId of the GPU the cached session was opened for, compared ordinally; null whenever
    /// there is no session.
    /// </summary>
    private string? _sessionIdentityKey;

    public NvidiaNvmlTemperatureProvider()
        : this(new NvidiaNvmlSystemNativeLoader())
    {
    }

    public NvidiaNvmlTemperatureProvider(
        INvidiaNvmlTemperatureNativeLoader loader)
    {
        _loader = loader ?? throw new ArgumentNullException(nameof(loader));
    }

    public HardwareTemperatureProviderKind Provider =>
        HardwareTemperatureProviderKind.NvidiaNvml;

    public GpuTemperatureProviderResult ReadTemperature(
        GpuTemperatureProviderRequest request,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        lock (_sessionLock)
        {
            // Runs before the vendor check, so switching to a non-NVIDIA GPU still releases the
            // session held for the previous one.
            if (_session != null && !string.Equals(
                    _sessionIdentityKey,
                    request.SelectedGpu.StableId,
                    StringComparison.Ordinal))
            {
                DisposeSessionLocked();
            }

            if (!IsNvidiaSelection(request.SelectedGpu))
            {
                return GpuTemperatureProviderResult.Unavailable(
                    GpuTemperatureProviderErrorType
                        .SelectedAdapterMismatch);
            }

            try
            {
                if (_session == null)
                {
                    NvidiaNvmlTemperatureLoadResult load =
                        _loader.Load();

                    if (!load.Loaded)
                    {
                        return GpuTemperatureProviderResult
                            .Unavailable(
                                NormalizeLoadError(
                                    load.ErrorType));
                    }

                    _session = load.NativeApi;
                    _sessionIdentityKey =
                        request.SelectedGpu.StableId;
                }

                NvidiaNvmlTemperatureNativeResult nativeResult =
                    _session.ReadTemperature(
                        request.SelectedGpu,
                        cancellationToken);

                // The session is dropped but this result is still returned; the next call loads a
                // fresh session.
                if (nativeResult.RequiresSessionReload)
                {
                    DisposeSessionLocked();
                }

                return MapNativeResult(nativeResult);
            }
            catch (OperationCanceledException)
            {
                // Cancellation propagates without disposing the session, so the cached session is
                // kept for later reads.
                throw;
            }
            catch (Exception)
            {
                // Any other failure discards the session so the next call starts again from the
                // loader.
                DisposeSessionLocked();

                return GpuTemperatureProviderResult.Unavailable(
                    GpuTemperatureProviderErrorType.Exception);
            }
        }
    }

    /// <summary>
    /// Callers must hold _sessionLock. The fields are cleared before Dispose, so a throwing Dispose
    /// cannot leave a stale session cached, and its exception is swallowed.
    /// </summary>
    private void DisposeSessionLocked()
    {
        INvidiaNvmlTemperatureNativeApi? session = _session;

        _session = null;
        _sessionIdentityKey = null;

        if (session == null)
        {
            return;
        }

        try
        {
            session.Dispose();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Requires a Windows adapter identity with a known persisted id; a GPU typed Unknown is
    /// accepted only when Vendor equals "NVIDIA" ignoring case, so "nvidia" passes, but a GPU with
    /// any other known type fails whatever its vendor.
    /// </summary>
    private static bool IsNvidiaSelection(
        SelectedGpuIdentity selectedGpu)
    {
        if (!selectedGpu.HasWindowsAdapterIdentity ||
            !selectedGpu.PersistedAdapterId.IsKnown)
        {
            return false;
        }

        if (selectedGpu.HardwareType == GpuHardwareType.Nvidia)
        {
            return true;
        }

        return selectedGpu.HardwareType == GpuHardwareType.Unknown &&
            string.Equals(
                selectedGpu.Vendor,
                "NVIDIA",
                StringComparison.OrdinalIgnoreCase);
    }

    private static GpuTemperatureProviderResult MapNativeResult(
        NvidiaNvmlTemperatureNativeResult nativeResult)
    {
        if (!nativeResult.Available)
        {
            return GpuTemperatureProviderResult.Unavailable(
                nativeResult.ErrorType,
                nativeResult.Supported,
                nativeResult.Selected,
                HardwareTemperaturePhysicalDomain.GpuCore,
                HardwareTemperatureRejectReason.None,
                nativeResult.SensorPresentButNull,
                nativeResult.CandidateCount,
                nativeResult.RejectedCandidateCount);
        }

        // An Available result with a null or out-of-range value becomes CandidateRejected with
        // OutOfRange; counts are raised to at least 1, and SensorPresentButNull is set only when
        // the value is null.
        if (!nativeResult.TemperatureC.HasValue ||
            !IsPlausibleTemperature(
                nativeResult.TemperatureC.Value))
        {
            return GpuTemperatureProviderResult.Unavailable(
                GpuTemperatureProviderErrorType.CandidateRejected,
                true,
                true,
                HardwareTemperaturePhysicalDomain.GpuCore,
                HardwareTemperatureRejectReason.OutOfRange,
                !nativeResult.TemperatureC.HasValue,
                Math.Max(1, nativeResult.CandidateCount),
                Math.Max(
                    1,
                    nativeResult.RejectedCandidateCount));
        }

        // Reached only with a plausible value, so .Value cannot throw; the reading is always
        // reported as Estimated confidence.
        return GpuTemperatureProviderResult.Success(
            HardwareTemperaturePhysicalDomain.GpuCore,
            TemperatureConfidence.Estimated,
            false,
            Math.Max(1, nativeResult.CandidateCount),
            Math.Max(0, nativeResult.RejectedCandidateCount),
            nativeResult.TemperatureC.Value);
    }

    private static GpuTemperatureProviderErrorType
        NormalizeLoadError(
            GpuTemperatureProviderErrorType errorType)
    {
        // A failed load that reports None is turned into DependencyUnavailable, so the caller
        // never sees an unavailable result carrying None.
        return errorType ==
            GpuTemperatureProviderErrorType.None
                ? GpuTemperatureProviderErrorType.DependencyUnavailable
                : errorType;
    }

    private static bool IsPlausibleTemperature(
        float temperatureC)
    {
        // Accepts the open range 0 to 130: 45.5 passes, while exactly 0, exactly 130, negatives,
        // NaN and infinities are rejected.
        return !float.IsNaN(temperatureC) &&
            !float.IsInfinity(temperatureC) &&
            temperatureC > 0f &&
            temperatureC < 130f;
    }
}

internal sealed class NvidiaNvmlSystemNativeLoader
    : INvidiaNvmlTemperatureNativeLoader
{
    private const string NvmlLibraryName = "nvml.dll";

    public NvidiaNvmlTemperatureLoadResult Load()
    {
        // Only the system directory copy is tried, not the default library search path.
        string systemPath = Path.Combine(
            Environment.SystemDirectory,
            NvmlLibraryName);

        if (!File.Exists(systemPath))
        {
            return NvidiaNvmlTemperatureLoadResult
                .Unavailable(
                    GpuTemperatureProviderErrorType.MissingRuntime);
        }

        // A missing file and a file that fails to load both report MissingRuntime.
        if (!NativeLibrary.TryLoad(systemPath, out IntPtr handle))
        {
            return NvidiaNvmlTemperatureLoadResult.Unavailable(
                GpuTemperatureProviderErrorType.MissingRuntime);
        }

        try
        {
            return NvidiaNvmlTemperatureLoadResult.Success(
                new NvidiaNvmlNativeApi(handle));
        }
        catch (Exception)
        {
            // The wrapper never took ownership of the handle when its constructor threw, so it is
            // freed here to avoid leaking the loaded library.
            NativeLibrary.Free(handle);

            return NvidiaNvmlTemperatureLoadResult.Unavailable(
                GpuTemperatureProviderErrorType.DependencyUnavailable);
        }
    }
}
