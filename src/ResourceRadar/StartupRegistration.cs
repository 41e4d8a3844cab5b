/*
 * Adapts three Windows facilities behind small interfaces so startup-registration logic can call
 * them synchronously: the packaged-app StartupTask, the per-user Run registry value, and process
 * launching. StartupTask calls are async WinRT operations, so they are run to completion on the
 * thread pool and their states are mapped onto the app's own enum. Registry writes turn expected
 * I/O, access and security errors into Failed results instead of exceptions. The process wrapper
 * exposes only exit status, output streams, waiting and tree killing.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using System.Threading.Tasks;
using Windows.ApplicationModel;

namespace ResourceRadar
{
    /// <summary>
    /// Reads and changes the state of the packaged startup task whose id is passed to
    /// StartupTask.GetAsync.
    /// </summary>
    internal sealed class StartupRegistrationPackagedStartupTask : IStartupRegistrationPackagedStartupTask
    {
        public StartupRegistrationPackagedStartupTaskState GetState()
        {
            return RunStartupTaskOperation(startupTask => Task.FromResult(startupTask.State));
        }

        public StartupRegistrationPackagedStartupTaskState RequestEnable()
        {
            // RequestEnableAsync returns the resulting state, which can still be a disabled value
            // if the user or policy refuses.
            return RunStartupTaskOperation(async startupTask => await startupTask.RequestEnableAsync());
        }

        public StartupRegistrationPackagedStartupTaskState Disable()
        {
            return RunStartupTaskOperation(startupTask =>
            {
                startupTask.Disable();
                // Disable is synchronous, so the State read right after it already reflects the
                // change.
                return Task.FromResult(startupTask.State);
            });
        }

        /// <summary>
        /// Runs the async lookup and operation on the thread pool and blocks on the result, so a
        /// caller on a thread with a synchronization context does not wait on its own continuation.
        /// GetResult rethrows the original exception rather than an AggregateException.
        /// </summary>
        private static StartupRegistrationPackagedStartupTaskState RunStartupTaskOperation(Func<StartupTask, Task<StartupTaskState>> operation)
        {
            return Task.Run(async () =>
            {
                var startupTask = await StartupTask.GetAsync("ResourceRadarStartup");
                return ToPackagedStartupTaskState(await operation(startupTask));
            }).GetAwaiter().GetResult();
        }

        private static StartupRegistrationPackagedStartupTaskState ToPackagedStartupTaskState(StartupTaskState state)
        {
            switch (state)
            {
                case StartupTaskState.Enabled:
                    return StartupRegistrationPackagedStartupTaskState.Enabled;
                case StartupTaskState.EnabledByPolicy:
                    return StartupRegistrationPackagedStartupTaskState.EnabledByPolicy;
                case StartupTaskState.DisabledByUser:
                    return StartupRegistrationPackagedStartupTaskState.DisabledByUser;
                case StartupTaskState.DisabledByPolicy:
                    return StartupRegistrationPackagedStartupTaskState.DisabledByPolicy;
                default:
                    // StartupTaskState.Disabled and any value not listed above both map to
                    // Disabled.
                    return StartupRegistrationPackagedStartupTaskState.Disabled;
            }
        }
    }

    internal sealed class StartupRegistrationRunEntryStore : IStartupRegistrationRunEntryStore
    {
        public StartupRegistrationApplyResult Set(string exePath)
        {
            try
            {
                // CreateSubKey opens the key for writing, creating it when it does not exist yet.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run"))
                {
                    if (key == null)
                    {
                        return StartupRegistrationApplyResult.Failed("Startup run registry key could not be opened.");
                    }

                    // Overwrites any earlier value under the same name, so repeated Set calls
                    // leave one entry.
                    key.SetValue("ResourceRadar", StartupRegistrationService.CreateRunEntryValue(exePath), RegistryValueKind.String);
                    return StartupRegistrationApplyResult.Success();
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is System.Security.SecurityException)
            {
                // Only I/O, access and security exceptions are caught here; any other exception
                // propagates to the caller.
                return StartupRegistrationApplyResult.Failed("Startup run entry update failed: " + ex.Message);
            }
        }

        public StartupRegistrationApplyResult Delete()
        {
            try
            {
                // OpenSubKey returns null when the key is missing, and DeleteValue with false
                // ignores a missing value, so removing an absent entry still reports success.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run", true))
                {
                    key?.DeleteValue("ResourceRadar", false);
                    return StartupRegistrationApplyResult.Success();
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is System.Security.SecurityException)
            {
                return StartupRegistrationApplyResult.Failed("Startup run entry removal failed: " + ex.Message);
            }
        }
    }

    internal sealed class StartupRegistrationProcessRunner : IStartupRegistrationProcessRunner
    {
        public IStartupRegistrationProcess Start(ProcessStartInfo startInfo)
        {
            if (startInfo == null)
            {
                throw new ArgumentNullException("startInfo");
            }

            var process = Process.Start(startInfo);
            // Process.Start can return null when no new process is started; that case is passed on
            // as null rather than wrapped.
            return process != null ? new StartupRegistrationProcess(process) : null;
        }
    }

    internal sealed class StartupRegistrationProcess : IStartupRegistrationProcess, IDisposable
    {
        private readonly Process _process;

        public StartupRegistrationProcess(Process process)
        {
            _process = process ?? throw new ArgumentNullException("process");
        }

        public bool HasExited
        {
            get
            {
                try
                {
                    // Process.HasExited throws InvalidOperationException when no process is
                    // associated with the object; that case counts as exited.
                    return _process.HasExited;
                }
                catch (InvalidOperationException)
                {
                    return true;
                }
            }
        }

        public int ExitCode
        {
            get { return _process.ExitCode; }
        }

        public TextReader StandardOutput
        {
            // Readable only when the start info redirected output; otherwise Process throws
            // InvalidOperationException.
            get { return _process.StandardOutput; }
        }

        public TextReader StandardError
        {
            get { return _process.StandardError; }
        }

        public bool WaitForExit(int milliseconds)
        {
            return _process.WaitForExit(milliseconds);
        }

        public void KillEntireProcessTree()
        {
            try
            {
                // Kill(true) also ends descendant processes; if that is not supported, only the
                // root process is killed.
                _process.Kill(true);
            }
            catch (NotSupportedException)
            {
                _process.Kill();
            }
        }

        public void Dispose()
        {
            // Releases the Process handle only; the process itself keeps running.
            _process.Dispose();
        }
    }
}
