using ResourceRadar.Toolbar;
using Xunit;

namespace ResourceRadar.Tests.Toolbar;

public sealed class ToolbarLayoutTests
{
    [Fact]
    public void MetricRowOrderDropsUnknownAndRepeatedKeysAndAppendsTheMissingOnes()
    {
        // Keys match case-insensitively: "Bogus" is dropped, and "CODEX" is dropped as a repeat of
        // "codex".
        var order = ToolbarMetricCatalog.NormalizeMetricOrder(new[] { "codex", "Bogus", "Ram", "CODEX" });

        Assert.Equal(
            new[]
            {
                ToolbarMetricKey.Codex, ToolbarMetricKey.Ram, ToolbarMetricKey.Cpu, ToolbarMetricKey.CpuTemp,
                ToolbarMetricKey.Gpu, ToolbarMetricKey.GpuTemp, ToolbarMetricKey.Network, ToolbarMetricKey.Disk,
                ToolbarMetricKey.Claude,
            },
            order);
    }

    [Fact]
    public void AiUsageRowsAreMeasuredWithTheLongerRowWhateverItsDigits()
    {
        // The longer row sets the sample, with every digit replaced by 0.
        Assert.Equal("000%", AiUsageLayoutSizing.GetMeasureSample("7%", "100%"));
        Assert.Equal("00%", AiUsageLayoutSizing.GetMeasureSample("42%", "--"));
        Assert.Equal(
            AiUsageLayoutSizing.GetMeasureSample("12%", "3%"),
            AiUsageLayoutSizing.GetMeasureSample("98%", "5%"));
    }
}
