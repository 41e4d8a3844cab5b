/*
 * Turns an install identity into five report fields, reducing the heartbeat and diagnostics
 * timestamps to coarse age labels measured against the report time.
 */
namespace ResourceRadar.Diagnostics;

internal static class CloudReportingInstallIdentityProjector
{
    public static IReadOnlyList<DiagnosticsReportField> Project(
        CloudReportingInstallIdentity identity,
        DateTime generatedUtc)
    {
        ArgumentNullException.ThrowIfNull(identity);

        // The stored status is shown only when state is available. Otherwise, or when it is null,
        // the Unavailable status is reported instead.
        var stateReadStatus = identity.StateAvailable
            ? identity.StateReadStatus ?? CloudReportingStateReadStatus.Unavailable
            : CloudReportingStateReadStatus.Unavailable;
        return
        [
            DiagnosticsReportField.Text("Anonymous User ID", identity.AnonymousUserId?.ToString("D")),
            DiagnosticsReportField.Text("Install Identity State", stateReadStatus),
            DiagnosticsReportField.TimestampUtc("Install Identity Created UTC", identity.CreatedAtUtc),
            DiagnosticsReportField.Text("Last Heartbeat Age", FormatAge(identity.LastHeartbeatSentAtUtc, generatedUtc)),
            DiagnosticsReportField.Text("Last Diagnostics Sent Age", FormatAge(identity.LastDiagnosticsAcceptedAtUtc, generatedUtc)),
        ];
    }

    private static string FormatAge(DateTime? value, DateTime generatedUtc)
    {
        if (value is null)
        {
            return "never";
        }

        // Both timestamps are normalized before subtracting, and a timestamp later than
        // generatedUtc gives a negative age and "future". An age of exactly one hour falls to
        // "lessThan1Day", and three days to "lessThan7Days".
        var age = DiagnosticsTimestamp.NormalizeUtc(generatedUtc) - DiagnosticsTimestamp.NormalizeUtc(value.Value);
        return age switch
        {
            { Ticks: < 0 } => "future",
            var a when a < TimeSpan.FromHours(1) => "lessThan1Hour",
            var a when a < TimeSpan.FromDays(1) => "lessThan1Day",
            var a when a < TimeSpan.FromDays(7) => "lessThan7Days",
            _ => "7DaysOrMore",
        };
    }
}
