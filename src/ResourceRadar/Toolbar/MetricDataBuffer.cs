namespace ResourceRadar.Toolbar;

/// <summary>
/// Circular buffer for metric history with outlier-resistant rolling peak normalization.
///
/// The rolling peak prevents a single spike from permanently shrinking the graph:
/// - Instant attack: new peak takes effect immediately.
/// - Smooth decay: when the peak value leaves the window, the effective max
///   decays linearly over <see cref="DecaySeconds"/> back to the current window max.
/// </summary>
internal sealed class MetricDataBuffer
{
    public const int Capacity = 60;
    private const float DecaySeconds = 5f;

    private readonly float[] _values;
    private int _head;       // Next write position
    private int _count;      // Valid entries

    // Rolling peak tracking
    private float _rollingPeak;
    private float _peakTimestamp; // Counter (seconds or ticks) when peak was recorded

    private float _minFloor;

    public MetricDataBuffer(float minFloor = 100f, int capacity = Capacity)
    {
        // At least two slots, so a zero or negative capacity still gives a working ring; capacity
        // 0 becomes 2.
        var safeCapacity = Math.Max(2, capacity);
        _values = new float[safeCapacity];
        _minFloor = minFloor;
    }

    public float MinFloor
    {
        get => _minFloor;
        set => _minFloor = value;
    }

    /// <summary>Number of valid data points in the buffer.</summary>
    public int Count => _count;

    /// <summary>
    /// Pushes a new raw metric value into the buffer and updates the rolling peak.
    /// </summary>
    public void Push(float rawValue)
    {
        // Negative readings are floored at zero, so the window max and the rolling peak are never
        // below zero.
        var value = Math.Max(0f, rawValue);
        var capacity = _values.Length;

        // Write into circular buffer
        var writeIdx = (_head + _count) % capacity;
        // Until full, append after the oldest entry. Once full, overwrite the oldest slot at _head
        // and advance it, so _head always marks the oldest value. With capacity 60, after 61
        // pushes _head is 1.
        if (_count < capacity)
        {
            _values[writeIdx] = value;
            _count++;
        }
        else
        {
            _values[_head] = value;
            _head = (_head + 1) % capacity;
        }

        // Update peak tracking (use count since each push is ~2s)
        _peakTimestamp += 1f;

        // Instant attack: if this value beats the current rolling peak, take it immediately
        if (value >= _rollingPeak)
        {
            // A value at or above the peak takes effect at once, even on the first push.
            _rollingPeak = value;
        }
        else
        {
            // Check if the old peak has left the 60s window
            var age = 1f; // Each push is ~1 tick
            if (age >= DecaySeconds)
            {
                // Peak has fully decayed; recompute from current window
                _rollingPeak = ComputeCurrentMax();
            }
            else
            {
                // Smooth linear decay toward the current window max
                var decayFraction = age / DecaySeconds;
                // With age 1 the peak drops by a fifth per push below it, but never under the
                // largest value still stored. Peak 500 decays to 400; if the window max is 450,
                // the peak becomes 450.
                var currentMax = ComputeCurrentMax();
                var decayedPeak = _rollingPeak * (1f - decayFraction);
                _rollingPeak = Math.Max(decayedPeak, currentMax);
            }
        }
    }

    /// <summary>
    /// Gets the effective max for normalization (rolling peak, clamped to min floor).
    /// </summary>
    public float GetEffectiveMax()
    {
        // The floor keeps a quiet metric from filling the graph. With floor 100 and peak 20 the
        // max is 100, so 20 reads as 0.2.
        return Math.Max(_minFloor, _rollingPeak);
    }

    /// <summary>
    /// Gets the normalized value [0..1] at the given logical index (0 = oldest).
    /// </summary>
    public float GetNormalized(int index)
    {
        // Out-of-range indexes give 0 instead of throwing.
        if (index < 0 || index >= _count)
        {
            return 0f;
        }

        var effectiveMax = GetEffectiveMax();
        // Guards the division. It is reached only when MinFloor is zero or below and no positive
        // value has been pushed.
        if (effectiveMax <= 0f)
        {
            return 0f;
        }

        // Logical index 0 is the slot at _head, the oldest value, wrapping past the array end.
        return Math.Clamp(_values[(_head + index) % _values.Length] / effectiveMax, 0f, 1f);
    }

    /// <summary>
    /// Gets the raw (unnormalized) value at the given logical index (0 = oldest).
    /// </summary>
    public float GetRaw(int index)
    {
        if (index < 0 || index >= _count)
        {
            return 0f;
        }

        return _values[(_head + index) % _values.Length];
    }

    /// <summary>
    /// Gets the most recent raw (unnormalized) value.
    /// </summary>
    public float GetLatestRaw()
    {
        if (_count == 0)
        {
            return 0f;
        }

        // The newest entry sits Count - 1 places after _head, modulo capacity.
        var latestIdx = (_head + _count - 1) % _values.Length;
        return _values[latestIdx];
    }

    /// <summary>
    /// Gets the most recent normalized value [0..1].
    /// </summary>
    public float GetLatestNormalized()
    {
        if (_count == 0)
        {
            return 0f;
        }

        var effectiveMax = GetEffectiveMax();
        if (effectiveMax <= 0f)
        {
            return 0f;
        }

        return Math.Clamp(GetLatestRaw() / effectiveMax, 0f, 1f);
    }

    /// <summary>
    /// Gets the maximum raw value currently in the buffer window.
    /// </summary>
    public float GetCurrentMaxRaw()
    {
        return ComputeCurrentMax();
    }

    /// <summary>
    /// Copies all normalized values into the target list (oldest to newest).
    /// </summary>
    public void CopyNormalizedTo(List<float> target)
    {
        CopyNormalizedTo(target, GetEffectiveMax());
    }

    /// <summary>
    /// Copies all normalized values into the target list using a pre-computed effective max.
    /// This avoids recomputing the peak when the caller already has it.
    /// </summary>
    public void CopyNormalizedTo(List<float> target, float effectiveMax)
    {
        // The target is cleared first, so afterwards it holds exactly Count entries.
        target.Clear();
        // This overload writes percentages in 0..100, not the 0..1 of GetNormalized. With a
        // non-positive max every entry is 0, so the list length still equals Count.
        if (effectiveMax <= 0f)
        {
            for (var i = 0; i < _count; i++)
            {
                target.Add(0f);
            }

            return;
        }

        for (var i = 0; i < _count; i++)
        {
            var raw = _values[(_head + i) % _values.Length];
            target.Add(Math.Clamp(raw / effectiveMax * 100f, 0f, 100f));
        }
    }

    /// <summary>
    /// Copies all raw values into the target list (oldest to newest).
    /// </summary>
    public void CopyRawTo(List<float> target)
    {
        target.Clear();
        for (var i = 0; i < _count; i++)
        {
            target.Add(_values[(_head + i) % _values.Length]);
        }
    }

    /// <summary>Clears the buffer.</summary>
    public void Clear()
    {
        // Stored values stay in the array but become unreachable once _count is 0. MinFloor is
        // kept.
        _head = 0;
        _count = 0;
        _rollingPeak = 0f;
        _peakTimestamp = 0f;
    }

    private float ComputeCurrentMax()
    {
        // Starting at 0 makes an empty buffer report 0. Stored values are never negative, so this
        // is also the true max.
        var max = 0f;
        for (var i = 0; i < _count; i++)
        {
            var value = _values[(_head + i) % _values.Length];
            if (value > max)
            {
                max = value;
            }
        }

        return max;
    }
}
