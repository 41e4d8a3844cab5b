/*
 * Draws a 32×32 radar icon in memory and returns it as an Icon. The rings, sweep line and blip are
 * painted onto a transparent bitmap, converted to a native icon handle, and cloned so the handle
 * can be freed before the method returns.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using DrawingColor = System.Drawing.Color;
using DrawingPen = System.Drawing.Pen;
using DrawingPoint = System.Drawing.Point;

namespace ResourceRadar.Tray;

/// <summary>
/// Draws the application icon (a radar sweep on the toolbar's dark background) in code; no icon asset ships.
/// </summary>
internal static class IconGenerator
{
    /// <summary>
    /// Every shape coordinate below assumes a 32-pixel square.
    /// </summary>
    private const int IconSize = 32;

    public static Icon CreateAppIcon()
    {
        using var bitmap = new Bitmap(IconSize, IconSize);
        using (var graphics = Graphics.FromImage(bitmap))
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.Clear(DrawingColor.Transparent);

            using var background = new SolidBrush(DrawingColor.FromArgb(16, 16, 32));
            // The 1-pixel inset leaves a 30-pixel disc that fits inside the bitmap with
            // anti-aliased edges.
            graphics.FillEllipse(background, 1, 1, IconSize - 2, IconSize - 2);

            using var ring = new DrawingPen(DrawingColor.FromArgb(0, 255, 100), 2f);
            graphics.DrawEllipse(ring, 2, 2, IconSize - 5, IconSize - 5);
            // Draws the outer ring over pixels 2 to 29 and the inner ring over 9 to 22 (a width of
            // 32 − 19 = 13).
            graphics.DrawEllipse(ring, 9, 9, IconSize - 19, IconSize - 19);

            var center = new DrawingPoint(IconSize / 2, IconSize / 2);
            using var sweep = new DrawingPen(DrawingColor.FromArgb(255, 220, 0), 2.5f);
            // The sweep runs from the centre (16, 16) to (25, 6), toward the upper right.
            graphics.DrawLine(sweep, center, new DrawingPoint(IconSize - 7, 6));

            using var blip = new SolidBrush(DrawingColor.FromArgb(255, 60, 60));
            graphics.FillEllipse(blip, 19, 17, 5, 5);
        }

        // GetHicon creates a native icon handle that the caller must free.
        var iconHandle = bitmap.GetHicon();
        try
        {
            using var borrowedIcon = Icon.FromHandle(iconHandle);
            // Icon.FromHandle does not own the handle, so the clone is returned instead. The clone
            // stays usable after DestroyIcon frees the handle, and the caller owns it.
            return (Icon)borrowedIcon.Clone();
        }
        finally
        {
            DestroyIcon(iconHandle);
        }
    }

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr handle);
}
