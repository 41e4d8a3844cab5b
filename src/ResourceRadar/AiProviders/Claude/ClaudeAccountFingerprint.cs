namespace ResourceRadar.AiProviders.Claude;

/// <summary>
/// Immutable, normalized fingerprint for a Claude account.
/// </summary>
internal readonly record struct ClaudeAccountFingerprint
{
    public string? OrgId { get; }
    public string? SubjectId { get; }

    public ClaudeAccountFingerprint(string? orgId, string? subjectId)
    {
        // Trimming and lower-casing make values that differ only in case or surrounding whitespace
        // compare equal. Null stays null.
        OrgId = orgId?.Trim().ToLowerInvariant();
        SubjectId = subjectId?.Trim().ToLowerInvariant();
    }

    /// <summary>True when no identity information is available.</summary>
    public bool IsEmpty => string.IsNullOrEmpty(OrgId) && string.IsNullOrEmpty(SubjectId);

    public static readonly ClaudeAccountFingerprint Empty = new(null, null);
}
