/*
 * Keeps a process-wide log of the 128 most recent refresh diagnostic events and lets a caller
 * collect the events recorded in its own async flow. Record stamps each event with a global
 * sequence number, appends it to the shared queue while dropping the oldest when full, and hands
 * it to whichever capture is active in the current flow. BeginCapture installs a capture through
 * an AsyncLocal slot, and disposing it restores the one it replaced, so captures nest.
 * GetRecentEvents filters the shared queue by time, and Format turns one event into a single log
 * line.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace ResourceRadar.AiProviders.Codex;

/// <summary>
/// Holds one diagnostic record; Record overwrites SequenceId, and Format leaves out the optional
/// fields that are null.
/// </summary>
internal readonly record struct CodexRefreshDiagnosticEvent
{
    public long SequenceId { get; init; }

    public DateTime TimestampUtc { get; init; }

    public CodexRefreshDiagnosticKind Kind { get; init; }

    public CodexUsageRefreshOrigin Origin { get; init; }

    public CodexLocalStateChangeKind ChangeKind { get; init; }

    public int? DelayMs { get; init; }

    public int? RemainingCooldownMs { get; init; }

    public bool InvalidateCredentialCache { get; init; }

    public CodexSessionReadStatus SessionStatus { get; init; }

    public CodexUsageDataStatus UsageDataStatus { get; init; }

    public DateTime? StartedAtUtc { get; init; }

    public DateTime? CompletedAtUtc { get; init; }

    public DateTime? RateLimitsObservedAtUtc { get; init; }

    public DateTime? LatestTokenActivityAtUtc { get; init; }

    public string? Detail { get; init; }
}

internal static class CodexRefreshDiagnostics
{
    private const int MaxEventCount = 128;
    private static readonly object Gate = new();
    /// <summary>
    /// Flows with the ExecutionContext, so awaited work and tasks started inside a capture report
    /// to it, while code on other flows does not.
    /// </summary>
    private static readonly AsyncLocal<CaptureContext?> CurrentCapture = new();
    private static readonly Queue<CodexRefreshDiagnosticEvent> Events = new();
    /// <summary>
    /// Incremented atomically, so sequence numbers start at 1 and are unique across threads.
    /// </summary>
    private static long _nextSequenceId;

    internal static void Record(CodexRefreshDiagnosticEvent diagnosticEvent)
    {
        // Any SequenceId set by the caller is replaced.
        diagnosticEvent = diagnosticEvent with
        {
            SequenceId = Interlocked.Increment(ref _nextSequenceId),
        };

        lock (Gate)
        {
            // At most 128 events are kept, so the 129th record drops the oldest.
            if (Events.Count >= MaxEventCount)
            {
                Events.Dequeue();
            }

            Events.Enqueue(diagnosticEvent);
        }

        // Only the innermost capture receives the event; an enclosing capture does not see events
        // recorded while a nested one is active.
        CurrentCapture.Value?.Add(diagnosticEvent);
    }

    /// <summary>
    /// The returned object must be disposed on the same flow to put the previous capture back, and
    /// it reads the events gathered since this call.
    /// </summary>
    internal static CodexRefreshDiagnosticCapture BeginCapture()
    {
        var previous = CurrentCapture.Value;
        var current = new CaptureContext();
        CurrentCapture.Value = current;
        return new CodexRefreshDiagnosticCapture(previous, current);
    }

    /// <summary>
    /// Both bounds are inclusive and a null bound means no limit; the result is a copy in queue
    /// order, so the caller can use it after the lock is released.
    /// </summary>
    internal static IReadOnlyList<CodexRefreshDiagnosticEvent> GetRecentEvents(
        DateTime? generatedAtUtc,
        DateTime? notBeforeUtc)
    {
        var normalizedGeneratedAtUtc = NormalizeUtc(generatedAtUtc);
        var normalizedNotBeforeUtc = NormalizeUtc(notBeforeUtc);
        var recentEvents = new List<CodexRefreshDiagnosticEvent>();

        lock (Gate)
        {
            foreach (var diagnosticEvent in Events)
            {
                var timestampUtc = NormalizeUtc(diagnosticEvent.TimestampUtc);
                if (normalizedNotBeforeUtc.HasValue && timestampUtc < normalizedNotBeforeUtc.Value)
                {
                    continue;
                }

                if (normalizedGeneratedAtUtc.HasValue && timestampUtc > normalizedGeneratedAtUtc.Value)
                {
                    continue;
                }

                recentEvents.Add(diagnosticEvent);
            }
        }

        return recentEvents;
    }

    /// <summary>
    /// Returns true when a capture is active on this flow or a debugger is attached, letting
    /// callers skip extra diagnostic work otherwise.
    /// </summary>
    internal static bool ShouldCaptureShadowDiagnostics()
    {
        return CurrentCapture.Value != null || Debugger.IsAttached;
    }

    /// <summary>
    /// Builds key=value pairs joined by a comma and space, always starting with seq, kind and
    /// origin and adding the other fields only when set. For example, sequence 7 with a DelayMs of
    /// 250 and nothing else optional prints seq=7, then kind and origin, then delayMs=250.
    /// </summary>
    internal static string Format(CodexRefreshDiagnosticEvent diagnosticEvent)
    {
        var parts = new List<string>
        {
            $"seq={diagnosticEvent.SequenceId}",
            $"kind={diagnosticEvent.Kind}",
            $"origin={diagnosticEvent.Origin}",
        };

        if (diagnosticEvent.ChangeKind != CodexLocalStateChangeKind.Unknown)
        {
            parts.Add($"change={diagnosticEvent.ChangeKind}");
        }

        if (diagnosticEvent.DelayMs.HasValue)
        {
            parts.Add($"delayMs={diagnosticEvent.DelayMs.Value}");
        }

        if (diagnosticEvent.RemainingCooldownMs.HasValue)
        {
            parts.Add($"cooldownMs={diagnosticEvent.RemainingCooldownMs.Value}");
        }

        // Added only when the flag is true, so it always prints as cred:True.
        if (diagnosticEvent.InvalidateCredentialCache)
        {
            parts.Add($"options=cred:{diagnosticEvent.InvalidateCredentialCache}");
        }

        // Session and source are printed only for these four kinds; other kinds omit them even
        // when they are set.
        if (diagnosticEvent.Kind is CodexRefreshDiagnosticKind.SnapshotRead or
            CodexRefreshDiagnosticKind.RefreshCompleted or
            CodexRefreshDiagnosticKind.RefreshFailed or
            CodexRefreshDiagnosticKind.SnapshotMismatch)
        {
            parts.Add($"session={diagnosticEvent.SessionStatus}");
            parts.Add($"source={ResolveSourceLabel(diagnosticEvent.UsageDataStatus)}");
        }

        if (diagnosticEvent.StartedAtUtc.HasValue)
        {
            parts.Add($"started={diagnosticEvent.StartedAtUtc.Value:O}");
        }

        if (diagnosticEvent.CompletedAtUtc.HasValue)
        {
            parts.Add($"completed={diagnosticEvent.CompletedAtUtc.Value:O}");
        }

        if (diagnosticEvent.RateLimitsObservedAtUtc.HasValue)
        {
            parts.Add($"observed={diagnosticEvent.RateLimitsObservedAtUtc.Value:O}");
        }

        if (diagnosticEvent.LatestTokenActivityAtUtc.HasValue)
        {
            parts.Add($"activity={diagnosticEvent.LatestTokenActivityAtUtc.Value:O}");
        }

        if (!string.IsNullOrWhiteSpace(diagnosticEvent.Detail))
        {
            parts.Add($"detail={diagnosticEvent.Detail}");
        }

        return string.Join(", ", parts);
    }

    private static string ResolveSourceLabel(CodexUsageDataStatus usageDataStatus)
    {
        // Falls back to the enum member name when the formatter has no label.
        return CodexSettingsStatusFormatter.GetSourceLabel(usageDataStatus)
            ?? usageDataStatus.ToString();
    }

    private static DateTime NormalizeUtc(DateTime value)
    {
        return value.Kind == DateTimeKind.Utc
            ? value
            : value.ToUniversalTime();
    }

    private static DateTime? NormalizeUtc(DateTime? value)
    {
        return value.HasValue ? NormalizeUtc(value.Value) : null;
    }

    /// <summary>
    /// Has its own lock because parallel tasks in the same flow can call Add at the same time;
    /// GetEvents hands out a copied array.
    /// </summary>
    internal sealed class CaptureContext
    {
        private readonly object _gate = new();
        private readonly List<CodexRefreshDiagnosticEvent> _events = [];

        public void Add(CodexRefreshDiagnosticEvent diagnosticEvent)
        {
            lock (_gate)
            {
                _events.Add(diagnosticEvent);
            }
        }

        public IReadOnlyList<CodexRefreshDiagnosticEvent> GetEvents()
        {
            lock (_gate)
            {
                return _events.ToArray();
            }
        }
    }

    internal sealed class CodexRefreshDiagnosticCapture : IDisposable
    {
        private readonly CaptureContext? _previous;
        private readonly CaptureContext _current;
        private bool _disposed;

        internal CodexRefreshDiagnosticCapture(CaptureContext? previous, CaptureContext current)
        {
            _previous = previous;
            _current = current;
        }

        /// <summary>
        /// Reads the live list, so it also shows events added after Dispose by work that still
        /// carries this capture.
        /// </summary>
        public IReadOnlyList<CodexRefreshDiagnosticEvent> Events => _current.GetEvents();

        /// <summary>
        /// Restores the capture that was current at BeginCapture, which only unwinds correctly when
        /// nested captures are disposed in reverse order; a second call does nothing.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            CurrentCapture.Value = _previous;
        }
    }
}
