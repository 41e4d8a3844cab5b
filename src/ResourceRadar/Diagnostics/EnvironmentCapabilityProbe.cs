using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Management;
using Microsoft.Win32;

namespace ResourceRadar.Diagnostics;

/// <summary>
/// Typed local-OS environment facts the reflective C# probes cannot observe: Hypervisor-enforced
/// Code Integrity running / configured, the vulnerable-driver blocklist policy, the
/// Thermal Zone Information counter category, and the PawnIO driver install state.
/// </summary>
internal sealed record EnvironmentCapabilitySnapshot(
    string HvciRunning,
    string HvciConfigured,
    string VulnerableDriverBlocklist,
    string ThermalZoneCounter,
    string PawnIoDriver)
{
    public static EnvironmentCapabilitySnapshot Unknown { get; } = new(
        HvciRunning: "unknown",
        HvciConfigured: "unknown",
        VulnerableDriverBlocklist: "unknown",
        ThermalZoneCounter: "unknown",
        PawnIoDriver: "unknown");
}

/// <summary>
/// Produces a typed snapshot of the local environment facts the reflective C# contract probes
/// cannot see.  Pure interpretation helpers are internal and testable without a local machine;
/// the WMI / registry / counter reads live in private probe helpers.
/// </summary>
internal static class EnvironmentCapabilityProbe
{
    // Win32_DeviceGuard SecurityServicesRunning value the system publishes for Hypervisor-enforced
    // Code Integrity (HVCI) while it is actually running.
    private const int HvciSecurityServiceId = 2;

    // PawnIO's Uninstall registry key, written when its installer finishes.
    private const string PawnIoUninstallSubKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\PawnIO";

    /// <summary>
    /// Every probe catches its own failures, so one failing WMI, registry or counter read yields
    /// "unknown" for that field only and the others still report.
    /// </summary>
    internal static EnvironmentCapabilitySnapshot Probe() => new(
        HvciRunning: ProbeHvciRunning(),
        HvciConfigured: ProbeHvciConfigured(),
        VulnerableDriverBlocklist: ProbeVulnerableDriverBlocklist(),
        ThermalZoneCounter: ProbeThermalZoneCounter(),
        PawnIoDriver: ProbePawnIoDriver());

    internal static string InterpretHvciRunning(IEnumerable<int>? securityServicesRunning)
    {
        if (securityServicesRunning is null)
            return "unknown";

        // An empty array yields "notRunning", not "unknown". Only a missing or non-array property
        // counts as unknown.
        return securityServicesRunning.Contains(HvciSecurityServiceId) ? "running" : "notRunning";
    }

    /// <summary>
    /// Values other than 0 and 1 are not guessed at and map to "unknown".
    /// </summary>
    internal static string InterpretConfiguredFlag(int? enabledValue) => enabledValue switch
    {
        null => "unknown",
        0 => "off",
        1 => "on",
        _ => "unknown",
    };

    /// <summary>
    /// Unlike the other flags, null means "onDefault" here. ReadLocalMachineDword also returns null
    /// when the key is missing or unreadable, so those cases land here too.
    /// </summary>
    internal static string InterpretVulnerableDriverBlocklist(int? blocklistValue) => blocklistValue switch
    {
        null => "onDefault",
        0 => "off",
        1 => "on",
        _ => "unknown",
    };

    internal static string InterpretThermalZoneCounter(bool? categoryExists) => categoryExists switch
    {
        true => "present",
        false => "absent",
        null => "unknown",
    };

    internal static string InterpretPawnIoDriver(bool? uninstallKeyExists) => uninstallKeyExists switch
    {
        true => "installed",
        false => "notInstalled",
        null => "unknown",
    };

    /// <summary>
    /// WMI array reads land as <c>Array</c> of boxed numerics.  Drop nulls / non-convertible
    /// entries and report null when the property was not an array at all.
    /// </summary>
    internal static IEnumerable<int>? ConvertToInts(object? value)
    {
        // A scalar or null property gives null rather than an empty list. The caller then reports
        // "unknown" instead of "notRunning".
        if (value is not System.Array array)
            return null;

        var result = new List<int>(array.Length);
        foreach (var item in array)
        {
            if (TryConvertToInt(item, out var intValue))
                result.Add(intValue);
        }

        return result;
    }

    private static string ProbeHvciRunning()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(
                @"root\Microsoft\Windows\DeviceGuard",
                "SELECT SecurityServicesRunning FROM Win32_DeviceGuard");
            using var results = searcher.Get();
            // Only the first Win32_DeviceGuard instance is read. The using block disposes it
            // before the early return.
            foreach (ManagementBaseObject result in results)
            {
                using (result)
                    return InterpretHvciRunning(ConvertToInts(result["SecurityServicesRunning"]));
            }

            // The query returned no instances.
            return "unknown";
        }
        catch
        {
            return "unknown";
        }
    }

    private static string ProbeHvciConfigured() => InterpretConfiguredFlag(ReadLocalMachineDword(
        @"SYSTEM\CurrentControlSet\Control\DeviceGuard\Scenarios\HypervisorEnforcedCodeIntegrity",
        "Enabled"));

    private static string ProbeVulnerableDriverBlocklist() => InterpretVulnerableDriverBlocklist(ReadLocalMachineDword(
        @"SYSTEM\CurrentControlSet\Control\CI\Config",
        "VulnerableDriverBlocklistEnable"));

    private static string ProbeThermalZoneCounter()
    {
        try
        {
            // Exists can throw when the counter registry is damaged. That is reported as
            // "unknown", not "absent".
            return InterpretThermalZoneCounter(PerformanceCounterCategory.Exists("Thermal Zone Information"));
        }
        catch
        {
            return "unknown";
        }
    }

    private static string ProbePawnIoDriver()
    {
        try
        {
            using var uninstallKey = Registry.LocalMachine.OpenSubKey(PawnIoUninstallSubKey);
            // Only the key's existence is checked. None of its values are read.
            return InterpretPawnIoDriver(uninstallKey is not null);
        }
        catch
        {
            return InterpretPawnIoDriver(null);
        }
    }

    /// <summary>
    /// Read a DWORD value from HKEY_LOCAL_MACHINE.  Returns null when the
    /// key / value is missing, typed differently, or unreadable; callers interpret null as
    /// "unknown" (or, for the blocklist, as the on-by-default behavior).
    /// </summary>
    private static int? ReadLocalMachineDword(string subKey, string valueName)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(subKey);
            // Only a REG_DWORD comes back as int. A REG_QWORD (long), a string or another type
            // falls through to null.
            if (key?.GetValue(valueName) is int value)
                return value;

            return null;
        }
        catch
        {
            return null;
        }
    }

    private static bool TryConvertToInt(object? value, out int result)
    {
        result = 0;
        if (value is null)
            return false;

        try
        {
            // Entries that overflow Int32, such as a uint above int.MaxValue, or that fail to
            // parse throw here and are dropped. Invariant culture keeps string parsing
            // locale-independent.
            result = Convert.ToInt32(value, CultureInfo.InvariantCulture);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
