/*
 * Discovery snapshot states. NotChecked and Checking are aliases with the same values as Unknown
 * and Refreshing, so they compare equal.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using ResourceRadar.Hardware;

namespace ResourceRadar.Security;

internal enum ClaudeCliDiscoverySnapshotState
{
    Unknown,
    Refreshing,
    Available,
    Unavailable,
    Failed,
    Stale,
    NotChecked = Unknown,
    Checking = Refreshing,
}
