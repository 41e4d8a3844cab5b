/*
 * Draws a ten-slice horizontal level meter on a WPF Canvas from a 0–1 fill fraction. It keeps one
 * set of Rectangle slices and brushes per canvas and reuses them on every call. Draw attaches
 * those slices, turns the canvas size and DPI into a pixel-snapped layout key, and repositions
 * slices only when that key changes. It then recolors the slices in place: active slices take a
 * green, yellow, orange or red band by position unless one override color is given, and inactive
 * slices get a fixed dark fill with a border.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace ResourceRadar.Toolbar;

/// <summary>
/// The only instance state is the canvas-to-visual map. If another instance has drawn on the same
/// canvas, this instance replaces that canvas's children with its own slices.
/// </summary>
internal sealed class HorizontalBarRenderer
{
    internal const int SegmentCount = 10;
    private const double DefaultBarWidth = 39.0;
    private const double DefaultBarHeight = 10.0;
    private const double SliceGap = 1.0;
    private const double InactiveBorderThickness = 1.0;
    /// <summary>
    /// Fractions below 1% light no slice. At or above it, at least one slice lights.
    /// </summary>
    private const double MinimumVisibleActiveFillPercent = 0.01;
    /// <summary>
    /// Lets values that land a hair under a threshold or a .5 midpoint through float-to-double
    /// conversion still count as reaching it.
    /// </summary>
    private const double SliceRoundingEpsilon = 0.000001;
    private static readonly SlicePalette DefaultPalette = new(
        InactiveFillColor: Color.FromRgb(35, 40, 48),
        InactiveBorderColor: Color.FromRgb(43, 49, 58),
        GreenColor: Color.FromRgb(0, 255, 100),
        YellowColor: Color.FromRgb(255, 220, 0),
        OrangeColor: Color.FromRgb(255, 140, 0),
        RedColor: Color.FromRgb(255, 60, 60));

    /// <summary>
    /// Keyed by canvas reference. An entry is created on the first Draw for a canvas and reused
    /// afterwards.
    /// </summary>
    private readonly Dictionary<Canvas, HorizontalBarVisual> _visualByCanvas = [];

    public void Draw(Canvas canvas, float percent, MetricColorPaletteSettings? palette = null, Color? activeColorOverride = null)
    {
        if (canvas == null)
        {
            return;
        }

        var visual = GetOrCreateVisual(canvas);
        ApplyCanvasRenderOptions(canvas);
        EnsureRetainedVisualsAttached(canvas, visual);

        var barWidth = GetCanvasLength(canvas.Width, DefaultBarWidth);
        var barHeight = GetCanvasLength(canvas.Height, DefaultBarHeight);
        var dpiScale = GetDpiScale(canvas);
        var paletteSnapshot = CreatePalette(palette);
        var renderKey = CreateRenderKey(barWidth, barHeight, dpiScale, paletteSnapshot);

        // Geometry is only recomputed when the render key differs from the stored one, so repeated
        // draws at the same size only touch brushes.
        UpdateSliceGeometry(visual, renderKey);
        // A hidden canvas, or one not yet in a presentation source, is drawn with every slice
        // inactive.
        var activeSliceCount = CanRenderActiveSlices(canvas)
            ? ResolveActiveSliceCount(percent)
            : 0;
        UpdateSliceBrushes(visual, activeSliceCount, renderKey.Palette, activeColorOverride);
    }

    internal static int ResolveActiveSliceCount(float percent)
    {
        var normalized = NormalizeFillPercent(percent);
        if (normalized + SliceRoundingEpsilon < MinimumVisibleActiveFillPercent)
        {
            return 0;
        }

        // Scales to tenths and rounds half away from zero. 0.34 gives 3. 0.35f is 3.4999999 as a
        // double, and the epsilon lifts it to 3.5000009, which gives 4.
        var activeSlices = (int)Math.Round(
            normalized * DefaultBarHeight + SliceRoundingEpsilon,
            MidpointRounding.AwayFromZero);
        // 0.02 rounds to 0 but still shows one slice. Max and Clamp keep the result within 1..10.
        return Math.Clamp(Math.Max(1, activeSlices), 1, SegmentCount);
    }

    /// <summary>
    /// Returns the color of the topmost lit slice, so a 0.7 fraction (7 slices, index 6) gives
    /// orange. Below the 1% threshold it gives green.
    /// </summary>
    internal static Color ResolveValueTextColor(float percent, MetricColorPaletteSettings? palette = null)
    {
        var paletteSnapshot = CreatePalette(palette);
        var activeSlices = ResolveActiveSliceCount(percent);
        return activeSlices <= 0
            ? paletteSnapshot.GreenColor
            : ResolveActiveSliceColor(activeSlices - 1, paletteSnapshot);
    }

    /// <summary>
    /// Computes layout without a canvas. The default palette is passed only to complete the key and
    /// has no effect on positions.
    /// </summary>
    internal static PixelSliceLayout[] ResolveSliceLayouts(double width, double height, double dpiScaleX, double dpiScaleY)
    {
        var dpiScale = new CanvasDpiScale(dpiScaleX, dpiScaleY);
        return ResolveSliceLayouts(CreateRenderKey(
            GetCanvasLength(width, DefaultBarWidth),
            GetCanvasLength(height, DefaultBarHeight),
            dpiScale,
            DefaultPalette));
    }

    private HorizontalBarVisual GetOrCreateVisual(Canvas canvas)
    {
        if (_visualByCanvas.TryGetValue(canvas, out var visual))
        {
            return visual;
        }

        visual = new HorizontalBarVisual();
        _visualByCanvas[canvas] = visual;
        return visual;
    }

    private static void ApplyCanvasRenderOptions(Canvas canvas)
    {
        canvas.SnapsToDevicePixels = true;
        canvas.ClipToBounds = true;
        RenderOptions.SetEdgeMode(canvas, EdgeMode.Aliased);
    }

    private static void EnsureRetainedVisualsAttached(Canvas canvas, HorizontalBarVisual visual)
    {
        // Skips rebuilding when the canvas already holds exactly this visual's ten slices in
        // order. Anything else, including extra children, causes a clear and re-add.
        if (CanvasHasOrderedRetainedVisuals(canvas, visual))
        {
            return;
        }

        canvas.Children.Clear();
        foreach (var slice in visual.Slices)
        {
            canvas.Children.Add(slice);
        }
    }

    private static bool CanvasHasOrderedRetainedVisuals(Canvas canvas, HorizontalBarVisual visual)
    {
        if (canvas.Children.Count != visual.Slices.Length)
        {
            return false;
        }

        for (var index = 0; index < visual.Slices.Length; index++)
        {
            if (!ReferenceEquals(canvas.Children[index], visual.Slices[index]))
            {
                return false;
            }
        }

        return true;
    }

    private static void UpdateSliceGeometry(HorizontalBarVisual visual, in SliceRenderKey renderKey)
    {
        // Record equality compares pixel sizes, gap, both scales and the palette, so a palette
        // change also triggers a relayout. A new visual's null key never matches.
        if (visual.RenderKey == renderKey)
        {
            return;
        }

        var layouts = ResolveSliceLayouts(renderKey);
        for (var index = 0; index < visual.Slices.Length; index++)
        {
            var slice = visual.Slices[index];
            var layout = layouts[index];

            // Layout is computed in device pixels and divided by the DPI scale to get the
            // device-independent units the Canvas uses.
            slice.Width = layout.WidthPixels / renderKey.ScaleX;
            slice.Height = layout.HeightPixels / renderKey.ScaleY;
            Canvas.SetLeft(slice, layout.LeftPixels / renderKey.ScaleX);
            Canvas.SetTop(slice, 0.0);
        }

        visual.RenderKey = renderKey;
    }

    private static void UpdateSliceBrushes(
        HorizontalBarVisual visual,
        int activeSliceCount,
        SlicePalette palette,
        Color? activeColorOverride)
    {
        // Brushes are mutated in place rather than replaced, and a color is only assigned when it
        // differs from the current one.
        for (var index = 0; index < visual.SliceBrushes.Length; index++)
        {
            var isActive = index < activeSliceCount;
            // An override color paints every active slice the same, bypassing the position bands.
            var color = index < activeSliceCount
                ? activeColorOverride ?? ResolveActiveSliceColor(index, palette)
                : palette.InactiveFillColor;
            var brush = visual.SliceBrushes[index];
            if (brush.Color != color)
            {
                brush.Color = color;
            }

            var slice = visual.Slices[index];
            if (isActive)
            {
                // Active slices have no stroke. Only inactive slices get the border, so a lit
                // slice fills its full rectangle.
                slice.Stroke = null;
                slice.StrokeThickness = 0.0;
                continue;
            }

            var borderBrush = visual.SliceBorderBrushes[index];
            if (borderBrush.Color != palette.InactiveBorderColor)
            {
                borderBrush.Color = palette.InactiveBorderColor;
            }

            slice.Stroke = borderBrush;
            slice.StrokeThickness = InactiveBorderThickness;
        }
    }

    private static PixelSliceLayout[] ResolveSliceLayouts(SliceRenderKey renderKey)
    {
        var gapPixels = renderKey.GapPixels;
        // Gaps may take only the width beyond ten pixels, so each slice keeps at least one pixel.
        // At 39 px with a 1 px gap, gaps take 9 and the slices share 30.
        var totalGapWidth = Math.Min(gapPixels * (SegmentCount - 1), Math.Max(0, renderKey.PixelWidth - SegmentCount));
        var sliceLane = Math.Max(SegmentCount, renderKey.PixelWidth - totalGapWidth);
        var layouts = new PixelSliceLayout[SegmentCount];

        for (var index = 0; index < SegmentCount; index++)
        {
            // Splits the lane into ten rounded shares, so widths can differ by a pixel while
            // slices stay adjacent. A 30 px lane gives 3 px each.
            var relativeLeft = (int)Math.Round(index * sliceLane / DefaultBarHeight);
            var relativeRight = (int)Math.Round((index + 1) * sliceLane / DefaultBarHeight);
            var width = Math.Max(1, relativeRight - relativeLeft);
            // Adds one gap per preceding slice. In the 39 px example, the lefts are 0, 4, 8 … 36
            // and the last slice ends at 39.
            var left = relativeLeft + (index * gapPixels);
            layouts[index] = new PixelSliceLayout(left, width, renderKey.PixelHeight);
        }

        return layouts;
    }

    private static SliceRenderKey CreateRenderKey(
        double width,
        double height,
        CanvasDpiScale dpiScale,
        SlicePalette palette)
    {
        // Sizes round to whole device pixels, never below one. 39 DIPs at 1.25 scale gives 49 px.
        var pixelWidth = Math.Max(1, (int)Math.Round(width * dpiScale.ScaleX));
        var pixelHeight = Math.Max(1, (int)Math.Round(height * dpiScale.ScaleY));
        // The gap scales with DPI but stays at least one pixel: 1.25 gives 1 and 2.0 gives 2.
        var gapPixels = Math.Max(1, (int)Math.Round(SliceGap * dpiScale.ScaleX));
        return new SliceRenderKey(pixelWidth, pixelHeight, gapPixels, dpiScale.ScaleX, dpiScale.ScaleY, palette);
    }

    private static Color ResolveActiveSliceColor(int index, SlicePalette palette)
    {
        // Indices 0–3 are green, 4–5 yellow, 6–7 orange, and 8 and above red.
        return index switch
        {
            < 4 => palette.GreenColor,
            < 6 => palette.YellowColor,
            < 8 => palette.OrangeColor,
            _ => palette.RedColor
        };
    }

    private static SlicePalette CreatePalette(MetricColorPaletteSettings? palette)
    {
        // A null settings object falls back to a fresh default one. The inactive fill and border
        // are always the built-in colors and cannot be configured.
        var normalized = (palette ?? new MetricColorPaletteSettings()).CloneNormalized();
        return new SlicePalette(
            InactiveFillColor: DefaultPalette.InactiveFillColor,
            InactiveBorderColor: DefaultPalette.InactiveBorderColor,
            GreenColor: ParseHexColorOrDefault(normalized.LowColorHex, DefaultPalette.GreenColor),
            YellowColor: ParseHexColorOrDefault(normalized.MediumColorHex, DefaultPalette.YellowColor),
            OrangeColor: ParseHexColorOrDefault(normalized.OrangeColorHex, DefaultPalette.OrangeColor),
            RedColor: ParseHexColorOrDefault(normalized.HighColorHex, DefaultPalette.RedColor));
    }

    private static Color ParseHexColorOrDefault(string rawHex, Color fallback)
    {
        // Each band color falls back separately, so one bad hex value leaves the other bands as
        // configured.
        if (!MetricColorPaletteSettings.TryNormalizeHexColor(rawHex, out var normalizedHex))
        {
            return fallback;
        }

        try
        {
            // Reads three two-digit hex pairs after the first character, giving an opaque color. A
            // normalized string that doesn't have that shape throws, and the catch returns the
            // fallback.
            var red = Convert.ToByte(normalizedHex.Substring(1, 2), 16);
            var green = Convert.ToByte(normalizedHex.Substring(3, 2), 16);
            var blue = Convert.ToByte(normalizedHex.Substring(5, 2), 16);
            return Color.FromRgb(red, green, blue);
        }
        catch (Exception)
        {
            return fallback;
        }
    }

    private static CanvasDpiScale GetDpiScale(Canvas canvas)
    {
        var source = PresentationSource.FromVisual(canvas);
        // A canvas not yet attached to a window has no composition target and is laid out at scale
        // 1.0.
        if (source?.CompositionTarget == null)
        {
            return new CanvasDpiScale(1.0, 1.0);
        }

        // The device transform's diagonal holds the DPI scale, for example 1.5 at 144 DPI.
        var matrix = source.CompositionTarget.TransformToDevice;
        return new CanvasDpiScale(matrix.M11, matrix.M22);
    }

    private static double GetCanvasLength(double value, double fallback)
    {
        // An unset WPF Width or Height is NaN, so this also covers canvases sized only by layout.
        return !double.IsFinite(value) || value <= 0
            ? fallback
            : value;
    }

    private static double NormalizeFillPercent(float percent)
    {
        // NaN, infinities, zero and negatives all read as empty. Values above 1 are clamped, so 50
        // counts as full.
        if (!float.IsFinite(percent) || percent <= 0f)
        {
            return 0.0;
        }

        return Math.Clamp(percent, 0f, 1f);
    }

    private static bool CanRenderActiveSlices(Canvas canvas)
    {
        return canvas.IsVisible && PresentationSource.FromVisual(canvas) != null;
    }

    /// <summary>
    /// Positions in device pixels. Every slice's top is at 0.
    /// </summary>
    internal readonly record struct PixelSliceLayout(int LeftPixels, int WidthPixels, int HeightPixels);

    /// <summary>
    /// Everything that affects slice geometry. When it is unchanged, Draw skips repositioning.
    /// </summary>
    private readonly record struct SliceRenderKey(
        int PixelWidth,
        int PixelHeight,
        int GapPixels,
        double ScaleX,
        double ScaleY,
        SlicePalette Palette);

    private readonly record struct SlicePalette(
        Color InactiveFillColor,
        Color InactiveBorderColor,
        Color GreenColor,
        Color YellowColor,
        Color OrangeColor,
        Color RedColor);

    private readonly record struct CanvasDpiScale
    {
        public CanvasDpiScale(double scaleX, double scaleY)
        {
            // A zero, negative or NaN scale falls back to 1.0, so later divisions by the scale
            // stay finite.
            ScaleX = scaleX > 0 ? scaleX : 1.0;
            ScaleY = scaleY > 0 ? scaleY : 1.0;
        }

        public double ScaleX { get; }

        public double ScaleY { get; }
    }

    /// <summary>
    /// Ten rectangles, each with its own fill and border brush, created once per canvas. Slice i
    /// always uses brushes i, so they can be recolored without allocating.
    /// </summary>
    private sealed class HorizontalBarVisual
    {
        public HorizontalBarVisual()
        {
            Slices = new Rectangle[SegmentCount];
            SliceBrushes = new SolidColorBrush[SegmentCount];
            SliceBorderBrushes = new SolidColorBrush[SegmentCount];
            for (var index = 0; index < SegmentCount; index++)
            {
                var sliceBrush = new SolidColorBrush(DefaultPalette.InactiveFillColor);
                var borderBrush = new SolidColorBrush(DefaultPalette.InactiveBorderColor);
                var slice = new Rectangle
                {
                    RadiusX = 0.0,
                    RadiusY = 0.0,
                    StrokeThickness = 0.0,
                    Fill = sliceBrush,
                    SnapsToDevicePixels = true
                };
                RenderOptions.SetEdgeMode(slice, EdgeMode.Aliased);

                Slices[index] = slice;
                SliceBrushes[index] = sliceBrush;
                SliceBorderBrushes[index] = borderBrush;
            }
        }

        public Rectangle[] Slices { get; }
        public SolidColorBrush[] SliceBrushes { get; }
        public SolidColorBrush[] SliceBorderBrushes { get; }
        /// <summary>
        /// Null until the first geometry pass. It then holds the key that the current positions
        /// were computed from.
        /// </summary>
        public SliceRenderKey? RenderKey { get; set; }
    }
}
