namespace ResourceRadar.Security;

/// <summary>Decision taken for one Codex OAuth callback HTTP request.</summary>
internal readonly record struct CodexOAuthCallbackClassification(CodexOAuthCallbackKind Kind, string? Code);
