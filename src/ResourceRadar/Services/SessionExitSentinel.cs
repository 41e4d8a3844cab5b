using System;
using System.IO;
using System.Text;

namespace ResourceRadar;

/// <summary>
/// Detects unexpected app process exits by using a per-session sentinel file.
///
/// At startup, <see cref="BeginSession"/> is called with the marker file path.
/// It returns whether the previous session ended unexpectedly (the prior marker
/// file was still present, meaning the process ended without calling
/// <see cref="MarkCleanExit"/>).
/// </summary>
internal static class SessionExitSentinel
{
    /// <summary>The file name of the session marker.</summary>
    internal const string FileName = "session-active.marker";

    /// <summary>Previous session ended cleanly (normal shutdown, tray exit, etc.).</summary>
    internal const string PreviousExitClean = "cleanExit";

    /// <summary>Previous session was terminated unexpectedly (task manager kill, crash, external kill).</summary>
    internal const string PreviousExitUnexpected = "unexpectedExit";

    /// <summary>Cannot determine the previous exit state (e.g. invalid marker path or file access failure).</summary>
    internal const string PreviousExitUnknown = "unknown";

    private static readonly Encoding Utf8NoBom = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);

    /// <summary>Returns the default sentinel path under the user's local application data.</summary>
    internal static string GetDefaultMarkerPath()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ResourceRadar",
            FileName);
    }

    /// <summary>
    /// Starts a new session: reports <see cref="PreviousExitClean"/> when no prior
    /// marker file was found, or <see cref="PreviousExitUnexpected"/> when the prior
    /// marker file still existed, then writes the current marker.
    /// </summary>
    /// <returns><see cref="PreviousExitClean"/>, <see cref="PreviousExitUnexpected"/> or <see cref="PreviousExitUnknown"/>.</returns>
    internal static string BeginSession(string markerPath)
    {
        if (string.IsNullOrWhiteSpace(markerPath))
        {
            return PreviousExitUnknown;
        }

        try
        {
            // A relative path resolves against the current directory. A root path has no directory
            // name and is reported as unknown.
            var fullMarkerPath = Path.GetFullPath(markerPath);
            var directory = Path.GetDirectoryName(fullMarkerPath);
            if (string.IsNullOrWhiteSpace(directory))
            {
                return PreviousExitUnknown;
            }

            // Needed for the write below. A missing folder just means no marker, so the first run
            // reports a clean exit.
            Directory.CreateDirectory(directory);

            // The check must come before the write, which always leaves a marker. In the other
            // order every start would report an unexpected exit.
            var previousExitState = File.Exists(fullMarkerPath)
                ? PreviousExitUnexpected
                : PreviousExitClean;

            // Only the file's presence is read back. The timestamp content is never read here.
            File.WriteAllText(fullMarkerPath, DateTime.UtcNow.ToString("o"), Utf8NoBom);
            return previousExitState;
        }
        catch
        {
            // Any path or I/O failure yields unknown instead of throwing to the caller.
            return PreviousExitUnknown;
        }
    }

    /// <summary>
    /// Marks the started session as cleanly finished by deleting the marker.
    /// </summary>
    internal static void MarkCleanExit(string markerPath)
    {
        if (string.IsNullOrWhiteSpace(markerPath))
        {
            return;
        }

        try
        {
            var fullMarkerPath = Path.GetFullPath(markerPath);
            if (File.Exists(fullMarkerPath))
            {
                File.Delete(fullMarkerPath);
            }
        }
        catch
        {
            // Best-effort deletion; leave the marker for the next startup if the file is locked.
        }
    }
}
