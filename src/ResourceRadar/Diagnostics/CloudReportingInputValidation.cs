/*
 * Checks user input for cloud reporting. A message must be non-blank and at most 4000 characters
 * once trimmed. A reply email must be a single plain address whose domain has an inner dot.
 */
using System.Net.Mail;

namespace ResourceRadar.Diagnostics;

internal static class CloudReportingInputValidation
{
    public const int MaxUserMessageLength = 4000;
    public const int MaxReplyEmailLength = 254;

    public static bool IsValidUserMessage(string? userMessage)
    {
        return !string.IsNullOrWhiteSpace(userMessage) &&
            userMessage.Trim().Length <= MaxUserMessageLength;
    }

    public static bool IsValidReplyEmail(string? replyEmail)
    {
        if (string.IsNullOrWhiteSpace(replyEmail))
        {
            return false;
        }

        var trimmed = replyEmail.Trim();
        if (trimmed.Length > MaxReplyEmailLength || trimmed.Any(char.IsWhiteSpace))
        {
            return false;
        }

        // The parsed Address must equal the input exactly, which rejects forms MailAddress accepts
        // but rewrites, such as a display name or angle brackets.
        if (!MailAddress.TryCreate(trimmed, out var address) ||
            !string.Equals(address.Address, trimmed, StringComparison.Ordinal))
        {
            return false;
        }

        var domain = address.Host;
        return domain.Contains('.') && !domain.StartsWith('.') && !domain.EndsWith('.');
    }
}
