using ResourceRadar.Toolbar;
using Xunit;

namespace ResourceRadar.Tests.Toolbar;

public sealed class LineAreaScalePersistenceTests
{
    [Fact]
    public void SourceLoadsItsPersistedScaleAndSustainedTrafficPromotesTheLearnedFloor()
    {
        var controller = new PersistedLineAreaScaleController(10f);
        var persisted = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase) { ["eth0"] = 50f };

        Assert.True(controller.SetSource("eth0", persisted));
        Assert.Equal(50f, controller.CurrentScale);
        // A padded, differently cased name must count as the source already set, so nothing
        // reloads and false comes back.
        Assert.False(controller.SetSource(" ETH0 ", persisted));

        var start = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // Traffic of 90 against a floor of 10 only promotes once it has lasted long enough: the
        // readings at 0 s and 4 s do not, the one at 9 s does.
        Assert.False(controller.Observe(90f, 10f, start));
        Assert.False(controller.Observe(90f, 10f, start.AddSeconds(4)));
        Assert.True(controller.Observe(90f, 10f, start.AddSeconds(9)));
        Assert.Equal(125f, controller.LearnedFloor);
    }

    [Fact]
    public void StoreSkipsInvalidWritesAndPrunesTheStalestUnprotectedSources()
    {
        var scales = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        var writes = new Dictionary<string, float> { ["disk0"] = 125f, ["_Total"] = 30f, ["disk1"] = float.NaN };
        // "_Total" and the NaN value are both rejected, so only disk0 is written.
        Assert.True(PersistedLineAreaScaleStore.ApplyPendingScaleWrites(scales, writes));
        // Reapplying the same writes changes nothing and must report false.
        Assert.False(PersistedLineAreaScaleStore.ApplyPendingScaleWrites(scales, writes));
        Assert.Equal(new[] { "disk0" }, scales.Keys);

        const long now = 1_800_000_000;
        // 91 days old, so these entries count as stale.
        var stale = now - (long)TimeSpan.FromDays(91).TotalSeconds;
        // "orphan" has no scale entry, so pruning should drop its timestamp too.
        var lastUsed = new Dictionary<string, long> { ["orphan"] = now };
        scales.Clear();
        for (var index = 0; index < 34; index++)
        {
            scales[$"src{index}"] = 10f;
            lastUsed[$"src{index}"] = index < 3 ? stale + index : now;
        }

        // src0 is stale but protected, so src1 and src2 are the ones evicted.
        Assert.True(PersistedLineAreaScaleStore.Prune(scales, lastUsed, new[] { "src0" }, now));
        Assert.Equal(PersistedLineAreaScaleStore.MaxEntriesPerMetric, scales.Count);
        Assert.True(scales.ContainsKey("src0"));
        Assert.False(scales.ContainsKey("src1") || scales.ContainsKey("src2") || lastUsed.ContainsKey("orphan"));
    }
}
