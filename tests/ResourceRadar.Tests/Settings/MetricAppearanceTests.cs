using Xunit;

namespace ResourceRadar.Tests.Settings;

public sealed class MetricAppearanceTests
{
    [Fact]
    public void HexColorEnteredInTheEditorIsNormalisedOrRefused()
    {
        // Surrounding spaces are trimmed, the '#' is optional and digits are upper-cased.
        Assert.True(MetricColorPaletteSettings.TryNormalizeHexColor(" #12ab3c ", out var normalized));
        Assert.Equal("#12AB3C", normalized);
        Assert.True(MetricColorPaletteSettings.TryNormalizeHexColor("00ff64", out normalized));
        Assert.Equal("#00FF64", normalized);

        // Non-hex digits, 3-digit shorthand, 7 digits, empty and null are all refused, and the
        // output is left empty.
        foreach (var bad in new[] { "#12AB3G", "#FFF", "#12AB3C0", "", null })
        {
            Assert.False(MetricColorPaletteSettings.TryNormalizeHexColor(bad, out normalized));
            Assert.Equal(string.Empty, normalized);
        }

        Assert.Equal("#505050", MetricColorPaletteSettings.NormalizeHexColor("red", "#505050"));
    }

    [Fact]
    public void SettingsCloneReplacesBadStoredColorsWithEachMetricsDefaults()
    {
        var settings = new AppSettings();
        // Cloning repairs stored values. A bad palette color falls back to that slot's default,
        // #FF3C3C for High.
        settings.MetricColors.HighColorHex = "not a color";
        settings.MetricAppearance.Claude = new MetricAppearanceEntry
        {
            TitleName = "  Claude Code ",
            TitleBackgroundColorHex = "#XYZXYZ",
            LineAreaColorHex = "#abcdef",
            LowColorHex = "#12",
            HighColorHex = "#ff0000",
        };
        // A null appearance entry is replaced with that metric's defaults.
        settings.MetricAppearance.Network = null!;

        var clone = settings.Clone();

        Assert.Equal("#FF3C3C", clone.MetricColors.HighColorHex);
        var claude = clone.MetricAppearance.Claude;
        // The title is trimmed and cut to three characters: "Claude Code" becomes "Cla".
        Assert.Equal("Cla", claude.TitleName);
        Assert.Equal("#D97757", claude.TitleBackgroundColorHex);
        Assert.Equal("#000000", claude.TitleFontColorHex);
        Assert.Equal("#ABCDEF", claude.LineAreaColorHex);
        // A bad optional override becomes empty, which means it inherits from the shared palette.
        Assert.Equal(string.Empty, claude.LowColorHex);
        Assert.Equal(string.Empty, claude.SecondaryLineAreaColorHex);
        Assert.Equal("#FF3C3C", clone.MetricAppearance.Network.SecondaryLineAreaColorHex);
        Assert.Equal("#00FF64", clone.MetricAppearance.Disk.SecondaryLineAreaColorHex);

        // The entry's own High color wins, and the empty Low falls back to the shared palette's
        // #00FF64.
        var palette = claude.ResolveMetricColorPalette(clone.MetricColors);
        Assert.Equal("#FF0000", palette.HighColorHex);
        Assert.Equal("#00FF64", palette.LowColorHex);
        Assert.Equal("#505050", palette.UnavailableColorHex);
    }
}
