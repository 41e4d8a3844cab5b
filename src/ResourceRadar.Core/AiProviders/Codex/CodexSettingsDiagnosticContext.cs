/*
 * Holds the inputs gathered for Codex diagnostics as one immutable value: auth metadata,
 * app-server startup and usage state, the restart count, and the history of quota attempts.
 * Several members share names with CodexSettingsDiagnosticDetail properties.
 */
using System;

namespace ResourceRadar.AiProviders.Codex;

internal readonly record struct CodexSettingsDiagnosticContext
{
    public CodexAuthMetadataSnapshot? AuthMetadata { get; init; }
    public CodexAppServerAuthoritativeUsageState? AuthoritativeUsageState { get; init; }
    public CodexAppServerStartupState? AppServerStartupState { get; init; }
    public int AppServerRestartCount { get; init; }
    public bool? HadPriorUsableSnapshot { get; init; }
    /// <summary>
    /// Because this is a struct, a default instance leaves this array and every string member null.
    /// </summary>
    public string[] LastPayloadBucketIds { get; init; }
    public DateTime? AccountDataCheckUtc { get; init; }
    public DateTime? LastQuotaAttemptUtc { get; init; }
    public bool? LastQuotaAttemptSucceeded { get; init; }
    public string LastQuotaAttemptError { get; init; }
    public DateTime? LastSuccessfulQuotaReadUtc { get; init; }
    public string CurrentOperation { get; init; }
    public string QuotaReadPath { get; init; }
}
