/*
 * Carries one immutable snapshot of Claude login state, method, provider, account and subscription
 * fields.
 */
namespace ResourceRadar.AiProviders.Claude;

internal readonly record struct ClaudeAuthStatusSnapshot(
    bool LoggedIn,
    string? AuthMethod,
    string? ApiProvider,
    string? Email,
    string? OrganizationId,
    string? OrganizationName,
    string? SubscriptionType);
