/*
 * Holds the app settings in memory as Current, read once from a JSON file when the service is
 * built and written back through a temp-file-then-replace save. TryUpdate and TryResetToDefaults
 * diff the old and new settings, save, commit to Current and then raise SettingsChanged. Toolbar
 * position and line-area scale saves commit without raising that event. In each path the file is
 * written before Current is replaced, so a failed write leaves Current as it was and raises
 * SaveFailed instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ResourceRadar.Toolbar;

namespace ResourceRadar;

public sealed class AppSettingsChangedEventArgs : EventArgs
{
    public AppSettingsChangedEventArgs(
        AppSettings previousSettings,
        AppSettings settings,
        AppSettingsDiff diff)
    {
        ArgumentNullException.ThrowIfNull(previousSettings);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(diff);

        PreviousSettings = previousSettings;
        Settings = settings;
        Diff = diff;
    }

    public AppSettings PreviousSettings { get; }
    public AppSettings Settings { get; }
    public AppSettingsDiff Diff { get; }
}

/// <summary>
/// Carries a reason code from TrySave ("IoError", "PermissionDenied" or "Unexpected") and only the
/// exception's type name, not its message.
/// </summary>
public sealed class SettingsSaveFailedEventArgs : EventArgs
{
    public SettingsSaveFailedEventArgs(string reason, string exceptionTypeName)
    {
        Reason = reason ?? throw new ArgumentNullException(nameof(reason));
        ExceptionTypeName = exceptionTypeName ?? throw new ArgumentNullException(nameof(exceptionTypeName));
    }

    public string Reason { get; }
    public string ExceptionTypeName { get; }
}

/// <summary>
/// Pending line-area scale changes: per-source scale values and last-used times for disk and
/// network, plus an optional source key per kind that is passed to pruning as protected; the four
/// dictionaries must be non-null, and a null or blank key means no protection.
/// </summary>
internal readonly record struct PersistedLineAreaScaleUpdate(
    IReadOnlyDictionary<string, float> DiskScaleWrites,
    IReadOnlyDictionary<string, float> NetworkScaleWrites,
    IReadOnlyDictionary<string, long> DiskTouches,
    IReadOnlyDictionary<string, long> NetworkTouches,
    string? DiskProtectedSourceKey,
    string? NetworkProtectedSourceKey);

/// <summary>
/// Changed reports whether any write, touch or prune altered the data, and Saved reports whether
/// that change reached disk; (true, false) means the save failed and Current was left unchanged.
/// </summary>
internal readonly record struct PersistedLineAreaScaleSaveResult(
    bool Changed,
    bool Saved);

public sealed class SettingsService
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };
    private readonly string _settingsPath;

    public SettingsService()
        : this(GetDefaultSettingsPath())
    {
    }

    /// <summary>
    /// Load runs in the constructor and falls back to defaults on a missing or unreadable file, so
    /// Current is set before any caller can use it.
    /// </summary>
    public SettingsService(string settingsPath)
    {
        if (string.IsNullOrWhiteSpace(settingsPath))
        {
            throw new ArgumentException("Settings path must not be empty.", nameof(settingsPath));
        }

        _settingsPath = settingsPath;
        Current = Load();
    }

    public AppSettings Current { get; private set; }

    internal string SettingsPath => _settingsPath;

    public event EventHandler<AppSettingsChangedEventArgs>? SettingsChanged;
    public event EventHandler<SettingsSaveFailedEventArgs>? SaveFailed;

    /// <summary>
    /// Returns true without writing or notifying when the diff is empty, and false only when the
    /// save fails; Current is set from a clone of the input, not from the caller's instance.
    /// </summary>
    public bool TryUpdate(AppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        var updateStopwatch = DebugPerfTrace.StartStopwatch();
        var previous = Current.Clone();
        var updated = settings.Clone();
        var diff = AppSettingsDiff.Create(previous, updated);
        if (!diff.HasChanges)
        {
            return true;
        }

        var saveStopwatch = DebugPerfTrace.StartStopwatch();
        // Saving comes before the commit, so on failure neither Current nor any subscriber sees
        // the new values.
        if (!TrySave(updated))
        {
            return false;
        }

        var commitStopwatch = DebugPerfTrace.StartStopwatch();
        Current = updated.Clone();

        // Subscribers get a separate clone from the one stored in Current.
        var publishedSettings = Current.Clone();
        PublishSettingsChanged(previous, publishedSettings, diff);
        return true;
    }

    /// <summary>
    /// Unlike TryUpdate, this writes the defaults even when the diff is empty, so the file is
    /// rewritten either way; SettingsChanged is raised only when something changed.
    /// </summary>
    internal bool TryResetToDefaults()
    {
        var resetStopwatch = DebugPerfTrace.StartStopwatch();
        var previous = Current.Clone();
        var defaultSettings = new AppSettings().Clone();
        var diff = AppSettingsDiff.Create(previous, defaultSettings);
        var saveStopwatch = DebugPerfTrace.StartStopwatch();
        if (!TrySave(defaultSettings))
        {
            return false;
        }

        Current = defaultSettings.Clone();
        if (!diff.HasChanges)
        {
            return true;
        }

        var commitStopwatch = DebugPerfTrace.StartStopwatch();
        var publishedSettings = Current.Clone();
        PublishSettingsChanged(previous, publishedSettings, diff);
        return true;
    }

    /// <summary>
    /// NaN and infinities throw instead of returning false. The comparison is exact, so any
    /// difference at all triggers a save, and no SettingsChanged event is raised for position
    /// moves.
    /// </summary>
    public bool TrySaveToolbarPosition(double left, double top)
    {
        if (double.IsNaN(left) || double.IsInfinity(left))
        {
            throw new ArgumentOutOfRangeException(nameof(left), "Toolbar left must be a finite value.");
        }

        if (double.IsNaN(top) || double.IsInfinity(top))
        {
            throw new ArgumentOutOfRangeException(nameof(top), "Toolbar top must be a finite value.");
        }

        var saveStopwatch = DebugPerfTrace.StartStopwatch();
        if (Current.ToolbarLeft == left &&
            Current.ToolbarTop == top)
        {
            return true;
        }

        var updated = Current.Clone();
        updated.ToolbarLeft = left;
        updated.ToolbarTop = top;
        var persistStopwatch = DebugPerfTrace.StartStopwatch();
        if (!TrySave(updated))
        {
            return false;
        }

        CommitCurrentWithoutPublishingSettingsChanged(updated);
        return true;
    }

    internal PersistedLineAreaScaleSaveResult TrySaveLineAreaScalePersistence(PersistedLineAreaScaleUpdate update)
    {
        ArgumentNullException.ThrowIfNull(update.DiskScaleWrites);
        ArgumentNullException.ThrowIfNull(update.NetworkScaleWrites);
        ArgumentNullException.ThrowIfNull(update.DiskTouches);
        ArgumentNullException.ThrowIfNull(update.NetworkTouches);

        var updateStopwatch = DebugPerfTrace.StartStopwatch();
        // The apply and prune calls below change the dictionaries of this cloned settings object
        // in place; the clone becomes Current only after a successful save.
        var updated = Current.Clone();
        var previousDiskScales = updated.PersistedDiskLineAreaScaleMBpsBySource;
        var previousNetworkScales = updated.PersistedNetworkLineAreaScaleMbpsBySource;
        var previousDiskTouches = updated.PersistedDiskLineAreaScaleLastUsedUnixSecondsBySource;
        var previousNetworkTouches = updated.PersistedNetworkLineAreaScaleLastUsedUnixSecondsBySource;
        // The non-short-circuit | makes all four apply calls run; with || the calls after the
        // first one that reported a change would be skipped.
        var changed =
            PersistedLineAreaScaleStore.ApplyPendingScaleWrites(previousDiskScales, update.DiskScaleWrites) |
            PersistedLineAreaScaleStore.ApplyPendingScaleWrites(previousNetworkScales, update.NetworkScaleWrites) |
            PersistedLineAreaScaleStore.ApplyPendingTouches(previousDiskTouches, update.DiskTouches) |
            PersistedLineAreaScaleStore.ApplyPendingTouches(previousNetworkTouches, update.NetworkTouches);
        var now = PersistedLineAreaScaleStore.GetCurrentUnixTimeSeconds();
        // Pruning runs even when nothing was applied and can by itself make changed true; each
        // kind receives its own protected key set, or null when none was given.
        changed |=
            PersistedLineAreaScaleStore.Prune(
                previousDiskScales,
                previousDiskTouches,
                GetProtectedScaleKeys(update.DiskProtectedSourceKey),
                now) |
            PersistedLineAreaScaleStore.Prune(
                previousNetworkScales,
                previousNetworkTouches,
                GetProtectedScaleKeys(update.NetworkProtectedSourceKey),
                now);
        if (!changed)
        {
            return new PersistedLineAreaScaleSaveResult(false, false);
        }

        var saveStopwatch = DebugPerfTrace.StartStopwatch();
        if (!TrySave(updated))
        {
            return new PersistedLineAreaScaleSaveResult(true, false);
        }

        CommitCurrentWithoutPublishingSettingsChanged(updated);
        return new PersistedLineAreaScaleSaveResult(true, true);
    }

    /// <summary>
    /// Assigns the given instance directly, with no further clone and no event.
    /// </summary>
    private void CommitCurrentWithoutPublishingSettingsChanged(AppSettings updated)
    {
        ArgumentNullException.ThrowIfNull(updated);

        Current = updated;
    }

    /// <summary>
    /// Calls each subscriber on its own so that one throwing handler does not stop the rest; the
    /// returned count of handlers that threw is not used by the callers shown.
    /// </summary>
    private int PublishSettingsChanged(
        AppSettings previous,
        AppSettings settings,
        AppSettingsDiff diff)
    {
        var handler = SettingsChanged;
        if (handler == null)
        {
            return 0;
        }

        var args = new AppSettingsChangedEventArgs(previous, settings, diff);
        var throwCount = 0;
        foreach (var subscriber in handler.GetInvocationList())
        {
            try
            {
                ((EventHandler<AppSettingsChangedEventArgs>)subscriber).Invoke(this, args);
            }
            catch (Exception)
            {
                throwCount++;
            }
        }

        return throwCount;
    }

    private static string GetSubscriberName(Delegate subscriber)
    {
        var method = subscriber.Method.Name;
        var target = subscriber.Method.DeclaringType?.FullName;

        if (!string.IsNullOrWhiteSpace(target))
        {
            return $"{target}.{method}";
        }

        return method;
    }

    /// <summary>
    /// The file is read twice: once into the typed model and once as a raw JsonObject, so that keys
    /// the model cannot express can be checked. Any exception returns defaults, and a file whose
    /// JSON is the literal null also ends in defaults through the null fallback.
    /// </summary>
    private AppSettings Load()
    {
        try
        {
            if (!File.Exists(_settingsPath))
            {
                return new AppSettings();
            }

            var json = File.ReadAllText(_settingsPath);
            var loaded = JsonSerializer.Deserialize<AppSettings>(json);
            var rootObject = TryParseSettingsRoot(json);
            // The legacy GPU id is carried over only when the newer adapter id is blank.
            if (loaded != null &&
                string.IsNullOrWhiteSpace(loaded.PreferredGpuAdapterId) &&
                TryReadLegacyPreferredGpuStableId(rootObject, out var legacyPreferredGpuStableId))
            {
                loaded.LegacyPreferredGpuStableId = legacyPreferredGpuStableId;
            }
            // Called even when loaded is null, which makes it return early.
            NormalizeClaudeAutoConnectSuppression(loaded, rootObject);

            return (loaded ?? new AppSettings()).Clone();
        }
        catch (JsonException)
        {
            return new AppSettings();
        }
        catch (IOException)
        {
            return new AppSettings();
        }
        catch (UnauthorizedAccessException)
        {
            return new AppSettings();
        }
        catch (Exception)
        {
            return new AppSettings();
        }
    }

    /// <summary>
    /// Writes to a .tmp file first, so a failed serialize or write never truncates the real file.
    /// The finally block removes any leftover temp file in every outcome, and a failure raises
    /// SaveFailed with a reason code and returns false.
    /// </summary>
    private bool TrySave(AppSettings settings)
    {
        var tempPath = _settingsPath + ".tmp";
        var backupPath = _settingsPath + ".bak";

        try
        {
            var directory = Path.GetDirectoryName(_settingsPath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var json = JsonSerializer.Serialize(settings, JsonOptions);
            File.WriteAllText(tempPath, json, Encoding.UTF8);

            if (File.Exists(_settingsPath))
            {
                // File.Replace needs an existing destination, which is why a first save uses Move
                // instead; the .bak copy it makes is deleted right after.
                File.Replace(tempPath, _settingsPath, backupPath, ignoreMetadataErrors: true);
                TryDeleteFile(backupPath);
            }
            else
            {
                File.Move(tempPath, _settingsPath);
            }

            return true;
        }
        catch (IOException ex)
        {
            RaiseSaveFailed("IoError", ex);
            return false;
        }
        catch (UnauthorizedAccessException ex)
        {
            RaiseSaveFailed("PermissionDenied", ex);
            return false;
        }
        catch (Exception ex)
        {
            RaiseSaveFailed("Unexpected", ex);
            return false;
        }
        finally
        {
            TryDeleteFile(tempPath);
        }
    }

    /// <summary>
    /// Exceptions from SaveFailed handlers are swallowed, so a throwing subscriber cannot turn a
    /// failed save into an exception for the callers of TrySave.
    /// </summary>
    private void RaiseSaveFailed(string reason, Exception ex)
    {
        try
        {
            SaveFailed?.Invoke(this, new SettingsSaveFailedEventArgs(
                reason,
                ex.GetType().Name));
        }
        catch (Exception)
        {
        }
    }

    private static string GetDefaultSettingsPath()
    {
        return Path.Combine(
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ResourceRadar"),
            "settings.json");
    }

    /// <summary>
    /// Example: " disk0 " gives ["disk0"], while null, empty or whitespace gives null.
    /// </summary>
    private static IReadOnlyCollection<string>? GetProtectedScaleKeys(string? sourceKey)
    {
        return string.IsNullOrWhiteSpace(sourceKey)
            ? null
            : [sourceKey.Trim()];
    }

    /// <summary>
    /// A root that is not a JSON object, such as an array, gives null; a parse exception is left
    /// for Load to catch.
    /// </summary>
    private static JsonObject? TryParseSettingsRoot(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        return JsonNode.Parse(json) as JsonObject;
    }

    /// <summary>
    /// Suppression is set only when the file has no ClaudeAutoConnectSuppressed key and
    /// ClaudeServiceEnabled is a JSON boolean false. Example: {"ClaudeServiceEnabled": false} sets
    /// it to true, while true, a string "false" or a missing key leaves it unchanged.
    /// </summary>
    private static void NormalizeClaudeAutoConnectSuppression(AppSettings? settings, JsonObject? root)
    {
        if (settings == null ||
            root == null ||
            HasJsonProperty(root, nameof(AppSettings.ClaudeAutoConnectSuppressed)) ||
            !TryReadBooleanProperty(root, "ClaudeServiceEnabled", out var claudeServiceWasEnabled) ||
            claudeServiceWasEnabled)
        {
            return;
        }

        settings.ClaudeAutoConnectSuppressed = true;
    }

    /// <summary>
    /// Returns the trimmed PreferredGpuStableId value; when the key is absent, null or blank it
    /// returns false with an empty out value.
    /// </summary>
    private static bool TryReadLegacyPreferredGpuStableId(JsonObject? root, out string legacyStableId)
    {
        legacyStableId = string.Empty;
        if (root == null || !root.TryGetPropertyValue("PreferredGpuStableId", out var node))
        {
            return false;
        }

        var candidate = node?.GetValue<string>();
        if (string.IsNullOrWhiteSpace(candidate))
        {
            return false;
        }

        legacyStableId = candidate.Trim();
        return legacyStableId.Length > 0;
    }

    private static bool HasJsonProperty(JsonObject root, string propertyName)
    {
        return root.TryGetPropertyValue(propertyName, out _);
    }

    /// <summary>
    /// Only a real JSON boolean counts: a string "true" or a number fails, and value stays false.
    /// </summary>
    private static bool TryReadBooleanProperty(JsonObject root, string propertyName, out bool value)
    {
        value = false;
        return root.TryGetPropertyValue(propertyName, out var node) &&
               node is JsonValue jsonValue &&
               jsonValue.TryGetValue<bool>(out value);
    }

    /// <summary>
    /// Best effort: both a missing file and a failed delete are ignored.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception)
        {
        }
    }
}
