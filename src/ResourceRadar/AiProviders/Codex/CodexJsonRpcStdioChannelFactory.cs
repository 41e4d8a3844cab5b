/*
 * Builds a stdio-based JSON-RPC channel over the given app-server process, a new one per call.
 */
namespace ResourceRadar.AiProviders.Codex;

internal sealed class CodexJsonRpcStdioChannelFactory : ICodexJsonRpcChannelFactory
{
    public ICodexJsonRpcChannel Create(ICodexAppServerProcess process)
    {
        return new CodexJsonRpcStdioChannel(process);
    }
}
