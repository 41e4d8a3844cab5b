/*
 * Reads the temperature of the selected AMD GPU through a cached native ADLX session. All reads
 * are serialized under one lock. The session is loaded lazily through the loader and keyed by the
 * GPU's StableId. It is dropped when the selection changes, when the native side asks for a
 * reload, or when a read throws, so the next call loads a fresh one. Each native result then
 * passes through domain and plausibility checks before it is returned as a provider result.
 */
using System;
using System.Threading;

namespace ResourceRadar.Hardware;

internal sealed class AmdAdlxTemperatureProvider : IGpuTemperatureProviderClient
{
    private readonly IAmdAdlxTemperatureNativeLoader _loader;
    /// <summary>
    /// Guards _session and _sessionIdentityKey together, so that load, read and dispose never
    /// interleave across threads.
    /// </summary>
    private readonly object _sessionLock = new();
    private IAmdAdlxTemperatureNativeApi? _session;
    /// <summary>
    /// Holds the StableId of the GPU the current session was created for. It is null whenever
    /// _session is null.
    /// </summary>
    private string? _sessionIdentityKey;

    public AmdAdlxTemperatureProvider()
        : this(new AmdAdlxSystemNativeLoader())
    {
    }

    public AmdAdlxTemperatureProvider(IAmdAdlxTemperatureNativeLoader loader)
    {
        _loader = loader ?? throw new ArgumentNullException(nameof(loader));
    }

    public HardwareTemperatureProviderKind Provider => HardwareTemperatureProviderKind.AmdAdlx;

    public GpuTemperatureProviderResult ReadTemperature(
        GpuTemperatureProviderRequest request,
        CancellationToken cancellationToken)
    {
        // Cancellation is checked before waiting on the lock, so a cancelled caller does not queue
        // behind another read.
        cancellationToken.ThrowIfCancellationRequested();

        lock (_sessionLock)
        {
            // A session made for another GPU is dropped before the AMD check, so switching to a
            // non-AMD adapter also releases the old native session.
            if (_session is not null &&
                !string.Equals(
                    _sessionIdentityKey,
                    request.SelectedGpu.StableId,
                    StringComparison.Ordinal))
            {
                DisposeSessionLocked();
            }

            if (!IsAmdSelection(request.SelectedGpu))
            {
                return GpuTemperatureProviderResult.Unavailable(
                    GpuTemperatureProviderErrorType.SelectedAdapterMismatch);
            }

            try
            {
                AmdAdlxTemperatureNativeResult nativeResult;
                if (_session is null)
                {
                    // When the load fails, nothing is cached, so every later call tries the load
                    // again.
                    AmdAdlxTemperatureLoadResult loadResult = _loader.Load();
                    if (!loadResult.Loaded)
                    {
                        return GpuTemperatureProviderResult.Unavailable(
                            NormalizeLoadError(loadResult.ErrorType));
                    }

                    _session = loadResult.NativeApi;
                    _sessionIdentityKey = request.SelectedGpu.StableId;
                }

                nativeResult = _session.ReadTemperature(request.SelectedGpu, cancellationToken);
                // The result of this read is still returned. Only the session is discarded, and
                // the next call reloads it.
                if (nativeResult.RequiresSessionReload)
                {
                    DisposeSessionLocked();
                }

                return MapNativeResult(nativeResult);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception)
            {
                DisposeSessionLocked();
                return GpuTemperatureProviderResult.Unavailable(
                    GpuTemperatureProviderErrorType.Exception);
            }
        }
    }

    /// <summary>
    /// Callers must already hold _sessionLock. The fields are cleared before Dispose, so the
    /// provider ends up with no session even if Dispose throws. Such exceptions are ignored.
    /// </summary>
    private void DisposeSessionLocked()
    {
        IAmdAdlxTemperatureNativeApi? session = _session;
        _session = null;
        _sessionIdentityKey = null;
        if (session is null)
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
    /// A known persisted adapter id is required first. After that, an explicit Amd type is enough,
    /// and an Unknown type falls back to the vendor text. For example, Unknown with the vendor
    /// "Advanced Micro Devices, Inc." passes, while any other known hardware type fails whatever
    /// its vendor is.
    /// </summary>
    private static bool IsAmdSelection(SelectedGpuIdentity selectedGpu)
    {
        if (!selectedGpu.PersistedAdapterId.IsKnown)
        {
            return false;
        }

        if (selectedGpu.HardwareType == GpuHardwareType.Amd)
        {
            return true;
        }

        return selectedGpu.HardwareType == GpuHardwareType.Unknown &&
               IsAmdVendor(selectedGpu.Vendor);
    }

    /// <summary>
    /// This is a case-insensitive substring match, so "amd" anywhere in the vendor string also
    /// counts.
    /// </summary>
    private static bool IsAmdVendor(string vendor)
    {
        return vendor.Contains("AMD", StringComparison.OrdinalIgnoreCase) ||
               vendor.Contains("Advanced Micro Devices", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The checks run in order: native failure, domain, then value. A reading that reaches the
    /// domain or value check counts at least one candidate, and a rejection there counts at least
    /// one rejected candidate.
    /// </summary>
    private static GpuTemperatureProviderResult MapNativeResult(
        AmdAdlxTemperatureNativeResult nativeResult)
    {
        HardwareTemperaturePhysicalDomain domain = nativeResult.Domain;
        if (!nativeResult.Available)
        {
            return GpuTemperatureProviderResult.Unavailable(
                NormalizeNativeError(nativeResult.ErrorType),
                supported: nativeResult.Supported,
                selected: nativeResult.Selected,
                domain: domain,
                rejectReason: HardwareTemperatureRejectReason.None,
                sensorPresentButNull: nativeResult.SensorPresentButNull,
                candidateCount: nativeResult.CandidateCount,
                rejectedCandidateCount: nativeResult.RejectedCandidateCount);
        }

        // Only core, global and edge readings are accepted. An Unknown domain is rejected as
        // DomainUnknown, and any other domain as DomainRejected.
        if (!IsDefaultGpuTemperatureDomain(domain))
        {
            int candidateCount = Math.Max(1, nativeResult.CandidateCount);
            return GpuTemperatureProviderResult.Unavailable(
                GpuTemperatureProviderErrorType.UnsupportedSensor,
                supported: true,
                selected: true,
                domain: domain,
                rejectReason: domain == HardwareTemperaturePhysicalDomain.Unknown
                    ? HardwareTemperatureRejectReason.DomainUnknown
                    : HardwareTemperatureRejectReason.DomainRejected,
                sensorPresentButNull: false,
                candidateCount: candidateCount,
                rejectedCandidateCount: Math.Max(1, nativeResult.RejectedCandidateCount));
        }

        // A null temperature is rejected here as well and is marked SensorPresentButNull, so a
        // sensor with no value can be told apart from an out-of-range value.
        if (nativeResult.TemperatureC is not { } temperatureC ||
            !IsPlausibleTemperature(temperatureC))
        {
            int candidateCount = Math.Max(1, nativeResult.CandidateCount);
            return GpuTemperatureProviderResult.Unavailable(
                GpuTemperatureProviderErrorType.ImplausibleTemperature,
                supported: true,
                selected: true,
                domain: domain,
                rejectReason: HardwareTemperatureRejectReason.ImplausibleValue,
                sensorPresentButNull: nativeResult.TemperatureC is null,
                candidateCount: candidateCount,
                rejectedCandidateCount: Math.Max(1, nativeResult.RejectedCandidateCount));
        }

        return GpuTemperatureProviderResult.Success(
            domain: domain,
            confidence: TemperatureConfidence.High,
            isCoarse: false,
            candidateCount: Math.Max(1, nativeResult.CandidateCount),
            rejectedCandidateCount: Math.Max(0, nativeResult.RejectedCandidateCount),
            temperatureC: temperatureC);
    }

    private static bool IsDefaultGpuTemperatureDomain(HardwareTemperaturePhysicalDomain domain)
    {
        return domain == HardwareTemperaturePhysicalDomain.GpuCore ||
               domain == HardwareTemperaturePhysicalDomain.GpuGlobal ||
               domain == HardwareTemperaturePhysicalDomain.GpuEdge;
    }

    /// <summary>
    /// A load that fails but reports None is turned into DependencyUnavailable, so an unavailable
    /// result never carries None.
    /// </summary>
    private static GpuTemperatureProviderErrorType NormalizeLoadError(
        GpuTemperatureProviderErrorType errorType)
    {
        return errorType == GpuTemperatureProviderErrorType.None
            ? GpuTemperatureProviderErrorType.DependencyUnavailable
            : errorType;
    }

    /// <summary>
    /// Like NormalizeLoadError, this turns None into DependencyUnavailable, here for native results
    /// that are not available.
    /// </summary>
    private static GpuTemperatureProviderErrorType NormalizeNativeError(
        GpuTemperatureProviderErrorType errorType)
    {
        return errorType == GpuTemperatureProviderErrorType.None
            ? GpuTemperatureProviderErrorType.DependencyUnavailable
            : errorType;
    }

    /// <summary>
    /// The range is open at both ends: 0 and 130 are rejected, 45.5 passes, and NaN or infinity
    /// fail before the range is checked.
    /// </summary>
    private static bool IsPlausibleTemperature(float temperatureC)
    {
        return !float.IsNaN(temperatureC) &&
               !float.IsInfinity(temperatureC) &&
               temperatureC > 0 &&
               temperatureC < 130;
    }
}
