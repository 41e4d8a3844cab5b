/*
 * Carries the outcome of turning a JSON-RPC message from the app server into a typed payload. The
 * outcome is a status plus either the payload, or a detail message and, for error replies, the RPC
 * error. Each static factory sets one status and rejects null for the arguments it needs. Results
 * built through the factories therefore carry a payload when parsed, and a message for every
 * failure status.
 */
using System;

namespace ResourceRadar.AiProviders.Codex;

internal readonly record struct CodexAppServerPayloadParseResult<TPayload>(
    CodexAppServerPayloadParseStatus Status,
    TPayload? Payload,
    string? DetailMessage,
    CodexJsonRpcError? RpcError)
    where TPayload : class
{
    /// <summary>
    /// Requiring a non-null payload as well as the Parsed status means that a value built through
    /// the constructor with a null payload does not count as parsed.
    /// </summary>
    public bool IsParsed => Status == CodexAppServerPayloadParseStatus.Parsed && Payload is not null;

    public static CodexAppServerPayloadParseResult<TPayload> Parsed(TPayload payload)
    {
        // The throw expression guards the payload before the struct exists, so Parsed can never
        // yield a parsed status with no payload.
        return new CodexAppServerPayloadParseResult<TPayload>(
            CodexAppServerPayloadParseStatus.Parsed,
            payload ?? throw new ArgumentNullException(nameof(payload)),
            DetailMessage: null,
            RpcError: null);
    }

    public static CodexAppServerPayloadParseResult<TPayload> UnexpectedMessageKind(string detailMessage)
    {
        // Failure factories store default for the payload, so callers must check IsParsed or
        // Status before reading Payload.
        return new CodexAppServerPayloadParseResult<TPayload>(
            CodexAppServerPayloadParseStatus.UnexpectedMessageKind,
            default,
            detailMessage ?? throw new ArgumentNullException(nameof(detailMessage)),
            RpcError: null);
    }

    public static CodexAppServerPayloadParseResult<TPayload> UnexpectedNotificationMethod(string detailMessage)
    {
        return new CodexAppServerPayloadParseResult<TPayload>(
            CodexAppServerPayloadParseStatus.UnexpectedNotificationMethod,
            default,
            detailMessage ?? throw new ArgumentNullException(nameof(detailMessage)),
            RpcError: null);
    }

    public static CodexAppServerPayloadParseResult<TPayload> MissingPayload(string detailMessage)
    {
        return new CodexAppServerPayloadParseResult<TPayload>(
            CodexAppServerPayloadParseStatus.MissingPayload,
            default,
            detailMessage ?? throw new ArgumentNullException(nameof(detailMessage)),
            RpcError: null);
    }

    public static CodexAppServerPayloadParseResult<TPayload> InvalidPayload(string detailMessage)
    {
        return new CodexAppServerPayloadParseResult<TPayload>(
            CodexAppServerPayloadParseStatus.InvalidPayload,
            default,
            detailMessage ?? throw new ArgumentNullException(nameof(detailMessage)),
            RpcError: null);
    }

    /// <summary>
    /// ErrorResponse is the only factory that fills RpcError. Arguments are evaluated left to
    /// right, so when both arguments are null the exception names detailMessage.
    /// </summary>
    public static CodexAppServerPayloadParseResult<TPayload> ErrorResponse(CodexJsonRpcError rpcError, string detailMessage)
    {
        return new CodexAppServerPayloadParseResult<TPayload>(
            CodexAppServerPayloadParseStatus.ErrorResponse,
            default,
            detailMessage ?? throw new ArgumentNullException(nameof(detailMessage)),
            rpcError ?? throw new ArgumentNullException(nameof(rpcError)));
    }
}
