/*
 * Separates the dialog display from the asynchronous cleanup of the state files under a root path.
 * The caller passes in the current UTC time.
 */
using System.Windows;
using ResourceRadar.AiProviders.Codex;

namespace ResourceRadar.SettingsUi;

internal interface ICodexStateCleanupInteraction
{
    MessageBoxResult ShowDialog(
        Window owner,
        string message,
        string title,
        MessageBoxButton buttons,
        MessageBoxImage image);

    Task<CodexStateFileCleanupResult> CleanupAsync(string codexRootPath, DateTime nowUtc);
}
