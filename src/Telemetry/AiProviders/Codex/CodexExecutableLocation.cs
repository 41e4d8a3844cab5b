/*
 * Finds the codex.exe executable and reports where it came from. CodexExecutableLocator.Locate
 * tries sources in order and stops at the first hit. It takes an explicitly configured path if one
 * is given. Otherwise it tries each PATH directory, then per-user locations under USERPROFILE: VS
 * Code or VS Code Insiders extension folders (the highest parsed version wins), then the .codex
 * sandbox-bin folder. Each attempt yields a CodexExecutableLocationResult whose status separates
 * found, not found and invalid. CodexExecutableLocationDiagnostics turns a result's source into a
 * label and splits KnownPath into the extension or sandbox case by the shape of the path.
 * Environment and file-system access go through injected delegates, so the search logic can run
 * without the real machine.
 */
using System;
using System.IO;

namespace ResourceRadar.AiProviders.Codex;

internal readonly record struct CodexExecutableLocationResult(
    CodexExecutableLocationStatus Status,
    string? ExecutablePath,
    CodexExecutableLocationSource Source,
    string? DetailMessage)
{
    public bool IsFound => Status == CodexExecutableLocationStatus.Found;

    public static CodexExecutableLocationResult Found(string executablePath, CodexExecutableLocationSource source)
    {
        return new CodexExecutableLocationResult(
            CodexExecutableLocationStatus.Found,
            executablePath,
            source,
            DetailMessage: null);
    }

    public static CodexExecutableLocationResult NotFound(string? detailMessage = null)
    {
        return new CodexExecutableLocationResult(
            CodexExecutableLocationStatus.NotFound,
            ExecutablePath: null,
            CodexExecutableLocationSource.None,
            detailMessage);
    }

    /// <summary>
    /// Unlike NotFound, Invalid keeps the rejected path (null when it could not even be normalized)
    /// and its source, so diagnostics can report what was refused and why.
    /// </summary>
    public static CodexExecutableLocationResult Invalid(string? executablePath, CodexExecutableLocationSource source, string detailMessage)
    {
        return new CodexExecutableLocationResult(CodexExecutableLocationStatus.Invalid, executablePath, source, detailMessage);
    }
}

internal static class CodexExecutableLocationDiagnostics
{
    /// <summary>
    /// An absent result gets the same "None" label as a NotFound result, whose source is None.
    /// </summary>
    public static string FormatSource(CodexExecutableLocationResult? location)
    {
        if (location is not { } resolvedLocation)
        {
            return CodexExecutableLocationSource.None.ToString();
        }

        return FormatSource(resolvedLocation);
    }

    /// <summary>
    /// Only KnownPath results are refined. For example,
    /// ...\.vscode\extensions\openai.chatgpt-1.2.3\bin\windows-x86_64\codex.exe gives
    /// "VSCodeExtension". A KnownPath matching neither pattern falls back to "KnownPath".
    /// </summary>
    public static string FormatSource(CodexExecutableLocationResult location)
    {
        if (location.Source == CodexExecutableLocationSource.KnownPath)
        {
            if (IsVsCodeExtensionExecutable(location.ExecutablePath))
            {
                return "VSCodeExtension";
            }

            if (IsSandboxFallbackExecutable(location.ExecutablePath))
            {
                return "SandboxFallback";
            }
        }

        return location.Source.ToString();
    }

    /// <summary>
    /// Both conditions must hold: an extension folder segment from stable or Insiders VS Code, and
    /// the exact bin suffix. The matches are case-insensitive substring and suffix checks on the
    /// normalized copy.
    /// </summary>
    private static bool IsVsCodeExtensionExecutable(string? executablePath)
    {
        if (NormalizeForDiagnostics(executablePath) is not { } normalizedPath)
        {
            return false;
        }

        return (normalizedPath.Contains(
                    @"\.vscode\extensions\openai.chatgpt-",
                    StringComparison.OrdinalIgnoreCase)
                || normalizedPath.Contains(
                    @"\.vscode-insiders\extensions\openai.chatgpt-",
                    StringComparison.OrdinalIgnoreCase))
            && normalizedPath.EndsWith(
                @"\bin\windows-x86_64\codex.exe",
                StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsSandboxFallbackExecutable(string? executablePath)
    {
        if (NormalizeForDiagnostics(executablePath) is not { } normalizedPath)
        {
            return false;
        }

        return normalizedPath.EndsWith(
            @"\.codex\.sandbox-bin\codex.exe",
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Blank input yields null, which makes both pattern checks return false. Forward slashes
    /// become backslashes so the backslash patterns above match either separator.
    /// </summary>
    private static string? NormalizeForDiagnostics(string? executablePath)
    {
        if (string.IsNullOrWhiteSpace(executablePath))
        {
            return null;
        }

        return executablePath.Trim().Replace('/', '\\');
    }
}

internal sealed class CodexExecutableLocator : ICodexExecutableLocator
{
    internal const string ExecutableName = "codex.exe";
    private const string VsCodeExtensionPrefix = "openai.chatgpt-";
    private const string VsCodeExtensionBinSubpath = @"bin\windows-x86_64";
    /// <summary>
    /// Every lookup goes through these four delegates. The public constructor binds them to the
    /// real environment and file system.
    /// </summary>
    private readonly Func<string?, string?> _getEnvironmentVariable;
    private readonly Func<string, bool> _fileExists;
    private readonly Func<string, bool> _directoryExists;
    private readonly Func<string, string[]> _enumerateDirectories;

    public CodexExecutableLocator()
        : this(
            Environment.GetEnvironmentVariable,
            File.Exists,
            Directory.Exists,
            path =>
            {
                // Any failure while listing a folder, such as access denied, yields an empty list,
                // so the extension search skips that folder instead of throwing.
                try
                {
                    return Directory.Exists(path)
                        ? Directory.GetDirectories(path)
                        : Array.Empty<string>();
                }
                catch
                {
                    return Array.Empty<string>();
                }
            })
    {
    }

    /// <summary>
    /// All four delegates are required; a null throws ArgumentNullException.
    /// </summary>
    internal CodexExecutableLocator(
        Func<string?, string?> getEnvironmentVariable,
        Func<string, bool> fileExists,
        Func<string, bool> directoryExists,
        Func<string, string[]> enumerateDirectories)
    {
        _getEnvironmentVariable = getEnvironmentVariable ?? throw new ArgumentNullException(nameof(getEnvironmentVariable));
        _fileExists = fileExists ?? throw new ArgumentNullException(nameof(fileExists));
        _directoryExists = directoryExists ?? throw new ArgumentNullException(nameof(directoryExists));
        _enumerateDirectories = enumerateDirectories ?? throw new ArgumentNullException(nameof(enumerateDirectories));
    }

    /// <summary>
    /// A non-blank explicit path decides the outcome on its own. If it is invalid, there is no
    /// fallback to PATH or the known paths.
    /// </summary>
    public CodexExecutableLocationResult Locate(string? explicitExecutablePath = null)
    {
        if (!string.IsNullOrWhiteSpace(explicitExecutablePath))
        {
            return LocateExplicit(explicitExecutablePath);
        }

        var pathResult = LocateFromPath();
        if (pathResult.IsFound)
        {
            return pathResult;
        }

        var knownPathResult = LocateFromKnownPaths();
        if (knownPathResult.IsFound)
        {
            return knownPathResult;
        }

        // When neither source finds the file, the PATH result is returned. Its detail (the first
        // invalid PATH entry, or "not found on PATH") is more informative than the known-path
        // NotFound, which carries no message.
        return pathResult;
    }

    /// <summary>
    /// A VS Code extension executable takes precedence over the sandbox copy. A missing USERPROFILE
    /// skips both.
    /// </summary>
    private CodexExecutableLocationResult LocateFromKnownPaths()
    {
        var userProfile = _getEnvironmentVariable("USERPROFILE");
        if (string.IsNullOrWhiteSpace(userProfile))
        {
            return CodexExecutableLocationResult.NotFound();
        }

        var vscodeResult = LocateFromExtensionsDirectories(
            Path.Combine(userProfile, ".vscode", "extensions"),
            Path.Combine(userProfile, ".vscode-insiders", "extensions"));

        if (vscodeResult.IsFound)
        {
            return vscodeResult;
        }

        var sandboxCandidate = Path.Combine(userProfile, ".codex", ".sandbox-bin", ExecutableName);
        if (_fileExists(sandboxCandidate))
        {
            return CodexExecutableLocationResult.Found(sandboxCandidate, CodexExecutableLocationSource.KnownPath);
        }

        return CodexExecutableLocationResult.NotFound();
    }

    /// <summary>
    /// Scans every extension folder whose name starts with the prefix and has codex.exe in its bin
    /// subfolder, across all given directories. The first candidate is always taken, and a later
    /// one replaces it only if its version is strictly greater. On equal versions the earlier
    /// directory (.vscode before .vscode-insiders) wins.
    /// </summary>
    private CodexExecutableLocationResult LocateFromExtensionsDirectories(params string[] extensionsDirs)
    {
        string? bestPath = null;
        Version? bestVersion = null;

        foreach (var extensionsDir in extensionsDirs)
        {
            var directories = _enumerateDirectories(extensionsDir);
            foreach (var directory in directories)
            {
                var name = Path.GetFileName(directory);
                if (!name.StartsWith(VsCodeExtensionPrefix, StringComparison.OrdinalIgnoreCase))
                    continue;

                var candidate = Path.Combine(directory, VsCodeExtensionBinSubpath, ExecutableName);
                if (!_fileExists(candidate))
                    continue;

                // For example, openai.chatgpt-0.4.10-win32-x64 gives suffix "0.4.10-win32-x64",
                // whose first parsable part yields version 0.4.10.
                var suffix = name.Substring(VsCodeExtensionPrefix.Length);
                var version = ParseVersionFromExtensionSuffix(suffix);
                if (bestPath == null || CompareVersions(version, bestVersion) > 0)
                {
                    bestPath = candidate;
                    bestVersion = version;
                }
            }
        }

        if (bestPath == null)
        {
            return CodexExecutableLocationResult.NotFound();
        }

        return CodexExecutableLocationResult.Found(bestPath, CodexExecutableLocationSource.KnownPath);
    }

    /// <summary>
    /// Returns the first dash-separated part that Version.TryParse accepts. Version needs at least
    /// major.minor, so a part like "5" is skipped. Null means no part parsed.
    /// </summary>
    private static Version? ParseVersionFromExtensionSuffix(string suffix)
    {
        var parts = suffix.Split('-');
        foreach (var part in parts)
        {
            if (Version.TryParse(part, out var v))
                return v;
        }
        return null;
    }

    /// <summary>
    /// A null version ranks below any parsed version and two nulls are equal, so an unversioned
    /// folder never replaces a versioned one.
    /// </summary>
    private static int CompareVersions(Version? a, Version? b)
    {
        if (a is null && b is null) return 0;
        if (a is null) return -1;
        if (b is null) return 1;
        return a.CompareTo(b);
    }

    /// <summary>
    /// A bare "codex" file name gets ".exe" appended, so C:\tools\codex becomes C:\tools\codex.exe.
    /// Any other file name is rejected. A missing file counts as Invalid here, not NotFound.
    /// </summary>
    private CodexExecutableLocationResult LocateExplicit(string explicitExecutablePath)
    {
        if (!TryNormalizePath(explicitExecutablePath, out var normalizedPath, out var failureMessage))
        {
            return CodexExecutableLocationResult.Invalid(
                null,
                CodexExecutableLocationSource.ExplicitPath,
                failureMessage ?? "Configured Codex executable path is invalid.");
        }

        var executableName = Path.GetFileName(normalizedPath);
        if (string.Equals(executableName, "codex", StringComparison.OrdinalIgnoreCase))
        {
            normalizedPath += ".exe";
            executableName = Path.GetFileName(normalizedPath);
        }

        if (!string.Equals(executableName, ExecutableName, StringComparison.OrdinalIgnoreCase))
        {
            return CodexExecutableLocationResult.Invalid(
                normalizedPath,
                CodexExecutableLocationSource.ExplicitPath,
                "Configured Codex executable path must point to codex.exe.");
        }

        return ValidateCandidate(
            normalizedPath,
            CodexExecutableLocationSource.ExplicitPath,
            missingIsInvalid: true);
    }

    /// <summary>
    /// Walks PATH entries in order and returns the first codex.exe that exists. It skips entries
    /// that cannot be normalized and skips the sandbox copy, which is only reached through the
    /// known-path search after VS Code. The first Invalid hit (for example a directory named
    /// codex.exe) is kept for reporting if nothing is found.
    /// </summary>
    private CodexExecutableLocationResult LocateFromPath()
    {
        var pathValue = _getEnvironmentVariable("PATH");
        if (string.IsNullOrWhiteSpace(pathValue))
        {
            return CodexExecutableLocationResult.NotFound("PATH did not contain a usable codex.exe entry.");
        }

        CodexExecutableLocationResult? firstInvalid = null;
        foreach (var entry in pathValue.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            if (!TryNormalizePath(entry, out var normalizedDirectory, out var _))
            {
                continue;
            }

            var candidatePath = Path.Combine(normalizedDirectory, ExecutableName);
            if (IsSandboxExecutablePath(candidatePath))
            {
                continue;
            }

            var candidateResult = ValidateCandidate(
                candidatePath,
                CodexExecutableLocationSource.PathEnvironment,
                missingIsInvalid: false);

            if (candidateResult.Status == CodexExecutableLocationStatus.Found)
            {
                return candidateResult;
            }

            if (candidateResult.Status == CodexExecutableLocationStatus.Invalid && firstInvalid == null)
            {
                firstInvalid = candidateResult;
            }
        }

        return firstInvalid ?? CodexExecutableLocationResult.NotFound("codex.exe was not found on PATH.");
    }

    /// <summary>
    /// Both paths go through full-path normalization and a case-insensitive comparison, so casing
    /// or relative-form differences still match.
    /// </summary>
    private bool IsSandboxExecutablePath(string candidatePath)
    {
        var userProfile = _getEnvironmentVariable("USERPROFILE");
        if (string.IsNullOrWhiteSpace(userProfile))
        {
            return false;
        }

        var sandboxPath = Path.Combine(userProfile, ".codex", ".sandbox-bin", ExecutableName);
        return TryNormalizePath(candidatePath, out var normalizedCandidate, out _)
            && TryNormalizePath(sandboxPath, out var normalizedSandbox, out _)
            && string.Equals(normalizedCandidate, normalizedSandbox, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// File existence is checked before the directory case. missingIsInvalid decides whether an
    /// absent path is a plain NotFound (PATH probing) or an Invalid with a message (explicit
    /// configuration).
    /// </summary>
    private CodexExecutableLocationResult ValidateCandidate(string candidatePath, CodexExecutableLocationSource source, bool missingIsInvalid)
    {
        if (_fileExists(candidatePath))
        {
            return CodexExecutableLocationResult.Found(candidatePath, source);
        }

        if (_directoryExists(candidatePath))
        {
            return CodexExecutableLocationResult.Invalid(
                candidatePath,
                source,
                "Resolved Codex executable path points to a directory, not a file.");
        }

        if (!missingIsInvalid)
        {
            return CodexExecutableLocationResult.NotFound();
        }

        return CodexExecutableLocationResult.Invalid(
            candidatePath,
            source,
            "Resolved Codex executable path was not found.");
    }

    /// <summary>
    /// Callers pass non-null strings; the null-forgiving operator relies on that. Whitespace is
    /// trimmed first, then quotes, and the result is resolved against the current directory.
    /// </summary>
    private static bool TryNormalizePath(string? rawPath, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out string? normalizedPath, out string? detailMessage)
    {
        normalizedPath = null;
        detailMessage = null;

        var trimmedPath = rawPath!.Trim();
        if (trimmedPath.Length == 0)
        {
            detailMessage = "Codex executable path cannot be empty.";
            return false;
        }

        // Quotes are stripped from both ends, as PATH entries may carry them: "C:\Tools" becomes
        // C:\Tools. A value made only of quotes is rejected as empty.
        trimmedPath = trimmedPath.Trim('"');
        if (trimmedPath.Length == 0)
        {
            detailMessage = "Codex executable path cannot be empty.";
            return false;
        }

        try
        {
            normalizedPath = Path.GetFullPath(trimmedPath);
            return true;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            detailMessage = ex.Message;
            return false;
        }
    }
}
