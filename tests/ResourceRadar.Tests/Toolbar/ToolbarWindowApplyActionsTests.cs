using Xunit;

namespace ResourceRadar.Tests.Toolbar;

public sealed class ToolbarWindowApplyActionsTests
{
    [Fact]
    public void SettingsChangeReappliesOnlyTheToolbarPartsItTouches()
    {
        var previous = new AppSettings();
        var current = previous.Clone();
        current.SelectedNetworkAdapter = "Ethernet";
        current.MaxTemperatureScaleC = 95;

        var actions = ToolbarWindowApplyActions.FromDiff(AppSettingsDiff.Create(previous, current));

        // Changing the adapter and the temperature scale must trigger only these four actions.
        Assert.True(actions.SyncActiveSettings && actions.ApplyDisplayModes);
        Assert.True(actions.ApplyLineAreaScaleState && actions.UpdateTempBufferFloors);
        Assert.False(actions.ApplyMetricPalette || actions.ApplyPerMetricAppearance || actions.ApplyWindowTopmost);
        Assert.False(actions.ApplyMetricOrder || actions.ApplyMetricVisibility);
        Assert.False(actions.UpdateClaudeSignInState || actions.UpdateCodexSignInState);
        // An empty diff must not even resync the active settings.
        Assert.False(ToolbarWindowApplyActions.FromDiff(AppSettingsDiff.None).SyncActiveSettings);
    }
}
