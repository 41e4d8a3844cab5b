/*
 * Sends the JSON-RPC initialize handshake to a Codex app-server process and remembers which live
 * processes have completed it. EnsureInitialized runs entirely under one static lock. It returns
 * success at once for a process that is already marked. Otherwise it builds an initialize request
 * with a per-stream id, sends it through the channel, blocks for the reply and maps the read
 * status or the parsed response to a result. Only a successful reply on a process that has not
 * exited marks the process, so a failure leaves the next call free to try again. Both lookup
 * tables hold weak keys, so their entries disappear once the process or stream is collected.
 */
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ResourceRadar.AiProviders.Codex;

internal sealed class CodexAppServerSessionInitializer : ICodexAppServerSessionInitializer
{
    private const string InitializeMethod = "initialize";

    /// <summary>
    /// One static gate is shared by every instance, so handshakes for different processes are
    /// serialized too, and the check-then-mark on the table cannot interleave.
    /// </summary>
    private static readonly object InitializationGate = new();
    /// <summary>
    /// The marker carries no data; its presence for a process alone means a handshake on that
    /// process succeeded.
    /// </summary>
    private static readonly ConditionalWeakTable<ICodexAppServerProcess, InitializedMarker> InitializedProcesses = new();
    /// <summary>
    /// Counters are keyed by the process's standard output stream, so a new process with a new
    /// stream numbers its initialize ids from 1 again.
    /// </summary>
    private static readonly ConditionalWeakTable<Stream, RequestIdState> RequestIdStates = new();
    /// <summary>
    /// Falls back to a fixed name when the assembly name is null.
    /// </summary>
    private static readonly string ClientName = typeof(CodexAppServerSessionInitializer).Assembly.GetName().Name ?? "ResourceRadar";
    private static readonly string ClientVersion = GetClientVersion();

    public CodexAppServerInitializeResult EnsureInitialized(
        ICodexAppServerProcess process,
        ICodexJsonRpcChannel channel,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(process);
        ArgumentNullException.ThrowIfNull(channel);

        lock (InitializationGate)
        {
            // A marked process that has since exited does not take the shortcut; the handshake is
            // sent again.
            if (!process.HasExited && InitializedProcesses.TryGetValue(process, out _))
            {
                return CodexAppServerInitializeResult.Succeeded();
            }

            var request = CreateInitializeRequest(CreateRequestId(process.StandardOutput));
            // Blocks the calling thread, while holding the gate, until the send-and-read
            // completes; WaitAsync ends the wait with a cancellation exception when the token
            // fires, even if the channel ignores the token.
            var requestResult = channel.SendRequestAsync(request, cancellationToken)
                .AsTask()
                .WaitAsync(cancellationToken)
                .GetAwaiter()
                .GetResult();

            // When the write fails, the read result is never examined.
            if (!requestResult.IsWritten)
            {
                return CodexAppServerInitializeResult.Failure(
                    CodexAppServerInitializeStatus.WriteFailed,
                    requestResult.WriteResult.DetailMessage ?? "Codex app-server initialize request write failed.");
            }

            var readResult = requestResult.ReadResult;
            // Each non-message read status maps to its own failure status, preferring the reader's
            // detail text over the fixed message; an unknown status throws instead of returning a
            // failure.
            var initializeResult = readResult.Status switch
            {
                CodexJsonRpcReadStatus.Message => ParseInitializeResponse(readResult.Message),
                CodexJsonRpcReadStatus.EndOfStream => CodexAppServerInitializeResult.Failure(
                    CodexAppServerInitializeStatus.ReadEndOfStream,
                    "Codex app-server initialize response ended before a message was received."),
                CodexJsonRpcReadStatus.InvalidFrame => CodexAppServerInitializeResult.Failure(
                    CodexAppServerInitializeStatus.ReadInvalidFrame,
                    readResult.DetailMessage ?? "Codex app-server initialize response frame was invalid."),
                CodexJsonRpcReadStatus.InvalidJson => CodexAppServerInitializeResult.Failure(
                    CodexAppServerInitializeStatus.ReadInvalidJson,
                    readResult.DetailMessage ?? "Codex app-server initialize response JSON was invalid."),
                CodexJsonRpcReadStatus.InvalidMessage => CodexAppServerInitializeResult.Failure(
                    CodexAppServerInitializeStatus.ReadInvalidMessage,
                    readResult.DetailMessage ?? "Codex app-server initialize response did not contain a supported message envelope."),
                CodexJsonRpcReadStatus.Failed => CodexAppServerInitializeResult.Failure(
                    CodexAppServerInitializeStatus.ReadFailed,
                    readResult.DetailMessage ?? "Codex app-server initialize read failed."),
                _ => throw new InvalidOperationException($"Unsupported JSON-RPC read status: {readResult.Status}."),
            };

            // The process is checked again because it may have exited while the reply was awaited;
            // a result for a dead process is returned but not remembered.
            if (initializeResult.IsSuccess && !process.HasExited)
            {
                // GetValue adds a marker only when none exists, so a repeated success leaves the
                // table unchanged.
                InitializedProcesses.GetValue(process, static _ => new InitializedMarker());
            }

            return initializeResult;
        }
    }

    private static CodexJsonRpcRequest CreateInitializeRequest(string requestId)
    {
        // With default serializer options the null Capabilities is still written, giving a payload
        // shaped like {"clientInfo":{"name":...,"version":...},"capabilities":null}.
        var parameters = JsonSerializer.SerializeToElement(new InitializeRequestParameters
        {
            ClientInfo = new InitializeClientInfo
            {
                Name = ClientName,
                Version = ClientVersion,
            },
            Capabilities = null,
        });

        return new CodexJsonRpcRequest(requestId, InitializeMethod, parameters);
    }

    private static string GetClientVersion()
    {
        // Uses the assembly's informational version attribute, or "unknown" when that attribute is
        // absent.
        return typeof(CodexAppServerSessionInitializer).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion ?? "unknown";
    }

    /// <summary>
    /// Checks run in a fixed order: missing message, wrong message kind, error object, then a
    /// missing result. The first match decides the failure status.
    /// </summary>
    private static CodexAppServerInitializeResult ParseInitializeResponse(CodexJsonRpcIncomingMessage? message)
    {
        if (message is null)
        {
            return CodexAppServerInitializeResult.Failure(
                CodexAppServerInitializeStatus.ReadInvalidMessage,
                "Codex app-server initialize completed without a message envelope.");
        }

        if (message.Kind != CodexJsonRpcMessageKind.Response)
        {
            return CodexAppServerInitializeResult.Failure(
                CodexAppServerInitializeStatus.UnexpectedMessageKind,
                $"'{InitializeMethod}' expects a JSON-RPC response message.");
        }

        // A message of response kind without a response object throws rather than returning a
        // failure.
        var response = message.Response ?? throw new InvalidOperationException("Initialize response envelope was missing.");
        if (response.Error is not null)
        {
            return CodexAppServerInitializeResult.Failure(
                CodexAppServerInitializeStatus.ErrorResponse,
                $"'{InitializeMethod}' returned JSON-RPC error {response.Error.Code}: {response.Error.Message}",
                response.Error);
        }

        // Only the presence of a result is checked; its contents are not read.
        if (!response.HasResult)
        {
            return CodexAppServerInitializeResult.Failure(
                CodexAppServerInitializeStatus.ReadInvalidMessage,
                $"'{InitializeMethod}' response did not contain a result payload.");
        }

        return CodexAppServerInitializeResult.Succeeded();
    }

    private static string CreateRequestId(Stream standardOutput)
    {
        var requestIdState = RequestIdStates.GetValue(standardOutput, static _ => new RequestIdState());
        // For example, the first call on a stream yields "initialize-1" and the second on the same
        // stream yields "initialize-2".
        return "initialize-" + requestIdState.GetNextRequestId().ToString(CultureInfo.InvariantCulture);
    }

    private sealed class InitializedMarker
    {
    }

    private sealed class RequestIdState
    {
        private int _nextRequestId;

        public int GetNextRequestId()
        {
            // The atomic increment starts from 0, so the first id is 1; past int.MaxValue it wraps
            // to int.MinValue.
            return Interlocked.Increment(ref _nextRequestId);
        }
    }

    private sealed class InitializeRequestParameters
    {
        [JsonPropertyName("clientInfo")]
        public InitializeClientInfo ClientInfo { get; init; } = new();

        [JsonPropertyName("capabilities")]
        public object? Capabilities { get; init; }
    }

    private sealed class InitializeClientInfo
    {
        [JsonPropertyName("name")]
        public string Name { get; init; } = string.Empty;

        [JsonPropertyName("version")]
        public string Version { get; init; } = string.Empty;
    }
}
