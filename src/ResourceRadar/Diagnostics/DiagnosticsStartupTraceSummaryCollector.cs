/*
 * Reads the startup trace log and up to three numbered archives from one root folder and reduces
 * them to a coarse summary of the most recent startup session. CollectFromRoot reads the files
 * under per-file, total-size and line limits. ParseFiles turns each line into a typed entry and
 * counts startup begins and lines outside the allowlist across all files. TrySelectLatestSession
 * picks the last "OnStartup: begin" and the rest of its file, and BuildSessionState folds those
 * entries into a mutable StartupTraceSessionState. The Resolve* helpers then map that state to
 * bucketed strings, so the summary holds only fixed category values rather than raw trace text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ResourceRadar.Diagnostics;

/// <summary>
/// Stateless helper; every call builds its own lists and session state, so concurrent calls share
/// only the constants and the read-only encoder.
/// </summary>
internal static class DiagnosticsStartupTraceSummaryCollector
{
    /// <summary>
    /// Cap on lines kept from one file; once reached the rest of the file is not read and the file
    /// is flagged as truncated.
    /// </summary>
    private const int MaxLinesPerFile = 4096;
    /// <summary>
    /// Budget for the combined on-disk size of all trace files in one collection (2 MiB), checked
    /// before each file is read.
    /// </summary>
    private const long MaxTotalTraceBytes = 2 * 1024 * 1024;
    /// <summary>
    /// A single file larger than this (512 KiB) is reported as Blocked without being opened.
    /// </summary>
    private const long MaxOnDiskFileBytes = 512 * 1024;
    /// <summary>
    /// A whole line must equal this text exactly to be parsed as an omitted-middle marker; any such
    /// marker inside the selected session makes the summary partial.
    /// </summary>
    private const string OmittedMiddleMarkerLine = "[startup-trace omitted middle]";
    /// <summary>
    /// Searched for anywhere in a message with an ordinal comparison; when found, the entry is
    /// flagged as truncated evidence.
    /// </summary>
    private const string EntryTruncationMarker = " [startup-trace entry truncated]";
    /// <summary>
    /// Lower-case "unknown" used by most result fields; the app-server status fields use a separate
    /// capitalized "Unknown" literal, and the two are not interchangeable.
    /// </summary>
    private const string Unknown = "unknown";
    private const string NotObserved = "notObserved";
    /// <summary>
    /// throwOnInvalidBytes makes malformed UTF-8 raise a decoding exception during ReadLines, which
    /// TryReadTraceFile turns into a Blocked result instead of yielding replacement characters.
    /// </summary>
    private static readonly Encoding StrictUtf8NoBom = new UTF8Encoding(false, throwOnInvalidBytes: true);

    /// <summary>
    /// Resolves the default root through StartupTraceLog and runs the same collection as
    /// CollectFromRoot.
    /// </summary>
    internal static DiagnosticsStartupTraceSummary CollectFromDefaultLocation()
    {
        return CollectFromRoot(StartupTraceLog.GetDefaultRootPath());
    }

    /// <summary>
    /// Returns Unknown for a null or blank root, Absent when none of the four paths exists,
    /// MetadataOnly when files exist but none could be read, and otherwise the parsed summary.
    /// </summary>
    internal static DiagnosticsStartupTraceSummary CollectFromRoot(string rootPath)
    {
        if (string.IsNullOrWhiteSpace(rootPath))
        {
            return DiagnosticsStartupTraceSummary.Unknown;
        }

        // totalBytes is passed by ref so each file's size counts against the shared
        // MaxTotalTraceBytes budget in path order; the active log is charged first, then archives
        // 1 to 3.
        var files = new List<StartupTraceFileContent>();
        var hasTraceMetadata = false;
        var wasTruncated = false;
        long totalBytes = 0;
        foreach (var path in GetTracePaths(rootPath))
        {
            var readResult = TryReadTraceFile(path, ref totalBytes);
            // A missing file is skipped and does not count as trace evidence.
            if (readResult.Status == StartupTraceFileReadStatus.Absent)
            {
                continue;
            }

            // Any file that exists, readable or not, shows trace data is present, which separates
            // MetadataOnly from Absent.
            hasTraceMetadata = true;
            if (readResult.Status != StartupTraceFileReadStatus.Read)
            {
                // If a file is blocked before anything was read, collection stops at once with
                // MetadataOnly and later archives are not examined.
                if (files.Count == 0)
                {
                    return DiagnosticsStartupTraceSummary.MetadataOnly;
                }

                // A blocked file after readable ones only marks the set as incomplete; ParseFiles
                // then reports the startup count as unknown because begins in the skipped file
                // were not counted.
                wasTruncated = true;
                continue;
            }

            files.Add(readResult.Content);
            if (readResult.Content.WasTruncated)
            {
                wasTruncated = true;
            }
        }

        if (!hasTraceMetadata)
        {
            return DiagnosticsStartupTraceSummary.Absent;
        }

        // Still reachable when the first file was read but held zero lines? No: a read with zero
        // lines is still added, so this covers only the case where every present file was blocked
        // after the early-return check could not fire.
        if (files.Count == 0)
        {
            return DiagnosticsStartupTraceSummary.MetadataOnly;
        }

        // wasTruncated here only feeds the startup-count bucket; session completeness is judged
        // separately from the selected file's own truncation flag.
        return ParseFiles(files, wasTruncated);
    }

    /// <summary>
    /// Parses in-memory lines as one untruncated file named like the active log, with the startup
    /// count treated as known; no file system access or size limits apply.
    /// </summary>
    internal static DiagnosticsStartupTraceSummary ParseLines(params string[] lines)
    {
        return ParseFiles(
        [
            new StartupTraceFileContent("startup-trace.log", lines, false)
        ], false);
    }

    /// <summary>
    /// As an iterator, Path.GetFullPath and the StartupTraceLog path calls run only when
    /// CollectFromRoot starts enumerating; the yield order fixes both the size-budget order and the
    /// newest-first session search order.
    /// </summary>
    private static IEnumerable<string> GetTracePaths(string rootPath)
    {
        var fullRootPath = Path.GetFullPath(rootPath);
        yield return StartupTraceLog.GetActiveLogPath(fullRootPath);
        yield return StartupTraceLog.GetArchiveLogPath(fullRootPath, 1);
        yield return StartupTraceLog.GetArchiveLogPath(fullRootPath, 2);
        yield return StartupTraceLog.GetArchiveLogPath(fullRootPath, 3);
    }

    /// <summary>
    /// Returns Absent, Blocked or Read; totalBytes grows only when a file passes the size checks
    /// and reading begins.
    /// </summary>
    private static StartupTraceFileReadResult TryReadTraceFile(string path, ref long totalBytes)
    {
        try
        {
            var fileInfo = new FileInfo(path);
            if (!fileInfo.Exists)
            {
                return StartupTraceFileReadResult.Absent;
            }

            // Both limits are checked before opening the file, so an oversized file costs nothing
            // from the shared budget. Example: with 1.8 MiB already counted, a 300 KiB archive
            // exceeds 2 MiB and is blocked.
            if (fileInfo.Length > MaxOnDiskFileBytes ||
                totalBytes + fileInfo.Length > MaxTotalTraceBytes)
            {
                return StartupTraceFileReadResult.Blocked;
            }

            // The size is charged before reading, so if decoding later throws and the file becomes
            // Blocked, its bytes stay counted against the total.
            totalBytes += Math.Max(0L, fileInfo.Length);
            var lines = new List<string>();
            var fileWasTruncated = false;
            // ReadLines streams the file, so the break at the line cap stops reading without
            // loading the remaining content.
            foreach (var line in File.ReadLines(fileInfo.FullName, StrictUtf8NoBom))
            {
                // The check runs before adding, so exactly MaxLinesPerFile lines are kept and the
                // flag is set only when at least one more line exists.
                if (lines.Count >= MaxLinesPerFile)
                {
                    fileWasTruncated = true;
                    break;
                }

                lines.Add(line);
            }

            return StartupTraceFileReadResult.Read(new StartupTraceFileContent(
                fileInfo.Name,
                lines,
                fileWasTruncated));
        }
        catch (Exception exception) when (exception is not OperationCanceledException and not OutOfMemoryException)
        {
            return StartupTraceFileReadResult.Blocked;
        }
    }

    /// <summary>
    /// startupCountUnknown makes every startup-count bucket "unknown"; all other counts come from
    /// the lines actually parsed.
    /// </summary>
    private static DiagnosticsStartupTraceSummary ParseFiles(
        IReadOnlyList<StartupTraceFileContent> files,
        bool startupCountUnknown)
    {
        var parsedFiles = new List<ParsedStartupTraceFile>(files.Count);
        // Counts "OnStartup: begin" entries across all files, not only the selected session, so it
        // reflects how many startups the retained logs show.
        var startupEvidenceSequenceCount = 0;
        // Counts both lines that fail the timestamp format and well-formed lines whose message is
        // not allowlisted; omitted-middle markers fall into neither count.
        var skippedUnsafeLineCount = 0;
        var structuredEntryCount = 0;
        foreach (var file in files)
        {
            var entries = new List<StartupTraceEntry>(file.Lines.Count);
            foreach (var line in file.Lines)
            {
                if (TryParseTraceLine(line, out var entry))
                {
                    entries.Add(entry);
                    if (entry.Kind == StartupTraceEntryKind.Trace)
                    {
                        // structuredEntryCount includes non-allowlisted trace lines, so a file of
                        // well-formed but unknown messages leads to PartialWithoutSession rather
                        // than ParseFailed.
                        structuredEntryCount++;
                        if (IsStartupBegin(entry))
                        {
                            startupEvidenceSequenceCount++;
                        }

                        if (!IsAllowlistedMessage(entry.Message))
                        {
                            skippedUnsafeLineCount++;
                        }
                    }
                }
                else
                {
                    skippedUnsafeLineCount++;
                    // Unparseable lines are kept as placeholder entries so entry indexes stay
                    // aligned with line positions; BuildSessionState ignores them.
                    entries.Add(StartupTraceEntry.UnsafeLine);
                }
            }

            parsedFiles.Add(new ParsedStartupTraceFile(file.Name, entries, file.WasTruncated));
        }

        if (!TrySelectLatestSession(parsedFiles, out var selection))
        {
            // With no session begin found, ParseFailed is chosen only when nothing parsed as a
            // timestamped entry yet some lines were rejected; empty files fall through to
            // PartialWithoutSession.
            if (structuredEntryCount == 0 && skippedUnsafeLineCount > 0)
            {
                return DiagnosticsStartupTraceSummary.ParseFailed(
                    ResolveStartupCountBucket(startupEvidenceSequenceCount, startupCountUnknown),
                    ResolveSkippedUnsafeLineCountBucket(skippedUnsafeLineCount));
            }

            return DiagnosticsStartupTraceSummary.PartialWithoutSession(
                ResolveStartupCountBucket(startupEvidenceSequenceCount, startupCountUnknown),
                ResolveSkippedUnsafeLineCountBucket(skippedUnsafeLineCount));
        }

        var sessionState = BuildSessionState(selection);

        // A session counts as complete when it recorded a failure or the startup guard reached
        // passed, recovered or failed.
        var completeness = ResolveCompleteness(sessionState);
        var truncationState = completeness == "complete" ? "parsed" : "partial";
        // Any omitted-middle marker or truncated entry inside the session, or a line-capped
        // selected file, overrides a complete result; the session may be missing entries, so both
        // fields become "partial".
        if (sessionState.HasOmittedMiddleMarker ||
            sessionState.HasTruncatedEvidence ||
            selection.File.WasTruncated)
        {
            completeness = "partial";
            truncationState = "partial";
        }

        return new DiagnosticsStartupTraceSummary(
            SummaryStatus: truncationState,
            LatestSessionCompleteness: completeness,
            LatestSessionOutcome: ResolveOutcome(sessionState),
            StartupCountBucket: ResolveStartupCountBucket(
                startupEvidenceSequenceCount,
                startupCountUnknown),
            ToolbarShown: sessionState.ToolbarShown,
            ToolbarShowDelayBucket: ResolveDelayBucket(
                sessionState.BeginAt,
                sessionState.ToolbarShownAt),
            HardwareStartState: sessionState.HardwareStartState,
            HardwareStartDelayBucket: ResolveDelayBucket(
                sessionState.BeginAt,
                sessionState.HardwareStartAt),
            StartupGuardState: sessionState.StartupGuardState,
            StartupRegistrationState: sessionState.StartupRegistrationState,
            CodexStartupState: sessionState.CodexStartupState,
            CodexAppServerStartStatus: sessionState.CodexAppServerStartStatus,
            CodexAppServerLocationStatus: sessionState.CodexAppServerLocationStatus,
            CodexRuntimeAuthCategory: sessionState.CodexRuntimeAuthCategory,
            ClaudeStartupState: sessionState.ClaudeStartupState,
            ClaudeBrowserlessRecoveryState: sessionState.ClaudeBrowserlessRecoveryState,
            LifecycleRecoveryCountBucket: ResolveCountBucket(
                sessionState.LifecycleRecoveryCount,
                overFiveOnly: true),
            SettingsWindowOpenCountBucket: ResolveCountBucket(
                sessionState.SettingsWindowOpenCount,
                overFiveOnly: false),
            SettingsWindowStaleReferenceCountBucket: ResolveCountBucket(
                sessionState.SettingsWindowStaleReferenceCount,
                overFiveOnly: true),
            FailureCategories: ResolveFailureCategories(sessionState, completeness),
            SkippedUnsafeLineCountBucket: ResolveSkippedUnsafeLineCountBucket(skippedUnsafeLineCount))
        {
            // Set through the initializer rather than the positional constructor; these three
            // fields come from the RuntimeIdentity message and related state.
            OwnerProcessElevation = sessionState.OwnerProcessElevation,
            SingleInstanceOwnership = sessionState.SingleInstanceOwnership,
            OwnerSessionCorrelation = ResolveOwnerSessionCorrelation(sessionState)
        };
    }

    /// <summary>
    /// Files are searched in the order given (active log first), and each is scanned from its end
    /// backwards, so the result is the last begin in the newest file that contains one. The session
    /// runs from that begin to the end of the same file; entries in older files are never joined to
    /// it. Example: entries [begin, a, begin, b] give BeginIndex 2 and EndIndexExclusive 4.
    /// </summary>
    private static bool TrySelectLatestSession(
        IReadOnlyList<ParsedStartupTraceFile> files,
        out StartupTraceSessionSelection selection)
    {
        foreach (var file in files)
        {
            var endExclusive = file.Entries.Count;
            for (var index = file.Entries.Count - 1; index >= 0; index--)
            {
                if (IsStartupBegin(file.Entries[index]))
                {
                    selection = new StartupTraceSessionSelection(file, index, endExclusive);
                    return true;
                }
            }
        }

        // default leaves File null; callers must check the return value before using selection.
        selection = default;
        return false;
    }

    /// <summary>
    /// Walks the selected range in file order, so for fields that are overwritten the later message
    /// wins, and for fields set with ??= the first one wins.
    /// </summary>
    private static StartupTraceSessionState BuildSessionState(StartupTraceSessionSelection selection)
    {
        var state = new StartupTraceSessionState();
        for (var index = selection.BeginIndex; index < selection.EndIndexExclusive; index++)
        {
            var entry = selection.File.Entries[index];
            if (entry.Kind == StartupTraceEntryKind.OmittedMiddleMarker)
            {
                state.HasOmittedMiddleMarker = true;
                continue;
            }

            // Placeholder entries for unparseable lines carry no message and are skipped.
            if (entry.Kind != StartupTraceEntryKind.Trace)
            {
                continue;
            }

            if (entry.WasEntryTruncated)
            {
                state.HasTruncatedEvidence = true;
            }

            // Every trace entry in range goes here, allowlisted or not; only messages matching one
            // of the recognized texts or prefixes change the state.
            ApplyAllowlistedMessage(state, entry);
        }

        return state;
    }

    /// <summary>
    /// Expected format is "[" + a 23-character "yyyy-MM-dd HH:mm:ss.fff" timestamp + "] " +
    /// message, so the message starts at index 26 and may be empty.
    /// </summary>
    private static bool TryParseTraceLine(string line, out StartupTraceEntry entry)
    {
        if (string.Equals(line, OmittedMiddleMarkerLine, StringComparison.Ordinal))
        {
            entry = StartupTraceEntry.OmittedMiddleMarker;
            return true;
        }

        // Cheap shape checks run before DateTime parsing so short or unbracketed lines are
        // rejected without parsing.
        if (line.Length < 26 ||
            line[0] != '[' ||
            line[24] != ']' ||
            line[25] != ' ')
        {
            entry = default;
            return false;
        }

        // Invariant culture and an exact format make parsing independent of the machine's regional
        // settings; an impossible date or time rejects the line.
        if (!DateTime.TryParseExact(
                line.Substring(1, 23),
                "yyyy-MM-dd HH:mm:ss.fff",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None,
                out var observedAt))
        {
            entry = default;
            return false;
        }

        var message = line[26..];
        // The marker may appear anywhere in the message; matching messages still go through normal
        // handling, and the session is then flagged as partial.
        var wasEntryTruncated = message.Contains(
            EntryTruncationMarker,
            StringComparison.Ordinal);
        entry = StartupTraceEntry.Trace(observedAt, message, wasEntryTruncated);
        return true;
    }

    /// <summary>
    /// Lines that parse but fail this check are counted as skipped unsafe lines; the check mixes
    /// exact matches with ordinal prefix matches, so message text beyond a listed prefix is
    /// accepted.
    /// </summary>
    private static bool IsAllowlistedMessage(string message)
    {
        return string.Equals(message, "OnStartup: begin", StringComparison.Ordinal) ||
               string.Equals(message, "SettingsService: initialized", StringComparison.Ordinal) ||
               string.Equals(message, "StartupRegistrationService: initialized", StringComparison.Ordinal) ||
               string.Equals(message, "HardwareMonitorService: initialized", StringComparison.Ordinal) ||
               string.Equals(message, "ToolbarWindow: constructed", StringComparison.Ordinal) ||
               string.Equals(message, "Tray icon: created", StringComparison.Ordinal) ||
               string.Equals(message, "ToolbarWindow: recreated", StringComparison.Ordinal) ||
               string.Equals(message, "SettingsWindow: opened", StringComparison.Ordinal) ||
               string.Equals(message, "SettingsWindow: closed", StringComparison.Ordinal) ||
               message.StartsWith("RuntimeIdentity: ", StringComparison.Ordinal) ||
               message.StartsWith("SessionExitSentinel: previousExit=", StringComparison.Ordinal) ||
               message.StartsWith("ToolbarWindow: shown (IsVisible=", StringComparison.Ordinal) ||
               message.StartsWith("HardwareMonitorService: deferred start ", StringComparison.Ordinal) ||
               string.Equals(message, "HardwareMonitorService: started", StringComparison.Ordinal) ||
               message.StartsWith("StartupRegistrationService: ", StringComparison.Ordinal) ||
               message.StartsWith("Startup guard ", StringComparison.Ordinal) ||
               message.StartsWith("OnStartup: exception ", StringComparison.Ordinal) ||
               message.StartsWith("DispatcherUnhandledException:", StringComparison.Ordinal) ||
               message.StartsWith("AppDomainUnhandledException:", StringComparison.Ordinal) ||
               message.StartsWith("UnobservedTaskException:", StringComparison.Ordinal) ||
               message.StartsWith("ClaudeUsageService: ", StringComparison.Ordinal) ||
               message.StartsWith("Claude credential source changed;", StringComparison.Ordinal) ||
               message.StartsWith("CodexUsageService: ", StringComparison.Ordinal) ||
               message.StartsWith("Codex app-server ", StringComparison.Ordinal) ||
               message.StartsWith("Codex usage establishment refresh failed:", StringComparison.Ordinal) ||
               message.StartsWith("Codex source changed (", StringComparison.Ordinal) ||
               message.StartsWith("Codex watcher refresh failed:", StringComparison.Ordinal) ||
               message.StartsWith("Settings change processed:", StringComparison.Ordinal) ||
               message.StartsWith("Lifecycle recovery ", StringComparison.Ordinal) ||
               message.StartsWith("SettingsWindow: stale reference detected;", StringComparison.Ordinal) ||
               IsAllowlistedHardwareReaderMessage(message);
    }

    /// <summary>
    /// These four hardware reader texts must match in full; any other "HardwareReader:" message is
    /// not allowlisted.
    /// </summary>
    private static bool IsAllowlistedHardwareReaderMessage(string message)
    {
        return string.Equals(
                   message,
                   "HardwareReader: ReopenStarted: Hardware reader recovery started for missing GPU telemetry.",
                   StringComparison.Ordinal) ||
               string.Equals(
                   message,
                   "HardwareReader: ReopenSucceeded: Hardware reader reopened after GPU telemetry became unavailable.",
                   StringComparison.Ordinal) ||
               string.Equals(
                   message,
                   "HardwareReader: Released: Hardware reader was released because no LHM-backed metrics are required.",
                   StringComparison.Ordinal) ||
               string.Equals(
                   message,
                   "HardwareReader: RecoveredUsagePublished: GPU usage was published after hardware reader recovery.",
                   StringComparison.Ordinal);
    }

    /// <summary>
    /// The leading branches are mutually exclusive and checked in order; only a message that
    /// matches none of them reaches the final else, where the registration, Codex, Claude and
    /// failure helpers each test it and the counters may also change.
    /// </summary>
    private static void ApplyAllowlistedMessage(StartupTraceSessionState state, StartupTraceEntry entry)
    {
        var message = entry.Message;
        if (message.StartsWith("RuntimeIdentity: ", StringComparison.Ordinal))
        {
            // Both fields are read from one RuntimeIdentity line; a key that is missing or has an
            // unlisted value becomes "unknown", and a later RuntimeIdentity line overwrites both.
            state.OwnerProcessElevation = ParseTraceCategory(
                message,
                "processElevation=",
                ["elevated", "standardUser", Unknown]);
            state.SingleInstanceOwnership = ParseTraceCategory(
                message,
                "singleInstance=",
                ["owned", "duplicateBlocked", Unknown]);
        }
        else if (string.Equals(message, "OnStartup: begin", StringComparison.Ordinal))
        {
            // A selected session begins with exactly one begin entry, so this records its
            // timestamp, the base for both delay buckets.
            state.BeginAt = entry.ObservedAt;
        }
        else if (message.StartsWith("ToolbarWindow: shown (IsVisible=", StringComparison.Ordinal))
        {
            state.ToolbarShown = ParseTraceBool(
                message,
                "ToolbarWindow: shown (IsVisible=");
            // The visibility value follows the last shown message, but the time keeps the first,
            // so the toolbar delay measures the first time it was shown.
            state.ToolbarShownAt ??= entry.ObservedAt;
        }
        else if (string.Equals(message, "HardwareMonitorService: deferred start queued", StringComparison.Ordinal))
        {
            // Queued only moves the state from NotObserved; it never downgrades started, failed or
            // skipped.
            if (state.HardwareStartState == NotObserved)
            {
                state.HardwareStartState = "queuedOnly";
            }

            state.HardwareStartAt ??= entry.ObservedAt;
        }
        else if (string.Equals(message, "HardwareMonitorService: started", StringComparison.Ordinal))
        {
            // Started and failed overwrite both state and time, so the hardware delay measures to
            // the final outcome. Example: queued at +2 s then started at +5 s gives a 5 s delay,
            // bucket "3-10s".
            state.HardwareStartState = "started";
            state.HardwareStartAt = entry.ObservedAt;
        }
        else if (message.StartsWith(
                     "HardwareMonitorService: deferred start failed:",
                     StringComparison.Ordinal))
        {
            state.HardwareStartState = "failed";
            state.HardwareStartAt = entry.ObservedAt;
            state.AddFailureCategory("hardwareStartFailed");
        }
        else if (message.StartsWith(
                     "HardwareMonitorService: deferred start skipped",
                     StringComparison.Ordinal))
        {
            // Skipped replaces only not observed or queued states, so an earlier started or failed
            // result is kept.
            if (state.HardwareStartState is NotObserved or "queuedOnly")
            {
                state.HardwareStartState = "skipped";
            }

            state.HardwareStartAt ??= entry.ObservedAt;
        }
        else if (message.StartsWith("Startup guard passed.", StringComparison.Ordinal))
        {
            state.StartupGuardState = "passed";
        }
        else if (message.StartsWith("Startup guard recovered.", StringComparison.Ordinal))
        {
            state.StartupGuardState = "recovered";
        }
        else if (message.StartsWith("Startup guard failed.", StringComparison.Ordinal))
        {
            state.StartupGuardState = "failed";
            state.AddFailureCategory("startupGuardFailed");
        }
        else
        {
            ApplyStartupRegistrationMessage(state, message);
            ApplyCodexMessage(state, message);
            ApplyClaudeMessage(state, message);
            ApplyFailureMessage(state, message);
            if (string.Equals(message, "SettingsWindow: opened", StringComparison.Ordinal))
            {
                // The counters are checked after the helpers run and are exclusive of each other;
                // only "Lifecycle recovery started" counts as a recovery, while "Lifecycle
                // recovery failed" is handled by ApplyFailureMessage.
                state.SettingsWindowOpenCount++;
            }
            else if (message.StartsWith("SettingsWindow: stale reference detected;", StringComparison.Ordinal))
            {
                state.SettingsWindowStaleReferenceCount++;
            }
            else if (message.StartsWith("Lifecycle recovery started", StringComparison.Ordinal))
            {
                state.LifecycleRecoveryCount++;
            }
        }
    }

    /// <summary>
    /// Registration state follows the last decisive message, and the failure category is kept in
    /// step with it.
    /// </summary>
    private static void ApplyStartupRegistrationMessage(StartupTraceSessionState state, string message)
    {
        if (string.Equals(message, "StartupRegistrationService: deferred reconciliation queued", StringComparison.Ordinal))
        {
            if (state.StartupRegistrationState == NotObserved)
            {
                state.StartupRegistrationState = "queuedOnly";
            }
        }
        else if (message.StartsWith("StartupRegistrationService: deferred reconciliation applied", StringComparison.Ordinal) ||
                 message.StartsWith("StartupRegistrationService: settings apply succeeded", StringComparison.Ordinal) ||
                 message.StartsWith("StartupRegistrationService: settings change apply skipped after pre-save apply", StringComparison.Ordinal))
        {
            // A successful apply whose request has StartWithWindows=False is reported as
            // notRequired instead of applied.
            state.StartupRegistrationState = StartupRegistrationRequestDisablesStartup(message)
                ? "notRequired"
                : "applied";
            // A later success clears an earlier registration failure category, and a later failure
            // adds it back, so only the last outcome counts toward failures.
            state.RemoveFailureCategory("startupRegistrationFailed");
        }
        else if (message.StartsWith("StartupRegistrationService: deferred reconciliation failed", StringComparison.Ordinal) ||
                 message.StartsWith("StartupRegistrationService: deferred reconciliation threw", StringComparison.Ordinal) ||
                 message.StartsWith("StartupRegistrationService: settings apply failed", StringComparison.Ordinal) ||
                 message.StartsWith("StartupRegistrationService: settings apply threw", StringComparison.Ordinal))
        {
            state.StartupRegistrationState = "failed";
            state.AddFailureCategory("startupRegistrationFailed");
        }
    }

    /// <summary>
    /// Reads the value after "StartWithWindows=" up to the next comma or closing parenthesis, or to
    /// the end of the message. Example: "(StartWithWindows=False, x=1)" yields "False" and returns
    /// true; a missing key returns false.
    /// </summary>
    private static bool StartupRegistrationRequestDisablesStartup(string message)
    {
        const string requestKey = "StartWithWindows=";
        var valueStart = message.IndexOf(requestKey, StringComparison.Ordinal);
        if (valueStart < 0)
        {
            return false;
        }

        valueStart += requestKey.Length;
        var valueEnd = message.IndexOfAny([',', ')'], valueStart);
        // When the terminator directly follows the key, valueEnd equals valueStart and the rest of
        // the message is taken instead, which never equals "False".
        var value = valueEnd > valueStart
            ? message[valueStart..valueEnd]
            : message[valueStart..];
        // Case-insensitive after trimming, so "false" and " FALSE " also mean startup is disabled.
        return string.Equals(value.Trim(), "False", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only well-formed trace entries qualify; markers and unparseable lines never start a session.
    /// </summary>
    private static bool IsStartupBegin(StartupTraceEntry entry)
    {
        return entry.Kind == StartupTraceEntryKind.Trace &&
               string.Equals(entry.Message, "OnStartup: begin", StringComparison.Ordinal);
    }

    private static void ApplyCodexMessage(StartupTraceSessionState state, string message)
    {
        // Queued sets the startup state only if nothing was seen yet, but always resets the
        // app-server status to NotAttempted, even after an earlier Started.
        if (string.Equals(message, "CodexUsageService: startup queued", StringComparison.Ordinal))
        {
            if (state.CodexStartupState == NotObserved)
            {
                state.CodexStartupState = "queued";
            }

            state.CodexAppServerStartStatus = "NotAttempted";
        }
        else if (string.Equals(message, "CodexUsageService: disabled, skipped", StringComparison.Ordinal))
        {
            state.CodexStartupState = "disabled";
            state.CodexAppServerStartStatus = "NotAttempted";
        }
        else if (message.StartsWith("Codex app-server startup: started", StringComparison.Ordinal))
        {
            state.CodexStartupState = "started";
            state.CodexAppServerStartStatus = "Started";
            // The location status is parsed from the same started or degraded line; other lines
            // leave it unchanged.
            state.CodexAppServerLocationStatus = ParseCodexLocationStatus(message);
        }
        else if (message.StartsWith("Codex app-server startup: degraded", StringComparison.Ordinal))
        {
            state.CodexStartupState = "failed";
            state.CodexAppServerStartStatus = "Failed";
            state.CodexAppServerLocationStatus = ParseCodexLocationStatus(message);
            state.AddFailureCategory("codexStartupFailed");
        }
        else if (string.Equals(message, "Codex app-server startup: not started", StringComparison.Ordinal))
        {
            state.CodexAppServerStartStatus = "NotAttempted";
        }
        else if (string.Equals(message, "Codex app-server runtime auth: managed chatgpt", StringComparison.Ordinal))
        {
            state.CodexRuntimeAuthCategory = "managedChatGpt";
        }
        else if (message.StartsWith("Codex app-server runtime auth:", StringComparison.Ordinal))
        {
            state.CodexRuntimeAuthCategory = Unknown;
        }
        else if (message.StartsWith("Codex app-server startup/auth sync failed:", StringComparison.Ordinal))
        {
            state.CodexStartupState = "failed";
            state.AddFailureCategory("codexStartupFailed");
        }
    }

    /// <summary>
    /// Startup messages are matched by prefix, and recovery messages by substring anywhere in the
    /// text; because of else-if, a message matching a startup prefix is never checked for recovery
    /// text.
    /// </summary>
    private static void ApplyClaudeMessage(StartupTraceSessionState state, string message)
    {
        if (message.StartsWith("ClaudeUsageService: started", StringComparison.Ordinal))
        {
            state.ClaudeStartupState = "started";
        }
        else if (message.StartsWith("ClaudeUsageService: already started", StringComparison.Ordinal))
        {
            state.ClaudeStartupState = "alreadyStarted";
        }
        else if (message.StartsWith(
                     "ClaudeUsageService: no usable Claude credential or disabled, skipped",
                     StringComparison.Ordinal))
        {
            state.ClaudeStartupState = "skipped";
        }
        else if (message.Contains("browserless recovery started", StringComparison.Ordinal))
        {
            state.ClaudeBrowserlessRecoveryState = "started";
        }
        else if (message.Contains("browserless recovery queued usage read", StringComparison.Ordinal) ||
                 message.Contains("browserless recovery finished with", StringComparison.Ordinal))
        {
            // The outcome is decided by a case-sensitive search for "Failed" anywhere in the
            // message; any other queued-read or finished message counts as finished.
            state.ClaudeBrowserlessRecoveryState = message.Contains(
                "Failed",
                StringComparison.Ordinal)
                ? "failed"
                : "finished";
        }
    }

    /// <summary>
    /// Each recognized crash or failure prefix adds one category; AddFailureCategory removes
    /// duplicates, so repeated exceptions of one kind are listed once.
    /// </summary>
    private static void ApplyFailureMessage(StartupTraceSessionState state, string message)
    {
        if (message.StartsWith("OnStartup: exception ", StringComparison.Ordinal))
        {
            state.AddFailureCategory("onStartupException");
        }
        else if (message.StartsWith("DispatcherUnhandledException:", StringComparison.Ordinal))
        {
            state.AddFailureCategory("dispatcherUnhandledException");
        }
        else if (message.StartsWith("AppDomainUnhandledException:", StringComparison.Ordinal))
        {
            state.AddFailureCategory("appDomainUnhandledException");
        }
        else if (message.StartsWith("UnobservedTaskException:", StringComparison.Ordinal))
        {
            state.AddFailureCategory("unobservedTaskException");
        }
        else if (message.StartsWith("Lifecycle recovery failed", StringComparison.Ordinal))
        {
            state.AddFailureCategory("lifecycleRecoveryFailed");
        }
    }

    /// <summary>
    /// Raw lines of one file plus whether the line cap cut it short; Name is the file name without
    /// its folder.
    /// </summary>
    private sealed record StartupTraceFileContent(
        string Name,
        IReadOnlyList<string> Lines,
        bool WasTruncated);

    private sealed record ParsedStartupTraceFile(
        string Name,
        IReadOnlyList<StartupTraceEntry> Entries,
        bool WasTruncated);

    /// <summary>
    /// Half-open range [BeginIndex, EndIndexExclusive) of entries within File.
    /// </summary>
    private readonly record struct StartupTraceSessionSelection(
        ParsedStartupTraceFile File,
        int BeginIndex,
        int EndIndexExclusive);

    private readonly record struct StartupTraceFileReadResult(
        StartupTraceFileReadStatus Status,
        StartupTraceFileContent Content)
    {
        /// <summary>
        /// Absent and Blocked share empty content with an empty name; callers read Content only
        /// when Status is Read.
        /// </summary>
        public static StartupTraceFileReadResult Absent { get; } =
            new(StartupTraceFileReadStatus.Absent, new StartupTraceFileContent(
                string.Empty,
                Array.Empty<string>(),
                false));
        public static StartupTraceFileReadResult Blocked { get; } =
            new(StartupTraceFileReadStatus.Blocked, new StartupTraceFileContent(
                string.Empty,
                Array.Empty<string>(),
                false));

        public static StartupTraceFileReadResult Read(StartupTraceFileContent content)
        {
            return new StartupTraceFileReadResult(StartupTraceFileReadStatus.Read, content);
        }
    }

    /// <summary>
    /// ObservedAt is null and Message is empty for marker and unparseable entries; only Trace
    /// entries carry a timestamp and text.
    /// </summary>
    private readonly record struct StartupTraceEntry(
        StartupTraceEntryKind Kind,
        DateTime? ObservedAt,
        string Message,
        bool WasEntryTruncated)
    {
        public static StartupTraceEntry OmittedMiddleMarker { get; } =
            new(StartupTraceEntryKind.OmittedMiddleMarker, null, string.Empty, false);
        public static StartupTraceEntry UnsafeLine { get; } =
            new(StartupTraceEntryKind.UnsafeLine, null, string.Empty, false);

        public static StartupTraceEntry Trace(
            DateTime observedAt,
            string message,
            bool wasEntryTruncated)
        {
            return new StartupTraceEntry(
                StartupTraceEntryKind.Trace,
                observedAt,
                message,
                wasEntryTruncated);
        }
    }

    private enum StartupTraceEntryKind
    {
        Trace,
        OmittedMiddleMarker,
        UnsafeLine
    }

    private enum StartupTraceFileReadStatus
    {
        Absent,
        Read,
        Blocked
    }

    /// <summary>
    /// Mutable accumulator for one session, written only by the Apply* methods in entry order. The
    /// string defaults ("unknown", "notObserved", and the capitalized "Unknown" for app-server
    /// fields) are reported as-is when no matching message appears.
    /// </summary>
    private sealed class StartupTraceSessionState
    {
        /// <summary>
        /// Insertion-ordered and duplicate-free, so FormatFailureCategories lists categories in
        /// order of first occurrence.
        /// </summary>
        private readonly List<string> _failureCategories = [];

        public DateTime? BeginAt { get; set; }
        public DateTime? ToolbarShownAt { get; set; }
        public DateTime? HardwareStartAt { get; set; }
        public string ToolbarShown { get; set; } = Unknown;
        public string HardwareStartState { get; set; } = NotObserved;
        public string OwnerProcessElevation { get; set; } = Unknown;
        public string SingleInstanceOwnership { get; set; } = Unknown;
        public string StartupGuardState { get; set; } = NotObserved;
        public string StartupRegistrationState { get; set; } = NotObserved;
        public string CodexStartupState { get; set; } = NotObserved;
        public string CodexAppServerStartStatus { get; set; } = "Unknown";
        public string CodexAppServerLocationStatus { get; set; } = "Unknown";
        public string CodexRuntimeAuthCategory { get; set; } = NotObserved;
        public string ClaudeStartupState { get; set; } = NotObserved;
        public string ClaudeBrowserlessRecoveryState { get; set; } = NotObserved;
        public int LifecycleRecoveryCount { get; set; }
        public int SettingsWindowOpenCount { get; set; }
        public int SettingsWindowStaleReferenceCount { get; set; }
        public bool HasOmittedMiddleMarker { get; set; }
        public bool HasTruncatedEvidence { get; set; }
        public bool HasFailure => _failureCategories.Count > 0;

        public void AddFailureCategory(string category)
        {
            if (!_failureCategories.Contains(category))
            {
                _failureCategories.Add(category);
            }
        }

        public void RemoveFailureCategory(string category)
        {
            // Removing a category that is not present does nothing.
            _failureCategories.Remove(category);
        }

        public string FormatFailureCategories()
        {
            // Joined with commas and no spaces, e.g. "hardwareStartFailed,onStartupException";
            // "none" when empty.
            return _failureCategories.Count == 0
                ? "none"
                : string.Join(",", _failureCategories);
        }
    }

    /// <summary>
    /// Assumes the message starts with prefix (the caller checked), so the value starts right after
    /// it and ends at the first ')'. Example: "ToolbarWindow: shown (IsVisible=True)" returns
    /// "true"; "TRUE", an empty value or a missing ')' return "unknown".
    /// </summary>
    private static string ParseTraceBool(string message, string prefix)
    {
        var valueStart = prefix.Length;
        var valueEnd = message.IndexOf(')', valueStart);
        if (valueEnd <= valueStart)
        {
            return Unknown;
        }

        var value = message[valueStart..valueEnd].Trim();
        if (string.Equals(value, "True", StringComparison.Ordinal) ||
            string.Equals(value, "true", StringComparison.Ordinal))
        {
            return "true";
        }

        if (string.Equals(value, "False", StringComparison.Ordinal) ||
            string.Equals(value, "false", StringComparison.Ordinal))
        {
            return "false";
        }

        return Unknown;
    }

    /// <summary>
    /// Same value rules as ParseTraceCategory, but with a fixed Found/NotFound set and the
    /// capitalized "Unknown" used for app-server fields.
    /// </summary>
    private static string ParseCodexLocationStatus(string message)
    {
        const string key = "locationStatus=";
        var valueStart = message.IndexOf(key, StringComparison.Ordinal);
        if (valueStart < 0)
        {
            return "Unknown";
        }

        valueStart += key.Length;
        var valueEnd = message.IndexOfAny([',', ')'], valueStart);
        var value = valueEnd > valueStart
            ? message[valueStart..valueEnd]
            : message[valueStart..];
        return value.Trim() switch
        {
            "Found" => "Found",
            "NotFound" => "NotFound",
            _ => "Unknown"
        };
    }

    /// <summary>
    /// The key may appear anywhere; the value runs to the next comma or ')' or to the end, is
    /// trimmed, and must equal an allowed value exactly. Example: "processElevation=elevated,
    /// singleInstance=owned" yields "elevated" for the first key and "owned" for the second, which
    /// runs to the end.
    /// </summary>
    private static string ParseTraceCategory(
        string message,
        string key,
        IReadOnlyList<string> allowedValues)
    {
        var valueStart = message.IndexOf(key, StringComparison.Ordinal);
        if (valueStart < 0)
        {
            return Unknown;
        }

        valueStart += key.Length;
        var valueEnd = message.IndexOfAny([',', ')'], valueStart);
        var value = valueEnd > valueStart
            ? message[valueStart..valueEnd]
            : message[valueStart..];
        value = value.Trim();
        foreach (var allowedValue in allowedValues)
        {
            if (string.Equals(value, allowedValue, StringComparison.Ordinal))
            {
                return allowedValue;
            }
        }

        return Unknown;
    }

    /// <summary>
    /// A recorded failure alone counts as complete, even if the guard never reported; otherwise a
    /// terminal guard state is required.
    /// </summary>
    private static string ResolveCompleteness(StartupTraceSessionState state)
    {
        if (state.HasFailure)
        {
            return "complete";
        }

        return state.StartupGuardState is "passed" or "recovered" or "failed"
            ? "complete"
            : "partial";
    }

    /// <summary>
    /// Failure takes priority over a passed guard, and the guard over toolbar visibility; without
    /// any of these the session is "incomplete".
    /// </summary>
    private static string ResolveOutcome(StartupTraceSessionState state)
    {
        if (state.HasFailure || state.StartupGuardState == "failed")
        {
            return "startupFailed";
        }

        if (state.StartupGuardState is "passed" or "recovered")
        {
            return "startupGuardPassed";
        }

        return state.ToolbarShown == "true"
            ? "toolbarShown"
            : "incomplete";
    }

    /// <summary>
    /// Negative delays and delays over six hours are reported as unknown. Ranges are half-open: 0.9
    /// s is "under1s", 2.5 s is "1-3s", exactly 10 s is "10-30s".
    /// </summary>
    private static string ResolveDelayBucket(DateTime? beginAt, DateTime? observedAt)
    {
        if (beginAt is null || observedAt is null)
        {
            return Unknown;
        }

        var delay = observedAt.Value - beginAt.Value;
        if (delay < TimeSpan.Zero || delay > TimeSpan.FromHours(6))
        {
            return Unknown;
        }

        var seconds = delay.TotalSeconds;
        if (seconds < 1)
        {
            return "under1s";
        }

        if (seconds < 3)
        {
            return "1-3s";
        }

        if (seconds < 10)
        {
            return "3-10s";
        }

        if (seconds < 30)
        {
            return "10-30s";
        }

        return "over30s";
    }

    /// <summary>
    /// Same buckets as ResolveCountBucket without the over5 option, except that an unknown flag
    /// overrides the count.
    /// </summary>
    private static string ResolveStartupCountBucket(int count, bool unknown)
    {
        if (unknown)
        {
            return Unknown;
        }

        if (count <= 0)
        {
            return "0";
        }

        if (count == 1)
        {
            return "1";
        }

        if (count <= 5)
        {
            return "2-5";
        }

        return count <= 20
            ? "6-20"
            : "over20";
    }

    /// <summary>
    /// overFiveOnly merges everything above 5 into "over5". Example: 7 gives "over5" with it and
    /// "6-20" without it.
    /// </summary>
    private static string ResolveCountBucket(int count, bool overFiveOnly)
    {
        if (count <= 0)
        {
            return "0";
        }

        if (count == 1)
        {
            return "1";
        }

        if (count <= 5)
        {
            return "2-5";
        }

        if (overFiveOnly)
        {
            return "over5";
        }

        return count <= 20
            ? "6-20"
            : "over20";
    }

    /// <summary>
    /// No separate "1" bucket here, so a single skipped line reports as "1-5".
    /// </summary>
    private static string ResolveSkippedUnsafeLineCountBucket(int count)
    {
        if (count <= 0)
        {
            return "0";
        }

        if (count <= 5)
        {
            return "1-5";
        }

        return count <= 20
            ? "6-20"
            : "over20";
    }

    /// <summary>
    /// Without recorded failures, "none" is claimed only for a complete session; a partial one may
    /// have lost failure lines, so it reports "unknown".
    /// </summary>
    private static string ResolveFailureCategories(
        StartupTraceSessionState state,
        string completeness)
    {
        if (state.HasFailure)
        {
            return state.FormatFailureCategories();
        }

        return completeness == "complete"
            ? "none"
            : Unknown;
    }

    /// <summary>
    /// Correlates only sessions that hold the single-instance ownership with a known elevation;
    /// anything else is "unknown". Then a failed guard is checked first, next toolbar visibility,
    /// and last the hardware start state, which is mapped one-to-one.
    /// </summary>
    private static string ResolveOwnerSessionCorrelation(StartupTraceSessionState state)
    {
        if (state.SingleInstanceOwnership != "owned")
        {
            return Unknown;
        }

        if (state.OwnerProcessElevation == Unknown)
        {
            return Unknown;
        }

        if (state.StartupGuardState == "failed")
        {
            return "ownerStartupGuardFailed";
        }

        if (state.ToolbarShown != "true")
        {
            return "ownerWithoutToolbar";
        }

        return state.HardwareStartState switch
        {
            "started" => "ownerToolbarHardwareStarted",
            "queuedOnly" => "ownerToolbarHardwareQueued",
            "skipped" => "ownerToolbarHardwareSkipped",
            "failed" => "ownerToolbarHardwareFailed",
            NotObserved => "ownerToolbarHardwareNotObserved",
            _ => Unknown
        };
    }
}
