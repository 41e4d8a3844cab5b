/*
 * Defines the object tree for one temperature diagnostics capture, shaped for System.Text.Json.
 * HardwareTemperatureDiagnosticsReport is the root and creates one instance of each section by
 * default, so a new report starts with every section present. Most scalars are init-only, while
 * operation results, selections and a few flags have setters so they can be filled in after
 * construction. Collections are getter-only lists marked for Populate handling. Operation and
 * exception entries are built through static factories.
 */
using System.Text.Json.Serialization;

namespace ResourceRadar.Hardware;

/// <summary>
/// SchemaVersion starts at 1, and CapturedAtUtc stays at DateTime.MinValue unless it is set at
/// creation.
/// </summary>
internal sealed class HardwareTemperatureDiagnosticsReport
{
    public int SchemaVersion { get; init; } = 1;

    public DateTime CapturedAtUtc { get; init; }

    public HardwareTemperatureDiagnosticsProcess Process { get; init; } = new();

    public HardwareTemperatureDiagnosticsSettingsRequirements SettingsRequirements { get; init; } = new();

    public HardwareTemperatureDiagnosticsLhm Lhm { get; init; } = new();

    public HardwareTemperatureDiagnosticsWindowsGpu WindowsGpu { get; init; } = new();

    public HardwareTemperatureDiagnosticsSelection Selection { get; init; } = new();

    public HardwareTemperatureDiagnosticsTemperatures Temperatures { get; init; } = new();

    public HardwareTemperatureDiagnosticsRedaction Redaction { get; init; } = new();
}

internal sealed class HardwareTemperatureDiagnosticsProcess
{
    public int ProcessId { get; init; }

    public string ProcessName { get; init; } = string.Empty;

    public bool Is64BitProcess { get; init; }

    public string FrameworkDescription { get; init; } = string.Empty;

    public string OsDescription { get; init; } = string.Empty;

    /// <summary>
    /// Nullable so the report can say elevation is unknown; ElevationException can carry the error
    /// from the check.
    /// </summary>
    public bool? IsElevated { get; init; }

    public HardwareTemperatureDiagnosticsException? ElevationException { get; init; }

    public string ElevationCheck { get; init; } = string.Empty;
}

internal sealed class HardwareTemperatureDiagnosticsSettingsRequirements
{
    public bool CpuUsage { get; init; }

    public bool RamUsage { get; init; }

    public bool GpuUsage { get; init; }

    public bool CpuTemperature { get; init; }

    public bool GpuTemperature { get; init; }

    public bool DiskIo { get; init; }

    public bool NetworkIo { get; init; }

    public string TemperatureRequirementSource { get; init; } = string.Empty;

    public string PreferredGpuPolicy { get; init; } = string.Empty;

    public string PreferredGpuAdapterId { get; init; } = string.Empty;

    public string LegacyPreferredGpuStableId { get; init; } = string.Empty;
}

internal sealed class HardwareTemperatureDiagnosticsLhm
{
    public HardwareTemperatureDiagnosticsLhmCategoryConfiguration CategoryConfiguration { get; init; } =
        new();

    /// <summary>
    /// Open and Read start as NotAttempted and are settable, so each can be replaced with a
    /// Success, Failure or FromExceptions result once that step has run.
    /// </summary>
    public HardwareTemperatureDiagnosticsOperation Open { get; set; } =
        HardwareTemperatureDiagnosticsOperation.NotAttempted();

    public HardwareTemperatureDiagnosticsOperation Read { get; set; } =
        HardwareTemperatureDiagnosticsOperation.NotAttempted();

    /// <summary>
    /// With no setter, Populate handling lets the deserializer add items to this existing list
    /// instead of assigning a new one.
    /// </summary>
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public List<HardwareTemperatureDiagnosticsLhmCpuHardware> CpuHardware { get; } = [];

    public HardwareTemperatureDiagnosticsLhmCpuTemperatureFallback CpuTemperatureFallback { get; init; } = new();

    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public List<HardwareTemperatureDiagnosticsLhmGpuHardware> GpuHardware { get; } = [];

    /// <summary>
    /// Defaults to true, so a report that never sets it says no GPU was found.
    /// </summary>
    public bool NoLhmGpuFound { get; set; } = true;

    public HardwareTemperatureDiagnosticsGpuIdentity SelectedGpuIdentity { get; set; } =
        HardwareTemperatureDiagnosticsGpuIdentity.Empty;
}

/// <summary>
/// Cpu, Gpu and Motherboard default to enabled; every other category defaults to disabled.
/// </summary>
internal sealed class HardwareTemperatureDiagnosticsLhmCategoryConfiguration
{
    public bool Cpu { get; init; } = true;

    public bool Gpu { get; init; } = true;

    public bool Motherboard { get; init; } = true;

    public bool Memory { get; init; }

    public bool Storage { get; init; }

    public bool Network { get; init; }

    public bool Controller { get; init; }

    public bool Battery { get; init; }

    public bool Psu { get; init; }
}

/// <summary>
/// Outcome of one step: NotAttempted gives Attempted and Succeeded false, Success gives both true,
/// and Failure or FromExceptions mark it attempted and carry the errors.
/// </summary>
internal sealed class HardwareTemperatureDiagnosticsOperation
{
    public bool Attempted { get; init; }

    public bool Succeeded { get; init; }

    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public List<HardwareTemperatureDiagnosticsException> Exceptions { get; } = [];

    public static HardwareTemperatureDiagnosticsOperation NotAttempted()
    {
        return new HardwareTemperatureDiagnosticsOperation();
    }

    public static HardwareTemperatureDiagnosticsOperation Success()
    {
        return new HardwareTemperatureDiagnosticsOperation
        {
            Attempted = true,
            Succeeded = true,
        };
    }

    /// <summary>
    /// The collection initializer adds to the Exceptions list created by its own initializer rather
    /// than replacing that list.
    /// </summary>
    public static HardwareTemperatureDiagnosticsOperation Failure(Exception exception)
    {
        return new HardwareTemperatureDiagnosticsOperation
        {
            Attempted = true,
            Succeeded = false,
            Exceptions = { HardwareTemperatureDiagnosticsException.FromException(exception) },
        };
    }

    /// <summary>
    /// Success comes from the count: an empty collection gives Attempted and Succeeded true, while
    /// two exceptions give Succeeded false with both copied into Exceptions.
    /// </summary>
    public static HardwareTemperatureDiagnosticsOperation FromExceptions(
        IReadOnlyCollection<HardwareTemperatureDiagnosticsException> exceptions)
    {
        var operation = new HardwareTemperatureDiagnosticsOperation
        {
            Attempted = true,
            Succeeded = exceptions.Count == 0,
        };
        operation.Exceptions.AddRange(exceptions);

        return operation;
    }
}

internal sealed class HardwareTemperatureDiagnosticsException
{
    public string Type { get; init; } = string.Empty;

    public string Message { get; init; } = string.Empty;

    public int HResult { get; init; }

    /// <summary>
    /// Keeps only the type name, message and HResult. Type falls back to the short Name when
    /// FullName is null, so it is never null.
    /// </summary>
    public static HardwareTemperatureDiagnosticsException FromException(Exception exception)
    {
        return new HardwareTemperatureDiagnosticsException
        {
            Type = exception.GetType().FullName ?? exception.GetType().Name,
            Message = exception.Message,
            HResult = exception.HResult,
        };
    }
}

/// <summary>
/// One CPU device: its identifying strings, the temperature sensors found on it, and the chosen
/// one, which is None until set.
/// </summary>
internal sealed class HardwareTemperatureDiagnosticsLhmCpuHardware
{
    public string Name { get; init; } = string.Empty;

    public string HardwareType { get; init; } = string.Empty;

    public string Identifier { get; init; } = string.Empty;

    public string Vendor { get; init; } = string.Empty;

    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public List<HardwareTemperatureDiagnosticsSensor> TemperatureSensors { get; } = [];

    public HardwareTemperatureDiagnosticsSensorSelection TemperatureSelection { get; set; } =
        HardwareTemperatureDiagnosticsSensorSelection.None;
}

/// <summary>
/// Motherboard-type hardware and its temperature sensors, with a selection; Attempted stays false
/// and TemperatureSelection stays None unless set.
/// </summary>
internal sealed class HardwareTemperatureDiagnosticsLhmCpuTemperatureFallback
{
    public bool Attempted { get; set; }

    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public List<HardwareTemperatureDiagnosticsLhmMotherboardHardware> Hardware { get; } = [];

    public HardwareTemperatureDiagnosticsSensorSelection TemperatureSelection { get; set; } =
        HardwareTemperatureDiagnosticsSensorSelection.None;
}

internal sealed class HardwareTemperatureDiagnosticsLhmMotherboardHardware
{
    public string Name { get; init; } = string.Empty;

    public string HardwareType { get; init; } = string.Empty;

    public string Identifier { get; init; } = string.Empty;

    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public List<HardwareTemperatureDiagnosticsSensor> TemperatureSensors { get; } = [];
}

/// <summary>
/// One GPU device, holding temperature sensors and load sensors with a separate selection for each.
/// </summary>
internal sealed class HardwareTemperatureDiagnosticsLhmGpuHardware
{
    public string Name { get; init; } = string.Empty;

    public string HardwareType { get; init; } = string.Empty;

    public string Identifier { get; init; } = string.Empty;

    public HardwareTemperatureDiagnosticsGpuIdentity Identity { get; init; } =
        HardwareTemperatureDiagnosticsGpuIdentity.Empty;

    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public List<HardwareTemperatureDiagnosticsSensor> TemperatureSensors { get; } = [];

    public HardwareTemperatureDiagnosticsSensorSelection TemperatureSelection { get; set; } =
        HardwareTemperatureDiagnosticsSensorSelection.None;

    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public List<HardwareTemperatureDiagnosticsSensor> LoadSensors { get; } = [];

    public HardwareTemperatureDiagnosticsSensorSelection UsageSelection { get; set; } =
        HardwareTemperatureDiagnosticsSensorSelection.None;
}
