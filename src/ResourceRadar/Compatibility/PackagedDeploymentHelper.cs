using System.Runtime.InteropServices;
using System.Text;

namespace ResourceRadar.Compatibility;

/// <summary>
/// Detects whether the current process runs as an MSIX-packaged application.
/// Packaged apps have a package identity and are subject to the virtual registry (HKCU).
/// </summary>
public static class PackagedDeploymentHelper
{
    private const int ErrorSuccess = 0;
    private const int ErrorInsufficientBuffer = 122;
    private const int AppModelErrorNoPackage = 15700;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int GetCurrentPackageFullName(ref uint packageFullNameLength, StringBuilder packageFullName);

    /// <summary>
    /// The first lookup, including a null result, is cached for the process lifetime.
    /// </summary>
    private static readonly Lazy<string?> _packageFullName = new(ReadCurrentPackageFullName);

    /// <summary>
    /// True when running inside an MSIX package (has package identity).
    /// </summary>
    public static bool IsPackaged => _packageFullName.Value != null;

    /// <summary>
    /// The full package name (e.g., "SampleApp_1.0.0.0_x64__abcdefghijklm") if packaged; otherwise null.
    /// </summary>
    public static string? PackageFullName => _packageFullName.Value;

    private static string? ReadCurrentPackageFullName()
    {
        try
        {
            uint length = 0;
            // A zero-length call probes the required size. An unpackaged process returns
            // AppModelErrorNoPackage instead.
            int result = GetCurrentPackageFullName(ref length, null!);
            if (result == AppModelErrorNoPackage)
            {
                return null;
            }

            // Any other result, or a zero length, is treated as unpackaged.
            if (result != ErrorInsufficientBuffer || length == 0)
            {
                return null;
            }

            // The returned length is in characters and includes the terminating null, so this
            // capacity is enough for the second call.
            var sb = new StringBuilder((int)length);
            result = GetCurrentPackageFullName(ref length, sb);
            if (result != ErrorSuccess)
            {
                return null;
            }

            return sb.ToString();
        }
        catch (System.Exception)
        {
            return null;
        }
    }
}
