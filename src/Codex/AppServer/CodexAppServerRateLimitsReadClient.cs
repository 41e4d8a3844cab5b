/*
 * Reads account rate limits from a Codex app-server process over JSON-RPC in one of two ways.
 * Without listening, each call builds a fresh channel, initializes the session and exchanges one
 * request and reply. Once StartListening has run, a background loop reads the channel; it raises
 * RateLimitsUpdated for notifications and hands the matching response to the single waiting read.
 * All listener state lives behind _sync, and a generation counter lets a superseded loop see that
 * it is stale and stop touching shared state. Stopping or replacing a loop cancels it, waits
 * briefly, and retires the channel's read state if the loop did not end.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace ResourceRadar.AiProviders.Codex;

internal sealed partial class CodexAppServerRateLimitsReadClient : ICodexAppServerRateLimitsReadClient, ICodexAppServerRateLimitsListener
{
    /// <summary>
    /// Upper bound for how long StopListenerTask waits for a cancelled loop; past it, the channel's
    /// read state is retired and disposal of the token source is deferred until the task ends.
    /// </summary>
    private static readonly TimeSpan ListenerStopTimeout = TimeSpan.FromMilliseconds(250);

    private readonly ICodexAppServerProcessSource _processSource;
    private readonly ICodexJsonRpcChannelFactory _channelFactory;
    private readonly ICodexAppServerSessionInitializer _sessionInitializer;
    private readonly CodexAppServerRateLimitsReadOptions _options;
    /// <summary>
    /// Guards every mutable listener field below; session initialization, request writes and the
    /// cancel-and-wait in StopListenerTask all run after the lock is released.
    /// </summary>
    private readonly object _sync = new();

    /// <summary>
    /// The running loop's process and channel; together with _listenerTask they decide whether
    /// IsActiveListenerForProcessNoLock reports an active listener.
    /// </summary>
    private ICodexAppServerProcess? _listeningProcess;
    private ICodexJsonRpcChannel? _listeningChannel;
    private CancellationTokenSource? _listenerCancellation;
    private Task? _listenerTask;
    /// <summary>
    /// Process whose StartListening is between channel creation and loop launch; a concurrent start
    /// for the same process returns early instead of initializing a second time.
    /// </summary>
    private ICodexAppServerProcess? _listenerStartupProcess;
    /// <summary>
    /// At most one listener-mode read waits at a time; the loop completes it when a response with
    /// its id arrives or the stream fails, and StopListening completes it with ProcessUnavailable.
    /// </summary>
    private PendingReadRequest? _pendingReadRequest;
    private bool _listeningEnabled;
    /// <summary>
    /// Last startup failure, returned to listener-mode reads while no active listener exists; a
    /// successful start and StopListening both clear it.
    /// </summary>
    private bool _hasListenerStartupFailure;
    private CodexAppServerRateLimitsReadResult _listenerStartupFailure;
    /// <summary>
    /// Bumped on every start and stop; a loop captures its value at launch and drops work once the
    /// two differ. Zero is skipped, so no loop ever holds a current value of zero.
    /// </summary>
    private int _listenerGeneration;
    /// <summary>
    /// Advanced with Interlocked, so concurrent reads still get distinct request ids.
    /// </summary>
    private int _nextRequestId;

    /// <summary>
    /// Raised on the listener's background thread for each notification that parses as a
    /// rate-limits update; exceptions from handlers are swallowed.
    /// </summary>
    public event EventHandler<CodexAppServerRateLimitsUpdatedEventArgs>? RateLimitsUpdated;

    /// <summary>
    /// Uses the stdio channel factory and default options, leaving the session initializer to its
    /// default.
    /// </summary>
    public CodexAppServerRateLimitsReadClient(ICodexAppServerProcessSource processSource)
        : this(processSource, new CodexJsonRpcStdioChannelFactory(), CodexAppServerRateLimitsReadOptions.Default)
    {
    }

    internal CodexAppServerRateLimitsReadClient(
        ICodexAppServerProcessSource processSource,
        ICodexJsonRpcChannelFactory channelFactory,
        CodexAppServerRateLimitsReadOptions options,
        ICodexAppServerSessionInitializer? sessionInitializer = null)
    {
        _processSource = processSource ?? throw new ArgumentNullException(nameof(processSource));
        _channelFactory = channelFactory ?? throw new ArgumentNullException(nameof(channelFactory));
        // With no initializer given, a CodexAppServerSessionInitializer is created.
        _sessionInitializer = sessionInitializer ?? new CodexAppServerSessionInitializer();

        // The timeout bounds every initialize, write and wait below, so zero or negative values
        // are rejected here.
        if (options.OperationTimeout <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(options));
        }

        _options = options;
    }

    public CodexAppServerRateLimitsReadResult ReadRateLimits(CancellationToken cancellationToken = default)
    {
        bool listeningEnabled;
        // The flag is read once under the lock; the chosen path then runs without holding it.
        lock (_sync)
        {
            listeningEnabled = _listeningEnabled;
        }

        if (!listeningEnabled)
        {
            return ReadRateLimitsDirect(cancellationToken);
        }

        return ReadRateLimitsWhileListening(cancellationToken);
    }

    public void StopListening()
    {
        CancellationTokenSource? listenerCancellation;
        Task? listenerTask;
        ICodexJsonRpcChannel? listenerChannel;
        PendingReadRequest? pendingReadRequest;

        // Everything is detached and the generation invalidated under the lock, so the old loop
        // ignores further messages; the blocking cancel-and-wait runs only after the lock is
        // released.
        lock (_sync)
        {
            _listeningEnabled = false;
            listenerCancellation = _listenerCancellation;
            listenerTask = _listenerTask;
            listenerChannel = _listeningChannel;
            pendingReadRequest = _pendingReadRequest;
            InvalidateListenerGenerationNoLock();
            _listenerCancellation = null;
            _listenerTask = null;
            _listeningProcess = null;
            _listeningChannel = null;
            _listenerStartupProcess = null;
            _pendingReadRequest = null;
            _hasListenerStartupFailure = false;
            _listenerStartupFailure = default;
        }

        // Without this, a read waiting on the listener would block until its own timeout; it gets
        // ProcessUnavailable at once instead.
        pendingReadRequest?.TryComplete(
            CodexAppServerRateLimitsReadResult.Failure(
                CodexAppServerRateLimitsReadStatus.ProcessUnavailable,
                "Codex app-server notification listener stopped before the rate limits response was received.",
                transport: CodexAppServerRateLimitsReadTransport.Unknown));

        // No cancellation source means no loop was launched, so there is nothing to stop.
        if (listenerCancellation is null)
        {
            return;
        }

        StopListenerTask(listenerCancellation, listenerTask, listenerChannel);
    }

    public void StartListening()
    {
        lock (_sync)
        {
            // Enabled before channel creation so a failure to create the channel is still recorded
            // for listener-mode reads.
            _listeningEnabled = true;
        }

        if (!TryCreateChannelForCurrentProcess(out var process, out var channel, out var failure))
        {
            lock (_sync)
            {
                _hasListenerStartupFailure = true;
                _listenerStartupFailure = failure;
            }

            return;
        }

        lock (_sync)
        {
            // Returns early if listening was stopped meanwhile, a live loop already serves this
            // process, or another thread is mid-startup for it.
            if (!_listeningEnabled || IsActiveListenerForProcessNoLock(process) || ReferenceEquals(_listenerStartupProcess, process))
            {
                return;
            }

            _listenerStartupProcess = process;
        }

        CodexAppServerRateLimitsReadResult initializeResult;
        // Initialization gets its own timeout source, not linked to any caller token; hitting the
        // timeout becomes a TimedOut result.
        using (var initializeCancellation = new CancellationTokenSource(_options.OperationTimeout))
        {
            try
            {
                initializeResult = EnsureInitialized(process, channel, initializeCancellation.Token);
            }
            catch (OperationCanceledException)
            {
                initializeResult = CreateTimeoutFailure();
            }
        }

        CancellationTokenSource? previousCancellation;
        Task? previousTask;
        ICodexJsonRpcChannel? previousChannel;
        lock (_sync)
        {
            // Cleared whatever the outcome, so a later start for the same process is not blocked.
            ClearListenerStartupProcessNoLock(process);
            // If StopListening ran during initialization, the new channel is abandoned and no loop
            // is launched.
            if (!_listeningEnabled)
            {
                return;
            }

            if (initializeResult.Status != CodexAppServerRateLimitsReadStatus.Succeeded)
            {
                _hasListenerStartupFailure = true;
                _listenerStartupFailure = initializeResult;
                return;
            }

            // A loop serving an earlier process is captured here and stopped only after the lock
            // is released.
            previousCancellation = _listenerCancellation;
            previousTask = _listenerTask;
            previousChannel = _listeningChannel;
            // The new generation makes the previous loop's messages stale immediately, before it
            // is even cancelled.
            var listenerGeneration = CreateNextListenerGenerationNoLock();
            var listenerCancellation = new CancellationTokenSource();
            _listenerCancellation = listenerCancellation;
            _listeningProcess = process;
            _listeningChannel = channel;
            _hasListenerStartupFailure = false;
            _listenerStartupFailure = default;
            // The loop runs on the thread pool with the generation and token captured at launch.
            _listenerTask = Task.Run(() => ListenForMessagesAsync(channel, listenerGeneration, listenerCancellation.Token));
        }

        StopListenerTask(previousCancellation, previousTask, previousChannel);
    }

    /// <summary>
    /// Direct mode creates and initializes a new channel on every call, then uses SendRequestAsync
    /// to write the request and read its reply on that channel, blocking the caller throughout.
    /// </summary>
    private CodexAppServerRateLimitsReadResult ReadRateLimitsDirect(CancellationToken cancellationToken)
    {
        if (!TryCreateChannelForCurrentProcess(out var process, out var channel, out var failure))
        {
            return failure.WithTransport(CodexAppServerRateLimitsReadTransport.Direct);
        }

        // Linked so that either the caller's token or OperationTimeout ends the operation.
        using var operationCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        operationCancellation.CancelAfter(_options.OperationTimeout);

        try
        {
            var initializeResult = EnsureInitialized(process, channel, operationCancellation.Token);
            if (initializeResult.Status != CodexAppServerRateLimitsReadStatus.Succeeded)
            {
                return initializeResult.WithTransport(CodexAppServerRateLimitsReadTransport.Direct);
            }

            var request = CodexAppServerRateLimitsProtocol.CreateRateLimitsReadRequest(CreateRequestId());
            var requestResult = channel
                .SendRequestAsync(request, operationCancellation.Token)
                .GetAwaiter()
                .GetResult();
            if (!requestResult.IsWritten)
            {
                return CodexAppServerRateLimitsReadResult.Failure(
                    CodexAppServerRateLimitsReadStatus.WriteFailed,
                    requestResult.WriteResult.DetailMessage ?? "JSON-RPC request write failed.",
                    transport: CodexAppServerRateLimitsReadTransport.Direct);
            }

            return ParseReadResult(requestResult.ReadResult).WithTransport(CodexAppServerRateLimitsReadTransport.Direct);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return CreateTimeoutFailure().WithTransport(CodexAppServerRateLimitsReadTransport.Direct);
        }
    }

    private CodexAppServerRateLimitsReadResult ReadRateLimitsWhileListening(CancellationToken cancellationToken)
    {
        // Checked first so a missing or exited process fails without attempting to start a
        // listener.
        var process = _processSource.CurrentProcess;
        if (process is null || process.HasExited)
        {
            return CodexAppServerRateLimitsReadResult.Failure(
                CodexAppServerRateLimitsReadStatus.ProcessUnavailable,
                "Codex app-server process was not available for rate limits read.",
                transport: CodexAppServerRateLimitsReadTransport.Listener);
        }

        // Created before registration so the pending entry and the written request share the same
        // id.
        var requestId = CreateRequestId();

        bool needsStart;
        lock (_sync)
        {
            needsStart = !IsActiveListenerForProcessNoLock(process);
        }

        // StartListening blocks through session initialization, and it returns without starting
        // anything when another thread is already starting for this process; the checks below then
        // see no active listener.
        if (needsStart)
        {
            StartListening();
        }

        ICodexJsonRpcChannel channel;
        PendingReadRequest pending;
        lock (_sync)
        {
            // A recorded startup failure is reported only when no loop is active for this process.
            if (_hasListenerStartupFailure && !IsActiveListenerForProcessNoLock(process))
            {
                return _listenerStartupFailure.WithTransport(CodexAppServerRateLimitsReadTransport.Listener);
            }

            // The channel is left null when no loop is active for this process; that case is
            // handled next.
            channel = IsActiveListenerForProcessNoLock(process) ? _listeningChannel! : null!;
            if (channel is null)
            {
                if (_hasListenerStartupFailure)
                {
                    return _listenerStartupFailure.WithTransport(CodexAppServerRateLimitsReadTransport.Listener);
                }

                return CodexAppServerRateLimitsReadResult.Failure(
                    CodexAppServerRateLimitsReadStatus.ProcessUnavailable,
                    "Codex app-server notification listener was not ready for rate limits reads.",
                    transport: CodexAppServerRateLimitsReadTransport.Listener);
            }

            // A second concurrent read fails with ReadFailed instead of queueing behind the first.
            if (_pendingReadRequest is not null)
            {
                return CodexAppServerRateLimitsReadResult.Failure(
                    CodexAppServerRateLimitsReadStatus.ReadFailed,
                    "Another app-server rate limits read was already in flight.",
                    transport: CodexAppServerRateLimitsReadTransport.Listener);
            }

            // Registered before the write so the loop can match a response that arrives quickly.
            pending = new PendingReadRequest(requestId);
            _pendingReadRequest = pending;
        }

        using var operationCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        operationCancellation.CancelAfter(_options.OperationTimeout);

        try
        {
            var request = CodexAppServerRateLimitsProtocol.CreateRateLimitsReadRequest(requestId);
            // Only writes the request; the reply is read by the background loop and delivered
            // through pending.Task.
            var writeResult = channel
                .WriteRequestAsync(request, operationCancellation.Token)
                .GetAwaiter()
                .GetResult();
            if (!writeResult.IsWritten)
            {
                ClearPendingReadRequest(requestId);
                return CodexAppServerRateLimitsReadResult.Failure(
                    CodexAppServerRateLimitsReadStatus.WriteFailed,
                    writeResult.DetailMessage ?? "JSON-RPC request write failed.",
                    transport: CodexAppServerRateLimitsReadTransport.Listener);
            }

            // WaitAsync bounds the wait with the linked token; the pending entry is not completed
            // on timeout, just cleared below.
            var response = pending.Task
                .WaitAsync(operationCancellation.Token)
                .GetAwaiter()
                .GetResult();
            return response.WithTransport(CodexAppServerRateLimitsReadTransport.Listener);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Clearing the slot lets the next read proceed; a late reply for this id then matches
            // nothing and is dropped.
            ClearPendingReadRequest(requestId);
            return CreateTimeoutFailure().WithTransport(CodexAppServerRateLimitsReadTransport.Listener);
        }
        catch
        {
            // Any other exception, including caller cancellation, also frees the slot so later
            // reads are not refused as already in flight.
            ClearPendingReadRequest(requestId);
            throw;
        }
    }

    /// <summary>
    /// Reads until cancelled or until HandleListenerReadResult says to stop; a cancelled read
    /// surfaces as OperationCanceledException, which WaitForListenerTask treats as a normal stop.
    /// </summary>
    private async Task ListenForMessagesAsync(
        ICodexJsonRpcChannel channel,
        int listenerGeneration,
        CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            var readResult = await channel.ReadAsync(cancellationToken).ConfigureAwait(false);
            if (!HandleListenerReadResult(readResult, listenerGeneration))
            {
                return;
            }
        }
    }

    /// <summary>
    /// Returns whether the loop should keep reading: true only for a message on a current
    /// generation; any other read status ends the loop after failing the waiting read.
    /// </summary>
    private bool HandleListenerReadResult(CodexJsonRpcReadResult readResult, int listenerGeneration)
    {
        if (!IsCurrentListenerGeneration(listenerGeneration))
        {
            return false;
        }

        if (readResult.Status == CodexJsonRpcReadStatus.Message)
        {
            HandleIncomingMessage(readResult.Message, listenerGeneration);
            return true;
        }

        PendingReadRequest? pendingReadRequest;
        lock (_sync)
        {
            // Rechecked under the lock because a stop or restart may have happened since the
            // unlocked check.
            if (!IsCurrentListenerGenerationNoLock(listenerGeneration))
            {
                return false;
            }

            pendingReadRequest = _pendingReadRequest;
            _pendingReadRequest = null;
        }
        // Completed outside the lock; for example an EndOfStream read becomes a ReadEndOfStream
        // failure for the waiter.
        pendingReadRequest?.TryComplete(ParseReadResult(readResult));
        return false;
    }

    private void HandleIncomingMessage(CodexJsonRpcIncomingMessage? message, int listenerGeneration)
    {
        if (message is null)
        {
            return;
        }

        if (!IsCurrentListenerGeneration(listenerGeneration))
        {
            return;
        }

        if (message.Kind == CodexJsonRpcMessageKind.Response)
        {
            PendingReadRequest? pendingReadRequest = null;
            // Response ids are compared ordinally with the pending id; a response matching no
            // pending read is dropped.
            var responseRequestId = message.Response?.RequestId;

            lock (_sync)
            {
                if (!IsCurrentListenerGenerationNoLock(listenerGeneration))
                {
                    return;
                }

                if (_pendingReadRequest is not null
                    && string.Equals(_pendingReadRequest.RequestId, responseRequestId, StringComparison.Ordinal))
                {
                    pendingReadRequest = _pendingReadRequest;
                    _pendingReadRequest = null;
                }
            }

            pendingReadRequest?.TryComplete(ParseRateLimitsResponse(message));
            return;
        }

        // Any non-response message is tried as a rate-limits notification, and ones that do not
        // parse are ignored.
        var notificationResult = CodexAppServerRateLimitsProtocol.ParseRateLimitsUpdatedNotification(message);
        if (notificationResult.Status != CodexAppServerPayloadParseStatus.Parsed || notificationResult.Payload is null)
        {
            return;
        }

        // Rechecked after parsing so a loop superseded in the meantime does not raise the event.
        if (!IsCurrentListenerGeneration(listenerGeneration))
        {
            return;
        }

        // Handler exceptions are swallowed so they cannot escape the loop and end the listener
        // task.
        try
        {
            RateLimitsUpdated?.Invoke(this, new CodexAppServerRateLimitsUpdatedEventArgs(notificationResult.Payload));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Maps channel read statuses to result statuses, using a fallback text when the read carries
    /// no detail; transport stays Unknown for callers to set, and an unlisted status throws.
    /// </summary>
    private static CodexAppServerRateLimitsReadResult ParseReadResult(CodexJsonRpcReadResult readResult)
    {
        return readResult.Status switch
        {
            CodexJsonRpcReadStatus.Message => ParseRateLimitsResponse(readResult.Message),
            CodexJsonRpcReadStatus.EndOfStream => CodexAppServerRateLimitsReadResult.Failure(
                CodexAppServerRateLimitsReadStatus.ReadEndOfStream,
                readResult.DetailMessage ?? "JSON-RPC stream ended before the rate limits response was received.",
                transport: CodexAppServerRateLimitsReadTransport.Unknown),
            CodexJsonRpcReadStatus.InvalidFrame => CodexAppServerRateLimitsReadResult.Failure(
                CodexAppServerRateLimitsReadStatus.ReadInvalidFrame,
                readResult.DetailMessage ?? "JSON-RPC frame was invalid.",
                transport: CodexAppServerRateLimitsReadTransport.Unknown),
            CodexJsonRpcReadStatus.InvalidJson => CodexAppServerRateLimitsReadResult.Failure(
                CodexAppServerRateLimitsReadStatus.ReadInvalidJson,
                readResult.DetailMessage ?? "JSON-RPC payload was invalid JSON.",
                transport: CodexAppServerRateLimitsReadTransport.Unknown),
            CodexJsonRpcReadStatus.InvalidMessage => CodexAppServerRateLimitsReadResult.Failure(
                CodexAppServerRateLimitsReadStatus.ReadInvalidMessage,
                readResult.DetailMessage ?? "JSON-RPC payload did not contain a supported message envelope.",
                transport: CodexAppServerRateLimitsReadTransport.Unknown),
            CodexJsonRpcReadStatus.Failed => CodexAppServerRateLimitsReadResult.Failure(
                CodexAppServerRateLimitsReadStatus.ReadFailed,
                readResult.DetailMessage ?? "JSON-RPC read failed.",
                transport: CodexAppServerRateLimitsReadTransport.Unknown),
            _ => throw new InvalidOperationException($"Unsupported JSON-RPC read status: {readResult.Status}.")
        };
    }

    /// <summary>
    /// For example, a five-second OperationTimeout yields "...timed out after 5000 ms."; F0 with
    /// the invariant culture keeps the number format stable.
    /// </summary>
    private CodexAppServerRateLimitsReadResult CreateTimeoutFailure()
    {
        return CodexAppServerRateLimitsReadResult.Failure(
            CodexAppServerRateLimitsReadStatus.TimedOut,
            "Codex app-server rate limits read timed out after " + _options.OperationTimeout.TotalMilliseconds.ToString("F0", CultureInfo.InvariantCulture) + " ms.",
            transport: CodexAppServerRateLimitsReadTransport.Unknown);
    }

    /// <summary>
    /// Active means the same process instance by reference and a loop task that has not finished,
    /// so after a loop ends on a failed read the next listener-mode read starts a new one.
    /// </summary>
    private bool IsActiveListenerForProcessNoLock(ICodexAppServerProcess process)
    {
        return _listeningChannel is not null
            && _listeningProcess is not null
            && ReferenceEquals(_listeningProcess, process)
            && _listenerTask is not null
            && !_listenerTask.IsCompleted;
    }

    /// <summary>
    /// Advances the counter for a new loop; if the increment lands on zero it moves on to one,
    /// because zero never counts as current.
    /// </summary>
    private int CreateNextListenerGenerationNoLock()
    {
        _listenerGeneration++;
        if (_listenerGeneration == 0)
        {
            _listenerGeneration++;
        }

        return _listenerGeneration;
    }

    /// <summary>
    /// Same stepping without returning the value, so no existing loop matches afterwards.
    /// </summary>
    private void InvalidateListenerGenerationNoLock()
    {
        _listenerGeneration++;
        if (_listenerGeneration == 0)
        {
            _listenerGeneration++;
        }
    }

    /// <summary>
    /// Locking wrapper for loop-side checks made outside any other critical section.
    /// </summary>
    private bool IsCurrentListenerGeneration(int listenerGeneration)
    {
        lock (_sync)
        {
            return IsCurrentListenerGenerationNoLock(listenerGeneration);
        }
    }

    private bool IsCurrentListenerGenerationNoLock(int listenerGeneration)
    {
        return listenerGeneration != 0 && listenerGeneration == _listenerGeneration;
    }

    /// <summary>
    /// Clears the marker only when it still names this process, so it never removes the marker of a
    /// startup for a different process.
    /// </summary>
    private void ClearListenerStartupProcessNoLock(ICodexAppServerProcess process)
    {
        if (ReferenceEquals(_listenerStartupProcess, process))
        {
            _listenerStartupProcess = null;
        }
    }

    /// <summary>
    /// Cancels the loop, waits up to ListenerStopTimeout, retires the channel's read state if the
    /// loop is still running, then disposes the token source when that is safe.
    /// </summary>
    private static void StopListenerTask(
        CancellationTokenSource? listenerCancellation,
        Task? listenerTask,
        ICodexJsonRpcChannel? listenerChannel)
    {
        if (listenerCancellation is null)
        {
            return;
        }

        // Starts true so that if cancelling or waiting throws, the source is disposed at once
        // before the exception propagates.
        var listenerTaskCompleted = true;

        try
        {
            listenerCancellation.Cancel();
            listenerTaskCompleted = WaitForListenerTask(listenerTask);

            if (!listenerTaskCompleted)
            {
                // Only channels that implement ICodexJsonRpcReadStateRetirement are affected;
                // other channels are left as they are.
                RetireSharedReadState(listenerChannel);
            }
        }
        finally
        {
            DisposeCancellationWhenSafe(listenerCancellation, listenerTask, listenerTaskCompleted);
        }
    }

    /// <summary>
    /// Returns false only when the task has not ended within ListenerStopTimeout; ending by
    /// cancellation counts as completed, while other faults propagate.
    /// </summary>
    private static bool WaitForListenerTask(Task? listenerTask)
    {
        if (listenerTask is null)
        {
            return true;
        }

        try
        {
            if (!listenerTask.Wait(ListenerStopTimeout))
            {
                return false;
            }

            // GetResult rethrows the task's own exception unwrapped, so a cancelled loop is caught
            // by the OperationCanceledException clause.
            listenerTask.GetAwaiter().GetResult();
            return true;
        }
        catch (OperationCanceledException)
        {
            return true;
        }
        catch (AggregateException aggregateException) when (
            aggregateException.InnerExceptions.Count == 1
            && aggregateException.InnerException is OperationCanceledException)
        {
            return true;
        }
    }

    private static void RetireSharedReadState(ICodexJsonRpcChannel? listenerChannel)
    {
        if (listenerChannel is ICodexJsonRpcReadStateRetirement retirement)
        {
            retirement.RetireReadState(
                "JSON-RPC stdout reads were retired because a Codex rate-limit listener did not stop after cancellation.");
        }
    }

    /// <summary>
    /// The source is not disposed while the loop may still be using its token; disposal is chained
    /// to the task's completion instead.
    /// </summary>
    private static void DisposeCancellationWhenSafe(
        CancellationTokenSource listenerCancellation,
        Task? listenerTask,
        bool listenerTaskCompleted)
    {
        if (listenerTaskCompleted || listenerTask is null)
        {
            listenerCancellation.Dispose();
            return;
        }

        // The continuation runs however the task ends and gets the source as state, so the static
        // lambda captures nothing.
        _ = listenerTask.ContinueWith(
            static (_, state) => ((CancellationTokenSource)state!).Dispose(),
            listenerCancellation,
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    /// <summary>
    /// Creates a channel for the current process; failures carry transport Unknown for callers to
    /// set. Only ArgumentException, InvalidOperationException and NotSupportedException from the
    /// factory become ProcessUnavailable, and other exceptions propagate.
    /// </summary>
    private bool TryCreateChannelForCurrentProcess(
        out ICodexAppServerProcess process,
        out ICodexJsonRpcChannel channel,
        out CodexAppServerRateLimitsReadResult failure)
    {
        process = null!;
        channel = null!;
        failure = default;

        process = _processSource.CurrentProcess!;
        if (process is null || process.HasExited)
        {
            failure = CodexAppServerRateLimitsReadResult.Failure(
                CodexAppServerRateLimitsReadStatus.ProcessUnavailable,
                "Codex app-server process was not available for rate limits read.",
                transport: CodexAppServerRateLimitsReadTransport.Unknown);
            return false;
        }

        try
        {
            channel = _channelFactory.Create(process);
            return true;
        }
        catch (Exception exception) when (
            exception is ArgumentException
                or InvalidOperationException
                or NotSupportedException)
        {
            failure = CodexAppServerRateLimitsReadResult.Failure(
                CodexAppServerRateLimitsReadStatus.ProcessUnavailable,
                exception.Message,
                transport: CodexAppServerRateLimitsReadTransport.Unknown);
            return false;
        }
    }

    /// <summary>
    /// On success the default result is returned and callers compare its Status with Succeeded;
    /// each failure status maps to the matching read status with its RPC error kept, and any other
    /// status throws.
    /// </summary>
    private CodexAppServerRateLimitsReadResult EnsureInitialized(
        ICodexAppServerProcess process,
        ICodexJsonRpcChannel channel,
        CancellationToken cancellationToken)
    {
        var initializeResult = _sessionInitializer.EnsureInitialized(process, channel, cancellationToken);
        if (initializeResult.IsSuccess)
        {
            return default;
        }

        return initializeResult.Status switch
        {
            CodexAppServerInitializeStatus.WriteFailed => CodexAppServerRateLimitsReadResult.Failure(
                CodexAppServerRateLimitsReadStatus.WriteFailed,
                initializeResult.DetailMessage ?? "Codex app-server initialize request write failed.",
                rpcError: initializeResult.RpcError,
                transport: CodexAppServerRateLimitsReadTransport.Unknown),
            CodexAppServerInitializeStatus.ReadEndOfStream => CodexAppServerRateLimitsReadResult.Failure(
                CodexAppServerRateLimitsReadStatus.ReadEndOfStream,
                initializeResult.DetailMessage ?? "Codex app-server initialize response ended before a message was received.",
                rpcError: initializeResult.RpcError,
                transport: CodexAppServerRateLimitsReadTransport.Unknown),
            CodexAppServerInitializeStatus.ReadInvalidFrame => CodexAppServerRateLimitsReadResult.Failure(
                CodexAppServerRateLimitsReadStatus.ReadInvalidFrame,
                initializeResult.DetailMessage ?? "Codex app-server initialize response frame was invalid.",
                rpcError: initializeResult.RpcError,
                transport: CodexAppServerRateLimitsReadTransport.Unknown),
            CodexAppServerInitializeStatus.ReadInvalidJson => CodexAppServerRateLimitsReadResult.Failure(
                CodexAppServerRateLimitsReadStatus.ReadInvalidJson,
                initializeResult.DetailMessage ?? "Codex app-server initialize response JSON was invalid.",
                rpcError: initializeResult.RpcError,
                transport: CodexAppServerRateLimitsReadTransport.Unknown),
            CodexAppServerInitializeStatus.ReadInvalidMessage => CodexAppServerRateLimitsReadResult.Failure(
                CodexAppServerRateLimitsReadStatus.ReadInvalidMessage,
                initializeResult.DetailMessage ?? "Codex app-server initialize response did not contain a supported message envelope.",
                rpcError: initializeResult.RpcError,
                transport: CodexAppServerRateLimitsReadTransport.Unknown),
            CodexAppServerInitializeStatus.ReadFailed => CodexAppServerRateLimitsReadResult.Failure(
                CodexAppServerRateLimitsReadStatus.ReadFailed,
                initializeResult.DetailMessage ?? "Codex app-server initialize read failed.",
                rpcError: initializeResult.RpcError,
                transport: CodexAppServerRateLimitsReadTransport.Unknown),
            CodexAppServerInitializeStatus.UnexpectedMessageKind => CodexAppServerRateLimitsReadResult.Failure(
                CodexAppServerRateLimitsReadStatus.UnexpectedMessageKind,
                initializeResult.DetailMessage ?? "'initialize' returned an unexpected JSON-RPC message kind.",
                rpcError: initializeResult.RpcError,
                transport: CodexAppServerRateLimitsReadTransport.Unknown),
            CodexAppServerInitializeStatus.ErrorResponse => CodexAppServerRateLimitsReadResult.Failure(
                CodexAppServerRateLimitsReadStatus.ErrorResponse,
                initializeResult.DetailMessage ?? "'initialize' returned a JSON-RPC error response.",
                rpcError: initializeResult.RpcError,
                transport: CodexAppServerRateLimitsReadTransport.Unknown),
            CodexAppServerInitializeStatus.Succeeded => throw new InvalidOperationException("Initialize failure mapping cannot be used for a successful result."),
            _ => throw new InvalidOperationException($"Unsupported initialize status: {initializeResult.Status}.")
        };
    }

    /// <summary>
    /// Clears the slot only while it still holds this id, so it never removes a newer read's entry.
    /// </summary>
    private void ClearPendingReadRequest(string requestId)
    {
        lock (_sync)
        {
            if (_pendingReadRequest is not null
                && string.Equals(_pendingReadRequest.RequestId, requestId, StringComparison.Ordinal))
            {
                _pendingReadRequest = null;
            }
        }
    }

    /// <summary>
    /// A null message becomes ReadInvalidMessage; otherwise the parse status maps to a success
    /// carrying the payload or to a failure, and only ErrorResponse keeps the RPC error.
    /// </summary>
    private static CodexAppServerRateLimitsReadResult ParseRateLimitsResponse(CodexJsonRpcIncomingMessage? message)
    {
        if (message is null)
        {
            return CodexAppServerRateLimitsReadResult.Failure(
                CodexAppServerRateLimitsReadStatus.ReadInvalidMessage,
                "JSON-RPC read completed without a message envelope.",
                transport: CodexAppServerRateLimitsReadTransport.Unknown);
        }

        var parseResult = CodexAppServerRateLimitsProtocol.ParseRateLimitsReadResponse(message);
        return parseResult.Status switch
        {
            CodexAppServerPayloadParseStatus.Parsed => CodexAppServerRateLimitsReadResult.Succeeded(
                parseResult.Payload!,
                transport: CodexAppServerRateLimitsReadTransport.Unknown),
            CodexAppServerPayloadParseStatus.UnexpectedMessageKind => CodexAppServerRateLimitsReadResult.Failure(
                CodexAppServerRateLimitsReadStatus.UnexpectedMessageKind,
                parseResult.DetailMessage ?? "'account/rateLimits/read' returned an unexpected JSON-RPC message kind.",
                transport: CodexAppServerRateLimitsReadTransport.Unknown),
            CodexAppServerPayloadParseStatus.MissingPayload => CodexAppServerRateLimitsReadResult.Failure(
                CodexAppServerRateLimitsReadStatus.MissingPayload,
                parseResult.DetailMessage ?? "'account/rateLimits/read' response did not contain a payload.",
                transport: CodexAppServerRateLimitsReadTransport.Unknown),
            CodexAppServerPayloadParseStatus.InvalidPayload => CodexAppServerRateLimitsReadResult.Failure(
                CodexAppServerRateLimitsReadStatus.InvalidPayload,
                parseResult.DetailMessage ?? "'account/rateLimits/read' response payload was invalid.",
                transport: CodexAppServerRateLimitsReadTransport.Unknown),
            CodexAppServerPayloadParseStatus.ErrorResponse => CodexAppServerRateLimitsReadResult.Failure(
                CodexAppServerRateLimitsReadStatus.ErrorResponse,
                parseResult.DetailMessage ?? "'account/rateLimits/read' returned a JSON-RPC error response.",
                rpcError: parseResult.RpcError,
                transport: CodexAppServerRateLimitsReadTransport.Unknown),
            _ => throw new InvalidOperationException($"Unsupported rate limits payload parse status: {parseResult.Status}.")
        };
    }

    /// <summary>
    /// For example, the first call returns "rate-limits-read-1".
    /// </summary>
    private string CreateRequestId()
    {
        return "rate-limits-read-" + Interlocked.Increment(ref _nextRequestId).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// One-shot handle for the listener-mode read: TrySetResult means the first completion wins,
    /// whether from the loop or from StopListening, and later ones are ignored.
    /// </summary>
    private sealed class PendingReadRequest
    {
        /// <summary>
        /// RunContinuationsAsynchronously keeps the waiter's continuation from running inline on
        /// the thread that completes it.
        /// </summary>
        private readonly TaskCompletionSource<CodexAppServerRateLimitsReadResult> _completionSource =
            new(TaskCreationOptions.RunContinuationsAsynchronously);

        public PendingReadRequest(string requestId)
        {
            RequestId = requestId ?? throw new ArgumentNullException(nameof(requestId));
        }

        public string RequestId { get; }

        public Task<CodexAppServerRateLimitsReadResult> Task => _completionSource.Task;

        public void TryComplete(CodexAppServerRateLimitsReadResult result)
        {
            _completionSource.TrySetResult(result);
        }
    }
}
