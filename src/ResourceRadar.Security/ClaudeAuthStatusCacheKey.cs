/*
 * Bundles credential source, file path, write time and account details into one value-compared
 * key.
 */
using System;

namespace ResourceRadar.Security;

/// <summary>
/// Record equality compares all seven members, so a newer write time makes an unequal key.
/// </summary>
internal readonly record struct ClaudeAuthStatusCacheKey(
    CredentialSource Source,
    string ActiveCredentialFilePath,
    DateTime CredentialFileLastWriteUtc,
    string OrganizationUuid,
    string SubscriptionType,
    string RateLimitTier,
    string AccountEmail)
{
}
