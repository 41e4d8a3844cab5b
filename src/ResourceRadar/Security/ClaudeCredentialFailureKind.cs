/*
 * Why a credential failed. None (0) means no failure.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;
using ResourceRadar.Hardware;

namespace ResourceRadar.Security;

public enum ClaudeCredentialFailureKind
{
    None,
    Invalid,
    TokenExpired,
    InsufficientScope,
    Forbidden,
    BillingStatus,
}
