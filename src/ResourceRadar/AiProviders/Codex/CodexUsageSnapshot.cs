/*
 * Defines the Codex usage snapshot value, how an unavailable snapshot is built, and the plumbing
 * through which sources produce snapshots. A read scope is resolved from the credential provider's
 * authoritative state, and usage is suppressed when the signed-in account does not match that
 * state. Each source receives a context holding the credentials, the scope, the refresh options
 * and the read time. A source reports either a snapshot or none. The default provider builds one
 * app-server source at construction and hands out that list.
 */
using System;
using System.Collections.Generic;

namespace ResourceRadar.AiProviders.Codex
{
    #region CodexUsageSnapshot — value type with optional metadata

    /// <summary>
    /// Immutable snapshot of Codex usage data.
    /// Contains both core usage windows and optional diagnostic metadata.
    /// </summary>
    public readonly record struct CodexUsageSnapshot(
        long FiveHourTokens,
        long SevenDayTokens,
        bool IsAvailable)
    {
        /// <summary>
        /// These initializers run only when the struct is created with new; a
        /// default(CodexUsageSnapshot) leaves SessionStatus and UsageDataStatus at their enums'
        /// zero values instead.
        /// </summary>
        public CodexSessionReadStatus SessionStatus { get; init; } = CodexSessionReadStatus.Unknown;
        public string? ActiveSessionId { get; init; }
        public string? ActiveSessionPath { get; init; }
        public DateTime? LastUpdatedAtUtc { get; init; }
        public DateTime? UsageReadBoundaryUtc { get; init; }
        public CodexUsageDataStatus UsageDataStatus { get; init; } = CodexUsageDataStatus.Unavailable;
        public DateTime? RateLimitsObservedAtUtc { get; init; }
        public DateTime? LatestTokenActivityAtUtc { get; init; }
        public string? PlanType { get; init; }
        public double? PrimaryUsedPercent { get; init; }
        public double? SecondaryUsedPercent { get; init; }
        public DateTime? PrimaryResetsAtUtc { get; init; }
        public DateTime? SecondaryResetsAtUtc { get; init; }
        public int? PrimaryWindowMinutes { get; init; }
        public int? SecondaryWindowMinutes { get; init; }

        public bool HasUsageReadBoundary => UsageReadBoundaryUtc.HasValue;

        public bool IsPendingPostSwitchActivity =>
            SessionStatus == CodexSessionReadStatus.PendingPostSwitchActivity;

        /// <summary>
        /// Usage data means at least one window percentage is present; the token counts and
        /// IsAvailable play no part in it.
        /// </summary>
        public bool HasUsageData =>
            HasPrimaryUsageData || HasSecondaryUsageData;

        public bool HasPrimaryUsageData =>
            PrimaryUsedPercent.HasValue;

        public bool HasSecondaryUsageData =>
            SecondaryUsedPercent.HasValue;
    }

    #endregion

    #region CodexUsageSnapshotFactory — unavailable state helper

    /// <summary>
    /// Factory for creating standardized unavailable Codex usage snapshots.
    /// Keeps the unavailable-state construction rules in one place instead of
    /// scattering property-by-property construction throughout provider code.
    /// </summary>
    internal static class CodexUsageSnapshotFactory
    {
        /// <summary>
        /// Produces zero tokens with IsAvailable false. The switch boundary is copied from the
        /// scope even when the status stays Unknown, so HasUsageReadBoundary can be true on a
        /// non-pending unavailable snapshot.
        /// </summary>
        public static CodexUsageSnapshot CreateUnavailable(
            CodexUsageReadScope usageReadScope)
        {
            return new CodexUsageSnapshot(0, 0, false)
            {
                SessionStatus = usageReadScope.ShouldPresentPendingBoundary
                    ? CodexSessionReadStatus.PendingPostSwitchActivity
                    : CodexSessionReadStatus.Unknown,
                UsageReadBoundaryUtc = usageReadScope.SwitchBoundaryUtc,
                UsageDataStatus = CodexUsageDataStatus.Unavailable
            };
        }
    }

    #endregion

    internal readonly record struct CodexUsageSnapshotSourceContext(
        CodexCredentialProvider CredentialProvider,
        CodexUsageReadScope UsageReadScope,
        CodexUsageRefreshOptions RefreshOptions,
        DateTime ReadAtUtc)
    {
        /// <summary>
        /// Mirrors the scope's switch boundary so that sources can read it without unpacking the
        /// scope.
        /// </summary>
        public DateTime? UsageReadBoundaryUtc => UsageReadScope.SwitchBoundaryUtc;
    }

    internal readonly record struct CodexUsageSnapshotSourceReadResult(
        bool HasSnapshot,
        CodexUsageSnapshot Snapshot)
    {
        /// <summary>
        /// Yields HasSnapshot false and a default Snapshot whose property initializers never ran,
        /// so callers must check HasSnapshot before using Snapshot.
        /// </summary>
        public static CodexUsageSnapshotSourceReadResult NoSnapshot()
        {
            return default;
        }

        public static CodexUsageSnapshotSourceReadResult FromSnapshot(CodexUsageSnapshot snapshot)
        {
            return new CodexUsageSnapshotSourceReadResult(true, snapshot);
        }
    }

    internal interface ICodexUsageSnapshotSource
    {
        CodexUsageSnapshotSourceReadResult TryRead(
            CodexUsageSnapshotSourceContext context);
    }

    internal interface ICodexUsageSnapshotSourceProvider
    {
        IReadOnlyList<ICodexUsageSnapshotSource> GetSources();
    }

    internal static class CodexUsageReadScopeResolver
    {
        /// <summary>
        /// There are three outcomes. A null provider gives the default scope. A scope with no
        /// authoritative snapshot, or one already suppressed, is returned unchanged. Otherwise
        /// account alignment decides whether suppression is added.
        /// </summary>
        public static CodexUsageReadScope Resolve(
            CodexCredentialProvider? credentialProvider)
        {
            if (credentialProvider == null)
            {
                return default;
            }

            CodexAppServerAuthoritativeUsageState authoritativeState =
                credentialProvider.GetAuthoritativeUsageState();
            CodexUsageReadScope usageReadScope = authoritativeState.ToUsageReadScope();
            // Alignment is checked only against a real authoritative snapshot; without one there
            // is nothing to compare the auth metadata with.
            if (!authoritativeState.HasSnapshot || usageReadScope.SuppressUsage)
            {
                return usageReadScope;
            }

            CodexAccountAlignmentDecision alignment = CodexAccountAlignment.Evaluate(
                credentialProvider.InspectAuthMetadata(),
                authoritativeState);
            // Only a Mismatch changes the result; every other alignment kind keeps the scope
            // exactly as the authoritative state produced it.
            if (alignment.Kind != CodexAccountAlignmentKind.Mismatch)
            {
                return usageReadScope;
            }

            // Keeps the switch boundary while forcing suppression, so a pending-boundary
            // presentation can still follow from the boundary even though usage is hidden.
            return new CodexUsageReadScope(
                usageReadScope.SwitchBoundaryUtc,
                SuppressUsage: true);
        }
    }

    internal sealed class CodexUsageSnapshotAvailableEventArgs : EventArgs
    {
        public CodexUsageSnapshotAvailableEventArgs(CodexUsageSnapshot snapshot)
        {
            Snapshot = snapshot;
        }

        public CodexUsageSnapshot Snapshot { get; }
    }

    internal sealed class CodexAppServerUsageSnapshotSourceActivationBridge :
        ICodexAppServerUsageSnapshotSourceActivation
    {
        private readonly ICodexAppServerLifecycleService _lifecycleService;

        public CodexAppServerUsageSnapshotSourceActivationBridge(
            ICodexAppServerLifecycleService lifecycleService)
        {
            _lifecycleService = lifecycleService ??
                throw new ArgumentNullException(nameof(lifecycleService));
        }

        /// <summary>
        /// Starting the app server is delegated to the lifecycle service, whose startup state is
        /// returned to the source as is.
        /// </summary>
        public CodexAppServerStartupState Activate()
        {
            return _lifecycleService.EnsureStarted(null);
        }
    }

    internal sealed class CodexDefaultUsageSnapshotSourceProvider : ICodexUsageSnapshotSourceProvider
    {
        private readonly IReadOnlyList<ICodexUsageSnapshotSource> _sources;

        /// <summary>
        /// With no arguments, the app-server source gets null for both its activation and its
        /// rate-limits client.
        /// </summary>
        public CodexDefaultUsageSnapshotSourceProvider()
            : this(null, null)
        {
        }

        internal CodexDefaultUsageSnapshotSourceProvider(
            ICodexAppServerUsageSnapshotSourceActivation? appServerActivation,
            ICodexAppServerRateLimitsReadClient? appServerRateLimitsReadClient = null)
        {
            // The list holds exactly one source, built once. Every TryRead caller therefore shares
            // this single CodexAppServerUsageSnapshotSource instance.
            _sources = new List<ICodexUsageSnapshotSource>
            {
                new CodexAppServerUsageSnapshotSource(
                    appServerActivation,
                    appServerRateLimitsReadClient,
                    null)
            };
        }

        /// <summary>
        /// Returns the same list instance on every call rather than a copy.
        /// </summary>
        public IReadOnlyList<ICodexUsageSnapshotSource> GetSources()
        {
            return _sources;
        }
    }
}
