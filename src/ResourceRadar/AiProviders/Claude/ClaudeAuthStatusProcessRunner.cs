/*
 * Starts a process from the given start info and wraps it. When Process.Start reports no new
 * process (null), it returns null instead of a wrapper.
 */
namespace ResourceRadar.AiProviders.Claude;

using Diagnostics = System.Diagnostics;

internal sealed class ClaudeAuthStatusProcessRunner : IClaudeAuthStatusProcessRunner
{
    public IClaudeAuthStatusProcess? Start(Diagnostics.ProcessStartInfo startInfo)
    {
        ArgumentNullException.ThrowIfNull(startInfo);
        var process = Diagnostics.Process.Start(startInfo);
        return process is null ? null : new ClaudeAuthStatusProcess(process);
    }
}
