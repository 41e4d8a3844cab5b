/*
 * Turns sign-in state and up to three lock deadlines into the display state of an explicit refresh
 * button, and declares a record that carries refresh status. Create checks sign-in first. It then
 * asks SelectLockReason, which passes each deadline through ConsiderLock, to keep the latest
 * deadline still in the future. If no such deadline exists, the button is enabled; otherwise it is
 * disabled, showing a countdown label and a tooltip for the winning reason.
 */
namespace ResourceRadar.AiProviders;

internal readonly record struct AiExplicitRefreshButtonState(
    AiExplicitRefreshButtonStateKind Kind,
    bool IsEnabled,
    string ButtonText,
    DateTime? AvailableAtUtc,
    AiExplicitRefreshButtonStateReason Reason,
    string? ToolTipText)
{
    public static AiExplicitRefreshButtonState Create(
        DateTime nowUtc,
        bool canRefresh,
        bool requiresSignIn,
        DateTime? localCooldownUntilUtc,
        DateTime? serviceCooldownUntilUtc,
        DateTime? providerBackoffUntilUtc,
        string idleText = "Refresh",
        string signInRequiredText = "Sign in required")
    {
        // Sign-in outranks every lock, so no countdown is shown here even while deadlines are
        // pending.
        if (requiresSignIn || !canRefresh)
        {
            return new AiExplicitRefreshButtonState(
                AiExplicitRefreshButtonStateKind.SignInRequired,
                IsEnabled: false,
                signInRequiredText,
                AvailableAtUtc: null,
                AiExplicitRefreshButtonStateReason.SignInRequired,
                ToolTipText: BuildToolTipText(AiExplicitRefreshButtonStateReason.SignInRequired));
        }

        var reason = SelectLockReason(
            nowUtc,
            localCooldownUntilUtc,
            serviceCooldownUntilUtc,
            providerBackoffUntilUtc,
            out var availableAtUtc);

        // No value means every deadline was missing or already at or before nowUtc.
        if (!availableAtUtc.HasValue)
        {
            return new AiExplicitRefreshButtonState(
                AiExplicitRefreshButtonStateKind.Enabled,
                IsEnabled: true,
                idleText,
                AvailableAtUtc: null,
                AiExplicitRefreshButtonStateReason.None,
                ToolTipText: null);
        }

        // For example, with nowUtc at 10:00:00 and a service cooldown until 10:01:30, the text is
        // "Available in 01:30".
        return new AiExplicitRefreshButtonState(
            AiExplicitRefreshButtonStateKind.TemporaryLock,
            IsEnabled: false,
            $"Available in {FormatRemaining(nowUtc, availableAtUtc.Value)}",
            availableAtUtc,
            reason,
            BuildToolTipText(reason));
    }

    private static AiExplicitRefreshButtonStateReason SelectLockReason(
        DateTime nowUtc,
        DateTime? localCooldownUntilUtc,
        DateTime? serviceCooldownUntilUtc,
        DateTime? providerBackoffUntilUtc,
        out DateTime? availableAtUtc)
    {
        // The order of the three calls cannot change the outcome, because later deadlines win and
        // equal deadlines are settled by priority, not by call order.
        availableAtUtc = null;
        var reason = AiExplicitRefreshButtonStateReason.None;

        ConsiderLock(nowUtc, localCooldownUntilUtc, AiExplicitRefreshButtonStateReason.LocalCooldown, ref availableAtUtc, ref reason);
        ConsiderLock(nowUtc, serviceCooldownUntilUtc, AiExplicitRefreshButtonStateReason.ServiceCooldown, ref availableAtUtc, ref reason);
        ConsiderLock(nowUtc, providerBackoffUntilUtc, AiExplicitRefreshButtonStateReason.ProviderBackoff, ref availableAtUtc, ref reason);

        return reason;
    }

    private static void ConsiderLock(
        DateTime nowUtc,
        DateTime? candidateUntilUtc,
        AiExplicitRefreshButtonStateReason candidateReason,
        ref DateTime? selectedUntilUtc,
        ref AiExplicitRefreshButtonStateReason selectedReason)
    {
        // A deadline equal to nowUtc counts as expired, so the button unlocks exactly at that
        // instant.
        if (!candidateUntilUtc.HasValue || candidateUntilUtc.Value <= nowUtc)
        {
            return;
        }

        // The latest deadline wins because refresh stays blocked until every lock has ended. For
        // example, a local cooldown until 10:05 beats provider backoff until 10:02. On an exact
        // tie, the reason with the higher priority is kept.
        if (!selectedUntilUtc.HasValue ||
            candidateUntilUtc.Value > selectedUntilUtc.Value ||
            (candidateUntilUtc.Value == selectedUntilUtc.Value &&
                GetReasonPriority(candidateReason) > GetReasonPriority(selectedReason)))
        {
            selectedUntilUtc = candidateUntilUtc.Value;
            selectedReason = candidateReason;
        }
    }

    /// <summary>
    /// Used only to break ties between equal deadlines; provider backoff ranks highest and local
    /// cooldown lowest.
    /// </summary>
    private static int GetReasonPriority(AiExplicitRefreshButtonStateReason reason)
    {
        return reason switch
        {
            AiExplicitRefreshButtonStateReason.ProviderBackoff => 3,
            AiExplicitRefreshButtonStateReason.ServiceCooldown => 2,
            AiExplicitRefreshButtonStateReason.LocalCooldown => 1,
            _ => 0
        };
    }

    /// <summary>
    /// Reason None yields no tooltip, which matches the enabled state.
    /// </summary>
    private static string? BuildToolTipText(AiExplicitRefreshButtonStateReason reason)
    {
        return reason switch
        {
            AiExplicitRefreshButtonStateReason.LocalCooldown => "Refresh is locked by the Settings cooldown.",
            AiExplicitRefreshButtonStateReason.ServiceCooldown => "Refresh is locked by the provider service cooldown.",
            AiExplicitRefreshButtonStateReason.ProviderBackoff => "Refresh is locked by provider backoff.",
            AiExplicitRefreshButtonStateReason.SignInRequired => "Sign in is required before usage can be refreshed.",
            _ => null
        };
    }

    private static string FormatRemaining(DateTime nowUtc, DateTime availableAtUtc)
    {
        // Ceiling rounds partial seconds up, so 0.2 seconds left shows "00:01" and the label never
        // reads "00:00" while still locked.
        var remainingSeconds = Math.Ceiling((availableAtUtc - nowUtc).TotalSeconds);
        if (remainingSeconds < 1)
        {
            remainingSeconds = 1;
        }

        var totalSeconds = (int)remainingSeconds;
        // Minutes are not capped at 59, so 3700 seconds is shown as "61:40".
        var minutes = totalSeconds / 60;
        var seconds = totalSeconds % 60;
        return $"{minutes:00}:{seconds:00}";
    }
}

internal readonly record struct AiRefreshStatusResult(
    AiRefreshCredentialState CredentialState,
    AiRefreshUsageState UsageState,
    AiRefreshOperationPhase OperationPhase,
    DateTime? LastCheckedUtc,
    DateTime? LastSuccessfulUpdateUtc,
    AiRefreshRecommendedAction RecommendedAction,
    AiRefreshTone Tone,
    bool IsConnected);
