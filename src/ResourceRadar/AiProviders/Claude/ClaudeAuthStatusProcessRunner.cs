using Diagnostics = System.Diagnostics;

namespace ResourceRadar.AiProviders.Claude;

internal sealed class ClaudeAuthStatusProcessRunner : IClaudeAuthStatusProcessRunner
{
    public IClaudeAuthStatusProcess? Start(Diagnostics.ProcessStartInfo startInfo)
    {
        ArgumentNullException.ThrowIfNull(startInfo);
        var process = Diagnostics.Process.Start(startInfo);
        return process is null ? null : new ClaudeAuthStatusProcess(process);
    }
}
