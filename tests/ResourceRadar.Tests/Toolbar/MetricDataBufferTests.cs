using ResourceRadar.Toolbar;
using Xunit;

namespace ResourceRadar.Tests.Toolbar;

public sealed class MetricDataBufferTests
{
    [Fact]
    public void BufferKeepsTheNewestSamplesAndNormalizesAgainstTheFloorOrThePeak()
    {
        // Capacity 3 drops the oldest sample, so -5 is gone and index 0 holds 20.
        var buffer = new MetricDataBuffer(minFloor: 100f, capacity: 3);
        foreach (var value in new[] { -5f, 20f, 40f, 50f })
        {
            buffer.Push(value);
        }

        Assert.Equal(3, buffer.Count);
        Assert.Equal(20f, buffer.GetRaw(0));
        // The peak of 50 is below the floor of 100, so 50 / 100 = 0.5.
        Assert.Equal(0.5f, buffer.GetLatestNormalized());

        buffer.Push(400f);
        var normalized = new List<float>();
        buffer.CopyNormalizedTo(normalized);
        Assert.Equal(400f, buffer.GetEffectiveMax());
        // The peak of 400 now sets the scale, and the copy is in percent: 40 → 10, 50 → 12.5.
        Assert.Equal(new[] { 10f, 12.5f, 100f }, normalized);
    }

    [Fact]
    public void IoRenderScaleRisesAtOnceToANiceStepAndFallsBackGradually()
    {
        var state = new IoLineAreaRenderScaleState();
        var down = new MetricDataBuffer();
        var up = new MetricDataBuffer();
        down.Push(18f);

        Assert.Equal(25f, IoLineAreaRenderScaleResolver.Resolve(10f, down, up, 10f, state));

        down.Clear();
        // With no data the scale falls only to 21.25, not straight back to 10, because the state
        // still holds 25.
        Assert.Equal(21.25f, IoLineAreaRenderScaleResolver.Resolve(10f, down, up, 10f, state));
    }
}
