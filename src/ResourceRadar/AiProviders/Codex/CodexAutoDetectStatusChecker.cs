/*
 * Turns the locally inspected Codex credential state and a usage snapshot into a tone, a status
 * line and a flag for showing a use-auto button. CheckAsync inspects the credential status once
 * and formats it with CodexSettingsStatusFormatter. It then branches on the status kind: valid and
 * unknown-expiry OAuth tokens are judged again against the auth metadata, and every other kind
 * keeps the formatter's text with a mapped tone. Auth metadata is read at most once per call, by
 * CheckAsync or else by the helper that needs it. All work runs synchronously, so the returned
 * task is already complete.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ResourceRadar.AiProviders.Codex;

internal sealed class CodexAutoDetectStatusChecker
{
    /// <summary>
    /// Source of both InspectStatus and InspectAuthMetadata; the constructor rejects null, so no
    /// method checks it again.
    /// </summary>
    private readonly CodexCredentialProvider _credentialProvider;

    public CodexAutoDetectStatusChecker(CodexCredentialProvider credentialProvider)
    {
        _credentialProvider = credentialProvider
            ?? throw new ArgumentNullException(nameof(credentialProvider));
    }

    /// <summary>
    /// Cancellation is checked only on entry; once inspection starts the call runs to the end.
    /// </summary>
    public Task<CodexAutoDetectStatusResult> CheckAsync(
        CodexUsageSnapshot usageSnapshot,
        bool serviceEnabled,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        CodexCredentialStatus status = _credentialProvider.InspectStatus();
        CodexSettingsStatusPresentation presentation = CodexSettingsStatusFormatter.Format(
            status,
            usageSnapshot);

        CodexAuthMetadataSnapshot? metadata = null;
        bool showUseAutoButton = false;
        // When the service is already enabled, metadata stays null and the button flag stays
        // false, but a valid or unknown-expiry token still gets its metadata read inside the
        // helper.
        if (!serviceEnabled && CodexConnectionState.CanUseDetectedCredential(status))
        {
            metadata = _credentialProvider.InspectAuthMetadata();
            showUseAutoButton = CodexConnectionState.CanAutoConnectFromLocalCredential(
                status,
                metadata.Value);
        }

        // Only the two token kinds that CanUseDetectedCredential accepts get their own handling;
        // rejected, expired and credential-less kinds show the formatter's text and never show the
        // button.
        CodexAutoDetectStatusResult result = status.Kind switch
        {
            CodexCredentialStatusKind.OAuthTokenValid =>
                CheckChatGptReady(presentation, usageSnapshot, showUseAutoButton, metadata),
            CodexCredentialStatusKind.OAuthTokenUnknownExpiry =>
                CheckChatGptDetected(presentation, usageSnapshot, showUseAutoButton, metadata),
            _ => new CodexAutoDetectStatusResult(
                MapTone(presentation.Kind),
                presentation.StatusText,
                false)
        };

        return Task.FromResult(result);
    }

    /// <summary>
    /// Complete ChatGPT identity metadata gives an Active result and passes the button flag
    /// through; anything less gives a Warning that names what is missing and forces the button off.
    /// </summary>
    private CodexAutoDetectStatusResult CheckChatGptReady(
        CodexSettingsStatusPresentation presentation,
        CodexUsageSnapshot usageSnapshot,
        bool showUseAutoButton,
        CodexAuthMetadataSnapshot? metadata)
    {
        CodexAuthMetadataSnapshot metadataSnapshot = metadata ?? _credentialProvider.InspectAuthMetadata();
        if (CodexConnectionState.HasStrictLocalChatGptOAuthIdentityMetadata(metadataSnapshot))
        {
            return new CodexAutoDetectStatusResult(
                CodexAutoDetectStatusTone.Active,
                BuildChatGptReadyStatusText(presentation, usageSnapshot, metadataSnapshot),
                showUseAutoButton);
        }

        return new CodexAutoDetectStatusResult(
            CodexAutoDetectStatusTone.Warning,
            BuildChatGptWarningStatusText(metadataSnapshot),
            false);
    }

    /// <summary>
    /// Even with complete metadata the tone is Warning, because the token's expiry is unknown; only
    /// the text and the button flag differ from the incomplete case.
    /// </summary>
    private CodexAutoDetectStatusResult CheckChatGptDetected(
        CodexSettingsStatusPresentation presentation,
        CodexUsageSnapshot usageSnapshot,
        bool showUseAutoButton,
        CodexAuthMetadataSnapshot? metadata)
    {
        CodexAuthMetadataSnapshot metadataSnapshot = metadata ?? _credentialProvider.InspectAuthMetadata();
        if (CodexConnectionState.HasStrictLocalChatGptOAuthIdentityMetadata(metadataSnapshot))
        {
            return new CodexAutoDetectStatusResult(
                CodexAutoDetectStatusTone.Warning,
                ShouldPreservePresentationStatus(presentation, usageSnapshot)
                    ? presentation.StatusText
                    : "Credential found (Codex) - Token expiry unknown",
                showUseAutoButton);
        }

        return new CodexAutoDetectStatusResult(
            CodexAutoDetectStatusTone.Warning,
            BuildChatGptWarningStatusText(metadataSnapshot),
            false);
    }

    /// <summary>
    /// Formatter text is kept when it already carries usage or hint details. Otherwise the last
    /// refresh time, if known, is converted to local time and written as a three-letter day name
    /// plus 24-hour hours:minutes, using invariant culture so the day name does not follow the
    /// user's locale.
    /// </summary>
    private static string BuildChatGptReadyStatusText(
        CodexSettingsStatusPresentation presentation,
        CodexUsageSnapshot usageSnapshot,
        CodexAuthMetadataSnapshot metadata)
    {
        if (ShouldPreservePresentationStatus(presentation, usageSnapshot))
        {
            return presentation.StatusText;
        }

        return metadata.LastRefreshUtc is DateTime lastRefreshUtc
            ? "Token found (Codex) - Refreshed " + lastRefreshUtc.ToLocalTime()
                .ToString("ddd HH:mm", CultureInfo.InvariantCulture)
            : "Token found (Codex)";
    }

    /// <summary>
    /// A non-blank DetailMessage means the metadata could not be parsed, so it takes priority over
    /// the field checks. Otherwise missing parts are listed in a fixed order; for example, a
    /// missing refresh token and account ID give "ChatGPT sign-in incomplete - missing refresh
    /// token and account ID". When all three flags are set, the strict check failed for another
    /// reason (auth mode or a blank AccountId), and the generic message is used.
    /// </summary>
    private static string BuildChatGptWarningStatusText(CodexAuthMetadataSnapshot metadata)
    {
        if (!string.IsNullOrWhiteSpace(metadata.DetailMessage))
        {
            return "ChatGPT sign-in metadata could not be read.";
        }

        var missingParts = new List<string>();
        if (!metadata.HasChatGptAccessToken)
        {
            missingParts.Add("access token");
        }

        if (!metadata.HasChatGptRefreshToken)
        {
            missingParts.Add("refresh token");
        }

        if (!metadata.AccountIdPresent)
        {
            missingParts.Add("account ID");
        }

        return missingParts.Count == 0
            ? "ChatGPT sign-in metadata incomplete."
            : "ChatGPT sign-in incomplete - missing " + JoinWithCommas(missingParts);
    }

    /// <summary>
    /// Expects at least one item; the caller takes this path only when Count is non-zero. Three
    /// items give "access token, refresh token, and account ID", with a serial comma.
    /// </summary>
    private static string JoinWithCommas(IReadOnlyList<string> items)
    {
        if (items.Count == 1)
        {
            return items[0];
        }

        if (items.Count == 2)
        {
            return items[0] + " and " + items[1];
        }

        return string.Join(", ", items.Take(items.Count - 1)) + ", and " + items[items.Count - 1];
    }

    /// <summary>
    /// Any formatter kind other than Warning or Active, including ones added later, shows as
    /// Neutral.
    /// </summary>
    private static CodexAutoDetectStatusTone MapTone(CodexSettingsStatusKind kind)
    {
        return kind switch
        {
            CodexSettingsStatusKind.Warning => CodexAutoDetectStatusTone.Warning,
            CodexSettingsStatusKind.Active => CodexAutoDetectStatusTone.Active,
            _ => CodexAutoDetectStatusTone.Neutral
        };
    }

    /// <summary>
    /// Keeps the formatter's text when usage data exists, a hint is present, or the text already
    /// mentions usage (case-sensitive "Usage " with its trailing space), so the token-found text
    /// never hides usage information.
    /// </summary>
    private static bool ShouldPreservePresentationStatus(
        CodexSettingsStatusPresentation presentation,
        CodexUsageSnapshot usageSnapshot)
    {
        return usageSnapshot.HasUsageData ||
               !string.IsNullOrWhiteSpace(presentation.HintText) ||
               presentation.StatusText.Contains("Usage ", StringComparison.Ordinal);
    }
}
