using ResourceRadar.Hardware;
using ResourceRadar.SettingsUi;
using ResourceRadar.Toolbar;
using Xunit;

namespace ResourceRadar.Tests.SettingsUi;

public sealed class SettingsShellTests
{
    [Fact]
    public void MetricListFollowsTheSavedOrderAndAppendsMissingMetrics()
    {
        // Names match ignoring case, unknown and repeated names are dropped, and the rest of the
        // nine metrics are appended, each once.
        var order = SettingsMetricCatalog.NormalizeMetricOrder(new[] { "network", "Cpu", "bogus", "NETWORK", "Codex" });

        Assert.Equal(ToolbarMetricKey.Network, order[0]);
        Assert.Equal(ToolbarMetricKey.Cpu, order[1]);
        Assert.Equal(ToolbarMetricKey.Codex, order[2]);
        Assert.Equal(9, order.Count);
        Assert.Equal(9, order.Distinct().Count());
    }

    [Fact]
    public void AiMetricsOfferNoLineAreaModeAndNamedDefaultModes()
    {
        Assert.False(SettingsMetricCatalog.SupportsLineAreaDisplayMode(ToolbarMetricKey.Claude));
        Assert.False(SettingsMetricCatalog.SupportsLineAreaDisplayMode(ToolbarMetricKey.Codex));
        Assert.True(SettingsMetricCatalog.SupportsLineAreaDisplayMode(ToolbarMetricKey.Disk));
        // Each metric names its own Default mode. AI metrics use two bars and network uses text.
        Assert.Equal("Two Bar", SettingsMetricCatalog.GetDefaultDisplayModeLabel(ToolbarMetricKey.Codex));
        Assert.Equal("Text", SettingsMetricCatalog.GetDefaultDisplayModeLabel(ToolbarMetricKey.Network));
        Assert.Equal("Bar", SettingsMetricCatalog.GetDefaultDisplayModeLabel(ToolbarMetricKey.GpuTemp));
    }

    [Fact]
    public void HidingEveryMetricLeavesNoVisibleMetric()
    {
        var settings = new AppSettings();
        Assert.True(SettingsMetricCatalog.HasAnyMetricVisible(settings));

        // All nine visibility flags are cleared.
        settings.ShowCpuBox = settings.ShowCpuTempBox = settings.ShowRamBox = settings.ShowGpuBox = false;
        settings.ShowGpuTempBox = settings.ShowDiskBox = settings.ShowNetworkBox = settings.ShowClaudeBox = false;
        settings.ShowCodexBox = false;
        Assert.False(SettingsMetricCatalog.HasAnyMetricVisible(settings));

        settings.ShowCodexBox = true;
        Assert.True(SettingsMetricCatalog.HasAnyMetricVisible(settings));
    }

    [Fact]
    public void DisplayModeCardPreviewPicksTheBoxKindAndPromptsForAMissingSource()
    {
        var colors = new MetricColorPaletteSettings();
        // A blank title falls back to the metric's default "DRV", and disk line-area plots two
        // series.
        var disk = ToolbarMetricBoxPreviewModel.Create(
            ToolbarMetricKey.Disk, true, MetricDisplayMode.LineArea, "  ", "", "", "", "", colors,
            ToolbarMetricBoxPreviewSourceState.NotApplicable);
        // Codex has no line-area mode, so it previews as two bars, and its source state is forced
        // to NotApplicable.
        var codex = ToolbarMetricBoxPreviewModel.Create(
            ToolbarMetricKey.Codex, true, MetricDisplayMode.LineArea, "", "", "", "", "", colors,
            ToolbarMetricBoxPreviewSourceState.Selected);
        var cpu = ToolbarMetricBoxPreviewModel.Create(
            ToolbarMetricKey.Cpu, true, MetricDisplayMode.Default, " Hot ", "", "", "", "", colors,
            ToolbarMetricBoxPreviewSourceState.Selected);

        Assert.Equal(ToolbarMetricBoxPreviewKind.LineArea, disk.PreviewKind);
        Assert.True(disk.UsesDualSeriesLineArea);
        Assert.True(disk.UsesSourcePrompt);
        Assert.Equal("DRV", disk.TitleText);
        Assert.Equal(ToolbarMetricBoxPreviewKind.AiTwoBar, codex.PreviewKind);
        Assert.Equal(ToolbarMetricBoxPreviewSourceState.NotApplicable, codex.SourceState);
        Assert.Equal(ToolbarMetricBoxPreviewKind.Bar, cpu.PreviewKind);
        Assert.Equal("Hot", cpu.TitleText);
    }

    [Fact]
    public void DetectedDevicePanelUsesTheHardwareReadingAndShowsDashesWithoutWmi()
    {
        // Display values are looked up ignoring case. CPU temperature shows the trimmed CPU name,
        // RAM without WMI shows "--", and Disk has no entry.
        var provider = new DetectedDeviceIdentityProvider(() => new HardwareReadSnapshot
        {
            CpuName = "  AMD Ryzen 7 7700X  ",
            SelectedGpu = new SelectedGpuIdentity { DisplayName = "NVIDIA GeForce RTX 4070" },
        });

        var snapshot = provider.CaptureSnapshot();

        Assert.True(snapshot.TryGetDisplayValue("cputemp", out var cpu));
        Assert.Equal("AMD Ryzen 7 7700X", cpu);
        Assert.True(snapshot.TryGetDisplayValue("Gpu", out var gpu));
        Assert.Equal("NVIDIA GeForce RTX 4070", gpu);
        Assert.True(snapshot.TryGetDisplayValue("Ram", out var ram));
        Assert.Equal("--", ram);
        Assert.False(snapshot.TryGetDisplayValue("Disk", out _));
    }

    [Fact]
    public void PlaceholderHardwareNamesAndAFailingReadCountAsUnknown()
    {
        // OEM placeholder names count as unknown, and a throwing reader yields the empty snapshot
        // instead of an exception.
        var placeholder = new DetectedDeviceIdentityProvider(() => new HardwareReadSnapshot
        {
            CpuName = "To Be Filled By O.E.M.",
        }).CaptureSnapshot();
        var failing = new DetectedDeviceIdentityProvider(() => throw new InvalidOperationException("reader down"))
            .CaptureSnapshot();

        Assert.Equal(string.Empty, placeholder.CpuDevice);
        Assert.Equal(DetectedDevicePresentationSnapshot.Empty, failing);
    }
}
