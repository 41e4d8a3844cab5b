/*
 * Keeps a bounded, thread-safe list of recent diagnostic events in which consecutive identical
 * events merge into one entry with a count and first and last timestamps. Add sanitizes its inputs
 * before locking, compares only against the newest entry and evicts the oldest entries once
 * capacity is exceeded. Snapshot copies the list under the same lock.
 */
namespace ResourceRadar.Diagnostics;

internal readonly record struct DiagnosticsEventEntry(
    DateTime FirstSeenUtc,
    DateTime LastSeenUtc,
    DiagnosticsEventLevel Level,
    string Category,
    string Code,
    string Message,
    int OccurrenceCount)
{
    /// <summary>
    /// Compares level and all three strings ordinally, ignoring timestamps and the count.
    /// </summary>
    public bool Matches(DiagnosticsEventLevel level, string category, string code, string message)
    {
        return Level == level &&
            string.Equals(Category, category, StringComparison.Ordinal) &&
            string.Equals(Code, code, StringComparison.Ordinal) &&
            string.Equals(Message, message, StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns a new value; the entry itself is unchanged, so callers must store the result, as Add
    /// does.
    /// </summary>
    public DiagnosticsEventEntry Increment(DateTime lastSeenUtc)
    {
        DiagnosticsEventEntry updated = this with
        {
            LastSeenUtc = lastSeenUtc,
            OccurrenceCount = OccurrenceCount + 1
        };
        return updated;
    }
}

internal sealed class DiagnosticsEventBuffer
{
    public const int DefaultCapacity = 128;

    private readonly IDiagnosticsClock _clock;
    private readonly int _capacity;
    private readonly object _gate = new();
    private readonly List<DiagnosticsEventEntry> _entries = new();

    public DiagnosticsEventBuffer(IDiagnosticsClock clock, int capacity = DefaultCapacity)
    {
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        // A capacity of zero or less becomes 1.
        _capacity = Math.Max(1, capacity);
    }

    public void Add(DiagnosticsEventLevel level, string category, string code, string message)
    {
        DateTime now = DiagnosticsTimestamp.NormalizeUtc(_clock.UtcNow);
        string safeCategory = SanitizeRequired(category);
        string safeCode = SanitizeRequired(code);
        string safeMessage = SanitizeRequired(message);

        lock (_gate)
        {
            // Only the last entry is checked, so events A, B, A produce three entries rather than
            // two.
            if (_entries.Count > 0)
            {
                DiagnosticsEventEntry last = _entries[^1];
                if (last.Matches(level, safeCategory, safeCode, safeMessage))
                {
                    _entries[^1] = last.Increment(now);
                    return;
                }
            }

            _entries.Add(new DiagnosticsEventEntry(
                now,
                now,
                level,
                safeCategory,
                safeCode,
                safeMessage,
                1));

            // With the default 128, adding a 129th distinct entry removes the oldest.
            while (_entries.Count > _capacity)
            {
                _entries.RemoveAt(0);
            }
        }
    }

    public IReadOnlyList<DiagnosticsEventEntry> Snapshot()
    {
        lock (_gate)
        {
            // Returns a copy, so callers can read it without holding the lock.
            return _entries.ToArray();
        }
    }

    private static string SanitizeRequired(string value)
    {
        return DiagnosticsRedactionGuard.Sanitize(value).Value ?? "Unavailable";
    }
}
