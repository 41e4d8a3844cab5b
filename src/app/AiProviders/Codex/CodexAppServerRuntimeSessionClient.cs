/*
 * Reads the initial auth state from the Codex app-server and retries after disconnects. Each loop
 * iteration calls the auth client under a per-attempt timeout and maps bootstrap failures to
 * disconnect reasons. Each disconnect goes to HandleDisconnect, which records an attempt, stops
 * the lifecycle service and waits the backoff delay before the next try. The length of the shared
 * attempt list sets the next reconnect number and decides when the policy's limit ends the loop.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace ResourceRadar.AiProviders.Codex;

internal sealed class CodexAppServerRuntimeSessionClient :
    ICodexAppServerRuntimeSessionClient
{
    private readonly ICodexAppServerLifecycleService _lifecycleService;
    private readonly ICodexAppServerRuntimeAuthClient _runtimeAuthClient;
    private readonly ICodexAppServerProcessSource _processSource;
    private readonly ICodexAppServerReconnectDelayScheduler _delayScheduler;
    private readonly CodexAppServerRuntimeSessionOptions _options;

    public CodexAppServerRuntimeSessionClient(
        ICodexAppServerLifecycleService lifecycleService,
        ICodexAppServerRuntimeAuthClient runtimeAuthClient)
        : this(
              lifecycleService,
              runtimeAuthClient,
              lifecycleService as ICodexAppServerProcessSource,
              new CodexAppServerReconnectDelayScheduler(),
              CodexAppServerRuntimeSessionOptions.Default)
    {
    }

    internal CodexAppServerRuntimeSessionClient(
        ICodexAppServerLifecycleService? lifecycleService,
        ICodexAppServerRuntimeAuthClient? runtimeAuthClient,
        ICodexAppServerProcessSource? processSource,
        ICodexAppServerReconnectDelayScheduler? delayScheduler,
        CodexAppServerRuntimeSessionOptions options)
    {
        _lifecycleService = lifecycleService ??
            throw new ArgumentNullException(nameof(lifecycleService));
        _runtimeAuthClient = runtimeAuthClient ??
            throw new ArgumentNullException(nameof(runtimeAuthClient));
        _processSource = processSource!;
        _delayScheduler = delayScheduler ??
            throw new ArgumentNullException(nameof(delayScheduler));
        _options = options;
    }

    public CodexAppServerRuntimeAuthReadResult ReadInitialAuthState(
        string? explicitExecutablePath = null,
        CancellationToken cancellationToken = default)
    {
        // Each disconnect, including the final one that ends the loop, adds one entry here. With
        // the default policy a read makes at most three operation attempts and returns up to three
        // entries.
        var reconnectAttempts = new List<CodexAppServerReconnectAttempt>();
        var operationAttemptNumber = 1;

        while (true)
        {
            // Sampled before the call, so that ClassifyDisconnectReason can tell whether a process
            // existed when the attempt began.
            var processWasAvailable = _processSource?.CurrentProcess != null;
            var startupState = _lifecycleService.CurrentState;

            try
            {
                // The linked source cancels on either the caller's token or the per-attempt
                // timeout, and it is disposed at the end of each iteration.
                using var attemptCancellation =
                    CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                attemptCancellation.CancelAfter(_options.OperationTimeout);

                var authResult = _runtimeAuthClient.ReadInitialAuthState(
                    explicitExecutablePath,
                    attemptCancellation.Token);
                startupState = authResult.StartupState;

                var disconnectReason = ClassifyDisconnectReason(
                    authResult,
                    processWasAvailable);
                // Successful reads, and failures that map to no disconnect reason, end the loop
                // without a retry. The status is NotAttempted on a first try; otherwise it is
                // Recovered or Failed, depending on whether the server reports itself started.
                if (disconnectReason == null)
                {
                    return CodexAppServerRuntimeAuthReadResult.Completed(
                        authResult,
                        reconnectAttempts.Count == 0
                            ? CodexAppServerReconnectStatus.NotAttempted
                            : ResolveReconnectStatus(authResult),
                        reconnectAttempts.ToArray());
                }

                // HandleDisconnect returns false once the reconnect limit is reached; the last
                // failing auth result is then returned with a Failed status.
                if (!HandleDisconnect(
                        reconnectAttempts,
                        operationAttemptNumber,
                        disconnectReason.Value,
                        startupState,
                        authResult.DetailMessage,
                        cancellationToken))
                {
                    return CodexAppServerRuntimeAuthReadResult.Completed(
                        authResult,
                        CodexAppServerReconnectStatus.Failed,
                        reconnectAttempts.ToArray());
                }
            }
            catch (OperationCanceledException)
                when (!cancellationToken.IsCancellationRequested)
            {
                // Only the per-attempt timeout lands here. A cancellation of the caller's token
                // fails the filter and propagates, including one raised while waiting out a
                // backoff delay. The startup state is re-read because there is no auth result.
                startupState = _lifecycleService.CurrentState;
                var detailMessage = CreateTimeoutDetailMessage(_options.OperationTimeout);
                if (!HandleDisconnect(
                        reconnectAttempts,
                        operationAttemptNumber,
                        CodexAppServerRuntimeDisconnectReason.Timeout,
                        startupState,
                        detailMessage,
                        cancellationToken))
                {
                    return CodexAppServerRuntimeAuthReadResult.TimedOut(
                        startupState,
                        CodexAppServerReconnectStatus.Failed,
                        reconnectAttempts.ToArray(),
                        detailMessage);
                }
            }

            // Counts operation attempts, which HandleDisconnect stores alongside the separate
            // reconnect number.
            operationAttemptNumber++;
        }
    }

    private bool HandleDisconnect(
        List<CodexAppServerReconnectAttempt> reconnectAttempts,
        int operationAttemptNumber,
        CodexAppServerRuntimeDisconnectReason disconnectReason,
        CodexAppServerStartupState startupState,
        string detailMessage,
        CancellationToken cancellationToken)
    {
        if (reconnectAttempts == null)
        {
            throw new ArgumentNullException(nameof(reconnectAttempts));
        }

        // Reconnect numbering starts at 1 and comes from the list length. With the default limit
        // of two, numbers 1 and 2 reconnect after 200 and 400 ms, and number 3 is recorded with no
        // delay and shouldReconnect false.
        var reconnectAttemptNumber = reconnectAttempts.Count + 1;
        var shouldReconnect =
            reconnectAttemptNumber <= _options.ReconnectBackoffPolicy.MaxReconnectAttempts;
        var delay = shouldReconnect
            ? _options.ReconnectBackoffPolicy.GetDelay(reconnectAttemptNumber)
            : TimeSpan.Zero;

        reconnectAttempts.Add(
            new CodexAppServerReconnectAttempt(
                operationAttemptNumber,
                disconnectReason,
                startupState,
                delay,
                shouldReconnect,
                detailMessage));

        // Stopped on every disconnect, including the final one that gives up.
        _lifecycleService.Stop();

        if (!shouldReconnect)
        {
            return false;
        }

        _delayScheduler.Delay(delay, cancellationToken);
        return true;
    }

    /// <summary>
    /// Recovered when the final, non-disconnect result reports the server started; otherwise
    /// Failed.
    /// </summary>
    private static CodexAppServerReconnectStatus ResolveReconnectStatus(
        CodexAppServerRuntimeAuthResult authResult) =>
        authResult.StartupState.IsStarted
            ? CodexAppServerReconnectStatus.Recovered
            : CodexAppServerReconnectStatus.Failed;

    private static CodexAppServerRuntimeDisconnectReason? ClassifyDisconnectReason(
        CodexAppServerRuntimeAuthResult authResult,
        bool processWasAvailable)
    {
        // Only BootstrapFailed results can be disconnects. Any other status, and bootstrap
        // statuses with no mapping below, are returned to the caller unchanged.
        if (authResult.Status != CodexAppServerRuntimeAuthStatus.BootstrapFailed)
        {
            return null;
        }

        // A ProcessUnavailable report when a process was present before the call is recorded as
        // WriteFailed. The remaining read, write and payload statuses map one-to-one.
        return authResult.BootstrapStatus switch
        {
            CodexAppServerAccountBootstrapStatus.ProcessUnavailable =>
                processWasAvailable
                    ? CodexAppServerRuntimeDisconnectReason.WriteFailed
                    : CodexAppServerRuntimeDisconnectReason.ProcessUnavailable,
            CodexAppServerAccountBootstrapStatus.WriteFailed =>
                CodexAppServerRuntimeDisconnectReason.WriteFailed,
            CodexAppServerAccountBootstrapStatus.ReadEndOfStream =>
                CodexAppServerRuntimeDisconnectReason.EndOfStream,
            CodexAppServerAccountBootstrapStatus.ReadInvalidFrame =>
                CodexAppServerRuntimeDisconnectReason.InvalidFrame,
            CodexAppServerAccountBootstrapStatus.ReadInvalidJson =>
                CodexAppServerRuntimeDisconnectReason.InvalidJson,
            CodexAppServerAccountBootstrapStatus.ReadInvalidMessage =>
                CodexAppServerRuntimeDisconnectReason.InvalidMessage,
            CodexAppServerAccountBootstrapStatus.ReadFailed =>
                CodexAppServerRuntimeDisconnectReason.ReadFailed,
            CodexAppServerAccountBootstrapStatus.UnexpectedMessageKind =>
                CodexAppServerRuntimeDisconnectReason.UnexpectedMessageKind,
            CodexAppServerAccountBootstrapStatus.MissingPayload =>
                CodexAppServerRuntimeDisconnectReason.MissingPayload,
            CodexAppServerAccountBootstrapStatus.InvalidPayload =>
                CodexAppServerRuntimeDisconnectReason.InvalidPayload,
            _ => null
        };
    }

    /// <summary>
    /// Formats with the invariant culture, so the default timeout appears as "3000 ms" in any
    /// locale.
    /// </summary>
    private static string CreateTimeoutDetailMessage(TimeSpan timeout) =>
        string.Format(
            CultureInfo.InvariantCulture,
            "Codex app-server runtime auth read timed out after {0} ms.",
            timeout.TotalMilliseconds);
}
