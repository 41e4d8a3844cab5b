/*
 * Classifies whether the account in local auth metadata matches the account reported by the
 * app-server runtime, and picks which email, if any, to display. Evaluate normalizes IDs and
 * emails from both sides, then walks ordered checks: missing runtime snapshot, suppressed usage,
 * missing local identity, ID comparison, email comparison, a cross-field case, and a final
 * fallback. Each branch returns through CreateDecision with masked IDs from CodexAccountIdMasker
 * and presence flags rather than raw values. The order matters, because IDs take precedence over
 * emails whenever both sides have one.
 */
namespace ResourceRadar.AiProviders.Codex;

/// <summary>
/// Holds only masked IDs and presence flags; the normalized raw IDs compared in Evaluate are not
/// part of it.
/// </summary>
internal readonly record struct CodexAccountAlignmentDecision(
    CodexAccountAlignmentKind Kind,
    string? DisplayEmail,
    CodexAccountEmailSource DisplayEmailSource,
    bool HasLocalAccountId,
    bool HasLocalEmail,
    bool HasRuntimeAccountId,
    bool HasRuntimeEmail,
    string? LocalAccountIdMasked,
    string? RuntimeAccountIdMasked);

internal static class CodexAccountAlignment
{
    public static CodexAccountAlignmentDecision Evaluate(
        CodexAuthMetadataSnapshot? localMetadata,
        CodexAppServerAuthoritativeUsageState runtimeState)
    {
        // The local ID counts only when AccountIdPresent is true; otherwise AccountId is ignored.
        // IDs and emails are trimmed and lowercased, so " ABC " and "abc" compare equal below.
        var localAccountId = NormalizeAccountId(localMetadata?.AccountIdPresent == true ? localMetadata.Value.AccountId : null);
        var localEmail = NormalizeEmail(localMetadata?.AccountEmail);
        var hasLocalAccountId = localAccountId is not null;
        var hasLocalEmail = localEmail is not null;
        // Masking is applied to the normalized, lowercased ID, so the masked text shows lowercase
        // characters.
        var localAccountIdMasked = CodexAccountIdMasker.MaskAccountId(localAccountId);

        // Without a runtime snapshot nothing can be compared: the result is LocalMissing when
        // local has neither ID nor email, otherwise RuntimeMissing, and any local email is shown.
        if (!runtimeState.HasSnapshot)
        {
            return CreateDecision(
                localAccountId is null && localEmail is null
                    ? CodexAccountAlignmentKind.LocalMissing
                    : CodexAccountAlignmentKind.RuntimeMissing,
                localEmail,
                localEmail is null ? CodexAccountEmailSource.None : CodexAccountEmailSource.LocalAuthMetadata,
                hasLocalAccountId,
                hasLocalEmail,
                false,
                false,
                localAccountIdMasked,
                null);
        }

        // Snapshot is dereferenced with ! on the strength of HasSnapshot being true.
        var runtimeSnapshot = runtimeState.Snapshot!.Value;
        var runtimeAccountId = NormalizeAccountId(runtimeSnapshot.AccountId);
        var runtimeEmail = NormalizeEmail(runtimeSnapshot.Email);
        var hasRuntimeAccountId = runtimeAccountId is not null;
        var hasRuntimeEmail = runtimeEmail is not null;
        var runtimeAccountIdMasked = CodexAccountIdMasker.MaskAccountId(runtimeAccountId);

        // Suppression wins over every comparison below and hides the display email even when both
        // sides would align; the presence flags are still reported.
        if (runtimeSnapshot.SuppressUsage)
        {
            return CreateDecision(
                CodexAccountAlignmentKind.SuppressedRuntime,
                null,
                CodexAccountEmailSource.None,
                hasLocalAccountId,
                hasLocalEmail,
                hasRuntimeAccountId,
                hasRuntimeEmail,
                localAccountIdMasked,
                runtimeAccountIdMasked);
        }

        // Local identity is entirely absent, but the runtime email, if any, is still offered for
        // display.
        if (localAccountId is null && localEmail is null)
        {
            return CreateDecision(
                CodexAccountAlignmentKind.LocalMissing,
                runtimeEmail,
                runtimeEmail is null ? CodexAccountEmailSource.None : CodexAccountEmailSource.Runtime,
                hasLocalAccountId,
                hasLocalEmail,
                hasRuntimeAccountId,
                hasRuntimeEmail,
                localAccountIdMasked,
                runtimeAccountIdMasked);
        }

        // IDs are decisive when both sides have one; emails are not consulted for the verdict
        // here, so matching IDs with different emails is still Aligned and differing IDs with
        // equal emails is still Mismatch.
        if (hasLocalAccountId && hasRuntimeAccountId)
        {
            if (!string.Equals(localAccountId, runtimeAccountId, StringComparison.Ordinal))
            {
                return CreateDecision(
                    CodexAccountAlignmentKind.Mismatch,
                    runtimeEmail,
                    runtimeEmail is null ? CodexAccountEmailSource.None : CodexAccountEmailSource.Runtime,
                    hasLocalAccountId,
                    hasLocalEmail,
                    hasRuntimeAccountId,
                    hasRuntimeEmail,
                    localAccountIdMasked,
                    runtimeAccountIdMasked);
            }

            // For matching IDs the runtime email is preferred, falling back to the local email
            // when the runtime has none.
            if (runtimeEmail is not null)
            {
                return CreateDecision(
                    CodexAccountAlignmentKind.Aligned,
                    runtimeEmail,
                    CodexAccountEmailSource.Runtime,
                    hasLocalAccountId,
                    hasLocalEmail,
                    hasRuntimeAccountId,
                    hasRuntimeEmail,
                    localAccountIdMasked,
                    runtimeAccountIdMasked);
            }

            return CreateDecision(
                CodexAccountAlignmentKind.Aligned,
                localEmail,
                localEmail is null ? CodexAccountEmailSource.None : CodexAccountEmailSource.LocalAuthMetadata,
                hasLocalAccountId,
                hasLocalEmail,
                hasRuntimeAccountId,
                hasRuntimeEmail,
                localAccountIdMasked,
                runtimeAccountIdMasked);
        }

        // Reached only when at least one side lacks an ID, so the emails decide.
        if (hasLocalEmail && hasRuntimeEmail)
        {
            if (string.Equals(localEmail, runtimeEmail, StringComparison.Ordinal))
            {
                return CreateDecision(
                    CodexAccountAlignmentKind.Aligned,
                    runtimeEmail,
                    CodexAccountEmailSource.Runtime,
                    hasLocalAccountId,
                    hasLocalEmail,
                    hasRuntimeAccountId,
                    hasRuntimeEmail,
                    localAccountIdMasked,
                    runtimeAccountIdMasked);
            }

            return CreateDecision(
                CodexAccountAlignmentKind.Mismatch,
                runtimeEmail,
                CodexAccountEmailSource.Runtime,
                hasLocalAccountId,
                hasLocalEmail,
                hasRuntimeAccountId,
                hasRuntimeEmail,
                localAccountIdMasked,
                runtimeAccountIdMasked);
        }

        // Each side has exactly one field and they are of different kinds, for example local with
        // only an ID and runtime with only an email; with nothing shared to compare, this is
        // Mismatch. The display email is the runtime email in that first shape and none in the
        // reverse shape.
        var canComparePresentCoreFields =
            (hasLocalAccountId && !hasLocalEmail && !hasRuntimeAccountId && hasRuntimeEmail) ||
            (!hasLocalAccountId && hasLocalEmail && hasRuntimeAccountId && !hasRuntimeEmail);
        if (canComparePresentCoreFields)
        {
            return CreateDecision(
                CodexAccountAlignmentKind.Mismatch,
                runtimeEmail,
                runtimeEmail is null ? CodexAccountEmailSource.None : CodexAccountEmailSource.Runtime,
                hasLocalAccountId,
                hasLocalEmail,
                hasRuntimeAccountId,
                hasRuntimeEmail,
                localAccountIdMasked,
                runtimeAccountIdMasked);
        }

        // Checking the branches above case by case, this fallback is reached only when local has
        // some identity but the runtime snapshot has neither an ID nor an email.
        return CreateDecision(
            CodexAccountAlignmentKind.RuntimeEmailMissing,
            null,
            CodexAccountEmailSource.None,
            hasLocalAccountId,
            hasLocalEmail,
            hasRuntimeAccountId,
            hasRuntimeEmail,
            localAccountIdMasked,
            runtimeAccountIdMasked);
    }

    private static CodexAccountAlignmentDecision CreateDecision(
        CodexAccountAlignmentKind kind,
        string? displayEmail,
        CodexAccountEmailSource displayEmailSource,
        bool hasLocalAccountId,
        bool hasLocalEmail,
        bool hasRuntimeAccountId,
        bool hasRuntimeEmail,
        string? localAccountIdMasked,
        string? runtimeAccountIdMasked)
        => new(
            kind,
            displayEmail,
            displayEmailSource,
            hasLocalAccountId,
            hasLocalEmail,
            hasRuntimeAccountId,
            hasRuntimeEmail,
            localAccountIdMasked,
            runtimeAccountIdMasked);

    /// <summary>
    /// IDs and emails share one normalization: trim, map empty or whitespace-only to null, then
    /// lowercase with invariant culture.
    /// </summary>
    private static string? NormalizeAccountId(string? value)
        => NormalizeDisplayValue(value)?.ToLowerInvariant();

    private static string? NormalizeEmail(string? value)
        => NormalizeDisplayValue(value)?.ToLowerInvariant();

    private static string? NormalizeDisplayValue(string? value)
    {
        var trimmed = value?.Trim();
        return string.IsNullOrWhiteSpace(trimmed) ? null : trimmed;
    }
}
