/*
 * Reports the outcome of loading the AMD ADLX temperature API: either a native API with no error,
 * or no API plus the error type.
 */
using System.Buffers;

namespace ResourceRadar.Hardware;

internal readonly record struct AmdAdlxTemperatureLoadResult(
    IAmdAdlxTemperatureNativeApi? NativeApi,
    GpuTemperatureProviderErrorType ErrorType)
{
    public bool Loaded => NativeApi is not null && ErrorType == GpuTemperatureProviderErrorType.None;

    public static AmdAdlxTemperatureLoadResult Success(IAmdAdlxTemperatureNativeApi nativeApi)
    {
        // Rejecting null keeps every Success result Loaded.
        ArgumentNullException.ThrowIfNull(nativeApi);
        return new AmdAdlxTemperatureLoadResult(nativeApi, GpuTemperatureProviderErrorType.None);
    }

    /// <summary>
    /// Even None here gives Loaded false, since NativeApi is null.
    /// </summary>
    public static AmdAdlxTemperatureLoadResult Unavailable(GpuTemperatureProviderErrorType errorType) =>
        new(null, errorType);
}
