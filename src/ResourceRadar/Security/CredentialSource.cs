/*
 * Where a credential came from. None (0) means no source.
 */
using System.Text.Json;

namespace ResourceRadar.Security;

public enum CredentialSource
{
    None,
    ClaudeCodeFile,
    Cache,
}
