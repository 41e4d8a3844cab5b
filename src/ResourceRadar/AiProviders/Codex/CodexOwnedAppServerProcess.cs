/*
 * Pairs a started child handle with its found executable location and starts draining stderr at
 * construction, so the child's diagnostic output is read and discarded while the process lives.
 * DisposeOwnedResources does its work only on the first call: it kills the process tree, releases
 * the handle, then stops the drain.
 */
using System.IO;

namespace ResourceRadar.AiProviders.Codex;

internal sealed class CodexOwnedAppServerProcess :
    ICodexAppServerProcess
{
    private readonly ICodexChildProcessHandle _handle;
    private readonly CodexAppServerStderrDrain _stderrDrain;
    private bool _disposed;

    public CodexOwnedAppServerProcess(
        CodexExecutableLocationResult executableLocation,
        ICodexChildProcessHandle handle)
    {
        if (!executableLocation.IsFound)
        {
            throw new ArgumentException("Executable location must be Found.", nameof(executableLocation));
        }

        ExecutableLocation = executableLocation;
        _handle = handle ?? throw new ArgumentNullException(nameof(handle));
        // Draining starts here and shares the stream with any caller that also reads
        // StandardError.
        _stderrDrain = new CodexAppServerStderrDrain(_handle.StandardError);
    }

    internal CodexExecutableLocationResult ExecutableLocation { get; }

    public int? ProcessId => _handle.ProcessId;

    public bool HasExited => _handle.HasExited;

    public Stream? StandardInput => _handle.StandardInput;

    public Stream? StandardOutput => _handle.StandardOutput;

    public Stream? StandardError => _handle.StandardError;

    internal void DisposeOwnedResources()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Terminate must run before Dispose, because it uses the Process object that Dispose
        // releases. The drain goes last; once the child is killed its stderr ends, and the drain's
        // own wait is bounded.
        _handle.Terminate();
        _handle.Dispose();
        _stderrDrain.Dispose();
    }
}
