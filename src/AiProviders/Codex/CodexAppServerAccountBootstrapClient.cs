/*
 * Reads the signed-in account from the app-server over JSON-RPC and reports the outcome as a
 * single result value. ReadAccount runs a fixed sequence: ensure the server is started, fetch its
 * current process, open a channel to it, initialize the session, send the account read request and
 * parse the reply. A failing stage returns early with its own status, and initialize and read
 * statuses are translated into matching CodexAppServerAccountBootstrapStatus values. The result's
 * factories check that a success carries a started startup state and a payload, and that a failure
 * carries a non-Succeeded status and a detail message.
 */
namespace ResourceRadar.AiProviders.Codex;

/// <summary>
/// Succeeded and Failure check that status, payload and detail message agree; the positional
/// constructor performs no such checks.
/// </summary>
internal readonly record struct CodexAppServerAccountBootstrapResult(
    CodexAppServerAccountBootstrapStatus Status,
    CodexAppServerStartupState StartupState,
    CodexAppServerAccountReadPayload? Payload,
    string? DetailMessage,
    CodexJsonRpcError? RpcError)
{
    /// <summary>
    /// Checks the payload as well as the status, so a value built directly with a Succeeded status
    /// and a null payload still reports false.
    /// </summary>
    public bool IsSuccess => Status == CodexAppServerAccountBootstrapStatus.Succeeded && Payload is not null;

    public static CodexAppServerAccountBootstrapResult Succeeded(
        CodexAppServerStartupState startupState,
        CodexAppServerAccountReadPayload payload)
    {
        // A success result requires that startup completed; a state whose IsStarted is false
        // throws instead.
        if (!startupState.IsStarted)
        {
            throw new ArgumentException("Startup state must be Started.", nameof(startupState));
        }

        return new CodexAppServerAccountBootstrapResult(
            CodexAppServerAccountBootstrapStatus.Succeeded,
            startupState,
            payload ?? throw new ArgumentNullException(nameof(payload)),
            null,
            null);
    }

    public static CodexAppServerAccountBootstrapResult Failure(
        CodexAppServerAccountBootstrapStatus status,
        CodexAppServerStartupState startupState,
        string detailMessage,
        CodexJsonRpcError? rpcError = null)
    {
        // Failure refuses the Succeeded status and requires a detail message; the payload is left
        // null and the RPC error is optional.
        if (status == CodexAppServerAccountBootstrapStatus.Succeeded)
        {
            throw new ArgumentException("Failure status must not be Succeeded.", nameof(status));
        }

        return new CodexAppServerAccountBootstrapResult(
            status,
            startupState,
            null,
            detailMessage ?? throw new ArgumentNullException(nameof(detailMessage)),
            rpcError);
    }
}

internal sealed class CodexAppServerAccountBootstrapClient : ICodexAppServerAccountBootstrapClient
{
    private readonly ICodexAppServerLifecycleService _lifecycleService;
    private readonly ICodexAppServerProcessSource _processSource;
    private readonly ICodexJsonRpcChannelFactory _channelFactory;
    private readonly ICodexAppServerSessionInitializer _sessionInitializer;
    /// <summary>
    /// Counter for request IDs, advanced with Interlocked so concurrent ReadAccount calls on one
    /// instance get distinct IDs.
    /// </summary>
    private int _nextRequestId;

    internal CodexAppServerAccountBootstrapClient(
        ICodexAppServerLifecycleService lifecycleService,
        ICodexAppServerProcessSource processSource,
        ICodexJsonRpcChannelFactory? channelFactory = null,
        ICodexAppServerSessionInitializer? sessionInitializer = null)
    {
        _lifecycleService = lifecycleService ?? throw new ArgumentNullException(nameof(lifecycleService));
        _processSource = processSource ?? throw new ArgumentNullException(nameof(processSource));
        // When no factory or initializer is supplied, the stdio channel factory and the default
        // session initializer are used.
        _channelFactory = channelFactory ?? new CodexJsonRpcStdioChannelFactory();
        _sessionInitializer = sessionInitializer ?? new CodexAppServerSessionInitializer();
    }

    /// <summary>
    /// Shorthand for ReadAccount with refreshToken set to false.
    /// </summary>
    public CodexAppServerAccountBootstrapResult ReadInitialAccount(
        string? explicitExecutablePath = null,
        CancellationToken cancellationToken = default)
        => ReadAccount(refreshToken: false, explicitExecutablePath, cancellationToken);

    /// <summary>
    /// Runs synchronously: the async send is waited on by blocking, so the calling thread stalls
    /// until the reply or a failure arrives. The cancellation token reaches session initialization
    /// and the request, but not EnsureStarted.
    /// </summary>
    public CodexAppServerAccountBootstrapResult ReadAccount(
        bool refreshToken,
        string? explicitExecutablePath = null,
        CancellationToken cancellationToken = default)
    {
        var startupState = _lifecycleService.EnsureStarted(explicitExecutablePath);
        // A not-started state is split by IsDegraded into StartupDegraded or StartupNotStarted,
        // reusing the lifecycle's detail message when it has one.
        if (!startupState.IsStarted)
        {
            return CodexAppServerAccountBootstrapResult.Failure(
                startupState.IsDegraded
                    ? CodexAppServerAccountBootstrapStatus.StartupDegraded
                    : CodexAppServerAccountBootstrapStatus.StartupNotStarted,
                startupState,
                startupState.DetailMessage ?? "Codex app-server did not reach a started state.");
        }

        var process = _processSource.CurrentProcess;
        // A started state does not guarantee a live process; a missing or already exited process
        // is reported as ProcessUnavailable.
        if (process is null || process.HasExited)
        {
            return CodexAppServerAccountBootstrapResult.Failure(
                CodexAppServerAccountBootstrapStatus.ProcessUnavailable,
                startupState,
                "Codex app-server startup succeeded but no active owned process was available for account bootstrap.");
        }

        ICodexJsonRpcChannel channel;
        // Only argument, invalid-operation and not-supported exceptions from channel creation
        // become a ProcessUnavailable failure; any other exception propagates to the caller.
        try
        {
            channel = _channelFactory.Create(process);
        }
        catch (Exception ex) when (
            ex is ArgumentException or InvalidOperationException or NotSupportedException)
        {
            return CodexAppServerAccountBootstrapResult.Failure(
                CodexAppServerAccountBootstrapStatus.ProcessUnavailable,
                startupState,
                ex.Message);
        }

        // Initialization precedes the account request on the same channel; any initialization
        // failure is translated by MapInitializeFailure and ends the call.
        var initializeResult = _sessionInitializer.EnsureInitialized(
            process,
            channel,
            cancellationToken);
        if (!initializeResult.IsSuccess)
        {
            return MapInitializeFailure(startupState, initializeResult);
        }

        // Each request gets a fresh ID from CreateRequestId; refreshToken is passed through to the
        // request unchanged.
        var request = CodexAppServerAccountProtocol.CreateAccountReadRequest(
            CreateRequestId(),
            refreshToken);
        // The channel returns both the write outcome and the read of the reply; the read is
        // examined only once IsWritten is true.
        var requestResult = channel.SendRequestAsync(request, cancellationToken).GetAwaiter().GetResult();
        if (!requestResult.IsWritten)
        {
            return CodexAppServerAccountBootstrapResult.Failure(
                CodexAppServerAccountBootstrapStatus.WriteFailed,
                startupState,
                requestResult.WriteResult.DetailMessage ?? "JSON-RPC request write failed.");
        }

        var readResult = requestResult.ReadResult;
        // Every read status except Message becomes a failure with the same-named bootstrap status,
        // keeping the channel's detail message when present; an unknown status throws
        // InvalidOperationException, so a new read status needs an arm here.
        return readResult.Status switch
        {
            CodexJsonRpcReadStatus.Message => ParseAccountReadResponse(startupState, readResult.Message),
            CodexJsonRpcReadStatus.EndOfStream => CodexAppServerAccountBootstrapResult.Failure(
                CodexAppServerAccountBootstrapStatus.ReadEndOfStream,
                startupState,
                readResult.DetailMessage ?? "JSON-RPC stream ended before account bootstrap response was received."),
            CodexJsonRpcReadStatus.InvalidFrame => CodexAppServerAccountBootstrapResult.Failure(
                CodexAppServerAccountBootstrapStatus.ReadInvalidFrame,
                startupState,
                readResult.DetailMessage ?? "JSON-RPC frame was invalid."),
            CodexJsonRpcReadStatus.InvalidJson => CodexAppServerAccountBootstrapResult.Failure(
                CodexAppServerAccountBootstrapStatus.ReadInvalidJson,
                startupState,
                readResult.DetailMessage ?? "JSON-RPC payload was invalid JSON."),
            CodexJsonRpcReadStatus.InvalidMessage => CodexAppServerAccountBootstrapResult.Failure(
                CodexAppServerAccountBootstrapStatus.ReadInvalidMessage,
                startupState,
                readResult.DetailMessage ?? "JSON-RPC payload did not contain a supported message envelope."),
            CodexJsonRpcReadStatus.Failed => CodexAppServerAccountBootstrapResult.Failure(
                CodexAppServerAccountBootstrapStatus.ReadFailed,
                startupState,
                readResult.DetailMessage ?? "JSON-RPC read failed."),
            _ => throw new InvalidOperationException($"Unsupported JSON-RPC read status: {readResult.Status}.")
        };
    }

    private CodexAppServerAccountBootstrapResult ParseAccountReadResponse(
        CodexAppServerStartupState startupState,
        CodexJsonRpcIncomingMessage? message)
    {
        // A Message status with no message object is treated as an invalid message rather than
        // passed to the parser.
        if (message is null)
        {
            return CodexAppServerAccountBootstrapResult.Failure(
                CodexAppServerAccountBootstrapStatus.ReadInvalidMessage,
                startupState,
                "JSON-RPC read completed without a message envelope.");
        }

        var parseResult = CodexAppServerAccountProtocol.ParseAccountReadResponse(message);
        // Only ErrorResponse carries the RPC error into the result; Parsed hands the payload to
        // Succeeded, which throws if it is null.
        return parseResult.Status switch
        {
            CodexAppServerPayloadParseStatus.Parsed => CodexAppServerAccountBootstrapResult.Succeeded(
                startupState,
                parseResult.Payload!),
            CodexAppServerPayloadParseStatus.UnexpectedMessageKind => CodexAppServerAccountBootstrapResult.Failure(
                CodexAppServerAccountBootstrapStatus.UnexpectedMessageKind,
                startupState,
                parseResult.DetailMessage ?? "'account/read' returned an unexpected JSON-RPC message kind."),
            CodexAppServerPayloadParseStatus.MissingPayload => CodexAppServerAccountBootstrapResult.Failure(
                CodexAppServerAccountBootstrapStatus.MissingPayload,
                startupState,
                parseResult.DetailMessage ?? "'account/read' response did not contain a payload."),
            CodexAppServerPayloadParseStatus.InvalidPayload => CodexAppServerAccountBootstrapResult.Failure(
                CodexAppServerAccountBootstrapStatus.InvalidPayload,
                startupState,
                parseResult.DetailMessage ?? "'account/read' response payload was invalid."),
            CodexAppServerPayloadParseStatus.ErrorResponse => CodexAppServerAccountBootstrapResult.Failure(
                CodexAppServerAccountBootstrapStatus.ErrorResponse,
                startupState,
                parseResult.DetailMessage ?? "'account/read' returned a JSON-RPC error response.",
                parseResult.RpcError),
            _ => throw new InvalidOperationException($"Unsupported account payload parse status: {parseResult.Status}.")
        };
    }

    /// <summary>
    /// IDs run account-read-1, account-read-2 and so on per client instance; invariant culture
    /// keeps the digits independent of the current locale.
    /// </summary>
    private string CreateRequestId()
        => "account-read-" + Interlocked.Increment(ref _nextRequestId)
            .ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Unlike the account read mapping, every arm here forwards the initializer's RPC error. A
    /// Succeeded status throws, so this must only be given a result that failed; an unmapped status
    /// also throws.
    /// </summary>
    private static CodexAppServerAccountBootstrapResult MapInitializeFailure(
        CodexAppServerStartupState startupState,
        CodexAppServerInitializeResult initializeResult)
        => initializeResult.Status switch
        {
            CodexAppServerInitializeStatus.WriteFailed => CodexAppServerAccountBootstrapResult.Failure(
                CodexAppServerAccountBootstrapStatus.WriteFailed,
                startupState,
                initializeResult.DetailMessage ?? "Codex app-server initialize request write failed.",
                initializeResult.RpcError),
            CodexAppServerInitializeStatus.ReadEndOfStream => CodexAppServerAccountBootstrapResult.Failure(
                CodexAppServerAccountBootstrapStatus.ReadEndOfStream,
                startupState,
                initializeResult.DetailMessage ?? "Codex app-server initialize response ended before a message was received.",
                initializeResult.RpcError),
            CodexAppServerInitializeStatus.ReadInvalidFrame => CodexAppServerAccountBootstrapResult.Failure(
                CodexAppServerAccountBootstrapStatus.ReadInvalidFrame,
                startupState,
                initializeResult.DetailMessage ?? "Codex app-server initialize response frame was invalid.",
                initializeResult.RpcError),
            CodexAppServerInitializeStatus.ReadInvalidJson => CodexAppServerAccountBootstrapResult.Failure(
                CodexAppServerAccountBootstrapStatus.ReadInvalidJson,
                startupState,
                initializeResult.DetailMessage ?? "Codex app-server initialize response JSON was invalid.",
                initializeResult.RpcError),
            CodexAppServerInitializeStatus.ReadInvalidMessage => CodexAppServerAccountBootstrapResult.Failure(
                CodexAppServerAccountBootstrapStatus.ReadInvalidMessage,
                startupState,
                initializeResult.DetailMessage ?? "Codex app-server initialize response did not contain a supported message envelope.",
                initializeResult.RpcError),
            CodexAppServerInitializeStatus.ReadFailed => CodexAppServerAccountBootstrapResult.Failure(
                CodexAppServerAccountBootstrapStatus.ReadFailed,
                startupState,
                initializeResult.DetailMessage ?? "Codex app-server initialize read failed.",
                initializeResult.RpcError),
            CodexAppServerInitializeStatus.UnexpectedMessageKind => CodexAppServerAccountBootstrapResult.Failure(
                CodexAppServerAccountBootstrapStatus.UnexpectedMessageKind,
                startupState,
                initializeResult.DetailMessage ?? "'initialize' returned an unexpected JSON-RPC message kind.",
                initializeResult.RpcError),
            CodexAppServerInitializeStatus.ErrorResponse => CodexAppServerAccountBootstrapResult.Failure(
                CodexAppServerAccountBootstrapStatus.ErrorResponse,
                startupState,
                initializeResult.DetailMessage ?? "'initialize' returned a JSON-RPC error response.",
                initializeResult.RpcError),
            CodexAppServerInitializeStatus.Succeeded => throw new InvalidOperationException(
                "Initialize failure mapping cannot be used for a successful result."),
            _ => throw new InvalidOperationException($"Unsupported initialize status: {initializeResult.Status}.")
        };
}
