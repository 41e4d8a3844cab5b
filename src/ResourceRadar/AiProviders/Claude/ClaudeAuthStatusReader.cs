/*
 * Finds the claude executable, runs it with "auth status --json" under a timeout and cancellation,
 * and turns standard output into a ClaudeAuthStatusSnapshot with trimmed fields. The constructors
 * adapt synchronous or non-cancellable delegates into one async, cancellable shape and end in the
 * single validating constructor. The runner reads stdout and stderr at the same time while polling
 * for exit. On timeout or cancellation it kills the process tree and briefly drains the cancelled
 * reads. A missing executable, failed start, nonzero exit, stuck stream or malformed JSON all give
 * null, while caller cancellation propagates.
 */
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using ResourceRadar.Security;
using System.Threading.Tasks;

namespace ResourceRadar.AiProviders.Claude;

using Diagnostics = System.Diagnostics;

/// <summary>
/// Read-only adapter for <c>claude auth status --json</c>.
/// This class must never run login/logout commands and must not expose tokens.
/// </summary>
internal sealed class ClaudeAuthStatusReader
{
    /// <summary>
    /// This default is used by the public constructor and the credential-provider constructor.
    /// </summary>
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(8);
    /// <summary>
    /// This is how long the cancelled reads may take to settle after a timed-out or cancelled
    /// process has been killed.
    /// </summary>
    private static readonly TimeSpan TimedOutStreamDrainWait = TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// After a normal exit, the reads get up to this long to reach end of stream before the output
    /// is discarded.
    /// </summary>
    private static readonly TimeSpan ExitedStreamDrainWait = TimeSpan.FromSeconds(1);

    /// <summary>
    /// A null, empty or whitespace result means no usable executable, and ReadAsync then returns
    /// null without starting anything.
    /// </summary>
    private readonly Func<CancellationToken, Task<string?>> _locateExecutableAsync;
    /// <summary>
    /// This takes the executable path, the timeout and a token, and returns raw stdout or null.
    /// </summary>
    private readonly Func<string, TimeSpan, CancellationToken, string?> _runAuthStatus;
    private readonly TimeSpan _timeout;

    public ClaudeAuthStatusReader()
        : this(
            CreateDefaultLocateExecutableAsync(),
            RunClaudeAuthStatusWithCancellation,
            DefaultTimeout)
    {
    }

    /// <summary>
    /// Both delegates are synchronous here. They are wrapped so that cancellation is checked once
    /// before each call, but the call itself cannot be interrupted by the token.
    /// </summary>
    internal ClaudeAuthStatusReader(Func<string?> locateExecutable, Func<string, TimeSpan, string?> runAuthStatus, TimeSpan timeout)
        : this(locateExecutable, WrapRunAuthStatus(runAuthStatus), timeout)
    {
    }

    internal ClaudeAuthStatusReader(Func<string?> locateExecutable, Func<string, TimeSpan, CancellationToken, string?> runAuthStatus, TimeSpan timeout)
        : this(WrapLocateExecutable(locateExecutable), runAuthStatus, timeout)
    {
    }

    /// <summary>
    /// All other constructors end here. A timeout of TimeSpan.Zero or less throws.
    /// </summary>
    internal ClaudeAuthStatusReader(Func<CancellationToken, Task<string?>> locateExecutableAsync, Func<string, TimeSpan, CancellationToken, string?> runAuthStatus, TimeSpan timeout)
    {
        _locateExecutableAsync = locateExecutableAsync ?? throw new ArgumentNullException(nameof(locateExecutableAsync));
        _runAuthStatus = runAuthStatus ?? throw new ArgumentNullException(nameof(runAuthStatus));
        if (timeout <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(timeout));
        }

        _timeout = timeout;
    }

    /// <summary>
    /// The null check runs after the chained constructor. That order works because the lambda only
    /// dereferences credentialProvider when ReadAsync invokes it.
    /// </summary>
    internal ClaudeAuthStatusReader(ClaudeCredentialProvider credentialProvider)
        : this(
            ct => LocateProviderExecutableAsync(credentialProvider, ct),
            RunClaudeAuthStatusWithCancellation,
            DefaultTimeout)
    {
        ArgumentNullException.ThrowIfNull(credentialProvider);
    }

    private static Func<CancellationToken, Task<string?>> WrapLocateExecutable(Func<string?> locateExecutable)
    {
        ArgumentNullException.ThrowIfNull(locateExecutable);
        return ct =>
        {
            ct.ThrowIfCancellationRequested();
            return Task.FromResult(locateExecutable());
        };
    }

    private static Func<string, TimeSpan, CancellationToken, string?> WrapRunAuthStatus(Func<string, TimeSpan, string?> runAuthStatus)
    {
        ArgumentNullException.ThrowIfNull(runAuthStatus);
        return (executablePath, commandTimeout, ct) =>
        {
            ct.ThrowIfCancellationRequested();
            return runAuthStatus(executablePath, commandTimeout);
        };
    }

    public ClaudeAuthStatusSnapshot? Read(CancellationToken ct = default)
    {
        // Blocks the calling thread until ReadAsync completes. GetAwaiter().GetResult() rethrows
        // the original exception rather than an AggregateException.
        return ReadAsync(ct).GetAwaiter().GetResult();
    }

    public async Task<ClaudeAuthStatusSnapshot?> ReadAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();

        var executablePath = await _locateExecutableAsync(ct).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(executablePath))
        {
            return null;
        }

        try
        {
            ct.ThrowIfCancellationRequested();
            // Task.Run moves the blocking wait for the process off the caller. If ct is already
            // cancelled before the work is scheduled, the task is cancelled instead.
            var output = await Task.Run(() => _runAuthStatus(executablePath, _timeout, ct), ct).ConfigureAwait(false);
            // Checked again so that a cancellation arriving while the process ran surfaces as
            // cancellation rather than as a parsed result.
            ct.ThrowIfCancellationRequested();
            return Parse(output);
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
        {
            return null;
        }
    }

    private static Func<CancellationToken, Task<string?>> CreateDefaultLocateExecutableAsync()
    {
        // One coordinator is created per reader and captured by the lambda, so every ReadAsync on
        // this reader shares it.
        var coordinator = new ClaudeCliDiscoveryCoordinator();
        return ct => ClaudeCliExecutablePathResolver.RefreshIfStaleAndGetValidatedExecutablePathAsync(coordinator, ct);
    }

    private static async Task<string?> LocateProviderExecutableAsync(
        ClaudeCredentialProvider credentialProvider,
        CancellationToken cancellationToken)
    {
        var snapshot = credentialProvider.CurrentClaudeCliDiscoverySnapshot;
        // An Available snapshot is validated without a refresh. Any other state triggers a
        // discovery refresh, and the refreshed snapshot is validated instead.
        if (snapshot.State == ClaudeCliDiscoverySnapshotState.Available)
        {
            return ClaudeCliExecutablePathResolver.GetValidatedExecutablePath(snapshot);
        }

        var refreshed = await credentialProvider.RefreshClaudeCliDiscoveryAsync(cancellationToken)
            .ConfigureAwait(false);
        return ClaudeCliExecutablePathResolver.GetValidatedExecutablePath(refreshed);
    }

    internal static ClaudeAuthStatusSnapshot? Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            // System.Text.Json returns null for the JSON literal null, matches property names
            // case-sensitively by default and ignores unknown properties. A missing "loggedIn"
            // therefore leaves LoggedIn false.
            var payload = JsonSerializer.Deserialize<ClaudeAuthStatusPayload>(json);
            if (payload is null)
            {
                return null;
            }

            return new ClaudeAuthStatusSnapshot(
                LoggedIn: payload.LoggedIn,
                AuthMethod: Normalize(payload.AuthMethod),
                ApiProvider: Normalize(payload.ApiProvider),
                Email: Normalize(payload.Email),
                OrganizationId: Normalize(payload.OrgId),
                OrganizationName: Normalize(payload.OrgName),
                SubscriptionType: Normalize(payload.SubscriptionType));
        }
        catch (JsonException)
        {
            // Malformed JSON or a type mismatch, such as "loggedIn": "yes", gives null instead of
            // throwing.
            return null;
        }
    }

    /// <summary>
    /// This overload uses the real process runner and cannot be cancelled.
    /// </summary>
    internal static string? RunClaudeAuthStatus(string executablePath, TimeSpan timeout)
        => RunClaudeAuthStatus(executablePath, timeout, new ClaudeAuthStatusProcessRunner(), CancellationToken.None);

    private static string? RunClaudeAuthStatusWithCancellation(
        string executablePath,
        TimeSpan timeout,
        CancellationToken cancellationToken)
        => RunClaudeAuthStatus(executablePath, timeout, new ClaudeAuthStatusProcessRunner(), cancellationToken);

    internal static string? RunClaudeAuthStatus(
        string executablePath,
        TimeSpan timeout,
        IClaudeAuthStatusProcessRunner processRunner,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(processRunner);

        if (timeout <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(timeout));
        }

        ct.ThrowIfCancellationRequested();
        // The using disposes the wrapper, and with it the job and the process, on every exit path,
        // including the rethrow after cancellation.
        using var process = processRunner.Start(CreateAuthStatusProcessStartInfo(executablePath));
        if (process is null)
        {
            // The runner returns null when no new process was started.
            return null;
        }

        // Standard input is redirected and closed at once, so the CLI sees end of input instead of
        // waiting for input that never comes.
        process.CloseStandardInput();
        // The linked source lets the stream reads be cancelled on timeout without touching the
        // caller's token. Caller cancellation still stops them.
        var streamReadCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        Task<string> outputReadTask;
        Task<string> errorReadTask;
        try
        {
            // Both reads start before the wait so neither pipe can fill up and stall the child.
            // For example, heavy stderr output would otherwise block the process until the
            // timeout.
            outputReadTask = process.ReadStandardOutputAsync(streamReadCts.Token);
            errorReadTask = process.ReadStandardErrorAsync(streamReadCts.Token);

            try
            {
                // False means the timeout elapsed before exit. Timeout yields null, while caller
                // cancellation is rethrown after the same cleanup.
                if (!WaitForExit(process, timeout, ct))
                {
                    TryKill(process);
                    CancelAndObserveStreamReads(streamReadCts, outputReadTask, errorReadTask);
                    return null;
                }
            }
            catch (OperationCanceledException)
            {
                TryKill(process);
                CancelAndObserveStreamReads(streamReadCts, outputReadTask, errorReadTask);
                throw;
            }

            var output = TryReadExitedProcessOutput(streamReadCts, outputReadTask, errorReadTask);
            // Output is only returned for exit code 0, so JSON printed by a failing run is
            // discarded. The output can also be null when draining failed.
            return process.ExitCode == 0 ? output : null;
        }
        finally
        {
            streamReadCts?.Dispose();
        }
    }

    /// <summary>
    /// The path is used directly as the file name with no shell and no window. All three streams
    /// are redirected as UTF-8.
    /// </summary>
    internal static Diagnostics.ProcessStartInfo CreateAuthStatusProcessStartInfo(string executablePath)
        => new(executablePath)
        {
            Arguments = "auth status --json",
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = Encoding.UTF8,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8
        };

    private static bool WaitForExit(IClaudeAuthStatusProcess process, TimeSpan timeout, CancellationToken ct)
    {
        // The timeout is rounded up to whole milliseconds, for example 1.2 ms becomes 2.
        var timeoutMs = (int)Math.Ceiling(timeout.TotalMilliseconds);
        var stopwatch = Diagnostics.Stopwatch.StartNew();
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            // Elapsed time is clamped before the int cast.
            var elapsedMs = (int)Math.Min(stopwatch.ElapsedMilliseconds, int.MaxValue);
            var remainingMs = timeoutMs - elapsedMs;
            if (remainingMs <= 0)
            {
                return false;
            }

            // Waits in slices of at most 100 ms so cancellation is noticed quickly. For example,
            // with 250 ms left it waits roughly 100, 100, then 50 ms, and then reports a timeout.
            var pollMs = Math.Min(100, Math.Max(1, remainingMs));
            if (process.WaitForExit(pollMs))
            {
                return true;
            }
        }
    }

    private static void TryKill(IClaudeAuthStatusProcess process)
    {
        try
        {
            // An already-exited or detached process is not killed.
            if (!process.HasExited)
            {
                process.KillEntireProcessTree();
                // Gives the kill up to 2 seconds to take effect. The result is ignored because the
                // caller returns null or rethrows either way.
                process.WaitForExit(2000);
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or NotSupportedException or Win32Exception)
        {
            // The process may have exited naturally or may not support the Core 3.1 tree-kill overload.
        }
    }

    private static void CancelAndObserveStreamReads(
        CancellationTokenSource streamReadCts,
        Task<string> outputTask,
        Task<string> errorTask)
    {
        // Cancels only the linked source, leaving the caller's token alone.
        streamReadCts.Cancel();

        try
        {
            // The wait result is discarded, so reads that do not settle within the window are
            // simply abandoned. Wait throws AggregateException when either task faulted or was
            // cancelled, which is handled below.
            _ = Task.WhenAll(outputTask, errorTask).Wait(TimedOutStreamDrainWait);
        }
        catch (AggregateException)
        {
            // The timed-out process was terminated. We intentionally return no auth snapshot,
            // so any cancellation/read failure is fail-closed and does not propagate to callers.
        }
        catch (ObjectDisposedException)
        {
            // Dispose can win the small window between cancellation and read observation.
        }
    }

    private static string? TryReadExitedProcessOutput(
        CancellationTokenSource streamReadCts,
        Task<string> outputTask,
        Task<string> errorTask)
    {
        try
        {
            // Wait returns false when the two reads do not both finish within
            // ExitedStreamDrainWait.
            if (!Task.WhenAll(outputTask, errorTask).Wait(ExitedStreamDrainWait))
            {
                CancelAndObserveStreamReads(streamReadCts, outputTask, errorTask);
                return null;
            }

            var output = outputTask.GetAwaiter().GetResult();
            // Stderr is awaited only so that a read failure there also yields null. GetResult
            // rethrows the unwrapped exception, which is why IOException and
            // OperationCanceledException are caught below.
            _ = errorTask.GetAwaiter().GetResult();
            return output;
        }
        catch (Exception ex) when (ex is AggregateException or OperationCanceledException or InvalidOperationException or IOException)
        {
            // A descendant may keep redirected handles open after claude exits. Fail closed rather
            // than surfacing incomplete or cancelled stream state as recovery proof.
            CancelAndObserveStreamReads(streamReadCts, outputTask, errorTask);
            return null;
        }
    }

    /// <summary>
    /// A whitespace-only value becomes null and anything else is trimmed, for example "  pro "
    /// becomes "pro".
    /// </summary>
    private static string? Normalize(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// This mirrors the CLI's JSON, and JsonPropertyName binds each property to its exact camelCase
    /// key. Only these fields are read, and any other keys in the output are dropped.
    /// </summary>
    private sealed class ClaudeAuthStatusPayload
    {
        [JsonPropertyName("loggedIn")]
        public bool LoggedIn { get; set; }

        [JsonPropertyName("authMethod")]
        public string? AuthMethod { get; set; }

        [JsonPropertyName("apiProvider")]
        public string? ApiProvider { get; set; }

        [JsonPropertyName("email")]
        public string? Email { get; set; }

        [JsonPropertyName("orgId")]
        public string? OrgId { get; set; }

        [JsonPropertyName("orgName")]
        public string? OrgName { get; set; }

        [JsonPropertyName("subscriptionType")]
        public string? SubscriptionType { get; set; }
    }
}
