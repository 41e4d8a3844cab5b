/*
 * Validates and computes exponential reconnect delays. The constructor rejects negative attempt
 * counts or delays, a multiplier below 1 and a cap below the initial delay. GetDelay then scales
 * InitialDelay by Multiplier for each attempt and clamps the result to MaxDelay.
 */
using System;

namespace ResourceRadar.AiProviders.Codex;

internal readonly record struct CodexAppServerReconnectBackoffPolicy
{
    public CodexAppServerReconnectBackoffPolicy(
        int maxReconnectAttempts,
        TimeSpan initialDelay,
        double multiplier,
        TimeSpan maxDelay)
    {
        if (maxReconnectAttempts < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maxReconnectAttempts));
        }

        if (initialDelay < TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(initialDelay));
        }

        if (multiplier < 1.0)
        {
            throw new ArgumentOutOfRangeException(nameof(multiplier));
        }

        if (maxDelay < initialDelay)
        {
            throw new ArgumentOutOfRangeException(nameof(maxDelay));
        }

        MaxReconnectAttempts = maxReconnectAttempts;
        InitialDelay = initialDelay;
        Multiplier = multiplier;
        MaxDelay = maxDelay;
    }

    public int MaxReconnectAttempts { get; }

    public TimeSpan InitialDelay { get; }

    public double Multiplier { get; }

    public TimeSpan MaxDelay { get; }

    /// <summary>
    /// Allows two reconnects, waiting 200 ms before the first and 400 ms before the second.
    /// </summary>
    public static CodexAppServerReconnectBackoffPolicy Default =>
        new(
            2,
            TimeSpan.FromMilliseconds(200),
            2.0,
            TimeSpan.FromMilliseconds(400));

    public TimeSpan GetDelay(int reconnectAttemptNumber)
    {
        if (reconnectAttemptNumber <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(reconnectAttemptNumber));
        }

        // A zero initial delay, or a policy that allows no reconnects, yields no wait for any
        // attempt number.
        if (InitialDelay == TimeSpan.Zero || MaxReconnectAttempts == 0)
        {
            return TimeSpan.Zero;
        }

        // Attempt n waits InitialDelay × Multiplier^(n−1); with the defaults, attempt 3 would
        // compute 800 ms and be clamped to 400 ms.
        var nextDelayMilliseconds =
            InitialDelay.TotalMilliseconds * Math.Pow(Multiplier, reconnectAttemptNumber - 1);
        return TimeSpan.FromMilliseconds(Math.Min(nextDelayMilliseconds, MaxDelay.TotalMilliseconds));
    }
}
