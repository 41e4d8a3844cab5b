/*
 * String codes for each outcome of reading the cloud reporting state: loaded, missing, invalid
 * schema or anonymous user ID, parse, permission or read failure, and unavailable.
 */
using System.Text.Json;

namespace ResourceRadar.Diagnostics;

internal static class CloudReportingStateReadStatus
{
    public const string Loaded = "loaded";
    public const string Missing = "missing";
    public const string InvalidSchema = "invalidSchema";
    public const string InvalidAnonymousUserId = "invalidAnonymousUserId";
    public const string ParseFailed = "parseFailed";
    public const string PermissionDenied = "permissionDenied";
    public const string ReadFailed = "readFailed";
    public const string Unavailable = "unavailable";
}
