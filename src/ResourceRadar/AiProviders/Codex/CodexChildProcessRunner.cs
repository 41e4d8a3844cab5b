/*
 * Starts a child process from a prepared ProcessStartInfo and wraps it in a handle. The handle's
 * id and exit queries turn InvalidOperationException into fallback values, and Terminate kills the
 * process tree. A null result from Process.Start becomes an InvalidOperationException instead of a
 * null handle.
 */
using System.Diagnostics;
using System.IO;

namespace ResourceRadar.AiProviders.Codex;

internal sealed class CodexChildProcessRunner :
    ICodexChildProcessRunner
{
    public ICodexChildProcessHandle Start(ProcessStartInfo startInfo)
    {
        ArgumentNullException.ThrowIfNull(startInfo);

        var process = Process.Start(startInfo)
            ?? throw new InvalidOperationException("Codex app-server process failed to start.");
        return new CodexChildProcessHandle(process);
    }
}

internal sealed class CodexChildProcessHandle :
    ICodexChildProcessHandle
{
    private readonly Process _process;

    public CodexChildProcessHandle(Process process)
    {
        _process = process ?? throw new ArgumentNullException(nameof(process));
    }

    public int? ProcessId
    {
        get
        {
            try
            {
                return _process.Id;
            }
            catch (InvalidOperationException)
            {
                // Returns null when no id can be read from the Process object, rather than
                // throwing to the caller.
                return null;
            }
        }
    }

    public bool HasExited
    {
        get
        {
            try
            {
                return _process.HasExited;
            }
            catch (InvalidOperationException)
            {
                // A process whose state cannot be queried is reported as exited, so owners treat
                // it as gone and relaunch.
                return true;
            }
        }
    }

    /// <summary>
    /// These throw unless the matching stream was redirected in the start info; CreateStartInfo
    /// redirects all three.
    /// </summary>
    public Stream? StandardInput => _process.StandardInput.BaseStream;

    public Stream? StandardOutput => _process.StandardOutput.BaseStream;

    public Stream? StandardError => _process.StandardError.BaseStream;

    public void Terminate()
    {
        try
        {
            // An already exited or unqueryable process is left alone; Kill is not attempted.
            if (_process.HasExited)
            {
                return;
            }
        }
        catch (InvalidOperationException)
        {
            return;
        }

        try
        {
            // Best-effort bounded cleanup of the direct child tree.
            _process.Kill(entireProcessTree: true);
        }
        catch (NotSupportedException)
        {
            // Where killing the tree is unsupported, this fallback kills only the process itself.
            _process.Kill();
        }
        catch (InvalidOperationException)
        {
            // The child exited between observation and cleanup.
        }
    }

    public void Dispose()
    {
        _process.Dispose();
    }
}
