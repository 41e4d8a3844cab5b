/*
 * Defines four immutable value types the settings window uses to carry groups of Codex account,
 * quota and status data as single values. The account boundary holds four identity strings and
 * decides whether they are enough to identify an account. The reusable quota snapshot pairs a
 * usage snapshot and its successful-read time with such a boundary, so comparing two snapshots
 * also compares the accounts they belong to. The status read bundles everything from one read of a
 * usage service, and the presentation read holds credential status, usage, two resolved timestamps
 * and a refresh presentation. Each type compares by value across all its properties and unpacks by
 * deconstruction in constructor order.
 */
using System;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using ResourceRadar.AiProviders.Codex;

namespace ResourceRadar;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// As a record struct, its equality and hashing cover all four strings. Two boundaries match
    /// only when account id, auth mode, email and plan type are all equal under ordinal comparison,
    /// so any difference in case or spacing makes them unequal. A default instance has all four
    /// strings null.
    /// </summary>
    private readonly record struct CodexReconnectAccountBoundary : IEquatable<CodexReconnectAccountBoundary>
    {
        public CodexReconnectAccountBoundary(
            string NormalizedAccountId,
            string NormalizedAuthMode,
            string NormalizedEmail,
            string NormalizedPlanType)
        {
            this.NormalizedAccountId = NormalizedAccountId;
            this.NormalizedAuthMode = NormalizedAuthMode;
            this.NormalizedEmail = NormalizedEmail;
            this.NormalizedPlanType = NormalizedPlanType;
        }

        public string NormalizedAccountId { get; init; }

        public string NormalizedAuthMode { get; init; }

        public string NormalizedEmail { get; init; }

        public string NormalizedPlanType { get; init; }

        /// <summary>
        /// Requires an auth mode plus at least one of account id or email, and plan type plays no
        /// part. For example, auth mode "x" with an empty account id and email "a" is usable, but
        /// the same values with the email also empty are not. A default instance, with every string
        /// null, is never usable.
        /// </summary>
        public bool IsUsable =>
            !string.IsNullOrEmpty(NormalizedAuthMode)
            && (!string.IsNullOrEmpty(NormalizedAccountId) || !string.IsNullOrEmpty(NormalizedEmail))
        ;

        /// <summary>
        /// Lets callers write var (id, mode, email, plan) = boundary. The out order matches the
        /// constructor, so positional unpacking reads the same fields that construction set.
        /// </summary>
        public void Deconstruct(
            out string NormalizedAccountId,
            out string NormalizedAuthMode,
            out string NormalizedEmail,
            out string NormalizedPlanType)
        {
            NormalizedAccountId = this.NormalizedAccountId;
            NormalizedAuthMode = this.NormalizedAuthMode;
            NormalizedEmail = this.NormalizedEmail;
            NormalizedPlanType = this.NormalizedPlanType;
        }
    }

    /// <summary>
    /// Record equality compares the nested boundary as well as the snapshot and timestamp. Data
    /// stored for one account therefore never equals the same data stored for a different account
    /// boundary.
    /// </summary>
    private readonly record struct CodexReconnectReusableQuotaSnapshot : IEquatable<CodexReconnectReusableQuotaSnapshot>
    {
        public CodexReconnectReusableQuotaSnapshot(
            CodexUsageSnapshot Snapshot,
            DateTime LastSuccessfulQuotaReadUtc,
            CodexReconnectAccountBoundary AccountBoundary)
        {
            this.Snapshot = Snapshot;
            this.LastSuccessfulQuotaReadUtc = LastSuccessfulQuotaReadUtc;
            this.AccountBoundary = AccountBoundary;
        }

        public CodexUsageSnapshot Snapshot { get; init; }

        /// <summary>
        /// Stored as a plain DateTime, and nothing here checks its Kind. Callers must supply UTC
        /// values for comparisons against other UTC times to hold.
        /// </summary>
        public DateTime LastSuccessfulQuotaReadUtc { get; init; }

        public CodexReconnectAccountBoundary AccountBoundary { get; init; }

        public void Deconstruct(
            out CodexUsageSnapshot Snapshot,
            out DateTime LastSuccessfulQuotaReadUtc,
            out CodexReconnectAccountBoundary AccountBoundary)
        {
            Snapshot = this.Snapshot;
            LastSuccessfulQuotaReadUtc = this.LastSuccessfulQuotaReadUtc;
            AccountBoundary = this.AccountBoundary;
        }
    }

    /// <summary>
    /// Carries the ten results of one status read, including the service instance, so they can be
    /// passed or compared as a unit. The nullable members may be absent in a given read.
    /// </summary>
    private readonly record struct CodexSettingsStatusRead : IEquatable<CodexSettingsStatusRead>
    {
        public CodexSettingsStatusRead(
            CodexUsageService Service,
            CodexCredentialStatus CredentialStatus,
            CodexUsageSnapshot UsageSnapshot,
            DateTime? ServiceLastCheckedUtc,
            CodexAuthoritativeUsageReadOutcome AuthoritativeReadOutcome,
            DateTime? ServiceLastSuccessfulRefreshUtc,
            CodexAppServerStartupState? AppServerStartupState,
            CodexAuthMetadataSnapshot AuthMetadata,
            CodexAppServerAuthoritativeUsageState AuthoritativeUsageState,
            CodexStateFileCleanupReport? CleanupReport)
        {
            this.Service = Service;
            this.CredentialStatus = CredentialStatus;
            this.UsageSnapshot = UsageSnapshot;
            this.ServiceLastCheckedUtc = ServiceLastCheckedUtc;
            this.AuthoritativeReadOutcome = AuthoritativeReadOutcome;
            this.ServiceLastSuccessfulRefreshUtc = ServiceLastSuccessfulRefreshUtc;
            this.AppServerStartupState = AppServerStartupState;
            this.AuthMetadata = AuthMetadata;
            this.AuthoritativeUsageState = AuthoritativeUsageState;
            this.CleanupReport = CleanupReport;
        }

        public CodexUsageService Service { get; init; }

        public CodexCredentialStatus CredentialStatus { get; init; }

        public CodexUsageSnapshot UsageSnapshot { get; init; }

        public DateTime? ServiceLastCheckedUtc { get; init; }

        public CodexAuthoritativeUsageReadOutcome AuthoritativeReadOutcome { get; init; }

        public DateTime? ServiceLastSuccessfulRefreshUtc { get; init; }

        public CodexAppServerStartupState? AppServerStartupState { get; init; }

        public CodexAuthMetadataSnapshot AuthMetadata { get; init; }

        public CodexAppServerAuthoritativeUsageState AuthoritativeUsageState { get; init; }

        public CodexStateFileCleanupReport? CleanupReport { get; init; }

        /// <summary>
        /// The out parameters follow constructor order, so tuple-style unpacking lines up with
        /// construction. Both timestamps here are DateTime?, so reordering only one side would
        /// still compile while silently swapping last-checked and last-successful-refresh times.
        /// </summary>
        public void Deconstruct(
            out CodexUsageService Service,
            out CodexCredentialStatus CredentialStatus,
            out CodexUsageSnapshot UsageSnapshot,
            out DateTime? ServiceLastCheckedUtc,
            out CodexAuthoritativeUsageReadOutcome AuthoritativeReadOutcome,
            out DateTime? ServiceLastSuccessfulRefreshUtc,
            out CodexAppServerStartupState? AppServerStartupState,
            out CodexAuthMetadataSnapshot AuthMetadata,
            out CodexAppServerAuthoritativeUsageState AuthoritativeUsageState,
            out CodexStateFileCleanupReport? CleanupReport)
        {
            Service = this.Service;
            CredentialStatus = this.CredentialStatus;
            UsageSnapshot = this.UsageSnapshot;
            ServiceLastCheckedUtc = this.ServiceLastCheckedUtc;
            AuthoritativeReadOutcome = this.AuthoritativeReadOutcome;
            ServiceLastSuccessfulRefreshUtc = this.ServiceLastSuccessfulRefreshUtc;
            AppServerStartupState = this.AppServerStartupState;
            AuthMetadata = this.AuthMetadata;
            AuthoritativeUsageState = this.AuthoritativeUsageState;
            CleanupReport = this.CleanupReport;
        }
    }

    /// <summary>
    /// Narrower than the status read: it drops the service, startup state, auth metadata,
    /// authoritative state and cleanup report, and keeps resolved timestamps plus a presentation
    /// value.
    /// </summary>
    private readonly record struct CodexSettingsPresentationRead : IEquatable<CodexSettingsPresentationRead>
    {
        public CodexSettingsPresentationRead(
            CodexCredentialStatus CredentialStatus,
            CodexUsageSnapshot UsageSnapshot,
            DateTime? ResolvedLastCheckedUtc,
            DateTime? ResolvedLastSuccessfulUpdateUtc,
            CodexRefreshPresentation Presentation)
        {
            this.CredentialStatus = CredentialStatus;
            this.UsageSnapshot = UsageSnapshot;
            this.ResolvedLastCheckedUtc = ResolvedLastCheckedUtc;
            this.ResolvedLastSuccessfulUpdateUtc = ResolvedLastSuccessfulUpdateUtc;
            this.Presentation = Presentation;
        }

        public CodexCredentialStatus CredentialStatus { get; init; }

        public CodexUsageSnapshot UsageSnapshot { get; init; }

        public DateTime? ResolvedLastCheckedUtc { get; init; }

        public DateTime? ResolvedLastSuccessfulUpdateUtc { get; init; }

        public CodexRefreshPresentation Presentation { get; init; }

        /// <summary>
        /// Same order as the constructor. The two DateTime? outputs are adjacent and share a type,
        /// so swapping them would compile and go unnoticed.
        /// </summary>
        public void Deconstruct(
            out CodexCredentialStatus CredentialStatus,
            out CodexUsageSnapshot UsageSnapshot,
            out DateTime? ResolvedLastCheckedUtc,
            out DateTime? ResolvedLastSuccessfulUpdateUtc,
            out CodexRefreshPresentation Presentation)
        {
            CredentialStatus = this.CredentialStatus;
            UsageSnapshot = this.UsageSnapshot;
            ResolvedLastCheckedUtc = this.ResolvedLastCheckedUtc;
            ResolvedLastSuccessfulUpdateUtc = this.ResolvedLastSuccessfulUpdateUtc;
            Presentation = this.Presentation;
        }
    }
}
