/*
 * A value-type snapshot of one credential inspection that the connection predicates and status
 * checker read; optional fields default to absent.
 */
using System;
using System.Security.Cryptography;
using System.Text.Json;

namespace ResourceRadar.AiProviders.Codex;

internal readonly record struct CodexCredentialStatus(
    CodexCredentialStatusKind Kind,
    string? AuthFilePath,
    string? AuthMode,
    bool HasApiKey,
    string? DetailMessage,
    DateTime? ExpiresAtUtc = null,
    bool HasRefreshToken = false,
    CodexCredentialSource Source = CodexCredentialSource.None)
{
    /// <summary>
    /// Used only for rejected tokens, where it blocks falling back to the refresh token.
    /// </summary>
    public bool IsRefreshTokenRejected { get; init; }

    public CodexUninspectedCredentialStorage UninspectedStorage { get; init; }
        = CodexUninspectedCredentialStorage.None;
}
