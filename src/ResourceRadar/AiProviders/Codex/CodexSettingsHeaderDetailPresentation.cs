/*
 * Carries the settings header text, its tone and the detail status line.
 */
namespace ResourceRadar.AiProviders.Codex;

internal readonly record struct CodexSettingsHeaderDetailPresentation(
    string HeaderText,
    AiRefreshTone HeaderTone,
    string DetailStatusText);
