/*
 * Records which GPU the LHM side chose, which the Windows side chose, and which one took effect,
 * along with the source of that decision and two detection flags.
 */
using System.Text.Json.Serialization;

namespace ResourceRadar.Hardware;

internal sealed class HardwareTemperatureDiagnosticsSelection
{
    /// <summary>
    /// Each identity defaults to the shared Empty instance instead of null. That instance is
    /// init-only, so sharing it cannot leak changes.
    /// </summary>
    public HardwareTemperatureDiagnosticsGpuIdentity LhmSelectedGpuIdentity { get; init; }
        = HardwareTemperatureDiagnosticsGpuIdentity.Empty;

    public HardwareTemperatureDiagnosticsGpuIdentity WindowsSelectedGpuIdentity { get; init; }
        = HardwareTemperatureDiagnosticsGpuIdentity.Empty;

    public HardwareTemperatureDiagnosticsGpuIdentity EffectiveSelectedGpuIdentity { get; init; }
        = HardwareTemperatureDiagnosticsGpuIdentity.Empty;

    public string EffectiveSelectionSource { get; init; } = string.Empty;

    public bool NoLhmGpuFound { get; init; }

    public bool WindowsGpuDetected { get; init; }
}
