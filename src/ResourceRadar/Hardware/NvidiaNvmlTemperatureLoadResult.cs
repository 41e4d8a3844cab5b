/*
 * Carries the result of loading the NVML temperature API. It holds either an API with no error,
 * built by Success, or no API with an error type, built by Unavailable.
 */
namespace ResourceRadar.Hardware;

internal readonly record struct NvidiaNvmlTemperatureLoadResult(
    INvidiaNvmlTemperatureNativeApi? NativeApi,
    GpuTemperatureProviderErrorType ErrorType)
{
    /// <summary>
    /// Both checks are required, so a default instance, or Unavailable with error type None,
    /// reports that nothing was loaded.
    /// </summary>
    public bool Loaded => NativeApi is not null && ErrorType == GpuTemperatureProviderErrorType.None;

    public static NvidiaNvmlTemperatureLoadResult Success(
        INvidiaNvmlTemperatureNativeApi nativeApi)
    {
        ArgumentNullException.ThrowIfNull(nativeApi);
        return new NvidiaNvmlTemperatureLoadResult(nativeApi, GpuTemperatureProviderErrorType.None);
    }

    public static NvidiaNvmlTemperatureLoadResult Unavailable(
        GpuTemperatureProviderErrorType errorType)
    {
        return new NvidiaNvmlTemperatureLoadResult(null, errorType);
    }
}
