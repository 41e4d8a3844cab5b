/*
 * OAuth flow failure kind. None (0) means no failure.
 */
using System.Security.Cryptography;

namespace ResourceRadar.Security;

public enum OAuthFlowFailureKind
{
    None,
    BillingStatus,
}
