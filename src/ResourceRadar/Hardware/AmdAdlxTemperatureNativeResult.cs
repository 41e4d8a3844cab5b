/*
 * Holds the outcome of one native ADLX temperature read as a flat value. Two factories build it:
 * one for a successful reading and one for a missing reading. The provider maps this value to its
 * own result, and it drops its native session when RequiresSessionReload is set.
 */
namespace ResourceRadar.Hardware;

/// <summary>
/// Through the factories, TemperatureC is set only when Available is true, and ErrorType is None
/// only on success. The two counts record how many sensor candidates were looked at and how many of
/// them were rejected.
/// </summary>
internal readonly record struct AmdAdlxTemperatureNativeResult(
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
    /// For example, Success(55f) gives Available true, Supported and Selected true, domain GpuEdge,
    /// CandidateCount 1 and RejectedCandidateCount 0.
    /// </summary>
    public static AmdAdlxTemperatureNativeResult Success(
        float temperatureC,
        HardwareTemperaturePhysicalDomain domain = HardwareTemperaturePhysicalDomain.GpuEdge,
        int candidateCount = 1,
        int rejectedCandidateCount = 0)
    {
        return new AmdAdlxTemperatureNativeResult(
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
    /// Only the error type is required. Every other field defaults to false, zero or Unknown, and
    /// TemperatureC is always null.
    /// </summary>
    public static AmdAdlxTemperatureNativeResult Unavailable(
        GpuTemperatureProviderErrorType errorType,
        bool supported = false,
        bool selected = false,
        HardwareTemperaturePhysicalDomain domain = HardwareTemperaturePhysicalDomain.Unknown,
        bool sensorPresentButNull = false,
        int candidateCount = 0,
        int rejectedCandidateCount = 0,
        bool requiresSessionReload = false)
    {
        return new AmdAdlxTemperatureNativeResult(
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
