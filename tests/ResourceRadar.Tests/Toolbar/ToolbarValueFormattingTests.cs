using ResourceRadar.Toolbar;
using Xunit;

namespace ResourceRadar.Tests.Toolbar;

public sealed class ToolbarValueFormattingTests
{
    [Fact]
    public void NetworkSpeedIsScaledToTheLargestUnitBelowOneThousand()
    {
        // Input is in Mb/s: 1500 becomes 1.5 Gb/s and 0.25 becomes 250.0 Kb/s.
        Assert.Equal(new ScaledValue("1.5", "Gb/s"), ToolbarValueFormatting.FormatNetworkSpeed(1500f));
        Assert.Equal(new ScaledValue("250.0", "Kb/s"), ToolbarValueFormatting.FormatNetworkSpeed(0.25f));
        // An unavailable drive shows "--" with no unit, whatever its value.
        Assert.Equal(new ScaledValue("--", string.Empty), ToolbarValueFormatting.FormatDriveSpeed(10f, isAvailable: false));
    }

    [Fact]
    public void UsagePercentShowsRemainingWhenAskedAndClampsOutOfRangeValues()
    {
        // 130 clamps to 100 used, so the remaining text is 0%.
        var remaining = ToolbarValueFormatting.FormatUsagePercent(130, showRemaining: true);
        Assert.Equal(100f, remaining.UsedPercent);
        Assert.Equal("0%", remaining.Text);

        Assert.Equal("37%", ToolbarValueFormatting.FormatUsagePercent(37.2, showRemaining: false).Text);
        Assert.Equal("--", ToolbarValueFormatting.FormatUsagePercent(double.NaN, showRemaining: false).Text);
    }

    [Fact]
    public void TemperatureFollowsTheUnitSettingAndTheBarSpansZeroToTheScaleMaximum()
    {
        Assert.Equal("50°C", ToolbarValueFormatting.FormatTemperatureText(49.6f, useFahrenheit: false, 100f));
        // Input is Celsius: 50 °C is shown as 122 °F.
        Assert.Equal("122°F", ToolbarValueFormatting.FormatTemperatureText(50f, useFahrenheit: true, 100f));
        Assert.Equal(0.5f, ToolbarValueFormatting.NormalizeTemperatureForBar(50f, useFahrenheit: false, 100f), 3);
        // The bar works in Celsius whatever the unit setting, so 50 / 100 gives 0.5 in both cases.
        Assert.Equal(0.5f, ToolbarValueFormatting.NormalizeTemperatureForBar(50f, useFahrenheit: true, 100f), 3);
        Assert.Equal(1f, ToolbarValueFormatting.NormalizeTemperatureForBar(150f, useFahrenheit: false, 100f));
        Assert.Equal(100f, ToolbarValueFormatting.ClampTemperatureC(130f, 100f));
    }
}
