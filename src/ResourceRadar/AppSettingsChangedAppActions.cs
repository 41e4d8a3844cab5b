/*
 * Copies three flags from an AppSettingsDiff's Domains (startup registration, Claude service state
 * and Codex service state) into a small value record, and FromDiff throws ArgumentNullException
 * for a null diff.
 */
using System;

namespace ResourceRadar;

internal readonly record struct AppSettingsChangedAppActions(
    bool ApplyStartupRegistration,
    bool UpdateClaudeServiceState,
    bool UpdateCodexServiceState)
{
    public static AppSettingsChangedAppActions FromDiff(AppSettingsDiff diff)
    {
        ArgumentNullException.ThrowIfNull(diff);

        return new AppSettingsChangedAppActions(
            diff.Domains.StartupRegistration,
            diff.Domains.ClaudeServiceState,
            diff.Domains.CodexServiceState);
    }
}
