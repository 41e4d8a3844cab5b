/*
 * Describes the outcome of one rate-limit read: a status, a payload set only on success, a message
 * and optional JSON-RPC error for failures, and the transport used. The factory methods keep
 * success and failure shapes apart, and WithTransport copies a result with the transport filled in
 * after it was built. A separate options record carries the operation timeout, and an event-args
 * class wraps a non-null payload for update notifications.
 */
using System;

namespace ResourceRadar.AiProviders.Codex;

internal readonly record struct CodexAppServerRateLimitsReadOptions(
    TimeSpan OperationTimeout)
{
    public static CodexAppServerRateLimitsReadOptions Default => new(
        TimeSpan.FromSeconds(3));
}

internal readonly record struct CodexAppServerRateLimitsReadResult(
    CodexAppServerRateLimitsReadStatus Status,
    CodexAppServerRateLimitsPayload? Payload,
    string? DetailMessage,
    CodexJsonRpcError? RpcError,
    CodexAppServerRateLimitsReadTransport Transport)
{
    /// <summary>
    /// Checks both the status and the payload, because the positional constructor can be called
    /// directly with Succeeded and a null payload.
    /// </summary>
    public bool IsSuccess => Status == CodexAppServerRateLimitsReadStatus.Succeeded && Payload != null;

    public static CodexAppServerRateLimitsReadResult Succeeded(
        CodexAppServerRateLimitsPayload payload,
        CodexAppServerRateLimitsReadTransport transport = CodexAppServerRateLimitsReadTransport.Unknown) =>
        new(
            CodexAppServerRateLimitsReadStatus.Succeeded,
            payload ?? throw new ArgumentNullException(nameof(payload)),
            DetailMessage: null,
            RpcError: null,
            transport);

    public static CodexAppServerRateLimitsReadResult Failure(
        CodexAppServerRateLimitsReadStatus status,
        string detailMessage,
        CodexJsonRpcError? rpcError = null,
        CodexAppServerRateLimitsReadTransport transport = CodexAppServerRateLimitsReadTransport.Unknown) =>
        status == CodexAppServerRateLimitsReadStatus.Succeeded
            ? throw new ArgumentException("Failure status must not be Succeeded.", nameof(status))
            : new(
                status,
                Payload: null,
                detailMessage ?? throw new ArgumentNullException(nameof(detailMessage)),
                rpcError,
                transport);

    public CodexAppServerRateLimitsReadResult WithTransport(CodexAppServerRateLimitsReadTransport transport) =>
        this with
        {
            Transport = transport
        };
}

internal sealed class CodexAppServerRateLimitsUpdatedEventArgs : EventArgs
{
    public CodexAppServerRateLimitsUpdatedEventArgs(CodexAppServerRateLimitsPayload payload)
    {
        Payload = payload ?? throw new ArgumentNullException(nameof(payload));
    }

    public CodexAppServerRateLimitsPayload Payload { get; }
}
