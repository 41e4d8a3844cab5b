/*
 * Holds the user's GPU and temperature-sensor choices as an immutable record. Normalize returns a
 * cleaned copy: GPU ids are trimmed, and each CPU or GPU temperature choice becomes either Manual
 * with a non-blank trimmed key or Auto with an empty key. PreferredGpuStableId is a second name
 * for PreferredGpuAdapterId and stores no value of its own.
 */
using System;

namespace ResourceRadar.Hardware;

public sealed record HardwareSensorPreferences
{
    public PreferredGpuPolicy PreferredGpuPolicy { get; init; }

    public string PreferredGpuAdapterId { get; init; } = string.Empty;

    public string LegacyPreferredGpuStableId { get; init; } = string.Empty;

    /// <summary>
    /// Reads and writes PreferredGpuAdapterId, with null stored as empty. If an initializer sets
    /// both names, the one assigned last wins.
    /// </summary>
    public string PreferredGpuStableId
    {
        get => PreferredGpuAdapterId;
        init => PreferredGpuAdapterId = value ?? string.Empty;
    }

    public HardwareTemperatureSensorSelectionMode CpuTemperatureSensorSelectionMode { get; init; }

    public string CpuTemperatureManualSensorKey { get; init; } = string.Empty;

    public HardwareTemperatureSensorSelectionMode GpuTemperatureSensorSelectionMode { get; init; }

    public string GpuTemperatureManualSensorKey { get; init; } = string.Empty;

    /// <summary>
    /// Builds a new record with `with` and leaves this instance unchanged. Null GPU ids become
    /// empty strings before trimming.
    /// </summary>
    public HardwareSensorPreferences Normalize()
    {
        var normalizedCpu = NormalizeTemperatureSensorSelection(
            CpuTemperatureSensorSelectionMode,
            CpuTemperatureManualSensorKey);
        var normalizedGpu = NormalizeTemperatureSensorSelection(
            GpuTemperatureSensorSelectionMode,
            GpuTemperatureManualSensorKey);

        return this with
        {
            PreferredGpuAdapterId = (PreferredGpuAdapterId ?? string.Empty).Trim(),
            LegacyPreferredGpuStableId = (LegacyPreferredGpuStableId ?? string.Empty).Trim(),
            CpuTemperatureSensorSelectionMode = normalizedCpu.Mode,
            CpuTemperatureManualSensorKey = normalizedCpu.ManualSensorKey,
            GpuTemperatureSensorSelectionMode = normalizedGpu.Mode,
            GpuTemperatureManualSensorKey = normalizedGpu.ManualSensorKey,
        };
    }

    /// <summary>
    /// An undefined mode, such as a cast of 99, falls back to Auto. For example, Manual with "
    /// cpu0 " gives (Manual, "cpu0"), while Manual with "   " gives (Auto, ""). Auto with "cpu0"
    /// also gives (Auto, ""), so a key is kept only in Manual mode.
    /// </summary>
    private static TemperatureSensorPreference NormalizeTemperatureSensorSelection(
        HardwareTemperatureSensorSelectionMode mode,
        string manualSensorKey)
    {
        var normalizedMode = Enum.IsDefined(typeof(HardwareTemperatureSensorSelectionMode), mode)
            ? mode
            : HardwareTemperatureSensorSelectionMode.Auto;
        var normalizedKey = string.IsNullOrWhiteSpace(manualSensorKey)
            ? string.Empty
            : manualSensorKey.Trim();
        return normalizedMode == HardwareTemperatureSensorSelectionMode.Manual && normalizedKey.Length > 0
            ? new TemperatureSensorPreference(HardwareTemperatureSensorSelectionMode.Manual, normalizedKey)
            : new TemperatureSensorPreference(HardwareTemperatureSensorSelectionMode.Auto, string.Empty);
    }

    /// <summary>
    /// Carries a mode and key pair out of NormalizeTemperatureSensorSelection so that Normalize can
    /// apply both in one `with` expression.
    /// </summary>
    private readonly record struct TemperatureSensorPreference(
        HardwareTemperatureSensorSelectionMode Mode,
        string ManualSensorKey);

    /// <summary>
    /// A single shared instance with default values. Because every property is init-only, callers
    /// derive changed copies with `with` instead of mutating it.
    /// </summary>
    public static HardwareSensorPreferences Default { get; } = new();
}
