/*
 * Builds coarse, bucketed facts about the running app and machine for a diagnostics report, and
 * also handles the settings window's keyboard input, AI-usage service subscriptions, version text
 * and pending temperature previews. Hardware temperature support comes from a live sensor capture
 * run under a timeout, with a previously written artifact as the fallback; that fallback is kept
 * only when its status is parsed or stale. Environment facts such as file presence, install
 * location, uptime, power, display scale and monitor count are mapped to fixed category strings,
 * and the resolvers turn failures into "unknown" or a similar label instead of throwing. Service
 * and discovery events can arrive off the UI thread, so their handlers marshal to the window's
 * dispatcher and check the closing and refreshing flags again before touching controls.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text.Json;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Shell;
using System.Windows.Threading;
using SysDiagnostics = System.Diagnostics;
using SysTimers = System.Timers;
using ResourceRadar.AiProviders.Claude;
using ResourceRadar.AiProviders.Codex;
using ResourceRadar.Compatibility;
using ResourceRadar.Diagnostics;
using ResourceRadar.Hardware;
using ResourceRadar.SettingsUi;
using ResourceRadar.Security;
using ResourceRadar.Toolbar;
using WinForms = System.Windows.Forms;

namespace ResourceRadar;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Both providers are validated first, so a null argument throws ArgumentNullException instead
    /// of producing a fallback summary. Choosing between the live and fallback results, and
    /// applying the timeout, is left to the coordinator that is created for this call.
    /// </summary>
    internal static DiagnosticsHardwareTemperatureArtifactSummary BuildBoundedHardwareTemperatureSupportSummary(
        Func<DiagnosticsHardwareTemperatureArtifactSummary> liveSummaryProvider,
        Func<DiagnosticsHardwareTemperatureArtifactSummary> fallbackSummaryProvider,
        TimeSpan timeout)
    {
        ArgumentNullException.ThrowIfNull(liveSummaryProvider);
        ArgumentNullException.ThrowIfNull(fallbackSummaryProvider);

        DiagnosticsHardwareTemperatureSupportProbeCoordinator coordinator = new();
        return coordinator.BuildSummary(liveSummaryProvider, fallbackSummaryProvider, timeout);
    }

    /// <summary>
    /// Produces the summary used when the live probe fails. A fallback artifact is reused only when
    /// its status is "parsed" or "stale", and it is then relabelled with
    /// artifactFallbackSummarySource. Any other status, including a null status read as empty, and
    /// any provider exception other than cancellation or out-of-memory, produce the Unreadable
    /// template tagged with failureSummarySource and a forced requirement source.
    /// </summary>
    internal static DiagnosticsHardwareTemperatureArtifactSummary BuildHardwareTemperatureProbeFailureSummary(
        Func<DiagnosticsHardwareTemperatureArtifactSummary> fallbackSummaryProvider,
        string failureSummarySource,
        string artifactFallbackSummarySource = "artifactFallback")
    {
        try
        {
            DiagnosticsHardwareTemperatureArtifactSummary fallbackSummary = fallbackSummaryProvider();
            string fallbackStatus = fallbackSummary.SummaryStatus ?? string.Empty;
            if (fallbackStatus == "parsed" ||
                fallbackStatus == "stale")
            {
                // Marks the reused artifact summary so the report shows it came from the fallback
                // path rather than from the live probe.
                fallbackSummary.SummarySource = artifactFallbackSummarySource;
                return fallbackSummary;
            }
        }
        catch (Exception exception) when (
            !(exception is OperationCanceledException) &&
            !(exception is OutOfMemoryException))
        {
        }

        // The with expression copies the static Unreadable template, so the shared template keeps
        // its original values for other callers.
        return DiagnosticsHardwareTemperatureArtifactSummary.Unreadable with
        {
            SummarySource = failureSummarySource,
            TemperatureRequirementSource = "supportProbeForced"
        };
    }

    /// <summary>
    /// Runs a one-off hardware capture using a monitor service that is disposed when the method
    /// returns. The capture options pin GetUtcNow to generatedUtc, which is the same instant later
    /// passed to the collector, so the report and its summary measure ages from one clock value.
    /// The options also set ForceTemperatureSupportRequirements.
    /// </summary>
    private static DiagnosticsHardwareTemperatureArtifactSummary BuildLiveHardwareTemperatureSupportSummary(
        DateTime generatedUtc,
        AppSettings representedSettings)
    {
        using HardwareMonitorService service = new(500, (SettingsService?)null);
        return DiagnosticsHardwareTemperatureArtifactSummaryCollector.CollectFromReport(
            service.CaptureHardwareTemperatureDiagnostics(
                representedSettings,
                new HardwareTemperatureDiagnosticsCaptureOptions
                {
                    ForceTemperatureSupportRequirements = true,
                    GetUtcNow = () => generatedUtc
                }),
            generatedUtc);
    }

    /// <summary>
    /// Reads the previously written temperature artifact from its default location. Every exception
    /// except cancellation and out-of-memory becomes the Unreadable summary, so a missing or
    /// corrupt artifact never aborts the diagnostics build.
    /// </summary>
    private static DiagnosticsHardwareTemperatureArtifactSummary BuildFallbackHardwareTemperatureArtifactSummary(
        DateTime generatedUtc)
    {
        try
        {
            return DiagnosticsHardwareTemperatureArtifactSummaryCollector.CollectFromDefaultLocation(generatedUtc);
        }
        catch (Exception exception) when (
            !(exception is OperationCanceledException) &&
            !(exception is OutOfMemoryException))
        {
            return DiagnosticsHardwareTemperatureArtifactSummary.Unreadable;
        }
    }

    /// <summary>
    /// Describes a known artifact file from metadata alone: whether it exists, a size bucket and an
    /// age bucket. The file's contents are never opened. Absent files get fixed placeholder values.
    /// Permission and I/O failures map to separate reasons, and any other exception maps to
    /// "unknown". Example: a 100,000-byte file last written three hours before generatedUtc gives
    /// "under512KB" and "under1Day".
    /// </summary>
    private static DiagnosticsKnownArtifactMetadata BuildDiagnosticsKnownArtifactMetadata(
        string label,
        string path,
        DateTime generatedUtc)
    {
        try
        {
            FileInfo fileInfo = new(path);
            if (!fileInfo.Exists)
            {
                return new DiagnosticsKnownArtifactMetadata(
                    label,
                    "absent",
                    "zero",
                    "notApplicable",
                    "notApplicable",
                    "absent");
            }

            return new DiagnosticsKnownArtifactMetadata(
                label,
                "exists",
                FormatDiagnosticsSizeBucket(fileInfo.Length),
                FormatDiagnosticsAgeBucket(
                    DiagnosticsTimestamp.NormalizeUtc(generatedUtc) -
                    DiagnosticsTimestamp.NormalizeUtc(fileInfo.LastWriteTimeUtc)),
                "notRead",
                "metadataOnly");
        }
        catch (UnauthorizedAccessException)
        {
            return DiagnosticsKnownArtifactMetadata.Unavailable(label, "permissionDenied");
        }
        catch (IOException)
        {
            return DiagnosticsKnownArtifactMetadata.Unavailable(label, "readFailed");
        }
        catch
        {
            // Any other exception is reported as "unknown" instead of escaping into the caller's
            // report assembly.
            return DiagnosticsKnownArtifactMetadata.Unavailable(label, "unknown");
        }
    }

    /// <summary>
    /// Builds a path under the per-user local application data folder, inside a ResourceRadar
    /// subfolder. Nothing is created or checked on disk here.
    /// </summary>
    private static string GetResourceRadarLocalAppDataPath(string fileName)
    {
        return System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ResourceRadar",
            fileName);
    }

    /// <summary>
    /// Returns "exists", the caller-chosen missingValue, or a failure label. Blank paths return
    /// "unknown" before File.Exists is called. File.Exists already returns false for most bad input
    /// rather than throwing, so the catch branches handle whatever exceptions remain.
    /// </summary>
    private static string ResolveDiagnosticsFileHealth(string path, string missingValue)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return "unknown";
        }

        try
        {
            return System.IO.File.Exists(path) ? "exists" : missingValue;
        }
        catch (UnauthorizedAccessException)
        {
            return "permissionDenied";
        }
        catch (IOException)
        {
            return "readFailed";
        }
        catch
        {
            return "unknown";
        }
    }

    private static string ResolveDiagnosticsStorageRootKind(string settingsPath)
    {
        if (string.IsNullOrWhiteSpace(settingsPath))
        {
            return "unknown";
        }

        // GetDirectoryName returns null for a root path and an empty string for a bare file name,
        // and both cases fall to "unknown".
        string? directory = System.IO.Path.GetDirectoryName(settingsPath);
        if (string.IsNullOrWhiteSpace(directory))
        {
            return "unknown";
        }

        string defaultRootPath = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ResourceRadar");
        return string.Equals(
            directory.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar),
            defaultRootPath.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar),
            StringComparison.OrdinalIgnoreCase)
            ? "localAppDataResourceRadar"
            : "customSettingsPath";
    }

    /// <summary>
    /// The install type is inferred only from the base directory's location: a path under either
    /// Program Files folder counts as "installer", and anything else counts as "portable". A
    /// failure while looking up the folders gives "unknown".
    /// </summary>
    private static string ResolveDiagnosticsInstallTypeCategory()
    {
        try
        {
            string applicationPath = AppContext.BaseDirectory;
            string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);

            return PathStartsWith(applicationPath, programFiles) || PathStartsWith(applicationPath, programFilesX86)
                ? "installer"
                : "portable";
        }
        catch
        {
            return "unknown";
        }
    }

    /// <summary>
    /// Compares the two paths as plain strings, case-insensitively, after trimming trailing
    /// separators. Blank inputs return false; without that guard, a blank parent would trim to
    /// nothing and prefix-match every path.
    /// </summary>
    private static bool PathStartsWith(string path, string parent)
    {
        return !string.IsNullOrWhiteSpace(path) &&
               !string.IsNullOrWhiteSpace(parent) &&
               path
                   .TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar)
                   .StartsWith(
                       parent.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar),
                       StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Buckets process uptime from the process start time to generatedUtc. Each boundary is an
    /// exclusive upper limit: 4 minutes 59 seconds gives under5Minutes, exactly 30 minutes gives
    /// under2Hours, and 25 hours gives over1Day. A generatedUtc earlier than the start time also
    /// lands in under5Minutes. If the process information cannot be read, the result is "unknown".
    /// </summary>
    private static string ResolveDiagnosticsUptimeBucket(DateTime generatedUtc)
    {
        try
        {
            // Process.StartTime is local time, so it is converted to UTC to match the report
            // timestamp before the subtraction.
            DateTime startUtc = Process.GetCurrentProcess().StartTime.ToUniversalTime();
            TimeSpan age = DiagnosticsTimestamp.NormalizeUtc(generatedUtc) - startUtc;
            if (age < TimeSpan.Zero || age < TimeSpan.FromMinutes(5))
            {
                return "under5Minutes";
            }

            if (age < TimeSpan.FromMinutes(30))
            {
                return "under30Minutes";
            }

            if (age < TimeSpan.FromHours(2))
            {
                return "under2Hours";
            }

            if (age < TimeSpan.FromHours(12))
            {
                return "under12Hours";
            }

            if (age < TimeSpan.FromDays(1))
            {
                return "under1Day";
            }

            return "over1Day";
        }
        catch
        {
            return "unknown";
        }
    }

    /// <summary>
    /// Windows 11 is tested first, so if both helpers report true the result is windows11. A system
    /// matching neither helper is reported as "unsupported".
    /// </summary>
    private static string ResolveDiagnosticsOsSupportCategory()
    {
        if (OsVersionHelper.IsWindows11)
        {
            return "windows11";
        }

        return OsVersionHelper.IsWindows10 ? "windows10" : "unsupported";
    }

    /// <summary>
    /// Infers the machine type from the battery flag of the system power status. The no-battery
    /// value means desktop, the unknown value means unknown, and every other flag value means
    /// laptop. If the native call reports failure, or throws, the result is "unknown".
    /// </summary>
    private static string ResolveDiagnosticsMachineTypeCategory()
    {
        try
        {
            if (!GetSystemPowerStatus(out DiagnosticsSystemPowerStatus status))
            {
                return "unknown";
            }

            return status.BatteryFlag switch
            {
                DiagnosticsBatteryNoSystemBattery => "desktop",
                DiagnosticsBatteryUnknown => "unknown",
                _ => "laptop"
            };
        }
        catch
        {
            return "unknown";
        }
    }

    /// <summary>
    /// Reads the AC line status from the same power query: offline maps to battery, online maps to
    /// plugged, and any other value maps to unknown.
    /// </summary>
    private static string ResolveDiagnosticsPowerModeCategory()
    {
        try
        {
            if (!GetSystemPowerStatus(out DiagnosticsSystemPowerStatus status))
            {
                return "unknown";
            }

            return status.ACLineStatus switch
            {
                DiagnosticsPowerAcLineOffline => "battery",
                DiagnosticsPowerAcLineOnline => "plugged",
                _ => "unknown"
            };
        }
        catch
        {
            return "unknown";
        }
    }

    /// <summary>
    /// Converts a display scale factor to a rounded percent and then to a bucket. For example, 1.25
    /// becomes 125 and gives "100-149", 1.5 becomes 150 and gives "150-199", and 0.9 becomes 90 and
    /// gives "under100". NaN, infinite, zero and negative scales are "unknown".
    /// </summary>
    private static string FormatDiagnosticsScaleBucket(double scale)
    {
        if (double.IsNaN(scale) || double.IsInfinity(scale) || scale <= 0)
        {
            return "unknown";
        }

        int percent = (int)Math.Round(scale * 100);
        if (percent < 100)
        {
            return "under100";
        }

        if (percent < 150)
        {
            return "100-149";
        }

        if (percent < 200)
        {
            return "150-199";
        }

        if (percent < 250)
        {
            return "200-249";
        }

        return "250Plus";
    }

    /// <summary>
    /// Reads the monitor count from GetSystemMetrics. A result of zero or less, which is what the
    /// call returns on failure, maps to "unknown". Three and four monitors share one bucket, and
    /// five or more map to "5Plus".
    /// </summary>
    private static string FormatDiagnosticsMonitorCountBucket()
    {
        try
        {
            int count = GetSystemMetrics(DiagnosticsSystemMetricMonitorCount);
            if (count <= 0)
            {
                return "unknown";
            }

            if (count == 1)
            {
                return "1";
            }

            if (count == 2)
            {
                return "2";
            }

            if (count <= 4)
            {
                return "3-4";
            }

            return "5Plus";
        }
        catch
        {
            return "unknown";
        }
    }

    /// <summary>
    /// The byte thresholds are 64 KiB (65,536) and 512 KiB (524,288), and both are exclusive, so a
    /// file of exactly 65,536 bytes is "under512KB". A zero or negative length maps to "zero".
    /// </summary>
    private static string FormatDiagnosticsSizeBucket(long bytes)
    {
        if (bytes <= 0)
        {
            return "zero";
        }

        if (bytes < 65_536)
        {
            return "under64KB";
        }

        if (bytes < 524_288)
        {
            return "under512KB";
        }

        return "over512KB";
    }

    /// <summary>
    /// Every boundary is an exclusive upper limit, so exactly one hour gives under1Day and exactly
    /// seven days gives over7Days. Negative ages, meaning timestamps after the report time, map to
    /// "future".
    /// </summary>
    private static string FormatDiagnosticsAgeBucket(TimeSpan age)
    {
        if (age < TimeSpan.Zero)
        {
            return "future";
        }

        if (age < TimeSpan.FromHours(1))
        {
            return "under1Hour";
        }

        if (age < TimeSpan.FromDays(1))
        {
            return "under1Day";
        }

        if (age < TimeSpan.FromDays(7))
        {
            return "under7Days";
        }

        return "over7Days";
    }

    /// <summary>
    /// Assembles the resource-box projection input from the current window state. Disk and network
    /// labels come from their combo boxes when those exist, and otherwise from the represented
    /// settings. The GPU field receives only a state hint rather than a device label, the CPU
    /// summary has the form "logical=8", and DiskSummary is always Unknown at this stage. The
    /// settings are passed as a clone instead of the caller's instance.
    /// </summary>
    private DiagnosticsResourceBoxProjectionInput BuildDiagnosticsResourceBoxInput(
        DateTime generatedUtc,
        AppSettings representedSettings)
    {
        return new DiagnosticsResourceBoxProjectionInput
        {
            GeneratedAtUtc = generatedUtc,
            Settings = representedSettings.Clone(),
            Snapshot = CaptureDiagnosticsMetricSnapshot(),
            DeviceSnapshot = _detectedDeviceSnapshot,
            CpuCoreSummary = "logical=" + Environment.ProcessorCount.ToString(CultureInfo.InvariantCulture),
            SafeDiskSourceLabel = ResolveSelectedSourceLabel(DiskComboBox, SafeReadSelectedDiskSourceValue(representedSettings)),
            SafeNetworkSourceLabel = ResolveSelectedSourceLabel(NetworkComboBox, SafeReadSelectedNetworkSourceValue(representedSettings)),
            SafeGpuSelectionStateHint = ResolveSafeGpuSelectionStateHint(
                GpuComboBox,
                ReadVisibleGpuSelectionForUi(representedSettings)),
            DiskSummary = DiagnosticsDiskCapacitySummary.Unknown
        };
    }

    /// <summary>
    /// Calls the injected snapshot provider. Any exception yields default(MetricSnapshot), so a
    /// failing metric read leaves empty metrics instead of stopping the diagnostics build.
    /// </summary>
    private MetricSnapshot CaptureDiagnosticsMetricSnapshot()
    {
        try
        {
            return _diagnosticsMetricSnapshotProvider();
        }
        catch
        {
            return default;
        }
    }

    /// <summary>
    /// When the disk combo box is null, the stored SelectedDiskInstance is used in place of the
    /// control's current selection.
    /// </summary>
    private string SafeReadSelectedDiskSourceValue(AppSettings representedSettings)
    {
        return DiskComboBox is null
            ? representedSettings.SelectedDiskInstance
            : ReadSelectedDiskSourceValue();
    }

    /// <summary>
    /// Uses the same fallback as the disk case: without the network combo box, the stored
    /// SelectedNetworkAdapter is used.
    /// </summary>
    private string SafeReadSelectedNetworkSourceValue(AppSettings representedSettings)
    {
        return NetworkComboBox is null
            ? representedSettings.SelectedNetworkAdapter
            : ReadSelectedNetworkSourceValue();
    }

    /// <summary>
    /// Looks up a label in this order: the selected item's non-blank Display, then the Display of
    /// the first option whose Value equals selectedValue by ordinal comparison, then the raw
    /// selectedValue. A null combo box returns selectedValue directly.
    /// </summary>
    private static string? ResolveSelectedSourceLabel(
        ComboBox comboBox,
        string? selectedValue)
    {
        if (comboBox is null)
        {
            return selectedValue;
        }

        if (comboBox.SelectedItem is SettingsOptionItem selectedOption &&
            !string.IsNullOrWhiteSpace(selectedOption.Display))
        {
            return selectedOption.Display;
        }

        foreach (SettingsOptionItem option in GetSourceOptions(comboBox))
        {
            if (string.Equals(option.Value, selectedValue, StringComparison.Ordinal) &&
                !string.IsNullOrWhiteSpace(option.Display))
            {
                return option.Display;
            }
        }

        return selectedValue;
    }

    /// <summary>
    /// Maps the GPU selection to a coarse state hint. A blank value gives chooseNotConfigured, and
    /// a label containing "ambiguous" in any letter case gives selectedDeviceAmbiguous. The two
    /// "Previously selected GPU" labels are also checked with the provider's ambiguity test. Only
    /// the "(missing)" variant becomes selectedDeviceMissing, so the plain label falls through to
    /// selectedDeviceConfigured when it is not ambiguous, as does any other label.
    /// </summary>
    private static string ResolveSafeGpuSelectionStateHint(
        ComboBox comboBox,
        string? selectedValue)
    {
        if (string.IsNullOrWhiteSpace(selectedValue))
        {
            return "chooseNotConfigured";
        }

        string displayLabel = ResolveSelectedSourceLabel(comboBox, selectedValue) ?? string.Empty;
        if (displayLabel.Contains("ambiguous", StringComparison.OrdinalIgnoreCase))
        {
            return "selectedDeviceAmbiguous";
        }

        bool missingPreviouslySelectedGpu = string.Equals(
            displayLabel,
            "Previously selected GPU (missing)",
            StringComparison.Ordinal);
        bool previouslySelectedGpu = string.Equals(
            displayLabel,
            "Previously selected GPU",
            StringComparison.Ordinal);

        if (missingPreviouslySelectedGpu || previouslySelectedGpu)
        {
            if (SettingsSourceOptionsProvider.IsAmbiguousGpuSelection(selectedValue))
            {
                return "selectedDeviceAmbiguous";
            }

            if (missingPreviouslySelectedGpu)
            {
                return "selectedDeviceMissing";
            }
        }

        return "selectedDeviceConfigured";
    }

    /// <summary>
    /// Any architecture other than x64, Arm64 and x86, such as 32-bit Arm, is reported as
    /// "unknown".
    /// </summary>
    private static string ResolveProcessArchitecture()
    {
        return RuntimeInformation.ProcessArchitecture switch
        {
            Architecture.X64 => "x64",
            Architecture.Arm64 => "arm64",
            Architecture.X86 => "x86",
            _ => "unknown"
        };
    }

    /// <summary>
    /// Checks whether the current Windows identity is in the built-in Administrators role, and
    /// disposes the identity afterwards. Under UAC, a non-elevated administrator token is not in
    /// that role, so it reports standardUser. Any failure gives "unknown".
    /// </summary>
    private static string ResolveDiagnosticsProcessElevation()
    {
        try
        {
            using WindowsIdentity identity = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator)
                ? "elevated"
                : "standardUser";
        }
        catch
        {
            return "unknown";
        }
    }

    private static string? GetTextBlockText(TextBlock? textBlock)
    {
        return textBlock?.Text;
    }

    /// <summary>
    /// On Escape, an open settings modal is closed first, and the window itself closes only when no
    /// modal is open. Both paths mark the key handled. Because this is a preview handler, it runs
    /// before the focused control sees the key. Other keys pass through untouched.
    /// </summary>
    private void OnSettingsWindowPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
        {
            return;
        }

        if (GetPendingState().OpenModal != SettingsShellModalKind.None)
        {
            CloseSettingsModal();
            e.Handled = true;
            return;
        }

        Close();
        e.Handled = true;
    }

    /// <summary>
    /// Toggles a check box or toggle button on Space or Enter. CheckBox derives from ToggleButton,
    /// so it is tested first, and its branch only flips IsChecked. The general branch also raises
    /// Click so click handlers run. An indeterminate (null) state becomes checked. Disabled
    /// controls and other senders leave the key unhandled.
    /// </summary>
    private void OnToggleButtonPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Space && e.Key != Key.Enter)
        {
            return;
        }

        if (sender is CheckBox checkBox && checkBox.IsEnabled)
        {
            checkBox.IsChecked = !(checkBox.IsChecked ?? false);
            e.Handled = true;
            return;
        }

        if (sender is ToggleButton toggleButton && toggleButton.IsEnabled)
        {
            toggleButton.IsChecked = !(toggleButton.IsChecked ?? false);
            toggleButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, toggleButton));
            e.Handled = true;
        }
    }

    /// <summary>
    /// Replaces the Claude usage service, and does nothing once the window is closing. Passing the
    /// instance already held only queues a status refresh (when it is non-null, no refresh is
    /// running and the panel is visible) and updates the timestamp. Passing a different instance
    /// moves the SnapshotUpdated subscription from the old service to the new one before the
    /// refresh check.
    /// </summary>
    public void SetClaudeService(ClaudeUsageService? service)
    {
        if (_isWindowClosingOrClosed)
        {
            return;
        }

        if (ReferenceEquals(_claudeService, service))
        {
            if (service is not null && !_isClaudeRefreshing && IsClaudePanelVisible())
            {
                QueueClaudeProviderStatusRefresh();
            }
            UpdateClaudeTimestampText();
            return;
        }

        DetachClaudeServiceSubscription(_claudeService);
        _claudeService = service;
        AttachClaudeServiceSubscription(_claudeService);
        if (!_isClaudeRefreshing && IsClaudePanelVisible())
        {
            QueueClaudeProviderStatusRefresh();
        }
        UpdateClaudeTimestampText();
    }

    /// <summary>
    /// Read-only view of the closing flag that the service setters and snapshot paths check before
    /// touching the UI.
    /// </summary>
    internal bool IsClosingOrClosed => _isWindowClosingOrClosed;

    /// <summary>
    /// Follows the same flow as SetClaudeService, but both branches share one helper that also
    /// requires a non-null service before a refresh is queued.
    /// </summary>
    public void SetCodexService(CodexUsageService? service)
    {
        if (_isWindowClosingOrClosed)
        {
            return;
        }

        if (ReferenceEquals(_codexService, service))
        {
            if (ShouldQueueCodexProviderStatusRefreshOnServiceAttach(service))
            {
                QueueCodexProviderStatusRefresh();
            }
            UpdateCodexTimestampTextAfterServiceAttach();
            return;
        }

        DetachCodexServiceSubscription(_codexService);
        _codexService = service;
        AttachCodexServiceSubscription(_codexService);
        if (ShouldQueueCodexProviderStatusRefreshOnServiceAttach(_codexService))
        {
            QueueCodexProviderStatusRefresh();
        }
        UpdateCodexTimestampTextAfterServiceAttach();
    }

    /// <summary>
    /// A refresh is queued only when a service is attached, no Codex refresh is in progress and the
    /// Codex panel is visible.
    /// </summary>
    private bool ShouldQueueCodexProviderStatusRefreshOnServiceAttach(CodexUsageService? service)
    {
        return service is not null && !_isCodexRefreshing && IsCodexPanelVisible();
    }

    private void UpdateCodexTimestampTextAfterServiceAttach()
    {
        UpdateCodexTimestampText();
    }

    /// <summary>
    /// The attach and detach helpers accept null. Both sides use the same handler method, so -=
    /// removes exactly the subscription that += added.
    /// </summary>
    private void AttachCodexServiceSubscription(CodexUsageService? service)
    {
        if (service is not null)
        {
            service.SnapshotUpdated += OnCodexServiceSnapshotUpdated;
        }
    }

    private void AttachClaudeServiceSubscription(ClaudeUsageService? service)
    {
        if (service is not null)
        {
            service.SnapshotUpdated += OnClaudeServiceSnapshotUpdated;
        }
    }

    private void DetachCodexServiceSubscription(CodexUsageService? service)
    {
        if (service is not null)
        {
            service.SnapshotUpdated -= OnCodexServiceSnapshotUpdated;
        }
    }

    private void DetachClaudeServiceSubscription(ClaudeUsageService? service)
    {
        if (service is not null)
        {
            service.SnapshotUpdated -= OnClaudeServiceSnapshotUpdated;
        }
    }

    /// <summary>
    /// Snapshot events can be raised on any thread. The update is skipped while the window is
    /// closing or a Codex refresh is running. Otherwise it runs directly on the UI thread or is
    /// queued asynchronously with BeginInvoke. An InvalidOperationException from queueing is
    /// swallowed so the service's event raise is not disrupted.
    /// </summary>
    private void OnCodexServiceSnapshotUpdated(object? sender, EventArgs e)
    {
        if (_isWindowClosingOrClosed || _isCodexRefreshing)
        {
            return;
        }

        Dispatcher dispatcher = Dispatcher;
        if (dispatcher is null)
        {
            return;
        }

        if (!dispatcher.CheckAccess())
        {
            try
            {
                dispatcher.BeginInvoke((Action)ApplyCodexServiceSnapshotUpdate);
            }
            catch (InvalidOperationException)
            {
            }

            return;
        }

        ApplyCodexServiceSnapshotUpdate();
    }

    /// <summary>
    /// Follows the Codex handler, and also skips the update while a Claude sign-in is in progress.
    /// </summary>
    private void OnClaudeServiceSnapshotUpdated(object? sender, EventArgs e)
    {
        if (_isWindowClosingOrClosed || _isClaudeRefreshing || _isClaudeSigningIn)
        {
            return;
        }

        Dispatcher dispatcher = Dispatcher;
        if (dispatcher is null)
        {
            return;
        }

        if (!dispatcher.CheckAccess())
        {
            try
            {
                dispatcher.BeginInvoke((Action)ApplyClaudeServiceSnapshotUpdate);
            }
            catch (InvalidOperationException)
            {
            }

            return;
        }

        ApplyClaudeServiceSnapshotUpdate();
    }

    /// <summary>
    /// The flags are checked again because they may have changed between queueing and execution.
    /// The cached quota read-path text is cleared before the status is redrawn from the service's
    /// current snapshot.
    /// </summary>
    private void ApplyCodexServiceSnapshotUpdate()
    {
        if (_isWindowClosingOrClosed || _isCodexRefreshing || _codexService is null)
        {
            return;
        }

        _codexQuotaReadPathText = null;
        UpdateCodexStatusCore(_codexService.GetSnapshot(), null);
        RefreshSelectedDisplayModeCardPreviews();
    }

    /// <summary>
    /// Re-derives the Claude connection state from scratch and reapplies it, then refreshes the
    /// card previews so they reflect the new data.
    /// </summary>
    private void ApplyClaudeServiceSnapshotUpdate()
    {
        if (_isWindowClosingOrClosed || _isClaudeRefreshing || _isClaudeSigningIn || _claudeService is null)
        {
            return;
        }

        ApplyClaudeCurrentPresentation(ResolveClaudeConnectionState());
        RefreshSelectedDisplayModeCardPreviews();
    }

    /// <summary>
    /// Previews are rebuilt only while a metric item is selected in the shell.
    /// </summary>
    private void RefreshSelectedDisplayModeCardPreviews()
    {
        if (_isWindowClosingOrClosed)
        {
            return;
        }

        SettingsShellMetricItem? metricItem = GetSelectedSettingsShellMetricItem();
        if (metricItem is not null)
        {
            RefreshDisplayModeCardPreviews(metricItem);
        }
    }

    /// <summary>
    /// Subscribes to CLI discovery changes on the credential provider. The detach method removes
    /// the same handler.
    /// </summary>
    private void AttachClaudeCliDiscoverySubscription()
    {
        _claudeCredentialProvider.ClaudeCliDiscoverySnapshotChanged += OnClaudeCliDiscoverySnapshotChanged;
    }

    private void DetachClaudeCliDiscoverySubscription()
    {
        _claudeCredentialProvider.ClaudeCliDiscoverySnapshotChanged -= OnClaudeCliDiscoverySnapshotChanged;
    }

    /// <summary>
    /// CLI discovery changes arriving off the UI thread are queued at Background priority, which is
    /// below input and rendering, whereas snapshot updates use BeginInvoke's default priority.
    /// </summary>
    private void OnClaudeCliDiscoverySnapshotChanged(
        object? sender,
        ClaudeCliDiscoverySnapshot snapshot)
    {
        if (_isWindowClosingOrClosed)
        {
            return;
        }

        if (!Dispatcher.CheckAccess())
        {
            try
            {
                Dispatcher.BeginInvoke(
                    DispatcherPriority.Background,
                    () => ApplyClaudeCliDiscoverySnapshotUpdate(snapshot));
            }
            catch (InvalidOperationException)
            {
            }

            return;
        }

        ApplyClaudeCliDiscoverySnapshotUpdate(snapshot);
    }

    /// <summary>
    /// Unknown, Unavailable and Stale states update only the sign-in hint and diagnostic detail,
    /// and only while the sign-in button is visible; they never change the connection presentation.
    /// Other states rebuild the full presentation while the Claude panel is visible, after
    /// recording the resolved credential status.
    /// </summary>
    private void ApplyClaudeCliDiscoverySnapshotUpdate(
        ClaudeCliDiscoverySnapshot snapshot)
    {
        if (_isWindowClosingOrClosed || _isClaudeRefreshing || _isClaudeSigningIn)
        {
            return;
        }

        switch (snapshot.State)
        {
            case ClaudeCliDiscoverySnapshotState.Unknown:
            case ClaudeCliDiscoverySnapshotState.Unavailable:
            case ClaudeCliDiscoverySnapshotState.Stale:
                if (ClaudeSignInButton?.Visibility == Visibility.Visible)
                {
                    ApplyClaudeCliHintState(snapshot);
                    RebuildClaudeDiagnosticDetail();
                }
                return;
        }

        if (!IsClaudePanelVisible())
        {
            return;
        }

        (bool connected,
         CredentialSource selectedCredentialSource,
         CredentialSource effectiveCredentialSource,
         string primaryText,
         ClaudeCredentialStatus credentialStatus) =
            ResolveClaudeConnectionState();

        // The credential status is stored in a field here, which the plain snapshot update path
        // does not do in this method.
        _lastClaudeCredentialStatus = credentialStatus;
        ApplyClaudeCurrentPresentation(
            (connected, selectedCredentialSource, effectiveCredentialSource, primaryText, credentialStatus));
    }

    /// <summary>
    /// These internal setters replace injected delegates, and passing null clears the current one.
    /// What a null delegate leads to is decided where each delegate is read.
    /// </summary>
    internal void SetCodexUsageSnapshotReadOverride(Func<DateTime?, CodexUsageSnapshot>? readFunc)
    {
        _codexUsageSnapshotReadFunc = readFunc;
    }

    internal void SetCodexAppServerStartupStateSource(Func<CodexAppServerStartupState?>? getter)
    {
        _getCodexAppServerStartupState = getter;
    }

    internal void SetCodexRefreshCheckpointObserver(Action<CodexRefreshCheckpointEvent>? observer)
    {
        _codexRefreshCheckpointObserver = observer;
    }

    internal void SetClaudeSignInSessionFactory(Func<ISettingsWindowSignInSession>? factory)
    {
        _claudeSignInSessionFactory = factory;
    }

    internal void SetCodexSignInSessionFactory(Func<ISettingsWindowSignInSession>? factory)
    {
        _codexSignInSessionFactory = factory;
    }

    /// <summary>
    /// The About modal and the footer both take their text from the assembly's version attributes.
    /// </summary>
    private void InitializeVersionPresentation()
    {
        RefreshAboutModal();
        RefreshFooterVersionText();
    }

    /// <summary>
    /// Combines the informational version with the file version; each one falls back to the
    /// assembly version and then to "unknown".
    /// </summary>
    internal static string CreateAboutVersionText()
    {
        return $"Product version {GetProductInformationalVersion()} (file {GetProductFileVersion()})";
    }

    internal static string CreateFooterVersionText()
    {
        return "Version " + GetProductInformationalVersion();
    }

    private void RefreshFooterVersionText()
    {
        if (SettingsFooterVersionText is not null)
        {
            SettingsFooterVersionText.Text = CreateFooterVersionText();
        }
    }

    /// <summary>
    /// Lookup order: the AssemblyInformationalVersion attribute, then the assembly name's version,
    /// then the literal "unknown".
    /// </summary>
    internal static string GetProductInformationalVersion()
    {
        Assembly assembly = typeof(SettingsWindow).Assembly;
        return assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? assembly.GetName().Version?.ToString()
            ?? "unknown";
    }

    /// <summary>
    /// Same fallback chain, but it starts from AssemblyFileVersion.
    /// </summary>
    internal static string GetProductFileVersion()
    {
        Assembly assembly = typeof(SettingsWindow).Assembly;
        return assembly.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version
            ?? assembly.GetName().Version?.ToString()
            ?? "unknown";
    }

    /// <summary>
    /// Only controls inside these three containers are registered for dirty tracking by this call.
    /// </summary>
    private void SubscribeToSettingsDirtyTracking()
    {
        RegisterSettingsDirtyTracking(SourcesGroupBox);
        RegisterSettingsDirtyTracking(TemperatureSettingsPanel);
        RegisterSettingsDirtyTracking(SettingsModalPanel);
    }

    /// <summary>
    /// The Fahrenheit toggle and the max scale text both feed the pending temperature preview
    /// through RefreshPendingTemperaturePreview.
    /// </summary>
    private void SubscribeToPendingTemperaturePreviewChanges()
    {
        DisplayTempFahrenheitCheckBox.Checked += OnPendingTemperaturePreviewSettingChanged;
        DisplayTempFahrenheitCheckBox.Unchecked += OnPendingTemperaturePreviewSettingChanged;
        MaxTemperatureScaleCTextBox.TextChanged += OnPendingTemperaturePreviewTextChanged;
    }

    private void OnPendingTemperaturePreviewTextChanged(object sender, TextChangedEventArgs e)
    {
        RefreshPendingTemperaturePreview();
    }

    private void OnPendingTemperaturePreviewSettingChanged(object sender, RoutedEventArgs e)
    {
        RefreshPendingTemperaturePreview();
    }

    /// <summary>
    /// Does nothing while _isSyncingGeneralSettings is set, so changes made during that sync
    /// trigger no preview work. Previews refresh only when the selected metric is CPU or GPU
    /// temperature. The sensor modal is refreshed only when it is open for the temperature kind
    /// that matches the selection.
    /// </summary>
    private void RefreshPendingTemperaturePreview()
    {
        if (_isSyncingGeneralSettings)
        {
            return;
        }

        SettingsShellMetricItem? selectedMetric = GetSelectedSettingsShellMetricItem();
        if (selectedMetric?.MetricKey is ToolbarMetricKey.CpuTemp or ToolbarMetricKey.GpuTemp)
        {
            RefreshDisplayModeCardPreviews(selectedMetric);
            HardwareTemperatureMetricKind selectedTemperatureKind =
                ResolveSelectedTemperatureMetricKind();
            if (IsTemperatureSensorModalOpenForMetric(selectedTemperatureKind))
            {
                RefreshTemperatureSensorModal(selectedTemperatureKind);
            }
        }
    }
}
