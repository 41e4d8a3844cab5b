using ResourceRadar.Toolbar;
using Xunit;

namespace ResourceRadar.Tests.Toolbar;

public sealed class ToolbarValueFormattingTests
{
    [Fact]
    public void NetworkSpeedIsScaledToTheLargestUnitBelowOneThousand()
    {
        Assert.Equal(new ScaledValue("1.5", "Gb/s"), ToolbarValueFormatting.FormatNetworkSpeed(1500f));
        Assert.Equal(new ScaledValue("250.0", "Kb/s"), ToolbarValueFormatting.FormatNetworkSpeed(0.25f));
        Assert.Equal(new ScaledValue("--", string.Empty), ToolbarValueFormatting.FormatDriveSpeed(10f, isAvailable: false));
    }

    [Fact]
    public void UsagePercentShowsRemainingWhenAskedAndClampsOutOfRangeValues()
    {
        var remaining = ToolbarValueFormatting.FormatUsagePercent(130, showRemaining: true);
        Assert.Equal(100f, remaining.UsedPercent);
        Assert.Equal("0%", remaining.Text);

        Assert.Equal("37%", ToolbarValueFormatting.FormatUsagePercent(37.2, showRemaining: false).Text);
        Assert.Equal("--", ToolbarValueFormatting.FormatUsagePercent(double.NaN, showRemaining: false).Text);
    }
}
