/*
 * Translates between ToolbarMetricKey values and their settings-key strings, menu labels and the
 * per-metric Show...Box flags on AppSettings. Saved order strings are normalized by AppSettings
 * and then parsed with TryParse. ToAppSettingsKey produces the strings TryParse accepts, so keys
 * round-trip only while both switches list the same names. Every member switches over the same
 * nine metrics, so a new metric needs a case in each of them.
 */
using System.Collections.Generic;
using System.Linq;

namespace ResourceRadar.Toolbar;

internal static class ToolbarMetricCatalog
{
    /// <summary>
    /// The order comes from AppSettings.NormalizeMetricBoxOrder. Any string TryParse rejects is
    /// dropped, so the result can be shorter than the normalized list.
    /// </summary>
    public static IReadOnlyList<ToolbarMetricKey> NormalizeMetricOrder(IEnumerable<string> desiredOrder)
    {
        var normalizedOrder = AppSettings.NormalizeMetricBoxOrder(desiredOrder);
        var metricOrder = new List<ToolbarMetricKey>(normalizedOrder.Count);
        foreach (var rawKey in normalizedOrder)
        {
            if (TryParse(rawKey, out var metricKey))
            {
                metricOrder.Add(metricKey);
            }
        }

        return metricOrder;
    }

    public static bool TryParse(string rawKey, out ToolbarMetricKey metricKey)
    {
        var normalizedKey = AppSettings.NormalizeMetricKey(rawKey);
        // Matching is exact and case-sensitive on the normalized string, so other spellings are
        // accepted only if NormalizeMetricKey turns them into these names.
        switch (normalizedKey)
        {
            case "Cpu":
                metricKey = ToolbarMetricKey.Cpu;
                return true;
            case "CpuTemp":
                metricKey = ToolbarMetricKey.CpuTemp;
                return true;
            case "Ram":
                metricKey = ToolbarMetricKey.Ram;
                return true;
            case "Gpu":
                metricKey = ToolbarMetricKey.Gpu;
                return true;
            case "GpuTemp":
                metricKey = ToolbarMetricKey.GpuTemp;
                return true;
            case "Network":
                metricKey = ToolbarMetricKey.Network;
                return true;
            case "Disk":
                metricKey = ToolbarMetricKey.Disk;
                return true;
            case "Claude":
                metricKey = ToolbarMetricKey.Claude;
                return true;
            case "Codex":
                metricKey = ToolbarMetricKey.Codex;
                return true;
            // On failure metricKey is still set to Cpu because out parameters must be assigned, so
            // callers must check the return value rather than the key.
            default:
                metricKey = ToolbarMetricKey.Cpu;
                return false;
        }
    }

    public static string ToAppSettingsKey(ToolbarMetricKey metricKey)
    {
        // Unknown enum values fall back to "Cpu", the same key TryParse assigns on failure.
        return metricKey switch
        {
            ToolbarMetricKey.Cpu => "Cpu",
            ToolbarMetricKey.CpuTemp => "CpuTemp",
            ToolbarMetricKey.Ram => "Ram",
            ToolbarMetricKey.Gpu => "Gpu",
            ToolbarMetricKey.GpuTemp => "GpuTemp",
            ToolbarMetricKey.Network => "Network",
            ToolbarMetricKey.Disk => "Disk",
            ToolbarMetricKey.Claude => "Claude",
            ToolbarMetricKey.Codex => "Codex",
            _ => "Cpu"
        };
    }

    public static string GetMenuLabel(ToolbarMetricKey metricKey)
    {
        // Values outside the listed cases fall back to the enum's ToString() name.
        return metricKey switch
        {
            ToolbarMetricKey.Cpu => "CPU",
            ToolbarMetricKey.Ram => "RAM",
            ToolbarMetricKey.Gpu => "GPU",
            ToolbarMetricKey.Network => "NET",
            ToolbarMetricKey.Disk => "DRV",
            ToolbarMetricKey.CpuTemp => "CPU Temp",
            ToolbarMetricKey.GpuTemp => "GPU Temp",
            ToolbarMetricKey.Claude => "Claude (CLD)",
            ToolbarMetricKey.Codex => "Codex (CDX)",
            _ => metricKey.ToString()
        };
    }

    public static bool IsVisible(AppSettings settings, ToolbarMetricKey metricKey)
    {
        ArgumentNullException.ThrowIfNull(settings);

        // Enum values outside the nine listed cases read as hidden.
        return metricKey switch
        {
            ToolbarMetricKey.Cpu => settings.ShowCpuBox,
            ToolbarMetricKey.CpuTemp => settings.ShowCpuTempBox,
            ToolbarMetricKey.Ram => settings.ShowRamBox,
            ToolbarMetricKey.Gpu => settings.ShowGpuBox,
            ToolbarMetricKey.GpuTemp => settings.ShowGpuTempBox,
            ToolbarMetricKey.Network => settings.ShowNetworkBox,
            ToolbarMetricKey.Disk => settings.ShowDiskBox,
            ToolbarMetricKey.Claude => settings.ShowClaudeBox,
            ToolbarMetricKey.Codex => settings.ShowCodexBox,
            _ => false
        };
    }

    public static void SetVisible(AppSettings settings, ToolbarMetricKey metricKey, bool visible)
    {
        ArgumentNullException.ThrowIfNull(settings);

        // Enum values outside the listed cases match nothing and leave settings unchanged.
        switch (metricKey)
        {
            case ToolbarMetricKey.Cpu:
                settings.ShowCpuBox = visible;
                break;
            case ToolbarMetricKey.CpuTemp:
                settings.ShowCpuTempBox = visible;
                break;
            case ToolbarMetricKey.Ram:
                settings.ShowRamBox = visible;
                break;
            case ToolbarMetricKey.Gpu:
                settings.ShowGpuBox = visible;
                break;
            case ToolbarMetricKey.GpuTemp:
                settings.ShowGpuTempBox = visible;
                break;
            case ToolbarMetricKey.Network:
                settings.ShowNetworkBox = visible;
                break;
            case ToolbarMetricKey.Disk:
                settings.ShowDiskBox = visible;
                break;
            case ToolbarMetricKey.Claude:
                settings.ShowClaudeBox = visible;
                break;
            case ToolbarMetricKey.Codex:
                settings.ShowCodexBox = visible;
                break;
        }
    }

    public static int CountVisibleMetricBoxes(
        AppSettings settings,
        bool gpuAvailable)
    {
        ArgumentNullException.ThrowIfNull(settings);

        // Adds one for each of the nine flags that is true, giving a result from 0 to 9.
        var visibleCount = 0;
        if (settings.ShowCpuBox) visibleCount++;
        if (settings.ShowGpuBox) visibleCount++;
        if (settings.ShowRamBox) visibleCount++;
        if (settings.ShowGpuTempBox) visibleCount++;
        if (settings.ShowNetworkBox) visibleCount++;
        if (settings.ShowDiskBox) visibleCount++;
        if (settings.ShowCpuTempBox) visibleCount++;
        if (settings.ShowClaudeBox) visibleCount++;
        if (settings.ShowCodexBox) visibleCount++;

        return visibleCount;
    }
}
