using System.IO;
using System.Text.Json;
using ResourceRadar.Hardware;
using ResourceRadar.Toolbar;
using Xunit;

namespace ResourceRadar.Tests.Settings;

public sealed class SettingsServiceTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own folder, so tests never share a settings file.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "rr-settings-" + Guid.NewGuid().ToString("N"));

    private string SettingsPath => Path.Combine(_folder, "settings.json");

    public void Dispose()
    {
        if (Directory.Exists(_folder))
        {
            Directory.Delete(_folder, recursive: true);
        }
    }

    [Fact]
    public void SavedSettingsLoadBackWithAppearanceAndPalette()
    {
        var service = new SettingsService(SettingsPath);
        var settings = service.Current.Clone();
        settings.ShowGpuBox = true;
        settings.MetricColors.LowColorHex = "#0a0b0c";
        settings.MetricAppearance.Cpu.TitleName = "PRC";
        settings.MetricAppearance.Cpu.LineAreaColorHex = "#112233";
        AppSettingsChangedEventArgs? changed = null;
        service.SettingsChanged += (_, e) => changed = e;

        // A successful update both writes the file and raises SettingsChanged.
        Assert.True(service.TryUpdate(settings));

        var reloaded = new SettingsService(SettingsPath).Current;
        Assert.True(reloaded.ShowGpuBox);
        Assert.Equal("#0A0B0C", reloaded.MetricColors.LowColorHex);
        Assert.Equal("PRC", reloaded.MetricAppearance.Cpu.TitleName);
        Assert.Equal("#112233", reloaded.MetricAppearance.Cpu.LineAreaColorHex);
        Assert.NotNull(changed);
        Assert.True(changed!.Diff.HasChanged(AppSettingsFieldChanges.MetricPalette | AppSettingsFieldChanges.MetricAppearance));
        // The in-memory settings must equal what reloads from disk, including normalized hex case.
        Assert.False(AppSettingsDiff.Create(reloaded, service.Current).HasChanges);
    }

    [Fact]
    public void DamagedSettingsFileLoadsDefaultsAndIsReplacedOnTheNextSave()
    {
        Directory.CreateDirectory(_folder);
        // Truncated JSON that cannot be parsed.
        File.WriteAllText(SettingsPath, "{ \"ShowCpuBox\": fal");

        var service = new SettingsService(SettingsPath);
        // A damaged file loads exactly the normalized defaults.
        Assert.False(AppSettingsDiff.Create(new AppSettings().Clone(), service.Current).HasChanges);

        var settings = service.Current.Clone();
        settings.AlwaysOnTop = false;
        Assert.True(service.TryUpdate(settings));
        Assert.False(new SettingsService(SettingsPath).Current.AlwaysOnTop);
        // Replacing the damaged file must not leave a ".bak" copy beside it.
        Assert.False(File.Exists(SettingsPath + ".bak"));
    }

    [Fact]
    public void OlderSettingsFileIsMigratedWhenLoaded()
    {
        Directory.CreateDirectory(_folder);
        // Older fields are migrated on load. Policy 2 becomes Pinned, the GPU id is trimmed into
        // the legacy property, and a disabled Claude service becomes suppressed auto-connect.
        // "Auto" becomes an empty adapter, display-mode keys match any case, Claude's unsupported
        // line-area mode resets to Default, and 500 °C is clamped to 150.
        File.WriteAllText(SettingsPath, """
            { "PreferredGpuPolicy": 2, "PreferredGpuStableId": " gpu-1 ", "ClaudeServiceEnabled": false,
              "SelectedNetworkAdapter": "Auto", "MetricDisplayModes": { "claude": 1, "cpu": 1 }, "MaxTemperatureScaleC": 500 }
            """);

        var loaded = new SettingsService(SettingsPath).Current;

        Assert.Equal(PreferredGpuPolicy.Pinned, loaded.PreferredGpuPolicy);
        Assert.Equal("gpu-1", loaded.LegacyPreferredGpuStableId);
        Assert.True(loaded.ClaudeAutoConnectSuppressed);
        Assert.Equal(string.Empty, loaded.SelectedNetworkAdapter);
        Assert.Equal(MetricDisplayMode.LineArea, loaded.GetDisplayMode("Cpu"));
        Assert.Equal(MetricDisplayMode.Default, loaded.GetDisplayMode("Claude"));
        Assert.Equal(150, loaded.MaxTemperatureScaleC);
    }

    [Fact]
    public void ExportedSettingsImportIntoAnotherInstallAndResetRestoresDefaults()
    {
        var source = new SettingsService(SettingsPath);
        var changedSettings = source.Current.Clone();
        changedSettings.StartWithWindows = true;
        changedSettings.MetricAppearance.Disk.SecondaryLineAreaColorHex = "#445566";
        Assert.True(source.TryUpdate(changedSettings));
        string exported = JsonSerializer.Serialize(source.Current);

        // The target folder does not exist yet, so saving must create it.
        var target = new SettingsService(Path.Combine(_folder, "other", "settings.json"));
        AppSettingsDiff? importDiff = null;
        target.SettingsChanged += (_, e) => importDiff = e.Diff;
        Assert.True(target.TryUpdate(JsonSerializer.Deserialize<AppSettings>(exported)!));
        Assert.True(target.Current.StartWithWindows);
        Assert.Equal("#445566", target.Current.MetricAppearance.Disk.SecondaryLineAreaColorHex);
        // Importing turns StartWithWindows on, so the diff asks for startup registration.
        Assert.True(importDiff!.Domains.StartupRegistration);

        AppSettingsDiff? resetDiff = null;
        source.SettingsChanged += (_, e) => resetDiff = e.Diff;
        // Reset writes the defaults to disk as well as to memory.
        Assert.True(source.TryResetToDefaults());
        Assert.False(source.Current.StartWithWindows);
        Assert.False(new SettingsService(SettingsPath).Current.StartWithWindows);
        Assert.True(resetDiff!.HasChanged(AppSettingsFieldChanges.StartWithWindows));
    }

    [Fact]
    public void SaveFailureIsReportedAndKeepsTheCurrentSettings()
    {
        // A directory at the settings path makes the write fail.
        Directory.CreateDirectory(SettingsPath);
        var service = new SettingsService(SettingsPath);
        SettingsSaveFailedEventArgs? failure = null;
        service.SaveFailed += (_, e) => failure = e;
        var settings = service.Current.Clone();
        settings.ShowRamBox = false;

        Assert.False(service.TryUpdate(settings));
        // After a failed save the previous value, true by default, stays current.
        Assert.True(service.Current.ShowRamBox);
        Assert.Equal("IoError", failure!.Reason);
    }
}
