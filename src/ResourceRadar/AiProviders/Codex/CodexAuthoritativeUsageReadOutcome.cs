/*
 * Records the result of one attempt to read usage: whether it ran, whether it produced a snapshot,
 * when it finished, failure text, a backoff flag and where the refresh came from. The two
 * factories build the success and failure shapes, and HasFailure derives the failure state from
 * those fields.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.Sockets;
using System.Text.Json;

namespace ResourceRadar.AiProviders.Codex;

/// <summary>
/// The default value has Attempted false, so it stands for no read having been made, and HasFailure
/// is false for it.
/// </summary>
internal readonly record struct CodexAuthoritativeUsageReadOutcome(
    bool Attempted,
    bool ProducedUsageSnapshot,
    DateTime? CompletedAtUtc,
    string? FailureSummary,
    string? FailureTechnicalSuffix,
    bool ShouldApplyBackoff = false,
    CodexUsageRefreshOrigin Origin = CodexUsageRefreshOrigin.Unknown)
{
    /// <summary>
    /// Whitespace passes the null check in Failed, so Failed(t, " ") still gives HasFailure false.
    /// </summary>
    public bool HasFailure => Attempted && !ProducedUsageSnapshot && !string.IsNullOrWhiteSpace(FailureSummary);
    /// <summary>
    /// Success leaves ShouldApplyBackoff false and carries no failure text.
    /// </summary>
    public static CodexAuthoritativeUsageReadOutcome Succeeded(DateTime completedAtUtc, CodexUsageRefreshOrigin origin = CodexUsageRefreshOrigin.Unknown)
    {
        return new CodexAuthoritativeUsageReadOutcome(
            Attempted: true,
            ProducedUsageSnapshot: true,
            CompletedAtUtc: completedAtUtc,
            FailureSummary: null,
            FailureTechnicalSuffix: null,
            Origin: origin);
    }

    public static CodexAuthoritativeUsageReadOutcome Failed(
        DateTime completedAtUtc,
        string failureSummary,
        string? failureTechnicalSuffix = null,
        bool shouldApplyBackoff = false,
        CodexUsageRefreshOrigin origin = CodexUsageRefreshOrigin.Unknown)
    {
        // A null summary throws ArgumentNullException, while an empty or blank one is accepted.
        return new CodexAuthoritativeUsageReadOutcome(
            Attempted: true,
            ProducedUsageSnapshot: false,
            CompletedAtUtc: completedAtUtc,
            FailureSummary: failureSummary ?? throw new ArgumentNullException(nameof(failureSummary)),
            FailureTechnicalSuffix: failureTechnicalSuffix,
            ShouldApplyBackoff: shouldApplyBackoff,
            Origin: origin);
    }
}
