namespace ResourceRadar.AiProviders.Codex;

/// <summary>
/// Who asked the settings window to refresh the Codex status.
/// </summary>
internal enum CodexRefreshOrigin
{
    UserInitiated,
    Reconnect,
    BackgroundWatcher,
}
