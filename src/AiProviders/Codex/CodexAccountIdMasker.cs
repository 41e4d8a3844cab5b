/*
 * Hides most of an account ID for display.
 */
namespace ResourceRadar.AiProviders.Codex;

internal static class CodexAccountIdMasker
{
    public static string? MaskAccountId(string? accountId)
    {
        if (string.IsNullOrWhiteSpace(accountId))
        {
            return null;
        }

        var trimmed = accountId.Trim();
        // Eight characters or fewer become all stars; longer IDs keep four at each end:
        // "abcdefghij" gives "abcd...ghij".
        if (trimmed.Length <= 8)
        {
            return new string('*', trimmed.Length);
        }

        return trimmed[..4] + "..." + trimmed[^4..];
    }
}
