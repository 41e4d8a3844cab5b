using ResourceRadar.Hardware;
using Xunit;

namespace ResourceRadar.Tests.Hardware;

public sealed class GpuSelectionTests
{
    private static readonly SelectedGpuIdentity Integrated = new()
    {
        StableId = WindowsGpuAdapterId.Create(0x8086, 0x46A6, 0, 0, "Intel(R) Iris(R) Xe Graphics", 0).Value,
        IsIntegrated = true,
        DisplayName = "Intel(R) Iris(R) Xe Graphics"
    };

    private static readonly SelectedGpuIdentity Discrete = new()
    {
        StableId = WindowsGpuAdapterId.Create(0x10DE, 0x2520, 0, 0xA1, "NVIDIA GeForce RTX 3060", 0).Value,
        IsDiscrete = true,
        DisplayName = "NVIDIA GeForce RTX 3060"
    };

    [Fact]
    public void AutoDedicatedPrefersTheDiscreteAdapterAndFallsBackToTheFirst()
    {
        var preferences = HardwareSensorPreferences.Default;

        Assert.Equal(Discrete, GpuSelectionResolver.SelectPreferredGpuIdentity(
            [new(Integrated, 90f), new(Discrete, 1f)],
            preferences));
        Assert.Equal(Integrated, GpuSelectionResolver.SelectPreferredGpuIdentity(
            [new(Integrated, null), new(Integrated with { StableId = "legacy-gpu" }, null)],
            preferences));
        Assert.Equal(SelectedGpuIdentity.Empty, GpuSelectionResolver.SelectPreferredGpuIdentity([], preferences));
        Assert.Equal("ven=000010DE|dev=00002520|subsys=00000000|rev=000000A1|desc=nvidiageforcertx3060|phys=0", Discrete.AdapterId);
    }

    [Fact]
    public void AutoDynamicFollowsTheBusiestAdapterAndPinnedNeedsOneExactMatch()
    {
        var dynamic = HardwareSensorPreferences.Default with { PreferredGpuPolicy = PreferredGpuPolicy.AutoDynamic };
        Assert.Equal(Integrated, GpuSelectionResolver.SelectPreferredGpuIdentity(
            [new(Discrete, 5f), new(Integrated, 40f)],
            dynamic));
        Assert.Equal(Discrete, GpuSelectionResolver.SelectPreferredGpuIdentity(
            [new(Integrated, 40f), new(Discrete, 40f)],
            dynamic));
        Assert.Equal(Discrete, GpuSelectionResolver.SelectPreferredGpuIdentity(
            [new(Integrated, float.NaN), new(Discrete, 0f)],
            dynamic));
        var amdIntegrated = Integrated with { StableId = WindowsGpuAdapterId.Create(0x1002, 0x15BF, 0, 0, "AMD Radeon 780M", 0).Value };
        Assert.Equal(Discrete, GpuSelectionResolver.SelectPreferredGpuIdentity(
            [new(Discrete, 100f), new(amdIntegrated, 100f)],
            dynamic));

        var pinned = HardwareSensorPreferences.Default with
        {
            PreferredGpuPolicy = PreferredGpuPolicy.Pinned,
            PreferredGpuAdapterId = Integrated.AdapterId.ToLowerInvariant()
        };
        Assert.Equal(Integrated, GpuSelectionResolver.SelectPreferredGpuIdentity(
            [new(Discrete, 90f), new(Integrated, null)],
            pinned));
        Assert.Equal(SelectedGpuIdentity.Empty, GpuSelectionResolver.SelectPreferredGpuIdentity(
            [new(Integrated, null), new(Integrated, null)],
            pinned));
        Assert.Equal(SelectedGpuIdentity.Empty, GpuSelectionResolver.SelectPreferredGpuIdentity(
            [new(Discrete, 90f)],
            pinned with { PreferredGpuAdapterId = string.Empty }));
    }
}
