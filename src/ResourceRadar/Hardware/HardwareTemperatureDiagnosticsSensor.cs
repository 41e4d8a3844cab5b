/*
 * Defines the serializable data shapes of the temperature diagnostics report: single sensor
 * readings, the selection outcome with rejected candidates, CPU and GPU temperature states,
 * manual-selection status, validation results, the redaction statement and GPU identity. Nearly
 * all members are strings defaulting to empty, so absent details serialize as "" rather than null.
 * Lists are get-only and marked for population, so deserialization fills the instance's own list.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ResourceRadar.Hardware;

/// <summary>
/// Value is nullable and IsFinite is a separate flag, so a present value and its finiteness are
/// recorded independently. RawValue keeps the text form beside it.
/// </summary>
internal sealed class HardwareTemperatureDiagnosticsSensor
{
    public bool HasValue { get; init; }

    public double? Value { get; init; }

    public bool IsFinite { get; init; }

    public string Name { get; init; } = string.Empty;

    public string SensorType { get; init; } = string.Empty;

    public string RawValue { get; init; } = string.Empty;

    public string Validation { get; init; } = string.Empty;
}

/// <summary>
/// CandidateCount and RejectedCandidateCount are plain integers set by the producer. Nothing here
/// ties them to the length of RejectedCandidates.
/// </summary>
internal sealed class HardwareTemperatureDiagnosticsSensorSelection
{
    public bool Selected { get; init; }

    public double? Value { get; init; }

    public bool IsCoarse { get; init; }

    public int CandidateCount { get; init; }

    public int RejectedCandidateCount { get; init; }

    public string Name { get; init; } = string.Empty;

    public string RawValue { get; init; } = string.Empty;

    public string Source { get; init; } = string.Empty;

    public string Confidence { get; init; } = string.Empty;

    public string Reason { get; init; } = string.Empty;

    public string Validation { get; init; } = string.Empty;

    public string ProviderKind { get; init; } = string.Empty;

    public string PhysicalDomain { get; init; } = string.Empty;

    public string RejectReason { get; init; } = string.Empty;

    /// <summary>
    /// With Populate, System.Text.Json adds items to the list created by the initializer. This is
    /// why the property needs no setter.
    /// </summary>
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public List<HardwareTemperatureDiagnosticsRejectedCandidate> RejectedCandidates { get; } = [];

    /// <summary>
    /// A single shared instance. Every holder of None also shares its RejectedCandidates list.
    /// </summary>
    public static HardwareTemperatureDiagnosticsSensorSelection None { get; } = new();
}

internal sealed class HardwareTemperatureDiagnosticsRejectedCandidate
{
    public string Name { get; init; } = string.Empty;

    public string PhysicalDomain { get; init; } = string.Empty;

    public string RejectReason { get; init; } = string.Empty;
}

/// <summary>
/// Cpu and Gpu start as fresh instances, so they are non-null unless an initializer sets them to
/// null.
/// </summary>
internal sealed class HardwareTemperatureDiagnosticsTemperatures
{
    public HardwareTemperatureDiagnosticsTemperatureState Cpu { get; init; } = new();

    public HardwareTemperatureDiagnosticsTemperatureState Gpu { get; init; } = new();
}

internal sealed class HardwareTemperatureDiagnosticsTemperatureState
{
    public bool Required { get; init; }

    public bool Available { get; init; }

    public double? ValueC { get; init; }

    public string RawValueC { get; init; } = string.Empty;

    public string Source { get; init; } = string.Empty;

    public string Confidence { get; init; } = string.Empty;

    public string UnavailableReason { get; init; } = string.Empty;

    public HardwareTemperatureDiagnosticsValidation Validation { get; init; } = new();

    /// <summary>
    /// Deserialization fills the existing list, as it does for RejectedCandidates.
    /// </summary>
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public List<GpuTemperatureProviderAttempt> ProviderAttempts { get; } = [];

    /// <summary>
    /// Unlike its sibling properties, this one has a public setter, so a state object's
    /// manual-selection details can be replaced after construction.
    /// </summary>
    public HardwareTemperatureDiagnosticsManualSelection ManualSelection { get; set; } = new();
}

/// <summary>
/// Reports how a manual sensor choice resolved: the key, the sensor, the value, the cache and any
/// GPU mismatch. Each is stored as a state string.
/// </summary>
internal sealed class HardwareTemperatureDiagnosticsManualSelection
{
    public string Mode { get; init; } = string.Empty;

    public string SelectedKeyState { get; init; } = string.Empty;

    public string SelectedSensorState { get; init; } = string.Empty;

    public string SelectedSensorValueState { get; init; } = string.Empty;

    public string SelectedSensorCacheState { get; init; } = string.Empty;

    public string ProviderKind { get; init; } = string.Empty;

    public string PhysicalDomain { get; init; } = string.Empty;

    public string Confidence { get; init; } = string.Empty;

    public string FailureReason { get; init; } = string.Empty;

    public string GpuMismatchState { get; init; } = string.Empty;
}

internal sealed class HardwareTemperatureDiagnosticsValidation
{
    public bool IsValid { get; init; }

    public string Outcome { get; init; } = string.Empty;

    public string Reason { get; init; } = string.Empty;
}

/// <summary>
/// Scope defaults to text naming the categories collected. The three credential flags default to
/// false unless set.
/// </summary>
internal sealed class HardwareTemperatureDiagnosticsRedaction
{
    public string Scope { get; init; } =
        "Hardware names, sensor names, sensor values, adapter IDs, and selection decisions only.";

    public bool CredentialFilesRead { get; init; }

    public bool TokensCollected { get; init; }

    public bool CredentialMaterialCollected { get; init; }
}

/// <summary>
/// Shared Empty is the default placeholder wherever an identity is unknown. IsKnown stays false on
/// it.
/// </summary>
internal sealed class HardwareTemperatureDiagnosticsGpuIdentity
{
    public static HardwareTemperatureDiagnosticsGpuIdentity Empty { get; } = new();

    public bool IsKnown { get; init; }

    public string AdapterKey { get; init; } = string.Empty;

    public string AdapterId { get; init; } = string.Empty;

    public string LegacyStableId { get; init; } = string.Empty;

    public string StableId { get; init; } = string.Empty;

    public string HardwareType { get; init; } = string.Empty;

    public bool IsIntegrated { get; init; }

    public bool IsDiscrete { get; init; }

    public string DisplayName { get; init; } = string.Empty;

    public string Vendor { get; init; } = string.Empty;

    public bool HasWindowsAdapterIdentity { get; init; }

    /// <summary>
    /// AdapterKey and HardwareType are converted with ToString. Null DisplayName and Vendor become
    /// empty, while the other strings are copied as given.
    /// </summary>
    public static HardwareTemperatureDiagnosticsGpuIdentity FromSelectedGpu(SelectedGpuIdentity identity)
    {
        return new HardwareTemperatureDiagnosticsGpuIdentity
        {
            IsKnown = identity.IsKnown,
            AdapterKey = identity.AdapterKey.ToString(),
            AdapterId = identity.AdapterId,
            LegacyStableId = identity.LegacyStableId,
            StableId = identity.StableId,
            HardwareType = identity.HardwareType.ToString(),
            IsIntegrated = identity.IsIntegrated,
            IsDiscrete = identity.IsDiscrete,
            DisplayName = identity.DisplayName ?? string.Empty,
            Vendor = identity.Vendor ?? string.Empty,
            HasWindowsAdapterIdentity = identity.HasWindowsAdapterIdentity,
        };
    }
}
