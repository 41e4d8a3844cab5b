namespace ResourceRadar.AiProviders;

/// <summary>
/// The hint shown for a usage window that has no reset time yet because it starts with the first use.
/// </summary>
internal static class UsageWindowStartHintFormatter
{
    public static string FormatStartAfterFirstUse(params string[] windowLabels)
        => windowLabels.Length == 1
            ? $"{windowLabels[0]} starts after first use"
            : $"{string.Join("/", windowLabels)} start after first use";
}
