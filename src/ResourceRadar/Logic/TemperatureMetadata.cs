/*
 * Builds temperature-source metadata for display in one of two forms: an accepted reading with
 * provider kind, domain, confidence, coarseness, timestamp and sensor name, or an unavailable or
 * rejected state that keeps only reason codes and candidate counts. The constructor enforces the
 * split. Whenever either reason is set, the field initializers replace the accepted-source values
 * with Unknown, None, false, null or empty, so a rejected value cannot still look accepted. The
 * factories Accepted, Unavailable, FromGpuUnavailableReason and FromCandidate all go through that
 * constructor. NormalizeForDisplay and ClearUnsafe downgrade metadata to the unavailable form when
 * the reading itself is unusable.
 */
using System;
using ResourceRadar.Hardware;

namespace ResourceRadar;

/// <summary>
/// Carries source diagnostics alongside a displayed temperature without changing the core temperature value type.
/// </summary>
public readonly record struct TemperatureMetadata(
    HardwareTemperatureProviderKind ProviderKind,
    HardwareTemperaturePhysicalDomain PhysicalDomain,
    TemperatureConfidence Confidence,
    bool IsCoarse,
    DateTime? TimestampUtc,
    TemperatureUnavailableReason UnavailableReason,
    HardwareTemperatureRejectReason RejectReason,
    int CandidateCount,
    int RejectedCandidateCount,
    string SensorName = "")
{
    /// <summary>
    /// Each field below is computed once from the constructor arguments, and the public properties
    /// read these fields rather than the parameters. Clearing therefore happens only at
    /// construction, so a with expression that sets UnavailableReason or RejectReason leaves these
    /// values as they were.
    /// </summary>
    private readonly HardwareTemperatureProviderKind providerKind = ShouldClearAcceptedMetadata(UnavailableReason, RejectReason) ? HardwareTemperatureProviderKind.Unknown : ProviderKind;

    private readonly HardwareTemperaturePhysicalDomain physicalDomain = ShouldClearAcceptedMetadata(UnavailableReason, RejectReason) ? HardwareTemperaturePhysicalDomain.Unknown : PhysicalDomain;

    private readonly TemperatureConfidence confidence = ShouldClearAcceptedMetadata(UnavailableReason, RejectReason) ? TemperatureConfidence.None : Confidence;

    /// <summary>
    /// Coarse only when the caller said so and no reason is set; for example, IsCoarse true with a
    /// RejectReason set yields false.
    /// </summary>
    private readonly bool isCoarse = !ShouldClearAcceptedMetadata(UnavailableReason, RejectReason) && IsCoarse;

    private readonly DateTime? timestampUtc = ShouldClearAcceptedMetadata(UnavailableReason, RejectReason) ? null : TimestampUtc;

    /// <summary>
    /// A null or whitespace-only name becomes empty and any other name is trimmed; an unavailable
    /// or rejected state drops the name entirely.
    /// </summary>
    private readonly string sensorName = ShouldClearAcceptedMetadata(UnavailableReason, RejectReason) ? string.Empty : NormalizeSensorName(SensorName);

    /// <summary>
    /// Negative counts are clamped, so -3 is stored as 0; unlike the fields above, the counts
    /// survive clearing.
    /// </summary>
    private readonly int candidateCount = Math.Max(0, CandidateCount);

    private readonly int rejectedCandidateCount = Math.Max(0, RejectedCandidateCount);

    /// <summary>
    /// Kept as given rather than cleared, because these two values are what mark the unavailable
    /// state.
    /// </summary>
    public TemperatureUnavailableReason UnavailableReason { get; init; } = UnavailableReason;

    public HardwareTemperatureRejectReason RejectReason { get; init; } = RejectReason;

    /// <summary>Metadata with no accepted sensor and no unavailable classification.</summary>
    public static TemperatureMetadata None => default(TemperatureMetadata);

    /// <summary>Direct provider kind. Clear or reject metadata carries no accepted provider kind.</summary>
    public HardwareTemperatureProviderKind ProviderKind => providerKind;

    /// <summary>Direct physical domain. Subcomponent is intentionally excluded from this core-level model.</summary>
    public HardwareTemperaturePhysicalDomain PhysicalDomain => physicalDomain;

    /// <summary>Direct confidence. Clear or reject metadata carries no accepted confidence.</summary>
    public TemperatureConfidence Confidence => confidence;

    /// <summary>False when <see cref="UnavailableReason"/> or <see cref="RejectReason"/> indicates no accepted source.</summary>
    public bool IsCoarse => isCoarse;

    /// <summary>Nullable timestamp for any accepted sensor reading.</summary>
    public DateTime? TimestampUtc => timestampUtc;

    /// <summary>Source name used only for diagnostics/debug UI; display values must not depend on it.</summary>
    public string SensorName => sensorName;

    public int CandidateCount => candidateCount;

    public int RejectedCandidateCount => rejectedCandidateCount;

    public bool HasAcceptedSensor
    {
        get
        {
            // ProviderKind, PhysicalDomain and Confidence must all be nonzero and neither reason
            // may be set, so a value built by Accepted with a zero in any of those three still
            // reports no accepted sensor.
            if (ProviderKind != 0 && PhysicalDomain != 0 && Confidence != 0 && UnavailableReason == TemperatureUnavailableReason.None)
            {
                return RejectReason == HardwareTemperatureRejectReason.None;
            }

            return false;
        }
    }

    public bool HasUnavailableOrRejectState
    {
        get
        {
            // Uses the same test as ShouldClearAcceptedMetadata: true when either reason is set.
            if (UnavailableReason == TemperatureUnavailableReason.None)
            {
                return RejectReason != HardwareTemperatureRejectReason.None;
            }

            return true;
        }
    }

    public static TemperatureMetadata Accepted(
        HardwareTemperatureProviderKind providerKind,
        HardwareTemperaturePhysicalDomain physicalDomain,
        TemperatureConfidence confidence,
        bool isCoarse,
        DateTime? timestampUtc = null,
        int candidateCount = 0,
        int rejectedCandidateCount = 0,
        string sensorName = "")
    {
        // Both reasons are None, so the constructor keeps every supplied source field.
        return new TemperatureMetadata(providerKind, physicalDomain, confidence, isCoarse, timestampUtc, TemperatureUnavailableReason.None, HardwareTemperatureRejectReason.None, candidateCount, rejectedCandidateCount, sensorName);
    }

    public static TemperatureMetadata Unavailable(TemperatureUnavailableReason unavailableReason, HardwareTemperatureRejectReason rejectReason = HardwareTemperatureRejectReason.None, int candidateCount = 0, int rejectedCandidateCount = 0)
    {
        // The source fields are passed as Unknown, None, false and null; the constructor's
        // clearing only comes into play when one of the reasons is set.
        return new TemperatureMetadata(HardwareTemperatureProviderKind.Unknown, HardwareTemperaturePhysicalDomain.Unknown, TemperatureConfidence.None, IsCoarse: false, null, unavailableReason, rejectReason, candidateCount, rejectedCandidateCount);
    }

    public static TemperatureMetadata FromGpuUnavailableReason(GpuTemperatureUnavailableReason unavailableReason)
    {
        // Maps GPU reasons to the core reasons of the same name; any other GPU reason falls back
        // to NoSupportedSource.
        TemperatureUnavailableReason reason = unavailableReason switch
        {
            GpuTemperatureUnavailableReason.NoSelectedGpu => TemperatureUnavailableReason.NoSelectedGpu,
            GpuTemperatureUnavailableReason.SourceSelectionRequired => TemperatureUnavailableReason.SourceSelectionRequired,
            GpuTemperatureUnavailableReason.WaitingForIntegratedProxy => TemperatureUnavailableReason.WaitingForIntegratedProxy,
            GpuTemperatureUnavailableReason.SelectedGpuChanged => TemperatureUnavailableReason.SelectedGpuChanged,
            GpuTemperatureUnavailableReason.SharedProxyRestricted => TemperatureUnavailableReason.SharedProxyRestricted,
            _ => TemperatureUnavailableReason.NoSupportedSource,
        };
        return Unavailable(reason);
    }

    public static TemperatureMetadata NormalizeForDisplay(
        bool isAvailable,
        bool isValidValue,
        TemperatureMetadata metadata,
        TemperatureUnavailableReason unavailableReason)
    {
        // The checks run in order: an unavailable reading wins over an invalid value, which wins
        // over reason codes already on the metadata.
        if (!isAvailable)
        {
            // A reason already on the metadata takes precedence over the caller's, so metadata
            // carrying NoSelectedGpu with an argument of NoSupportedSource keeps NoSelectedGpu.
            TemperatureUnavailableReason reason = ((metadata.UnavailableReason == TemperatureUnavailableReason.None) ? unavailableReason : metadata.UnavailableReason);
            return metadata.ClearUnsafe(reason);
        }

        if (!isValidValue)
        {
            // An available but invalid value replaces any earlier unavailable reason with
            // InvalidSensorValue and keeps the reject reason and counts.
            return Unavailable(TemperatureUnavailableReason.InvalidSensorValue, metadata.RejectReason, metadata.CandidateCount, metadata.RejectedCandidateCount);
        }

        if (metadata.HasUnavailableOrRejectState)
        {
            // Reached with a valid value but a reason code already set. Rebuilding through
            // ClearUnsafe normalizes it: a reject reason alone, with no unavailable reason,
            // becomes NoSupportedSource.
            return metadata.ClearUnsafe(metadata.UnavailableReason);
        }

        return metadata;
    }

    public TemperatureMetadata ClearUnsafe(TemperatureUnavailableReason unavailableReason)
    {
        // Precedence runs from a non-None argument, to this value's own UnavailableReason, to
        // NoSupportedSource. For example, an argument of None on metadata with no unavailable
        // reason gives NoSupportedSource, so the result always reports an unavailable state; the
        // reject reason and counts carry over.
        return Unavailable((unavailableReason == TemperatureUnavailableReason.None) ? ((UnavailableReason == TemperatureUnavailableReason.None) ? TemperatureUnavailableReason.NoSupportedSource : UnavailableReason) : unavailableReason, RejectReason, CandidateCount, RejectedCandidateCount);
    }

    internal static TemperatureMetadata FromCandidate(HardwareTemperatureCandidate candidate, int candidateCount = 0, int rejectedCandidateCount = 0)
    {
        // Any nonzero reject reason on the candidate yields NoSupportedSource plus that reject
        // reason, and the candidate's source fields are dropped.
        if (candidate.RejectReason != 0)
        {
            return Unavailable(TemperatureUnavailableReason.NoSupportedSource, candidate.RejectReason, candidateCount, rejectedCandidateCount);
        }

        // No sensor name is passed, so SensorName is empty on this path.
        return Accepted(candidate.ProviderKind, candidate.PhysicalDomain, candidate.Confidence, candidate.IsCoarse, candidate.TimestampUtc, candidateCount, rejectedCandidateCount);
    }

    /// <summary>
    /// Decides whether the accepted-source fields must be cleared: true when either reason is set.
    /// </summary>
    private static bool ShouldClearAcceptedMetadata(TemperatureUnavailableReason unavailableReason, HardwareTemperatureRejectReason rejectReason)
    {
        if (unavailableReason == TemperatureUnavailableReason.None)
        {
            return rejectReason != HardwareTemperatureRejectReason.None;
        }

        return true;
    }

    private static string NormalizeSensorName(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        return value.Trim();
    }
}
