/*
 * Unwraps an incoming JSON-RPC message into a typed payload result, either for a reply to a call
 * or for a server notification. The envelope is checked before the inner JSON goes to a parser the
 * caller supplies. Both methods throw for bad arguments. Protocol mismatches come back as failure
 * results instead: wrong message kind, wrong notification method, error replies, and a missing
 * result or params. The payload parser's result is returned unchanged, so invalid-payload failures
 * come from that parser.
 */
using System;
using System.Text.Json;

namespace ResourceRadar.AiProviders.Codex;

internal static class CodexAppServerProtocolParsing
{
    /// <summary>
    /// Here methodName only labels the detail messages. The response is not matched against it.
    /// </summary>
    public static CodexAppServerPayloadParseResult<TPayload> ParseResponse<TPayload>(
        CodexJsonRpcIncomingMessage message,
        string methodName,
        Func<JsonElement, CodexAppServerPayloadParseResult<TPayload>> payloadParser)
        where TPayload : class
    {
        if (message is null)
        {
            throw new ArgumentNullException(nameof(message));
        }

        if (string.IsNullOrWhiteSpace(methodName))
        {
            throw new ArgumentException("Method name is required.", nameof(methodName));
        }

        if (payloadParser is null)
        {
            throw new ArgumentNullException(nameof(payloadParser));
        }

        if (message.Kind is not CodexJsonRpcMessageKind.Response)
        {
            return CodexAppServerPayloadParseResult<TPayload>.UnexpectedMessageKind(
                $"'{methodName}' expects a JSON-RPC response message.");
        }

        // Kind already says Response, so a missing envelope means the message is inconsistent, and
        // it throws rather than becoming a parse result.
        var response = message.Response ?? throw new InvalidOperationException("Response envelope was missing.");

        // The error is checked before HasResult, so a reply carrying an error is reported as
        // ErrorResponse even if it also holds a result.
        if (response.Error is not null)
        {
            return CodexAppServerPayloadParseResult<TPayload>.ErrorResponse(
                response.Error,
                $"'{methodName}' returned JSON-RPC error {response.Error.Code}: {response.Error.Message}");
        }

        if (!response.HasResult)
        {
            return CodexAppServerPayloadParseResult<TPayload>.MissingPayload(
                $"'{methodName}' response did not contain a result payload.");
        }

        // Result is handed to the parser only after HasResult confirmed it is present.
        return payloadParser(response.Result);
    }

    public static CodexAppServerPayloadParseResult<TPayload> ParseNotification<TPayload>(
        CodexJsonRpcIncomingMessage message,
        string expectedMethod,
        Func<JsonElement, CodexAppServerPayloadParseResult<TPayload>> payloadParser)
        where TPayload : class
    {
        if (message is null)
        {
            throw new ArgumentNullException(nameof(message));
        }

        if (string.IsNullOrWhiteSpace(expectedMethod))
        {
            throw new ArgumentException("Expected method is required.", nameof(expectedMethod));
        }

        if (payloadParser is null)
        {
            throw new ArgumentNullException(nameof(payloadParser));
        }

        if (message.Kind is not CodexJsonRpcMessageKind.Notification)
        {
            return CodexAppServerPayloadParseResult<TPayload>.UnexpectedMessageKind(
                $"'{expectedMethod}' expects a JSON-RPC notification message.");
        }

        var notification = message.Notification ?? throw new InvalidOperationException("Notification envelope was missing.");
        // Ordinal comparison makes method names case-sensitive, so "A/b" does not match "a/b" and
        // yields UnexpectedNotificationMethod.
        if (!string.Equals(notification.Method, expectedMethod, StringComparison.Ordinal))
        {
            return CodexAppServerPayloadParseResult<TPayload>.UnexpectedNotificationMethod(
                $"Expected notification method '{expectedMethod}', but received '{notification.Method}'.");
        }

        // Notifications with no params are reported as MissingPayload before the parser runs, so
        // payload parsers never see absent parameters.
        if (!notification.HasParameters)
        {
            return CodexAppServerPayloadParseResult<TPayload>.MissingPayload(
                $"'{expectedMethod}' notification did not contain params.");
        }

        return payloadParser(notification.Parameters);
    }
}
