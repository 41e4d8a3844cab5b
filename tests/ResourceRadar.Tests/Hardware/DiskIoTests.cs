using ResourceRadar.Hardware;
using Xunit;

namespace ResourceRadar.Tests.Hardware;

public sealed class DiskIoTests
{
    [Fact]
    public void WithNoDiskSelectedTheTotalInstanceIsRead()
    {
        var instances = new List<string>();
        using var collector = new DiskIoCollector(
            (_, _, _, _) => { },
            (_, counterName, instanceName) =>
            {
                instances.Add(instanceName);
                return new FixedCounter(counterName == "Disk Read Bytes/sec" ? 2_000_000f : 500_000f);
            });

        Assert.Equal("_Total", collector.Configure(string.Empty));
        Assert.True(collector.TryRead(out DiskIoSample sample));

        Assert.Equal(new DiskIoSample(2f, 0.5f), sample);
        Assert.Equal(new[] { "_Total", "_Total" }, instances);
    }

    private sealed class FixedCounter(float value) : IHardwarePerformanceCounter
    {
        public float NextValue() => value;

        public void Dispose()
        {
        }
    }
}
