/*
 * Supplies the concrete behavior behind ICodexStateCleanupInteraction. Dialogs go to a WPF
 * MessageBox owned by the given window, and the Codex state-file cleanup runs on a thread-pool
 * thread through Task.Run so the caller can await it.
 */
using System.Threading.Tasks;
using System.Windows;
using ResourceRadar.AiProviders.Codex;

namespace ResourceRadar.SettingsUi;

internal sealed class CodexStateCleanupInteraction : ICodexStateCleanupInteraction
{
    public MessageBoxResult ShowDialog(
        Window owner,
        string message,
        string title,
        MessageBoxButton buttons,
        MessageBoxImage image)
    {
        return MessageBox.Show(owner, message, title, buttons, image);
    }

    public Task<CodexStateFileCleanupResult> CleanupAsync(string codexRootPath, DateTime nowUtc)
    {
        return Task.Run(() => CodexStateFileCleanupExecutor.Cleanup(codexRootPath, nowUtc));
    }
}
