using System.IO;
using ResourceRadar.Hardware;
using ResourceRadar.SettingsUi;
using Xunit;

namespace ResourceRadar.Tests.SettingsUi;

public sealed class SourceAndSensorOptionsTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("rr-settingsui-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public void SourceListsFallBackWithoutWindowsCountersAndKeepTheSavedChoice()
    {
        // With no counters available, each list holds only a placeholder entry.
        Assert.Equal(new[] { "No disk sources available" }, Displays(SettingsSourceOptionsProvider.BuildDiskOptions()));
        Assert.Equal(new[] { "No network adapters available" }, Displays(SettingsSourceOptionsProvider.BuildNetworkOptions()));

        // The saved GPU id is trimmed and kept as a missing entry so the choice is not lost.
        var gpu = SettingsSourceOptionsProvider.BuildGpuOptions(" pci-10de-2786 ");

        Assert.Equal(new[] { "Choose...", "Previously selected GPU (missing)" }, Displays(gpu));
        Assert.Equal("pci-10de-2786", gpu[1].Value);
    }

    [Fact]
    public void DiskAndNetworkListsAreCleanedSortedAndShortened()
    {
        // "_Total", blanks and duplicates that only differ by padding are dropped. Values keep the
        // instance index, and displays drop it.
        var disks = SettingsSourceOptionsProvider.BuildDiskOptionsFromInstances(
            new[] { "_Total", "1 D:", "0 C:", " 0 C: ", "" }, _ => null);
        var network = SettingsSourceOptionsProvider.BuildNetworkOptionsFromInstances(
            new[] { "Wi-Fi", "Intel(R) Ethernet Connection (17) I219-LM with a very long adapter name" });
        // A saved disk stays listed ahead of "Loading..." while sources load.
        var loading = SettingsSourceOptionsProvider.PreserveSelectedDiskOption(
            SettingsSourceOptionsProvider.BuildDiskLoadingOptions(), "2 E:");

        Assert.Equal(new[] { "Choose...", "C:", "D:" }, Displays(disks));
        Assert.Equal(new[] { "", "0 C:", "1 D:" }, disks.Select(option => option.Value));
        Assert.Equal(3, network.Count);
        Assert.Equal("Intel(R) Ethernet Conn...very long adapter name", network[1].Display);
        Assert.Equal(new[] { "E:", "Loading..." }, Displays(loading));
    }

    [Fact]
    public void GpuListDropsAmbiguousAdaptersAndNumbersTwins()
    {
        var twinA = Gpu("pci-a", "Radeon RX 7600");
        var twinB = Gpu("pci-b", "Radeon RX 7600");
        var clash = Gpu("pci-c", "Arc A770");
        // Both names share adapter id "pci-c", so that id is dropped as ambiguous, and the entry
        // with no id is dropped too. Same-named adapters are numbered in adapter-id order, not
        // input order.
        var identities = new[] { twinB, clash, twinA, clash with { DisplayName = "Arc A770 copy" }, Gpu("", "Unknown adapter") };

        var options = SettingsSourceOptionsProvider.BuildGpuOptionsFromIdentities(identities);
        var preserved = SettingsSourceOptionsProvider.PreserveSelectedGpuOption(options, "pci-c", identities);

        Assert.Equal(new[] { "Choose...", "Radeon RX 7600 (Adapter 1)", "Radeon RX 7600 (Adapter 2)" }, Displays(options));
        Assert.Equal(new[] { "", "pci-a", "pci-b" }, options.Select(option => option.Value));
        Assert.Equal("Previously selected GPU (ambiguous)", preserved[1].Display);
    }

    [Fact]
    public void SensorListOfAMachineWithoutSensorsKeepsTheSavedSensorAsMissing()
    {
        using var service = new HardwareMonitorService(
            intervalMs: 500,
            settingsService: new SettingsService(Path.Combine(_root, "settings.json")));

        // With no sensors present, the saved key is trimmed and shown first as selected but not
        // selectable. The fallback entry is listed but also cannot be picked.
        var options = SettingsTemperatureSensorOptionsProvider.BuildCpuTemperatureOptions(service, " lhm/cpu/temperature/0 ");

        Assert.Equal(SettingsTemperatureSensorOptionKind.MissingSavedSelection, options[0].Kind);
        Assert.Equal("lhm/cpu/temperature/0", options[0].Value);
        Assert.True(options[0].IsSelected);
        Assert.False(options[0].IsSelectable);
        Assert.Equal("Saved CPU sensor missing", options[0].Display);
        var fallback = Assert.Single(options, option => option.Kind == SettingsTemperatureSensorOptionKind.Fallback);
        Assert.False(fallback.IsSelectable);
        Assert.DoesNotContain(options, option => option.Kind == SettingsTemperatureSensorOptionKind.Sensor);
    }

    private static SelectedGpuIdentity Gpu(string adapterId, string name) => new()
    {
        PersistedAdapterId = new WindowsGpuAdapterId(adapterId),
        DisplayName = name,
    };

    private static IEnumerable<string> Displays(IEnumerable<SettingsOptionItem> options) => options.Select(option => option.Display);
}
