namespace ResourceRadar.AiProviders.Claude;

internal readonly record struct ClaudeProviderErrorClassification(
    bool IsBillingStatus,
    string? ErrorMessage,
    string DetectedKeyword);

/// <summary>
/// Tells a provider refusal caused by the account's billing or subscription state apart from a plain token refusal.
/// </summary>
internal static class ClaudeProviderErrorClassifier
{
    private static readonly string[] BillingKeywords =
    {
        "billing",
        "credit balance",
        "subscription",
        "payment",
    };

    public static ClaudeProviderErrorClassification ClassifyBillingStatus(string? body)
    {
        if (!string.IsNullOrWhiteSpace(body))
        {
            foreach (var keyword in BillingKeywords)
            {
                if (body.Contains(keyword, StringComparison.OrdinalIgnoreCase))
                {
                    return new ClaudeProviderErrorClassification(true, "Billing status", keyword);
                }
            }
        }

        return new ClaudeProviderErrorClassification(false, null, "None");
    }
}
