/*
 * Reports the outcome of reading the runtime auth state across any reconnect attempts. Completed
 * wraps the auth result and copies its startup state and detail message. TimedOut has no auth
 * result and takes a caller-supplied message. Both factories require a non-null attempts array,
 * and the derived properties read from that array and from the optional auth result.
 */
using System;

namespace ResourceRadar.AiProviders.Codex;

internal readonly record struct CodexAppServerRuntimeAuthReadResult
{
    public CodexAppServerRuntimeAuthReadResult(
        CodexAppServerRuntimeAuthReadStatus Status,
        CodexAppServerRuntimeAuthResult? AuthResult,
        CodexAppServerStartupState StartupState,
        CodexAppServerReconnectStatus ReconnectStatus,
        CodexAppServerReconnectAttempt[] ReconnectAttempts,
        string DetailMessage)
    {
        this.Status = Status;
        this.AuthResult = AuthResult;
        this.StartupState = StartupState;
        this.ReconnectStatus = ReconnectStatus;
        this.ReconnectAttempts = ReconnectAttempts;
        this.DetailMessage = DetailMessage;
    }

    public CodexAppServerRuntimeAuthReadStatus Status { get; init; }

    public CodexAppServerRuntimeAuthResult? AuthResult { get; init; }

    public CodexAppServerStartupState StartupState { get; init; }

    public CodexAppServerReconnectStatus ReconnectStatus { get; init; }

    public CodexAppServerReconnectAttempt[] ReconnectAttempts { get; init; }

    public string DetailMessage { get; init; }

    public bool HasAuthResult => AuthResult != null;

    /// <summary>
    /// False when AuthResult is null, so every TimedOut result reports failure here.
    /// </summary>
    public bool IsSuccess => AuthResult?.IsSuccess ?? false;

    public int ReconnectAttemptCount => ReconnectAttempts.Length;

    /// <summary>
    /// The first recorded attempt holds the disconnect that started the reconnect sequence; null
    /// when the read finished on its first try without a disconnect.
    /// </summary>
    public CodexAppServerRuntimeDisconnectReason? InitialDisconnectReason =>
        ReconnectAttempts.Length > 0 ? ReconnectAttempts[0].DisconnectReason : null;

    /// <summary>
    /// Used both for clean first-try results and for results returned after reconnects ran out. The
    /// reconnect status is chosen by the caller, not derived from authResult.
    /// </summary>
    public static CodexAppServerRuntimeAuthReadResult Completed(
        CodexAppServerRuntimeAuthResult authResult,
        CodexAppServerReconnectStatus reconnectStatus,
        CodexAppServerReconnectAttempt[] reconnectAttempts)
    {
        if (reconnectAttempts == null)
        {
            throw new ArgumentNullException(nameof(reconnectAttempts));
        }

        return new CodexAppServerRuntimeAuthReadResult(
            CodexAppServerRuntimeAuthReadStatus.Completed,
            authResult,
            authResult.StartupState,
            reconnectStatus,
            reconnectAttempts,
            authResult.DetailMessage);
    }

    /// <summary>
    /// Used when the last attempt ended in an operation timeout, so there is no auth result to wrap
    /// and the startup state comes from the caller.
    /// </summary>
    public static CodexAppServerRuntimeAuthReadResult TimedOut(
        CodexAppServerStartupState startupState,
        CodexAppServerReconnectStatus reconnectStatus,
        CodexAppServerReconnectAttempt[] reconnectAttempts,
        string detailMessage)
    {
        if (reconnectAttempts == null)
        {
            throw new ArgumentNullException(nameof(reconnectAttempts));
        }

        return new CodexAppServerRuntimeAuthReadResult(
            CodexAppServerRuntimeAuthReadStatus.TimedOut,
            null,
            startupState,
            reconnectStatus,
            reconnectAttempts,
            detailMessage ?? throw new ArgumentNullException(nameof(detailMessage)));
    }

    public void Deconstruct(
        out CodexAppServerRuntimeAuthReadStatus Status,
        out CodexAppServerRuntimeAuthResult? AuthResult,
        out CodexAppServerStartupState StartupState,
        out CodexAppServerReconnectStatus ReconnectStatus,
        out CodexAppServerReconnectAttempt[] ReconnectAttempts,
        out string DetailMessage)
    {
        Status = this.Status;
        AuthResult = this.AuthResult;
        StartupState = this.StartupState;
        ReconnectStatus = this.ReconnectStatus;
        ReconnectAttempts = this.ReconnectAttempts;
        DetailMessage = this.DetailMessage;
    }
}
