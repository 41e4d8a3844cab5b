/*
 * Records one GPU temperature provider's attempt: whether it ran or why it was skipped, what it
 * found, the error or rejection, the candidate counts, and the reading with its time. The
 * factories cover four cases: a skip, a timeout, a provider result, or temperature metadata. The
 * last two blank out confidence, coarseness, temperature and timestamp unless a reading is
 * available. They keep the domain only when there is a reading or a reject reason to explain.
 * Timestamps are stored with UTC kind.
 */
namespace ResourceRadar.Hardware;

internal readonly record struct GpuTemperatureProviderAttempt(
    HardwareTemperatureProviderKind Provider,
    bool Attempted,
    GpuTemperatureProviderSkippedReason SkippedReason,
    bool Available,
    bool Supported,
    bool Selected,
    HardwareTemperaturePhysicalDomain Domain,
    TemperatureConfidence Confidence,
    bool IsCoarse,
    GpuTemperatureProviderLatencyBucket LatencyBucket,
    GpuTemperatureProviderErrorType ErrorType,
    HardwareTemperatureRejectReason RejectReason,
    bool SensorPresentButNull,
    int CandidateCount,
    int RejectedCandidateCount)
{
    /// <summary>
    /// These explicit properties replace the positional ones, so negative counts are stored as
    /// zero, for example -3 becomes 0.
    /// </summary>
    public int CandidateCount { get; } = Math.Max(0, CandidateCount);
    public int RejectedCandidateCount { get; } = Math.Max(0, RejectedCandidateCount);

    /// <summary>
    /// This is not part of the positional constructor. The factories set it only when the attempt
    /// is available and leave it null otherwise.
    /// </summary>
    public float? TemperatureC { get; init; }

    public DateTime? TimestampUtc { get; init; }

    /// <summary>
    /// Used for a provider that was never run: Attempted is false, the latency is NotAttempted and
    /// every other field is neutral.
    /// </summary>
    public static GpuTemperatureProviderAttempt Skipped(
        HardwareTemperatureProviderKind provider,
        GpuTemperatureProviderSkippedReason skippedReason)
    {
        return new GpuTemperatureProviderAttempt(
            provider,
            Attempted: false,
            skippedReason,
            Available: false,
            Supported: false,
            Selected: false,
            Domain: HardwareTemperaturePhysicalDomain.Unknown,
            Confidence: TemperatureConfidence.None,
            IsCoarse: false,
            LatencyBucket: GpuTemperatureProviderLatencyBucket.NotAttempted,
            ErrorType: GpuTemperatureProviderErrorType.None,
            RejectReason: HardwareTemperatureRejectReason.None,
            SensorPresentButNull: false,
            CandidateCount: 0,
            RejectedCandidateCount: 0);
    }

    /// <summary>
    /// The provider was run but gave nothing back, so Attempted is true while ErrorType is Timeout
    /// and the latency is TimedOut.
    /// </summary>
    public static GpuTemperatureProviderAttempt TimedOut(
        HardwareTemperatureProviderKind provider)
    {
        return new GpuTemperatureProviderAttempt(
            provider,
            Attempted: true,
            GpuTemperatureProviderSkippedReason.None,
            Available: false,
            Supported: false,
            Selected: false,
            Domain: HardwareTemperaturePhysicalDomain.Unknown,
            Confidence: TemperatureConfidence.None,
            IsCoarse: false,
            LatencyBucket: GpuTemperatureProviderLatencyBucket.TimedOut,
            ErrorType: GpuTemperatureProviderErrorType.Timeout,
            RejectReason: HardwareTemperatureRejectReason.None,
            SensorPresentButNull: false,
            CandidateCount: 0,
            RejectedCandidateCount: 0);
    }

    /// <summary>
    /// Copies the flags, error, reject reason and counts straight from the result. Confidence,
    /// coarseness, temperature and timestamp survive only when the result is available.
    /// </summary>
    public static GpuTemperatureProviderAttempt FromResult(
        HardwareTemperatureProviderKind provider,
        GpuTemperatureProviderResult result,
        GpuTemperatureProviderLatencyBucket latencyBucket,
        DateTime? timestampUtc = null)
    {
        var attempt = new GpuTemperatureProviderAttempt(
            provider,
            Attempted: true,
            GpuTemperatureProviderSkippedReason.None,
            result.Available,
            result.Supported,
            result.Selected,
            Domain: result.Available || result.RejectReason != HardwareTemperatureRejectReason.None
                ? result.Domain
                : HardwareTemperaturePhysicalDomain.Unknown,
            Confidence: result.Available ? result.Confidence : TemperatureConfidence.None,
            IsCoarse: result.Available && result.IsCoarse,
            latencyBucket,
            result.ErrorType,
            result.RejectReason,
            result.SensorPresentButNull,
            result.CandidateCount,
            result.RejectedCandidateCount)
        {
            TemperatureC = result.Available ? result.TemperatureC : null,
            TimestampUtc = result.Available
                ? NormalizeTimestampUtc(timestampUtc)
                : null
        };

        return attempt;
    }

    public static GpuTemperatureProviderAttempt FromTemperatureMetadata(
        HardwareTemperatureProviderKind provider,
        bool available,
        TemperatureMetadata metadata,
        float? temperatureC = null,
        GpuTemperatureProviderErrorType errorType = GpuTemperatureProviderErrorType.None)
    {
        // Both the caller's flag and the metadata must agree. Available, Selected, confidence,
        // temperature and timestamp all follow this one value.
        bool accepted = available && metadata.HasAcceptedSensor;
        // An accepted reading clears any error the caller passed. Otherwise the caller's error
        // wins, and only when it is None is an error derived from the metadata.
        GpuTemperatureProviderErrorType resolvedErrorType = accepted
            ? GpuTemperatureProviderErrorType.None
            : errorType != GpuTemperatureProviderErrorType.None
                ? errorType
                : ResolveErrorType(metadata);
        // Supported when accepted or when some candidate was not rejected. With 3 candidates and 2
        // rejected it is true; with 2 and 2 it is false unless accepted.
        bool supported = accepted || metadata.CandidateCount > metadata.RejectedCandidateCount;

        return new GpuTemperatureProviderAttempt(
            provider,
            Attempted: true,
            GpuTemperatureProviderSkippedReason.None,
            Available: accepted,
            Supported: supported,
            Selected: accepted,
            Domain: accepted || metadata.RejectReason != HardwareTemperatureRejectReason.None
                ? metadata.PhysicalDomain
                : HardwareTemperaturePhysicalDomain.Unknown,
            Confidence: accepted ? metadata.Confidence : TemperatureConfidence.None,
            IsCoarse: accepted && metadata.IsCoarse,
            GpuTemperatureProviderLatencyBucket.Unknown,
            resolvedErrorType,
            metadata.RejectReason,
            SensorPresentButNull: false,
            metadata.CandidateCount,
            metadata.RejectedCandidateCount)
        {
            TemperatureC = accepted ? temperatureC : null,
            TimestampUtc = accepted
                ? NormalizeTimestampUtc(metadata.TimestampUtc)
                : null
        };
    }

    /// <summary>
    /// Local times are shifted to UTC. Utc and Unspecified values keep their clock value and are
    /// only relabelled as Utc.
    /// </summary>
    private static DateTime? NormalizeTimestampUtc(DateTime? timestampUtc)
    {
        if (timestampUtc is null)
        {
            return null;
        }

        DateTime value = timestampUtc.Value;
        return value.Kind == DateTimeKind.Local
            ? value.ToUniversalTime()
            : DateTime.SpecifyKind(value, DateTimeKind.Utc);
    }

    /// <summary>
    /// Any reject reason takes priority and maps to UnsupportedSensor. Otherwise only the two
    /// listed unavailable reasons map to an error, and every other reason gives None.
    /// </summary>
    private static GpuTemperatureProviderErrorType ResolveErrorType(TemperatureMetadata metadata)
    {
        if (metadata.RejectReason != HardwareTemperatureRejectReason.None)
        {
            return GpuTemperatureProviderErrorType.UnsupportedSensor;
        }

        return metadata.UnavailableReason switch
        {
            TemperatureUnavailableReason.NoSupportedSource => GpuTemperatureProviderErrorType.UnsupportedSensor,
            TemperatureUnavailableReason.SelectedGpuChanged => GpuTemperatureProviderErrorType.SelectedAdapterMismatch,
            _ => GpuTemperatureProviderErrorType.None
        };
    }
}
