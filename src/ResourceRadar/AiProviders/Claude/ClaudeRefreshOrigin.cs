namespace ResourceRadar.AiProviders.Claude;

/// <summary>
/// Who asked the settings window to refresh the Claude status.
/// </summary>
internal enum ClaudeRefreshOrigin
{
    UserInitiated,
    RedundantUserInitiated,
    BackgroundWatcher,
    BrowserlessRecovery,
    UseAuto,
}
