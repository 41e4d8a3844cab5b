using System.Net.NetworkInformation;
using ResourceRadar.Hardware;
using Xunit;

namespace ResourceRadar.Tests.Hardware;

public sealed class NetworkThroughputTests
{
    [Fact]
    public void CollectorReadsTheSelectedInterfaceThroughputWhenPerformanceCountersAreAbsent()
    {
        var logged = new List<string>();
        // The logging callback only records category and operation; the test does not check what
        // is logged.
        using var collector = new NetworkCollector((category, operation, _, _) => logged.Add(category + ": " + operation));
        collector.InitializeTaskManagerCounters();

        NetworkInterface? adapter = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(candidate =>
            candidate.OperationalStatus == OperationalStatus.Up &&
            candidate.NetworkInterfaceType is not NetworkInterfaceType.Loopback and not NetworkInterfaceType.Tunnel);
        // With no active adapter other than loopback or tunnel, the test falls back to "lo", which
        // should still configure but never produce a rate.
        string selection = adapter?.Name ?? "lo";
        // Configure trims the selection and returns the stored name, so padded input must echo
        // back unpadded.
        Assert.Equal(selection, collector.Configure(" " + selection + " "));

        Assert.True(collector.TryRead(out NetworkSample first));
        // The pause gives the second read a nonzero interval to divide by.
        Thread.Sleep(50);
        Assert.True(collector.TryRead(out NetworkSample second));

        Assert.Equal(selection, second.Adapter);
        // The first read has no earlier byte counts, so it reports no rate.
        Assert.Null(first.DownMbps);
        if (adapter is not null)
        {
            Assert.True(second.DownMbps >= 0f && second.UpMbps >= 0f);
        }
        else
        {
            Assert.Null(second.DownMbps);
        }

        // "Auto" is stored as an empty selection, and reads then fail instead of picking an
        // adapter.
        Assert.Equal(string.Empty, collector.Configure("Auto"));
        Assert.False(collector.TryRead(out _));
    }

    [Fact]
    public void FallbackRulesMeasureDeltasMatchCounterNamesAndSkipIneligibleInterfaces()
    {
        var states = new Dictionary<string, FallbackInterfaceState>(StringComparer.OrdinalIgnoreCase);
        var start = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        FallbackInterfaceSnapshot nic = new("id-1", "Intel Ethernet", "eth0", true, false, false, 1_000_000, 500_000);
        FallbackInterfaceSnapshot loopback = new("id-2", "Loopback", "lo", true, true, false, 0, 0);

        // A counter-style name with a "#2" suffix still resolves to the adapter described as
        // "Intel Ethernet". This first sighting only records a baseline, so both rates are null.
        Assert.True(NetworkCollector.TrySelectFallbackSample("Intel Ethernet #2", [nic, loopback], states, start, out var sample));
        Assert.Equal(new NetworkSample("Intel Ethernet #2", null, null), sample);

        // Selecting by "eth0" reuses the baseline stored under the earlier name, so state follows
        // the interface, not the selection text. Down: (3,500,000 - 1,000,000) bytes / 2 s * 8 =
        // 10 Mbps. Up: (750,000 - 500,000) / 2 * 8 = 1 Mbps.
        FallbackInterfaceSnapshot later = nic with { BytesReceived = 3_500_000, BytesSent = 750_000 };
        Assert.True(NetworkCollector.TrySelectFallbackSample("eth0", [later, loopback], states, start.AddSeconds(2), out sample));
        Assert.Equal(10f, sample.DownMbps);
        Assert.Equal(1f, sample.UpMbps);

        // Loopback counts as a match but is ineligible, so it yields a sample with no rates.
        Assert.True(NetworkCollector.TrySelectFallbackSample("lo", [later, loopback], states, start.AddSeconds(3), out sample));
        Assert.Equal(new NetworkSample("lo", null, null), sample);
        Assert.False(NetworkCollector.TrySelectFallbackSample("Auto", [later], states, start, out _));

        // Task Manager counters are already bytes per second: 1,000,000 * 8 = 8 Mbps. A NaN upload
        // becomes null, and the name is matched ignoring case.
        NetworkCounterReading[] readings = [new("eth0", 1_000_000, double.NaN)];
        Assert.True(NetworkCollector.TrySelectTaskManagerSample("ETH0", readings, out sample));
        Assert.Equal(new NetworkSample("eth0", 8f, null), sample);
        Assert.False(NetworkCollector.TrySelectTaskManagerSample("wlan0", readings, out _));
    }
}
