using System;
using System.Threading.Tasks;
using ResourceRadar.AiProviders.Codex;

namespace ResourceRadar;

/// <summary>
/// Codex-specific watcher callbacks keep a single App gate, with auto-detection
/// preceding that gate before running refresh work on a worker thread.
/// </summary>
internal sealed class CodexWatcherRefreshHandler : ICodexWatcherRefreshHandler
{
    /// <summary>
    /// Non-auth changes return with no work. The gate is checked again after auto-connect and on
    /// the worker thread, because state can change between steps.
    /// </summary>
    public async Task RefreshAsync(
        App app,
        SettingsWindow? settingsWindow,
        CodexUsageService? codexUsageService,
        CodexLocalStateChangeKind changeKind,
        CodexUsageRefreshOptions refreshOptions)
    {
        ArgumentNullException.ThrowIfNull(app);

        if (!CodexWatcherRefreshDebouncePolicy.IsAuthInvalidatingChange(changeKind))
        {
            return;
        }

        // Captured before auto-connect so a service that already existed can be told apart from
        // one established just now.
        var hadUsableServiceBeforeAutoConnect =
            codexUsageService is not null &&
            app.ShouldRunCodexWatcherRefresh(codexUsageService);

        // Auto-connect may replace the service, including a null one, with a newly connected
        // instance.
        if (!app.ShouldRunCodexWatcherRefresh(codexUsageService))
        {
            // The unavailable-to-available edge is the same Application
            // capability the ordinary refresh gate owns before managed work runs.
            codexUsageService = app.TryAutoConnectCodexFromWatcher(refreshOptions);
        }

        if (!app.ShouldRunCodexWatcherRefresh(codexUsageService))
        {
            return;
        }

        if (codexUsageService is not null)
        {
            // First establishment after auto-connect is not a process completion.
            var effectiveRefreshOptions = hadUsableServiceBeforeAutoConnect
                ? app.PreserveCodexFirstEstablishmentSemanticsIfNeeded(
                    codexUsageService,
                    refreshOptions)
                : refreshOptions;

            // Refresh work runs on the thread pool. ConfigureAwait(false) keeps the continuation
            // off the caller's context, and only a return follows it.
            await Task.Run(() =>
            {
                if (app.ShouldRunCodexWatcherRefresh(codexUsageService))
                {
                    app.RefreshCodexUsageFromSettings(
                        codexUsageService,
                        effectiveRefreshOptions);
                }
            }).ConfigureAwait(false);
            return;
        }

        // Reached only when no service exists. The settings window, if open, just updates its
        // status.
        settingsWindow?.RefreshCodexAiStatus();
    }
}
