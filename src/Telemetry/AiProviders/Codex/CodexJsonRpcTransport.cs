/*
 * Defines the value types for one JSON-RPC exchange with Codex: write outcome, read outcome, a
 * combined request outcome, and the request and error payloads. Each result pairs a status enum
 * with static factories that fix which fields are set for that status. CodexJsonRpcRequestResult
 * lets a read be paired only with a successful write. The request and error types clone their JSON
 * values so they do not depend on the JsonDocument they came from.
 */
using System;
using System.Text.Json;

namespace ResourceRadar.AiProviders.Codex;

internal readonly record struct CodexJsonRpcWriteResult(
    CodexJsonRpcWriteStatus Status,
    int ContentLength,
    string? DetailMessage)
{
    public bool IsWritten => Status == CodexJsonRpcWriteStatus.Written;

    public static CodexJsonRpcWriteResult Written(int contentLength)
    {
        return new CodexJsonRpcWriteResult(CodexJsonRpcWriteStatus.Written, contentLength, DetailMessage: null);
    }

    public static CodexJsonRpcWriteResult Failed(string detailMessage)
    {
        return new CodexJsonRpcWriteResult(CodexJsonRpcWriteStatus.Failed, ContentLength: 0, detailMessage);
    }
}

internal readonly record struct CodexJsonRpcReadResult(
    CodexJsonRpcReadStatus Status,
    CodexJsonRpcIncomingMessage? Message,
    string? DetailMessage)
{
    /// <summary>
    /// Checks the Message reference as well as the status, since a default struct or a direct
    /// constructor call could carry a Message status without a message.
    /// </summary>
    public bool HasMessage => Status == CodexJsonRpcReadStatus.Message && Message != null;

    public static CodexJsonRpcReadResult WithMessage(CodexJsonRpcIncomingMessage message)
    {
        return new CodexJsonRpcReadResult(
            CodexJsonRpcReadStatus.Message,
            message ?? throw new ArgumentNullException(nameof(message)),
            DetailMessage: null);
    }

    public static CodexJsonRpcReadResult EndOfStream(string? detailMessage = null)
    {
        return new CodexJsonRpcReadResult(CodexJsonRpcReadStatus.EndOfStream, Message: null, detailMessage);
    }

    public static CodexJsonRpcReadResult InvalidFrame(string detailMessage)
    {
        return new CodexJsonRpcReadResult(CodexJsonRpcReadStatus.InvalidFrame, Message: null, detailMessage);
    }

    public static CodexJsonRpcReadResult InvalidJson(string detailMessage)
    {
        return new CodexJsonRpcReadResult(CodexJsonRpcReadStatus.InvalidJson, Message: null, detailMessage);
    }

    public static CodexJsonRpcReadResult InvalidMessage(string detailMessage)
    {
        return new CodexJsonRpcReadResult(CodexJsonRpcReadStatus.InvalidMessage, Message: null, detailMessage);
    }

    public static CodexJsonRpcReadResult Failed(string detailMessage)
    {
        return new CodexJsonRpcReadResult(CodexJsonRpcReadStatus.Failed, Message: null, detailMessage);
    }
}

internal readonly record struct CodexJsonRpcRequestResult(
    CodexJsonRpcWriteResult WriteResult,
    CodexJsonRpcReadResult ReadResult)
{
    public bool IsWritten => WriteResult.IsWritten;

    /// <summary>
    /// Gated on IsWritten because a failed write carries a default ReadResult that was never read.
    /// </summary>
    public bool HasMessage => IsWritten && ReadResult.HasMessage;

    /// <summary>
    /// Rejects a successful write so a written request is never reported without its read outcome.
    /// </summary>
    public static CodexJsonRpcRequestResult WriteFailed(CodexJsonRpcWriteResult writeResult)
    {
        if (writeResult.IsWritten)
        {
            throw new ArgumentException("Write result must represent a failure.", nameof(writeResult));
        }

        return new CodexJsonRpcRequestResult(writeResult, default);
    }

    /// <summary>
    /// The read outcome is only meaningful after a completed write, so a failed write here throws
    /// ArgumentException.
    /// </summary>
    public static CodexJsonRpcRequestResult FromRead(
        CodexJsonRpcWriteResult writeResult,
        CodexJsonRpcReadResult readResult)
    {
        if (!writeResult.IsWritten)
        {
            throw new ArgumentException("Write result must represent a completed write.", nameof(writeResult));
        }

        return new CodexJsonRpcRequestResult(writeResult, readResult);
    }
}

internal sealed class CodexJsonRpcRequest
{
    public CodexJsonRpcRequest(string id, string method)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            throw new ArgumentException("Request id is required.", nameof(id));
        }

        if (string.IsNullOrWhiteSpace(method))
        {
            throw new ArgumentException("Method is required.", nameof(method));
        }

        Id = id;
        Method = method;
    }

    /// <summary>
    /// Undefined, as in a default JsonElement, is rejected; the two-argument constructor is for no
    /// parameters. HasParameters tells an absent value apart from an explicit JSON null.
    /// </summary>
    public CodexJsonRpcRequest(string id, string method, JsonElement parameters)
        : this(id, method)
    {
        if (parameters.ValueKind == JsonValueKind.Undefined)
        {
            throw new ArgumentException("Request parameters must be a defined JSON value.", nameof(parameters));
        }

        HasParameters = true;
        // Clone gives a copy that stays usable after the source JsonDocument is disposed.
        Parameters = parameters.Clone();
    }

    public string Id { get; }

    public string Method { get; }

    public bool HasParameters { get; }

    public JsonElement Parameters { get; }
}

internal sealed class CodexJsonRpcError
{
    /// <summary>
    /// A null message throws; an empty message is accepted.
    /// </summary>
    public CodexJsonRpcError(int code, string message)
    {
        Code = code;
        Message = message ?? throw new ArgumentNullException(nameof(message));
    }

    public CodexJsonRpcError(int code, string message, JsonElement data)
        : this(code, message)
    {
        // Same rule as request parameters: a default JsonElement is refused, and the copy is
        // cloned so it outlives its source document.
        if (data.ValueKind == JsonValueKind.Undefined)
        {
            throw new ArgumentException("Error data must be a defined JSON value.", nameof(data));
        }

        HasData = true;
        Data = data.Clone();
    }

    public int Code { get; }

    public string Message { get; }

    public bool HasData { get; }

    public JsonElement Data { get; }
}
