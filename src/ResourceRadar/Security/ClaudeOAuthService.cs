/*
 * Runs the CLI's "auth login" command as a hidden child process with all three streams redirected,
 * and waits at most five minutes for it to exit. It first takes an executable path that still
 * exists from the provider's cached discovery, running a fresh discovery once only if that fails.
 * A nonzero exit becomes a failure whose message comes from stderr, or else stdout, and is
 * classified for billing wording. A zero exit makes the provider drop its cached credentials and
 * read the access token again. One cancellation source per instance backs both the timeout and
 * Cancel, and each sign-in replaces it.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using ResourceRadar.AiProviders.Claude;

namespace ResourceRadar.Security;

/// <summary>
/// Signs in to Claude through the Claude Code CLI (<c>claude auth login</c>), which opens the browser and
/// writes the credentials file that <see cref="ClaudeCredentialProvider"/> reads.
/// </summary>
public sealed class ClaudeOAuthService : IDisposable
{
    /// <summary>
    /// The CLI may run this long before it is killed and the attempt is reported as timed out.
    /// </summary>
    private static readonly TimeSpan SignInTimeout = TimeSpan.FromMinutes(5);

    private readonly ClaudeCredentialProvider _credentialProvider;
    private CancellationTokenSource? _signInCancellation;

    public ClaudeOAuthService(ClaudeCredentialProvider credentialProvider)
    {
        _credentialProvider = credentialProvider ?? throw new ArgumentNullException(nameof(credentialProvider));
    }

    public async Task<OAuthFlowResult> SignInViaCliAsync(CancellationToken ct = default)
    {
        var snapshot = _credentialProvider.CurrentClaudeCliDiscoverySnapshot;
        // The cached snapshot is tried first; a new discovery runs only when it yields no file
        // that still exists.
        var executablePath = ClaudeCliExecutablePathResolver.GetValidatedExecutablePath(snapshot)
            ?? ClaudeCliExecutablePathResolver.GetValidatedExecutablePath(
                await _credentialProvider.RefreshClaudeCliDiscoveryAsync(ct).ConfigureAwait(false));
        if (executablePath is null)
        {
            return OAuthFlowResult.Failure("Claude Code CLI not found");
        }

        // Each call replaces the source, so Cancel and Dispose act on the newest sign-in.
        _signInCancellation?.Dispose();
        // The linked source fires on the caller's token or when the timeout elapses, whichever
        // comes first.
        _signInCancellation = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _signInCancellation.CancelAfter(SignInTimeout);
        var token = _signInCancellation.Token;

        IClaudeCliProcess? process;
        try
        {
            process = ClaudeCliProcess.Start(new ProcessStartInfo(executablePath, "auth login")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            // Only a launch failure or bad start information is turned into a result; other
            // exceptions propagate to the caller.
            return OAuthFlowResult.Failure($"Claude Code CLI could not start: {ex.Message}");
        }

        if (process is null)
        {
            return OAuthFlowResult.Failure("Claude Code CLI could not start");
        }

        using (process)
        {
            // Input is closed at once, so anything the CLI tries to read gets end-of-file instead
            // of waiting.
            process.CloseStandardInput();
            // Both pipes are drained while the process runs, because a child blocked on a full
            // pipe buffer would never exit.
            var output = process.ReadStandardOutputAsync(token);
            var error = process.ReadStandardErrorAsync(token);
            try
            {
                await process.WaitForExitAsync(token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // The whole process tree is killed, so processes the CLI started are ended too.
                process.Kill();
                // Only the caller's own token produces the cancelled message; the timeout or any
                // other cancellation of the linked source reports a timeout.
                return OAuthFlowResult.Failure(ct.IsCancellationRequested ? "Sign-in cancelled" : "Sign-in timed out");
            }

            if (process.ExitCode != 0)
            {
                // Standard error is preferred; standard output is used only when error output is
                // empty or its read failed.
                var message = await ReadQuietlyAsync(error).ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(message))
                {
                    message = await ReadQuietlyAsync(output).ConfigureAwait(false);
                }

                // A message from the classifier replaces the generic text; otherwise an exit code
                // of 1 gives "Claude Code sign-in failed (exit 1)". The evidence keeps the exit
                // code and matched keyword whether or not billing wording was found.
                var classification = ClaudeProviderErrorClassifier.ClassifyBillingStatus(message);
                return OAuthFlowResult.Failure(
                    classification.ErrorMessage ?? $"Claude Code sign-in failed (exit {process.ExitCode})",
                    classification.IsBillingStatus ? OAuthFlowFailureKind.BillingStatus : OAuthFlowFailureKind.None) with
                {
                    ProviderEvidence = new ClaudeProviderFailureEvidence(
                        ClaudeProviderFailureEvidenceSource.CliSignInFailure,
                        null,
                        null,
                        classification.IsBillingStatus ? "BillingStatus" : "NotBillingStatus",
                        classification.DetectedKeyword,
                        process.ExitCode),
                };
            }
        }

        // The cache is invalidated before anything else, so the following calls see the
        // credentials file the CLI just wrote rather than a cached one.
        _credentialProvider.InvalidateCredentialCache();
        _credentialProvider.TryClearLocalRejectionsForChangedClaudeCodeCredential();
        var accessToken = _credentialProvider.GetAccessToken();
        // A zero exit still counts as failure when no access token can be read afterwards.
        return accessToken is null
            ? OAuthFlowResult.Failure("Claude Code finished sign-in but no usable credential was found")
            : OAuthFlowResult.Ok(accessToken);
    }

    /// <summary>
    /// Cancelling makes the waiting sign-in kill the CLI and return a failure; with no sign-in
    /// started this does nothing.
    /// </summary>
    public void Cancel()
    {
        _signInCancellation?.Cancel();
    }

    /// <summary>
    /// Cancels before disposing, so a running sign-in is stopped; clearing the field makes a later
    /// Cancel a no-op.
    /// </summary>
    public void Dispose()
    {
        _signInCancellation?.Cancel();
        _signInCancellation?.Dispose();
        _signInCancellation = null;
    }

    /// <summary>
    /// The reads share the cancelled token and a pipe that may close, so they can fault. Only
    /// cancellation, invalid-operation and I/O faults become an empty string; any other exception
    /// still propagates.
    /// </summary>
    private static async Task<string> ReadQuietlyAsync(Task<string> read)
    {
        try
        {
            return await read.ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is OperationCanceledException or InvalidOperationException or System.IO.IOException)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Wraps a started Process behind IClaudeCliProcess so the sign-in flow sees only the
    /// operations it uses.
    /// </summary>
    private sealed class ClaudeCliProcess : IClaudeCliProcess
    {
        private readonly Process _process;
        private readonly ClaudeCliProcessJob? _job;

        private ClaudeCliProcess(Process process)
        {
            _process = process;
            // TryCreateFor may return null, in which case disposal skips it.
            _job = ClaudeCliProcessJob.TryCreateFor(process, "Claude sign-in");
        }

        public static IClaudeCliProcess? Start(ProcessStartInfo startInfo)
        {
            var process = Process.Start(startInfo);
            // A null from Process.Start is passed on, and the caller reports that the CLI could
            // not start.
            return process is null ? null : new ClaudeCliProcess(process);
        }

        public bool HasExited => _process.HasExited;

        public int ExitCode => _process.ExitCode;

        public Task WaitForExitAsync(CancellationToken ct) => _process.WaitForExitAsync(ct);

        public void CloseStandardInput() => _process.StandardInput.Close();

        public Task<string> ReadStandardOutputAsync(CancellationToken ct) => _process.StandardOutput.ReadToEndAsync(ct);

        public Task<string> ReadStandardErrorAsync(CancellationToken ct) => _process.StandardError.ReadToEndAsync(ct);

        public void Kill()
        {
            try
            {
                // Kill throws InvalidOperationException when the process has already exited;
                // ignoring it lets the cancel path still return its failure.
                _process.Kill(entireProcessTree: true);
            }
            catch (InvalidOperationException)
            {
            }
        }

        public void Dispose()
        {
            // The job helper is released before the process handle.
            _job?.Dispose();
            _process.Dispose();
        }
    }
}
