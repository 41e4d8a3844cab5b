/*
 * Holds the settings window's shared constants (indented JSON export options, cooldown and timeout
 * spans, summary labels, status colors) and the value records that identify a Claude auth status
 * read. A cache identity captures the credential source, file path, file write time and account
 * fields, and projects into either a read identity or a provider cache key. A read request bundles
 * both forms with an optional operation version.
 */
using System;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using ResourceRadar.AiProviders.Claude;
using ResourceRadar.Security;

namespace ResourceRadar
{
    public partial class SettingsWindow : Window
    {
        private static readonly JsonSerializerOptions ExportJsonOptions = new()
        {
            WriteIndented = true
        };
        private static readonly TimeSpan ExplicitSettingsRefreshCooldown = TimeSpan.FromMinutes(4);
        private static readonly TimeSpan DiagnosticsSendCooldown = TimeSpan.FromMinutes(10);
        private static readonly TimeSpan ClaudeAuthStatusReadCooldown = TimeSpan.FromMinutes(2);
        private static readonly TimeSpan DefaultDiagnosticsHardwareTemperatureSupportProbeTimeout = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan TemperatureSensorModalSampleInterval = TimeSpan.FromSeconds(1);
        /// <summary>
        /// Defined as the explicit refresh cooldown itself, so changing that four-minute span also
        /// changes how old a reusable snapshot may be.
        /// </summary>
        private static readonly TimeSpan CodexReconnectReusableSnapshotMaxAge = ExplicitSettingsRefreshCooldown;
        private static readonly string[] SettingsSummaryBoldLabels = new[]
        {
            "Status:",
            "Account:",
            "Data Source:",
            "Account Data Check:",
            "Last Quota Read:",
            "Warning:"
        };
        private static readonly Color SettingsStatusSuccessColor = Color.FromRgb(0, 180, 0);
        private static readonly Color SettingsStatusErrorColor = Color.FromRgb(255, 92, 92);
        private readonly record struct ClaudeAuthStatusCacheIdentity(
            CredentialSource Source,
            string? ActiveCredentialFilePath,
            DateTime CredentialFileLastWriteUtc,
            string? OrganizationUuid,
            string? SubscriptionType,
            string? RateLimitTier,
            string? AccountEmail)
        {
            public ClaudeAuthStatusReadIdentity ToReadIdentity()
            {
                // Whitespace-only or null email counts as absent. With an email, the fallback is
                // null, so rewriting the credential file for the same account leaves the read
                // identity equal. Without one, the file's write time is kept so the identity can
                // still change.
                bool hasEmail = !string.IsNullOrWhiteSpace(AccountEmail);
                return new ClaudeAuthStatusReadIdentity(
                    Source,
                    ActiveCredentialFilePath,
                    OrganizationUuid,
                    SubscriptionType,
                    RateLimitTier,
                    AccountEmail,
                    CredentialFileLastWriteUtcFallback: hasEmail ? null : CredentialFileLastWriteUtc);
            }

            /// <summary>
            /// Unlike the read identity, the provider key always includes the write time, so any
            /// file rewrite produces a new key.
            /// </summary>
            public ClaudeAuthStatusCacheKey ToProviderCacheKey()
            {
                return new ClaudeAuthStatusCacheKey(
                    Source,
                    ActiveCredentialFilePath,
                    CredentialFileLastWriteUtc,
                    OrganizationUuid,
                    SubscriptionType,
                    RateLimitTier,
                    AccountEmail);
            }
        }
        /// <summary>
        /// As a record struct it compares by value, so two reads match only when every field,
        /// including the nullable fallback, is equal.
        /// </summary>
        private readonly record struct ClaudeAuthStatusReadIdentity(
            CredentialSource Source,
            string? ActiveCredentialFilePath,
            string? OrganizationUuid,
            string? SubscriptionType,
            string? RateLimitTier,
            string? AccountEmail,
            DateTime? CredentialFileLastWriteUtcFallback);
        private readonly record struct ClaudeProviderEvidenceScope(
            string? ActiveCredentialFilePath,
            DateTime? CredentialFileLastWriteUtc,
            CredentialSource CredentialSource,
            ClaudeProviderFailureEvidenceSource ProviderEvidenceSource,
            string? OrganizationUuid,
            string? SubscriptionType,
            string? RateLimitTier);
        private readonly record struct ClaudeAuthStatusReadRequest(
            long? OperationVersion,
            ClaudeAuthStatusCacheIdentity CacheIdentity,
            ClaudeAuthStatusReadIdentity ReadIdentity);
    }
}
