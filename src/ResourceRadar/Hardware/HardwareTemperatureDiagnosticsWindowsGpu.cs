/*
 * Describes the Windows-side GPU view for diagnostics: performance counter availability, visible
 * adapter keys, usage and memory figures, DXGI enumeration results and how adapter keys mapped to
 * GPU identities. Scalar properties have setters, so the capture code can fill this object step by
 * step after construction. The lists are get-only and populated in place on deserialization.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ResourceRadar.Hardware;

internal sealed class HardwareTemperatureDiagnosticsWindowsGpu
{
    public bool CountersAvailable { get; set; }

    /// <summary>
    /// Left null unless a counter refresh threw.
    /// </summary>
    public HardwareTemperatureDiagnosticsException CounterRefreshException { get; set; }

    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public List<HardwareTemperatureDiagnosticsGpuAdapterKey> VisibleAdapterKeys { get; } = [];

    public bool HasSelectedAdapter { get; set; }

    public double UsagePercent { get; set; }

    /// <summary>
    /// Memory sizes are stored as doubles in bytes, alongside usage as a percentage.
    /// </summary>
    public double DedicatedUsageBytes { get; set; }

    public double DedicatedBudgetBytes { get; set; }

    public HardwareTemperatureDiagnosticsCounterCategories CounterCategories { get; init; } = new();

    public HardwareTemperatureDiagnosticsDxgi Dxgi { get; init; } = new();

    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public List<HardwareTemperatureDiagnosticsWindowsGpuAdapterMapping> MappedAdapters { get; } = [];

    /// <summary>
    /// Both identities start as the shared Empty placeholder, and the capture code replaces them
    /// when it resolves an adapter.
    /// </summary>
    public HardwareTemperatureDiagnosticsGpuIdentity KeyOnlyFallbackIdentity { get; set; }
        = HardwareTemperatureDiagnosticsGpuIdentity.Empty;

    public HardwareTemperatureDiagnosticsGpuIdentity SelectedGpuIdentity { get; set; }
        = HardwareTemperatureDiagnosticsGpuIdentity.Empty;
}

internal sealed class HardwareTemperatureDiagnosticsCounterCategories
{
    public HardwareTemperatureDiagnosticsCounterCategory GpuEngine { get; init; } = new();

    public HardwareTemperatureDiagnosticsCounterCategory GpuAdapterMemory { get; init; } = new();
}

internal sealed class HardwareTemperatureDiagnosticsCounterCategory
{
    public string Name { get; init; } = string.Empty;

    public bool Exists { get; init; }

    public HardwareTemperatureDiagnosticsException Exception { get; init; }
}

/// <summary>
/// Attempted and Succeeded are separate flags, so an enumeration that ran but failed can be
/// recorded together with its Exception.
/// </summary>
internal sealed class HardwareTemperatureDiagnosticsDxgi
{
    public bool Attempted { get; set; }

    public bool Succeeded { get; set; }

    public HardwareTemperatureDiagnosticsException Exception { get; set; }

    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public List<HardwareTemperatureDiagnosticsDxgiAdapter> Adapters { get; } = [];
}

internal sealed class HardwareTemperatureDiagnosticsDxgiAdapter
{
    public HardwareTemperatureDiagnosticsGpuAdapterKey AdapterKey { get; init; } = new();

    public string VendorId { get; init; } = string.Empty;

    public string DeviceId { get; init; } = string.Empty;

    public string SubSysId { get; init; } = string.Empty;

    public string Revision { get; init; } = string.Empty;

    public string Description { get; init; } = string.Empty;

    public string HardwareType { get; init; } = string.Empty;

    public bool IsIntegrated { get; init; }

    public bool IsDiscrete { get; init; }

    public bool IsSoftware { get; init; }

    public string Vendor { get; init; } = string.Empty;
}

/// <summary>
/// Links a Task Manager adapter key to the GPU identity resolved for it and flags software
/// adapters.
/// </summary>
internal sealed class HardwareTemperatureDiagnosticsWindowsGpuAdapterMapping
{
    public HardwareTemperatureDiagnosticsGpuAdapterKey TaskManagerAdapterKey { get; init; } = new();

    public HardwareTemperatureDiagnosticsGpuIdentity Identity { get; init; }
        = HardwareTemperatureDiagnosticsGpuIdentity.Empty;

    public bool IsSoftware { get; init; }
}

/// <summary>
/// Holds the adapter key text, its physical index and the two halves of the adapter LUID as hex
/// strings.
/// </summary>
internal sealed class HardwareTemperatureDiagnosticsGpuAdapterKey
{
    public string Value { get; init; } = string.Empty;

    public int PhysicalIndex { get; init; }

    public string LuidLowHex { get; init; } = string.Empty;

    public string LuidHighHex { get; init; } = string.Empty;
}
