/*
 * Maps toolbar metric keys to settings-page names, default-mode labels and capability flags, and
 * hands order normalization and fallback names to ToolbarMetricCatalog. SettingsOptionItem pairs a
 * stored value with the text a list shows through ToString.
 */
using System;
using System.Collections.Generic;
using ResourceRadar.Toolbar;

namespace ResourceRadar.SettingsUi;

internal static class SettingsMetricCatalog
{
    public static IReadOnlyList<ToolbarMetricKey> NormalizeMetricOrder(
        IEnumerable<string> configuredOrder)
    {
        return ToolbarMetricCatalog.NormalizeMetricOrder(configuredOrder);
    }

    public static string GetDisplayName(ToolbarMetricKey metricKey)
    {
        // A key with no case here falls back to its app-settings key string, so it still gets a
        // label.
        return metricKey switch
        {
            ToolbarMetricKey.Cpu => "CPU",
            ToolbarMetricKey.CpuTemp => "CPU Temp",
            ToolbarMetricKey.Ram => "RAM",
            ToolbarMetricKey.Gpu => "GPU",
            ToolbarMetricKey.GpuTemp => "GPU Temp",
            ToolbarMetricKey.Disk => "Drive",
            ToolbarMetricKey.Network => "Network",
            ToolbarMetricKey.Claude => "Claude",
            ToolbarMetricKey.Codex => "Codex",
            _ => ToolbarMetricCatalog.ToAppSettingsKey(metricKey)
        };
    }

    public static string GetDefaultDisplayModeLabel(ToolbarMetricKey metricKey)
    {
        return metricKey switch
        {
            ToolbarMetricKey.Disk => "Text",
            ToolbarMetricKey.Network => "Text",
            ToolbarMetricKey.Claude => "Two Bar",
            ToolbarMetricKey.Codex => "Two Bar",
            _ => "Bar"
        };
    }

    public static bool SupportsLineAreaDisplayMode(ToolbarMetricKey metricKey)
    {
        // Claude and Codex are the only excluded keys; every other key, including any not named
        // elsewhere in this class, reports true.
        return metricKey is not (ToolbarMetricKey.Claude or ToolbarMetricKey.Codex);
    }

    public static bool HasAnyMetricVisible(AppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        // This is true as soon as any of the nine Show flags is set, and false only when all of
        // them are off.
        return settings.ShowCpuBox
            || settings.ShowCpuTempBox
            || settings.ShowRamBox
            || settings.ShowGpuBox
            || settings.ShowGpuTempBox
            || settings.ShowDiskBox
            || settings.ShowNetworkBox
            || settings.ShowClaudeBox
            || settings.ShowCodexBox;
    }
}

internal sealed class SettingsOptionItem
{
    public SettingsOptionItem(string value, string display)
    {
        Value = value;
        Display = display;
    }

    public string Value { get; }

    public string Display { get; }

    /// <summary>
    /// Returning Display lets controls that render items through ToString show the friendly text,
    /// while Value keeps the underlying option.
    /// </summary>
    public override string ToString()
    {
        return Display;
    }
}
