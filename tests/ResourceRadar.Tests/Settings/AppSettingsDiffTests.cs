using Xunit;

namespace ResourceRadar.Tests.Settings;

public sealed class AppSettingsDiffTests
{
    [Fact]
    public void ChangedSettingsReportTheirImpact()
    {
        // Both sides start from the same cloned defaults, so the diff reflects only the edits
        // below.
        var previous = new AppSettings().Clone();
        var current = previous.Clone();
        current.ShowGpuBox = true;
        current.MetricColors.MediumColorHex = "#123456";

        var diff = AppSettingsDiff.Create(previous, current);

        Assert.True(diff.HasChanged(AppSettingsFieldChanges.MetricVisibility | AppSettingsFieldChanges.MetricPalette));
        // One visibility flag reaches toolbar visibility, layout, rendering and hardware polling.
        // None of these is an app-level action.
        Assert.True(diff.Domains.Toolbar.Visibility);
        Assert.True(diff.Domains.Toolbar.Layout);
        Assert.True(diff.Domains.Toolbar.Rendering);
        Assert.True(diff.Domains.HardwareMonitor.PollingRequirements);
        Assert.False(diff.Domains.StartupRegistration);
        Assert.Equal(new AppSettingsChangedAppActions(false, false, false), AppSettingsChangedAppActions.FromDiff(diff));
    }

    [Fact]
    public void ElevationChangeNeedsStartupSyncOnlyWhenStartingWithWindows()
    {
        var previous = new AppSettings().Clone();
        var current = previous.Clone();
        current.StartElevatedForHardwareSensors = true;
        // Elevation alone needs no startup sync unless the app starts with Windows.
        Assert.False(AppSettingsDiff.Create(previous, current).Domains.StartupRegistration);

        previous.StartWithWindows = true;
        current.StartWithWindows = true;
        var diff = AppSettingsDiff.Create(previous, current);
        Assert.True(diff.Domains.StartupRegistration);
        Assert.True(AppSettingsChangedAppActions.FromDiff(diff).ApplyStartupRegistration);

        // Suppressing Codex auto-connect and disabling the Claude service each request a service
        // update.
        current.CodexAutoConnectSuppressed = true;
        current.ClaudeServiceEnabled = false;
        var services = AppSettingsChangedAppActions.FromDiff(AppSettingsDiff.Create(previous, current));
        Assert.True(services.UpdateClaudeServiceState && services.UpdateCodexServiceState);

        // A clone of the same settings must produce an empty diff.
        var unchanged = AppSettingsDiff.Create(current, current.Clone());
        Assert.False(unchanged.HasChanges);
        Assert.False(unchanged.Domains.Any);
    }
}
