using System.Runtime.InteropServices;

namespace ResourceRadar.Compatibility;

/// <summary>
/// Detects the runtime Windows version to gate use of OS-specific APIs.
/// Uses RtlGetVersion (ntdll), which is not version-lied by manifest compatibility and does not
/// require a resolved application manifest SupportedOS entry during early startup.
/// </summary>
public static class OsVersionHelper
{
    /// <summary>
    /// Keep _versionInfo lazy. Static fields initialize in textual order, so the version constants
    /// below are still null here, and WindowsVersionInfo compares against them and calls back into
    /// this class.
    /// </summary>
    private static readonly Version _currentVersion = GetWindowsVersion();
    private static readonly Lazy<WindowsVersionInfo> _versionInfo = new(() => new WindowsVersionInfo(_currentVersion));

    /// <summary>
    /// Constants are three-part (major, minor, build). Version ordering compares them in that
    /// order, so only the build number separates releases within 10.0.
    /// </summary>
    public static readonly Version Windows10_1507 = new(10, 0, 10240);
    public static readonly Version Windows10_1511 = new(10, 0, 10586);
    public static readonly Version Windows10_1607 = new(10, 0, 14393);
    public static readonly Version Windows10_1703 = new(10, 0, 15063);
    public static readonly Version Windows10_1709 = new(10, 0, 16299);
    public static readonly Version Windows10_1803 = new(10, 0, 17134);
    public static readonly Version Windows10_1809 = new(10, 0, 17763);
    public static readonly Version Windows10_1903 = new(10, 0, 18362);
    public static readonly Version Windows10_1909 = new(10, 0, 18363);
    public static readonly Version Windows10_2004 = new(10, 0, 19041);
    public static readonly Version Windows10_20H2 = new(10, 0, 19042);
    public static readonly Version Windows10_21H1 = new(10, 0, 19043);
    public static readonly Version Windows10_21H2 = new(10, 0, 19044);
    public static readonly Version Windows10_22H2 = new(10, 0, 19045);
    public static readonly Version Windows11_21H2 = new(10, 0, 22000);
    public static readonly Version Windows11_22H2 = new(10, 0, 22621);
    public static readonly Version Windows11_23H2 = new(10, 0, 22631);
    public static readonly Version Windows11_24H2 = new(10, 0, 26100);

    /// <summary>
    /// Sequential layout with Unicode marshaling makes szCSDVersion 128 UTF-16 chars, which gives
    /// the native struct size that dwOSVersionInfoSize must report.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct RTL_OSVERSIONINFOEXW
    {
        public uint dwOSVersionInfoSize;
        public uint dwMajorVersion;
        public uint dwMinorVersion;
        public uint dwBuildNumber;
        public uint dwPlatformId;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string szCSDVersion;
        public ushort wServicePackMajor;
        public ushort wServicePackMinor;
        public ushort wSuiteMask;
        public byte wProductType;
        public byte wReserved;
    }

    [DllImport("ntdll.dll")]
    private static extern int RtlGetVersion(ref RTL_OSVERSIONINFOEXW versionInfo);

    /// <summary>
    /// Gets the current Windows version.
    /// </summary>
    public static Version CurrentVersion => _currentVersion;

    /// <summary>
    /// True when running on Windows 11 (build 22000+).
    /// </summary>
    public static bool IsWindows11 => _currentVersion >= Windows11_21H2;

    /// <summary>
    /// True when running on Windows 10 (including early builds).
    /// </summary>
    public static bool IsWindows10 => _currentVersion >= Windows10_1507 && _currentVersion < Windows11_21H2;

    /// <summary>
    /// True when running on Windows 10 Anniversary Update (1607) or later.
    /// </summary>
    public static bool IsWindows10_1607OrGreater => _currentVersion >= Windows10_1607;

    /// <summary>
    /// True when running on Windows 10 version 1809 (October 2018 Update) or later.
    /// </summary>
    public static bool IsWindows10_1809OrGreater => _currentVersion >= Windows10_1809;

    /// <summary>
    /// True when running on Windows 10 version 1903 (May 2019 Update) or later.
    /// </summary>
    public static bool IsWindows10_1903OrGreater => _currentVersion >= Windows10_1903;

    /// <summary>
    /// True when running on Windows 10 version 2004 (May 2020 Update) or later.
    /// </summary>
    public static bool IsWindows10_2004OrGreater => _currentVersion >= Windows10_2004;

    /// <summary>
    /// Gets detailed OS version information including feature flags.
    /// </summary>
    public static WindowsVersionInfo VersionInfo => _versionInfo.Value;

    /// <summary>
    /// Reads the real Windows version via RtlGetVersion (ntdll).
    /// Unlike Environment.OSVersion, this is not affected by manifest compatibility shimming.
    /// </summary>
    public static Version GetWindowsVersion()
    {
        try
        {
            var info = new RTL_OSVERSIONINFOEXW();
            // RtlGetVersion reads the size field to know which struct variant it is filling, so it
            // must be set before the call.
            info.dwOSVersionInfoSize = (uint)Marshal.SizeOf(info);
            // Zero is STATUS_SUCCESS. Any other status falls through to the Environment.OSVersion
            // fallback.
            if (RtlGetVersion(ref info) == 0)
            {
                // Revision stays undefined, matching the three-part constants in comparisons.
                return new Version((int)info.dwMajorVersion, (int)info.dwMinorVersion, (int)info.dwBuildNumber);
            }
        }
        catch (System.Exception)
        {
            // Fall through to manifest-based version if ntdll call fails
        }

        // Used when the ntdll call throws or reports failure.
        return Environment.OSVersion.Version;
    }

    /// <summary>
    /// True when current Windows version is equal to or greater than the provided version.
    /// </summary>
    public static bool IsVersionOrGreater(Version version)
    {
        return _currentVersion >= version;
    }

    /// <summary>
    /// Returns a user-friendly Windows version string (e.g. "Windows 11 24H2 (Build 26100)").
    /// </summary>
    public static string GetWindowsVersionString()
    {
        // Each switch checks the highest build first and the first matching arm wins, so a new
        // release must be inserted above the older ones.
        if (IsWindows11)
        {
            var version = _currentVersion;
            string displayVersion = version.Build switch
            {
                >= 26100 => "24H2",
                >= 22631 => "23H2",
                >= 22621 => "22H2",
                >= 22000 => "21H2",
                _ => "Unknown"
            };
            return $"Windows 11 {displayVersion} (Build {version.Build})";
        }
        else if (IsWindows10)
        {
            var version = _currentVersion;
            string displayVersion = version.Build switch
            {
                >= 19045 => "22H2",
                >= 19044 => "21H2",
                >= 19043 => "21H1",
                >= 19042 => "20H2",
                >= 19041 => "2004",
                >= 18363 => "1909",
                >= 18362 => "1903",
                >= 17763 => "1809",
                >= 17134 => "1803",
                >= 16299 => "1709",
                >= 15063 => "1703",
                >= 14393 => "1607",
                >= 10586 => "1511",
                >= 10240 => "1507",
                _ => "Unknown"
            };
            return $"Windows 10 {displayVersion} (Build {version.Build})";
        }

        // Versions below Windows 10 are reported as raw major.minor.build with no release name.
        var fallback = _currentVersion;
        return $"Windows {fallback.Major}.{fallback.Minor} (Build {fallback.Build})";
    }
}

/// <summary>
/// Provides detailed Windows version information and feature capability checks.
/// </summary>
public class WindowsVersionInfo
{
    public Version Version { get; }
    public string VersionString { get; }
    public bool IsWindows10 { get; }
    public bool IsWindows11 { get; }
    public bool SupportsGetDpiForWindow { get; }
    public bool SupportsHardwareGpuScheduling { get; }
    public bool SupportsDirectWrite13 { get; }

    /// <summary>
    /// Capability flags come from the version argument, but VersionString, IsWindows10 and
    /// IsWindows11 always describe the running OS.
    /// </summary>
    public WindowsVersionInfo(Version version)
    {
        Version = version;
        VersionString = OsVersionHelper.GetWindowsVersionString();
        IsWindows10 = OsVersionHelper.IsWindows10;
        IsWindows11 = OsVersionHelper.IsWindows11;

        SupportsGetDpiForWindow = version >= OsVersionHelper.Windows10_1607;
        SupportsHardwareGpuScheduling = version >= OsVersionHelper.Windows10_2004;
        SupportsDirectWrite13 = version >= OsVersionHelper.Windows10_1809;
    }

    public override string ToString() => VersionString;
}
