/*
 * Carries JSON-RPC traffic over a write stream and a read stream, such as a process's standard
 * input and output. Requests go out as one compact JSON object per line, and incoming messages are
 * accepted as bare newline-terminated JSON or as Content-Length framed bodies. State is kept in
 * weak tables keyed by stream, so all channels over the same streams share the write gate, read
 * gate, pending-request table and pushed-back bytes. SendRequestAsync registers the id, writes,
 * then pumps ReadAsync itself or waits while another caller's pump routes the response by id.
 * Cancelled reads push consumed bytes back, and retirement fails pending requests and later reads.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace ResourceRadar.AiProviders.Codex;

internal sealed class CodexJsonRpcStdioChannel : ICodexJsonRpcChannel, ICodexJsonRpcReadStateRetirement
{
    /// <summary>
    /// A "jsonrpc" member in an incoming message must equal this string exactly. A message that
    /// omits the member is still accepted.
    /// </summary>
    private const string JsonRpcVersion = "2.0";
    private const string ContentLengthHeaderName = "Content-Length";
    /// <summary>
    /// 1 MiB, that is 1,048,576 bytes. It is checked when the Content-Length header is parsed and
    /// again before the body buffer is allocated.
    /// </summary>
    internal const int MaxFramePayloadBytes = 1024 * 1024;
    /// <summary>
    /// 8 KiB per header line. TryProcessHeaderLine enforces it on the first header line, and
    /// ReadTransportLineAsync enforces it on each header line after that.
    /// </summary>
    internal const int MaxFrameHeaderLineBytes = 8 * 1024;
    /// <summary>
    /// ReadAsync reads its first line with this 256 KiB cap, even when that line turns out to be a
    /// header. The stricter header cap is then applied to that line by TryProcessHeaderLine.
    /// </summary>
    internal const int MaxBareMessageLineBytes = 256 * 1024;

    /// <summary>
    /// Used only to measure a header line's byte count against MaxFrameHeaderLineBytes.
    /// </summary>
    private static readonly Encoding HeaderEncoding = Encoding.ASCII;
    /// <summary>
    /// Appended after every outgoing request. Writes use newline delimiting and never
    /// Content-Length framing.
    /// </summary>
    private static readonly byte[] BareMessageDelimiter = [(byte)'\n'];
    /// <summary>
    /// Keyed by stream instance, so every channel constructed over the same stream gets the same
    /// state object. Entries do not keep the stream alive.
    /// </summary>
    private static readonly ConditionalWeakTable<Stream, SharedReadState> SharedReadStates = new();
    private static readonly ConditionalWeakTable<Stream, SharedWriteState> SharedWriteStates = new();

    private readonly Stream _writeStream;
    private readonly Stream _readStream;
    private readonly SharedReadState _sharedReadState;
    private readonly SharedWriteState _sharedWriteState;

    /// <summary>
    /// The helper calls validate the process before the chained constructor runs, so a null process
    /// raises ArgumentNullException and not a NullReferenceException.
    /// </summary>
    public CodexJsonRpcStdioChannel(ICodexAppServerProcess process)
        : this(GetStandardInput(process), GetStandardOutput(process))
    {
    }

    internal CodexJsonRpcStdioChannel(Stream writeStream, Stream readStream)
    {
        _writeStream = writeStream ?? throw new ArgumentNullException(nameof(writeStream));
        _readStream = readStream ?? throw new ArgumentNullException(nameof(readStream));

        if (!_writeStream.CanWrite)
        {
            throw new ArgumentException("Write stream must be writable.", nameof(writeStream));
        }

        if (!_readStream.CanRead)
        {
            throw new ArgumentException("Read stream must be readable.", nameof(readStream));
        }

        // GetValue creates the value at most once per stream, even when two channels over the same
        // stream are constructed concurrently.
        _sharedReadState = SharedReadStates.GetValue(_readStream, static _ => new SharedReadState());
        _sharedWriteState = SharedWriteStates.GetValue(_writeStream, static _ => new SharedWriteState());
    }

    /// <summary>
    /// Holds the shared write gate across payload, newline and flush, so concurrent writers on the
    /// same stream cannot interleave bytes within a line. IO, disposal and not-supported failures
    /// become a Failed result. Cancellation and any other exception propagate after the gate is
    /// released. The reported length counts the JSON payload only, not the trailing newline.
    /// </summary>
    public async ValueTask<CodexJsonRpcWriteResult> WriteRequestAsync(
        CodexJsonRpcRequest request,
        CancellationToken cancellationToken = default)
    {
        if (request == null)
        {
            throw new ArgumentNullException(nameof(request));
        }

        // Prevents a Release when WaitAsync threw, for example on cancellation. Releasing a
        // SemaphoreSlim(1,1) that was never taken would throw SemaphoreFullException.
        var writeOwnershipAcquired = false;

        try
        {
            await _sharedWriteState.WaitAsync(cancellationToken).ConfigureAwait(false);
            writeOwnershipAcquired = true;

            var payload = SerializeRequest(request);
            await _writeStream.WriteAsync(payload.AsMemory(0, payload.Length), cancellationToken).ConfigureAwait(false);
            await _writeStream.WriteAsync(BareMessageDelimiter.AsMemory(0, BareMessageDelimiter.Length), cancellationToken).ConfigureAwait(false);
            await _writeStream.FlushAsync(cancellationToken).ConfigureAwait(false);
            return CodexJsonRpcWriteResult.Written(payload.Length);
        }
        catch (Exception exception) when (exception is IOException or ObjectDisposedException or NotSupportedException)
        {
            return CodexJsonRpcWriteResult.Failed(exception.Message);
        }
        finally
        {
            if (writeOwnershipAcquired)
            {
                _sharedWriteState.Release();
            }
        }
    }

    /// <summary>
    /// The id is registered before the write. That way a response read by another caller's pump
    /// before MarkWritten runs is held on the pending entry, not discarded. A blank id throws
    /// ArgumentException, and an id already pending on this read stream throws
    /// InvalidOperationException.
    /// </summary>
    public async ValueTask<CodexJsonRpcRequestResult> SendRequestAsync(
        CodexJsonRpcRequest request,
        CancellationToken cancellationToken = default)
    {
        if (request == null)
        {
            throw new ArgumentNullException(nameof(request));
        }

        var pendingRequest = _sharedReadState.RegisterRoutedRequest(request.Id);

        try
        {
            var writeResult = await WriteRequestAsync(request, cancellationToken).ConfigureAwait(false);

            // On a failed write no read is attempted. The entry is removed so the id can be
            // registered again.
            if (!writeResult.IsWritten)
            {
                _sharedReadState.TryRemoveRoutedRequest(pendingRequest);
                return CodexJsonRpcRequestResult.WriteFailed(writeResult);
            }

            // If a response was already routed to this entry, MarkWritten completes the task here,
            // and ReadRoutedResponseAsync returns at once.
            pendingRequest.MarkWritten(writeResult);

            return await ReadRoutedResponseAsync(pendingRequest, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            _sharedReadState.TryRemoveRoutedRequest(pendingRequest);
            throw;
        }
    }

    /// <summary>
    /// Returns one message or status per call. consumedBytes records every byte this call takes,
    /// whether from the pushed-back buffer or from the stream, so a cancellation can return them
    /// for the next reader.
    /// </summary>
    public async ValueTask<CodexJsonRpcReadResult> ReadAsync(CancellationToken cancellationToken = default)
    {
        var consumedBytes = new ArrayBufferWriter<byte>();
        var readOwnershipAcquired = false;

        try
        {
            // Checked before waiting, so a retired state answers immediately without contending
            // for the read gate.
            if (_sharedReadState.TryCreateRetiredReadResult(out var retiredReadResult))
            {
                return retiredReadResult;
            }

            // The wait returns false only after retirement, so the retired result is always
            // available in this branch.
            if (!await _sharedReadState.WaitForReadOwnershipAsync(cancellationToken).ConfigureAwait(false))
            {
                _sharedReadState.TryCreateRetiredReadResult(out retiredReadResult);
                return retiredReadResult;
            }

            readOwnershipAcquired = true;

            // Retirement can happen between acquiring the gate and this point, so the state is
            // checked again before any bytes are consumed.
            if (_sharedReadState.TryCreateRetiredReadResult(out retiredReadResult))
            {
                return retiredReadResult;
            }

            TransportLineReadResult lineResult;
            string line;

            while (true)
            {
                lineResult = await ReadTransportLineAsync(
                    MaxBareMessageLineBytes,
                    "JSON-RPC bare message line",
                    consumedBytes,
                    cancellationToken).ConfigureAwait(false);

                if (lineResult.Status == TransportLineReadStatus.EndOfStream)
                {
                    return CodexJsonRpcReadResult.EndOfStream();
                }

                if (lineResult.Status == TransportLineReadStatus.InvalidFrame)
                {
                    return CodexJsonRpcReadResult.InvalidFrame(lineResult.DetailMessage!);
                }

                line = lineResult.Line!;

                // Blank or whitespace-only lines between messages are skipped, and the loop reads
                // the next line.
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                var trimmedLine = line.Trim();
                if (trimmedLine.Length == 0)
                {
                    continue;
                }

                // A leading '[' is still parsed. ParseIncomingMessage then rejects the array as
                // not an object, so batches produce InvalidMessage.
                if (trimmedLine[0] is '{' or '[')
                {
                    return ParseIncomingPayload(trimmedLine);
                }

                // A line without a colon cannot be a header, so it goes to the JSON parser. For
                // example, "hello" yields InvalidJson rather than a frame error.
                if (!line.Contains(':'))
                {
                    return ParseIncomingPayload(trimmedLine);
                }

                // Otherwise the line counts as the first header, for example "Content-Length: 42".
                // The remaining headers are read up to an empty line, then exactly that many body
                // bytes.
                var headerResult = await ReadFrameHeaderAsync(line, consumedBytes, cancellationToken).ConfigureAwait(false);

                if (headerResult.Status == FrameHeaderReadStatus.InvalidFrame)
                {
                    return CodexJsonRpcReadResult.InvalidFrame(headerResult.DetailMessage!);
                }

                return await ReadFramedPayloadAsync(headerResult.ContentLength, consumedBytes, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (readOwnershipAcquired)
        {
            RestoreConsumedBytes(consumedBytes);
            throw;
        }
        catch (Exception exception) when (exception is IOException or ObjectDisposedException or NotSupportedException)
        {
            return CodexJsonRpcReadResult.Failed(exception.Message);
        }
        finally
        {
            if (readOwnershipAcquired)
            {
                _sharedReadState.Release();
            }
        }
    }

    /// <summary>
    /// The read state is shared per stream, so retiring through one channel affects every channel
    /// reading the same stream.
    /// </summary>
    public void RetireReadState(string detailMessage)
    {
        _sharedReadState.Retire(detailMessage);
    }

    /// <summary>
    /// At most one SendRequestAsync caller acts as the pump at a time. It reads messages and routes
    /// them until its own request completes. Other callers wait for either their own completion or
    /// the pump's release, and then try to take the pump themselves. Reads still go through
    /// ReadAsync, so they are also serialized with any direct ReadAsync callers by the read gate.
    /// </summary>
    private async ValueTask<CodexJsonRpcRequestResult> ReadRoutedResponseAsync(
        PendingRoutedRequest pendingRequest,
        CancellationToken cancellationToken)
    {
        while (true)
        {
            if (pendingRequest.Task.IsCompleted)
            {
                return await pendingRequest.Task.ConfigureAwait(false);
            }

            if (!_sharedReadState.TryAcquireRequestPump())
            {
                var pumpAvailableTask = _sharedReadState.GetRequestPumpAvailableTask();

                // WaitAsync turns caller cancellation into an OperationCanceledException, which
                // SendRequestAsync catches to remove the entry.
                if (ReferenceEquals(
                        await Task.WhenAny(pendingRequest.Task, pumpAvailableTask)
                            .WaitAsync(cancellationToken)
                            .ConfigureAwait(false),
                        pendingRequest.Task))
                {
                    return await pendingRequest.Task.ConfigureAwait(false);
                }

                // The pump was released, or the state was retired. The loop re-checks completion
                // and tries again to become the pump.
                continue;
            }

            try
            {
                while (!pendingRequest.Task.IsCompleted)
                {
                    // Each message read here is only used for routing. Notifications and other
                    // non-response messages read by the pump are not passed on anywhere by this
                    // method.
                    var readResult = await ReadAsync(cancellationToken).ConfigureAwait(false);
                    DispatchRoutedReadResult(readResult);

                    // An empty table means this request's entry was already removed and completed,
                    // so the outer loop returns its task.
                    if (!_sharedReadState.HasPendingRoutedRequests)
                    {
                        break;
                    }
                }
            }
            finally
            {
                // Released on every exit, including exceptions, so that a waiting caller wakes and
                // can take over pumping.
                _sharedReadState.ReleaseRequestPump();
            }
        }
    }

    /// <summary>
    /// Any status other than Message fails every pending request with that same result. For
    /// example, one malformed line or an end of stream fails all requests in flight on the stream.
    /// </summary>
    private void DispatchRoutedReadResult(CodexJsonRpcReadResult readResult)
    {
        if (readResult.Status != CodexJsonRpcReadStatus.Message)
        {
            _sharedReadState.TryCompleteAllRoutedRequests(readResult);
            return;
        }

        var message = readResult.Message;
        if (message?.Kind == CodexJsonRpcMessageKind.Response)
        {
            var requestId = message.Response?.RequestId;
            // Ids are compared ordinally. A numeric response id is keyed by its raw text, so a
            // request sent with id "1" matches a response carrying 1.
            if (!string.IsNullOrEmpty(requestId) && _sharedReadState.TryCompleteRoutedResponse(requestId, readResult))
            {
                return;
            }

            // An unknown id fails the only pending request when exactly one is pending. With zero
            // pending or several pending, the response is dropped.
            _sharedReadState.TryCompleteSinglePendingAsMismatchedResponse(readResult);
            return;
        }
    }

    private static Stream GetStandardInput(ICodexAppServerProcess process)
    {
        if (process == null)
        {
            throw new ArgumentNullException(nameof(process));
        }

        return process.StandardInput;
    }

    private static Stream GetStandardOutput(ICodexAppServerProcess process)
    {
        if (process == null)
        {
            throw new ArgumentNullException(nameof(process));
        }

        return process.StandardOutput;
    }

    /// <summary>
    /// Writes {"id","method","params"} with the id always as a JSON string, and params only when
    /// HasParameters is set. Utf8JsonWriter's default options produce unindented output and escape
    /// control characters inside strings, so the payload holds no raw newline to break the line
    /// delimiting.
    /// </summary>
    private static byte[] SerializeRequest(CodexJsonRpcRequest request)
    {
        var buffer = new ArrayBufferWriter<byte>();
        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartObject();
            writer.WriteString("id", request.Id);
            writer.WriteString("method", request.Method);

            if (request.HasParameters)
            {
                writer.WritePropertyName("params");
                request.Parameters.WriteTo(writer);
            }

            writer.WriteEndObject();
        }

        // Copied out because the buffer writer is local to this call.
        return buffer.WrittenSpan.ToArray();
    }

    /// <summary>
    /// Accepts two shapes. With a string method it is a notification, which must have no id, result
    /// or error. Without a method it is a response, which must have an id and exactly one of result
    /// or error. The jsonrpc member is optional, but if present it must be "2.0".
    /// </summary>
    private CodexJsonRpcReadResult ParseIncomingMessage(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object)
        {
            return CodexJsonRpcReadResult.InvalidMessage("JSON-RPC payload must be an object.");
        }

        if (root.TryGetProperty("jsonrpc", out var versionElement))
        {
            if (versionElement.ValueKind != JsonValueKind.String ||
                !string.Equals(versionElement.GetString(), JsonRpcVersion, StringComparison.Ordinal))
            {
                return CodexJsonRpcReadResult.InvalidMessage("JSON-RPC payload must declare jsonrpc=\"2.0\".");
            }
        }

        var hasMethod = root.TryGetProperty("method", out var methodElement);
        var hasId = root.TryGetProperty("id", out var idElement);
        var hasResult = root.TryGetProperty("result", out var resultElement);
        var hasError = root.TryGetProperty("error", out var errorElement);

        if (hasMethod)
        {
            if (methodElement.ValueKind != JsonValueKind.String)
            {
                return CodexJsonRpcReadResult.InvalidMessage("JSON-RPC method must be a string.");
            }

            var method = methodElement.GetString();
            if (string.IsNullOrWhiteSpace(method))
            {
                return CodexJsonRpcReadResult.InvalidMessage("JSON-RPC method must not be empty.");
            }

            if (hasId)
            {
                return CodexJsonRpcReadResult.InvalidMessage("Server-initiated JSON-RPC requests are not supported by this transport.");
            }

            if (hasResult || hasError)
            {
                return CodexJsonRpcReadResult.InvalidMessage("JSON-RPC notifications must not contain result or error members.");
            }

            return !root.TryGetProperty("params", out var parametersElement)
                ? CodexJsonRpcReadResult.WithMessage(CodexJsonRpcIncomingMessage.FromNotification(new CodexJsonRpcNotificationMessage(method)))
                : CodexJsonRpcReadResult.WithMessage(CodexJsonRpcIncomingMessage.FromNotification(new CodexJsonRpcNotificationMessage(method, parametersElement)));
        }

        // For example, {"foo":1} has neither method nor id and is rejected here.
        if (!hasId)
        {
            return CodexJsonRpcReadResult.InvalidMessage("JSON-RPC payload did not match a supported response or notification envelope.");
        }

        // True when both result and error are present, or when neither is.
        if (hasResult == hasError)
        {
            return CodexJsonRpcReadResult.InvalidMessage("JSON-RPC responses must contain exactly one of result or error.");
        }

        // Ids that are null, objects, arrays or booleans are rejected here.
        if (!TryReadResponseId(idElement, out var requestId, out var idErrorMessage))
        {
            return CodexJsonRpcReadResult.InvalidMessage(idErrorMessage!);
        }

        if (hasResult)
        {
            return CodexJsonRpcReadResult.WithMessage(CodexJsonRpcIncomingMessage.FromResponse(new CodexJsonRpcResponseMessage(requestId!, resultElement)));
        }

        if (!TryParseError(errorElement, out var error, out var errorMessage))
        {
            return CodexJsonRpcReadResult.InvalidMessage(errorMessage!);
        }

        return CodexJsonRpcReadResult.WithMessage(CodexJsonRpcIncomingMessage.FromResponse(new CodexJsonRpcResponseMessage(requestId!, error!)));
    }

    /// <summary>
    /// A string id is used as-is, and a number id as its raw JSON text. So 1 and 1.0 become the
    /// distinct keys "1" and "1.0", and only "1" matches a request sent with id "1".
    /// </summary>
    private static bool TryReadResponseId(JsonElement idElement, out string? requestId, out string? detailMessage)
    {
        requestId = null;
        detailMessage = null;

        switch (idElement.ValueKind)
        {
            case JsonValueKind.String:
                requestId = idElement.GetString() ?? string.Empty;
                return true;
            case JsonValueKind.Number:
                requestId = idElement.GetRawText();
                return true;
            default:
                detailMessage = "JSON-RPC response id must be a string or number.";
                return false;
        }
    }

    /// <summary>
    /// Requires an object with an Int32 code and a string message, while data is optional and kept
    /// whatever its kind. For example, code -32601 passes, but 3000000000 fails TryGetInt32.
    /// </summary>
    private static bool TryParseError(JsonElement errorElement, out CodexJsonRpcError? error, out string? detailMessage)
    {
        error = null;
        detailMessage = null;

        if (errorElement.ValueKind != JsonValueKind.Object)
        {
            detailMessage = "JSON-RPC error member must be an object.";
            return false;
        }

        if (!errorElement.TryGetProperty("code", out var codeElement) ||
            codeElement.ValueKind != JsonValueKind.Number ||
            !codeElement.TryGetInt32(out var code))
        {
            detailMessage = "JSON-RPC error.code must be an Int32 value.";
            return false;
        }

        if (!errorElement.TryGetProperty("message", out var messageElement) ||
            messageElement.ValueKind != JsonValueKind.String)
        {
            detailMessage = "JSON-RPC error.message must be a string.";
            return false;
        }

        var message = messageElement.GetString() ?? string.Empty;

        if (errorElement.TryGetProperty("data", out var dataElement))
        {
            error = new CodexJsonRpcError(code, message, dataElement);
        }
        else
        {
            error = new CodexJsonRpcError(code, message);
        }

        return true;
    }

    /// <summary>
    /// JsonException covers malformed text and trailing content, such as two objects on one line.
    /// Both cases become InvalidJson, not a failure.
    /// </summary>
    private CodexJsonRpcReadResult ParseIncomingPayload(ReadOnlySpan<char> payload)
    {
        try
        {
            using var document = JsonDocument.Parse(payload.ToString());
            return ParseIncomingMessage(document.RootElement);
        }
        catch (JsonException exception)
        {
            return CodexJsonRpcReadResult.InvalidJson(exception.Message);
        }
    }

    /// <summary>
    /// ReadAsync can return fewer bytes than requested, so the body is read in a loop until exactly
    /// contentLength bytes arrive. A stream that ends first yields InvalidFrame. Bytes after the
    /// body are left unread for the next ReadAsync. The body is decoded with Encoding.UTF8, which
    /// replaces invalid sequences instead of throwing.
    /// </summary>
    private async ValueTask<CodexJsonRpcReadResult> ReadFramedPayloadAsync(
        int contentLength,
        ArrayBufferWriter<byte> consumedBytes,
        CancellationToken cancellationToken)
    {
        if (contentLength > MaxFramePayloadBytes)
        {
            return CodexJsonRpcReadResult.InvalidFrame(
                $"JSON-RPC Content-Length exceeded maximum payload size of {MaxFramePayloadBytes.ToString(CultureInfo.InvariantCulture)} bytes.");
        }

        var payloadBuffer = GC.AllocateUninitializedArray<byte>(contentLength);
        var offset = 0;

        while (offset < payloadBuffer.Length)
        {
            var bytesRead = await ReadIntoBufferAsync(
                payloadBuffer.AsMemory(offset, payloadBuffer.Length - offset),
                consumedBytes,
                cancellationToken).ConfigureAwait(false);

            if (bytesRead == 0)
            {
                return CodexJsonRpcReadResult.InvalidFrame("Unexpected end of stream while reading JSON-RPC message body.");
            }

            offset += bytesRead;
        }

        return ParseIncomingPayload(Encoding.UTF8.GetString(payloadBuffer));
    }

    /// <summary>
    /// ReadAsync has already read the first header line and passes it in. Later lines are read with
    /// the header cap until an empty line. Headers other than Content-Length are ignored, but every
    /// header line must still have the "name: value" shape.
    /// </summary>
    private async ValueTask<FrameHeaderReadResult> ReadFrameHeaderAsync(
        string firstHeaderLine,
        ArrayBufferWriter<byte> consumedBytes,
        CancellationToken cancellationToken)
    {
        int? contentLength = null;

        if (!TryProcessHeaderLine(firstHeaderLine, ref contentLength, out var invalidFrameResult))
        {
            return invalidFrameResult!.Value;
        }

        while (true)
        {
            var lineResult = await ReadTransportLineAsync(
                MaxFrameHeaderLineBytes,
                "JSON-RPC frame header line",
                consumedBytes,
                cancellationToken).ConfigureAwait(false);

            switch (lineResult.Status)
            {
                case TransportLineReadStatus.EndOfStream:
                    return FrameHeaderReadResult.InvalidFrame("Unexpected end of stream while reading JSON-RPC frame headers.");
                case TransportLineReadStatus.InvalidFrame:
                    return FrameHeaderReadResult.InvalidFrame(lineResult.DetailMessage!);
                // Unreachable while TransportLineReadStatus has only the three values handled
                // here.
                default:
                    throw new InvalidOperationException($"Unexpected header line status: {lineResult.Status}.");
                case TransportLineReadStatus.Line:
                    var line = lineResult.Line!;

                    // Only a line that is empty after CR stripping ends the headers. A
                    // whitespace-only line goes to TryProcessHeaderLine and fails there, because
                    // it has no colon.
                    if (line.Length == 0)
                    {
                        return contentLength.HasValue
                            ? FrameHeaderReadResult.Success(contentLength.Value)
                            : FrameHeaderReadResult.InvalidFrame("JSON-RPC frame did not include a Content-Length header.");
                    }

                    if (!TryProcessHeaderLine(line, ref contentLength, out invalidFrameResult))
                    {
                        return invalidFrameResult!.Value;
                    }

                    break;
            }
        }
    }

    /// <summary>
    /// The header name is trimmed and matched case-insensitively, so "content-length : 12" is
    /// accepted. A second Content-Length header is rejected even when both carry the same value.
    /// </summary>
    private static bool TryProcessHeaderLine(
        string line,
        ref int? contentLength,
        out FrameHeaderReadResult? failure)
    {
        failure = null;

        if (HeaderEncoding.GetByteCount(line) > MaxFrameHeaderLineBytes)
        {
            failure = FrameHeaderReadResult.InvalidFrame(
                $"JSON-RPC frame header line exceeded maximum size of {MaxFrameHeaderLineBytes.ToString(CultureInfo.InvariantCulture)} bytes.");
            return false;
        }

        var separatorIndex = line.IndexOf(':');
        // Rejects a line with no colon, and a line with an empty name such as ": 5".
        if (separatorIndex <= 0)
        {
            failure = FrameHeaderReadResult.InvalidFrame($"Malformed JSON-RPC header line: '{line}'.");
            return false;
        }

        var headerName = line[..separatorIndex].Trim();
        var headerValue = line[(separatorIndex + 1)..].Trim();

        if (!headerName.Equals(ContentLengthHeaderName, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (contentLength.HasValue)
        {
            failure = FrameHeaderReadResult.InvalidFrame("JSON-RPC frame contained duplicate Content-Length headers.");
            return false;
        }

        // NumberStyles.None allows digits only, so "+12", "1,000" and "-3" fail. Zero is rejected
        // as well, which means a frame cannot have an empty body.
        if (!int.TryParse(headerValue, NumberStyles.None, CultureInfo.InvariantCulture, out var parsedContentLength) ||
            parsedContentLength <= 0)
        {
            failure = FrameHeaderReadResult.InvalidFrame("JSON-RPC Content-Length header must be a positive integer.");
            return false;
        }

        // For example, "Content-Length: 2000000" is over 1,048,576 and fails here before any body
        // is read.
        if (parsedContentLength > MaxFramePayloadBytes)
        {
            failure = FrameHeaderReadResult.InvalidFrame(
                $"JSON-RPC Content-Length exceeded maximum payload size of {MaxFramePayloadBytes.ToString(CultureInfo.InvariantCulture)} bytes.");
            return false;
        }

        contentLength = parsedContentLength;
        return true;
    }

    /// <summary>
    /// Reads one byte at a time so nothing past the newline is consumed, and framed body bytes
    /// after the headers stay available to ReadFramedPayloadAsync. The cap counts bytes, not
    /// characters. A CR byte is discounted only while it is the latest byte read. With a cap of 4,
    /// "abcd\r\n" passes, because at the CR the effective length is still 4, but "abcde" fails on
    /// its fifth byte.
    /// </summary>
    private async ValueTask<TransportLineReadResult> ReadTransportLineAsync(
        int maxLineBytes,
        string lineDescription,
        ArrayBufferWriter<byte> consumedBytes,
        CancellationToken cancellationToken)
    {
        var lineBuffer = new ArrayBufferWriter<byte>();
        var oneByteBuffer = new byte[1];

        while (true)
        {
            var bytesRead = await ReadIntoBufferAsync(oneByteBuffer.AsMemory(0, 1), consumedBytes, cancellationToken).ConfigureAwait(false);

            // End of stream with nothing buffered is reported as EndOfStream. A partial last line
            // without a newline is returned as a normal line, with a trailing CR removed.
            if (bytesRead == 0)
            {
                if (lineBuffer.WrittenCount == 0)
                {
                    return TransportLineReadResult.EndOfStream();
                }

                var finalBytes = lineBuffer.WrittenSpan;
                if (finalBytes.Length > 0 && finalBytes[^1] == (byte)'\r')
                {
                    finalBytes = finalBytes[..^1];
                }

                return TransportLineReadResult.FromLine(Encoding.UTF8.GetString(finalBytes));
            }

            var consumedByte = oneByteBuffer[0];
            AppendBytes(lineBuffer, oneByteBuffer);

            var effectiveLength = lineBuffer.WrittenCount;
            if (consumedByte == (byte)'\r')
            {
                effectiveLength--;
            }

            if (consumedByte != (byte)'\n' && effectiveLength > maxLineBytes)
            {
                return TransportLineReadResult.InvalidFrame(
                    $"{lineDescription} exceeded maximum size of {maxLineBytes.ToString(CultureInfo.InvariantCulture)} bytes.");
            }

            if (consumedByte != (byte)'\n')
            {
                continue;
            }

            // Drops the LF and one preceding CR, so "\r\n" and "\n" endings both give the same
            // text.
            var lineBytes = lineBuffer.WrittenSpan[..^1];
            if (lineBytes.Length > 0 && lineBytes[^1] == (byte)'\r')
            {
                lineBytes = lineBytes[..^1];
            }

            return TransportLineReadResult.FromLine(Encoding.UTF8.GetString(lineBytes));
        }
    }

    /// <summary>
    /// Bytes pushed back by a cancelled read are served first, and the stream is read only once
    /// they are used up. A single call never mixes both sources. The pending buffer is not locked,
    /// because every caller holds the read gate through ReadAsync. A zero-length buffer returns 0
    /// without reading.
    /// </summary>
    private async ValueTask<int> ReadIntoBufferAsync(
        Memory<byte> buffer,
        ArrayBufferWriter<byte> consumedBytes,
        CancellationToken cancellationToken)
    {
        if (buffer.Length == 0)
        {
            return 0;
        }

        var pendingBytesCopied = _sharedReadState.CopyPendingBytesTo(buffer.Span);
        if (pendingBytesCopied > 0)
        {
            AppendBytes(consumedBytes, buffer.Span[..pendingBytesCopied]);
            return pendingBytesCopied;
        }

        var bytesRead = await _readStream.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
        if (bytesRead > 0)
        {
            AppendBytes(consumedBytes, buffer.Span[..bytesRead]);
        }

        return bytesRead;
    }

    /// <summary>
    /// Prepended so the returned bytes come before any pushed-back bytes still unread. Example:
    /// pending "abcdef", a cancelled read took "abc", and restoring "abc" leaves "abcdef" pending
    /// again.
    /// </summary>
    private void RestoreConsumedBytes(ArrayBufferWriter<byte> consumedBytes)
    {
        if (consumedBytes.WrittenCount == 0)
        {
            return;
        }

        _sharedReadState.PrependPendingBytes(consumedBytes.WrittenSpan);
    }

    /// <summary>
    /// GetSpan may hand back a larger span than requested, so Advance moves forward by the copied
    /// count only.
    /// </summary>
    private static void AppendBytes(ArrayBufferWriter<byte> buffer, ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length == 0)
        {
            return;
        }

        var destination = buffer.GetSpan(bytes.Length);
        bytes.CopyTo(destination);
        buffer.Advance(bytes.Length);
    }

    /// <summary>
    /// Line is set only with the Line status, and DetailMessage only with InvalidFrame.
    /// </summary>
    private readonly record struct TransportLineReadResult(
        TransportLineReadStatus Status,
        string? Line,
        string? DetailMessage)
    {
        public static TransportLineReadResult FromLine(string line)
            => new(TransportLineReadStatus.Line, line, null);

        public static TransportLineReadResult EndOfStream()
            => new(TransportLineReadStatus.EndOfStream, null, null);

        public static TransportLineReadResult InvalidFrame(string detailMessage)
            => new(TransportLineReadStatus.InvalidFrame, null, detailMessage ?? throw new ArgumentNullException(nameof(detailMessage)));
    }

    /// <summary>
    /// ContentLength is meaningful only when Status is Success.
    /// </summary>
    private readonly record struct FrameHeaderReadResult(
        FrameHeaderReadStatus Status,
        int ContentLength,
        string? DetailMessage)
    {
        public static FrameHeaderReadResult Success(int contentLength)
            => new(FrameHeaderReadStatus.Success, contentLength, null);

        public static FrameHeaderReadResult InvalidFrame(string detailMessage)
            => new(FrameHeaderReadStatus.InvalidFrame, 0, detailMessage);
    }

    private enum TransportLineReadStatus
    {
        Line,
        EndOfStream,
        InvalidFrame
    }

    private enum FrameHeaderReadStatus
    {
        Success,
        InvalidFrame
    }

    /// <summary>
    /// One instance per read stream. _readGate serializes ReadAsync. _requestSync guards the
    /// pending table, the pump flag and signal, and the retirement fields. The pushed-back byte
    /// buffer is guarded by the read gate instead.
    /// </summary>
    private sealed class SharedReadState
    {
        private readonly SemaphoreSlim _readGate = new(1, 1);
        private readonly object _requestSync = new();
        private readonly Dictionary<string, PendingRoutedRequest> _pendingRoutedRequests = new(StringComparer.Ordinal);
        /// <summary>
        /// Replaced with a fresh source on each pump release or retirement. Waiters that fetched
        /// the old task wake once, and later waiters get the new task.
        /// RunContinuationsAsynchronously stops TrySetResult from running waiter continuations
        /// inline on the releasing thread.
        /// </summary>
        private TaskCompletionSource<object?> _requestPumpAvailable = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Cancelled by Retire to wake ReadAsync callers that are blocked waiting for the read
        /// gate.
        /// </summary>
        private readonly CancellationTokenSource _retirementCancellation = new();
        /// <summary>
        /// Holds bytes pushed back by a cancelled read. _pendingOffset marks the first one not yet
        /// served.
        /// </summary>
        private byte[] _pendingBytes = Array.Empty<byte>();
        private int _pendingOffset;
        private bool _requestPumpActive;
        private bool _retired;
        private string? _retiredDetailMessage;

        public bool HasPendingRoutedRequests
        {
            get
            {
                lock (_requestSync)
                {
                    return _pendingRoutedRequests.Count > 0;
                }
            }
        }

        /// <summary>
        /// If the caller's own token is cancelled, OperationCanceledException propagates, even when
        /// retirement also happened. A cancellation caused only by retirement returns false
        /// instead. Retire sets the flag before cancelling, so the filter's IsRetired check sees
        /// true.
        /// </summary>
        public async Task<bool> WaitForReadOwnershipAsync(CancellationToken cancellationToken)
        {
            CancellationToken retirementToken;
            lock (_requestSync)
            {
                if (_retired)
                {
                    return false;
                }

                retirementToken = _retirementCancellation.Token;
            }

            using var linkedCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, retirementToken);

            try
            {
                await _readGate.WaitAsync(linkedCancellation.Token).ConfigureAwait(false);
                return true;
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested && IsRetired())
            {
                return false;
            }
        }

        public void Release()
            => _readGate.Release();

        public bool TryCreateRetiredReadResult(out CodexJsonRpcReadResult readResult)
        {
            lock (_requestSync)
            {
                if (_retired)
                {
                    readResult = CodexJsonRpcReadResult.Failed(_retiredDetailMessage ?? "JSON-RPC stdout read state was retired.");
                    return true;
                }
            }

            readResult = default;
            return false;
        }

        /// <summary>
        /// Only the first call records a detail message, and a blank message falls back to the
        /// default text. Each call still drains and fails any pending requests, clears the pump
        /// flag and wakes pump waiters. A request whose write has not finished receives the failure
        /// when its MarkWritten runs.
        /// </summary>
        public void Retire(string detailMessage)
        {
            PendingRoutedRequest[] pendingRequests;
            TaskCompletionSource<object?> pumpAvailable;

            lock (_requestSync)
            {
                if (!_retired)
                {
                    _retired = true;
                    _retiredDetailMessage = string.IsNullOrWhiteSpace(detailMessage)
                        ? "JSON-RPC stdout read state was retired."
                        : detailMessage;
                }

                pendingRequests = new PendingRoutedRequest[_pendingRoutedRequests.Count];
                _pendingRoutedRequests.Values.CopyTo(pendingRequests, 0);
                _pendingRoutedRequests.Clear();
                _requestPumpActive = false;
                pumpAvailable = _requestPumpAvailable;
                _requestPumpAvailable = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously);
            }

            // Called outside the lock because Cancel runs registered callbacks synchronously,
            // including the linked sources inside WaitForReadOwnershipAsync.
            _retirementCancellation.Cancel();

            var failure = CodexJsonRpcReadResult.Failed(_retiredDetailMessage ?? "JSON-RPC stdout read state was retired.");

            foreach (var pendingRequest in pendingRequests)
            {
                pendingRequest.TryComplete(failure);
            }

            pumpAvailable.TrySetResult(null);
        }

        private bool IsRetired()
        {
            lock (_requestSync)
            {
                return _retired;
            }
        }

        /// <summary>
        /// Example: 10 pending bytes, offset 4, destination of 3 copies bytes 4 to 6 and moves the
        /// offset to 7. Once the offset reaches 10, the array resets to empty and the offset to 0.
        /// </summary>
        public int CopyPendingBytesTo(Span<byte> destination)
        {
            var remainingBytes = _pendingBytes.Length - _pendingOffset;
            if (remainingBytes <= 0 || destination.Length == 0)
            {
                return 0;
            }

            var bytesToCopy = Math.Min(remainingBytes, destination.Length);
            _pendingBytes.AsSpan(_pendingOffset, bytesToCopy).CopyTo(destination);
            _pendingOffset += bytesToCopy;

            if (_pendingOffset >= _pendingBytes.Length)
            {
                _pendingBytes = Array.Empty<byte>();
                _pendingOffset = 0;
            }

            return bytesToCopy;
        }

        /// <summary>
        /// Builds a new array from the given bytes followed by the unread remainder, then resets
        /// the offset to 0.
        /// </summary>
        public void PrependPendingBytes(ReadOnlySpan<byte> bytes)
        {
            if (bytes.Length == 0)
            {
                return;
            }

            var remainingBytes = _pendingBytes.Length - _pendingOffset;
            var combinedBytes = GC.AllocateUninitializedArray<byte>(bytes.Length + remainingBytes);
            bytes.CopyTo(combinedBytes);

            if (remainingBytes > 0)
            {
                _pendingBytes.AsSpan(_pendingOffset, remainingBytes)
                    .CopyTo(combinedBytes.AsSpan(bytes.Length));
            }

            _pendingBytes = combinedBytes;
            _pendingOffset = 0;
        }

        public PendingRoutedRequest RegisterRoutedRequest(string requestId)
        {
            if (string.IsNullOrWhiteSpace(requestId))
            {
                throw new ArgumentException("Request id is required.", nameof(requestId));
            }

            lock (_requestSync)
            {
                if (_pendingRoutedRequests.ContainsKey(requestId))
                {
                    throw new InvalidOperationException($"A JSON-RPC request with id '{requestId}' is already pending.");
                }

                var pendingRequest = new PendingRoutedRequest(requestId);
                _pendingRoutedRequests.Add(requestId, pendingRequest);
                return pendingRequest;
            }
        }

        /// <summary>
        /// The ReferenceEquals guard stops one call from removing a newer entry that was registered
        /// under the same id after this one was completed and removed.
        /// </summary>
        public bool TryRemoveRoutedRequest(PendingRoutedRequest pendingRequest)
        {
            if (pendingRequest == null)
            {
                throw new ArgumentNullException(nameof(pendingRequest));
            }

            lock (_requestSync)
            {
                if (_pendingRoutedRequests.TryGetValue(pendingRequest.RequestId, out var currentRequest) &&
                    ReferenceEquals(currentRequest, pendingRequest))
                {
                    _pendingRoutedRequests.Remove(pendingRequest.RequestId);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A flag under _requestSync rather than a semaphore. Losers wait on
        /// GetRequestPumpAvailableTask instead of blocking.
        /// </summary>
        public bool TryAcquireRequestPump()
        {
            lock (_requestSync)
            {
                if (_requestPumpActive)
                {
                    return false;
                }

                _requestPumpActive = true;
                return true;
            }
        }

        public void ReleaseRequestPump()
        {
            TaskCompletionSource<object?> signal;

            lock (_requestSync)
            {
                _requestPumpActive = false;
                signal = _requestPumpAvailable;
                _requestPumpAvailable = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously);
            }

            signal.TrySetResult(null);
        }

        public Task GetRequestPumpAvailableTask()
        {
            lock (_requestSync)
            {
                return _requestPumpAvailable.Task;
            }
        }

        /// <summary>
        /// The entry is removed under the lock but completed outside it. True is returned even if
        /// completion is deferred until MarkWritten.
        /// </summary>
        public bool TryCompleteRoutedResponse(string requestId, CodexJsonRpcReadResult readResult)
        {
            PendingRoutedRequest? pendingRequest = null;

            lock (_requestSync)
            {
                if (_pendingRoutedRequests.TryGetValue(requestId, out pendingRequest))
                {
                    _pendingRoutedRequests.Remove(requestId);
                }
            }

            if (pendingRequest == null)
            {
                return false;
            }

            pendingRequest.TryComplete(readResult);
            return true;
        }

        /// <summary>
        /// Used when a response id matches nothing. The lone pending request fails with a message
        /// naming both ids, for example response "7" against request "abc".
        /// </summary>
        public bool TryCompleteSinglePendingAsMismatchedResponse(CodexJsonRpcReadResult readResult)
        {
            var response = readResult.Message?.Response;
            if (response == null)
            {
                return false;
            }

            PendingRoutedRequest? pendingRequest = null;

            lock (_requestSync)
            {
                if (_pendingRoutedRequests.Count != 1)
                {
                    return false;
                }

                foreach (var entry in _pendingRoutedRequests.Values)
                {
                    pendingRequest = entry;
                    break;
                }

                if (pendingRequest != null)
                {
                    _pendingRoutedRequests.Remove(pendingRequest.RequestId);
                }
            }

            if (pendingRequest == null)
            {
                return false;
            }

            pendingRequest.TryComplete(CodexJsonRpcReadResult.InvalidMessage(
                $"JSON-RPC response id '{response.RequestId}' did not match request id '{pendingRequest.RequestId}'."));
            return true;
        }

        /// <summary>
        /// Snapshots and clears the table under the lock, then completes each entry outside it.
        /// </summary>
        public void TryCompleteAllRoutedRequests(CodexJsonRpcReadResult readResult)
        {
            PendingRoutedRequest[] pendingRequests;

            lock (_requestSync)
            {
                if (_pendingRoutedRequests.Count == 0)
                {
                    return;
                }

                pendingRequests = new PendingRoutedRequest[_pendingRoutedRequests.Count];
                _pendingRoutedRequests.Values.CopyTo(pendingRequests, 0);
                _pendingRoutedRequests.Clear();
            }

            foreach (var pendingRequest in pendingRequests)
            {
                pendingRequest.TryComplete(readResult);
            }
        }
    }

    /// <summary>
    /// One per write stream. It serializes WriteRequestAsync across all channels sharing that
    /// stream.
    /// </summary>
    private sealed class SharedWriteState
    {
        private readonly SemaphoreSlim _writeGate = new(1, 1);

        public Task WaitAsync(CancellationToken cancellationToken)
            => _writeGate.WaitAsync(cancellationToken);

        public void Release()
            => _writeGate.Release();
    }

    /// <summary>
    /// Collects a write result and a read result that can arrive in either order, and completes the
    /// task once both exist. Before the write is marked, a later TryComplete replaces the stored
    /// read. After completion, TrySetResult ignores further results, so the first completed result
    /// stands.
    /// </summary>
    private sealed class PendingRoutedRequest
    {
        private readonly object _sync = new();
        private readonly TaskCompletionSource<CodexJsonRpcRequestResult> _completionSource =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        private CodexJsonRpcWriteResult? _writeResult;
        private CodexJsonRpcReadResult? _pendingReadResult;

        public PendingRoutedRequest(string requestId)
        {
            RequestId = requestId ?? throw new ArgumentNullException(nameof(requestId));
        }

        public string RequestId { get; }

        public Task<CodexJsonRpcRequestResult> Task => _completionSource.Task;

        /// <summary>
        /// Only a successful write may be marked. If a read arrived earlier, it is taken under the
        /// lock and used to complete the task here.
        /// </summary>
        public void MarkWritten(CodexJsonRpcWriteResult writeResult)
        {
            if (!writeResult.IsWritten)
            {
                throw new ArgumentException("Write result must represent a completed write.", nameof(writeResult));
            }

            CodexJsonRpcReadResult? pendingReadResult;

            lock (_sync)
            {
                _writeResult = writeResult;
                pendingReadResult = _pendingReadResult;
                _pendingReadResult = null;
            }

            if (pendingReadResult != null)
            {
                _completionSource.TrySetResult(CodexJsonRpcRequestResult.FromRead(writeResult, pendingReadResult.Value));
            }
        }

        public void TryComplete(CodexJsonRpcReadResult readResult)
        {
            CodexJsonRpcWriteResult? writeResult;

            lock (_sync)
            {
                writeResult = _writeResult;
                if (writeResult == null)
                {
                    _pendingReadResult = readResult;
                    return;
                }
            }

            _completionSource.TrySetResult(CodexJsonRpcRequestResult.FromRead(writeResult.Value, readResult));
        }
    }
}
