/*
 * Reads an Intel GPU's temperature through a cached Level Zero Sysman session and turns the native
 * reading into the app's provider result. ReadTemperature runs under one lock. It drops a session
 * opened for a different GPU, rejects non-Intel selections, loads a session through the injected
 * loader on first use, reads from it, and maps the reading through MapNativeResult. An unexpected
 * exception or a reading that asks for a reload discards the session, so the next call loads
 * afresh.
 */
using System;
using System.Runtime.CompilerServices;

namespace ResourceRadar.Hardware;

/// <summary>
/// Trims strings, treating null as empty.
/// </summary>
internal static class TemperatureSensorSelectionText
{
    public static string Normalize(string value)
    {
        return (value ?? string.Empty).Trim();
    }

    /// <summary>
    /// Returns the first value that is non-blank after trimming, or an empty string if there is
    /// none; for example (null, "  ", " Arc ") gives "Arc".
    /// </summary>
    public static string FirstNonEmpty(params string[] values)
    {
        for (var i = 0; i < values.Length; i++)
        {
            var normalized = Normalize(values[i]);
            if (!string.IsNullOrWhiteSpace(normalized))
            {
                return normalized;
            }
        }

        return string.Empty;
    }
}

/// <summary>
/// Outcome of a loader call. Loaded needs both an API object and an error type of None, so a value
/// built with an API and an error still counts as not loaded.
/// </summary>
internal readonly record struct IntelLevelZeroSysmanTemperatureLoadResult
{
    public IntelLevelZeroSysmanTemperatureLoadResult(
        IIntelLevelZeroSysmanTemperatureNativeApi? NativeApi,
        GpuTemperatureProviderErrorType ErrorType)
    {
        this.NativeApi = NativeApi;
        this.ErrorType = ErrorType;
    }

    public IIntelLevelZeroSysmanTemperatureNativeApi? NativeApi { get; init; }

    public GpuTemperatureProviderErrorType ErrorType { get; init; }

    public bool Loaded => NativeApi is not null && ErrorType == GpuTemperatureProviderErrorType.None;

    public static IntelLevelZeroSysmanTemperatureLoadResult Success(IIntelLevelZeroSysmanTemperatureNativeApi nativeApi)
    {
        ArgumentNullException.ThrowIfNull(nativeApi);
        return new IntelLevelZeroSysmanTemperatureLoadResult(nativeApi, GpuTemperatureProviderErrorType.None);
    }

    public static IntelLevelZeroSysmanTemperatureLoadResult Unavailable(GpuTemperatureProviderErrorType errorType)
    {
        return new IntelLevelZeroSysmanTemperatureLoadResult(null, errorType);
    }
}

/// <summary>
/// Raw reading from a native session, before the provider checks domain and value.
/// RequiresSessionReload asks the provider to drop the session after this read.
/// </summary>
internal readonly record struct IntelLevelZeroSysmanTemperatureNativeResult(
    bool Available,
    float? TemperatureC,
    HardwareTemperaturePhysicalDomain Domain,
    GpuTemperatureProviderErrorType ErrorType,
    bool Supported,
    bool Selected,
    bool SensorPresentButNull,
    int CandidateCount,
    int RejectedCandidateCount,
    bool RequiresSessionReload)
{
    /// <summary>
    /// The defaults describe a single global GPU sensor with no rejected candidates.
    /// </summary>
    public static IntelLevelZeroSysmanTemperatureNativeResult Success(
        float temperatureC,
        HardwareTemperaturePhysicalDomain domain = HardwareTemperaturePhysicalDomain.GpuGlobal,
        int candidateCount = 1,
        int rejectedCandidateCount = 0)
    {
        return new IntelLevelZeroSysmanTemperatureNativeResult(
            Available: true,
            TemperatureC: temperatureC,
            Domain: domain,
            ErrorType: GpuTemperatureProviderErrorType.None,
            Supported: true,
            Selected: true,
            SensorPresentButNull: false,
            CandidateCount: candidateCount,
            RejectedCandidateCount: rejectedCandidateCount,
            RequiresSessionReload: false);
    }

    /// <summary>
    /// Always has a null temperature; callers set the support, selection, count and reload flags as
    /// they apply.
    /// </summary>
    public static IntelLevelZeroSysmanTemperatureNativeResult Unavailable(
        GpuTemperatureProviderErrorType errorType,
        bool supported = false,
        bool selected = false,
        HardwareTemperaturePhysicalDomain domain = HardwareTemperaturePhysicalDomain.Unknown,
        bool sensorPresentButNull = false,
        int candidateCount = 0,
        int rejectedCandidateCount = 0,
        bool requiresSessionReload = false)
    {
        return new IntelLevelZeroSysmanTemperatureNativeResult(
            Available: false,
            TemperatureC: null,
            Domain: domain,
            ErrorType: errorType,
            Supported: supported,
            Selected: selected,
            SensorPresentButNull: sensorPresentButNull,
            CandidateCount: candidateCount,
            RejectedCandidateCount: rejectedCandidateCount,
            RequiresSessionReload: requiresSessionReload);
    }
}

internal sealed class IntelLevelZeroSysmanTemperatureProvider : IGpuTemperatureProviderClient
{
    private readonly IIntelLevelZeroSysmanTemperatureNativeLoader _loader;
    /// <summary>
    /// Guards _session and _sessionIdentityKey. Every load, read and dispose in this class happens
    /// inside it, so two callers never use or dispose the session at the same time.
    /// </summary>
    private readonly object _sessionLock = new();
    private IIntelLevelZeroSysmanTemperatureNativeApi? _session;
    /// <summary>
    /// Stable id of the GPU the current session was opened for; it is set and cleared together with
    /// _session.
    /// </summary>
    private string? _sessionIdentityKey;

    public IntelLevelZeroSysmanTemperatureProvider()
        : this(new IntelLevelZeroSysmanSystemNativeLoader())
    {
    }

    public IntelLevelZeroSysmanTemperatureProvider(IIntelLevelZeroSysmanTemperatureNativeLoader loader)
    {
        _loader = loader ?? throw new ArgumentNullException(nameof(loader));
    }

    public HardwareTemperatureProviderKind Provider => HardwareTemperatureProviderKind.IntelLevelZeroSysman;

    public GpuTemperatureProviderResult ReadTemperature(
        GpuTemperatureProviderRequest request,
        System.Threading.CancellationToken cancellationToken)
    {
        // Cancellation is checked before waiting for the lock.
        cancellationToken.ThrowIfCancellationRequested();

        lock (_sessionLock)
        {
            // A session opened for another GPU is dropped first, even when the new selection then
            // fails the Intel check, so no session outlives a change of selection.
            if (_session is not null && !string.Equals(_sessionIdentityKey, request.SelectedGpu.StableId, StringComparison.Ordinal))
            {
                DisposeSessionLocked();
            }

            if (!IsIntelSelection(request.SelectedGpu))
            {
                return GpuTemperatureProviderResult.Unavailable(
                    GpuTemperatureProviderErrorType.SelectedAdapterMismatch,
                    supported: false,
                    selected: false,
                    rejectedCandidateCount: 0);
            }

            try
            {
                if (_session is null)
                {
                    var load = _loader.Load();
                    // NormalizeLoadError keeps a failed load from reporting None as its error.
                    if (!load.Loaded)
                    {
                        return GpuTemperatureProviderResult.Unavailable(
                            NormalizeLoadError(load.ErrorType),
                            supported: false,
                            selected: false,
                            candidateCount: 0,
                            rejectedCandidateCount: 0);
                    }

                    // The session is cached only after a successful load, keyed by the GPU it was
                    // opened for.
                    _session = load.NativeApi;
                    _sessionIdentityKey = request.SelectedGpu.StableId;
                }

                // Loaded guarantees NativeApi is non-null, so _session is set by this point.
                var nativeResult = _session!.ReadTemperature(request.SelectedGpu, cancellationToken);
                // The current reading is still mapped and returned; only the next call loads a new
                // session.
                if (nativeResult.RequiresSessionReload)
                {
                    DisposeSessionLocked();
                }

                return MapNativeResult(nativeResult);
            }
            catch (OperationCanceledException)
            {
                // Cancellation propagates and keeps the session, while any other exception
                // discards it and becomes an Exception result.
                throw;
            }
            catch (Exception)
            {
                DisposeSessionLocked();
                return GpuTemperatureProviderResult.Unavailable(GpuTemperatureProviderErrorType.Exception);
            }
        }
    }

    /// <summary>
    /// Must be called with _sessionLock held. The fields are cleared before Dispose, so the
    /// provider holds no session even if Dispose throws; those exceptions are swallowed.
    /// </summary>
    private void DisposeSessionLocked()
    {
        var session = _session;
        _session = null;
        _sessionIdentityKey = null;

        if (session is not null)
        {
            try
            {
                session.Dispose();
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// Requires a Windows adapter identity with a known persisted id. It then accepts an Intel
    /// hardware type, or an Unknown type whose vendor text contains "Intel" in any case. A known
    /// non-Intel type is rejected even if its vendor text mentions Intel.
    /// </summary>
    private static bool IsIntelSelection(SelectedGpuIdentity selectedGpu)
    {
        if (!selectedGpu.HasWindowsAdapterIdentity || !selectedGpu.PersistedAdapterId.IsKnown)
        {
            return false;
        }

        if (selectedGpu.HardwareType == GpuHardwareType.Intel)
        {
            return true;
        }

        return selectedGpu.HardwareType == GpuHardwareType.Unknown
            && selectedGpu.Vendor.Contains("Intel", StringComparison.OrdinalIgnoreCase);
    }

    private static GpuTemperatureProviderResult MapNativeResult(IntelLevelZeroSysmanTemperatureNativeResult nativeResult)
    {
        var domain = nativeResult.Domain;
        // Native failures pass their flags and counts through unchanged, and an error of None
        // becomes DependencyUnavailable.
        if (!nativeResult.Available)
        {
            return GpuTemperatureProviderResult.Unavailable(
                NormalizeNativeError(nativeResult.ErrorType),
                nativeResult.Supported,
                nativeResult.Selected,
                domain,
                rejectReason: HardwareTemperatureRejectReason.None,
                sensorPresentButNull: nativeResult.SensorPresentButNull,
                candidateCount: nativeResult.CandidateCount,
                rejectedCandidateCount: nativeResult.RejectedCandidateCount);
        }

        // An available reading from any domain other than global or core is rejected. Unknown is
        // reported as UnknownDomain and every other domain as MemoryDomain.
        if (!IsDefaultSysmanGpuTemperatureDomain(domain))
        {
            // A rejected reading counts at least one candidate and one rejection; for example,
            // native counts of 0 and 0 become 1 and 1.
            var candidateCount = Math.Max(1, nativeResult.CandidateCount);
            return GpuTemperatureProviderResult.Unavailable(
                GpuTemperatureProviderErrorType.UnsupportedSensor,
                supported: true,
                selected: true,
                domain,
                rejectReason: domain == HardwareTemperaturePhysicalDomain.Unknown
                    ? HardwareTemperatureRejectReason.UnknownDomain
                    : HardwareTemperatureRejectReason.MemoryDomain,
                candidateCount: candidateCount,
                rejectedCandidateCount: Math.Max(1, nativeResult.RejectedCandidateCount));
        }

        // A null, NaN, infinite or out-of-range value is rejected as NoValidValue.
        // sensorPresentButNull is set only for null, so a reading of 130 °C gives
        // sensorPresentButNull false.
        if (nativeResult.TemperatureC is not { } temperatureC || !IsPlausibleTemperature(temperatureC))
        {
            var candidateCount = Math.Max(1, nativeResult.CandidateCount);
            return GpuTemperatureProviderResult.Unavailable(
                GpuTemperatureProviderErrorType.UnsupportedSensor,
                supported: true,
                selected: true,
                domain,
                rejectReason: HardwareTemperatureRejectReason.NoValidValue,
                sensorPresentButNull: nativeResult.TemperatureC is null,
                candidateCount: candidateCount,
                rejectedCandidateCount: Math.Max(1, nativeResult.RejectedCandidateCount));
        }

        // On success the candidate count is raised to at least 1 and a negative rejected count is
        // clamped to 0.
        return GpuTemperatureProviderResult.Success(
            domain,
            TemperatureConfidence.High,
            isCoarse: false,
            candidateCount: Math.Max(1, nativeResult.CandidateCount),
            rejectedCandidateCount: Math.Max(0, nativeResult.RejectedCandidateCount),
            temperatureC);
    }

    private static bool IsDefaultSysmanGpuTemperatureDomain(HardwareTemperaturePhysicalDomain domain)
    {
        return domain == HardwareTemperaturePhysicalDomain.GpuGlobal
            || domain == HardwareTemperaturePhysicalDomain.GpuCore;
    }

    /// <summary>
    /// A failed load with an error of None is reported as DependencyUnavailable; any other error
    /// passes through.
    /// </summary>
    private static GpuTemperatureProviderErrorType NormalizeLoadError(GpuTemperatureProviderErrorType errorType)
    {
        return errorType == GpuTemperatureProviderErrorType.None
            ? GpuTemperatureProviderErrorType.DependencyUnavailable
            : errorType;
    }

    private static GpuTemperatureProviderErrorType NormalizeNativeError(GpuTemperatureProviderErrorType errorType)
    {
        return errorType == GpuTemperatureProviderErrorType.None
            ? GpuTemperatureProviderErrorType.DependencyUnavailable
            : errorType;
    }

    /// <summary>
    /// Both bounds are open, so 0 and 130 are themselves rejected while 0.5 and 129.9 pass.
    /// </summary>
    private static bool IsPlausibleTemperature(float temperatureC)
    {
        return !float.IsNaN(temperatureC)
            && !float.IsInfinity(temperatureC)
            && temperatureC > 0f
            && temperatureC < 130f;
    }
}
