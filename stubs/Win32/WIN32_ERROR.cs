// Stand-in for the Windows.Win32.Foundation.WIN32_ERROR enum that the CsWin32 source generator (not served here)
// would emit; only the value the PDH code uses.
namespace Windows.Win32.Foundation;

internal enum WIN32_ERROR : uint
{
    ERROR_SUCCESS = 0
}
