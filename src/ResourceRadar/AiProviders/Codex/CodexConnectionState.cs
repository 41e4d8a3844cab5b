/*
 * Stateless predicates over a credential status and its auth metadata. They decide whether a Codex
 * credential counts as present, ready, connected, usable or auto-connectable, and whether a saved
 * refresh token may be used.
 */
using System;

namespace ResourceRadar.AiProviders.Codex;

internal static class CodexConnectionState
{
    /// <summary>
    /// Only expired or rejected access tokens fall back to a refresh token. An expired token needs
    /// only a refresh token to be present; a rejected one also needs that refresh token not to be
    /// rejected.
    /// </summary>
    public static bool CanUseSavedRefreshToken(CodexCredentialStatus status)
    {
        return status.Kind switch
        {
            CodexCredentialStatusKind.OAuthTokenExpired => status.HasRefreshToken,
            CodexCredentialStatusKind.OAuthTokenRejected =>
                CanUseSavedRefreshToken(status.HasRefreshToken, status.IsRefreshTokenRejected),
            _ => false,
        };
    }

    public static bool CanUseSavedRefreshToken(
        bool hasRefreshToken,
        bool isRefreshTokenRejected)
    {
        return hasRefreshToken && !isRefreshTokenRejected;
    }

    public static bool HasCredential(CodexCredentialStatus status)
    {
        // Covers all four OAuth token kinds, including expired and rejected ones, unlike
        // IsConnected and CanUseDetectedCredential.
        return status.Kind is
            CodexCredentialStatusKind.OAuthTokenUnknownExpiry or
            CodexCredentialStatusKind.OAuthTokenValid or
            CodexCredentialStatusKind.OAuthTokenExpired or
            CodexCredentialStatusKind.OAuthTokenRejected;
    }

    public static bool IsReady(CodexCredentialStatus status)
    {
        return status.Kind == CodexCredentialStatusKind.OAuthTokenValid;
    }

    public static bool CanUseDetectedCredential(CodexCredentialStatus status)
    {
        return status.Kind is
            CodexCredentialStatusKind.OAuthTokenValid or
            CodexCredentialStatusKind.OAuthTokenUnknownExpiry;
    }

    /// <summary>
    /// Every condition must hold: the credential came from the auth file, both inspections saw the
    /// same path (compared case-sensitively, so paths that differ only in case fail), the status is
    /// in ChatGPT mode, the token kind is usable, and the metadata is strictly complete.
    /// </summary>
    public static bool CanAutoConnectFromLocalCredential(
        CodexCredentialStatus status,
        CodexAuthMetadataSnapshot metadata)
    {
        return status.Source == CodexCredentialSource.AuthFile &&
            string.Equals(
                status.AuthFilePath,
                metadata.AuthFilePath,
                StringComparison.Ordinal) &&
            IsChatGptAuthMode(status.AuthMode) &&
            CanUseDetectedCredential(status) &&
            HasStrictLocalChatGptOAuthIdentityMetadata(metadata);
    }

    /// <summary>
    /// Needs both the AccountIdPresent flag and a non-blank AccountId value, and no DetailMessage,
    /// which would signal a parse problem.
    /// </summary>
    public static bool HasStrictLocalChatGptOAuthIdentityMetadata(
        CodexAuthMetadataSnapshot metadata)
    {
        return string.IsNullOrWhiteSpace(metadata.DetailMessage) &&
            IsChatGptAuthMode(metadata.AuthMode) &&
            metadata.HasChatGptAccessToken &&
            metadata.HasChatGptRefreshToken &&
            metadata.AccountIdPresent &&
            !string.IsNullOrWhiteSpace(metadata.AccountId);
    }

    /// <summary>
    /// Counts expired tokens but not unknown-expiry or rejected ones, which differs from both
    /// HasCredential and CanUseDetectedCredential.
    /// </summary>
    public static bool IsConnected(CodexCredentialStatus status)
    {
        return status.Kind is
            CodexCredentialStatusKind.OAuthTokenValid or
            CodexCredentialStatusKind.OAuthTokenExpired;
    }

    /// <summary>
    /// A null mode gives false; surrounding spaces and letter case are ignored.
    /// </summary>
    private static bool IsChatGptAuthMode(string? authMode)
    {
        return string.Equals(authMode?.Trim(), "chatgpt", StringComparison.OrdinalIgnoreCase);
    }
}
