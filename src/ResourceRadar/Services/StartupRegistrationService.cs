/*
 * Registers the running executable to start when the user logs on, or removes that registration.
 * Apply chooses one of three mechanisms from the request and the packaging state: a per-user Run
 * registry entry, the packaged app's startup task, or an elevated schtasks logon task. After one
 * mechanism is enabled, the other registrations are removed so the app does not start twice. Every
 * schtasks call goes through the injected process runner with a bounded wait, and a call can be
 * retried through a UAC prompt. Each path catches exceptions and returns a failed result instead
 * of throwing.
 */
using System.Buffers;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.Versioning;
using System.Windows;
using ResourceRadar.Compatibility;

namespace ResourceRadar;

public sealed class StartupRegistrationService : IStartupRegistrationService
{
    /// <summary>
    /// Wait limits for schtasks runs. The elevated limit is much longer because it includes the
    /// time the user spends on the UAC prompt. TimedOutProcessExitWait bounds the wait after
    /// killing a process that ran too long.
    /// </summary>
    private static readonly TimeSpan DefaultSchtasksTimeout = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan ElevatedSchtasksTimeout = TimeSpan.FromSeconds(120);
    private static readonly TimeSpan TimedOutProcessExitWait = TimeSpan.FromSeconds(1);
    private const string CurrentTaskName = "ResourceRadar";
    private const string CurrentPerUserTaskNamePrefix = "ResourceRadar-";
    internal const string RunRegistrySubKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    internal const string RunRegistryValueName = "ResourceRadar";
    internal const string PackagedStartupTaskId = "ResourceRadarStartup";
    /// <summary>
    /// Native error code for a cancelled operation. RunElevatedSchtasks maps it to a "UAC elevation
    /// was cancelled" result when the user declines the prompt.
    /// </summary>
    private const int ErrorCancelled = 1223;
    private readonly IStartupRegistrationProcessRunner _processRunner;
    private readonly IStartupRegistrationRunEntryStore _runEntryStore;
    private readonly bool _isPackaged;
    /// <summary>
    /// Never null when _isPackaged is true, because the main constructor enforces it. The packaged
    /// methods depend on this when they dereference it with '!'.
    /// </summary>
    private readonly IStartupRegistrationPackagedStartupTask? _packagedStartupTask;

    /// <summary>
    /// Production wiring, with real process, registry and packaged-task implementations, and
    /// packaging detected at run time.
    /// </summary>
    public StartupRegistrationService()
        : this(
            new StartupRegistrationProcessRunner(),
            new StartupRegistrationRunEntryStore(),
            PackagedDeploymentHelper.IsPackaged,
            new StartupRegistrationPackagedStartupTask())
    {
    }

    internal StartupRegistrationService(IStartupRegistrationProcessRunner processRunner)
        : this(processRunner, new StartupRegistrationRunEntryStore())
    {
    }

    /// <summary>
    /// Always unpackaged, so a null packaged startup task is allowed here.
    /// </summary>
    internal StartupRegistrationService(
        IStartupRegistrationProcessRunner processRunner,
        IStartupRegistrationRunEntryStore runEntryStore)
        : this(processRunner, runEntryStore, isPackaged: false, packagedStartupTask: null)
    {
    }

    internal StartupRegistrationService(
        IStartupRegistrationProcessRunner processRunner,
        IStartupRegistrationRunEntryStore runEntryStore,
        bool isPackaged,
        IStartupRegistrationPackagedStartupTask? packagedStartupTask)
    {
        _processRunner = processRunner ?? throw new ArgumentNullException(nameof(processRunner));
        _runEntryStore = runEntryStore ?? throw new ArgumentNullException(nameof(runEntryStore));
        _isPackaged = isPackaged;
        // A packaged instance must have a packaged startup task, so a null one throws. An
        // unpackaged instance keeps whatever it was given, possibly null.
        _packagedStartupTask = isPackaged
            ? packagedStartupTask ?? throw new ArgumentNullException(nameof(packagedStartupTask))
            : packagedStartupTask;
    }

    /// <summary>
    /// Chooses a path: if StartWithWindows is false, the app unregisters. If elevation is requested
    /// for hardware sensors, an elevated scheduled task is used. Otherwise a packaged app uses its
    /// startup task and an unpackaged app uses the Run entry. allowElevationPrompt decides whether
    /// schtasks may be run again through UAC.
    /// </summary>
    public StartupRegistrationApplyResult Apply(StartupRegistrationRequest request, bool allowElevationPrompt = false)
    {
        if (_isPackaged)
        {
            if (!request.StartWithWindows)
            {
                return DisablePackaged(allowElevationPrompt);
            }

            return request.StartElevatedForHardwareSensors
                ? EnableElevatedScheduledTaskPackaged(allowElevationPrompt)
                : EnablePackagedStartupTask(allowElevationPrompt);
        }

        if (!request.StartWithWindows)
        {
            return Disable(_processRunner, _runEntryStore, allowElevationPrompt);
        }

        return request.StartElevatedForHardwareSensors
            ? EnableElevatedScheduledTask(_processRunner, _runEntryStore, allowElevationPrompt)
            : EnableRunEntry(_processRunner, _runEntryStore, allowElevationPrompt);
    }

    /// <summary>
    /// Writes the Run entry first, then deletes any scheduled tasks so only the Run entry remains.
    /// </summary>
    private static StartupRegistrationApplyResult EnableRunEntry(
        IStartupRegistrationProcessRunner processRunner,
        IStartupRegistrationRunEntryStore runEntryStore,
        bool allowElevationPrompt)
    {
        try
        {
            var exePath = GetCurrentExecutablePath();
            if (string.IsNullOrWhiteSpace(exePath))
            {
                return StartupRegistrationApplyResult.Failed("Current executable path could not be resolved.");
            }

            // A failed write is returned as is, and no scheduled tasks are touched.
            var setResult = runEntryStore.Set(exePath);
            if (!setResult.Succeeded)
            {
                return setResult;
            }

            var currentUserAccountName = GetCurrentUserAccountName();
            var currentUserSid = TryGetCurrentUserSid();
            var deleteResult = DeleteScheduledTasks(currentUserAccountName, currentUserSid, processRunner, allowElevationPrompt);
            if (deleteResult.Succeeded)
            {
                return StartupRegistrationApplyResult.Success();
            }

            // Without a UAC retry, leftover scheduled tasks are tolerated and the Run entry alone
            // counts as success.
            if (!allowElevationPrompt)
            {
                return StartupRegistrationApplyResult.Success();
            }

            // With elevation allowed but deletion still failing, the new Run entry is removed
            // again and the deletion failure is returned. The result of this removal is ignored.
            runEntryStore.Delete();
            return deleteResult;
        }
        catch (Exception ex)
        {
            return StartupRegistrationApplyResult.Failed($"Enable run entry failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Same sequence as EnableRunEntry, but the packaged startup task takes the place of the Run
    /// entry.
    /// </summary>
    private StartupRegistrationApplyResult EnablePackagedStartupTask(bool allowElevationPrompt)
    {
        try
        {
            // RequestEnable is called only when the task is not already Enabled or
            // EnabledByPolicy. The state it returns decides the outcome.
            var state = _packagedStartupTask!.GetState();
            if (!IsPackagedStartupTaskEnabled(state))
            {
                state = _packagedStartupTask.RequestEnable();
            }

            var enableResult = CreatePackagedEnableResult(state);
            if (!enableResult.Succeeded)
            {
                return enableResult;
            }

            var currentUserAccountName = GetCurrentUserAccountName();
            var currentUserSid = TryGetCurrentUserSid();
            var deleteResult = DeleteScheduledTasks(currentUserAccountName, currentUserSid, _processRunner, allowElevationPrompt);
            if (deleteResult.Succeeded)
            {
                return StartupRegistrationApplyResult.Success();
            }

            if (!allowElevationPrompt)
            {
                return StartupRegistrationApplyResult.Success();
            }

            // This rolls back the startup task just enabled, because the scheduled tasks could not
            // be cleared even with a UAC retry.
            _packagedStartupTask.Disable();
            return deleteResult;
        }
        catch (Exception ex)
        {
            return StartupRegistrationApplyResult.Failed($"Enable startup task failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Creates the elevated logon task, then disables the packaged startup task so the app is not
    /// launched by both.
    /// </summary>
    private StartupRegistrationApplyResult EnableElevatedScheduledTaskPackaged(bool allowElevationPrompt)
    {
        try
        {
            var exePath = GetCurrentExecutablePath();
            if (string.IsNullOrWhiteSpace(exePath))
            {
                return StartupRegistrationApplyResult.Failed("Current executable path could not be resolved.");
            }

            var currentUserAccountName = GetCurrentUserAccountName();
            var currentUserSid = TryGetCurrentUserSid();
            var startInfo = CreateElevatedTaskProcessStartInfo(exePath, currentUserAccountName, currentUserSid);
            if (startInfo is null)
            {
                return StartupRegistrationApplyResult.Failed("Startup task creation command could not be built.");
            }

            // If allowElevationPrompt is true, the create runs through UAC and stderr is empty, so
            // only the exit code is reported. If false, it runs directly and may fail without
            // admin rights.
            var (exitCode, _, standardError) = allowElevationPrompt
                ? RunElevatedSchtasks(startInfo, _processRunner)
                : RunSchtasks(startInfo, _processRunner, logFailure: true);
            if (exitCode != 0)
            {
                return StartupRegistrationApplyResult.Failed(CreateSchtasksFailureReason(exitCode, standardError));
            }

            var packagedDisableState = _packagedStartupTask!.Disable();
            // If the startup task stays enabled, for example EnabledByPolicy, the task just
            // created is deleted again and the call fails.
            if (IsPackagedStartupTaskEnabled(packagedDisableState))
            {
                TryDeleteScheduledTask(
                    CreatePerUserTaskName(currentUserSid, currentUserAccountName),
                    _processRunner,
                    allowElevationPrompt);
                return StartupRegistrationApplyResult.Failed(CreatePackagedDisableFailureReason(packagedDisableState));
            }

            // Clears the account-name-based task when the SID-based name was used. Its outcome
            // does not affect the result.
            TryDeleteFallbackPerUserTask(currentUserAccountName, currentUserSid, _processRunner, allowElevationPrompt);
            return StartupRegistrationApplyResult.Success();
        }
        catch (Exception ex)
        {
            return StartupRegistrationApplyResult.Failed($"Enable elevated task failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Disables the startup task first. Scheduled tasks are deleted only when the task really left
    /// the enabled states.
    /// </summary>
    private StartupRegistrationApplyResult DisablePackaged(bool allowElevationPrompt)
    {
        try
        {
            var state = _packagedStartupTask!.Disable();
            if (IsPackagedStartupTaskEnabled(state))
            {
                return StartupRegistrationApplyResult.Failed(CreatePackagedDisableFailureReason(state));
            }

            var currentUserAccountName = GetCurrentUserAccountName();
            var currentUserSid = TryGetCurrentUserSid();
            return DeleteScheduledTasks(currentUserAccountName, currentUserSid, _processRunner, allowElevationPrompt);
        }
        catch (Exception ex)
        {
            return StartupRegistrationApplyResult.Failed($"Disable startup task failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Both Enabled and EnabledByPolicy mean Windows will launch the app at logon.
    /// </summary>
    private static bool IsPackagedStartupTaskEnabled(StartupRegistrationPackagedStartupTaskState state) =>
        state is StartupRegistrationPackagedStartupTaskState.Enabled
            or StartupRegistrationPackagedStartupTaskState.EnabledByPolicy;

    /// <summary>
    /// DisabledByUser gets its own result type so callers can show a Task Manager hint. Any state
    /// not listed falls through to a generic failure that includes the state name.
    /// </summary>
    private static StartupRegistrationApplyResult CreatePackagedEnableResult(
        StartupRegistrationPackagedStartupTaskState state) => state switch
    {
        StartupRegistrationPackagedStartupTaskState.Enabled or
        StartupRegistrationPackagedStartupTaskState.EnabledByPolicy =>
            StartupRegistrationApplyResult.Success(),
        StartupRegistrationPackagedStartupTaskState.DisabledByUser =>
            StartupRegistrationApplyResult.FailedBecauseStartupTaskDisabledByUser(
                "Startup task is disabled by the user in Windows (Task Manager > Startup)."),
        StartupRegistrationPackagedStartupTaskState.DisabledByPolicy =>
            StartupRegistrationApplyResult.Failed("Startup task is disabled by system policy."),
        _ => StartupRegistrationApplyResult.Failed($"Startup task was not enabled (state: {state})."),
    };

    private static string CreatePackagedDisableFailureReason(StartupRegistrationPackagedStartupTaskState state) =>
        $"Startup task is still enabled after the disable request (state: {state}).";

    /// <summary>
    /// The unpackaged version of the elevated path. The Run entry is removed after the scheduled
    /// task is created.
    /// </summary>
    private static StartupRegistrationApplyResult EnableElevatedScheduledTask(
        IStartupRegistrationProcessRunner processRunner,
        IStartupRegistrationRunEntryStore runEntryStore,
        bool allowElevationPrompt)
    {
        try
        {
            var exePath = GetCurrentExecutablePath();
            if (string.IsNullOrWhiteSpace(exePath))
            {
                return StartupRegistrationApplyResult.Failed("Current executable path could not be resolved.");
            }

            var currentUserAccountName = GetCurrentUserAccountName();
            var currentUserSid = TryGetCurrentUserSid();
            var startInfo = CreateElevatedTaskProcessStartInfo(exePath, currentUserAccountName, currentUserSid);
            if (startInfo is null)
            {
                return StartupRegistrationApplyResult.Failed("Startup task creation command could not be built.");
            }

            var (exitCode, _, standardError) = allowElevationPrompt
                ? RunElevatedSchtasks(startInfo, processRunner)
                : RunSchtasks(startInfo, processRunner, logFailure: true);
            if (exitCode != 0)
            {
                return StartupRegistrationApplyResult.Failed(CreateSchtasksFailureReason(exitCode, standardError));
            }

            // If the Run entry cannot be removed, the new task is deleted as a best effort and the
            // registry failure is returned, leaving the Run entry as the only registration.
            var deleteResult = runEntryStore.Delete();
            if (!deleteResult.Succeeded)
            {
                TryDeleteScheduledTask(CreatePerUserTaskName(currentUserSid, currentUserAccountName), processRunner, allowElevationPrompt);
                return deleteResult;
            }

            TryDeleteFallbackPerUserTask(currentUserAccountName, currentUserSid, processRunner, allowElevationPrompt);
            return StartupRegistrationApplyResult.Success();
        }
        catch (Exception ex)
        {
            return StartupRegistrationApplyResult.Failed($"Enable elevated task failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Removes the Run entry first. If that fails, scheduled tasks are left untouched.
    /// </summary>
    private static StartupRegistrationApplyResult Disable(
        IStartupRegistrationProcessRunner processRunner,
        IStartupRegistrationRunEntryStore runEntryStore,
        bool allowElevationPrompt)
    {
        try
        {
            var deleteResult = runEntryStore.Delete();
            if (!deleteResult.Succeeded)
            {
                return deleteResult;
            }

            var currentUserAccountName = GetCurrentUserAccountName();
            var currentUserSid = TryGetCurrentUserSid();
            return DeleteScheduledTasks(currentUserAccountName, currentUserSid, processRunner, allowElevationPrompt);
        }
        catch (Exception ex)
        {
            return StartupRegistrationApplyResult.Failed($"Disable failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Example: exit code 1 with stderr "  ERROR: x\r\n" gives "schtasks exited with code 1: ERROR:
    /// x".
    /// </summary>
    private static string CreateSchtasksFailureReason(int exitCode, string standardError)
    {
        if (!string.IsNullOrWhiteSpace(standardError))
        {
            return $"schtasks exited with code {exitCode}: {standardError.Trim()}";
        }

        return $"schtasks exited with code {exitCode}.";
    }

    /// <summary>
    /// Wraps the path in double quotes so a path with spaces is read as a single command.
    /// </summary>
    internal static string CreateRunEntryValue(string exePath) => $"\"{exePath}\"";

    /// <summary>
    /// Returns null if either the path or a task name cannot be produced. Every argument goes into
    /// ArgumentList, which quotes each one separately.
    /// </summary>
    internal static ProcessStartInfo? CreateElevatedTaskProcessStartInfo(string exePath, string? user, string? userSid)
    {
        var taskName = CreatePerUserTaskName(userSid, user);
        if (string.IsNullOrWhiteSpace(exePath) || string.IsNullOrWhiteSpace(taskName))
        {
            return null;
        }

        var startInfo = CreateBaseProcessStartInfo();
        startInfo.ArgumentList.Add("/Create");
        startInfo.ArgumentList.Add("/TN");
        startInfo.ArgumentList.Add(taskName);
        startInfo.ArgumentList.Add("/TR");
        // The extra quotes stay inside the /TR value, so the task's command line treats a path
        // with spaces as one program.
        startInfo.ArgumentList.Add($"\"{exePath}\"");
        // Per the schtasks options: run at logon, only in the interactive session, with the
        // highest run level. /F overwrites an existing task with the same name.
        startInfo.ArgumentList.Add("/SC");
        startInfo.ArgumentList.Add("ONLOGON");
        startInfo.ArgumentList.Add("/IT");
        startInfo.ArgumentList.Add("/RL");
        startInfo.ArgumentList.Add("HIGHEST");
        startInfo.ArgumentList.Add("/F");
        return startInfo;
    }

    /// <summary>
    /// Builds the same /Delete command as TryDeleteScheduledTask, except that it returns null when
    /// no task name can be formed.
    /// </summary>
    internal static ProcessStartInfo? CreateDisableProcessStartInfo(string? user, string? userSid)
    {
        var taskName = CreatePerUserTaskName(userSid, user);
        if (string.IsNullOrWhiteSpace(taskName))
        {
            return null;
        }

        var startInfo = CreateBaseProcessStartInfo();
        startInfo.ArgumentList.Add("/Delete");
        startInfo.ArgumentList.Add("/TN");
        startInfo.ArgumentList.Add(taskName);
        startInfo.ArgumentList.Add("/F");
        return startInfo;
    }

    internal static string? CreatePerUserTaskName(string? userSid, string? user)
    {
        // Only the account name is sanitized. The SID is trimmed and used as is.
        var identitySegment = NormalizeIdentity(userSid) ?? SanitizeTaskNameSegment(user);
        if (string.IsNullOrWhiteSpace(identitySegment))
        {
            return null;
        }

        return $"{CurrentPerUserTaskNamePrefix}{identitySegment}";
    }

    /// <summary>
    /// Deletes the account-name form of the task only when a SID-based name also exists and differs
    /// from it.
    /// </summary>
    internal static ProcessStartInfo? TryCreateFallbackPerUserDeleteProcessStartInfo(string? user, string? userSid)
    {
        var sidTaskName = CreatePerUserTaskName(userSid, user);
        var fallbackTaskName = CreatePerUserTaskName(userSid: null, user);
        // With no SID, both names are the account-name form, so this delete would remove the task
        // that was just created. Returning null prevents that.
        if (string.IsNullOrWhiteSpace(userSid) ||
            string.IsNullOrWhiteSpace(sidTaskName) ||
            string.IsNullOrWhiteSpace(fallbackTaskName) ||
            string.Equals(sidTaskName, fallbackTaskName, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var startInfo = CreateBaseProcessStartInfo();
        startInfo.ArgumentList.Add("/Delete");
        startInfo.ArgumentList.Add("/TN");
        startInfo.ArgumentList.Add(fallbackTaskName);
        startInfo.ArgumentList.Add("/F");
        return startInfo;
    }

    /// <summary>
    /// Output is redirected so error text can be inspected. The shell is not used, so no window
    /// opens.
    /// </summary>
    private static ProcessStartInfo CreateBaseProcessStartInfo() => new("schtasks.exe")
    {
        UseShellExecute = false,
        CreateNoWindow = true,
        RedirectStandardOutput = true,
        RedirectStandardError = true
    };

    /// <summary>
    /// Failures are neither returned nor logged, because the task is removed only as a best effort.
    /// </summary>
    private static void TryDeleteFallbackPerUserTask(
        string? user,
        string? userSid,
        IStartupRegistrationProcessRunner processRunner,
        bool retryElevatedOnAccessDenied)
    {
        var startInfo = TryCreateFallbackPerUserDeleteProcessStartInfo(user, userSid);
        if (startInfo is not null)
        {
            RunSchtasksWithMissingAsSuccess(startInfo, processRunner, retryElevatedOnAccessDenied, logFailure: false);
        }
    }

    /// <summary>
    /// Deletes the SID-based task and then the account-name task. A missing task counts as success,
    /// and the first real failure stops the sequence.
    /// </summary>
    private static StartupRegistrationApplyResult DeleteScheduledTasks(
        string? user,
        string? userSid,
        IStartupRegistrationProcessRunner processRunner,
        bool retryElevatedOnAccessDenied)
    {
        var sidDeleteResult = TryDeleteScheduledTask(CreatePerUserTaskName(userSid, user), processRunner, retryElevatedOnAccessDenied);
        if (!sidDeleteResult.Succeeded)
        {
            return sidDeleteResult;
        }

        var fallbackTaskName = CreatePerUserTaskName(userSid: null, user);
        // When there is no SID, both names are identical, so a second delete is skipped.
        if (string.Equals(CreatePerUserTaskName(userSid, user), fallbackTaskName, StringComparison.OrdinalIgnoreCase))
        {
            return StartupRegistrationApplyResult.Success();
        }

        return TryDeleteScheduledTask(fallbackTaskName, processRunner, retryElevatedOnAccessDenied);
    }

    /// <summary>
    /// An empty name means there is nothing to delete, which is reported as success.
    /// </summary>
    private static StartupRegistrationApplyResult TryDeleteScheduledTask(
        string? taskName,
        IStartupRegistrationProcessRunner processRunner,
        bool retryElevatedOnAccessDenied)
    {
        if (string.IsNullOrWhiteSpace(taskName))
        {
            return StartupRegistrationApplyResult.Success();
        }

        var startInfo = CreateBaseProcessStartInfo();
        startInfo.ArgumentList.Add("/Delete");
        startInfo.ArgumentList.Add("/TN");
        startInfo.ArgumentList.Add(taskName);
        startInfo.ArgumentList.Add("/F");

        return RunSchtasksWithMissingAsSuccess(startInfo, processRunner, retryElevatedOnAccessDenied, logFailure: true);
    }

    /// <summary>
    /// A task that is already gone counts as success, which keeps deletes idempotent.
    /// </summary>
    private static StartupRegistrationApplyResult RunSchtasksWithMissingAsSuccess(
        ProcessStartInfo psi,
        IStartupRegistrationProcessRunner processRunner,
        bool retryElevatedOnAccessDenied,
        bool logFailure)
    {
        var (exitCode, _, standardError) = RunSchtasks(psi, processRunner, logFailure);
        if (exitCode == 0 || IsSchtasksTaskMissing(standardError))
        {
            return StartupRegistrationApplyResult.Success();
        }

        // The elevated retry happens only for an access-denied error. Its stderr is always empty,
        // so it succeeds only on exit code 0.
        if (retryElevatedOnAccessDenied && IsSchtasksAccessDenied(standardError))
        {
            (exitCode, _, standardError) = RunElevatedSchtasks(psi, processRunner);
            if (exitCode == 0 || IsSchtasksTaskMissing(standardError))
            {
                return StartupRegistrationApplyResult.Success();
            }
        }

        return StartupRegistrationApplyResult.Failed(CreateSchtasksFailureReason(exitCode, standardError));
    }

    private static (int ExitCode, string StandardOutput, string StandardError) RunSchtasks(
        ProcessStartInfo psi,
        IStartupRegistrationProcessRunner processRunner,
        bool logFailure = true) =>
        RunSchtasks(psi, processRunner, DefaultSchtasksTimeout, logFailure);

    /// <summary>
    /// Returns exit code -1 with a message in stderr when the process does not start or times out,
    /// so callers need no separate error type.
    /// </summary>
    internal static (int ExitCode, string StandardOutput, string StandardError) RunSchtasks(
        ProcessStartInfo psi,
        IStartupRegistrationProcessRunner processRunner,
        TimeSpan timeout,
        bool logFailure = true)
    {
        if (psi is null)
        {
            throw new ArgumentNullException(nameof(psi));
        }

        if (processRunner is null)
        {
            throw new ArgumentNullException(nameof(processRunner));
        }

        if (timeout <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(timeout));
        }

        // A null process is reported as a failure and does not throw.
        using var process = processRunner.Start(psi);

        if (process is null)
        {
            return (-1, string.Empty, "Process failed to start.");
        }

        // Both streams are read before waiting. Otherwise a full pipe could block schtasks and the
        // wait would time out.
        var stdoutTask = ReadToEndSafelyAsync(process.StandardOutput);
        var stderrTask = ReadToEndSafelyAsync(process.StandardError);

        // On a timeout, the reader tasks are never awaited, and a fixed "Timed out" message is
        // returned.
        if (!process.WaitForExit(ToWaitTimeoutMilliseconds(timeout)))
        {
            TryKillTimedOutProcess(process);

            return (-1, string.Empty, "Timed out");
        }

        var stdout = stdoutTask.GetAwaiter().GetResult();
        var stderr = stderrTask.GetAwaiter().GetResult();

        return (process.ExitCode, stdout, stderr);
    }

    /// <summary>
    /// Runs the same command through a UAC prompt. Shell execution cannot redirect output, so only
    /// the exit code is returned.
    /// </summary>
    internal static (int ExitCode, string StandardOutput, string StandardError) RunElevatedSchtasks(
        ProcessStartInfo psi,
        IStartupRegistrationProcessRunner processRunner)
    {
        if (psi is null)
        {
            throw new ArgumentNullException(nameof(psi));
        }

        if (processRunner is null)
        {
            throw new ArgumentNullException(nameof(processRunner));
        }

        var elevatedStartInfo = CreateElevatedProcessStartInfo(psi);

        try
        {
            using var process = processRunner.Start(elevatedStartInfo);

            if (process is null)
            {
                return (-1, string.Empty, "Process failed to start.");
            }

            if (!process.WaitForExit(ToWaitTimeoutMilliseconds(ElevatedSchtasksTimeout)))
            {
                TryKillTimedOutProcess(process);

                return (-1, string.Empty, "Timed out");
            }

            return (process.ExitCode, string.Empty, string.Empty);
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == ErrorCancelled)
        {
            // A declined prompt surfaces as a Win32Exception with this code, and is turned into a
            // readable failure.
            return (-1, string.Empty, "UAC elevation was cancelled.");
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or Win32Exception)
        {
            return (-1, string.Empty, ex.Message);
        }
    }

    /// <summary>
    /// The runas verb with UseShellExecute is what triggers the UAC prompt. Redirect settings are
    /// not copied, because shell execution does not allow them.
    /// </summary>
    internal static ProcessStartInfo CreateElevatedProcessStartInfo(ProcessStartInfo source)
    {
        ArgumentNullException.ThrowIfNull(source);

        var elevatedStartInfo = new ProcessStartInfo(source.FileName)
        {
            UseShellExecute = true,
            Verb = "runas",
            CreateNoWindow = false
        };

        // Only ArgumentList is copied. Every start info built in this class puts its arguments
        // there.
        foreach (var argument in source.ArgumentList)
        {
            elevatedStartInfo.ArgumentList.Add(argument);
        }

        return elevatedStartInfo;
    }

    /// <summary>
    /// Case-insensitive substring checks on schtasks error text. A match means the task did not
    /// exist.
    /// </summary>
    private static bool IsSchtasksTaskMissing(string standardError) =>
        standardError.Contains("cannot find the file", StringComparison.OrdinalIgnoreCase) ||
        standardError.Contains("The system cannot find", StringComparison.OrdinalIgnoreCase);

    private static bool IsSchtasksAccessDenied(string standardError) =>
        standardError.Contains("access is denied", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A stream that cannot be read yields an empty string instead of failing the schtasks result.
    /// </summary>
    private static async Task<string> ReadToEndSafelyAsync(TextReader reader)
    {
        try
        {
            return await reader.ReadToEndAsync().ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Cleanup after a timeout. Its errors are swallowed because the caller already reports the
    /// timeout.
    /// </summary>
    private static void TryKillTimedOutProcess(IStartupRegistrationProcess process)
    {
        try
        {
            if (process.HasExited)
            {
                return;
            }

            // The whole tree is killed so that no child process outlives the timeout.
            process.KillEntireProcessTree();
            if (!process.HasExited)
            {
                process.WaitForExit(ToWaitTimeoutMilliseconds(TimedOutProcessExitWait));
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or NotSupportedException or Win32Exception)
        {
        }
    }

    /// <summary>
    /// Rounds up and clamps to [1, int.MaxValue], so the wait is never zero or infinite. Example: 5
    /// s gives 5000, 0.2 ms gives 1, and a zero timespan gives 1.
    /// </summary>
    private static int ToWaitTimeoutMilliseconds(TimeSpan timeout)
    {
        var timeoutMilliseconds = Math.Ceiling(timeout.TotalMilliseconds);

        if (timeoutMilliseconds >= int.MaxValue)
        {
            return int.MaxValue;
        }

        return Math.Max(1, (int)timeoutMilliseconds);
    }

    private static string? GetCurrentExecutablePath()
    {
        var exePath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(exePath))
        {
            // Falls back to the main module's file name when ProcessPath is empty. The result can
            // still be null, which callers report as a failure.
            exePath = Process.GetCurrentProcess().MainModule?.FileName;
        }

        return exePath;
    }

    private static string? GetCurrentUserAccountName()
    {
        var user = NormalizeIdentity(Environment.UserName);
        if (user is null)
        {
            return null;
        }

        var domain = NormalizeIdentity(Environment.UserDomainName);
        if (domain is null)
        {
            return user;
        }

        return $"{domain}\\{user}";
    }

    /// <summary>
    /// Any failure returns null. Task names then fall back to the sanitized account name.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static string? TryGetCurrentUserSid()
    {
        try
        {
            using var currentIdentity = System.Security.Principal.WindowsIdentity.GetCurrent();
            return NormalizeIdentity(currentIdentity.User?.Value);
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static string? SanitizeTaskNameSegment(string? value)
    {
        var normalized = NormalizeIdentity(value);
        if (normalized is null)
        {
            return null;
        }

        var sanitized = new string(normalized
            .Select(ch => ch is '\\' or '/' or ':' or '*' or '?' or '"' or '<' or '>' or '|' || char.IsControl(ch)
                ? '_'
                : ch)
            .ToArray())
            .Trim();

        return string.IsNullOrWhiteSpace(sanitized) ? null : sanitized;
    }

    /// <summary>
    /// Treats null, empty and whitespace the same, so callers only need a null check.
    /// </summary>
    private static string? NormalizeIdentity(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
