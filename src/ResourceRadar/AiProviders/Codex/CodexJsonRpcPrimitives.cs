/*
 * Immutable JSON-RPC message shapes for the Codex provider. A response holds either a result or an
 * error, a notification holds a method name and optional parameters, and an incoming-message
 * wrapper records which of the two it holds. Payloads are cloned so they no longer depend on the
 * parsed source document.
 */
using System;
using System.Text.Json;

namespace ResourceRadar.AiProviders.Codex;

internal sealed class CodexJsonRpcResponseMessage
{
    public CodexJsonRpcResponseMessage(string requestId, JsonElement result)
    {
        // default(JsonElement) has kind Undefined, so rejecting it keeps HasResult meaningful; a
        // JSON null result is still accepted.
        if (result.ValueKind == JsonValueKind.Undefined) throw new ArgumentException("Response result must be a defined JSON value.", nameof(result));
        RequestId = requestId ?? throw new ArgumentNullException(nameof(requestId));
        HasResult = true;
        Result = result.Clone();
    }

    /// <summary>
    /// This constructor leaves HasResult false and Result as the default element, so callers should
    /// check HasResult or Error before reading Result.
    /// </summary>
    public CodexJsonRpcResponseMessage(string requestId, CodexJsonRpcError error)
    {
        RequestId = requestId ?? throw new ArgumentNullException(nameof(requestId));
        Error = error ?? throw new ArgumentNullException(nameof(error));
    }

    public string RequestId { get; }
    public bool HasResult { get; }
    public JsonElement Result { get; }
    public CodexJsonRpcError? Error { get; }
}

internal sealed class CodexJsonRpcNotificationMessage
{
    public CodexJsonRpcNotificationMessage(string method)
    {
        // Whitespace-only names such as " " fail here along with null and empty strings.
        if (string.IsNullOrWhiteSpace(method)) throw new ArgumentException("Method is required.", nameof(method));
        Method = method;
    }

    public CodexJsonRpcNotificationMessage(string method, JsonElement parameters)
        : this(method)
    {
        if (parameters.ValueKind == JsonValueKind.Undefined) throw new ArgumentException("Notification parameters must be a defined JSON value.", nameof(parameters));
        HasParameters = true;
        Parameters = parameters.Clone();
    }

    public string Method { get; }
    public bool HasParameters { get; }
    public JsonElement Parameters { get; }
}

internal sealed class CodexJsonRpcIncomingMessage
{
    /// <summary>
    /// The constructor is private so that only the two factories below build instances, which keeps
    /// Kind matched to the one non-null payload.
    /// </summary>
    private CodexJsonRpcIncomingMessage(CodexJsonRpcMessageKind kind, CodexJsonRpcResponseMessage? response, CodexJsonRpcNotificationMessage? notification)
    {
        Kind = kind;
        Response = response;
        Notification = notification;
    }

    public CodexJsonRpcMessageKind Kind { get; }
    public CodexJsonRpcResponseMessage? Response { get; }
    public CodexJsonRpcNotificationMessage? Notification { get; }

    public static CodexJsonRpcIncomingMessage FromResponse(CodexJsonRpcResponseMessage response)
        => new(CodexJsonRpcMessageKind.Response, response ?? throw new ArgumentNullException(nameof(response)), null);

    public static CodexJsonRpcIncomingMessage FromNotification(CodexJsonRpcNotificationMessage notification)
        => new(CodexJsonRpcMessageKind.Notification, null, notification ?? throw new ArgumentNullException(nameof(notification)));
}
