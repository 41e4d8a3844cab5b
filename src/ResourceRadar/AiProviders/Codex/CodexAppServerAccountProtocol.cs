/*
 * Builds the JSON-RPC request for the app server's `account/read` method and parses both its
 * response and the `account/updated` notification into typed payloads. The public entry points
 * pass the method name and a private payload parser to the shared response and notification
 * parsers in `CodexAppServerProtocolParsing`. Each payload parser validates the JSON field by
 * field and stops at the first problem. On failure it returns `InvalidPayload` with a message
 * prefixed by the method name; on success it returns `Parsed`. Several fields accept alternative
 * camelCase and snake_case spellings, which are passed together to the JSON helper.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ResourceRadar.AiProviders.Codex;

internal static class CodexAppServerAccountProtocol
{
    internal const string AccountReadMethod = "account/read";
    internal const string AccountUpdatedMethod = "account/updated";

    /// <summary>
    /// The `requestId` is passed through so the caller can match the reply to this request. The
    /// only parameter sent is `refreshToken`, serialized to a `JsonElement` through the private
    /// parameters class. That class fixes the wire name to `refreshToken` whatever the property is
    /// called.
    /// </summary>
    public static CodexJsonRpcRequest CreateAccountReadRequest(string requestId, bool refreshToken)
    {
        JsonElement parameters = JsonSerializer.SerializeToElement(
            new AccountReadRequestParameters
            {
                RefreshToken = refreshToken,
            });

        return new CodexJsonRpcRequest(requestId, AccountReadMethod, parameters);
    }

    /// <summary>
    /// The shared parser receives the expected method name, so it can check the reply against it
    /// before handing the payload to `ParseAccountReadPayload`.
    /// </summary>
    public static CodexAppServerPayloadParseResult<CodexAppServerAccountReadPayload> ParseAccountReadResponse(
        CodexJsonRpcIncomingMessage message)
    {
        return CodexAppServerProtocolParsing.ParseResponse(
            message,
            AccountReadMethod,
            ParseAccountReadPayload);
    }

    /// <summary>
    /// Works like `ParseAccountReadResponse`, but goes through the notification path and uses the
    /// `account/updated` method name and its payload parser.
    /// </summary>
    public static CodexAppServerPayloadParseResult<CodexAppServerAccountUpdatedPayload> ParseAccountUpdatedNotification(
        CodexJsonRpcIncomingMessage message)
    {
        return CodexAppServerProtocolParsing.ParseNotification(
            message,
            AccountUpdatedMethod,
            ParseAccountUpdatedPayload);
    }

    /// <summary>
    /// Checks fields in a fixed order: `requiresOpenaiAuth`, then the auth mode, then `account`.
    /// The first failing check decides the error message. Auth mode may be absent, and `account`
    /// must be present but may be JSON null.
    /// </summary>
    private static CodexAppServerPayloadParseResult<CodexAppServerAccountReadPayload> ParseAccountReadPayload(
        JsonElement payload)
    {
        if (payload.ValueKind != JsonValueKind.Object)
        {
            return CodexAppServerPayloadParseResult<CodexAppServerAccountReadPayload>.InvalidPayload(
                "'account/read' payload must be an object.");
        }

        // `requiresOpenaiAuth` is the one required top-level field. The helper's own error text is
        // appended to the method-specific prefix.
        if (!CodexAppServerProtocolJson.TryReadRequiredBoolean(
            payload,
            out bool requiresOpenaiAuth,
            out string requiresOpenaiAuthError,
            "requiresOpenaiAuth"))
        {
            return CodexAppServerPayloadParseResult<CodexAppServerAccountReadPayload>.InvalidPayload(
                $"'account/read' payload is invalid: {requiresOpenaiAuthError}");
        }

        // All four spellings of the auth-mode key are handed to the helper, so a payload using
        // `auth_mode`, `mode` or `auth` parses the same as one using `authMode`.
        if (!CodexAppServerProtocolJson.TryReadOptionalString(
            payload,
            out bool authModePresent,
            out string authMode,
            out string authModeError,
            "authMode", "auth_mode", "mode", "auth"))
        {
            return CodexAppServerPayloadParseResult<CodexAppServerAccountReadPayload>.InvalidPayload(
                $"'account/read' payload is invalid: {authModeError}");
        }

        // This reports a missing property with a fixed message rather than the helper's error
        // text.
        if (!CodexAppServerProtocolJson.TryGetProperty(
            payload,
            out JsonElement accountElement,
            out string accountError,
            "account"))
        {
            return CodexAppServerPayloadParseResult<CodexAppServerAccountReadPayload>.InvalidPayload(
                "'account/read' payload is invalid: property 'account' is required.");
        }

        // `account` stays null when the payload carries `"account": null`, so a payload with no
        // signed-in account still parses successfully with a null `Account`.
        CodexAppServerAccountIdentity account = null;
        if (accountElement.ValueKind != JsonValueKind.Null)
        {
            if (accountElement.ValueKind != JsonValueKind.Object)
            {
                return CodexAppServerPayloadParseResult<CodexAppServerAccountReadPayload>.InvalidPayload(
                    "'account/read' payload is invalid: property 'account' must be an object or null.");
            }

            // Inside a non-null account object, `type` is the only required field and must be a
            // non-empty string. `accountId`, `email` and `planType` are optional, and their
            // presence flags are discarded.
            if (!CodexAppServerProtocolJson.TryReadRequiredNonEmptyString(
                accountElement,
                out string accountType,
                out string accountTypeError,
                "type"))
            {
                return CodexAppServerPayloadParseResult<CodexAppServerAccountReadPayload>.InvalidPayload(
                    $"'account/read' payload is invalid: {accountTypeError}");
            }

            if (!CodexAppServerProtocolJson.TryReadOptionalString(
                accountElement,
                out _,
                out string accountId,
                out string accountIdError,
                "accountId", "account_id"))
            {
                return CodexAppServerPayloadParseResult<CodexAppServerAccountReadPayload>.InvalidPayload(
                    $"'account/read' payload is invalid: {accountIdError}");
            }

            if (!CodexAppServerProtocolJson.TryReadOptionalString(
                accountElement,
                out _,
                out string email,
                out string emailError,
                "email"))
            {
                return CodexAppServerPayloadParseResult<CodexAppServerAccountReadPayload>.InvalidPayload(
                    $"'account/read' payload is invalid: {emailError}");
            }

            if (!CodexAppServerProtocolJson.TryReadOptionalString(
                accountElement,
                out _,
                out string planType,
                out string planTypeError,
                "planType", "plan_type"))
            {
                return CodexAppServerPayloadParseResult<CodexAppServerAccountReadPayload>.InvalidPayload(
                    $"'account/read' payload is invalid: {planTypeError}");
            }

            account = new CodexAppServerAccountIdentity(
                accountType,
                accountId,
                email,
                planType);
        }

        return CodexAppServerPayloadParseResult<CodexAppServerAccountReadPayload>.Parsed(
            new CodexAppServerAccountReadPayload(
                requiresOpenaiAuth,
                authMode,
                account));
    }

    /// <summary>
    /// The auth-mode key is optional at the reader level but required here. A payload whose only
    /// key is, say, `mode` parses, while `{}` fails with "auth mode field is required".
    /// </summary>
    private static CodexAppServerPayloadParseResult<CodexAppServerAccountUpdatedPayload> ParseAccountUpdatedPayload(
        JsonElement payload)
    {
        if (payload.ValueKind != JsonValueKind.Object)
        {
            return CodexAppServerPayloadParseResult<CodexAppServerAccountUpdatedPayload>.InvalidPayload(
                "'account/updated' payload must be an object.");
        }

        if (!CodexAppServerProtocolJson.TryReadOptionalString(
            payload,
            out bool authModePresent,
            out string authMode,
            out string authModeError,
            "authMode", "auth_mode", "mode", "auth"))
        {
            return CodexAppServerPayloadParseResult<CodexAppServerAccountUpdatedPayload>.InvalidPayload(
                $"'account/updated' payload is invalid: {authModeError}");
        }

        // The presence check is made after the reader succeeds, because the reader treats a
        // missing field as success.
        if (!authModePresent)
        {
            return CodexAppServerPayloadParseResult<CodexAppServerAccountUpdatedPayload>.InvalidPayload(
                "'account/updated' payload is invalid: auth mode field is required.");
        }

        return CodexAppServerPayloadParseResult<CodexAppServerAccountUpdatedPayload>.Parsed(
            new CodexAppServerAccountUpdatedPayload(authMode));
    }

    private sealed class AccountReadRequestParameters
    {
        [JsonPropertyName("refreshToken")]
        public bool RefreshToken { get; init; }
    }
}

internal sealed class CodexAppServerAccountReadPayload(
    bool requiresOpenaiAuth,
    string authMode,
    CodexAppServerAccountIdentity account)
{
    public bool RequiresOpenaiAuth { get; } = requiresOpenaiAuth;

    public string AuthMode { get; } = authMode;

    public CodexAppServerAccountIdentity Account { get; } = account;
}

/// <summary>
/// `AccountType` is the only member that rejects null, which matches the parser requiring a
/// non-empty `type`. The other three may be null when their fields were absent.
/// </summary>
internal sealed class CodexAppServerAccountIdentity(
    string accountType,
    string accountId,
    string email,
    string planType)
{
    public string AccountType { get; } = accountType
        ?? throw new ArgumentNullException(nameof(accountType));

    public string AccountId { get; } = accountId;

    public string Email { get; } = email;

    public string PlanType { get; } = planType;
}

internal sealed class CodexAppServerAccountUpdatedPayload(string authMode)
{
    public string AuthMode { get; } = authMode;
}
