/*
 * Turns Win32 DPI queries into DpiScale factors, where 1.0 means 96 DPI, for WPF windows, window
 * handles, monitors and screen points. It also converts device-pixel rectangles and lengths by
 * those factors. Each query falls back to SystemDpi when its input is null or zero, the OS version
 * check is false, or the native call returns nothing usable or throws, so every query returns a
 * scale. SystemDpi is read once from the screen device context during static initialization and is
 * not refreshed. Point and window lookups resolve a monitor handle and then go through the public
 * GetDpiForMonitor overload.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace ResourceRadar.Compatibility;

/// <summary>
/// 高 DPI 感知辅助类 - 支持 High-DPI 显示器和 DPI 缩放
/// </summary>
public static class DpiAwarenessHelper
{
    #region Native APIs

    // GDI32 APIs
    private const int LOGPIXELSX = 88;
    /// <summary>
    /// LOGPIXELSX and LOGPIXELSY are the GetDeviceCaps indexes for logical pixels per inch
    /// horizontally and vertically.
    /// </summary>
    private const int LOGPIXELSY = 90;

    // User32 APIs
    private const uint MONITOR_DEFAULTTONEAREST = 2;

    // Shcore APIs
    private enum Monitor_DPI_Type : int
    {
        /// <summary>
        /// Only the effective DPI, which includes the user's display scaling, is ever requested.
        /// </summary>
        MDT_Effective_DPI = 0,
        MDT_Angular_DPI = 1,
        MDT_Raw_DPI = 2,
        MDT_Default = MDT_Effective_DPI
    }

    /// <summary>
    /// Two consecutive ints, so it can be passed by value where MonitorFromPoint expects a POINT.
    /// </summary>
    private readonly struct NativePoint
    {
        public readonly int X, Y;
        public NativePoint(int x, int y) { X = x; Y = y; }
    }

    [DllImport("user32.dll")]
    private static extern nint GetDC(nint hwnd);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(nint hwnd, nint hdc);

    [DllImport("gdi32.dll")]
    private static extern int GetDeviceCaps(nint hdc, int nIndex);

    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(nint hwnd);

    [DllImport("user32.dll")]
    private static extern nint MonitorFromWindow(nint hwnd, uint dwFlags);

    [DllImport("user32.dll")]
    private static extern nint MonitorFromPoint(NativePoint pt, uint dwFlags);

    /// <summary>
    /// This shares its name with the public one-argument GetDpiForMonitor. The four-argument call
    /// inside that method binds here by argument count. It returns an HRESULT, where 0 means
    /// success.
    /// </summary>
    [DllImport("shcore.dll")]
    private static extern int GetDpiForMonitor(nint hMonitor, Monitor_DPI_Type dpiType, out uint dpiX, out uint dpiY);

    #endregion

    #region Version Checks

    /// <summary>
    /// Each check runs once on first access and is then cached. Both use the same OS version
    /// threshold.
    /// </summary>
    private static readonly Lazy<bool> _isPerMonitorV2Supported = new(() =>
        OsVersionHelper.IsWindows10_1607OrGreater);

    private static readonly Lazy<bool> _isGetDpiForWindowSupported = new(() =>
        OsVersionHelper.IsWindows10_1607OrGreater);

    /// <summary>
    /// 是否支持 PerMonitorV2 DPI 感知（Windows 10 v1607+）
    /// </summary>
    public static bool IsPerMonitorV2Supported => _isPerMonitorV2Supported.Value;

    /// <summary>
    /// 是否支持 GetDpiForWindow API（Windows 10 v1607+）
    /// </summary>
    public static bool IsGetDpiForWindowSupported => _isGetDpiForWindowSupported.Value;

    #endregion

    #region DPI Detection

    /// <summary>
    /// 获取当前 DPI 信息（通过 WPF Window）
    /// </summary>
    public static DpiScale GetWindowDpi(Window window)
    {
        if (window == null) return SystemDpi;

        try
        {
            var hwnd = new WindowInteropHelper(window).Handle;
            // The handle stays zero until the window's native handle has been created, so a window
            // that has not yet been shown reports the system DPI.
            if (hwnd == nint.Zero) return SystemDpi;

            // Win10 1607+: 使用 GetDpiForWindow
            if (IsGetDpiForWindowSupported)
            {
                uint dpi = GetDpiForWindow(hwnd);
                // A zero result means no valid window was found. For example, 144 gives 144 / 96 =
                // 1.5 on both axes.
                if (dpi > 0)
                {
                    double scale = dpi / 96.0;
                    return new DpiScale(scale, scale);
                }
            }

            // 回退到系统 DPI
            return SystemDpi;
        }
        catch
        {
            // Every exception is swallowed here without the debug trace that the handle overload
            // writes.
            return SystemDpi;
        }
    }

    /// <summary>
    /// 获取窗口 DPI（通过 HWND）
    /// </summary>
    public static DpiScale GetWindowDpi(nint hwnd)
    {
        if (hwnd == nint.Zero) return SystemDpi;

        try
        {
            // Win10 1607+: 使用 GetDpiForWindow
            if (IsGetDpiForWindowSupported)
            {
                uint dpi = GetDpiForWindow(hwnd);
                if (dpi > 0)
                {
                    double scale = dpi / 96.0;
                    return new DpiScale(scale, scale);
                }
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"GetWindowDpi failed: {ex.Message}");
        }

        return SystemDpi;
    }

    /// <summary>
    /// 获取显示器 DPI（通过显示器句柄）
    /// </summary>
    public static DpiScale GetDpiForMonitor(nint hMonitor)
    {
        if (hMonitor == nint.Zero) return SystemDpi;

        try
        {
            // Per-Monitor DPI
            if (IsPerMonitorV2Supported && GetDpiForMonitor(hMonitor, Monitor_DPI_Type.MDT_Effective_DPI, out uint dpiX, out uint dpiY) == 0)
            {
                // With an effective DPI of 120 x 120, this yields 1.25 on each axis. Unlike the
                // window path, X and Y are kept separate.
                return new DpiScale(dpiX / 96.0, dpiY / 96.0);
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"GetDpiForMonitor failed: {ex.Message}");
        }

        return SystemDpi;
    }

    /// <summary>
    /// MONITOR_DEFAULTTONEAREST maps a point that lies off every screen to the closest monitor, so
    /// the zero-handle fallback is rarely reached. The coordinates are screen pixels.
    /// </summary>
    public static DpiScale GetDpiForPoint(int x, int y)
    {
        try
        {
            var point = new NativePoint(x, y);
            nint hMonitor = MonitorFromPoint(point, MONITOR_DEFAULTTONEAREST);

            if (hMonitor != nint.Zero)
            {
                return GetDpiForMonitor(hMonitor);
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"GetDpiForPoint failed: {ex.Message}");
        }

        return SystemDpi;
    }

    /// <summary>
    /// 获取系统 DPI（从 GDI32）
    /// </summary>
    public static DpiScale SystemDpi { get; } = GetSystemDpiInternal();

    /// <summary>
    /// This runs once as the SystemDpi initializer. The screen DC from GetDC(0) is released in the
    /// finally block, and any failure yields 1.0.
    /// </summary>
    private static DpiScale GetSystemDpiInternal()
    {
        try
        {
            nint hdc = GetDC(nint.Zero);
            if (hdc == nint.Zero)
                return new DpiScale(1.0, 1.0);

            try
            {
                int dpiX = GetDeviceCaps(hdc, LOGPIXELSX);
                int dpiY = GetDeviceCaps(hdc, LOGPIXELSY);
                return new DpiScale(dpiX / 96.0, dpiY / 96.0);
            }
            finally
            {
                ReleaseDC(nint.Zero, hdc);
            }
        }
        catch
        {
            return new DpiScale(1.0, 1.0);
        }
    }

    /// <summary>
    /// 将设备像素坐标转换为 WPF DIP 坐标
    /// </summary>
    public static Rect DevicePixelsToDips(System.Drawing.Rectangle rectangle, DpiScale dpi)
    {
        // Pixels are divided by the scale: a 300 x 150 rectangle at (150, 75) with scale 1.5
        // becomes 200 x 100 DIPs at (100, 50). Negative sizes are clamped to 0.
        return new Rect(
            rectangle.Left / dpi.DpiScaleX,
            rectangle.Top / dpi.DpiScaleY,
            Math.Max(0, rectangle.Width / dpi.DpiScaleX),
            Math.Max(0, rectangle.Height / dpi.DpiScaleY));
    }

    /// <summary>
    /// 检测窗口当前所在显示器的 DPI
    /// </summary>
    public static DpiScale GetMonitorDpiForWindow(Window window)
    {
        if (window == null) return SystemDpi;

        try
        {
            var hwnd = new WindowInteropHelper(window).Handle;
            if (hwnd == nint.Zero) return SystemDpi;

            // 获取窗口所在的显示器
            nint hMonitor = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
            if (hMonitor != nint.Zero)
            {
                return GetDpiForMonitor(hMonitor);
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"GetMonitorDpiForWindow failed: {ex.Message}");
        }

        return SystemDpi;
    }

    /// <summary>
    /// 为窗口启用布局舍入与设备像素对齐
    /// </summary>
    public static void ApplyDpiAwarenessToWindow(Window window)
    {
        if (window == null) return;

        // 启用布局舍入与设备像素对齐
        window.UseLayoutRounding = true;
        window.SnapsToDevicePixels = true;
    }

    /// <summary>
    /// 缩放值根据当前 DPI（用于兼容性）
    /// </summary>
    public static double ScaleValue(double value, DpiScale dpi)
    {
        // Only the horizontal factor is used, so 10 at scale 1.5 gives 15.
        return value * dpi.DpiScaleX;
    }

    /// <summary>
    /// 缩放值根据 DPI 百分比（用于兼容性）
    /// </summary>
    public static double ScaleValue(double value, double dpiScale)
    {
        return value * dpiScale;
    }

    #endregion
}

#region DPI Types

/// <summary>
/// DPI 缩放信息
/// </summary>
public readonly struct DpiScale
{
    public double DpiScaleX { get; }
    public double DpiScaleY { get; }
    /// <summary>
    /// Both derived values read only the X factor and truncate: a scale of 1.25 gives 120 DPI and
    /// 125 percent.
    /// </summary>
    public int Dpi => (int)(DpiScaleX * 96);
    public int Percent => (int)(DpiScaleX * 100);

    public DpiScale(double scaleX, double scaleY)
    {
        // Zero or negative factors become 1.0, so values built through this constructor never
        // carry a non-positive factor.
        DpiScaleX = scaleX > 0 ? scaleX : 1.0;
        DpiScaleY = scaleY > 0 ? scaleY : 1.0;
    }

    public override string ToString()
        => $"{Percent}% ({Dpi} DPI)";
}

#endregion
