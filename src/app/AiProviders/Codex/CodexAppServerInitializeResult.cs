/*
 * Carries the outcome of an app-server initialize step as a status, a detail message and an
 * optional JSON-RPC error, with IsSuccess derived from the status alone. The factory methods keep
 * these values consistent: Succeeded leaves the message and error null, while Failure refuses a
 * Succeeded status or a null message.
 */
using System;

namespace ResourceRadar.AiProviders.Codex;

internal readonly record struct CodexAppServerInitializeResult
{
    public CodexAppServerInitializeResult(
        CodexAppServerInitializeStatus Status,
        string DetailMessage,
        CodexJsonRpcError RpcError)
    {
        this.Status = Status;
        this.DetailMessage = DetailMessage;
        this.RpcError = RpcError;
    }

    public CodexAppServerInitializeStatus Status { get; init; }

    public string DetailMessage { get; init; }

    public CodexJsonRpcError RpcError { get; init; }

    public bool IsSuccess =>
        Status == CodexAppServerInitializeStatus.Succeeded;

    public static CodexAppServerInitializeResult Succeeded() =>
        new(CodexAppServerInitializeStatus.Succeeded, null, null);

    /// <summary>
    /// Throws ArgumentException for a Succeeded status and ArgumentNullException for a null
    /// message, so every result built here carries a message. rpcError may stay null.
    /// </summary>
    public static CodexAppServerInitializeResult Failure(
        CodexAppServerInitializeStatus status,
        string detailMessage,
        CodexJsonRpcError rpcError = null)
    {
        if (status == CodexAppServerInitializeStatus.Succeeded)
        {
            throw new ArgumentException(
                "Failure status must not be Succeeded.",
                nameof(status));
        }

        return new CodexAppServerInitializeResult(
            status,
            detailMessage ?? throw new ArgumentNullException(nameof(detailMessage)),
            rpcError);
    }

    public void Deconstruct(
        out CodexAppServerInitializeStatus Status,
        out string DetailMessage,
        out CodexJsonRpcError RpcError)
    {
        Status = this.Status;
        DetailMessage = this.DetailMessage;
        RpcError = this.RpcError;
    }
}
