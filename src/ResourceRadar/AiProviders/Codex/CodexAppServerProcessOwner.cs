using System.Diagnostics;

namespace ResourceRadar.AiProviders.Codex;

internal readonly record struct CodexAppServerProcessStartResult(
    CodexAppServerProcessStartStatus Status,
    CodexExecutableLocationResult ExecutableLocation,
    ICodexAppServerProcess? Process,
    string? DetailMessage)
{
    /// <summary>
    /// True only for Started; Unsuitable and Failed both carry a null process.
    /// </summary>
    public bool IsStarted => Status == CodexAppServerProcessStartStatus.Started;

    public static CodexAppServerProcessStartResult Started(
        CodexExecutableLocationResult executableLocation,
        ICodexAppServerProcess process)
    {
        if (!executableLocation.IsFound)
        {
            throw new ArgumentException("Executable location must be Found.", nameof(executableLocation));
        }

        ArgumentNullException.ThrowIfNull(process);
        return new(
            CodexAppServerProcessStartStatus.Started,
            executableLocation,
            process,
            DetailMessage: null);
    }

    /// <summary>
    /// The detail message is copied from the location result, so the caller sees why locating
    /// failed.
    /// </summary>
    public static CodexAppServerProcessStartResult Unsuitable(CodexExecutableLocationResult executableLocation)
    {
        if (executableLocation.Status == CodexExecutableLocationStatus.Found)
        {
            throw new ArgumentException("Executable location must not be Found.", nameof(executableLocation));
        }

        return new(
            CodexAppServerProcessStartStatus.Unsuitable,
            executableLocation,
            Process: null,
            DetailMessage: executableLocation.DetailMessage);
    }

    public static CodexAppServerProcessStartResult Failed(
        CodexExecutableLocationResult executableLocation,
        string detailMessage)
    {
        if (!executableLocation.IsFound)
        {
            throw new ArgumentException("Executable location must be Found.", nameof(executableLocation));
        }

        return new(
            CodexAppServerProcessStartStatus.Failed,
            executableLocation,
            Process: null,
            DetailMessage: detailMessage);
    }
}

internal sealed class CodexAppServerProcessOwner :
    ICodexAppServerProcessOwner
{
    internal const string AppServerCommand = "app-server";
    internal const string ListenOption = "--listen";
    internal const string StdioListenTarget = "stdio://";
    /// <summary>
    /// These names are removed from the child's environment by exact match, with a case-insensitive
    /// exact fallback; variables that only share a prefix are kept.
    /// </summary>
    private static readonly string[] ScrubbedAiEnvironmentVariableNames =
    [
        "OPENAI_API_KEY",
        "OPENAI_BASE_URL",
        "OPENAI_API_BASE",
        "OPENAI_ORG_ID",
        "OPENAI_ORGANIZATION",
        "OPENAI_PROJECT",
        "OPENAI_PROJECT_ID",
        "OPENAI_CUSTOM_HEADERS",
        "OPENAI_DEFAULT_HEADERS",
        "AZURE_OPENAI_API_KEY",
        "AZURE_OPENAI_ENDPOINT",
        "AZURE_OPENAI_API_VERSION",
        "AZURE_OPENAI_AD_TOKEN",
        "ANTHROPIC_API_KEY",
        "ANTHROPIC_AUTH_TOKEN",
        "ANTHROPIC_BASE_URL",
        "ANTHROPIC_API_URL",
        "ANTHROPIC_CUSTOM_HEADERS",
        "CLAUDE_API_KEY",
        "CLAUDE_CONFIG_DIR",
        "CLAUDE_CODE_OAUTH_TOKEN",
        "CLAUDE_CODE_OAUTH_REFRESH_TOKEN",
        "CLAUDE_CODE_OAUTH_SCOPES",
        "CLAUDE_CODE_USE_BEDROCK",
        "CLAUDE_CODE_USE_VERTEX",
        "CLAUDE_CODE_USE_FOUNDRY",
        "AWS_ACCESS_KEY_ID",
        "AWS_SECRET_ACCESS_KEY",
        "AWS_SESSION_TOKEN",
        "AWS_SECURITY_TOKEN",
        "AWS_PROFILE",
        "AWS_DEFAULT_PROFILE",
        "AWS_REGION",
        "AWS_DEFAULT_REGION",
        "AWS_BEARER_TOKEN_BEDROCK",
        "BEDROCK_API_KEY",
        "BEDROCK_BASE_URL"
    ];
    private readonly ICodexExecutableLocator _executableLocator;
    private readonly ICodexChildProcessRunner _processRunner;
    private readonly object _sync = new();
    /// <summary>
    /// Either null or the last process started. An exited process stays here until CurrentProcess
    /// or Start notices and clears it.
    /// </summary>
    private CodexOwnedAppServerProcess? _currentProcess;
    private bool _disposed;

    public CodexAppServerProcessOwner()
        : this(new CodexExecutableLocator(), new CodexChildProcessRunner())
    {
    }

    internal CodexAppServerProcessOwner(
        ICodexExecutableLocator executableLocator,
        ICodexChildProcessRunner processRunner)
    {
        _executableLocator = executableLocator ?? throw new ArgumentNullException(nameof(executableLocator));
        _processRunner = processRunner ?? throw new ArgumentNullException(nameof(processRunner));
    }

    public ICodexAppServerProcess? CurrentProcess
    {
        get
        {
            // An exited process is detached under the lock and disposed outside it, so that
            // disposal never runs while other callers wait. Later reads then return null.
            CodexOwnedAppServerProcess? processToDispose = null;
            lock (_sync)
            {
                if (_currentProcess is null)
                {
                    return null;
                }

                if (!_currentProcess.HasExited)
                {
                    return _currentProcess;
                }

                processToDispose = _currentProcess;
                _currentProcess = null;
            }

            processToDispose.DisposeOwnedResources();
            return null;
        }
    }

    public CodexAppServerProcessStartResult Start(string? explicitExecutablePath = null)
    {
        // The locator and process constructor remain inside this lifetime so first-launch and
        // restart cannot publish competing owned processes or observe disposal mid-start.
        lock (_sync)
        {
            ThrowIfDisposed();

            // A running process is returned as Started without locating or launching again, so
            // repeated calls are idempotent.
            if (_currentProcess is not null)
            {
                if (!_currentProcess.HasExited)
                {
                    return CodexAppServerProcessStartResult.Started(
                        _currentProcess.ExecutableLocation,
                        _currentProcess);
                }

                // An exited process is cleared and released before relaunch, so a restart never
                // leaves two tracked processes.
                var exitedProcess = _currentProcess;
                _currentProcess = null;
                exitedProcess.DisposeOwnedResources();
            }

            var executableLocation = _executableLocator.Locate(explicitExecutablePath);
            // When no executable is found, nothing is launched and _currentProcess stays null.
            if (!executableLocation.IsFound)
            {
                return CodexAppServerProcessStartResult.Unsuitable(executableLocation);
            }

            try
            {
                var startInfo = CreateStartInfo(executableLocation.ExecutablePath!);
                var process = new CodexOwnedAppServerProcess(
                    executableLocation,
                    _processRunner.Start(startInfo));
                _currentProcess = process;
                return CodexAppServerProcessStartResult.Started(executableLocation, process);
            }
            catch (Exception exception)
            {
                return CodexAppServerProcessStartResult.Failed(
                    executableLocation,
                    exception.Message);
            }
        }
    }

    public void Stop()
    {
        // Stop does not mark the owner disposed, so a later Start launches a fresh process.
        CodexOwnedAppServerProcess? processToStop = null;
        lock (_sync)
        {
            if (_currentProcess is null)
            {
                return;
            }

            processToStop = _currentProcess;
            _currentProcess = null;
        }

        processToStop.DisposeOwnedResources();
    }

    public void Dispose()
    {
        CodexOwnedAppServerProcess? processToDispose = null;
        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }

            // After this, Start throws ObjectDisposedException, and Stop and CurrentProcess find
            // no process.
            _disposed = true;
            processToDispose = _currentProcess;
            _currentProcess = null;
        }

        processToDispose?.DisposeOwnedResources();
    }

    internal static ProcessStartInfo CreateStartInfo(string executablePath)
    {
        if (string.IsNullOrWhiteSpace(executablePath))
        {
            throw new ArgumentException("Executable path is required.", nameof(executablePath));
        }

        // UseShellExecute must be false for stream redirection to work. All three streams are
        // redirected: stdin and stdout carry the stdio session, and stderr is drained by the owned
        // process wrapper.
        var startInfo = new ProcessStartInfo(executablePath)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };

        // Each entry in ArgumentList is passed as a separate argument, so no manual quoting is
        // needed.
        startInfo.ArgumentList.Add(AppServerCommand);
        startInfo.ArgumentList.Add(ListenOption);
        startInfo.ArgumentList.Add(StdioListenTarget);
        // EnvironmentVariables starts as a copy of the current process environment, so removing
        // entries here affects only the child.
        ScrubInheritedAiEnvironment(startInfo);
        return startInfo;
    }

    internal static void ScrubInheritedAiEnvironment(ProcessStartInfo startInfo)
    {
        ArgumentNullException.ThrowIfNull(startInfo);

        foreach (var variableName in ScrubbedAiEnvironmentVariableNames)
        {
            RemoveEnvironmentVariable(startInfo, variableName);
        }
    }

    private static void RemoveEnvironmentVariable(ProcessStartInfo startInfo, string variableName)
    {
        // The exact key is tried first; the scan below runs only when it is missing.
        if (startInfo.EnvironmentVariables.ContainsKey(variableName))
        {
            startInfo.EnvironmentVariables.Remove(variableName);
            return;
        }

        // Some BCL paths retain platform casing differently from this list. Remove only a
        // case-insensitive exact match; never remove a prefix or suffix-related variable.
        string? matchedKey = null;
        // The scan stops at the first case-insensitive match, so only one key is removed per
        // listed name.
        foreach (string key in startInfo.EnvironmentVariables.Keys)
        {
            if (string.Equals(key, variableName, StringComparison.OrdinalIgnoreCase))
            {
                matchedKey = key;
                break;
            }
        }

        if (matchedKey is not null)
        {
            startInfo.EnvironmentVariables.Remove(matchedKey);
        }
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(CodexAppServerProcessOwner));
        }
    }
}
