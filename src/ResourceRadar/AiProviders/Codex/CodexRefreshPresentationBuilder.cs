/*
 * Turns a Codex credential status, usage snapshot and service flag into the view state for the
 * Codex provider: a shared AiRefreshStatusResult, a header presentation, button and panel
 * visibility, and a credential health kind. Build first asks CodexSettingsStatusFormatter for a
 * status presentation, and its presentation state then drives the connected flag, the health
 * projection and the header tone. BuildSettingsStatusPresentation takes a presentation already
 * produced by Build and derives the settings header text, its tone and a detail line from it. The
 * detail line strips known status prefixes, treats blank values as null, and merges in a hint
 * unless one text already contains the other.
 */
using System;

namespace ResourceRadar.AiProviders.Codex;

internal static class CodexRefreshPresentationBuilder
{
    /// <summary>
    /// BuildSettingsHeaderText returns only these four header strings. BuildSettingsHeaderTone
    /// detects the connected case by an ordinal comparison with ConnectedHeaderText, so both must
    /// keep using this same constant.
    /// </summary>
    private const string ConnectedHeaderText = "Connected";
    private const string TokenFoundHeaderText = "Token Found";
    private const string TokenNotFoundHeaderText = "Token not Found";
    private const string DisconnectedHeaderText = "Disconnected";
    private const string SignInUsageStatusText = "Sign in to display 5h and 7d usage.";
    private const string ConnectUsageStatusText = "Connect to display 5h and 7d usage.";
    /// <summary>
    /// These prefixes count only when followed by " - " and further text; a status equal to a bare
    /// prefix yields no detail.
    /// </summary>
    private const string TokenFoundStatusPrefix = "Token found (Codex)";
    private const string CredentialFoundStatusPrefix = "Credential found (Codex)";

    public static CodexRefreshPresentation Build(
        CodexCredentialStatus credentialStatus,
        CodexUsageSnapshot usageSnapshot,
        bool serviceEnabled,
        DateTime? lastCheckedUtc,
        DateTime? lastSuccessfulUpdateUtc,
        CodexAuthoritativeUsageReadOutcome authoritativeReadOutcome = default,
        CodexSettingsDiagnosticContext diagnosticContext = default)
    {
        // The formatter runs first because the connected flag, the tone and the health projection
        // all read its PresentationState or Kind.
        var statusPresentation = CodexSettingsStatusFormatter.Format(
            credentialStatus,
            usageSnapshot,
            authoritativeReadOutcome,
            diagnosticContext);
        var hasCredential = CodexConnectionState.HasCredential(credentialStatus);
        var canUseDetectedCredential = CodexConnectionState.CanUseDetectedCredential(credentialStatus);
        // Connected needs both the enabled service and a formatter state of Connected, so a valid
        // token with the service disabled is not connected.
        var isConnected = serviceEnabled &&
                          statusPresentation.PresentationState == CodexSettingsPresentationStateKind.Connected;
        var headerPresentation = BuildHeaderPresentation(credentialStatus, isConnected);
        // The configured panel shows whenever the service is enabled and a credential exists, even
        // when the connection is not established.
        var showConfiguredPanel = serviceEnabled && hasCredential;

        // The phase is always Idle because this builder describes a resting state, not an
        // in-flight refresh.
        var result = new AiRefreshStatusResult(
            MapCredentialState(credentialStatus.Kind),
            MapUsageState(usageSnapshot),
            AiRefreshOperationPhase.Idle,
            lastCheckedUtc,
            lastSuccessfulUpdateUtc,
            ResolveRecommendedAction(credentialStatus, usageSnapshot, serviceEnabled, canUseDetectedCredential),
            MapTone(statusPresentation.Kind),
            isConnected);
        // Health also depends on the presentation state, so a valid token whose state is
        // AccountMismatch becomes NeedsAccountAlignment rather than Healthy.
        var credentialHealth = ProjectToCredentialHealth(
            credentialStatus.Kind,
            credentialStatus.HasRefreshToken,
            statusPresentation.PresentationState,
            credentialStatus.IsRefreshTokenRejected);

        // The two buttons never show together, and the auto button wins. For example, a disabled
        // service with a usable detected credential yields EnableAutomaticRefresh, which hides
        // sign-in even when health is NeedsRefresh.
        var showUseAutoButton = result.RecommendedAction == AiRefreshRecommendedAction.EnableAutomaticRefresh;
        var showSignInButton = !showUseAutoButton && credentialHealth is
            CredentialHealthKind.NeedsSignIn or
            CredentialHealthKind.NeedsRefresh or
            CredentialHealthKind.NeedsAccountAlignment;

        return new CodexRefreshPresentation(
            result,
            headerPresentation,
            statusPresentation,
            showUseAutoButton,
            showSignInButton,
            showConfiguredPanel,
            statusPresentation.DiagnosticDetail)
        {
            CredentialHealth = credentialHealth
        };
    }

    public static CodexSettingsHeaderDetailPresentation BuildSettingsStatusPresentation(
        CodexRefreshPresentation presentation)
    {
        // The header text is built first because its tone depends on whether that text equals the
        // connected header.
        var headerText = BuildSettingsHeaderText(presentation);
        return new CodexSettingsHeaderDetailPresentation(
            headerText,
            BuildSettingsHeaderTone(headerText, presentation.Result.Tone),
            BuildSettingsDetailStatusText(presentation));
    }

    /// <summary>
    /// Projects a <see cref="CodexCredentialStatusKind"/> and associated context into a high-level <see cref="CredentialHealthKind"/>.
    /// </summary>
    public static CredentialHealthKind ProjectToCredentialHealth(
        CodexCredentialStatusKind kind,
        bool hasRefreshToken = false,
        CodexSettingsPresentationStateKind presentationState = CodexSettingsPresentationStateKind.Unknown,
        bool isRefreshTokenRejected = false)
    {
        switch (kind)
        {
            case CodexCredentialStatusKind.OAuthTokenUnknownExpiry:
            case CodexCredentialStatusKind.OAuthTokenValid:
                // For usable tokens, health comes from the formatter state. Mismatch states need
                // alignment, Connected is healthy, and anything else is Unknown, including the
                // default Unknown state when no state is passed.
                return presentationState switch
                {
                    CodexSettingsPresentationStateKind.AccountMismatch or
                    CodexSettingsPresentationStateKind.AuthDetectedButRuntimeAccountMissing =>
                        CredentialHealthKind.NeedsAccountAlignment,
                    CodexSettingsPresentationStateKind.Connected =>
                        CredentialHealthKind.Healthy,
                    _ => CredentialHealthKind.Unknown
                };

            case CodexCredentialStatusKind.OAuthTokenExpired:
                // An expired token can recover through its refresh token; without one, only a new
                // sign-in helps.
                return hasRefreshToken
                    ? CredentialHealthKind.NeedsRefresh
                    : CredentialHealthKind.NeedsSignIn;

            case CodexCredentialStatusKind.OAuthTokenRejected:
                // A rejected token counts as refreshable only when CodexConnectionState accepts
                // the saved refresh token, given whether one exists and whether it was itself
                // rejected.
                return CodexConnectionState.CanUseSavedRefreshToken(hasRefreshToken, isRefreshTokenRejected)
                    ? CredentialHealthKind.NeedsRefresh
                    : CredentialHealthKind.NeedsSignIn;

            // Every missing, unreadable or unsupported credential needs a sign-in, whatever the
            // refresh-token flags say.
            case CodexCredentialStatusKind.AuthFileMissing:
            case CodexCredentialStatusKind.AuthFileInvalid:
            case CodexCredentialStatusKind.NotConnected:
            case CodexCredentialStatusKind.UnsupportedApiKeyMode:
            case CodexCredentialStatusKind.AuthFileCorrupt:
            case CodexCredentialStatusKind.AuthFilePermissionDenied:
                return CredentialHealthKind.NeedsSignIn;

            // Any other kind falls here, including CodexCredentialStatusKind.AccountMismatch,
            // which ResolveRecommendedAction handles but this switch does not list.
            default:
                return CredentialHealthKind.Unknown;
        }
    }

    private static CodexAuthStatusPresentation BuildHeaderPresentation(
        CodexCredentialStatus credentialStatus,
        bool isConnected)
    {

        var presentation = CodexAuthStatusFormatter.Format(credentialStatus);
        // Only OAuthTokenValid is downgraded here, not OAuthTokenUnknownExpiry. The
        // with-expression keeps the formatter's other fields and replaces only the kind and the
        // text.
        if (credentialStatus.Kind == CodexCredentialStatusKind.OAuthTokenValid && !isConnected)
        {
            presentation = presentation with { Kind = CodexSettingsStatusKind.Warning, StatusText = "Token found" };
        }

        return presentation;
    }

    private static string BuildSettingsHeaderText(CodexRefreshPresentation presentation)
    {
        var result = presentation.Result;
        if (result.IsConnected)
        {
            var statusPresentation = presentation.StatusPresentation;
            if (statusPresentation.PresentationState == CodexSettingsPresentationStateKind.Connected)
            {
                return ConnectedHeaderText;
            }
        }

        var state = presentation.StatusPresentation.PresentationState;

        // File-level problems are checked before the credential-state fallback, so a missing or
        // corrupt auth file always reads "Token not Found".
        if (state is CodexSettingsPresentationStateKind.AuthFileMissing
            or CodexSettingsPresentationStateKind.AuthFileInvalid
            or CodexSettingsPresentationStateKind.AuthFileCorrupt
            or CodexSettingsPresentationStateKind.AuthFilePermissionDenied)
        {
            return TokenNotFoundHeaderText;
        }

        if (state is CodexSettingsPresentationStateKind.NotConnected or
            CodexSettingsPresentationStateKind.ServiceDisabled or
            CodexSettingsPresentationStateKind.UnsupportedMode)
        {
            return DisconnectedHeaderText;
        }

        // The fallback is reached only for states not matched above. Available maps to "Token
        // Found", Missing or Invalid to "Token not Found", and Expired, Rejected or Unknown to
        // "Disconnected". For example, an expired token whose state is TokenExpired reads
        // "Disconnected".
        result = presentation.Result;
        return result.CredentialState switch
        {
            AiRefreshCredentialState.Available => TokenFoundHeaderText,
            AiRefreshCredentialState.Missing or AiRefreshCredentialState.Invalid => TokenNotFoundHeaderText,
            _ => DisconnectedHeaderText
        };
    }

    private static AiRefreshTone BuildSettingsHeaderTone(
        string headerText,
        AiRefreshTone fallbackTone)
    {
        if (string.Equals(headerText, ConnectedHeaderText, StringComparison.Ordinal))
        {
            return AiRefreshTone.Active;
        }

        // Any header other than Connected is shown at least as a warning. Only an Error tone is
        // kept, and Neutral or Active become Warning.
        return fallbackTone == AiRefreshTone.Error
            ? AiRefreshTone.Error
            : AiRefreshTone.Warning;
    }

    private static string BuildSettingsDetailStatusText(CodexRefreshPresentation presentation)
    {
        // The checks run in order: the enable-refresh prompt first, then the missing-file prompt,
        // and only then the text derived from the formatter.
        if (presentation.Result.RecommendedAction == AiRefreshRecommendedAction.EnableAutomaticRefresh)
        {
            return ConnectUsageStatusText;
        }

        if (presentation.StatusPresentation.PresentationState == CodexSettingsPresentationStateKind.AuthFileMissing)
        {
            return SignInUsageStatusText;
        }

        // The detail comes from the status text after a known prefix. If no prefix matches, it
        // falls back to the trimmed DetailText.
        var detailText = BuildDetailStatusFromStatusText(presentation.StatusPresentation.StatusText);
        detailText ??= NormalizeSummaryValue(presentation.StatusPresentation.DetailText);

        var hintText = BuildSettingsDetailHintText(presentation.StatusPresentation);
        return CombineDistinctDetailLines(detailText, hintText);
    }

    private static string BuildSettingsDetailHintText(CodexSettingsStatusPresentation presentation)
    {
        var hintText = NormalizeSummaryValue(presentation.HintText);
        if (hintText == null)
        {
            return null;
        }

        if (ShouldKeepHintOutOfSettingsStatusDetail(presentation.PresentationState))
        {
            return null;
        }

        return hintText;
    }

    private static bool ShouldKeepHintOutOfSettingsStatusDetail(CodexSettingsPresentationStateKind presentationState)
    {
        // In these states the hint is left out of the settings detail, so it appears only in the
        // formatter's own presentation.
        return presentationState is
            CodexSettingsPresentationStateKind.TokenExpired or
            CodexSettingsPresentationStateKind.AccountMismatch or
            CodexSettingsPresentationStateKind.AuthDetectedButRuntimeAccountMissing or
            CodexSettingsPresentationStateKind.TokenRejected or
            CodexSettingsPresentationStateKind.RefreshTokenRejected;
    }

    private static string BuildDetailStatusFromStatusText(string statusText)
    {
        var normalizedStatusText = NormalizeSummaryValue(statusText);
        if (normalizedStatusText == null)
        {
            return null;
        }

        // The prefixes are tried in order, and the first one that yields a non-null remainder
        // wins.
        foreach (var prefix in new[] { TokenFoundStatusPrefix, CredentialFoundStatusPrefix })
        {
            var detailStatusText = StripSettingsStatusPrefix(normalizedStatusText, prefix);
            if (detailStatusText != null)
            {
                return detailStatusText;
            }
        }

        return null;
    }

    /// <summary>
    /// The input is already trimmed. For example, "Token found (Codex) - Plus" yields "Plus", while
    /// "Token found (Codex)" or "Token found (Codex) -" yields null because neither carries the
    /// full " - " separator plus text.
    /// </summary>
    private static string StripSettingsStatusPrefix(string statusText, string prefix)
    {
        if (string.Equals(statusText, prefix, StringComparison.Ordinal))
        {
            return null;
        }

        var expectedPrefix = prefix + " - ";
        if (!statusText.StartsWith(expectedPrefix, StringComparison.Ordinal))
        {
            return null;
        }

        // The range slice takes everything after the separator, and the remainder is normalized so
        // a blank tail becomes null.
        var remainder = statusText[expectedPrefix.Length..];
        return NormalizeSummaryValue(remainder);
    }

    private static string CombineDistinctDetailLines(string detailText, string hintText)
    {
        if (detailText == null)
        {
            return hintText;
        }

        if (hintText == null)
        {
            return detailText;
        }

        // Ordinal containment either way keeps just the longer text. For example, a detail of
        // "Usage unavailable. Retry later." and a hint of "Retry later." give the detail alone.
        // Texts that do not overlap are joined on two lines.
        if (detailText.Contains(hintText, StringComparison.Ordinal) ||
            hintText.Contains(detailText, StringComparison.Ordinal))
        {
            return detailText.Length >= hintText.Length ? detailText : hintText;
        }

        return detailText + Environment.NewLine + hintText;
    }

    /// <summary>
    /// Null, empty and whitespace-only values all become null, so callers test only for null; any
    /// other value is trimmed.
    /// </summary>
    private static string NormalizeSummaryValue(string value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? null
            : value.Trim();
    }

    /// <summary>
    /// UnsupportedApiKeyMode and NotConnected count as Missing, while corrupt or permission-denied
    /// files count as Invalid. This split decides the header fallback in BuildSettingsHeaderText.
    /// </summary>
    private static AiRefreshCredentialState MapCredentialState(CodexCredentialStatusKind kind)
    {
        return kind switch
        {
            CodexCredentialStatusKind.AuthFileMissing => AiRefreshCredentialState.Missing,
            CodexCredentialStatusKind.AuthFileInvalid => AiRefreshCredentialState.Invalid,
            CodexCredentialStatusKind.AuthFileCorrupt => AiRefreshCredentialState.Invalid,
            CodexCredentialStatusKind.AuthFilePermissionDenied => AiRefreshCredentialState.Invalid,
            CodexCredentialStatusKind.UnsupportedApiKeyMode => AiRefreshCredentialState.Missing,
            CodexCredentialStatusKind.NotConnected => AiRefreshCredentialState.Missing,
            CodexCredentialStatusKind.OAuthTokenUnknownExpiry or
                CodexCredentialStatusKind.OAuthTokenValid => AiRefreshCredentialState.Available,
            CodexCredentialStatusKind.OAuthTokenExpired => AiRefreshCredentialState.Expired,
            CodexCredentialStatusKind.OAuthTokenRejected => AiRefreshCredentialState.Rejected,
            _ => AiRefreshCredentialState.Unknown
        };
    }

    private static AiRefreshUsageState MapUsageState(CodexUsageSnapshot snapshot)
    {
        // Usage state depends only on HasUsageData, not on the credential.
        if (!snapshot.HasUsageData)
        {
            return AiRefreshUsageState.Unavailable;
        }

        return AiRefreshUsageState.Available;
    }

    private static AiRefreshRecommendedAction ResolveRecommendedAction(
        CodexCredentialStatus credentialStatus,
        CodexUsageSnapshot usageSnapshot,
        bool serviceEnabled,
        bool canUseDetectedCredential)
    {
        // Order matters here. A disabled service with a usable detected credential prompts
        // enabling refresh before any sign-in check.
        if (!serviceEnabled &&
            canUseDetectedCredential)
        {
            return AiRefreshRecommendedAction.EnableAutomaticRefresh;
        }

        // A rejected token with a usable saved refresh token gets Retry. This test must stay above
        // the sign-in list, which also contains OAuthTokenRejected.
        if (credentialStatus.Kind == CodexCredentialStatusKind.OAuthTokenRejected &&
            CodexConnectionState.CanUseSavedRefreshToken(credentialStatus))
        {
            return AiRefreshRecommendedAction.Retry;
        }

        if (credentialStatus.Kind is
            CodexCredentialStatusKind.AuthFileMissing or
            CodexCredentialStatusKind.AuthFileInvalid or
            CodexCredentialStatusKind.NotConnected or
            CodexCredentialStatusKind.OAuthTokenExpired or
            CodexCredentialStatusKind.OAuthTokenRejected or
            CodexCredentialStatusKind.AuthFileCorrupt or
            CodexCredentialStatusKind.AuthFilePermissionDenied or
            CodexCredentialStatusKind.AccountMismatch)
        {
            return AiRefreshRecommendedAction.SignIn;
        }

        // The service is enabled and the credential is usable, but no usage has arrived yet, so
        // the local client is suggested.
        if (serviceEnabled &&
            canUseDetectedCredential &&
            !usageSnapshot.HasUsageData)
        {
            return AiRefreshRecommendedAction.OpenLocalClient;
        }

        return AiRefreshRecommendedAction.None;
    }

    private static AiRefreshTone MapTone(CodexSettingsStatusKind kind)
    {
        // Only Warning and Active carry over; every other formatter kind becomes Neutral.
        return kind switch
        {
            CodexSettingsStatusKind.Warning => AiRefreshTone.Warning,
            CodexSettingsStatusKind.Active => AiRefreshTone.Active,
            _ => AiRefreshTone.Neutral
        };
    }
}
