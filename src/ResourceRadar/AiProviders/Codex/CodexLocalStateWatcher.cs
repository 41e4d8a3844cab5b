/*
 * Watches the user profile for the .codex directory and, while it exists, each file listed in
 * RootFileNames inside it, reporting changes through the Changed event. A presence watcher on the
 * profile folder rebuilds the per-file watchers whenever .codex is created, deleted or renamed, so
 * file watching keeps working if the directory appears later or is recreated. All watcher creation
 * and disposal happens under one lock, and nothing is reported until Start is called. Events come
 * from FileSystemWatcher callbacks, so Changed is raised on the watchers' threads, not on the
 * caller's.
 */
using System.IO;

namespace ResourceRadar.AiProviders.Codex;

/// <summary>
/// Carries the affected path and the kind of watcher that saw it; the kind defaults to Unknown when
/// the source cannot be told.
/// </summary>
internal sealed class CodexLocalStateChangedEventArgs : EventArgs
{
    public CodexLocalStateChangedEventArgs(
        string fullPath,
        CodexLocalStateChangeKind changeKind = CodexLocalStateChangeKind.Unknown)
    {
        FullPath = fullPath;
        ChangeKind = changeKind;
    }

    public string FullPath { get; }

    public CodexLocalStateChangeKind ChangeKind { get; }
}

internal sealed class CodexLocalStateWatcher : IDisposable
{
    private readonly string _userProfilePath;
    private readonly Action<string>? _trace;
    private readonly object _watcherLock = new();
    /// <summary>
    /// Holds one watcher for each name in RootFileNames that started successfully, and is empty
    /// while .codex is missing; it is only touched under _watcherLock.
    /// </summary>
    private readonly List<FileSystemWatcher> _codexRootFileWatchers = new();
    /// <summary>
    /// Watches the profile folder for a child directory named .codex; it is null before Start,
    /// after Dispose, or when the profile folder is missing or the watcher failed to start.
    /// </summary>
    private FileSystemWatcher? _codexPresenceWatcher;
    private bool _disposed;

    /// <summary>
    /// Each name gets its own watcher; a new name also needs a case in ResolveChangeKind, or its
    /// events arrive as Unknown.
    /// </summary>
    internal static IReadOnlyList<string> RootFileNames { get; } =
    [
        "auth.json",
    ];

    public event EventHandler<CodexLocalStateChangedEventArgs>? Changed;

    public CodexLocalStateWatcher(Action<string>? trace = null)
        : this(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), trace)
    {
    }

    /// <summary>
    /// A null path throws, but a missing folder is accepted and simply produces no watchers.
    /// </summary>
    internal CodexLocalStateWatcher(string userProfilePath, Action<string>? trace = null)
    {
        _userProfilePath = userProfilePath ?? throw new ArgumentNullException(nameof(userProfilePath));
        _trace = trace;
    }

    /// <summary>
    /// The presence watcher starts before .codex is looked for, so a directory created between the
    /// two steps still triggers a refresh. Calling Start again replaces the existing watchers;
    /// after Dispose it throws ObjectDisposedException.
    /// </summary>
    public void Start()
    {
        ThrowIfDisposed();
        InitializePresenceWatching();
        RefreshWatchers();
    }

    /// <summary>
    /// The flag is set under the same lock that refreshes take, so a refresh racing with disposal
    /// sees it and creates no new watchers; a second call does nothing.
    /// </summary>
    public void Dispose()
    {
        lock (_watcherLock)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            DisposePresenceWatcher();
            DisposeRootContentWatchers();
        }
    }

    private string GetCodexRootPath()
    {
        return Path.Combine(_userProfilePath, ".codex");
    }

    private void InitializePresenceWatching()
    {
        lock (_watcherLock)
        {
            // Drops any earlier presence watcher first, so repeated Start calls never leave two
            // watchers subscribed.
            DisposePresenceWatcher();
            if (_disposed || !Directory.Exists(_userProfilePath))
            {
                return;
            }

            try
            {
                // The filter matches only the entry named .codex directly under the profile, and
                // DirectoryName limits notifications to directory-name changes.
                _codexPresenceWatcher = new FileSystemWatcher(_userProfilePath, ".codex")
                {
                    NotifyFilter = NotifyFilters.DirectoryName,
                };
                _codexPresenceWatcher.Created += OnCodexPresenceChanged;
                _codexPresenceWatcher.Deleted += OnCodexPresenceChanged;
                _codexPresenceWatcher.Renamed += OnCodexPresenceRenamed;
                _codexPresenceWatcher.EnableRaisingEvents = true;
            }
            catch (Exception ex)
            {
                // The failure is traced, not thrown, and no presence watcher is left, so .codex
                // appearing later is not noticed.
                Trace($"CodexRootWatcher: failed to start: {ex.Message}");
            }
        }
    }

    private void RefreshWatchers()
    {
        lock (_watcherLock)
        {
            // The old file watchers are always torn down first, so a deleted .codex leaves none
            // behind and a recreated one gets fresh watchers bound to the new directory.
            DisposeRootContentWatchers();
            if (_disposed)
            {
                return;
            }

            var codexRootPath = GetCodexRootPath();
            if (!Directory.Exists(codexRootPath))
            {
                return;
            }

            foreach (var fileName in RootFileNames)
            {
                // A watcher that fails to start is skipped while the others still run.
                var watcher = CreateSingleFileWatcher(codexRootPath, fileName, $"CodexRootFileWatcher({fileName})");
                if (watcher != null)
                {
                    _codexRootFileWatchers.Add(watcher);
                }
            }
        }
    }

    private FileSystemWatcher? CreateSingleFileWatcher(string directoryPath, string fileName, string watcherName)
    {
        try
        {
            // The filter is the bare file name, which ResolveChangeKind reads back later to tell
            // which file fired.
            var watcher = new FileSystemWatcher(directoryPath, fileName)
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
            };
            watcher.Created += OnCodexWatchedPathChanged;
            watcher.Changed += OnCodexWatchedPathChanged;
            watcher.Deleted += OnCodexWatchedPathChanged;
            watcher.Renamed += OnCodexWatchedPathRenamed;
            watcher.EnableRaisingEvents = true;
            return watcher;
        }
        catch (Exception ex)
        {
            Trace($"{watcherName}: failed to start: {ex.Message}");
            return null;
        }
    }

    private void DisposePresenceWatcher()
    {
        if (_codexPresenceWatcher == null)
        {
            return;
        }

        // Events are switched off and handlers detached before Dispose, so no callback runs on a
        // watcher that is being torn down.
        _codexPresenceWatcher.EnableRaisingEvents = false;
        _codexPresenceWatcher.Created -= OnCodexPresenceChanged;
        _codexPresenceWatcher.Deleted -= OnCodexPresenceChanged;
        _codexPresenceWatcher.Renamed -= OnCodexPresenceRenamed;
        _codexPresenceWatcher.Dispose();
        _codexPresenceWatcher = null;
    }

    private void DisposeRootContentWatchers()
    {
        foreach (var watcher in _codexRootFileWatchers)
        {
            watcher.EnableRaisingEvents = false;
            watcher.Created -= OnCodexWatchedPathChanged;
            watcher.Changed -= OnCodexWatchedPathChanged;
            watcher.Deleted -= OnCodexWatchedPathChanged;
            watcher.Renamed -= OnCodexWatchedPathRenamed;
            watcher.Dispose();
        }

        _codexRootFileWatchers.Clear();
    }

    /// <summary>
    /// Runs on a watcher thread and re-enters the lock through RefreshWatchers, so it waits while
    /// Start or Dispose holds it. The file watchers are rebuilt before Changed is raised, so a
    /// listener sees the new watching state.
    /// </summary>
    private void OnCodexPresenceChanged(object sender, FileSystemEventArgs e)
    {
        if (_disposed)
        {
            return;
        }

        RefreshWatchers();
        RaiseChanged(e.FullPath, CodexLocalStateChangeKind.CodexRootLifecycle);
    }

    private void OnCodexPresenceRenamed(object sender, RenamedEventArgs e)
    {
        if (_disposed)
        {
            return;
        }

        RefreshWatchers();
        RaiseChanged(e.FullPath, CodexLocalStateChangeKind.CodexRootLifecycle);
    }

    private void OnCodexWatchedPathChanged(object sender, FileSystemEventArgs e)
    {
        if (_disposed)
        {
            return;
        }

        // The sender is the watcher that fired, and its Filter identifies the file.
        RaiseChanged(e.FullPath, ResolveChangeKind(sender as FileSystemWatcher));
    }

    private void OnCodexWatchedPathRenamed(object sender, RenamedEventArgs e)
    {
        if (_disposed)
        {
            return;
        }

        // For a rename the reported path is the new full path.
        RaiseChanged(e.FullPath, ResolveChangeKind(sender as FileSystemWatcher));
    }

    /// <summary>
    /// Maps a watcher's filter back to a change kind; a sender that is not a watcher, or a filter
    /// with no case, gives Unknown.
    /// </summary>
    private static CodexLocalStateChangeKind ResolveChangeKind(FileSystemWatcher? watcher)
    {
        if (watcher == null)
        {
            return CodexLocalStateChangeKind.Unknown;
        }

        return watcher.Filter switch
        {
            "auth.json" => CodexLocalStateChangeKind.AuthFile,
            _ => CodexLocalStateChangeKind.Unknown,
        };
    }

    private void RaiseChanged(string fullPath, CodexLocalStateChangeKind changeKind = CodexLocalStateChangeKind.Unknown)
    {
        // Handlers run synchronously on the raising thread, and an exception from one propagates
        // out of the watcher callback.
        Changed?.Invoke(this, new CodexLocalStateChangedEventArgs(fullPath, changeKind));
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
    }

    private void Trace(string message)
    {
        _trace?.Invoke(message);
    }
}
