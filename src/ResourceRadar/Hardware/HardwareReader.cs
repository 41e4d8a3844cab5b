/*
 * Opens a LibreHardwareMonitor Computer with only CPU, GPU and motherboard reading turned on, and
 * turns its sensors into a snapshot of CPU temperature, GPU usage and GPU temperature. Each read
 * refreshes the hardware tree, collects sensor candidates, builds an inventory of the GPUs and
 * resolves one GPU, either the requested identity or one chosen from preferences. In automatic
 * mode a candidate classifier chooses the sensors, with motherboard sensors as a CPU fallback. In
 * manual mode a stable sensor key from the preferences is matched against a freshly captured
 * inventory, and a freshness guard may reuse the last accepted value for one missed read. A
 * parallel diagnostics path repeats this logic but records every sensor, exception and selection
 * reason, and an inventory capture lists the temperature sensors a user can choose from. The read,
 * diagnostics and inventory paths take _syncLock before they use the computer, the shared GPU
 * inventory buffer and the freshness states.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using LibreHardwareMonitor.Hardware;

namespace ResourceRadar.Hardware;

/// <summary>
/// Reads CPU temperature and GPU usage/temperature via LibreHardwareMonitor
/// without depending on WMI/ACPI thermal zones.
/// </summary>
public sealed class HardwareReader : IDisposable
{
    /// <summary>
    /// Guards _computer, _isOpen, _preferences, the reused GPU inventory buffer and both manual
    /// freshness states for the public read, open, close and preference paths.
    /// </summary>
    private readonly object _syncLock = new();
    /// <summary>
    /// Upper bound on how many temperature sensors BuildTemperatureSensorSummary lists when a
    /// temperature is missing; the walk stops as soon as this many entries are collected.
    /// </summary>
    private const int TemperatureDebugSensorLimit = 8;
    /// <summary>
    /// Starts as the default preferences; ApplyPreferences replaces it only with a normalized copy,
    /// so readers can compare its fields directly.
    /// </summary>
    private HardwareSensorPreferences _preferences = HardwareSensorPreferences.Default;

    /// <summary>
    /// Null while closed. Close releases it, and Open builds a new instance with CreateComputer
    /// instead of reopening the old one.
    /// </summary>
    private Computer? _computer;
    /// <summary>
    /// Set to true only after Computer.Open returns, so an Open that throws leaves the reader
    /// marked as closed even when _computer was already assigned.
    /// </summary>
    private bool _isOpen;
    private bool _disposed;
    /// <summary>
    /// DateTime.MinValue means nothing has been logged yet, which lets ShouldLogMissingTemperature
    /// pass the first missing reading at once instead of waiting out the interval.
    /// </summary>
    private DateTime _lastCpuTemperatureMissingLogUtc = DateTime.MinValue;
    private DateTime _lastGpuTemperatureMissingLogUtc = DateTime.MinValue;
    /// <summary>
    /// One list shared by ReadSnapshotAttempt and ReadTemperatureDiagnosticsAttempt. Each clears it
    /// before filling it, so entries never carry over from an earlier read. Because it is shared,
    /// it must only be filled while _syncLock is held.
    /// </summary>
    private readonly List<GpuInventoryEntry> _gpuInventoryBuffer = new(4);

    /// <summary>
    /// Minimum time between two missing-temperature log attempts, tracked separately for CPU and
    /// GPU.
    /// </summary>
    private static readonly TimeSpan MissingTemperatureLogInterval = TimeSpan.FromSeconds(15);
    /// <summary>
    /// How long after the last accepted manual reading a single missed value may still be answered
    /// with that stored reading; CanRetainManualTemperatureFreshness compares against it
    /// inclusively.
    /// </summary>
    private static readonly TimeSpan ManualTemperatureFreshnessRetentionLimit = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Tried in this order by TrySelectDirectGpuUsage, with a case-insensitive substring match on
    /// the context-qualified sensor name. An earlier entry beats a later one no matter where the
    /// sensors sit in the list, so a sensor named "GPU Core" is preferred over one that only
    /// contains "Core".
    /// </summary>
    private static readonly string[] GpuUsagePreferredNames =
    {
        "GPU Core",
        "GPU Total",
        "GPU Usage",
        "GPU Load",
        "D3D 3D",
        "Graphics Core",
        "Graphics",
        "Core"
    };
    /// <summary>
    /// Substrings that rule a load sensor out of GPU usage selection before any preferred-name
    /// match is tried. For example, "GPU Memory Controller" contains "Memory" and is skipped even
    /// though it also contains "GPU".
    /// </summary>
    private static readonly string[] GpuUsageExcludedNameParts =
    {
        "Memory",
        "Controller",
        "Video",
        "Bus",
        "Encode",
        "Decode",
        "Copy",
        "Compute",
        "GSC",
        "Media",
        "VRAM"
    };
    /// <summary>
    /// Last accepted manual CPU and GPU readings with their miss counters. The default value has a
    /// null Selection, which HasAcceptedValue reports as having nothing to retain.
    /// </summary>
    private ManualTemperatureFreshnessState _cpuManualTemperatureFreshnessState;
    private ManualTemperatureFreshnessState _gpuManualTemperatureFreshnessState;

    /// <summary>
    /// Gets a value indicating whether the underlying hardware computer is open.
    /// </summary>
    public bool IsOpen
    {
        get
        {
            lock (_syncLock)
            {
                // Both conditions are required, because a failed Open can leave _computer assigned
                // while _isOpen stays false.
                return _isOpen && _computer is not null;
            }
        }
    }

    /// <summary>
    /// Gets the current hardware sensor preference settings used during snapshot resolution.
    /// </summary>
    public HardwareSensorPreferences Preferences
    {
        get
        {
            lock (_syncLock)
            {
                return _preferences;
            }
        }
    }

    /// <summary>
    /// Updates the hardware sensor preferences used when selecting temperature and GPU usage sources.
    /// </summary>
    public void ApplyPreferences(HardwareSensorPreferences preferences)
    {
        lock (_syncLock)
        {
            // A null argument falls back to the defaults. Normalizing before the comparison makes
            // the reset decision below see the same values that will be stored.
            HardwareSensorPreferences normalized = (preferences ?? HardwareSensorPreferences.Default).Normalize();
            // Must run before the assignment, because it compares the stored preferences with the
            // new ones to decide which freshness state to drop.
            ResetManualTemperatureFreshnessStateForPreferenceChange(_preferences, normalized);
            _preferences = normalized;
        }
    }

    /// <summary>
    /// Opens the underlying LibreHardwareMonitor computer if it is not already open.
    /// </summary>
    public void Open()
    {
        // Checked outside the lock. A disposed reader throws ObjectDisposedException here rather
        // than reopening.
        ThrowIfDisposed();

        lock (_syncLock)
        {
            // Calling Open again while open does nothing, so callers can call it before every
            // read.
            if (_isOpen && _computer is not null)
            {
                return;
            }

            // Covers a computer left assigned by an earlier Open that threw after CreateComputer;
            // it is closed before a new instance replaces it.
            _computer?.Close();

            _computer = CreateComputer();
            _computer.Open();
            // Marked open only after Computer.Open succeeds; if Open throws, the exception
            // propagates and _isOpen stays false.
            _isOpen = true;
        }
    }

    /// <summary>
    /// Closes the underlying LibreHardwareMonitor computer if it is open.
    /// </summary>
    public void Close()
    {
        lock (_syncLock)
        {
            // Returns early only when there is neither an open flag nor a computer instance, so a
            // half-opened instance left by a failed Open is still closed.
            if (!_isOpen && _computer is null)
            {
                return;
            }

            _computer?.Close();

            // Clearing the reference makes the next Open build a fresh Computer.
            _computer = null;
            _isOpen = false;
        }
    }

    /// <summary>
    /// Reads the latest supported CPU temperature and GPU usage/temperature values.
    /// </summary>
    public HardwareReadSnapshot ReadSnapshot()
    {
        // An empty identity means no GPU is requested, so TryResolveSelectedGpuEntry lets the
        // preferences choose one from the inventory.
        return ReadSnapshot(SelectedGpuIdentity.Empty);
    }

    /// <summary>
    /// Reads the latest supported CPU temperature and GPU usage/temperature values,
    /// preferring the GPU matching the persisted identity when available.
    /// </summary>
    public HardwareReadSnapshot ReadSnapshot(SelectedGpuIdentity requestedSelectedGpu)
    {
        // Public overloads allow the motherboard fallback for CPU temperature; only this
        // overload's caller can turn it off.
        return ReadSnapshot(requestedSelectedGpu, allowCpuTemperatureFallback: true);
    }

    /// <summary>
    /// Reads the latest supported CPU temperature and GPU usage/temperature values,
    /// with optional reuse of a cached motherboard CPU temperature fallback.
    /// </summary>
    public HardwareReadSnapshot ReadSnapshot(SelectedGpuIdentity requestedSelectedGpu, bool allowCpuTemperatureFallback)
    {
        ThrowIfDisposed();

        // The IsOpen check and Open each take the lock on their own, so the state is checked again
        // under the lock below before anything is read.
        if (!IsOpen)
        {
            Open();
        }

        lock (_syncLock)
        {
            // Another thread may have closed the reader between Open and this lock; in that case
            // an empty snapshot is returned instead of an exception.
            if (!_isOpen || _computer is null)
            {
                return HardwareReadSnapshot.Empty;
            }

            // The whole attempt runs under the lock because it updates hardware, fills the shared
            // inventory buffer and may change the manual freshness states.
            HardwareReadAttempt attempt = ReadSnapshotAttempt(requestedSelectedGpu, allowCpuTemperatureFallback);

            // Logging sees the hardware references from the attempt, which the snapshot itself
            // does not carry.
            LogMissingTemperatures(attempt);

            return attempt.Snapshot;
        }
    }

    /// <summary>
    /// Lists the temperature sensors that can be chosen manually for one metric. Unsupported metric
    /// kinds return an empty snapshot before the computer is opened, and a reader that cannot be
    /// opened under the lock also yields an empty snapshot.
    /// </summary>
    internal HardwareTemperatureSensorInventorySnapshot CaptureTemperatureSensorInventory(
        HardwareTemperatureMetricKind metricKind,
        SelectedGpuIdentity selectedGpuAtSelection)
    {
        ThrowIfDisposed();

        if (!IsSupportedTemperatureInventoryMetric(metricKind))
        {
            return HardwareTemperatureSensorInventorySnapshot.Empty(metricKind);
        }

        if (!IsOpen)
        {
            Open();
        }

        lock (_syncLock)
        {
            if (!_isOpen || _computer is null)
            {
                return HardwareTemperatureSensorInventorySnapshot.Empty(metricKind);
            }

            // One timestamp is shared by every selection in this inventory, so all entries report
            // the same capture time.
            DateTime capturedAtUtc = DateTime.UtcNow;
            List<HardwareTemperatureSensorSelection> selections = new(16);
            CaptureTemperatureSensorInventorySelections(
                metricKind,
                selectedGpuAtSelection,
                selections,
                capturedAtUtc);

            // The list goes through MarkDuplicateStableKeys and is then copied into a new array,
            // so the returned snapshot does not share the list used during collection.
            IReadOnlyList<HardwareTemperatureSensorSelection> marked = HardwareTemperatureSensorSelection.MarkDuplicateStableKeys(selections);
            var fixedArray = new HardwareTemperatureSensorSelection[marked.Count];
            for (int index = 0; index < marked.Count; index++)
            {
                fixedArray[index] = marked[index];
            }

            return new HardwareTemperatureSensorInventorySnapshot(
                metricKind,
                fixedArray,
                capturedAtUtc);
        }
    }

    /// <summary>
    /// For CPU temperature, every top-level node is updated but only CPU and motherboard nodes
    /// contribute sensors. For GPU temperature, an inventory of GPUs is built and only the sensors
    /// of the one GPU resolved from selectedGpuAtSelection are listed. If no GPU resolves, the list
    /// stays empty.
    /// </summary>
    private void CaptureTemperatureSensorInventorySelections(
        HardwareTemperatureMetricKind metricKind,
        SelectedGpuIdentity selectedGpuAtSelection,
        List<HardwareTemperatureSensorSelection> selections,
        DateTime capturedAtUtc)
    {
        if (metricKind == HardwareTemperatureMetricKind.CpuTemperature)
        {
            // Every node is updated, including those skipped below, so sensor values across the
            // tree come from this same pass.
            for (int index = 0; index < _computer!.Hardware.Count; index++)
            {
                IHardware hardware = _computer.Hardware[index];
                UpdateHardwareRecursive(hardware);
                if (!ShouldCollectCpuTemperatureInventoryHardware(hardware.HardwareType))
                {
                    continue;
                }

                CollectTemperatureSensorInventorySelections(
                    hardware,
                    metricKind,
                    SelectedGpuIdentity.Empty,
                    selections,
                    capturedAtUtc,
                    string.Empty,
                    string.Empty);
            }

            return;
        }

        if (metricKind != HardwareTemperatureMetricKind.GpuTemperature)
        {
            return;
        }

        // A local list rather than the shared buffer. Usage and temperature are left null because
        // only identity and hardware are needed here, which also means the preference resolver
        // sees no usage values for any GPU on this path.
        List<GpuInventoryEntry> gpuInventory = new(4);
        for (int index = 0; index < _computer!.Hardware.Count; index++)
        {
            IHardware hardware = _computer.Hardware[index];
            UpdateHardwareRecursive(hardware);
            if (!IsGpuHardware(hardware.HardwareType))
            {
                continue;
            }

            string stableId = BuildGpuStableId(hardware);
            SelectedGpuIdentity identity = CreateSelectedGpuIdentity(hardware, stableId);
            gpuInventory.Add(new GpuInventoryEntry(
                identity,
                hardware,
                UsagePercent: null,
                TemperatureC: null,
                TemperatureMetadata.None));
        }

        // _preferences is passed as stored; TryResolveSelectedGpuEntry normalizes it only when it
        // has to pick a GPU from the preferences.
        if (!TryResolveSelectedGpuEntry(gpuInventory, selectedGpuAtSelection, _preferences, out GpuInventoryEntry selectedGpu))
        {
            return;
        }

        // Sensors of the resolved GPU are tagged with the identity requested by the caller, not
        // the resolved one, so later manual matching compares against what the caller asked for.
        CollectTemperatureSensorInventorySelections(
            selectedGpu.Hardware,
            metricKind,
            selectedGpuAtSelection,
            selections,
            capturedAtUtc,
            string.Empty,
            string.Empty);
    }

    private static bool ShouldCollectCpuTemperatureInventoryHardware(HardwareType hardwareType)
    {
        return hardwareType == HardwareType.Cpu
            || IsCpuTemperatureFallbackHardware(hardwareType);
    }

    /// <summary>
    /// Called with _syncLock held. It updates every top-level node, collects CPU candidates,
    /// motherboard nodes for fallback and a GPU inventory, then resolves the CPU temperature
    /// (automatic candidate, motherboard fallback, or manual key with freshness guard) and the GPU
    /// (requested or preference-chosen). Finally it builds the snapshot plus the hardware
    /// references that the logging step needs.
    /// </summary>
    private HardwareReadAttempt ReadSnapshotAttempt(SelectedGpuIdentity requestedSelectedGpu, bool allowCpuTemperatureFallback)
    {
        if (!_isOpen || _computer is null)
        {
            return new HardwareReadAttempt(HardwareReadSnapshot.Empty, null, null, string.Empty);
        }

        HardwareTemperatureCandidate? cpuCandidate = null;
        float? cpuTemperatureC = null;
        CpuTemperatureSource cpuTemperatureSource = CpuTemperatureSource.Unavailable;
        TemperatureConfidence cpuTemperatureConfidence = TemperatureConfidence.None;
        bool cpuTemperatureIsCoarse = false;
        TemperatureMetadata cpuTemperatureMetadata = TemperatureMetadata.None;
        float? gpuTemperatureC = null;
        GpuTemperatureSource gpuTemperatureSource = GpuTemperatureSource.Unavailable;
        GpuTemperatureUnavailableReason gpuTemperatureUnavailableReason = GpuTemperatureUnavailableReason.None;
        TemperatureMetadata gpuTemperatureMetadata = TemperatureMetadata.None;
        // Identities that are not known are replaced by the canonical empty identity, so later
        // IsKnown checks and the snapshot see one uniform "no GPU" value.
        SelectedGpuIdentity selectedGpu = requestedSelectedGpu.IsKnown ? requestedSelectedGpu : SelectedGpuIdentity.Empty;
        IHardware? cpuHardware = null;
        IHardware? selectedGpuHardware = null;
        string selectedGpuName = string.Empty;
        // Cleared at the start of every read so GPUs from the previous call never reach selection.
        _gpuInventoryBuffer.Clear();
        List<GpuInventoryEntry> gpuInventory = _gpuInventoryBuffer;
        // Motherboard nodes are only queued here; their sensors are read after the loop, and only
        // when no direct CPU candidate was found.
        List<IHardware> cpuFallbackHardware = new(2);
        // Normalized again on every read, so the manual-mode checks below never rely on the stored
        // copy having been normalized.
        HardwareSensorPreferences preferences = _preferences.Normalize();
        bool cpuManual = preferences.CpuTemperatureSensorSelectionMode == HardwareTemperatureSensorSelectionMode.Manual;
        bool gpuManual = preferences.GpuTemperatureSensorSelectionMode == HardwareTemperatureSensorSelectionMode.Manual;
        // Keeps the identity as requested, while selectedGpu is later replaced by the resolved
        // one. Manual GPU keys and freshness contexts are checked against this requested identity.
        SelectedGpuIdentity selectedGpuAtSelection = selectedGpu;
        List<HardwareTemperatureSensorSelection>? cpuManualSelections = cpuManual ? new List<HardwareTemperatureSensorSelection>(16) : null;
        // One capture time for all manual CPU selections of this read; it is present exactly when
        // cpuManual is true, which the null-forgiving use below depends on.
        DateTime? cpuManualCapturedAtUtc = cpuManual ? DateTime.UtcNow : null;

        foreach (IHardware hardware in _computer.Hardware)
        {
            // Each top-level node and its sub-hardware are updated before any sensor of it is
            // read, so all values come from this pass.
            UpdateHardwareRecursive(hardware);
            // In manual CPU mode every node, GPUs included, adds its temperature sensors, so a
            // manual key can name any temperature sensor. Whether that sensor is allowed is
            // decided later from its physical domain.
            if (cpuManual && cpuManualSelections is not null)
            {
                CollectTemperatureSensorInventorySelections(
                    hardware,
                    HardwareTemperatureMetricKind.CpuTemperature,
                    SelectedGpuIdentity.Empty,
                    cpuManualSelections,
                    cpuManualCapturedAtUtc!.Value,
                    string.Empty,
                    string.Empty);
            }

            // With more than one CPU node, the best candidate across them is kept, while
            // cpuHardware ends up referring to the last CPU node seen.
            if (hardware.HardwareType == HardwareType.Cpu)
            {
                cpuHardware = hardware;
                // The automatic CPU reading is skipped in manual mode, which leaves cpuCandidate
                // empty and keeps the motherboard fallback from running as well.
                if (!cpuManual && TryReadDirectCpuTemperature(hardware, out HardwareTemperatureCandidate directCandidate))
                {
                    cpuCandidate = SelectBetterCpuTemperatureCandidate(cpuCandidate, directCandidate);
                }
            }
            else if (IsCpuTemperatureFallbackHardware(hardware.HardwareType))
            {
                cpuFallbackHardware.Add(hardware);
            }
            else if (IsGpuHardware(hardware.HardwareType))
            {
                string stableId = BuildGpuStableId(hardware);
                SelectedGpuIdentity identity = CreateSelectedGpuIdentity(hardware, stableId);
                float? usagePercent = TryReadDirectGpuUsage(hardware, out GpuUsageCandidate usageCandidate)
                    ? usageCandidate.UsagePercent
                    : null;
                float? temperatureC = TryReadDirectGpuTemperature(
                    hardware,
                    out HardwareTemperatureCandidate temperatureCandidate,
                    out TemperatureMetadata temperatureMetadata)
                    ? temperatureCandidate.TemperatureC
                    : null;
                // The temperature metadata is stored even when no temperature was chosen, so an
                // unavailable or rejected state can reach the snapshot later.
                gpuInventory.Add(new GpuInventoryEntry(identity, hardware, usagePercent, temperatureC, temperatureMetadata));
            }
        }

        // The motherboard fallback runs only in automatic mode, only when the caller allows it,
        // and only when no CPU node gave a usable candidate.
        if (!cpuManual
            && allowCpuTemperatureFallback
            && !cpuCandidate.HasValue
            && TryReadMotherboardCpuTemperatureFallback(cpuFallbackHardware, out HardwareTemperatureCandidate fallbackCandidate))
        {
            cpuCandidate = fallbackCandidate;
        }

        // Manual CPU mode resolves the key against this read's inventory, then lets the freshness
        // guard replace a single missed value with the last accepted one. The metadata is copied
        // even when the result is unavailable, so the failure reason reaches the snapshot.
        if (cpuManual)
        {
            IReadOnlyList<HardwareTemperatureSensorSelection> currentCpuSelections = cpuManualSelections is not null
                ? cpuManualSelections
                : Array.Empty<HardwareTemperatureSensorSelection>();
            CpuManualTemperatureResolution cpuResolution = ResolveCpuManualTemperatureSelection(
                preferences.CpuTemperatureManualSensorKey,
                currentCpuSelections);
            cpuResolution = ApplyCpuManualTemperatureFreshnessGuard(
                preferences.CpuTemperatureManualSensorKey,
                cpuResolution,
                DateTime.UtcNow);
            if (cpuResolution.IsAvailable)
            {
                cpuTemperatureC = cpuResolution.TemperatureC;
                cpuTemperatureSource = CpuTemperatureSource.LhmSensor;
                cpuTemperatureConfidence = cpuResolution.Confidence;
                cpuTemperatureIsCoarse = cpuResolution.IsCoarse;
            }

            cpuTemperatureMetadata = cpuResolution.Metadata;
        }
        else if (cpuCandidate.HasValue)
        {
            ResetCpuManualTemperatureFreshnessState();
            HardwareTemperatureCandidate selectedCpuCandidate = cpuCandidate.Value;
            cpuTemperatureC = selectedCpuCandidate.TemperatureC;
            cpuTemperatureSource = CpuTemperatureSource.LhmSensor;
            cpuTemperatureConfidence = selectedCpuCandidate.Confidence;
            cpuTemperatureIsCoarse = selectedCpuCandidate.IsCoarse;
            // Zero candidate and rejected counts are passed for the CPU path; only the GPU paths
            // pass the classifier's counts.
            cpuTemperatureMetadata = TemperatureMetadata.FromCandidate(selectedCpuCandidate, 0, 0);
        }
        else
        {
            ResetCpuManualTemperatureFreshnessState();
        }

        // Uses the normalized request. On success the resolved entry supplies the identity,
        // hardware and name used for the snapshot and logging.
        bool hasSelectedGpu = TryResolveSelectedGpuEntry(gpuInventory, selectedGpu, _preferences, out GpuInventoryEntry selectedGpuEntry);
        if (hasSelectedGpu)
        {
            // The snapshot reports the resolved inventory identity rather than the identity the
            // caller passed in.
            selectedGpu = selectedGpuEntry.Identity;
            selectedGpuHardware = selectedGpuEntry.Hardware;
            selectedGpuName = selectedGpuEntry.Name;
            if (gpuManual)
            {
                // When the GPU was picked from preferences rather than requested, the list stays
                // empty, and ResolveGpuManualTemperatureSelection reports GpuSelectionMissing
                // because the requested identity is unknown.
                HardwareTemperatureSensorSelection[] gpuSelections = Array.Empty<HardwareTemperatureSensorSelection>();
                if (selectedGpuAtSelection.IsKnown)
                {
                    List<HardwareTemperatureSensorSelection> collectedGpuSelections = new(8);
                    // Sensors of the resolved GPU are tagged with the requested identity, so a
                    // manual key saved for another GPU can be told apart by
                    // HasDifferentSelectedGpuKey.
                    CollectTemperatureSensorInventorySelections(
                        selectedGpuEntry.Hardware,
                        HardwareTemperatureMetricKind.GpuTemperature,
                        selectedGpuAtSelection,
                        collectedGpuSelections,
                        DateTime.UtcNow,
                        string.Empty,
                        string.Empty);
                    gpuSelections = collectedGpuSelections.ToArray();
                }

                GpuManualTemperatureResolution gpuResolution = ResolveGpuManualTemperatureSelection(
                    preferences.GpuTemperatureManualSensorKey,
                    gpuSelections,
                    selectedGpuAtSelection);
                // The freshness state is keyed by the requested identity, so resolving a different
                // request drops the stored GPU value.
                gpuResolution = ApplyGpuManualTemperatureFreshnessGuard(
                    preferences.GpuTemperatureManualSensorKey,
                    selectedGpuAtSelection,
                    gpuResolution,
                    DateTime.UtcNow);
                if (gpuResolution.IsAvailable)
                {
                    gpuTemperatureSource = GpuTemperatureSource.LhmSensor;
                    gpuTemperatureC = gpuResolution.TemperatureC;
                }

                gpuTemperatureUnavailableReason = gpuResolution.UnavailableReason;
                gpuTemperatureMetadata = gpuResolution.Metadata;
            }
            else if (selectedGpuEntry.TemperatureC.HasValue)
            {
                ResetGpuManualTemperatureFreshnessState();
                gpuTemperatureSource = GpuTemperatureSource.LhmSensor;
                gpuTemperatureC = selectedGpuEntry.TemperatureC.Value;
                gpuTemperatureMetadata = selectedGpuEntry.TemperatureMetadata;
            }
            else
            {
                ResetGpuManualTemperatureFreshnessState();
            }
        }
        else
        {
            ResetGpuManualTemperatureFreshnessState();
        }

        // Automatic mode without a reading: the reason comes from the resolved or requested
        // identity, NoSelectedGpu when it is unknown and NoSupportedSource otherwise. The entry's
        // own metadata is kept when it already carries an unavailable or reject state. When no GPU
        // resolved, selectedGpuEntry is the default struct and its default metadata is what gets
        // tested.
        if (!gpuManual && gpuTemperatureSource != GpuTemperatureSource.LhmSensor)
        {
            gpuTemperatureUnavailableReason = ResolveGpuTemperatureUnavailableReason(selectedGpu);
            gpuTemperatureMetadata = selectedGpuEntry.TemperatureMetadata.HasUnavailableOrRejectState
                ? selectedGpuEntry.TemperatureMetadata
                : TemperatureMetadata.FromGpuUnavailableReason(gpuTemperatureUnavailableReason);
        }
        else if (gpuManual
            && gpuTemperatureSource != GpuTemperatureSource.LhmSensor
            && gpuTemperatureUnavailableReason == GpuTemperatureUnavailableReason.None)
        {
            gpuTemperatureUnavailableReason = ResolveGpuTemperatureUnavailableReason(selectedGpuAtSelection);
            gpuTemperatureMetadata = TemperatureMetadata.FromGpuUnavailableReason(gpuTemperatureUnavailableReason);
        }

        HardwareReadSnapshot snapshot = new()
        {
            CpuName = cpuHardware?.Name ?? string.Empty,
            CpuTemperatureC = cpuTemperatureC,
            CpuTemperatureSource = cpuTemperatureSource,
            CpuTemperatureConfidence = cpuTemperatureConfidence,
            CpuTemperatureIsCoarse = cpuTemperatureIsCoarse,
            CpuTemperatureMetadata = cpuTemperatureMetadata,
            GpuUsagePercent = hasSelectedGpu ? selectedGpuEntry.UsagePercent : null,
            GpuTemperatureC = gpuTemperatureC,
            GpuTemperatureSource = gpuTemperatureSource,
            GpuTemperatureUnavailableReason = gpuTemperatureUnavailableReason,
            GpuTemperatureMetadata = gpuTemperatureMetadata,
            GpuTemperatureProviderAttempts = GpuTemperatureProviderAttemptMatrix.FromLhmTemperatureState(
                true,
                gpuTemperatureSource,
                gpuTemperatureC,
                gpuTemperatureUnavailableReason,
                gpuTemperatureMetadata),
            SelectedGpu = selectedGpu
        };

        return new HardwareReadAttempt(snapshot, cpuHardware, selectedGpuHardware, selectedGpuName);
    }

    /// <summary>
    /// Only CPU, GPU and motherboard reading is switched on; the motherboard group is what provides
    /// the CPU fallback sensors. The other groups are turned off so their hardware is not read.
    /// </summary>
    private static Computer CreateComputer()
    {
        return new Computer
        {
            IsCpuEnabled = true,
            IsGpuEnabled = true,
            IsMotherboardEnabled = true,
            IsMemoryEnabled = false,
            IsStorageEnabled = false,
            IsNetworkEnabled = false,
            IsControllerEnabled = false,
            IsBatteryEnabled = false,
            IsPsuEnabled = false
        };
    }

    /// <summary>
    /// A CPU entry is attempted whenever no CPU temperature was produced. A GPU entry is attempted
    /// only when a GPU temperature is missing, the snapshot identity is known and a GPU node
    /// resolved. Both go through the 15-second throttle.
    /// </summary>
    private void LogMissingTemperatures(HardwareReadAttempt attempt)
    {
        if (!attempt.Snapshot.CpuTemperatureC.HasValue)
        {
            LogCpuTemperatureMissing(attempt.CpuHardware);
        }

        if (attempt.Snapshot.GpuTemperatureSource != GpuTemperatureSource.LhmSensor
            && attempt.Snapshot.SelectedGpu.IsKnown
            && attempt.SelectedGpuHardware is not null)
        {
            LogGpuTemperatureMissing(attempt.SelectedGpuHardware, attempt.SelectedGpuName);
        }
    }

    /// <summary>
    /// Open failures are recorded in the diagnostics and an empty snapshot is returned instead of
    /// the exception propagating; only the disposed check still throws.
    /// </summary>
    internal HardwareReaderTemperatureDiagnosticCapture CaptureTemperatureDiagnostics(SelectedGpuIdentity requestedSelectedGpu)
    {
        ThrowIfDisposed();

        HardwareTemperatureDiagnosticsLhm diagnostics = new();
        try
        {
            if (!IsOpen)
            {
                Open();
            }

            diagnostics.Open = HardwareTemperatureDiagnosticsOperation.Success();
        }
        catch (Exception ex)
        {
            diagnostics.Open = HardwareTemperatureDiagnosticsOperation.Failure(ex);
            return new HardwareReaderTemperatureDiagnosticCapture(diagnostics, HardwareReadSnapshot.Empty);
        }

        lock (_syncLock)
        {
            // Checked again under the lock, because the reader can be closed between the Open
            // above and this point.
            if (!_isOpen || _computer is null)
            {
                diagnostics.Read = HardwareTemperatureDiagnosticsOperation.Failure(
                    new InvalidOperationException("LibreHardwareMonitor computer is not open."));
                return new HardwareReaderTemperatureDiagnosticCapture(diagnostics, HardwareReadSnapshot.Empty);
            }

            List<HardwareTemperatureDiagnosticsException> readExceptions = new();
            try
            {
                // Update failures on single nodes are collected into readExceptions and the walk
                // goes on. Any other exception ends the read and yields an empty snapshot together
                // with the exceptions gathered so far.
                HardwareDiagnosticsReadAttempt attempt = ReadTemperatureDiagnosticsAttempt(
                    requestedSelectedGpu,
                    diagnostics,
                    readExceptions);
                // Set after the read, from the GPU nodes that were actually found, which replaces
                // the true default set by ReadTemperatureDiagnosticsAttempt.
                diagnostics.NoLhmGpuFound = diagnostics.GpuHardware.Count == 0;
                diagnostics.SelectedGpuIdentity = HardwareTemperatureDiagnosticsGpuIdentity.FromSelectedGpu(attempt.Snapshot.SelectedGpu);
                diagnostics.Read = HardwareTemperatureDiagnosticsOperation.FromExceptions(readExceptions);
                return new HardwareReaderTemperatureDiagnosticCapture(diagnostics, attempt.Snapshot);
            }
            catch (Exception ex)
            {
                readExceptions.Add(HardwareTemperatureDiagnosticsException.FromException(ex));
                diagnostics.Read = HardwareTemperatureDiagnosticsOperation.FromExceptions(readExceptions);
                return new HardwareReaderTemperatureDiagnosticCapture(diagnostics, HardwareReadSnapshot.Empty);
            }
        }
    }

    /// <summary>
    /// Mirrors ReadSnapshotAttempt with these differences: it writes per-node reports into
    /// diagnostics and never applies the freshness guard, so it leaves both freshness states
    /// untouched. It computes the automatic CPU candidate and the motherboard fallback even in
    /// manual mode, ignores allowCpuTemperatureFallback, and records the manual selections in the
    /// snapshot. It still clears and fills the shared GPU inventory buffer.
    /// </summary>
    private HardwareDiagnosticsReadAttempt ReadTemperatureDiagnosticsAttempt(
        SelectedGpuIdentity requestedSelectedGpu,
        HardwareTemperatureDiagnosticsLhm diagnostics,
        List<HardwareTemperatureDiagnosticsException> readExceptions)
    {
        // Clears earlier results in case the diagnostics object already holds data. NoLhmGpuFound
        // starts as true and is recomputed by the caller after the read.
        diagnostics.CpuHardware.Clear();
        diagnostics.GpuHardware.Clear();
        diagnostics.NoLhmGpuFound = true;
        diagnostics.SelectedGpuIdentity = HardwareTemperatureDiagnosticsGpuIdentity.Empty;

        string cpuName = string.Empty;
        HardwareTemperatureCandidate? cpuCandidate = null;
        float? cpuTemperatureC = null;
        CpuTemperatureSource cpuTemperatureSource = CpuTemperatureSource.Unavailable;
        TemperatureConfidence cpuTemperatureConfidence = TemperatureConfidence.None;
        bool cpuTemperatureIsCoarse = false;
        TemperatureMetadata cpuTemperatureMetadata = TemperatureMetadata.None;
        HardwareTemperatureSensorSelection? cpuManualSelection = null;
        float? gpuTemperatureC = null;
        GpuTemperatureSource gpuTemperatureSource = GpuTemperatureSource.Unavailable;
        GpuTemperatureUnavailableReason gpuTemperatureUnavailableReason = GpuTemperatureUnavailableReason.None;
        TemperatureMetadata gpuTemperatureMetadata = TemperatureMetadata.None;
        HardwareTemperatureSensorSelection? gpuManualSelection = null;
        SelectedGpuIdentity selectedGpu = requestedSelectedGpu.IsKnown ? requestedSelectedGpu : SelectedGpuIdentity.Empty;
        HardwareSensorPreferences preferences = _preferences.Normalize();
        bool cpuManual = preferences.CpuTemperatureSensorSelectionMode == HardwareTemperatureSensorSelectionMode.Manual;
        bool gpuManual = preferences.GpuTemperatureSensorSelectionMode == HardwareTemperatureSensorSelectionMode.Manual;
        SelectedGpuIdentity selectedGpuAtSelection = selectedGpu;
        List<HardwareTemperatureSensorSelection>? cpuManualSelections = cpuManual ? new List<HardwareTemperatureSensorSelection>(16) : null;
        DateTime? cpuManualCapturedAtUtc = cpuManual ? DateTime.UtcNow : null;
        _gpuInventoryBuffer.Clear();
        List<GpuInventoryEntry> gpuInventory = _gpuInventoryBuffer;
        List<IHardware> cpuFallbackHardware = new(2);

        // The caller has already checked _computer under the lock. Updates go through the
        // exception-collecting variant so one failing node does not stop the report.
        foreach (IHardware hardware in _computer!.Hardware)
        {
            UpdateHardwareRecursiveForDiagnostics(hardware, readExceptions);
            if (cpuManual && cpuManualSelections is not null)
            {
                CollectTemperatureSensorInventorySelections(
                    hardware,
                    HardwareTemperatureMetricKind.CpuTemperature,
                    SelectedGpuIdentity.Empty,
                    cpuManualSelections,
                    cpuManualCapturedAtUtc!.Value,
                    string.Empty,
                    string.Empty);
            }

            // Unlike the read path, the automatic CPU candidate is computed in manual mode too, so
            // the report shows what automatic selection would have chosen.
            if (hardware.HardwareType == HardwareType.Cpu)
            {
                cpuName = hardware.Name ?? string.Empty;
                HardwareTemperatureDiagnosticsLhmCpuHardware cpuDiagnostics = CreateCpuHardwareDiagnostics(
                    hardware,
                    out HardwareTemperatureCandidate? cpuHardwareCandidate);
                diagnostics.CpuHardware.Add(cpuDiagnostics);
                if (cpuHardwareCandidate.HasValue)
                {
                    cpuCandidate = SelectBetterCpuTemperatureCandidate(cpuCandidate, cpuHardwareCandidate.Value);
                }
            }
            else if (IsCpuTemperatureFallbackHardware(hardware.HardwareType))
            {
                cpuFallbackHardware.Add(hardware);
            }
            else if (IsGpuHardware(hardware.HardwareType))
            {
                string stableId = BuildGpuStableId(hardware);
                SelectedGpuIdentity identity = CreateSelectedGpuIdentity(hardware, stableId);
                HardwareTemperatureDiagnosticsLhmGpuHardware gpuDiagnostics = CreateGpuHardwareDiagnostics(
                    hardware,
                    identity,
                    out float? usagePercent,
                    out float? temperatureC,
                    out TemperatureMetadata temperatureMetadata);
                diagnostics.GpuHardware.Add(gpuDiagnostics);
                gpuInventory.Add(new GpuInventoryEntry(identity, hardware, usagePercent, temperatureC, temperatureMetadata));
            }
        }

        // The fallback report is produced whenever no direct CPU candidate exists, regardless of
        // manual mode, so the diagnostics always show the motherboard sensors in that case.
        if (!cpuCandidate.HasValue)
        {
            PopulateCpuTemperatureFallbackDiagnostics(
                diagnostics.CpuTemperatureFallback,
                cpuFallbackHardware,
                out HardwareTemperatureCandidate? fallbackCandidate);
            if (fallbackCandidate.HasValue)
            {
                cpuCandidate = fallbackCandidate;
            }
        }

        // No freshness guard here: the diagnostic snapshot reflects only this read's manual
        // resolution and never a reused value.
        if (cpuManual)
        {
            IReadOnlyList<HardwareTemperatureSensorSelection> currentCpuSelections = cpuManualSelections is not null
                ? cpuManualSelections
                : Array.Empty<HardwareTemperatureSensorSelection>();
            CpuManualTemperatureResolution cpuResolution = ResolveCpuManualTemperatureSelection(
                preferences.CpuTemperatureManualSensorKey,
                currentCpuSelections);
            cpuManualSelection = cpuResolution.Selection;
            if (cpuResolution.IsAvailable)
            {
                cpuTemperatureC = cpuResolution.TemperatureC;
                cpuTemperatureSource = CpuTemperatureSource.LhmSensor;
                cpuTemperatureConfidence = cpuResolution.Confidence;
                cpuTemperatureIsCoarse = cpuResolution.IsCoarse;
            }

            cpuTemperatureMetadata = cpuResolution.Metadata;
        }
        else if (cpuCandidate.HasValue)
        {
            HardwareTemperatureCandidate selectedCpuCandidate = cpuCandidate.Value;
            cpuTemperatureC = selectedCpuCandidate.TemperatureC;
            cpuTemperatureSource = CpuTemperatureSource.LhmSensor;
            cpuTemperatureConfidence = selectedCpuCandidate.Confidence;
            cpuTemperatureIsCoarse = selectedCpuCandidate.IsCoarse;
            cpuTemperatureMetadata = TemperatureMetadata.FromCandidate(selectedCpuCandidate, 0, 0);
        }

        // Same resolution as the read path. The inventory entries here come from
        // CreateGpuHardwareDiagnostics rather than the direct readers.
        bool hasSelectedGpu = TryResolveSelectedGpuEntry(gpuInventory, selectedGpu, _preferences, out GpuInventoryEntry selectedGpuEntry);
        if (hasSelectedGpu)
        {
            selectedGpu = selectedGpuEntry.Identity;
            if (gpuManual)
            {
                HardwareTemperatureSensorSelection[] gpuSelections = Array.Empty<HardwareTemperatureSensorSelection>();
                if (selectedGpuAtSelection.IsKnown)
                {
                    List<HardwareTemperatureSensorSelection> collectedGpuSelections = new(8);
                    CollectTemperatureSensorInventorySelections(
                        selectedGpuEntry.Hardware,
                        HardwareTemperatureMetricKind.GpuTemperature,
                        selectedGpuAtSelection,
                        collectedGpuSelections,
                        DateTime.UtcNow,
                        string.Empty,
                        string.Empty);
                    gpuSelections = collectedGpuSelections.ToArray();
                }

                GpuManualTemperatureResolution gpuResolution = ResolveGpuManualTemperatureSelection(
                    preferences.GpuTemperatureManualSensorKey,
                    gpuSelections,
                    selectedGpuAtSelection);
                gpuManualSelection = gpuResolution.Selection;
                if (gpuResolution.IsAvailable)
                {
                    gpuTemperatureSource = GpuTemperatureSource.LhmSensor;
                    gpuTemperatureC = gpuResolution.TemperatureC;
                }

                gpuTemperatureUnavailableReason = gpuResolution.UnavailableReason;
                gpuTemperatureMetadata = gpuResolution.Metadata;
            }
            else if (selectedGpuEntry.TemperatureC.HasValue)
            {
                gpuTemperatureSource = GpuTemperatureSource.LhmSensor;
                gpuTemperatureC = selectedGpuEntry.TemperatureC.Value;
                gpuTemperatureMetadata = selectedGpuEntry.TemperatureMetadata;
            }
        }
        else if (gpuManual)
        {
            GpuManualTemperatureResolution gpuResolution = ResolveGpuManualTemperatureSelection(
                preferences.GpuTemperatureManualSensorKey,
                Array.Empty<HardwareTemperatureSensorSelection>(),
                selectedGpuAtSelection);
            gpuManualSelection = gpuResolution.Selection;
            gpuTemperatureUnavailableReason = gpuResolution.UnavailableReason;
            gpuTemperatureMetadata = gpuResolution.Metadata;
        }

        // Same automatic and manual reason filling as in ReadSnapshotAttempt, so both paths report
        // unavailable GPU temperatures the same way.
        if (!gpuManual && gpuTemperatureSource != GpuTemperatureSource.LhmSensor)
        {
            gpuTemperatureUnavailableReason = ResolveGpuTemperatureUnavailableReason(selectedGpu);
            gpuTemperatureMetadata = selectedGpuEntry.TemperatureMetadata.HasUnavailableOrRejectState
                ? selectedGpuEntry.TemperatureMetadata
                : TemperatureMetadata.FromGpuUnavailableReason(gpuTemperatureUnavailableReason);
        }
        else if (gpuManual
            && gpuTemperatureSource != GpuTemperatureSource.LhmSensor
            && gpuTemperatureUnavailableReason == GpuTemperatureUnavailableReason.None)
        {
            gpuTemperatureUnavailableReason = ResolveGpuTemperatureUnavailableReason(selectedGpuAtSelection);
            gpuTemperatureMetadata = TemperatureMetadata.FromGpuUnavailableReason(gpuTemperatureUnavailableReason);
        }

        // Unlike the normal snapshot, this one carries the manual CPU and GPU selections so the
        // report can show which sensor each key matched.
        HardwareReadSnapshot snapshot = new()
        {
            CpuName = cpuName,
            CpuTemperatureC = cpuTemperatureC,
            CpuTemperatureSource = cpuTemperatureSource,
            CpuTemperatureConfidence = cpuTemperatureConfidence,
            CpuTemperatureIsCoarse = cpuTemperatureIsCoarse,
            CpuTemperatureMetadata = cpuTemperatureMetadata,
            CpuTemperatureManualSelection = cpuManualSelection,
            GpuUsagePercent = hasSelectedGpu ? selectedGpuEntry.UsagePercent : null,
            GpuTemperatureC = gpuTemperatureC,
            GpuTemperatureSource = gpuTemperatureSource,
            GpuTemperatureUnavailableReason = gpuTemperatureUnavailableReason,
            GpuTemperatureMetadata = gpuTemperatureMetadata,
            GpuTemperatureManualSelection = gpuManualSelection,
            GpuTemperatureProviderAttempts = GpuTemperatureProviderAttemptMatrix.FromLhmTemperatureState(
                true,
                gpuTemperatureSource,
                gpuTemperatureC,
                gpuTemperatureUnavailableReason,
                gpuTemperatureMetadata),
            SelectedGpu = selectedGpu
        };

        return new HardwareDiagnosticsReadAttempt(snapshot);
    }

    /// <summary>
    /// Releases and closes the underlying hardware resources.
    /// </summary>
    public void Dispose()
    {
        // A second call returns at once; Close has already released the computer.
        if (_disposed)
        {
            return;
        }

        // Close takes the lock itself. _disposed is set only after it returns.
        Close();

        _disposed = true;
        GC.SuppressFinalize(this);
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(HardwareReader));
        }
    }

    /// <summary>
    /// Only these three hardware types count as GPUs for inventory, usage and temperature.
    /// </summary>
    private static bool IsGpuHardware(HardwareType hardwareType)
    {
        return hardwareType == HardwareType.GpuNvidia
            || hardwareType == HardwareType.GpuAmd
            || hardwareType == HardwareType.GpuIntel;
    }

    /// <summary>
    /// Motherboard nodes are the only source of CPU temperature fallback candidates.
    /// </summary>
    private static bool IsCpuTemperatureFallbackHardware(HardwareType hardwareType)
    {
        return hardwareType == HardwareType.Motherboard;
    }

    /// <summary>
    /// Updates the node first and then each descendant depth first, so every sensor in the subtree
    /// holds a value from this pass before callers read it. An exception from any Update ends the
    /// walk and propagates to the caller.
    /// </summary>
    private static void UpdateHardwareRecursive(IHardware hardware)
    {
        hardware.Update();

        foreach (IHardware subHardware in hardware.SubHardware)
        {
            UpdateHardwareRecursive(subHardware);
        }
    }

    /// <summary>
    /// An Update failure is recorded and the walk still goes on into SubHardware. A failure to read
    /// SubHardware is recorded and stops the descent only below this node.
    /// </summary>
    private static void UpdateHardwareRecursiveForDiagnostics(
        IHardware hardware,
        List<HardwareTemperatureDiagnosticsException> readExceptions)
    {
        try
        {
            hardware.Update();
        }
        catch (Exception ex)
        {
            readExceptions.Add(HardwareTemperatureDiagnosticsException.FromException(ex));
        }

        IHardware[] subHardwareItems;
        try
        {
            subHardwareItems = hardware.SubHardware;
        }
        catch (Exception ex)
        {
            readExceptions.Add(HardwareTemperatureDiagnosticsException.FromException(ex));
            return;
        }

        foreach (IHardware subHardware in subHardwareItems)
        {
            UpdateHardwareRecursiveForDiagnostics(subHardware, readExceptions);
        }
    }

    /// <summary>
    /// Every temperature sensor, including those without a value, goes into the report, while only
    /// sensors with values become candidates. The vendor is detected from the hardware name. The
    /// returned candidate comes from the classifier, and only when TryCreateCpuTemperatureSelection
    /// found a selection; otherwise it stays null.
    /// </summary>
    private static HardwareTemperatureDiagnosticsLhmCpuHardware CreateCpuHardwareDiagnostics(
        IHardware hardware,
        out HardwareTemperatureCandidate? selectedCandidate)
    {
        selectedCandidate = null;

        List<CpuTemperatureCandidate> candidates = new(8);
        List<HardwareTemperatureDiagnosticsSensor> sensors = new(8);
        CollectCpuTemperatureDiagnostics(hardware, candidates, sensors);

        CpuVendor vendor = CpuTemperaturePreferenceResolver.DetectVendor(hardware.Name);
        HardwareTemperatureDiagnosticsLhmCpuHardware diagnostics = new()
        {
            Name = hardware.Name ?? string.Empty,
            HardwareType = hardware.HardwareType.ToString(),
            Identifier = hardware.Identifier.ToString(),
            Vendor = vendor.ToString()
        };
        diagnostics.TemperatureSensors.AddRange(sensors);
        // The preferred temperature out value is discarded; only the selection report matters
        // here, and the candidate is taken from the classifier below.
        if (TryCreateCpuTemperatureSelection(
            vendor,
            candidates,
            out _,
            out HardwareTemperatureDiagnosticsSensorSelection selection))
        {
            HardwareTemperatureSelectionResult result = HardwareTemperatureCandidateClassifier.CreateLhmCpuSelectionResult(
                vendor,
                candidates);
            selectedCandidate = result.SelectedCandidate;
        }

        diagnostics.TemperatureSelection = selection;

        return diagnostics;
    }

    /// <summary>
    /// The classifier result is built first so that counts and rejected candidates can be attached
    /// to either outcome; the best candidate is then chosen by CpuTemperaturePreferenceResolver.
    /// With no candidates the selection stays None. If candidates exist but none is chosen, the
    /// validation is "policy-rejected" when at least one lies in (0, 130) °C and
    /// "invalid-temperature" otherwise; for example [45] rejected by policy gives
    /// "policy-rejected", while [150, -5] gives "invalid-temperature".
    /// </summary>
    internal static bool TryCreateCpuTemperatureSelection(
        CpuVendor vendor,
        IReadOnlyList<CpuTemperatureCandidate> candidates,
        out float? selectedTemperatureC,
        out HardwareTemperatureDiagnosticsSensorSelection selection)
    {
        selectedTemperatureC = null;
        selection = HardwareTemperatureDiagnosticsSensorSelection.None;

        HardwareTemperatureSelectionResult result = HardwareTemperatureCandidateClassifier.CreateLhmCpuSelectionResult(
            vendor,
            candidates);

        if (CpuTemperaturePreferenceResolver.TrySelectBestCandidate(
            vendor,
            candidates,
            out CpuTemperatureCandidate selectedCandidate,
            out TemperatureConfidence confidence,
            out string selectionReason))
        {
            selectedTemperatureC = selectedCandidate.TemperatureC;
            selection = CreateSensorSelection(
                selectedCandidate.Name,
                selectedCandidate.TemperatureC,
                CpuTemperatureSource.LhmSensor.ToString(),
                confidence.ToString(),
                selectionReason,
                isTemperature: true,
                candidateResult: result);
            return true;
        }

        if (candidates.Count > 0)
        {
            selection = CreateUnselectedSensorSelection(
                CpuTemperatureSource.LhmSensor.ToString(),
                TemperatureConfidence.None.ToString(),
                selectionReason,
                HasPlausibleTemperatureCandidate(candidates) ? "policy-rejected" : "invalid-temperature",
                result);
        }

        return false;
    }

    /// <summary>
    /// Marks the fallback as attempted even when there are no motherboard nodes. Candidates from
    /// all motherboard nodes go into one list, so the selection is made over their sensors
    /// combined, while each node still gets its own report entry.
    /// </summary>
    private static void PopulateCpuTemperatureFallbackDiagnostics(
        HardwareTemperatureDiagnosticsLhmCpuTemperatureFallback diagnostics,
        IReadOnlyList<IHardware> hardware,
        out HardwareTemperatureCandidate? selectedCandidate)
    {
        selectedCandidate = null;
        diagnostics.Attempted = true;

        List<CpuTemperatureCandidate> candidates = new(8);
        for (int index = 0; index < hardware.Count; index++)
        {
            diagnostics.Hardware.Add(CreateCpuTemperatureFallbackHardwareDiagnostics(
                hardware[index],
                candidates));
        }

        if (TryCreateCpuTemperatureFallbackSelection(
            candidates,
            out _,
            out HardwareTemperatureDiagnosticsSensorSelection selection))
        {
            HardwareTemperatureSelectionResult selectionResult = HardwareTemperatureCandidateClassifier.CreateLhmCpuSelectionResult(
                CpuVendor.Unknown,
                candidates,
                isMotherboardFallback: true);
            selectedCandidate = selectionResult.SelectedCandidate;
        }

        diagnostics.TemperatureSelection = selection;
    }

    /// <summary>
    /// Fills the report for one motherboard node and adds its valued temperature sensors to the
    /// shared candidate list.
    /// </summary>
    private static HardwareTemperatureDiagnosticsLhmMotherboardHardware CreateCpuTemperatureFallbackHardwareDiagnostics(
        IHardware hardware,
        List<CpuTemperatureCandidate> candidates)
    {
        HardwareTemperatureDiagnosticsLhmMotherboardHardware diagnostics = new()
        {
            Name = hardware.Name ?? string.Empty,
            HardwareType = hardware.HardwareType.ToString(),
            Identifier = hardware.Identifier.ToString()
        };

        CollectCpuTemperatureFallbackDiagnostics(
            hardware,
            candidates,
            diagnostics.TemperatureSensors);

        return diagnostics;
    }

    /// <summary>
    /// Same shape as TryCreateCpuTemperatureSelection but for motherboard sensors: unknown vendor,
    /// the motherboard-fallback flag for the classifier, and the resolver's motherboard-specific
    /// selection.
    /// </summary>
    internal static bool TryCreateCpuTemperatureFallbackSelection(
        IReadOnlyList<CpuTemperatureCandidate> candidates,
        out float? selectedTemperatureC,
        out HardwareTemperatureDiagnosticsSensorSelection selection)
    {
        selectedTemperatureC = null;
        selection = HardwareTemperatureDiagnosticsSensorSelection.None;

        HardwareTemperatureSelectionResult result = HardwareTemperatureCandidateClassifier.CreateLhmCpuSelectionResult(
            CpuVendor.Unknown,
            candidates,
            isMotherboardFallback: true);

        if (CpuTemperaturePreferenceResolver.TrySelectBestMotherboardFallbackCandidate(
            candidates,
            out CpuTemperatureCandidate selectedCandidate,
            out TemperatureConfidence confidence,
            out string selectionReason))
        {
            selectedTemperatureC = selectedCandidate.TemperatureC;
            selection = CreateSensorSelection(
                selectedCandidate.Name,
                selectedCandidate.TemperatureC,
                CpuTemperatureSource.LhmSensor.ToString(),
                confidence.ToString(),
                selectionReason,
                isTemperature: true,
                candidateResult: result);
            return true;
        }

        if (candidates.Count > 0)
        {
            selection = CreateUnselectedSensorSelection(
                CpuTemperatureSource.LhmSensor.ToString(),
                TemperatureConfidence.None.ToString(),
                selectionReason,
                HasPlausibleTemperatureCandidate(candidates) ? "policy-rejected" : "invalid-temperature",
                result);
        }

        return false;
    }

    /// <summary>
    /// Builds one GPU's report from its temperature and load sensors and returns the temperature,
    /// metadata and usage chosen for the inventory. With no temperature candidates the metadata
    /// stays None and TemperatureSelection keeps the report object's default. With candidates but
    /// no choice, the Unavailable metadata from TryCreateGpuTemperatureSelection is passed on.
    /// </summary>
    private static HardwareTemperatureDiagnosticsLhmGpuHardware CreateGpuHardwareDiagnostics(
        IHardware hardware,
        SelectedGpuIdentity identity,
        out float? selectedUsagePercent,
        out float? selectedTemperatureC,
        out TemperatureMetadata selectedTemperatureMetadata)
    {
        selectedUsagePercent = null;
        selectedTemperatureC = null;
        selectedTemperatureMetadata = TemperatureMetadata.None;

        List<GpuTemperatureCandidate> temperatureCandidates = new(8);
        List<HardwareTemperatureDiagnosticsSensor> temperatureSensors = new(8);
        CollectGpuTemperatureDiagnostics(hardware, temperatureCandidates, temperatureSensors);

        List<GpuUsageCandidate> usageCandidates = new(8);
        List<HardwareTemperatureDiagnosticsSensor> loadSensors = new(8);
        CollectGpuUsageDiagnostics(hardware, usageCandidates, loadSensors);

        HardwareTemperatureDiagnosticsLhmGpuHardware diagnostics = new()
        {
            Name = hardware.Name ?? string.Empty,
            HardwareType = hardware.HardwareType.ToString(),
            Identifier = hardware.Identifier.ToString(),
            Identity = HardwareTemperatureDiagnosticsGpuIdentity.FromSelectedGpu(identity)
        };
        diagnostics.TemperatureSensors.AddRange(temperatureSensors);
        diagnostics.LoadSensors.AddRange(loadSensors);

        if (TryCreateGpuTemperatureSelection(
            temperatureCandidates,
            out float? selectedTemp,
            out TemperatureMetadata selectedMetadata,
            out HardwareTemperatureDiagnosticsSensorSelection tempSelection))
        {
            selectedTemperatureC = selectedTemp;
            selectedTemperatureMetadata = selectedMetadata;
            diagnostics.TemperatureSelection = tempSelection;
        }
        else if (temperatureCandidates.Count > 0)
        {
            selectedTemperatureMetadata = selectedMetadata;
            diagnostics.TemperatureSelection = tempSelection;
        }

        // The reason "preferred-load" is written even when the value came from the
        // single-candidate fallback rather than a preferred name.
        if (TrySelectDirectGpuUsage(usageCandidates, out GpuUsageCandidate selectedUsageCandidate))
        {
            selectedUsagePercent = selectedUsageCandidate.UsagePercent;
            diagnostics.UsageSelection = CreateSensorSelection(
                selectedUsageCandidate.Name,
                selectedUsageCandidate.UsagePercent,
                "LhmSensor",
                string.Empty,
                "preferred-load",
                isTemperature: false);
        }
        else if (usageCandidates.Count > 0)
        {
            // Selection failed, so no preferred name matched and the single-candidate fallback did
            // not find exactly one. If any plausible, non-excluded candidate exists there must be
            // two or more, hence "ambiguous-load". If plausible values exist but all are excluded,
            // the result is "policy-rejected"; otherwise it is "invalid-load".
            diagnostics.UsageSelection = CreateUnselectedSensorSelection(
                "LhmSensor",
                string.Empty,
                "no-supported-gpu-load-sensor",
                HasSelectableGpuUsageCandidate(usageCandidates)
                    ? "ambiguous-load"
                    : HasPlausibleGpuUsageCandidate(usageCandidates)
                    ? "policy-rejected"
                    : "invalid-load");
        }

        return diagnostics;
    }

    /// <summary>
    /// Records every temperature sensor in the subtree. Valued sensors become candidates without a
    /// plausibility check, which is left to the classifier and the resolver.
    /// </summary>
    private static void CollectCpuTemperatureDiagnostics(
        IHardware hardware,
        List<CpuTemperatureCandidate> candidates,
        List<HardwareTemperatureDiagnosticsSensor> sensors)
    {
        foreach (ISensor sensor in hardware.Sensors)
        {
            if (sensor.SensorType == SensorType.Temperature)
            {
                sensors.Add(CreateSensorDiagnostics(sensor.Name, sensor.SensorType.ToString(), sensor.Value, isTemperature: true));
                if (sensor.Value.HasValue)
                {
                    candidates.Add(new CpuTemperatureCandidate(sensor.Name ?? string.Empty, sensor.Value.Value));
                }
            }
        }

        foreach (IHardware subHardware in hardware.SubHardware)
        {
            CollectCpuTemperatureDiagnostics(subHardware, candidates, sensors);
        }
    }

    /// <summary>
    /// Same walk as CollectCpuTemperatureDiagnostics, used for motherboard nodes so their sensors
    /// go to the fallback report.
    /// </summary>
    private static void CollectCpuTemperatureFallbackDiagnostics(
        IHardware hardware,
        List<CpuTemperatureCandidate> candidates,
        List<HardwareTemperatureDiagnosticsSensor> sensors)
    {
        foreach (ISensor sensor in hardware.Sensors)
        {
            if (sensor.SensorType == SensorType.Temperature)
            {
                sensors.Add(CreateSensorDiagnostics(sensor.Name, sensor.SensorType.ToString(), sensor.Value, isTemperature: true));
                if (sensor.Value.HasValue)
                {
                    candidates.Add(new CpuTemperatureCandidate(sensor.Name ?? string.Empty, sensor.Value.Value));
                }
            }
        }

        foreach (IHardware subHardware in hardware.SubHardware)
        {
            CollectCpuTemperatureFallbackDiagnostics(subHardware, candidates, sensors);
        }
    }

    /// <summary>
    /// The top-level GPU node starts with an empty context, so its own sensors keep their bare
    /// names and only sub-hardware sensors carry a context prefix.
    /// </summary>
    private static void CollectGpuTemperatureDiagnostics(
        IHardware hardware,
        List<GpuTemperatureCandidate> candidates,
        List<HardwareTemperatureDiagnosticsSensor> sensors)
    {
        CollectGpuTemperatureDiagnostics(
            hardware,
            candidates,
            sensors,
            contextName: string.Empty);
    }

    /// <summary>
    /// Each child's context is the parent context joined with the child name, for example "" then
    /// "Sub A" then "Sub A Sub B" for two levels down.
    /// </summary>
    private static void CollectGpuTemperatureDiagnostics(
        IHardware hardware,
        List<GpuTemperatureCandidate> candidates,
        List<HardwareTemperatureDiagnosticsSensor> sensors,
        string contextName)
    {
        foreach (ISensor sensor in hardware.Sensors)
        {
            if (sensor.SensorType == SensorType.Temperature)
            {
                sensors.Add(CreateSensorDiagnostics(sensor.Name, sensor.SensorType.ToString(), sensor.Value, isTemperature: true));
                if (sensor.Value.HasValue)
                {
                    candidates.Add(new GpuTemperatureCandidate(sensor.Name ?? string.Empty, sensor.Value.Value, contextName));
                }
            }
        }

        foreach (IHardware subHardware in hardware.SubHardware)
        {
            CollectGpuTemperatureDiagnostics(
                subHardware,
                candidates,
                sensors,
                GetChildSensorContextName(contextName, subHardware.Name));
        }
    }

    private static void CollectGpuUsageDiagnostics(
        IHardware hardware,
        List<GpuUsageCandidate> candidates,
        List<HardwareTemperatureDiagnosticsSensor> sensors)
    {
        CollectGpuUsageDiagnostics(
            hardware,
            candidates,
            sensors,
            contextName: string.Empty);
    }

    /// <summary>
    /// Same context rules as the temperature walk, applied to Load sensors for the usage report.
    /// </summary>
    private static void CollectGpuUsageDiagnostics(
        IHardware hardware,
        List<GpuUsageCandidate> candidates,
        List<HardwareTemperatureDiagnosticsSensor> sensors,
        string contextName)
    {
        foreach (ISensor sensor in hardware.Sensors)
        {
            if (sensor.SensorType == SensorType.Load)
            {
                sensors.Add(CreateSensorDiagnostics(sensor.Name, sensor.SensorType.ToString(), sensor.Value, isTemperature: false));
                if (sensor.Value.HasValue)
                {
                    candidates.Add(new GpuUsageCandidate(sensor.Name ?? string.Empty, sensor.Value.Value, contextName));
                }
            }
        }

        foreach (IHardware subHardware in hardware.SubHardware)
        {
            CollectGpuUsageDiagnostics(
                subHardware,
                candidates,
                sensors,
                GetChildSensorContextName(contextName, subHardware.Name));
        }
    }

    /// <summary>
    /// Value is set only for finite readings, while RawValue keeps the round-trip text in the
    /// invariant culture, so NaN still appears as "NaN". For example 150 gives IsFinite true, Value
    /// 150 and validation "invalid-temperature".
    /// </summary>
    internal static HardwareTemperatureDiagnosticsSensor CreateSensorDiagnostics(
        string? sensorName,
        string sensorType,
        float? sensorValue,
        bool isTemperature)
    {
        bool isFinite = sensorValue.HasValue && !float.IsNaN(sensorValue.Value) && !float.IsInfinity(sensorValue.Value);
        double? value = isFinite && sensorValue.HasValue ? sensorValue.Value : null;

        return new HardwareTemperatureDiagnosticsSensor
        {
            Name = sensorName ?? string.Empty,
            SensorType = sensorType,
            HasValue = sensorValue.HasValue,
            Value = value,
            RawValue = sensorValue.HasValue ? sensorValue.Value.ToString("R", CultureInfo.InvariantCulture) : string.Empty,
            IsFinite = isFinite,
            Validation = GetSensorValidation(sensorValue, isTemperature)
        };
    }

    /// <summary>
    /// The classifier picks the GPU temperature. The report always labels the choice High
    /// confidence with reason "preferred-sensor", and a candidate without a temperature is shown as
    /// 0. The metadata carries the classifier's candidate and rejected counts. Without candidates
    /// the outputs keep their None values.
    /// </summary>
    internal static bool TryCreateGpuTemperatureSelection(
        IReadOnlyList<GpuTemperatureCandidate> candidates,
        out float? selectedTemperatureC,
        out TemperatureMetadata selectedTemperatureMetadata,
        out HardwareTemperatureDiagnosticsSensorSelection selection)
    {
        selectedTemperatureC = null;
        selectedTemperatureMetadata = TemperatureMetadata.None;
        selection = HardwareTemperatureDiagnosticsSensorSelection.None;

        HardwareTemperatureSelectionResult result = HardwareTemperatureCandidateClassifier.CreateLhmGpuSelectionResult(candidates);
        if (result.SelectedCandidate is HardwareTemperatureCandidate selectedCandidate)
        {
            selectedTemperatureC = selectedCandidate.TemperatureC;
            selectedTemperatureMetadata = TemperatureMetadata.FromCandidate(
                selectedCandidate,
                result.Candidates.Count,
                result.RejectedCandidates.Count);
            selection = CreateSensorSelection(
                selectedCandidate.Name,
                selectedCandidate.TemperatureC ?? 0f,
                GpuTemperatureSource.LhmSensor.ToString(),
                TemperatureConfidence.High.ToString(),
                "preferred-sensor",
                isTemperature: true,
                candidateResult: result);
            return true;
        }

        if (candidates.Count > 0)
        {
            selectedTemperatureMetadata = TemperatureMetadata.Unavailable(
                TemperatureUnavailableReason.NoSupportedSource,
                HardwareTemperatureRejectReason.None,
                result.Candidates.Count,
                result.RejectedCandidates.Count);
            selection = CreateUnselectedSensorSelection(
                GpuTemperatureSource.LhmSensor.ToString(),
                TemperatureConfidence.None.ToString(),
                "no-supported-gpu-temperature-sensor",
                HasPlausibleGpuTemperatureCandidate(candidates) ? "policy-rejected" : "invalid-temperature",
                result);
        }

        return false;
    }

    /// <summary>
    /// Builds a report for a chosen sensor. NaN or infinite values leave Value null but keep
    /// RawValue. Provider kind, physical domain, coarseness and reject reason come from the
    /// classifier's chosen candidate and are empty or false when no classifier result is given, as
    /// for GPU usage.
    /// </summary>
    private static HardwareTemperatureDiagnosticsSensorSelection CreateSensorSelection(
        string? sensorName,
        float sensorValue,
        string source,
        string confidence,
        string reason,
        bool isTemperature,
        HardwareTemperatureSelectionResult? candidateResult = null)
    {
        bool isFinite = !float.IsNaN(sensorValue) && !float.IsInfinity(sensorValue);
        HardwareTemperatureCandidate? selectedCandidate = candidateResult?.SelectedCandidate;
        HardwareTemperatureDiagnosticsSensorSelection selection = new()
        {
            Selected = true,
            Name = sensorName,
            Value = isFinite ? sensorValue : null,
            RawValue = sensorValue.ToString("R", CultureInfo.InvariantCulture),
            Source = source,
            Confidence = confidence,
            Reason = reason,
            Validation = GetSensorValidation(sensorValue, isTemperature),
            ProviderKind = FormatCandidateProviderKind(selectedCandidate),
            PhysicalDomain = FormatCandidatePhysicalDomain(selectedCandidate),
            IsCoarse = selectedCandidate?.IsCoarse ?? false,
            RejectReason = FormatCandidateRejectReason(selectedCandidate),
            CandidateCount = candidateResult?.Candidates.Count ?? 0,
            RejectedCandidateCount = candidateResult?.RejectedCandidates.Count ?? 0
        };

        AppendRejectedCandidateDiagnostics(selection, candidateResult);
        return selection;
    }

    /// <summary>
    /// Report for the case where nothing was chosen: no name or value, only source, confidence,
    /// reason, validation and the classifier's counts.
    /// </summary>
    private static HardwareTemperatureDiagnosticsSensorSelection CreateUnselectedSensorSelection(
        string source,
        string confidence,
        string reason,
        string validation,
        HardwareTemperatureSelectionResult? candidateResult = null)
    {
        HardwareTemperatureDiagnosticsSensorSelection selection = new()
        {
            Source = source,
            Confidence = confidence,
            Reason = reason,
            Validation = validation,
            CandidateCount = candidateResult?.Candidates.Count ?? 0,
            RejectedCandidateCount = candidateResult?.RejectedCandidates.Count ?? 0
        };

        AppendRejectedCandidateDiagnostics(selection, candidateResult);
        return selection;
    }

    /// <summary>
    /// Copies each rejected candidate's name, domain and reject reason into the report; a null
    /// classifier result adds nothing.
    /// </summary>
    private static void AppendRejectedCandidateDiagnostics(
        HardwareTemperatureDiagnosticsSensorSelection selection,
        HardwareTemperatureSelectionResult? candidateResult)
    {
        if (candidateResult is null)
        {
            return;
        }

        foreach (HardwareTemperatureCandidate rejectedCandidate in candidateResult.RejectedCandidates)
        {
            selection.RejectedCandidates.Add(new HardwareTemperatureDiagnosticsRejectedCandidate
            {
                Name = rejectedCandidate.Name,
                PhysicalDomain = rejectedCandidate.PhysicalDomain.ToString(),
                RejectReason = rejectedCandidate.RejectReason.ToString()
            });
        }
    }

    /// <summary>
    /// Formats one field of an optional classifier candidate, giving an empty string when there is
    /// none so the report never holds null text.
    /// </summary>
    private static string FormatCandidateProviderKind(HardwareTemperatureCandidate? candidate)
    {
        return candidate.HasValue
            ? candidate.Value.ProviderKind.ToString()
            : string.Empty;
    }

    private static string FormatCandidatePhysicalDomain(HardwareTemperatureCandidate? candidate)
    {
        return candidate.HasValue
            ? candidate.Value.PhysicalDomain.ToString()
            : string.Empty;
    }

    private static string FormatCandidateRejectReason(HardwareTemperatureCandidate? candidate)
    {
        return candidate.HasValue
            ? candidate.Value.RejectReason.ToString()
            : string.Empty;
    }

    /// <summary>
    /// Temperatures are valid strictly between 0 and 130 °C; loads are valid from 0 to 100 %
    /// inclusive. So a reading of 0 is "invalid-temperature" as a temperature but "valid-load" as a
    /// load.
    /// </summary>
    private static string GetSensorValidation(float? sensorValue, bool isTemperature)
    {
        if (!sensorValue.HasValue)
        {
            return "missing-value";
        }

        if (isTemperature)
        {
            return IsPlausibleTemperature(sensorValue.Value) ? "valid-temperature" : "invalid-temperature";
        }

        return IsPlausibleGpuUsage(sensorValue.Value) ? "valid-load" : "invalid-load";
    }

    /// <summary>
    /// True as soon as one candidate falls inside the plausible temperature range; used to tell
    /// "policy-rejected" apart from "invalid-temperature".
    /// </summary>
    private static bool HasPlausibleTemperatureCandidate(IReadOnlyList<CpuTemperatureCandidate> candidates)
    {
        for (int index = 0; index < candidates.Count; index++)
        {
            if (IsPlausibleTemperature(candidates[index].TemperatureC))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Collects every sensor of the given type that has a value from the node and all sub-hardware,
    /// with no range check.
    /// </summary>
    private static void CollectSensorCandidates(IHardware hardware, SensorType sensorType, List<CpuTemperatureCandidate> candidates)
    {
        foreach (ISensor sensor in hardware.Sensors)
        {
            if (IsValidSensor(sensor, sensorType))
            {
                candidates.Add(new CpuTemperatureCandidate(sensor.Name ?? string.Empty, sensor.Value!.Value));
            }
        }

        foreach (IHardware subHardware in hardware.SubHardware)
        {
            CollectSensorCandidates(subHardware, sensorType, candidates);
        }
    }

    /// <summary>
    /// Adds one manual-selection entry per temperature sensor in the subtree. The context name
    /// includes this node's own name, unlike the GPU candidate walks. hasCurrentValue is passed as
    /// true with cache state Current even when the sensor value is null. SubHardwarePath is passed
    /// down so deeper nodes keep a path when they have no identifier.
    /// </summary>
    private static void CollectTemperatureSensorInventorySelections(
        IHardware hardware,
        HardwareTemperatureMetricKind metricKind,
        SelectedGpuIdentity selectedGpuAtSelection,
        List<HardwareTemperatureSensorSelection> selections,
        DateTime capturedAtUtc,
        string? parentContextName,
        string? subHardwarePath)
    {
        string hardwareName = hardware.Name ?? string.Empty;
        string contextName = GetChildSensorContextName(parentContextName, hardwareName);
        string hardwareIdentifier = hardware.Identifier.ToString();
        int sensorIndex = 0;
        foreach (ISensor sensor in hardware.Sensors)
        {
            // The index is taken before the type filter, so it is the sensor's position among all
            // sensors of the node. For sensors [Load, Temperature, Temperature] the two
            // temperature entries get indices 1 and 2.
            int currentSensorIndex = sensorIndex;
            sensorIndex++;
            if (sensor.SensorType != SensorType.Temperature)
            {
                continue;
            }

            string sensorIdentifier = sensor.Identifier.ToString();
            HardwareTemperatureSensorIdentity identity = new(
                HardwareTemperatureProviderKind.LibreHardwareMonitor,
                HardwareType: hardware.HardwareType.ToString(),
                HardwareIdentifier: hardwareIdentifier,
                HardwareContext: contextName,
                HardwarePath: hardwareIdentifier,
                SubHardwarePath: subHardwarePath ?? string.Empty,
                SensorIdentifier: sensorIdentifier,
                SensorName: sensor.Name ?? string.Empty,
                SensorType: sensor.SensorType.ToString(),
                SensorPath: sensorIdentifier,
                SensorIndex: currentSensorIndex);

            selections.Add(CreateTemperatureSensorInventorySelection(
                metricKind,
                identity,
                contextName,
                hasCurrentValue: true,
                sensor.Value,
                capturedAtUtc,
                HardwareTemperatureSensorCacheState.Current,
                selectedGpuAtSelection));
        }

        foreach (IHardware subHardware in hardware.SubHardware)
        {
            // Prefers the child's own identifier and falls back to the path inherited from the
            // parent through FirstNonEmpty.
            string subHardwareIdentifier = TemperatureSensorSelectionText.FirstNonEmpty(
                subHardware.Identifier.ToString(),
                subHardwarePath);
            CollectTemperatureSensorInventorySelections(
                subHardware,
                metricKind,
                selectedGpuAtSelection,
                selections,
                capturedAtUtc,
                contextName,
                subHardwareIdentifier);
        }
    }

    /// <summary>
    /// A null identity is replaced by the empty identity. The physical domain is classified from
    /// the sensor name and context, and the confidence follows from it: None for an ineligible
    /// domain, Medium for the motherboard CPU fallback, High otherwise.
    /// </summary>
    internal static HardwareTemperatureSensorSelection CreateTemperatureSensorInventorySelection(
        HardwareTemperatureMetricKind metricKind,
        HardwareTemperatureSensorIdentity identity,
        string? contextName,
        bool hasCurrentValue,
        float? currentValueC,
        DateTime? timestampUtc,
        HardwareTemperatureSensorCacheState cacheState,
        SelectedGpuIdentity selectedGpuAtSelection)
    {
        HardwareTemperatureSensorIdentity safeIdentity = identity ?? HardwareTemperatureSensorIdentity.Empty;
        HardwareTemperaturePhysicalDomain domain = HardwareTemperatureCandidateClassifier.ClassifyManualLhmTemperatureDomain(
            metricKind,
            safeIdentity.SensorName,
            contextName);
        TemperatureConfidence confidence = ResolveTemperatureInventoryConfidence(metricKind, domain);

        return HardwareTemperatureSensorSelection.CreateManual(
            metricKind,
            safeIdentity,
            domain,
            confidence,
            hasCurrentValue,
            currentValueC,
            timestampUtc,
            cacheState,
            selectedGpuAtSelection,
            true);
    }

    /// <summary>
    /// Resolves the normalized manual key against this read's CPU selections. A blank key yields a
    /// missing selection at once. After MarkDuplicateStableKeys, the first CPU-metric entry whose
    /// stable key matches case-insensitively is used; with no match a missing selection stands in.
    /// The value is accepted only if every gate below passes.
    /// </summary>
    internal static CpuManualTemperatureResolution ResolveCpuManualTemperatureSelection(
        string? manualSensorKey,
        IReadOnlyList<HardwareTemperatureSensorSelection> currentSelections)
    {
        string normalizedManualKey = TemperatureSensorSelectionText.Normalize(manualSensorKey);
        if (string.IsNullOrWhiteSpace(normalizedManualKey))
        {
            return CreateUnavailableCpuManualTemperatureResolution(
                HardwareTemperatureSensorSelection.CreateMissingManualSelection(
                    HardwareTemperatureMetricKind.CpuTemperature,
                    normalizedManualKey));
        }

        IReadOnlyList<HardwareTemperatureSensorSelection> markedCurrentSelections =
            HardwareTemperatureSensorSelection.MarkDuplicateStableKeys(currentSelections ?? Array.Empty<HardwareTemperatureSensorSelection>());
        HardwareTemperatureSensorSelection? matchedSelection = null;
        for (int index = 0; index < markedCurrentSelections.Count; index++)
        {
            HardwareTemperatureSensorSelection candidate = markedCurrentSelections[index];
            if (candidate.MetricKind != HardwareTemperatureMetricKind.CpuTemperature)
            {
                continue;
            }

            if (!string.Equals(
                candidate.StableSensorKey,
                normalizedManualKey,
                StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            matchedSelection = candidate;
            break;
        }

        HardwareTemperatureSensorSelection unavailableOrUsableSelection = matchedSelection
            ?? HardwareTemperatureSensorSelection.CreateMissingManualSelection(
                HardwareTemperatureMetricKind.CpuTemperature,
                normalizedManualKey);
        // Rejects the entry unless it is publishable, comes from LibreHardwareMonitor, has an
        // eligible CPU domain and carries a value in (0, 130) °C. A rejected entry is carried into
        // the result so the metadata can map its ManualFailureReason.
        if (!unavailableOrUsableSelection.IsManualPublishable
            || unavailableOrUsableSelection.ProviderKind != HardwareTemperatureProviderKind.LibreHardwareMonitor
            || !HardwareTemperatureCandidateClassifier.IsManualLhmTemperatureDomainEligible(
                HardwareTemperatureMetricKind.CpuTemperature,
                unavailableOrUsableSelection.PhysicalDomain)
            || unavailableOrUsableSelection.CurrentValueC is not float direct
            || !IsPlausibleTemperature(direct))
        {
            return CreateUnavailableCpuManualTemperatureResolution(unavailableOrUsableSelection);
        }

        // Readings from the motherboard fallback domain are marked coarse, the same meaning the
        // automatic path gives its fallback.
        bool isCoarse = unavailableOrUsableSelection.PhysicalDomain == HardwareTemperaturePhysicalDomain.CpuMotherboardFallback;
        // A stored confidence of None is recomputed from the domain, so an accepted value ends up
        // Medium or High.
        TemperatureConfidence confidence = unavailableOrUsableSelection.Confidence == TemperatureConfidence.None
            ? ResolveTemperatureInventoryConfidence(
                HardwareTemperatureMetricKind.CpuTemperature,
                unavailableOrUsableSelection.PhysicalDomain)
            : unavailableOrUsableSelection.Confidence;
        TemperatureMetadata metadata = TemperatureMetadata.Accepted(
            HardwareTemperatureProviderKind.LibreHardwareMonitor,
            unavailableOrUsableSelection.PhysicalDomain,
            confidence,
            isCoarse,
            unavailableOrUsableSelection.TimestampUtc,
            0,
            0,
            ResolveManualTemperatureMetadataSensorName(unavailableOrUsableSelection));

        return new CpuManualTemperatureResolution(
            true,
            direct,
            confidence,
            isCoarse,
            metadata,
            unavailableOrUsableSelection);
    }

    /// <summary>
    /// An unavailable result carries no temperature and None confidence, and keeps the selection so
    /// diagnostics can show what the key matched.
    /// </summary>
    private static CpuManualTemperatureResolution CreateUnavailableCpuManualTemperatureResolution(
        HardwareTemperatureSensorSelection selection)
    {
        return new CpuManualTemperatureResolution(
            false,
            null,
            TemperatureConfidence.None,
            false,
            CreateUnavailableCpuManualTemperatureMetadata(selection),
            selection);
    }

    /// <summary>
    /// InvalidValue maps to InvalidSensorValue; the four cache-related failures map to Stale;
    /// DomainIneligible maps to NoSupportedSource with UnsupportedDomain; anything else maps to
    /// plain NoSupportedSource. Counts are always zero for manual results.
    /// </summary>
    private static TemperatureMetadata CreateUnavailableCpuManualTemperatureMetadata(
        HardwareTemperatureSensorSelection selection)
    {
        return selection.ManualFailureReason switch
        {
            HardwareTemperatureManualFailureReason.InvalidValue => TemperatureMetadata.Unavailable(
                TemperatureUnavailableReason.InvalidSensorValue,
                HardwareTemperatureRejectReason.InvalidValue,
                0,
                0),
            HardwareTemperatureManualFailureReason.CachedValue
                or HardwareTemperatureManualFailureReason.StaleValue
                or HardwareTemperatureManualFailureReason.UnknownCacheState
                or HardwareTemperatureManualFailureReason.MissingCacheState => TemperatureMetadata.Unavailable(
                TemperatureUnavailableReason.Stale,
                HardwareTemperatureRejectReason.None,
                0,
                0),
            HardwareTemperatureManualFailureReason.DomainIneligible => TemperatureMetadata.Unavailable(
                TemperatureUnavailableReason.NoSupportedSource,
                HardwareTemperatureRejectReason.UnsupportedDomain,
                0,
                0),
            _ => TemperatureMetadata.Unavailable(
                TemperatureUnavailableReason.NoSupportedSource,
                HardwareTemperatureRejectReason.None,
                0,
                0)
        };
    }

    /// <summary>
    /// Checks run in this order: an unknown requested GPU comes first, so even a blank key reports
    /// GpuSelectionMissing. Then a blank key gives a missing selection, and a key tied to a
    /// different GPU gives GpuSelectionMismatch. Only after that is the key matched and checked
    /// with the same gates as the CPU path.
    /// </summary>
    internal static GpuManualTemperatureResolution ResolveGpuManualTemperatureSelection(
        string? manualSensorKey,
        IReadOnlyList<HardwareTemperatureSensorSelection> currentSelections,
        SelectedGpuIdentity selectedGpuAtSelection)
    {
        string normalizedManualKey = TemperatureSensorSelectionText.Normalize(manualSensorKey);
        if (!selectedGpuAtSelection.IsKnown)
        {
            HardwareTemperatureSensorSelection missingGpuSelection = CreateUnavailableGpuManualSelection(
                normalizedManualKey,
                HardwareTemperatureManualFailureReason.GpuSelectionMissing);
            return CreateUnavailableGpuManualTemperatureResolution(missingGpuSelection);
        }

        if (string.IsNullOrWhiteSpace(normalizedManualKey))
        {
            return CreateUnavailableGpuManualTemperatureResolution(
                HardwareTemperatureSensorSelection.CreateMissingManualSelection(
                    HardwareTemperatureMetricKind.GpuTemperature,
                    normalizedManualKey));
        }

        if (HardwareTemperatureSensorSelection.HasDifferentSelectedGpuKey(normalizedManualKey, selectedGpuAtSelection))
        {
            HardwareTemperatureSensorSelection mismatchSelection = CreateUnavailableGpuManualSelection(
                normalizedManualKey,
                HardwareTemperatureManualFailureReason.GpuSelectionMismatch);
            return CreateUnavailableGpuManualTemperatureResolution(mismatchSelection);
        }

        IReadOnlyList<HardwareTemperatureSensorSelection> markedCurrentSelections =
            HardwareTemperatureSensorSelection.MarkDuplicateStableKeys(currentSelections ?? Array.Empty<HardwareTemperatureSensorSelection>());
        HardwareTemperatureSensorSelection? matchedSelection = null;
        for (int index = 0; index < markedCurrentSelections.Count; index++)
        {
            HardwareTemperatureSensorSelection candidate = markedCurrentSelections[index];
            if (candidate.MetricKind != HardwareTemperatureMetricKind.GpuTemperature)
            {
                continue;
            }

            if (!string.Equals(
                candidate.StableSensorKey,
                normalizedManualKey,
                StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            matchedSelection = candidate;
            break;
        }

        HardwareTemperatureSensorSelection unavailableOrUsableSelection = matchedSelection
            ?? HardwareTemperatureSensorSelection.CreateMissingManualSelection(
                HardwareTemperatureMetricKind.GpuTemperature,
                normalizedManualKey);
        if (!unavailableOrUsableSelection.IsManualPublishable
            || unavailableOrUsableSelection.ProviderKind != HardwareTemperatureProviderKind.LibreHardwareMonitor
            || !HardwareTemperatureCandidateClassifier.IsManualLhmTemperatureDomainEligible(
                HardwareTemperatureMetricKind.GpuTemperature,
                unavailableOrUsableSelection.PhysicalDomain)
            || unavailableOrUsableSelection.CurrentValueC is not float direct
            || !IsPlausibleTemperature(direct))
        {
            return CreateUnavailableGpuManualTemperatureResolution(unavailableOrUsableSelection);
        }

        TemperatureConfidence confidence = unavailableOrUsableSelection.Confidence == TemperatureConfidence.None
            ? ResolveTemperatureInventoryConfidence(
                HardwareTemperatureMetricKind.GpuTemperature,
                unavailableOrUsableSelection.PhysicalDomain)
            : unavailableOrUsableSelection.Confidence;
        // GPU manual readings are never marked coarse, unlike CPU readings from the motherboard
        // domain.
        TemperatureMetadata metadata = TemperatureMetadata.Accepted(
            HardwareTemperatureProviderKind.LibreHardwareMonitor,
            unavailableOrUsableSelection.PhysicalDomain,
            confidence,
            false,
            unavailableOrUsableSelection.TimestampUtc,
            0,
            0,
            ResolveManualTemperatureMetadataSensorName(unavailableOrUsableSelection));

        return new GpuManualTemperatureResolution(
            true,
            direct,
            confidence,
            metadata,
            GpuTemperatureUnavailableReason.None,
            unavailableOrUsableSelection);
    }

    /// <summary>
    /// The reason reported alongside the metadata comes from the selection's failure reason, so
    /// both agree.
    /// </summary>
    private static GpuManualTemperatureResolution CreateUnavailableGpuManualTemperatureResolution(
        HardwareTemperatureSensorSelection selection)
    {
        return new GpuManualTemperatureResolution(
            false,
            null,
            TemperatureConfidence.None,
            CreateUnavailableGpuManualTemperatureMetadata(selection),
            ResolveGpuManualTemperatureUnavailableReason(selection),
            selection);
    }

    /// <summary>
    /// The sensor name is preferred, with the display label as fallback for the metadata.
    /// </summary>
    private static string ResolveManualTemperatureMetadataSensorName(HardwareTemperatureSensorSelection selection)
    {
        return TemperatureSensorSelectionText.FirstNonEmpty(
            selection.SensorName,
            selection.DisplayLabel);
    }

    /// <summary>
    /// A synthetic selection with an empty identity, missing value and missing cache state, used
    /// when the GPU context rules out matching any sensor.
    /// </summary>
    private static HardwareTemperatureSensorSelection CreateUnavailableGpuManualSelection(
        string stableSensorKey,
        HardwareTemperatureManualFailureReason failureReason)
    {
        return new HardwareTemperatureSensorSelection(
            HardwareTemperatureMetricKind.GpuTemperature,
            HardwareTemperatureSensorSelectionMode.Manual,
            stableSensorKey,
            HardwareTemperatureSensorIdentity.Empty,
            HardwareTemperaturePhysicalDomain.Unknown,
            TemperatureConfidence.None,
            HardwareTemperatureSensorValueState.SensorMissing,
            null,
            null,
            HardwareTemperatureSensorCacheState.Missing,
            HardwareTemperatureSensorSelectionState.ManualUnavailable,
            failureReason,
            "Missing selected temperature sensor");
    }

    /// <summary>
    /// The CPU mapping plus the two GPU-only cases: a missing GPU selection becomes NoSelectedGpu
    /// and a mismatched one becomes SelectedGpuChanged.
    /// </summary>
    private static TemperatureMetadata CreateUnavailableGpuManualTemperatureMetadata(
        HardwareTemperatureSensorSelection selection)
    {
        return selection.ManualFailureReason switch
        {
            HardwareTemperatureManualFailureReason.InvalidValue => TemperatureMetadata.Unavailable(
                TemperatureUnavailableReason.InvalidSensorValue,
                HardwareTemperatureRejectReason.InvalidValue,
                0,
                0),
            HardwareTemperatureManualFailureReason.CachedValue
                or HardwareTemperatureManualFailureReason.StaleValue
                or HardwareTemperatureManualFailureReason.UnknownCacheState
                or HardwareTemperatureManualFailureReason.MissingCacheState => TemperatureMetadata.Unavailable(
                TemperatureUnavailableReason.Stale,
                HardwareTemperatureRejectReason.None,
                0,
                0),
            HardwareTemperatureManualFailureReason.DomainIneligible => TemperatureMetadata.Unavailable(
                TemperatureUnavailableReason.NoSupportedSource,
                HardwareTemperatureRejectReason.UnsupportedDomain,
                0,
                0),
            HardwareTemperatureManualFailureReason.GpuSelectionMissing => TemperatureMetadata.Unavailable(
                TemperatureUnavailableReason.NoSelectedGpu,
                HardwareTemperatureRejectReason.None,
                0,
                0),
            HardwareTemperatureManualFailureReason.GpuSelectionMismatch => TemperatureMetadata.Unavailable(
                TemperatureUnavailableReason.SelectedGpuChanged,
                HardwareTemperatureRejectReason.None,
                0,
                0),
            _ => TemperatureMetadata.Unavailable(
                TemperatureUnavailableReason.NoSupportedSource,
                HardwareTemperatureRejectReason.None,
                0,
                0)
        };
    }

    /// <summary>
    /// Only the two GPU-selection failures have their own reasons; every other failure is reported
    /// as NoSupportedSource.
    /// </summary>
    private static GpuTemperatureUnavailableReason ResolveGpuManualTemperatureUnavailableReason(
        HardwareTemperatureSensorSelection selection)
    {
        return selection.ManualFailureReason switch
        {
            HardwareTemperatureManualFailureReason.GpuSelectionMissing => GpuTemperatureUnavailableReason.NoSelectedGpu,
            HardwareTemperatureManualFailureReason.GpuSelectionMismatch => GpuTemperatureUnavailableReason.SelectedGpuChanged,
            _ => GpuTemperatureUnavailableReason.NoSupportedSource
        };
    }

    /// <summary>
    /// Stores each available reading with a miss count of 0 and returns it unchanged. An
    /// unavailable reading may be answered once with the stored value; otherwise the state is
    /// cleared. Timeline: accepted 55 °C at t=0, a missed read at t=1 s returns 55 and sets misses
    /// to 1, and a second miss at t=1.5 s fails because misses is no longer 0, so the state is
    /// reset and the read is unavailable.
    /// </summary>
    internal CpuManualTemperatureResolution ApplyCpuManualTemperatureFreshnessGuard(
        string? manualSensorKey,
        CpuManualTemperatureResolution resolution,
        DateTime nowUtc)
    {
        string normalizedManualKey = TemperatureSensorSelectionText.Normalize(manualSensorKey);

        if (resolution.IsAvailable && resolution.TemperatureC is float directTemperature)
        {
            _cpuManualTemperatureFreshnessState = new ManualTemperatureFreshnessState(
                normalizedManualKey,
                SelectedGpuContextKey: string.Empty,
                directTemperature,
                resolution.Confidence,
                resolution.IsCoarse,
                resolution.Metadata,
                resolution.Selection,
                nowUtc,
                MissedCurrentValueReads: 0);
            return resolution;
        }

        if (CanRetainManualTemperatureFreshness(
            _cpuManualTemperatureFreshnessState,
            normalizedManualKey,
            selectedGpuContextKey: string.Empty,
            resolution.Selection,
            nowUtc))
        {
            ManualTemperatureFreshnessState state = _cpuManualTemperatureFreshnessState;
            _cpuManualTemperatureFreshnessState = state with
            {
                MissedCurrentValueReads = state.MissedCurrentValueReads + 1
            };

            return new CpuManualTemperatureResolution(
                true,
                state.TemperatureC,
                state.Confidence,
                state.IsCoarse,
                state.Metadata,
                state.Selection);
        }

        ResetCpuManualTemperatureFreshnessState();
        return resolution;
    }

    /// <summary>
    /// Same rules as the CPU guard, with the GPU context key added, so a stored value is reused
    /// only while the requested GPU stays the same.
    /// </summary>
    internal GpuManualTemperatureResolution ApplyGpuManualTemperatureFreshnessGuard(
        string? manualSensorKey,
        SelectedGpuIdentity selectedGpu,
        GpuManualTemperatureResolution resolution,
        DateTime nowUtc)
    {
        string normalizedManualKey = TemperatureSensorSelectionText.Normalize(manualSensorKey);
        string selectedGpuContextKey = ResolveManualTemperatureSelectedGpuContextKey(selectedGpu);

        if (resolution.IsAvailable && resolution.TemperatureC is float directTemperature)
        {
            _gpuManualTemperatureFreshnessState = new ManualTemperatureFreshnessState(
                normalizedManualKey,
                selectedGpuContextKey,
                directTemperature,
                resolution.Confidence,
                false,
                resolution.Metadata,
                resolution.Selection,
                nowUtc,
                MissedCurrentValueReads: 0);
            return resolution;
        }

        if (CanRetainManualTemperatureFreshness(
            _gpuManualTemperatureFreshnessState,
            normalizedManualKey,
            selectedGpuContextKey,
            resolution.Selection,
            nowUtc))
        {
            ManualTemperatureFreshnessState state = _gpuManualTemperatureFreshnessState;
            _gpuManualTemperatureFreshnessState = state with
            {
                MissedCurrentValueReads = state.MissedCurrentValueReads + 1
            };

            return new GpuManualTemperatureResolution(
                true,
                state.TemperatureC,
                state.Confidence,
                state.Metadata,
                GpuTemperatureUnavailableReason.None,
                state.Selection);
        }

        ResetGpuManualTemperatureFreshnessState();
        return resolution;
    }

    /// <summary>
    /// Retains only when a value was accepted, no miss has been bridged yet, the miss is a present
    /// sensor with a missing or invalid value, and the stored key, GPU context and selection key
    /// all match. Within those conditions, up to 2 s after acceptance qualifies inclusively: 1.5 s
    /// or 2.0 s is retained, 2.5 s is not. A clock that moved backwards also retains.
    /// </summary>
    private static bool CanRetainManualTemperatureFreshness(
        ManualTemperatureFreshnessState state,
        string manualSensorKey,
        string selectedGpuContextKey,
        HardwareTemperatureSensorSelection selection,
        DateTime nowUtc)
    {
        if (!state.HasAcceptedValue
            || state.MissedCurrentValueReads != 0
            || !IsMissedCurrentValueRead(selection)
            || !string.Equals(state.ManualSensorKey, manualSensorKey, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(state.SelectedGpuContextKey, selectedGpuContextKey, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(selection.StableSensorKey, manualSensorKey, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return nowUtc <= state.LastAcceptedUtc
            || nowUtc - state.LastAcceptedUtc <= ManualTemperatureFreshnessRetentionLimit;
    }

    /// <summary>
    /// A vanished sensor, a stale or unknown cache state, or any other failure is not treated as a
    /// transient miss, so none of these can reuse a stored value.
    /// </summary>
    private static bool IsMissedCurrentValueRead(HardwareTemperatureSensorSelection selection)
    {
        return selection.SelectionMode == HardwareTemperatureSensorSelectionMode.Manual
            && selection.HasStableSensorKey
            && selection.CacheState == HardwareTemperatureSensorCacheState.Current
            && selection.ManualFailureReason is HardwareTemperatureManualFailureReason.MissingValue or HardwareTemperatureManualFailureReason.InvalidValue
            && selection.ValueState is HardwareTemperatureSensorValueState.MissingValue or HardwareTemperatureSensorValueState.InvalidValue;
    }

    /// <summary>
    /// Precedence is persisted adapter id, then adapter key, then legacy stable id, then empty. The
    /// prefixes keep ids of different kinds from comparing equal.
    /// </summary>
    private static string ResolveManualTemperatureSelectedGpuContextKey(SelectedGpuIdentity selectedGpu)
    {
        if (selectedGpu.PersistedAdapterId.IsKnown)
        {
            return "adapter-id:" + selectedGpu.AdapterId;
        }

        if (selectedGpu.AdapterKey.IsKnown)
        {
            return "adapter-key:" + selectedGpu.AdapterKey.ToString();
        }

        return string.IsNullOrWhiteSpace(selectedGpu.LegacyStableId)
            ? string.Empty
            : "legacy:" + selectedGpu.LegacyStableId;
    }

    /// <summary>
    /// CPU state resets when the CPU mode or key changes. GPU state also resets when the
    /// preferred-GPU policy, adapter id or legacy stable id changes, because these can change which
    /// GPU resolves. Keys are compared case-insensitively.
    /// </summary>
    private void ResetManualTemperatureFreshnessStateForPreferenceChange(
        HardwareSensorPreferences previous,
        HardwareSensorPreferences current)
    {
        if (previous.CpuTemperatureSensorSelectionMode != current.CpuTemperatureSensorSelectionMode
            || !string.Equals(
                previous.CpuTemperatureManualSensorKey,
                current.CpuTemperatureManualSensorKey,
                StringComparison.OrdinalIgnoreCase))
        {
            ResetCpuManualTemperatureFreshnessState();
        }

        if (previous.GpuTemperatureSensorSelectionMode != current.GpuTemperatureSensorSelectionMode
            || previous.PreferredGpuPolicy != current.PreferredGpuPolicy
            || !string.Equals(
                previous.PreferredGpuAdapterId,
                current.PreferredGpuAdapterId,
                StringComparison.OrdinalIgnoreCase)
            || !string.Equals(
                previous.LegacyPreferredGpuStableId,
                current.LegacyPreferredGpuStableId,
                StringComparison.OrdinalIgnoreCase)
            || !string.Equals(
                previous.GpuTemperatureManualSensorKey,
                current.GpuTemperatureManualSensorKey,
                StringComparison.OrdinalIgnoreCase))
        {
            ResetGpuManualTemperatureFreshnessState();
        }
    }

    private void ResetCpuManualTemperatureFreshnessState()
    {
        _cpuManualTemperatureFreshnessState = default;
    }

    private void ResetGpuManualTemperatureFreshnessState()
    {
        _gpuManualTemperatureFreshnessState = default;
    }

    /// <summary>
    /// One stored manual reading and how many reads in a row have reused it; the guards allow at
    /// most one.
    /// </summary>
    private readonly record struct ManualTemperatureFreshnessState(
        string ManualSensorKey,
        string SelectedGpuContextKey,
        float TemperatureC,
        TemperatureConfidence Confidence,
        bool IsCoarse,
        TemperatureMetadata Metadata,
        HardwareTemperatureSensorSelection Selection,
        DateTime LastAcceptedUtc,
        int MissedCurrentValueReads)
    {
        /// <summary>
        /// The default struct has a null Selection and an empty key, so a reset state never
        /// qualifies for reuse.
        /// </summary>
        public bool HasAcceptedValue => Selection is not null
            && !string.IsNullOrWhiteSpace(ManualSensorKey);
    }

    internal readonly record struct CpuManualTemperatureResolution(
        bool IsAvailable,
        float? TemperatureC,
        TemperatureConfidence Confidence,
        bool IsCoarse,
        TemperatureMetadata Metadata,
        HardwareTemperatureSensorSelection Selection);

    internal readonly record struct GpuManualTemperatureResolution(
        bool IsAvailable,
        float? TemperatureC,
        TemperatureConfidence Confidence,
        TemperatureMetadata Metadata,
        GpuTemperatureUnavailableReason UnavailableReason,
        HardwareTemperatureSensorSelection Selection);

    /// <summary>
    /// Confidence for an inventory entry or a manual reading is derived only from the domain and
    /// its eligibility for the metric.
    /// </summary>
    private static TemperatureConfidence ResolveTemperatureInventoryConfidence(
        HardwareTemperatureMetricKind metricKind,
        HardwareTemperaturePhysicalDomain domain)
    {
        if (!HardwareTemperatureCandidateClassifier.IsManualLhmTemperatureDomainEligible(metricKind, domain))
        {
            return TemperatureConfidence.None;
        }

        return domain == HardwareTemperaturePhysicalDomain.CpuMotherboardFallback
            ? TemperatureConfidence.Medium
            : TemperatureConfidence.High;
    }

    /// <summary>
    /// Only CPU and GPU temperatures have an inventory; other metric kinds produce empty snapshots.
    /// </summary>
    private static bool IsSupportedTemperatureInventoryMetric(HardwareTemperatureMetricKind metricKind)
    {
        return metricKind == HardwareTemperatureMetricKind.CpuTemperature
            || metricKind == HardwareTemperatureMetricKind.GpuTemperature;
    }

    /// <summary>
    /// The vendor is detected from the CPU name and all valued temperature sensors in the subtree
    /// are passed to the classifier, which alone decides whether one is used.
    /// </summary>
    private static bool TryReadDirectCpuTemperature(IHardware hardware, out HardwareTemperatureCandidate selectedCandidate)
    {
        List<CpuTemperatureCandidate> candidates = new(8);
        CollectSensorCandidates(hardware, SensorType.Temperature, candidates);
        HardwareTemperatureSelectionResult result = HardwareTemperatureCandidateClassifier.CreateLhmCpuSelectionResult(
            CpuTemperaturePreferenceResolver.DetectVendor(hardware.Name),
            candidates);
        if (result.SelectedCandidate.HasValue)
        {
            selectedCandidate = result.SelectedCandidate.Value;
            return true;
        }

        selectedCandidate = default;
        return false;
    }

    /// <summary>
    /// Candidates from every queued motherboard node go into one list for a single classifier pass
    /// with unknown vendor and the fallback flag.
    /// </summary>
    private static bool TryReadMotherboardCpuTemperatureFallback(
        IReadOnlyList<IHardware> hardware,
        out HardwareTemperatureCandidate selectedCandidate)
    {
        List<CpuTemperatureCandidate> candidates = new(8);

        for (int index = 0; index < hardware.Count; index++)
        {
            CollectMotherboardCpuTemperatureFallbackCandidates(hardware[index], candidates);
        }

        HardwareTemperatureSelectionResult result = HardwareTemperatureCandidateClassifier.CreateLhmCpuSelectionResult(
            CpuVendor.Unknown,
            candidates,
            isMotherboardFallback: true);
        if (result.SelectedCandidate.HasValue)
        {
            selectedCandidate = result.SelectedCandidate.Value;
            return true;
        }

        selectedCandidate = default;
        return false;
    }

    /// <summary>
    /// Higher confidence wins; at equal confidence the higher temperature wins, with a missing
    /// temperature counted as 0; a full tie keeps the current one. For example High 60 against High
    /// 72 gives 72, but High 60 against Medium 90 keeps 60.
    /// </summary>
    private static HardwareTemperatureCandidate? SelectBetterCpuTemperatureCandidate(
        HardwareTemperatureCandidate? current,
        HardwareTemperatureCandidate candidate)
    {
        if (!current.HasValue)
        {
            return candidate;
        }

        HardwareTemperatureCandidate currentValue = current.Value;
        if (candidate.Confidence > currentValue.Confidence)
        {
            return candidate;
        }

        if (candidate.Confidence < currentValue.Confidence)
        {
            return currentValue;
        }

        return (candidate.TemperatureC ?? 0f) > (currentValue.TemperatureC ?? 0f)
            ? candidate
            : currentValue;
    }

    private static void CollectMotherboardCpuTemperatureFallbackCandidates(
        IHardware hardware,
        List<CpuTemperatureCandidate> candidates)
    {
        foreach (ISensor sensor in hardware.Sensors)
        {
            if (IsValidSensor(sensor, SensorType.Temperature))
            {
                candidates.Add(new CpuTemperatureCandidate(sensor.Name ?? string.Empty, sensor.Value!.Value));
            }
        }

        foreach (IHardware subHardware in hardware.SubHardware)
        {
            CollectMotherboardCpuTemperatureFallbackCandidates(subHardware, candidates);
        }
    }

    /// <summary>
    /// Only the type and the presence of a value are checked, so NaN or out-of-range readings still
    /// become candidates.
    /// </summary>
    private static bool IsValidSensor(ISensor sensor, SensorType sensorType)
    {
        return sensor.SensorType == sensorType && sensor.Value.HasValue;
    }

    /// <summary>
    /// A blank source or search text never matches, so sensors with blank names cannot match any
    /// preferred GPU usage name.
    /// </summary>
    private static bool ContainsIgnoreCase(string? source, string value)
    {
        if (string.IsNullOrWhiteSpace(source) || string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        return source.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Metadata is None when there were no valued temperature sensors at all. It is Unavailable
    /// with NoSupportedSource and the classifier's counts when sensors existed but none was chosen.
    /// </summary>
    private static bool TryReadDirectGpuTemperature(
        IHardware hardware,
        out HardwareTemperatureCandidate selectedCandidate,
        out TemperatureMetadata metadata)
    {
        List<GpuTemperatureCandidate> candidates = new(8);
        CollectGpuTemperatureCandidates(hardware, candidates);
        HardwareTemperatureSelectionResult result = HardwareTemperatureCandidateClassifier.CreateLhmGpuSelectionResult(candidates);

        if (result.SelectedCandidate.HasValue)
        {
            selectedCandidate = result.SelectedCandidate.Value;
            metadata = TemperatureMetadata.FromCandidate(
                result.SelectedCandidate.Value,
                result.Candidates.Count,
                result.RejectedCandidates.Count);
            return true;
        }

        selectedCandidate = default;
        metadata = candidates.Count > 0
            ? TemperatureMetadata.Unavailable(
                TemperatureUnavailableReason.NoSupportedSource,
                HardwareTemperatureRejectReason.None,
                result.Candidates.Count,
                result.RejectedCandidates.Count)
            : TemperatureMetadata.None;
        return false;
    }

    /// <summary>
    /// Collects every valued Load sensor of the GPU subtree, then applies the preferred-name
    /// selection.
    /// </summary>
    private static bool TryReadDirectGpuUsage(IHardware hardware, out GpuUsageCandidate selectedCandidate)
    {
        List<GpuUsageCandidate> candidates = new(8);
        CollectGpuUsageCandidates(hardware, candidates);

        return TrySelectDirectGpuUsage(candidates, out selectedCandidate);
    }

    private static void CollectGpuTemperatureCandidates(IHardware hardware, List<GpuTemperatureCandidate> candidates)
    {
        CollectGpuTemperatureCandidates(hardware, candidates, string.Empty);
    }

    private static void CollectGpuTemperatureCandidates(IHardware hardware, List<GpuTemperatureCandidate> candidates, string contextName)
    {
        foreach (ISensor sensor in hardware.Sensors)
        {
            if (IsValidSensor(sensor, SensorType.Temperature))
            {
                candidates.Add(new GpuTemperatureCandidate(sensor.Name ?? string.Empty, sensor.Value!.Value, contextName));
            }
        }

        foreach (IHardware subHardware in hardware.SubHardware)
        {
            CollectGpuTemperatureCandidates(
                subHardware,
                candidates,
                GetChildSensorContextName(contextName, subHardware.Name));
        }
    }

    private static void CollectGpuUsageCandidates(IHardware hardware, List<GpuUsageCandidate> candidates)
    {
        CollectGpuUsageCandidates(hardware, candidates, string.Empty);
    }

    private static void CollectGpuUsageCandidates(IHardware hardware, List<GpuUsageCandidate> candidates, string contextName)
    {
        foreach (ISensor sensor in hardware.Sensors)
        {
            if (IsValidSensor(sensor, SensorType.Load))
            {
                candidates.Add(new GpuUsageCandidate(sensor.Name ?? string.Empty, sensor.Value!.Value, contextName));
            }
        }

        foreach (IHardware subHardware in hardware.SubHardware)
        {
            CollectGpuUsageCandidates(
                subHardware,
                candidates,
                GetChildSensorContextName(contextName, subHardware.Name));
        }
    }

    /// <summary>
    /// ContextName holds the sub-hardware path joined with spaces and is empty for sensors on the
    /// top-level node.
    /// </summary>
    internal readonly record struct GpuTemperatureCandidate(string Name, float TemperatureC, string ContextName = "");

    internal readonly record struct GpuUsageCandidate(string Name, float UsagePercent, string ContextName = "");

    /// <summary>
    /// An empty list returns false without calling the classifier. The classifier's choice is
    /// turned back into a GPU candidate, with a missing temperature becoming 0.
    /// </summary>
    internal static bool TrySelectDirectGpuTemperature(
        SelectedGpuIdentity selectedGpu,
        IReadOnlyList<GpuTemperatureCandidate> candidates,
        out GpuTemperatureCandidate selectedCandidate)
    {
        selectedCandidate = default;
        if (candidates.Count == 0)
        {
            return false;
        }

        HardwareTemperatureSelectionResult result = HardwareTemperatureCandidateClassifier.CreateLhmGpuSelectionResult(candidates);
        if (result.SelectedCandidate is HardwareTemperatureCandidate candidate)
        {
            selectedCandidate = new GpuTemperatureCandidate(
                candidate.Name,
                candidate.TemperatureC ?? 0f,
                candidate.ContextName);
            return true;
        }

        return false;
    }

    /// <summary>
    /// The outer loop runs over preferred names and the inner loop over candidates, so name
    /// priority beats list order. With ["D3D 3D" 30 %, "GPU Core" 50 %], "GPU Core" is found on the
    /// first preferred name and wins. Implausible and excluded candidates are skipped, and the
    /// chosen value is clamped to 0..100. If no name matches, the single-candidate fallback
    /// decides.
    /// </summary>
    internal static bool TrySelectDirectGpuUsage(
        IReadOnlyList<GpuUsageCandidate> candidates,
        out GpuUsageCandidate selectedCandidate)
    {
        selectedCandidate = default;
        if (candidates.Count == 0)
        {
            return false;
        }

        for (int preferredIndex = 0; preferredIndex < GpuUsagePreferredNames.Length; preferredIndex++)
        {
            string preferredName = GpuUsagePreferredNames[preferredIndex];
            for (int candidateIndex = 0; candidateIndex < candidates.Count; candidateIndex++)
            {
                GpuUsageCandidate candidate = candidates[candidateIndex];
                string candidateName = GetSensorSelectionName(candidate.Name, candidate.ContextName);
                if (!IsPlausibleGpuUsage(candidate.UsagePercent)
                    || IsExcludedGpuUsageSensorName(candidateName)
                    || !ContainsIgnoreCase(candidateName, preferredName))
                {
                    continue;
                }

                selectedCandidate = candidate with
                {
                    UsagePercent = Math.Clamp(candidate.UsagePercent, 0f, 100f)
                };

                return true;
            }
        }

        return TrySelectSingleUnknownGpuUsageCandidate(candidates, out selectedCandidate);
    }

    /// <summary>
    /// A known request is scored against each inventory identity. A candidate needs structural
    /// compatibility and a positive name score. The sorted best is returned when it is the only
    /// match; with several matches it must share a strong identity with the request and strictly
    /// beat the runner-up on both total and name score, otherwise the result is ambiguous and
    /// false.
    /// </summary>
    internal static bool TryResolveSelectedLhmGpuIdentity(
        SelectedGpuIdentity selectedGpu,
        IReadOnlyList<SelectedGpuIdentity> lhmGpuIdentities,
        out SelectedGpuIdentity resolvedIdentity)
    {
        resolvedIdentity = SelectedGpuIdentity.Empty;
        if (!selectedGpu.IsKnown || lhmGpuIdentities.Count == 0)
        {
            return false;
        }

        List<LhmGpuIdentityMatch> matches = new(lhmGpuIdentities.Count);
        for (int index = 0; index < lhmGpuIdentities.Count; index++)
        {
            SelectedGpuIdentity candidate = lhmGpuIdentities[index];
            if (!IsCompatibleWithSelectedGpuIdentity(selectedGpu, candidate, out int structuralScore))
            {
                continue;
            }

            int nameScore = GetGpuIdentityNameScore(selectedGpu.DisplayName, candidate.DisplayName);
            if (nameScore <= 0)
            {
                continue;
            }

            matches.Add(new LhmGpuIdentityMatch(candidate, structuralScore + nameScore, nameScore));
        }

        if (matches.Count == 0)
        {
            return false;
        }

        // Sorted by total score descending, then name score descending, then display name
        // ascending, so ties have a fixed order.
        matches.Sort(static (left, right) =>
        {
            int scoreComparison = right.TotalScore.CompareTo(left.TotalScore);
            if (scoreComparison != 0)
            {
                return scoreComparison;
            }

            int nameComparison = right.NameScore.CompareTo(left.NameScore);
            return nameComparison != 0 ? nameComparison : string.Compare(
                left.Identity.DisplayName,
                right.Identity.DisplayName,
                StringComparison.OrdinalIgnoreCase);
        });

        if (matches.Count > 1)
        {
            LhmGpuIdentityMatch bestMatch = matches[0];
            LhmGpuIdentityMatch secondMatch = matches[1];
            if (!HasStrongSharedGpuIdentity(selectedGpu, bestMatch.Identity))
            {
                return false;
            }

            // Equal totals or equal name scores between the top two count as ambiguous, for
            // example 110/40 against 110/25, or 95/25 against 80/25.
            if (bestMatch.TotalScore <= secondMatch.TotalScore
                || bestMatch.NameScore <= secondMatch.NameScore)
            {
                return false;
            }
        }

        resolvedIdentity = matches[0].Identity;
        return true;
    }

    /// <summary>
    /// Compares the strongest identity both sides know: the adapter id if both have one, else the
    /// adapter key if both have one, else non-blank legacy stable ids compared case-insensitively.
    /// </summary>
    private static bool HasStrongSharedGpuIdentity(
        SelectedGpuIdentity selectedGpu,
        SelectedGpuIdentity candidate)
    {
        if (selectedGpu.PersistedAdapterId.IsKnown && candidate.PersistedAdapterId.IsKnown)
        {
            return string.Equals(
                selectedGpu.AdapterId,
                candidate.AdapterId,
                StringComparison.OrdinalIgnoreCase);
        }

        if (selectedGpu.AdapterKey.IsKnown && candidate.AdapterKey.IsKnown)
        {
            return selectedGpu.AdapterKey == candidate.AdapterKey;
        }

        return !string.IsNullOrWhiteSpace(selectedGpu.LegacyStableId)
            && !string.IsNullOrWhiteSpace(candidate.LegacyStableId)
            && string.Equals(selectedGpu.LegacyStableId, candidate.LegacyStableId, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// An empty inventory fails at once. An unknown request is first replaced by the identity the
    /// preference resolver picks from the inventory, and that identity must still pass the scoring
    /// match. The matched identity is then looked up by equality to return its entry.
    /// </summary>
    private static bool TryResolveSelectedGpuEntry(
        IReadOnlyList<GpuInventoryEntry> gpuInventory,
        SelectedGpuIdentity selectedGpu,
        HardwareSensorPreferences preferences,
        out GpuInventoryEntry resolvedEntry)
    {
        resolvedEntry = default;
        if (gpuInventory.Count == 0)
        {
            return false;
        }

        if (!selectedGpu.IsKnown)
        {
            SelectedGpuIdentity preferredIdentity = GpuSelectionResolver.SelectPreferredGpuIdentity(
                BuildGpuSelectionCandidates(gpuInventory),
                preferences.Normalize());
            if (!preferredIdentity.IsKnown)
            {
                return false;
            }

            selectedGpu = preferredIdentity;
        }

        SelectedGpuIdentity[] lhmGpuIdentities = new SelectedGpuIdentity[gpuInventory.Count];
        for (int index = 0; index < gpuInventory.Count; index++)
        {
            lhmGpuIdentities[index] = gpuInventory[index].Identity;
        }

        if (!TryResolveSelectedLhmGpuIdentity(selectedGpu, lhmGpuIdentities, out SelectedGpuIdentity resolvedIdentity))
        {
            return false;
        }

        for (int index = 0; index < gpuInventory.Count; index++)
        {
            if (gpuInventory[index].Identity == resolvedIdentity)
            {
                resolvedEntry = gpuInventory[index];
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Pairs each inventory identity with its usage so the preference resolver can weigh GPUs by
    /// load.
    /// </summary>
    private static GpuSelectionCandidate[] BuildGpuSelectionCandidates(IReadOnlyList<GpuInventoryEntry> gpuInventory)
    {
        var candidates = new GpuSelectionCandidate[gpuInventory.Count];
        for (int index = 0; index < gpuInventory.Count; index++)
        {
            candidates[index] = new GpuSelectionCandidate(
                gpuInventory[index].Identity,
                gpuInventory[index].UsagePercent);
        }

        return candidates;
    }

    /// <summary>
    /// The throttle is checked before the null test, so a missing CPU node still uses up the
    /// 15-second window.
    /// </summary>
    private void LogCpuTemperatureMissing(IHardware? cpuHardware)
    {
        if (!ShouldLogMissingTemperature(ref _lastCpuTemperatureMissingLogUtc))
        {
            return;
        }

        if (cpuHardware is null)
        {
            return;
        }

        string summary = BuildTemperatureSensorSummary(cpuHardware, TemperatureDebugSensorLimit);
    }

    private void LogGpuTemperatureMissing(IHardware gpuHardware, string? gpuName)
    {
        if (!ShouldLogMissingTemperature(ref _lastGpuTemperatureMissingLogUtc))
        {
            return;
        }

        string summary = BuildTemperatureSensorSummary(gpuHardware, TemperatureDebugSensorLimit);
    }

    /// <summary>
    /// The first call always passes. After that a call passes only when at least 15 s have gone by,
    /// and a passing call stores the current time. Logged at 0 s: a call at 10 s is refused, and
    /// one at 15 s passes.
    /// </summary>
    private static bool ShouldLogMissingTemperature(ref DateTime lastLogUtc)
    {
        DateTime nowUtc = DateTime.UtcNow;
        if (lastLogUtc != DateTime.MinValue && nowUtc - lastLogUtc < MissingTemperatureLogInterval)
        {
            return false;
        }

        lastLogUtc = nowUtc;
        return true;
    }

    private static string BuildTemperatureSensorSummary(IHardware hardware, int maxSensors)
    {
        List<string> values = new(Math.Max(1, maxSensors));
        CollectTemperatureSensorsRecursive(hardware, values, maxSensors);

        if (values.Count == 0)
        {
            return "<none>";
        }

        return string.Join("; ", values);
    }

    /// <summary>
    /// The limit is checked after each addition and after each child, so at most maxSensors entries
    /// are collected when the limit is positive. Unnamed sensors show as "&lt;unnamed&gt;" and
    /// valueless ones as "null".
    /// </summary>
    private static void CollectTemperatureSensorsRecursive(IHardware hardware, List<string> values, int maxSensors)
    {
        foreach (ISensor sensor in hardware.Sensors)
        {
            if (sensor.SensorType != SensorType.Temperature)
            {
                continue;
            }

            string name = string.IsNullOrWhiteSpace(sensor.Name) ? "<unnamed>" : sensor.Name;
            string value = sensor.Value.HasValue ? sensor.Value.Value.ToString("F1", CultureInfo.InvariantCulture) : "null";
            values.Add($"{name}={value}");
            if (values.Count >= maxSensors)
            {
                return;
            }
        }

        foreach (IHardware subHardware in hardware.SubHardware)
        {
            CollectTemperatureSensorsRecursive(subHardware, values, maxSensors);
            if (values.Count >= maxSensors)
            {
                return;
            }
        }
    }

    /// <summary>
    /// The GPU temperature reason depends only on whether an identity is known: NoSelectedGpu when
    /// it is not, NoSupportedSource when it is.
    /// </summary>
    internal static GpuTemperatureUnavailableReason ResolveGpuTemperatureUnavailableReason(SelectedGpuIdentity selectedGpu)
    {
        if (!selectedGpu.IsKnown)
        {
            return GpuTemperatureUnavailableReason.NoSelectedGpu;
        }

        return GpuTemperatureUnavailableReason.NoSupportedSource;
    }

    /// <summary>
    /// If both hardware types are known they must be equal (+40); otherwise, if both vendors are
    /// given, they must match (+20). A discrete request rejects a candidate with a Windows adapter
    /// identity marked integrated and gains +20 for a discrete candidate, and integrated is handled
    /// the same way in reverse. A matching vendor adds +10. For example, same type, both discrete
    /// and same vendor give 40+20+10 = 70.
    /// </summary>
    private static bool IsCompatibleWithSelectedGpuIdentity(
        SelectedGpuIdentity selectedGpu,
        SelectedGpuIdentity candidate,
        out int score)
    {
        score = 0;

        if (selectedGpu.HardwareType != GpuHardwareType.Unknown
            && candidate.HardwareType != GpuHardwareType.Unknown)
        {
            if (selectedGpu.HardwareType != candidate.HardwareType)
            {
                return false;
            }

            score += 40;
        }
        else if (!string.IsNullOrWhiteSpace(selectedGpu.Vendor) && !string.IsNullOrWhiteSpace(candidate.Vendor))
        {
            if (!string.Equals(selectedGpu.Vendor, candidate.Vendor, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            score += 20;
        }

        if (selectedGpu.IsDiscrete)
        {
            if (candidate.HasWindowsAdapterIdentity && candidate.IsIntegrated)
            {
                return false;
            }

            if (candidate.IsDiscrete)
            {
                score += 20;
            }
        }

        if (selectedGpu.IsIntegrated)
        {
            if (candidate.HasWindowsAdapterIdentity && candidate.IsDiscrete)
            {
                return false;
            }

            if (candidate.IsIntegrated)
            {
                score += 20;
            }
        }

        if (!string.IsNullOrWhiteSpace(selectedGpu.Vendor)
            && string.Equals(selectedGpu.Vendor, candidate.Vendor, StringComparison.OrdinalIgnoreCase))
        {
            score += 10;
        }

        return true;
    }

    /// <summary>
    /// Equal normalized names score 40. Containment scores 25 when the shorter name has at least 6
    /// characters, as with "examplegraphics9000" inside "examplegraphics9000pro". Otherwise shared
    /// tokens decide: 3 or more score 20, 2 score 12, 1 scores 5. For example "Alpha Beta 512"
    /// against "Alpha Gamma 512" share alpha and 512 and score 12.
    /// </summary>
    private static int GetGpuIdentityNameScore(string? selectedName, string? candidateName)
    {
        string normalizedSelected = NormalizeGpuName(selectedName);
        string normalizedCandidate = NormalizeGpuName(candidateName);
        if (normalizedSelected.Length == 0 || normalizedCandidate.Length == 0)
        {
            return 0;
        }

        if (string.Equals(normalizedSelected, normalizedCandidate, StringComparison.Ordinal))
        {
            return 40;
        }

        if ((normalizedCandidate.Contains(normalizedSelected, StringComparison.Ordinal)
             || normalizedSelected.Contains(normalizedCandidate, StringComparison.Ordinal))
            && Math.Min(normalizedSelected.Length, normalizedCandidate.Length) >= 6)
        {
            return 25;
        }

        HashSet<string> selectedTokens = TokenizeGpuName(selectedName);
        HashSet<string> candidateTokens = TokenizeGpuName(candidateName);
        int sharedTokens = 0;
        foreach (string token in selectedTokens)
        {
            if (candidateTokens.Contains(token))
            {
                sharedTokens++;
            }
        }

        return sharedTokens switch
        {
            >= 3 => 20,
            2 => 12,
            1 => 5,
            _ => 0
        };
    }

    /// <summary>
    /// Keeps only letters and digits, lowercased in the invariant culture, so "Card-A 10 (x)"
    /// becomes "carda10x". Blank input or input without any letter or digit gives an empty string.
    /// </summary>
    private static string NormalizeGpuName(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var chars = new char[value.Length];
        int count = 0;
        foreach (char c in value)
        {
            if (char.IsLetterOrDigit(c))
            {
                chars[count++] = char.ToLowerInvariant(c);
            }
        }

        return count == 0
            ? string.Empty
            : new string(chars, 0, count);
    }

    /// <summary>
    /// Splits on the listed separators, normalizes each piece and keeps only pieces of 3 or more
    /// characters, so "Big-GPU 3D" yields big and gpu but drops 3d. A HashSet means repeated tokens
    /// count once.
    /// </summary>
    private static HashSet<string> TokenizeGpuName(string? value)
    {
        HashSet<string> tokens = new(StringComparer.Ordinal);
        if (string.IsNullOrWhiteSpace(value))
        {
            return tokens;
        }

        foreach (string token in value.Split(
                     [' ', '-', '_', '/', '\\', '(', ')', '[', ']', ','],
                     StringSplitOptions.RemoveEmptyEntries))
        {
            string normalized = NormalizeGpuName(token);
            if (normalized.Length >= 3)
            {
                tokens.Add(normalized);
            }
        }

        return tokens;
    }

    /// <summary>
    /// Produces "prefix|identifier|name" with a vendor prefix and trimmed, lowercased parts, where
    /// a blank part becomes "unknown". The result is stored as the identity's legacy stable id.
    /// </summary>
    private static string BuildGpuStableId(IHardware hardware)
    {
        string prefix = hardware.HardwareType switch
        {
            HardwareType.GpuNvidia => "nvidia",
            HardwareType.GpuAmd => "amd",
            HardwareType.GpuIntel => "intel",
            _ => "gpu"
        };

        string idPart = NormalizeStableIdComponent(hardware.Identifier.ToString());
        string namePart = NormalizeStableIdComponent(hardware.Name ?? string.Empty);
        return $"{prefix}|{idPart}|{namePart}";
    }

    /// <summary>
    /// Only LibreHardwareMonitor data is used: the stable id, the mapped hardware type, the form
    /// factor, the display name and the vendor.
    /// </summary>
    private static SelectedGpuIdentity CreateSelectedGpuIdentity(IHardware hardware, string stableId)
    {
        HardwareType hardwareType = hardware.HardwareType;
        (bool isIntegrated, bool isDiscrete) = ClassifyLhmGpuFormFactor(
            hardwareType,
            hardware.Identifier.ToString(),
            hardware.Name ?? string.Empty);
        return new SelectedGpuIdentity
        {
            LegacyStableId = stableId,
            HardwareType = MapGpuHardwareType(hardwareType),
            IsIntegrated = isIntegrated,
            IsDiscrete = isDiscrete,
            DisplayName = hardware.Name ?? string.Empty,
            Vendor = GetGpuVendor(hardwareType)
        };
    }

    /// <summary>
    /// Identifier and name are normalized together, so the words "integrated" or "discrete" in
    /// either one decide first, with "integrated" checked first. After that come per-type rules,
    /// and when none apply both flags are false, meaning unknown.
    /// </summary>
    internal static (bool IsIntegrated, bool IsDiscrete) ClassifyLhmGpuFormFactor(
        HardwareType hardwareType,
        string? identifier,
        string? name)
    {
        string normalized = NormalizeGpuName((identifier ?? string.Empty) + " " + (name ?? string.Empty));
        if (normalized.Contains("integrated", StringComparison.Ordinal))
        {
            return (true, false);
        }

        if (normalized.Contains("discrete", StringComparison.Ordinal))
        {
            return (false, true);
        }

        if (hardwareType == HardwareType.GpuNvidia)
        {
            return (false, true);
        }

        if (hardwareType == HardwareType.GpuIntel
            && IsLikelyDiscreteIntelGpuName(normalized))
        {
            return (false, true);
        }

        if (hardwareType == HardwareType.GpuAmd
            && IsLikelyIntegratedAmdGpuName(normalized))
        {
            return (true, false);
        }

        return (false, false);
    }

    /// <summary>
    /// Requires the first listed fragment together with one of the others. Because normalization
    /// removed spaces and punctuation, a fragment can also match across what were separate words.
    /// </summary>
    private static bool IsLikelyDiscreteIntelGpuName(string normalizedName)
    {
        return normalizedName.Contains("arc", StringComparison.Ordinal)
               && (normalizedName.Contains("a3", StringComparison.Ordinal)
                   || normalizedName.Contains("a5", StringComparison.Ordinal)
                   || normalizedName.Contains("a7", StringComparison.Ordinal)
                   || normalizedName.Contains("b5", StringComparison.Ordinal)
                   || normalizedName.Contains("b7", StringComparison.Ordinal)
                   || normalizedName.Contains("arcpro", StringComparison.Ordinal));
    }

    /// <summary>
    /// Requires the normalized name to end with the first fragment or to contain any of the others.
    /// </summary>
    private static bool IsLikelyIntegratedAmdGpuName(string normalizedName)
    {
        return normalizedName.EndsWith("radeongraphics", StringComparison.Ordinal)
               || normalizedName.Contains("radeontmgraphics", StringComparison.Ordinal)
               || normalizedName.Contains("radeon780m", StringComparison.Ordinal)
               || normalizedName.Contains("radeon760m", StringComparison.Ordinal)
               || normalizedName.Contains("radeon680m", StringComparison.Ordinal)
               || normalizedName.Contains("radeon660m", StringComparison.Ordinal);
    }

    /// <summary>
    /// Any type other than the three GPU types maps to Other, which is distinct from Unknown.
    /// </summary>
    private static GpuHardwareType MapGpuHardwareType(HardwareType hardwareType)
    {
        return hardwareType switch
        {
            HardwareType.GpuIntel => GpuHardwareType.Intel,
            HardwareType.GpuNvidia => GpuHardwareType.Nvidia,
            HardwareType.GpuAmd => GpuHardwareType.Amd,
            _ => GpuHardwareType.Other
        };
    }

    /// <summary>
    /// Any other type gets an empty vendor, which the compatibility scoring treats as not given.
    /// </summary>
    private static string GetGpuVendor(HardwareType hardwareType)
    {
        return hardwareType switch
        {
            HardwareType.GpuIntel => "Intel",
            HardwareType.GpuNvidia => "NVIDIA",
            HardwareType.GpuAmd => "AMD",
            _ => string.Empty
        };
    }

    /// <summary>
    /// Blank parts become "unknown" so the stable id always has three non-empty parts.
    /// </summary>
    private static string NormalizeStableIdComponent(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "unknown";
        }

        return value.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Strict bounds: 0 and 130 are both rejected, as are NaN and infinities.
    /// </summary>
    private static bool IsPlausibleTemperature(float value)
    {
        return !float.IsNaN(value)
               && !float.IsInfinity(value)
               && value > 0f
               && value < 130f;
    }

    /// <summary>
    /// Inclusive bounds, so 0 % and 100 % are both valid, while NaN and infinities are not.
    /// </summary>
    private static bool IsPlausibleGpuUsage(float value)
    {
        return !float.IsNaN(value)
               && !float.IsInfinity(value)
               && value >= 0f
               && value <= 100f;
    }

    /// <summary>
    /// Used only to choose between "policy-rejected" and "invalid-temperature" in the GPU report.
    /// </summary>
    private static bool HasPlausibleGpuTemperatureCandidate(IReadOnlyList<GpuTemperatureCandidate> candidates)
    {
        for (int index = 0; index < candidates.Count; index++)
        {
            if (IsPlausibleTemperature(candidates[index].TemperatureC))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// True when at least one candidate would pass the usage filters apart from the name match,
    /// which tells an ambiguous failure apart from a policy rejection.
    /// </summary>
    private static bool HasSelectableGpuUsageCandidate(IReadOnlyList<GpuUsageCandidate> candidates)
    {
        for (int index = 0; index < candidates.Count; index++)
        {
            GpuUsageCandidate candidate = candidates[index];
            string candidateName = GetSensorSelectionName(candidate.Name, candidate.ContextName);
            if (IsPlausibleGpuUsage(candidate.UsagePercent)
                && !IsExcludedGpuUsageSensorName(candidateName))
            {
                return true;
            }
        }

        return false;
    }

    private static bool HasPlausibleGpuUsageCandidate(IReadOnlyList<GpuUsageCandidate> candidates)
    {
        for (int index = 0; index < candidates.Count; index++)
        {
            if (IsPlausibleGpuUsage(candidates[index].UsagePercent))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Selects only when exactly one plausible, non-excluded candidate exists. A second one resets
    /// the output and returns false, and none also returns false.
    /// </summary>
    private static bool TrySelectSingleUnknownGpuUsageCandidate(
        IReadOnlyList<GpuUsageCandidate> candidates,
        out GpuUsageCandidate selectedCandidate)
    {
        selectedCandidate = default;
        bool hasCandidate = false;

        for (int index = 0; index < candidates.Count; index++)
        {
            GpuUsageCandidate candidate = candidates[index];
            string candidateName = GetSensorSelectionName(candidate.Name, candidate.ContextName);
            if (!IsPlausibleGpuUsage(candidate.UsagePercent)
                || IsExcludedGpuUsageSensorName(candidateName))
            {
                continue;
            }

            if (hasCandidate)
            {
                selectedCandidate = default;
                return false;
            }

            selectedCandidate = candidate with
            {
                UsagePercent = Math.Clamp(candidate.UsagePercent, 0f, 100f)
            };
            hasCandidate = true;
        }

        return hasCandidate;
    }

    /// <summary>
    /// Joins context and name with one space, for example context "GPU" and name "Memory" give "GPU
    /// Memory", which the exclusion list then rejects. A blank context gives the bare name and a
    /// blank name gives the context.
    /// </summary>
    private static string GetSensorSelectionName(string name, string? contextName)
    {
        if (string.IsNullOrWhiteSpace(contextName))
        {
            return name ?? string.Empty;
        }

        if (string.IsNullOrWhiteSpace(name))
        {
            return contextName;
        }

        return contextName + " " + name;
    }

    /// <summary>
    /// Joins parent context and child name with one space; a blank side contributes nothing, and
    /// null becomes empty.
    /// </summary>
    private static string GetChildSensorContextName(string? parentContextName, string? childName)
    {
        if (string.IsNullOrWhiteSpace(parentContextName))
        {
            return childName ?? string.Empty;
        }

        if (string.IsNullOrWhiteSpace(childName))
        {
            return parentContextName;
        }

        return parentContextName + " " + childName;
    }

    /// <summary>
    /// A name that is exactly "D3D" after trimming is excluded, while "D3D 3D" is allowed unless it
    /// contains one of the excluded parts. "D3D Video Decode" is excluded by "Video".
    /// </summary>
    private static bool IsExcludedGpuUsageSensorName(string? name)
    {
        if (string.Equals(name?.Trim(), "D3D", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        for (int index = 0; index < GpuUsageExcludedNameParts.Length; index++)
        {
            if (ContainsIgnoreCase(name, GpuUsageExcludedNameParts[index]))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Holds the combined score used for ordering and the name score kept apart for the tie and
    /// ambiguity checks.
    /// </summary>
    private readonly record struct LhmGpuIdentityMatch(
        SelectedGpuIdentity Identity,
        int TotalScore,
        int NameScore);

    /// <summary>
    /// One GPU found during a read. It holds the values read for it in that pass and the node to
    /// collect manual sensors from, and its properties expose parts of its identity.
    /// </summary>
    private readonly record struct GpuInventoryEntry(
        SelectedGpuIdentity Identity,
        IHardware Hardware,
        float? UsagePercent,
        float? TemperatureC,
        TemperatureMetadata TemperatureMetadata)
    {
        public GpuHardwareType HardwareType => Identity.HardwareType;

        public string Name => Identity.DisplayName ?? string.Empty;

        public string StableId => Identity.StableId ?? string.Empty;

        public bool IsIntegrated => Identity.IsIntegrated;

        public bool IsDiscrete => Identity.IsDiscrete;
    }

    /// <summary>
    /// Carries the CPU and GPU nodes and the GPU name next to the snapshot, so the
    /// missing-temperature logging can summarize their sensors.
    /// </summary>
    private readonly record struct HardwareReadAttempt(
        HardwareReadSnapshot Snapshot,
        IHardware? CpuHardware,
        IHardware? SelectedGpuHardware,
        string SelectedGpuName);

    /// <summary>
    /// Wraps only the diagnostic snapshot; the report itself is written into the diagnostics object
    /// passed in.
    /// </summary>
    private readonly record struct HardwareDiagnosticsReadAttempt(
        HardwareReadSnapshot Snapshot);
}
