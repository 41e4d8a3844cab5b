/*
 * Builds one-line trace messages for the Codex app-server's startup, runtime auth, reconnect and
 * repeated-issue diagnostics, and defines the options value that holds the repeat suppression
 * window. The formatter keeps no state: each method reads one state or result value and turns
 * absent or blank fields into placeholder words such as "none", "unknown" or "Timeout", so each
 * message keeps a fixed key=value shape. The issue record carries first- and last-seen times plus
 * repeat and suppressed counts, which the rollup message prints. The rollup and recovery messages
 * format timestamps with the round-trip "O" pattern under the invariant culture.
 */
using System;
using System.Globalization;

namespace ResourceRadar.AiProviders.Codex;

internal readonly record struct CodexAppServerRuntimeDiagnosticOptions
{
    public CodexAppServerRuntimeDiagnosticOptions(TimeSpan repeatSuppressionWindow)
    {
        // A zero window is accepted. A negative one throws before the property is set, so a value
        // built through this constructor never holds a negative window.
        if (repeatSuppressionWindow < TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(repeatSuppressionWindow));
        }

        RepeatSuppressionWindow = repeatSuppressionWindow;
    }

    public TimeSpan RepeatSuppressionWindow { get; }

    /// <summary>
    /// Each read builds a fresh value with a 30-second window.
    /// </summary>
    public static CodexAppServerRuntimeDiagnosticOptions Default => new(repeatSuppressionWindow: TimeSpan.FromSeconds(30));
}

/// <summary>
/// 1 件の repeat chain をまとめた issue。
/// `Recovered` 転送時に suppressed count を含められるように保持する。
/// </summary>
internal readonly record struct CodexAppServerRuntimeDiagnosticIssue(
    CodexAppServerRuntimeDiagnosticIssueKind Kind,
    CodexAppServerRuntimeAuthReadStatus ReadStatus,
    CodexAppServerReconnectStatus ReconnectStatus,
    int ReconnectAttemptCount,
    CodexAppServerRuntimeDisconnectReason? DisconnectReason,
    CodexAppServerAccountBootstrapStatus? BootstrapStatus,
    CodexAppServerStartupState StartupState,
    string? AuthMode,
    string? DetailMessage,
    DateTime FirstSeenUtc,
    DateTime LastSeenUtc,
    int RepeatCount,
    int SuppressedRepeatCount,
    DateTime? LastReportedAtUtc);

/// <summary>
/// Each method returns a single line and never writes it anywhere itself.
/// </summary>
internal static class CodexAppServerRuntimeDiagnosticFormatter
{
    public static string FormatStartupTrace(CodexAppServerStartupState startupState)
    {
        var startStatus = startupState.ProcessStartStatus?.ToString() ?? "None";
        var locationStatus = startupState.ExecutableLocation?.Status.ToString() ?? "None";
        var source = CodexExecutableLocationDiagnostics.FormatSource(startupState.ExecutableLocation);
        var detail = string.IsNullOrWhiteSpace(startupState.DetailMessage) ? "none" : startupState.DetailMessage;
        var path = startupState.ExecutableLocation?.ExecutablePath ?? "unknown";

        // IsStarted is checked first, so a state flagged both started and degraded reads as
        // started. Only the degraded form includes the detail text, and a state that is neither
        // gets a fixed message with no fields.
        return startupState.IsStarted
            ? $"Codex app-server startup: started (startStatus={startStatus}, locationStatus={locationStatus}, source={source}, path={path})"
            : startupState.IsDegraded
                ? $"Codex app-server startup: degraded (startStatus={startStatus}, locationStatus={locationStatus}, source={source}, path={path}, detail={detail})"
                : "Codex app-server startup: not started";
    }

    public static string FormatRuntimeAuthTrace(CodexAppServerRuntimeAuthReadResult result)
    {
        // With an auth result present, the call goes to the overload below. Without one, a missing
        // disconnect reason is printed as "Timeout".
        return result.HasAuthResult
            ? FormatRuntimeAuthTrace(result.AuthResult!.Value)
            : $"Codex app-server runtime auth: unavailable ({result.InitialDisconnectReason?.ToString() ?? "Timeout"}, detail={(string.IsNullOrWhiteSpace(result.DetailMessage) ? "none" : result.DetailMessage)})";
    }

    public static string FormatRuntimeAuthTrace(CodexAppServerRuntimeAuthResult result)
    {
        if (result.IsSuccess)
        {
            // Each known auth state maps to fixed text. Any other value throws
            // InvalidOperationException instead of producing a message.
            return result.RuntimeAuthState switch
            {
                CodexAppServerRuntimeAuthStateKind.LoggedOut => "Codex app-server runtime auth: logged out",
                CodexAppServerRuntimeAuthStateKind.UnsupportedApiKey => "Codex app-server runtime auth: unsupported key mode",
                CodexAppServerRuntimeAuthStateKind.ManagedChatGpt => "Codex app-server runtime auth: managed chatgpt",
                CodexAppServerRuntimeAuthStateKind.HostOwnedChatGptAuthTokens => "Codex app-server runtime auth: host-owned chatgpt auth tokens",
                _ => throw new InvalidOperationException($"Unsupported runtime auth state: {result.RuntimeAuthState}.")
            };
        }

        var detail = string.IsNullOrWhiteSpace(result.DetailMessage) ? "none" : result.DetailMessage;
        // Among failures, only BootstrapFailed reports the bootstrap status. Every other failure
        // status falls through to the unknown-auth-mode message.
        if (result.Status == CodexAppServerRuntimeAuthStatus.BootstrapFailed)
        {
            return $"Codex app-server runtime auth: bootstrap failed ({result.BootstrapStatus}, detail={detail})";
        }

        // The raw auth-mode string is preferred over the parsed value. "unknown" is used when the
        // account state is null or both strings are null.
        var authMode = result.AccountState?.AuthMode.RawValue ?? result.AccountState?.AuthMode.Value ?? "unknown";
        return $"Codex app-server runtime auth: unknown auth mode ({authMode}, detail={detail})";
    }

    public static string FormatReconnectTrace(CodexAppServerRuntimeAuthReadResult result)
    {
        var initialReason = result.InitialDisconnectReason?.ToString() ?? "Unknown";
        var detail = string.IsNullOrWhiteSpace(result.DetailMessage) ? "none" : result.DetailMessage;
        // Zero attempts print "none". Otherwise each attempt's backoff is rounded to whole
        // milliseconds and the values are joined by commas, so delays of 250 ms and 1.5 s give
        // "250,1500".
        var backoffMs = result.ReconnectAttemptCount == 0
            ? "none"
            : string.Join(",", Array.ConvertAll(result.ReconnectAttempts, attempt => attempt.BackoffDelay.TotalMilliseconds.ToString("0", CultureInfo.InvariantCulture)));

        // Only Recovered yields the recovered wording, which omits the detail. Every other
        // reconnect status is reported as failed, with the detail included.
        return result.ReconnectStatus == CodexAppServerReconnectStatus.Recovered
            ? $"Codex app-server reconnect: recovered (initialReason={initialReason}, attempts={result.ReconnectAttemptCount}, backoffMs={backoffMs})"
            : $"Codex app-server reconnect: failed (initialReason={initialReason}, attempts={result.ReconnectAttemptCount}, backoffMs={backoffMs}, detail={detail})";
    }

    /// <summary>
    /// Null reason and bootstrap status print as "none". The field order matches FormatRecovery so
    /// both lines can be compared side by side.
    /// </summary>
    public static string FormatIssueRollup(CodexAppServerRuntimeDiagnosticIssue issue)
    {
        return string.Format(
            CultureInfo.InvariantCulture,
            "Codex app-server diagnostic: active issue (kind={0}, reason={1}, bootstrap={2}, repeats={3}, suppressed={4}, firstSeenUtc={5:O}, lastSeenUtc={6:O})",
            issue.Kind,
            issue.DisconnectReason?.ToString() ?? "none",
            issue.BootstrapStatus?.ToString() ?? "none",
            issue.RepeatCount,
            issue.SuppressedRepeatCount,
            issue.FirstSeenUtc,
            issue.LastSeenUtc);
    }

    /// <summary>
    /// Repeats the issue fields in the same order and adds the recovery time as the last field.
    /// </summary>
    public static string FormatRecovery(CodexAppServerRuntimeDiagnosticRecovery recovery)
    {
        return string.Format(
            CultureInfo.InvariantCulture,
            "Codex app-server diagnostic: recovered (kind={0}, reason={1}, bootstrap={2}, repeats={3}, suppressed={4}, firstSeenUtc={5:O}, lastSeenUtc={6:O}, recoveredAtUtc={7:O})",
            recovery.Kind,
            recovery.DisconnectReason?.ToString() ?? "none",
            recovery.BootstrapStatus?.ToString() ?? "none",
            recovery.RepeatCount,
            recovery.SuppressedRepeatCount,
            recovery.FirstSeenUtc,
            recovery.LastSeenUtc,
            recovery.RecoveredAtUtc);
    }
}
