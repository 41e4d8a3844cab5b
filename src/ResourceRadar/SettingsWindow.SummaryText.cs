/*
 * Renders the provider summary, timestamp, hint and status text in the settings window, and tracks
 * whether remembered Claude provider-failure evidence still matches the current credential.
 * Multi-line strings are split into lines and each line becomes inline runs, with a known leading
 * label set in semi-bold. Claude and Codex updates that carry an operation version first pass
 * CanApplyClaudeOperation or CanApplyCodexOperation and return without touching the UI when
 * rejected. ApplyClaudeRefreshPresentationCore drives most of the Claude panel in a fixed order,
 * ending with the diagnostic rebuild after the shared fields it reads have been updated. Provider
 * evidence is stored together with a scope built from the credential file and account fields, and
 * later reads return it only while a freshly built scope still matches.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using Forms = System.Windows.Forms;
using ResourceRadar.AiProviders;
using ResourceRadar.AiProviders.Claude;
using ResourceRadar.AiProviders.Codex;
using ResourceRadar.Security;

namespace ResourceRadar;
public partial class SettingsWindow : Window
{
    /// <summary>
    /// Builds a comparison key from the token hash plus the organization, subscription type and
    /// rate-limit tier, joined by "|". Each account part is trimmed and lower-cased, and a null or
    /// blank part becomes empty. For example, an organization of " ABC " with no tier contributes
    /// "abc" and "" to the key.
    /// </summary>
    private static string BuildClaudeSuccessfulUpdateCredentialKey(string? token, ClaudeCredentialStatus credentialStatus)
    {
        return string.Join(
            "|",
            ClaudeAccountIdentityClient.ComputeTokenHash(token),
            NormalizeClaudeSuccessfulUpdateKeyPart(credentialStatus.OrganizationUuid),
            NormalizeClaudeSuccessfulUpdateKeyPart(credentialStatus.SubscriptionType),
            NormalizeClaudeSuccessfulUpdateKeyPart(credentialStatus.RateLimitTier));
    }

    private static string NormalizeClaudeSuccessfulUpdateKeyPart(string? value)
    {
        // A null value and a whitespace-only value both map to the empty string, so they produce
        // the same key part.
        return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim().ToLowerInvariant();
    }

    private void UpdateClaudeTimestampTextCore(DateTime? lastCheckedUtc, DateTime? lastSuccessfulUpdateUtc = null, long? operationVersion = null)
    {
        // The version check runs before the null check on the text block, so a rejected version
        // leaves the text untouched even when the control exists.
        if (!CanApplyClaudeOperation(operationVersion))
        {
            return;
        }

        if (ClaudeAiTimestampText is null)
        {
            return;
        }

        // Precedence for the checked time is the explicit argument, then the service's value, then
        // the cached field. The Codex version checks its cached field before its service.
        var checkedUtc = lastCheckedUtc ?? _claudeService?.GetLastCheckedUtc() ?? _lastClaudeCheckUtc;
        // Unlike Codex, an explicit successful-update time replaces the stored one rather than
        // being compared with it.
        var successfulUpdateUtc = lastSuccessfulUpdateUtc ?? GetClaudeLastSuccessfulUpdateUtc();
        SetSettingsSummaryRowsText(ClaudeAiTimestampText, BuildRefreshTimestampText(checkedUtc, successfulUpdateUtc));
        ClaudeAiTimestampText.Visibility = Visibility.Visible;
    }

    private void UpdateCodexTimestampText(DateTime? lastCheckedUtc = null, DateTime? lastSuccessfulUpdateUtc = null)
    {
        UpdateCodexTimestampTextCore(lastCheckedUtc, lastSuccessfulUpdateUtc, operationVersion: null);
    }

    private void UpdateCodexTimestampTextCore(DateTime? lastCheckedUtc, DateTime? lastSuccessfulUpdateUtc = null, long? operationVersion = null)
    {
        if (!CanApplyCodexOperation(operationVersion))
        {
            return;
        }

        if (CodexStatusTimestampText is null)
        {
            return;
        }

        // Precedence for the checked time is the argument, then the cached field, then the
        // service. This order is reversed from the Claude path.
        var checkedUtc = lastCheckedUtc ?? _lastCodexCheckUtc ?? _codexService?.GetLastCheckedUtc();
        // Takes the later of the supplied time and the remembered field, so an older argument
        // never moves the shown successful-update time backwards.
        var successfulUpdateUtc = GetMostRecentUtc(
            lastSuccessfulUpdateUtc,
            _lastCodexSuccessfulUpdateUtc);
        SetSettingsSummaryRowsText(CodexStatusTimestampText, BuildCodexTimestampText(checkedUtc, successfulUpdateUtc));
        CodexStatusTimestampText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Writes into the same text block as the Codex timestamp, so whichever of the two methods runs
    /// last decides what is shown.
    /// </summary>
    private void UpdateCodexMetadataText(string? metadataText, long? operationVersion)
    {
        if (!CanApplyCodexOperation(operationVersion))
        {
            return;
        }

        if (CodexStatusTimestampText is null)
        {
            return;
        }

        SetSettingsSummaryRowsText(CodexStatusTimestampText, metadataText);
        // Empty or whitespace metadata collapses the row instead of leaving an empty visible line.
        CodexStatusTimestampText.Visibility = string.IsNullOrWhiteSpace(metadataText)
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    private static string BuildCodexTimestampText(DateTime? lastCheckedUtc, DateTime? lastSuccessfulUpdateUtc)
    {
        return CodexUsageFreshnessFormatter.BuildSettingsTimestampText(lastCheckedUtc, lastSuccessfulUpdateUtc);
    }

    private static string BuildRefreshTimestampText(DateTime? lastCheckedUtc, DateTime? lastSuccessfulUpdateUtc)
    {
        return ClaudeRefreshPresentationBuilder.BuildSettingsTimestampText(lastCheckedUtc, lastSuccessfulUpdateUtc);
    }

    private static void SetSettingsSummaryText(TextBlock textBlock, string text, Brush? labelBrush = null)
    {
        // Both the inlines and Text are reset so runs from a previous call do not stay next to the
        // new content.
        textBlock.Inlines.Clear();
        textBlock.Text = string.Empty;

        if (string.IsNullOrWhiteSpace(text))
        {
            textBlock.Text = string.Empty;
            return;
        }

        // CRLF is replaced before lone CR, so "a\r\nb" becomes one break rather than two, and all
        // three line-ending styles split the same way.
        var normalized = text.Replace("\r\n", "\n").Replace('\r', '\n');
        var lines = normalized.Split('\n');
        for (var index = 0; index < lines.Length; index++)
        {
            // A LineBreak goes only between lines, so "Plan: Pro\nUsage: 40%" yields run, break,
            // run with no trailing break.
            if (index > 0)
            {
                textBlock.Inlines.Add(new LineBreak());
            }

            AddSettingsSummaryLine(textBlock, lines[index], labelBrush);
        }
    }

    private static void AddSettingsSummaryLine(TextBlock textBlock, string line, Brush? labelBrush)
    {
        // The first label in SettingsSummaryBoldLabels that prefixes the line wins, compared
        // ordinally and case-sensitively, so the order of that collection matters when one label
        // is a prefix of another.
        var boldLabel = SettingsSummaryBoldLabels.FirstOrDefault(label =>
            line.StartsWith(label, StringComparison.Ordinal));
        if (boldLabel is null)
        {
            textBlock.Inlines.Add(new Run(line));
            return;
        }

        // The label is split off as its own semi-bold run and the remainder of the line follows as
        // a plain run. An explicit brush wins, and otherwise the SettingsTextBrush resource is
        // looked up.
        var labelRun = new Run(boldLabel) { FontWeight = FontWeights.SemiBold };
        var resolvedLabelBrush = labelBrush ?? textBlock.TryFindResource("SettingsTextBrush") as Brush;
        if (resolvedLabelBrush is not null)
        {
            labelRun.Foreground = resolvedLabelBrush;
        }

        textBlock.Inlines.Add(labelRun);
        textBlock.Inlines.Add(new Run(line[boldLabel.Length..]));
    }

    /// <summary>
    /// Unlike SetSettingsSummaryText, this variant fixes the line height with BlockLineHeight
    /// stacking and resolves the label brush once for all lines.
    /// </summary>
    private static void SetSettingsSummaryRowsText(TextBlock textBlock, string? text)
    {
        textBlock.Inlines.Clear();
        textBlock.Text = string.Empty;
        textBlock.LineHeight = SettingsProviderSummaryRowsLineHeight;
        textBlock.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;

        if (string.IsNullOrWhiteSpace(text))
        {
            // Line height and stacking are still applied when the text is empty, because they are
            // set before this return.
            return;
        }

        var normalized = text.Replace("\r\n", "\n").Replace('\r', '\n');
        var lines = normalized.Split('\n');
        var labelBrush = textBlock.TryFindResource("SettingsTextBrush") as Brush;

        for (var index = 0; index < lines.Length; index++)
        {
            if (index > 0)
            {
                textBlock.Inlines.Add(new LineBreak());
            }

            AddSettingsSummaryLine(textBlock, lines[index], labelBrush);
        }
    }

    /// <summary>
    /// A successful update exists only when the snapshot has usage data. In that case the time the
    /// rate limits were observed is preferred, and the general last-updated time is the fallback.
    /// </summary>
    private static DateTime? ResolveCodexSuccessfulUpdateUtc(CodexUsageSnapshot snapshot)
    {
        if (!snapshot.HasUsageData)
        {
            return null;
        }

        return snapshot.RateLimitsObservedAtUtc ?? snapshot.LastUpdatedAtUtc;
    }

    private static bool ShouldClearCodexSuccessfulUpdateTimestamp(CodexUsageSnapshot snapshot, CodexCredentialStatus credentialStatus)
    {
        // The && binds tighter than the ||. The timestamp is therefore cleared either when a read
        // boundary was hit with no usage data, or when the credential status is one of the listed
        // sign-in, scope, auth-file or rate-limit-request failure kinds.
        return snapshot.HasUsageReadBoundary && !snapshot.HasUsageData ||
            credentialStatus.Kind is
                CodexCredentialStatusKind.NotSignedIn or
                CodexCredentialStatusKind.TokenExpired or
                CodexCredentialStatusKind.MissingScope or
                CodexCredentialStatusKind.AuthFileInvalid or
                CodexCredentialStatusKind.RateLimitRequestRejected or
                CodexCredentialStatusKind.RateLimitRequestTimedOut or
                CodexCredentialStatusKind.RateLimitRequestUnreachable or
                CodexCredentialStatusKind.RateLimitRequestRejectedWithoutCredentialChange;
    }

    private static bool ShouldSurfaceCodexAuthoritativeReadOutcome(
        CodexUsageSnapshot snapshot,
        CodexCredentialStatus credentialStatus,
        CodexAuthoritativeUsageReadOutcome authoritativeReadOutcome)
    {
        // Surfaces the outcome only when no read boundary applies and the connection is ready. It
        // must then either lack usage data or report a failure. Data present with no failure
        // returns false.
        return !snapshot.HasUsageReadBoundary &&
            CodexConnectionState.IsReady(credentialStatus) &&
            (!snapshot.HasUsageData || authoritativeReadOutcome.HasFailure);
    }

    /// <summary>
    /// Null candidates are skipped. For example, (null, 10:00, 09:00) returns 10:00, and all-null
    /// or no arguments return null.
    /// </summary>
    private static DateTime? GetMostRecentUtc(params DateTime?[] candidates)
    {
        DateTime? latest = null;
        foreach (var candidate in candidates)
        {
            if (candidate is null)
            {
                continue;
            }

            if (latest is null || candidate.Value > latest.Value)
            {
                latest = candidate.Value;
            }
        }

        return latest;
    }

    private void UpdateClaudeCliHintVisibility()
    {
        var snapshot = _claudeCredentialProvider.CurrentClaudeCliDiscoverySnapshot;
        var cliAvailable = _claudeCredentialProvider.IsClaudeCliAvailable;
        if (!cliAvailable)
        {
            snapshot = _claudeCredentialProvider.CurrentClaudeCliDiscoverySnapshot;
        }

        ApplyClaudeCliHintState(snapshot, cliAvailable);
    }

    /// <summary>
    /// An explicit availability flag overrides the snapshot's own value. The sign-in button's
    /// enabled state follows the same flag.
    /// </summary>
    private void ApplyClaudeCliHintState(ClaudeCliDiscoverySnapshot snapshot, bool? cliAvailable = null)
    {
        bool available = cliAvailable ?? snapshot.IsClaudeCliAvailable;
        ClaudeSignInButton.IsEnabled = available;

        if (available)
        {
            ClaudeCliRequiredHint.Visibility = Visibility.Collapsed;

            return;
        }

        // While unavailable, the hint text tells a discovery still in progress apart from a CLI
        // that was not found.
        ClaudeCliRequiredHint.Text = IsClaudeCliDiscoveryChecking(snapshot)
            ? ClaudeCliCheckingHintText
            : ClaudeCliUnavailableHintText;
        ClaudeCliRequiredHint.Visibility = Visibility.Visible;
    }

    private void UpdateCodexCliHintVisibility()
    {
        // The executable is located again on every call, and the hint and the sign-in button both
        // follow the single IsFound result.
        var cliLocation = new CodexExecutableLocator().Locate();
        CodexCliRequiredHint.Visibility = cliLocation.IsFound ? Visibility.Collapsed : Visibility.Visible;
        CodexSignInButton.IsEnabled = cliLocation.IsFound;
    }

    private void ApplyClaudeRefreshPresentationCore(ClaudeRefreshPresentation presentation, long? operationVersion)
    {
        if (!CanApplyClaudeOperation(operationVersion))
        {
            return;
        }

        // Header, detail text and summary rows are applied first, each built from the same status
        // presentation.
        var statusPresentation = ClaudeRefreshPresentationBuilder.BuildSettingsStatusPresentation(presentation);
        ApplyClaudeProviderHeaderStatus(statusPresentation);
        UpdateClaudeStatusDetailText(statusPresentation.DetailStatusText);
        // The account type row is shown unless the Use Auto button is visible while auto-connect
        // is suppressed in settings.
        ApplyClaudeSummaryRowsCore(
            _lastClaudeCredentialStatus,
            operationVersion,
            !ShouldHideClaudeAccountTypeForPresentation(presentation));
        ClaudeUseAutoButton.Visibility = presentation.ShowUseAutoButton ? Visibility.Visible : Visibility.Collapsed;
        var showSignInButton = presentation.ShowSignInButton;
        ClaudeSignInButton.Visibility = showSignInButton ? Visibility.Visible : Visibility.Collapsed;
        // The CLI hint is hidden unconditionally first, and then re-evaluated only when the
        // sign-in button is visible. A hidden sign-in button therefore never leaves a stale CLI
        // hint on screen.
        ClaudeCliRequiredHint.Visibility = Visibility.Collapsed;
        if (showSignInButton)
        {
            UpdateClaudeCliHintVisibility();
        }

        // A null message is stored as empty, and an empty message removes both the tooltip and the
        // info button.
        _rateLimitInfoMessage = presentation.RateLimitInfoMessage ?? string.Empty;
        ClaudeAiRateLimitInfoButton.ToolTip = string.IsNullOrWhiteSpace(_rateLimitInfoMessage)
            ? null
            : _rateLimitInfoMessage;
        ClaudeAiRateLimitInfoButton.Visibility = string.IsNullOrWhiteSpace(_rateLimitInfoMessage)
            ? Visibility.Collapsed
            : Visibility.Visible;

        // Remembered billing evidence is dropped whenever this presentation no longer carries the
        // provider-confirmed access warning.
        if (!presentation.HasProviderConfirmedAccessUnavailableWarning)
        {
            ClearRememberedClaudeBillingProviderEvidence();
        }

        ApplyClaudeVisibleHintText(presentation, operationVersion);
        UpdateClaudeTimestampTextCore(
            presentation.Result.LastCheckedUtc,
            presentation.Result.LastSuccessfulUpdateUtc,
            operationVersion);
        _lastClaudeCredentialHealth = presentation.CredentialHealth;
        _claudeRecoveryStatusText = presentation.DiagnosticRecoveryStatus;

        // The refresh button state and lock timer are left alone during a refresh, so an
        // in-progress busy state is not overwritten.
        if (!_isClaudeRefreshing)
        {
            ApplyClaudeExplicitRefreshButtonStateCore(_lastClaudeCredentialStatus);
            UpdateRefreshButtonLockTimer();
        }

        // Runs last because it follows the updates to the credential health and recovery status
        // fields above.
        RebuildClaudeDiagnosticDetail();
    }

    private void ApplyClaudeVisibleHintText(ClaudeRefreshPresentation presentation, long? operationVersion)
    {
        if (!CanApplyClaudeOperation(operationVersion))
        {
            return;
        }

        var hintText = BuildClaudeVisibleHintText(presentation);
        if (string.IsNullOrWhiteSpace(hintText))
        {
            // Text and Inlines are both cleared before collapsing, so earlier runs cannot reappear
            // if the block is shown again.
            ClaudeAiExpiryText.Text = string.Empty;
            ClaudeAiExpiryText.Inlines.Clear();
            ClaudeAiExpiryText.Visibility = Visibility.Collapsed;
            return;
        }

        SetClaudeHintText(ClaudeAiExpiryText, hintText);
        ClaudeAiExpiryText.TextWrapping = TextWrapping.Wrap;
        ClaudeAiExpiryText.Visibility = Visibility.Visible;
    }

    private static void SetClaudeHintText(TextBlock textBlock, string text)
    {
        textBlock.Inlines.Clear();
        textBlock.Text = string.Empty;
        // The prefix is guaranteed first so the slice by the label length below always cuts
        // exactly the label. With input "  token expired", the bold run holds the label and the
        // plain run holds " token expired".
        var warningText = EnsureSettingsWarningPrefix(text);
        textBlock.Inlines.Add(new Run(SettingsWarningLabel) { FontWeight = FontWeights.Bold });
        textBlock.Inlines.Add(new Run(warningText[SettingsWarningLabel.Length..]));
    }

    private static string EnsureSettingsWarningPrefix(string text)
    {
        // A text that already begins with the label is kept as-is after trimming, so the label is
        // never doubled.
        var normalized = text.Trim();
        return normalized.StartsWith(SettingsWarningLabel, StringComparison.Ordinal)
            ? normalized
            : $"{SettingsWarningLabel} {normalized}";
    }

    private static string? BuildClaudeVisibleHintText(ClaudeRefreshPresentation presentation)
    {
        // The provider-confirmed access warning takes priority over any hint text the presentation
        // carries.
        if (ShouldShowClaudeAccessUnavailableWarning(presentation))
        {
            return ClaudeAccessUnavailableWarningText;
        }

        if (string.IsNullOrWhiteSpace(presentation.HintText))
        {
            return null;
        }

        // The hint is shown only for the listed combinations of credential state, usage state and
        // recommended action. For example, Available with Stale and WaitForBackgroundRefresh
        // returns the hint, while Available with Stale and None falls to null.
        return presentation.Result.CredentialState switch
        {
            AiRefreshCredentialState.Available when presentation.Result.UsageState is AiRefreshUsageState.Available &&
                                                      presentation.Result.RecommendedAction == AiRefreshRecommendedAction.None => presentation.HintText,
            AiRefreshCredentialState.Available when presentation.Result.UsageState is AiRefreshUsageState.Stale &&
                                                      presentation.Result.RecommendedAction == AiRefreshRecommendedAction.WaitForBackgroundRefresh => presentation.HintText,
            AiRefreshCredentialState.Available when presentation.Result.UsageState is AiRefreshUsageState.RateLimited &&
                                                      presentation.Result.RecommendedAction == AiRefreshRecommendedAction.WaitForBackgroundRefresh => presentation.HintText,
            AiRefreshCredentialState.Available when presentation.Result.UsageState is AiRefreshUsageState.Error &&
                                                      presentation.Result.RecommendedAction is AiRefreshRecommendedAction.OpenLocalClient or AiRefreshRecommendedAction.SignIn => presentation.HintText,
            AiRefreshCredentialState.Expired when presentation.Result.UsageState is AiRefreshUsageState.Unavailable or AiRefreshUsageState.Error &&
                                                 presentation.Result.RecommendedAction is AiRefreshRecommendedAction.OpenLocalClient or AiRefreshRecommendedAction.SignIn => presentation.HintText,
            AiRefreshCredentialState.MissingScope when presentation.Result.UsageState is AiRefreshUsageState.Unavailable or AiRefreshUsageState.Error &&
                                                       presentation.Result.RecommendedAction == AiRefreshRecommendedAction.SignIn => presentation.HintText,
            AiRefreshCredentialState.Rejected when presentation.Result.UsageState == AiRefreshUsageState.Error &&
                                                   presentation.Result.RecommendedAction is AiRefreshRecommendedAction.OpenLocalClient or AiRefreshRecommendedAction.SignIn => presentation.HintText,
            _ => null
        };
    }

    private static bool ShouldShowClaudeAccessUnavailableWarning(ClaudeRefreshPresentation presentation)
    {
        return presentation.HasProviderConfirmedAccessUnavailableWarning;
    }

    private bool ShouldHideClaudeAccountTypeForPresentation(ClaudeRefreshPresentation presentation)
    {
        return presentation.ShowUseAutoButton && _settingsService.Current.ClaudeAutoConnectSuppressed;
    }

    private void SetClaudeAiStatusCore(string colorName, string text, long? operationVersion)
    {
        if (!CanApplyClaudeOperation(operationVersion))
        {
            return;
        }

        // Maps the colour name to a header tone and mirrors the same text into the detail line.
        ApplyClaudeFallbackProviderHeaderStatus(text, MapClaudeFallbackHeaderTone(colorName));
        UpdateClaudeStatusDetailText(text);
    }

    private void SetClaudeTransientStatusCore(string colorName, string text, long? operationVersion)
    {
        if (!CanApplyClaudeOperation(operationVersion))
        {
            return;
        }

        // Goes through the same header and detail updates as SetClaudeAiStatusCore, including its
        // version check.
        ApplyClaudeFallbackProviderHeaderStatus(text, MapClaudeFallbackHeaderTone(colorName));
        UpdateClaudeStatusDetailText(text);
    }

    private void SetClaudeRefreshButtonState(bool isBusy, string? busyText = null, string? buttonBusyText = null)
    {
        if (ClaudeAiRefreshButton is null)
        {
            return;
        }

        // While busy, the button is disabled and its content is replaced. The operation text and
        // the button content fall back independently to RefreshButtonBusyText.
        if (isBusy)
        {
            SetClaudeCurrentOperationText(busyText ?? RefreshButtonBusyText);
            ClaudeAiRefreshButton.IsEnabled = false;
            ClaudeAiRefreshButton.Content = buttonBusyText ?? RefreshButtonBusyText;
            ApplyExplicitRefreshButtonToolTip(ClaudeAiRefreshButton);
            return;
        }

        // Leaving the busy state clears the operation text and then recomputes the button and its
        // lock timer instead of simply re-enabling it.
        SetClaudeCurrentOperationText(null);
        ApplyClaudeExplicitRefreshButtonState();
        UpdateRefreshButtonLockTimer();
    }

    private void RememberClaudeProviderEvidence(
        ClaudeProviderFailureEvidence? providerEvidence,
        ClaudeCredentialStatus? credentialStatus = null)
    {
        // Evidence is ignored when none is given or once the window is closing, so late callbacks
        // do not store it.
        if (providerEvidence is null || _isWindowClosingOrClosed)
        {
            return;
        }

        var status = credentialStatus ?? _lastClaudeCredentialStatus;
        // The credential file's last write time is part of the scope, so any rewrite of the file
        // later invalidates the stored evidence.
        var fileLastWriteUtc = GetCredentialFileLastWriteUtc(status.ActiveCredentialFilePath);
        if (!TryBuildClaudeProviderEvidenceScope(
                status,
                providerEvidence.Source,
                fileLastWriteUtc,
                out var evidenceScope))
        {
            // When no scope can be built, any older evidence is cleared as well, rather than kept
            // alongside the new unstored evidence.
            ClearClaudeProviderEvidence();
            return;
        }

        _lastClaudeProviderEvidence = providerEvidence;
        _lastClaudeProviderEvidenceScope = evidenceScope;
    }

    private ClaudeProviderFailureEvidence? GetCurrentClaudeProviderEvidence(
        ClaudeCredentialStatus status,
        DateTime? fileLastWriteUtc,
        bool clearWhenOutOfScope = true)
    {
        // Both the evidence and its scope must be present. A scope without evidence, or evidence
        // without a scope, returns null.
        if (_lastClaudeProviderEvidence is null || _lastClaudeProviderEvidenceScope is not { } rememberedScope)
        {
            return null;
        }

        // A scope is rebuilt from the current status and file time and compared field by field
        // with the remembered one. A changed write time, file path or account field makes the
        // evidence out of scope.
        if (!TryBuildClaudeProviderEvidenceScope(
                status,
                _lastClaudeProviderEvidence.Source,
                fileLastWriteUtc,
                out var currentScope) ||
            !ClaudeProviderEvidenceScopesEqual(rememberedScope, currentScope))
        {
            // When clearWhenOutOfScope is false, a mismatch returns null but leaves the remembered
            // evidence in place for a later check.
            if (clearWhenOutOfScope)
            {
                ClearClaudeProviderEvidence();
            }

            return null;
        }

        return _lastClaudeProviderEvidence;
    }

    private static bool TryBuildClaudeProviderEvidenceScope(
        ClaudeCredentialStatus status,
        ClaudeProviderFailureEvidenceSource providerEvidenceSource,
        DateTime? fileLastWriteUtc,
        out ClaudeProviderEvidenceScope scope)
    {
        scope = default;
        // A scope exists only for ClaudeCodeFile credentials that have a non-blank active file
        // path and a known write time. Every other source yields false with a default scope.
        if (status.Source != CredentialSource.ClaudeCodeFile ||
            string.IsNullOrWhiteSpace(status.ActiveCredentialFilePath) ||
            fileLastWriteUtc is null)
        {
            return false;
        }

        scope = new ClaudeProviderEvidenceScope(
            status.ActiveCredentialFilePath,
            fileLastWriteUtc,
            status.Source,
            providerEvidenceSource,
            NormalizeClaudeProviderEvidenceScopeValue(status.OrganizationUuid),
            NormalizeClaudeProviderEvidenceScopeValue(status.SubscriptionType),
            NormalizeClaudeProviderEvidenceScopeValue(status.RateLimitTier));
        return true;
    }

    private static bool ClaudeProviderEvidenceScopesEqual(
        ClaudeProviderEvidenceScope left,
        ClaudeProviderEvidenceScope right)
    {
        // The file path is compared ignoring case, while the organization, subscription and tier
        // are compared ordinally and case-sensitively.
        return string.Equals(left.ActiveCredentialFilePath, right.ActiveCredentialFilePath, StringComparison.OrdinalIgnoreCase) &&
            left.CredentialFileLastWriteUtc == right.CredentialFileLastWriteUtc &&
            left.CredentialSource == right.CredentialSource &&
            left.ProviderEvidenceSource == right.ProviderEvidenceSource &&
            string.Equals(left.OrganizationUuid, right.OrganizationUuid, StringComparison.Ordinal) &&
            string.Equals(left.SubscriptionType, right.SubscriptionType, StringComparison.Ordinal) &&
            string.Equals(left.RateLimitTier, right.RateLimitTier, StringComparison.Ordinal);
    }

    private static string? NormalizeClaudeProviderEvidenceScopeValue(string? value)
    {
        // Blank values become null and others are trimmed but keep their case, unlike the
        // lower-casing used for the successful-update key. " Pro" and "pro" therefore form
        // different scopes.
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}
