/*
 * Keeps a best-effort startup trace log with a bounded size. StartNewSession shifts the previous
 * logs down a chain of three numbered archives and moves the active file into the first, and
 * WriteEntry appends timestamped, length-limited lines to the active file. Whenever a file exceeds
 * its size limit, CompactFileIfNeeded rewrites it as the oldest lines up to a head budget, an
 * omission marker, then the newest lines up to a tail budget. Every public entry point swallows
 * exceptions, so logging problems never reach the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ResourceRadar
{
    internal static class StartupTraceLog
    {
        internal const string ActiveFileName = "startup-trace.log";
        /// <summary>
        /// The 128 KiB head plus the 352 KiB tail is 480 KiB, below this 512 KiB limit, so a
        /// freshly compacted file does not trip compaction again on the next write.
        /// </summary>
        internal const long MaxFileBytes = 512L * 1024L;
        internal const int HeadMaxBytes = 128 * 1024;
        internal const int TailMaxBytes = 352 * 1024;
        internal const int MaxEntryMessageBytes = 8 * 1024;
        internal const string OmittedMiddleMarker = "[startup-trace omitted middle]";
        internal const string EntryTruncatedMarker = " [startup-trace entry truncated]";

        /// <summary>
        /// 8192 + 512 = 8704 bytes. A written line is at most the 26-byte timestamp prefix plus an
        /// 8192-byte message, so compaction does not cut lines that were already limited at write
        /// time.
        /// </summary>
        private const int MaxRetainedLineBytes = MaxEntryMessageBytes + 512;

        private static readonly Encoding Utf8NoBom = new UTF8Encoding(false);
        private static readonly string[] ArchiveFileNames = { "startup-trace.1.log", "startup-trace.2.log", "startup-trace.3.log" };

        internal static string GetDefaultRootPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ResourceRadar");
        }

        internal static string GetActiveLogPath(string rootPath)
        {
            return Path.Combine(rootPath, ActiveFileName);
        }

        internal static string GetArchiveLogPath(string rootPath, int archiveNumber)
        {
            if (archiveNumber < 1 || archiveNumber > ArchiveFileNames.Length)
            {
                throw new ArgumentOutOfRangeException("archiveNumber");
            }

            // Numbers 1 to 3 index the archive name table, and the result is a full path.
            return Path.GetFullPath(Path.Combine(rootPath, ArchiveFileNames[archiveNumber - 1]));
        }

        internal static void StartNewSession(string activeLogPath)
        {
            if (string.IsNullOrWhiteSpace(activeLogPath))
            {
                return;
            }

            try
            {
                var fullPath = Path.GetFullPath(activeLogPath);
                var directory = Path.GetDirectoryName(fullPath);
                if (string.IsNullOrWhiteSpace(directory))
                {
                    return;
                }

                Directory.CreateDirectory(directory);
                // Archives are placed in the directory of the active log.
                RotatePreviousSessions(directory, fullPath);
            }
            catch
            {
                // Startup diagnostics are best-effort and must never block app startup.
            }
        }

        internal static void WriteEntry(string activeLogPath, string message)
        {
            if (string.IsNullOrWhiteSpace(activeLogPath))
            {
                return;
            }

            try
            {
                var fullPath = Path.GetFullPath(activeLogPath);
                var directory = Path.GetDirectoryName(fullPath);
                if (string.IsNullOrWhiteSpace(directory))
                {
                    return;
                }

                Directory.CreateDirectory(directory);

                // A null message makes GetByteCount throw, so the entry is dropped by the catch
                // below.
                var safeMessage = LimitUtf8Text(message, MaxEntryMessageBytes, EntryTruncatedMarker);
                // The timestamp uses local time with millisecond precision.
                var line = string.Format("[{0:yyyy-MM-dd HH:mm:ss.fff}] {1}{2}", DateTime.Now, safeMessage, Environment.NewLine);
                File.AppendAllText(fullPath, line, Utf8NoBom);
                // Called after every append; it reads the whole file only when the file is over
                // the limit.
                CompactFileIfNeeded(fullPath);
            }
            catch
            {
                // Startup diagnostics are best-effort and must never block app startup.
            }
        }

        internal static void CompactFileIfNeeded(string activeLogPath)
        {
            if (string.IsNullOrWhiteSpace(activeLogPath))
            {
                return;
            }

            try
            {
                var fullPath = Path.GetFullPath(activeLogPath);
                var fileInfo = new FileInfo(fullPath);
                if (!fileInfo.Exists || fileInfo.Length <= MaxFileBytes)
                {
                    return;
                }

                var lines = File.ReadAllLines(fullPath, Utf8NoBom);
                if (lines.Length == 0)
                {
                    return;
                }

                int nextTailCandidateIndex;
                // The tail search stops at the index where the head stopped, so no line appears in
                // both halves.
                var headLines = SelectHeadLines(lines, out nextTailCandidateIndex);
                var tailLines = SelectTailLines(lines, nextTailCandidateIndex);
                var rewrittenLines = new List<string>(headLines.Count + tailLines.Count + 1);
                rewrittenLines.AddRange(headLines);
                // The marker is added even when the tail is empty because the head took every
                // line.
                rewrittenLines.Add(OmittedMiddleMarker);
                rewrittenLines.AddRange(tailLines);

                File.WriteAllLines(fullPath, rewrittenLines, Utf8NoBom);
            }
            catch
            {
                // Startup diagnostics are best-effort and must never block app startup.
            }
        }

        private static void RotatePreviousSessions(string rootPath, string activeLogPath)
        {
            // The oldest archive is cleared first and each older slot is filled before the newer
            // one moves into it, so no archive overwrites one that has not moved yet.
            TryDeleteArchive(rootPath, 3);
            TryMoveArchive(rootPath, 2, 3);
            TryMoveArchive(rootPath, 1, 2);

            if (!File.Exists(activeLogPath))
            {
                return;
            }

            // Compacting both before and after the move bounds the archive's size even if the
            // first compaction failed to rewrite the file.
            CompactFileIfNeeded(activeLogPath);
            var archivePath = GetArchiveLogPath(rootPath, 1);
            // Unlike the archive moves, a failure here is not caught locally; StartNewSession's
            // catch absorbs it.
            File.Move(activeLogPath, archivePath, true);
            CompactFileIfNeeded(archivePath);
        }

        private static void TryDeleteArchive(string rootPath, int archiveNumber)
        {
            try
            {
                var archivePath = GetArchiveLogPath(rootPath, archiveNumber);
                if (File.Exists(archivePath))
                {
                    File.Delete(archivePath);
                }
            }
            catch
            {
                // Startup diagnostics are best-effort and must never block app startup.
            }
        }

        private static void TryMoveArchive(string rootPath, int sourceArchiveNumber, int destinationArchiveNumber)
        {
            try
            {
                var sourcePath = GetArchiveLogPath(rootPath, sourceArchiveNumber);
                if (!File.Exists(sourcePath))
                {
                    return;
                }

                var destinationPath = GetArchiveLogPath(rootPath, destinationArchiveNumber);
                File.Move(sourcePath, destinationPath, true);
                CompactFileIfNeeded(destinationPath);
            }
            catch
            {
                // Startup diagnostics are best-effort and must never block app startup.
            }
        }

        private static List<string> SelectHeadLines(string[] lines, out int nextTailCandidateIndex)
        {
            var selected = new List<string>();
            var selectedBytes = 0;
            var index = 0;

            for (; index < lines.Length; index++)
            {
                var line = LimitUtf8Text(lines[index], MaxRetainedLineBytes, EntryTruncatedMarker);
                var lineBytes = GetLineBytes(line);
                // The Count check keeps at least one line even when that first line exceeds the
                // budget on its own.
                if (selected.Count > 0 && selectedBytes + lineBytes > HeadMaxBytes)
                {
                    break;
                }

                selected.Add(line);
                selectedBytes += lineBytes;
            }

            nextTailCandidateIndex = index;
            return selected;
        }

        private static List<string> SelectTailLines(string[] lines, int minIndex)
        {
            var selected = new List<string>();
            var selectedBytes = 0;

            // Walks backwards from the newest line so the budget keeps the most recent lines, then
            // reverses them to restore file order.
            for (var index = lines.Length - 1; index >= minIndex; index--)
            {
                var line = LimitUtf8Text(lines[index], MaxRetainedLineBytes, EntryTruncatedMarker);
                var lineBytes = GetLineBytes(line);
                if (selected.Count > 0 && selectedBytes + lineBytes > TailMaxBytes)
                {
                    break;
                }

                selected.Add(line);
                selectedBytes += lineBytes;
            }

            selected.Reverse();
            return selected;
        }

        private static int GetLineBytes(string line)
        {
            // The newline bytes are counted too, because WriteAllLines writes one after every
            // line.
            return Utf8NoBom.GetByteCount(line) + Utf8NoBom.GetByteCount(Environment.NewLine);
        }

        private static string LimitUtf8Text(string value, int maxBytes, string marker)
        {
            if (Utf8NoBom.GetByteCount(value) <= maxBytes)
            {
                return value;
            }

            var markerBytes = Utf8NoBom.GetByteCount(marker);
            // With maxBytes 8192 and the 32-byte entry marker, content gets 8160 bytes, so the
            // marked result never exceeds maxBytes unless the marker alone is larger.
            var contentBytes = Math.Max(0, maxBytes - markerBytes);
            var builder = new StringBuilder(value.Length);
            var usedBytes = 0;

            for (var index = 0; index < value.Length;)
            {
                var elementLength = 1;
                // A surrogate pair is copied whole so truncation never splits a code point; a lone
                // surrogate is treated as a single element.
                if (char.IsHighSurrogate(value[index])
                    && index + 1 < value.Length
                    && char.IsLowSurrogate(value[index + 1]))
                {
                    elementLength = 2;
                }

                var elementText = value.Substring(index, elementLength);
                var elementBytes = Utf8NoBom.GetByteCount(elementText);
                // Stops at the first element that does not fit, so the kept text is always a
                // prefix of the input.
                if (usedBytes + elementBytes > contentBytes)
                {
                    break;
                }

                builder.Append(elementText);
                usedBytes += elementBytes;
                index += elementLength;
            }

            builder.Append(marker);
            return builder.ToString();
        }
    }
}
