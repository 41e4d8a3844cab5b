/*
 * Credential status. Valid, expired, missing-scope and rejected token states are separate from
 * corrupt-file and file-permission states.
 */
namespace ResourceRadar.Security;

public enum ClaudeCredentialStatusKind
{
    None,
    ClaudeCodeTokenValid,
    ClaudeCodeTokenExpired,
    ClaudeCodeTokenMissingScope,
    ClaudeCodeTokenRejected,
    CredentialsFileCorrupt,
    CredentialsFilePermissionDenied,
}
