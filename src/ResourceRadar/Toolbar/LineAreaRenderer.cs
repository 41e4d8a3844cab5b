/*
 * Draws small line-and-area charts of metric history onto WPF canvases and works out the vertical
 * scale they are drawn against. A history is fetched from a buffer, and peaks are kept by letting
 * rises show at once while falls ease out; LineAreaRenderer then maps values read as percentages
 * of the height to points, reusing one set of shapes per canvas and re-attaching them only when
 * the canvas children no longer match. PersistedLineAreaScaleController rounds observations up to
 * nice steps. It keeps a per-source learned floor that grows after a steady higher level and
 * decays after a long lull, plus a recent peak that steps down every few seconds.
 * IoLineAreaRenderScaleResolver combines a controller scale with the buffers' visible maximum, and
 * IoLineAreaRenderScaleState can ease that scale downward while letting it rise at once.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using WpfApplication = System.Windows.Application;
using WpfWindow = System.Windows.Window;
using WpfRectangle = System.Windows.Shapes.Rectangle;
using WinFormsNotifyIcon = System.Windows.Forms.NotifyIcon;
using WinFormsToolTip = System.Windows.Forms.ToolTip;
using WpfBrush = System.Windows.Media.Brush;
using WpfOrientation = System.Windows.Controls.Orientation;

#pragma warning disable CS0169 // Field is never used

namespace ResourceRadar.Toolbar
{
    /// <summary>
    /// Builds the history a chart is drawn from: it fetches the buffer's values scaled against a
    /// given maximum, then smooths them in place so drops linger while rises do not.
    /// </summary>
    internal static class IoLineAreaRenderHistoryBuilder
    {
        /// <summary>
        /// Weight given to a sample that is at or above the running value; 1 means a rise is taken
        /// in full, so peaks are never cut.
        /// </summary>
        private const float RiseAlpha = 1.0f;
        /// <summary>
        /// Weight given to a sample below the running value, so each falling step closes only 35%
        /// of the gap.
        /// </summary>
        private const float FallAlpha = 0.35f;

        /// <summary>
        /// Fills target from the buffer first and then smooths it; the smoothing step depends on
        /// target already holding the whole window.
        /// </summary>
        public static void BuildNormalizedHistory(
            MetricDataBuffer buffer,
            float effectiveMax,
            List<float> target)
        {
            buffer.CopyNormalizedTo(target, effectiveMax);
            ApplyPeakPreservingSmoothing(target);
        }

        /// <summary>
        /// Runs a one-pass asymmetric filter from oldest to newest. Example: [0, 100, 0] becomes
        /// [0, 100, 65], because the last step is 100 + (0 - 100) * 0.35.
        /// </summary>
        private static void ApplyPeakPreservingSmoothing(List<float> target)
        {
            // A single sample or an empty list has nothing to smooth.
            if (target.Count < 2)
            {
                return;
            }

            // The first sample seeds the filter and is left unchanged.
            float smoothed = target[0];
            for (int i = 1; i < target.Count; i++)
            {
                float target_value = target[i];
                float alpha = target_value >= smoothed ? RiseAlpha : FallAlpha;
                // Each result feeds the next step, so a spike decays over the samples after it
                // rather than vanishing after one.
                smoothed += (target_value - smoothed) * alpha;
                target[i] = smoothed;
            }
        }
    }

    /// <summary>
    /// Picks the scale a chart is drawn against, taking the larger of the controller's scale and a
    /// scale that fits what the two buffers currently hold, so a fresh spike is never clipped while
    /// it waits for the controller to catch up.
    /// </summary>
    internal static class IoLineAreaRenderScaleResolver
    {
        public static float Resolve(
            float controllerScale,
            MetricDataBuffer firstBuffer,
            MetricDataBuffer secondBuffer,
            float minimumScale)
        {
            // Same as the overload below with no display state, so the result is the raw target
            // and is not eased.
            return Resolve(controllerScale, firstBuffer, secondBuffer, minimumScale, null);
        }

        /// <summary>
        /// Example: minimum 1, controller scale 5 and a largest raw value of 8 across both buffers:
        /// 8 expands to 10, so the target is max(5, 10) = 10. A display state, if given, may hold
        /// the scale higher while it eases down.
        /// </summary>
        public static float Resolve(
            float controllerScale,
            MetricDataBuffer firstBuffer,
            MetricDataBuffer secondBuffer,
            float minimumScale,
            IoLineAreaRenderScaleState? displayScaleState)
        {
            // An invalid minimum (NaN, infinite, zero or negative) falls back to 1.
            float baseScale = NormalizeScale(minimumScale, 1f);
            float visibleHistoryScale = ResolveVisibleHistoryScale(
                Math.Max(firstBuffer.GetCurrentMaxRaw(), secondBuffer.GetCurrentMaxRaw()),
                baseScale);
            // An invalid controller scale falls back to the minimum, so the result never drops
            // below it.
            float targetScale = Math.Max(NormalizeScale(controllerScale, baseScale), visibleHistoryScale);
            // Without a display state the target is returned as is.
            return displayScaleState?.Resolve(targetScale, baseScale) ?? targetScale;
        }

        /// <summary>
        /// Returns the minimum while the visible maximum stays within it, and otherwise rounds the
        /// maximum with headroom up to a nice step, in the same way the controller rounds its own
        /// observations.
        /// </summary>
        internal static float ResolveVisibleHistoryScale(float visibleMax, float minimumScale)
        {
            float baseScale = NormalizeScale(minimumScale, 1f);
            // A negative maximum is treated as zero, so it resolves to the minimum.
            float normalizedVisibleMax = Math.Max(0f, visibleMax);
            // The small tolerance keeps a maximum that equals the minimum up to float error from
            // being expanded.
            if (normalizedVisibleMax <= baseScale + 0.0001f)
            {
                return baseScale;
            }

            // Expose the same sparse-spike floor that autoscale uses to a
            // currently visible hot row before the next controller tick.
            return PersistedLineAreaScaleController.ExpandScale(
                normalizedVisibleMax,
                baseScale);
        }

        /// <summary>
        /// Accepts only finite positive scales and returns the fallback for anything else.
        /// </summary>
        private static float NormalizeScale(float value, float fallback)
        {
            if (!float.IsNaN(value) && !float.IsInfinity(value) && value > 0f)
            {
                return value;
            }

            return fallback;
        }
    }

    /// <summary>
    /// Display-side smoothing of a scale: it jumps straight up to a higher target but approaches a
    /// lower one gradually, one step per Resolve call.
    /// </summary>
    internal sealed class IoLineAreaRenderScaleState
    {
        /// <summary>
        /// Share of the remaining gap closed on each downward call.
        /// </summary>
        private const float FallAlpha = 0.25f;
        /// <summary>
        /// False until the first Resolve call and again after Reset, so the first target is taken
        /// as is.
        /// </summary>
        private bool _initialized;

        public float CurrentScale { get; private set; }

        /// <summary>
        /// Example: current 100 and target 20 give 80, then 65, then 53.75 on later calls. A target
        /// at or above the current value replaces it at once.
        /// </summary>
        public float Resolve(float targetScale, float minimumScale)
        {
            // Invalid minimum and target values fall back as in the resolver: to 1 and to the
            // minimum in turn.
            float baseScale = NormalizeScale(minimumScale, 1f);
            float normalizedTarget = NormalizeScale(targetScale, baseScale);

            // A higher target means data will clip against the current display
            // scale, so the curve scale must attack immediately.
            if (!_initialized || normalizedTarget >= CurrentScale - 0.0001f)
            {
                // Taking the target directly both initializes the state and handles any rise, so
                // data is never drawn above the top of the chart.
                CurrentScale = normalizedTarget;
                _initialized = true;
                return CurrentScale;
            }

            CurrentScale += (normalizedTarget - CurrentScale) * FallAlpha;
            // Keeps the eased value from landing below the target through float rounding.
            if (CurrentScale < normalizedTarget)
            {
                CurrentScale = normalizedTarget;
            }

            return CurrentScale;
        }

        /// <summary>
        /// Makes the next Resolve adopt its target directly, with no easing from the old value.
        /// </summary>
        public void Reset()
        {
            _initialized = false;
            CurrentScale = 0f;
        }

        private static float NormalizeScale(float value, float fallback)
        {
            if (!float.IsNaN(value) && !float.IsInfinity(value) && value > 0f)
            {
                return value;
            }

            return fallback;
        }
    }

    /// <summary>
    /// Hands out one frozen SolidColorBrush per distinct ARGB color, so repeated draws with the
    /// same colors share brush instances rather than allocating new ones.
    /// </summary>
    internal sealed class LineAreaBrushCache
    {
        /// <summary>
        /// The fill brush is the given color with its alpha replaced, so it shares cache entries
        /// with any stroke of that exact ARGB value.
        /// </summary>
        public SolidColorBrush GetFillBrush(Color color, byte alpha)
        {
            return GetOrCreateBrush(Color.FromArgb(alpha, color.R, color.G, color.B));
        }

        public SolidColorBrush GetStrokeBrush(Color color)
        {
            return GetOrCreateBrush(color);
        }

        /// <summary>
        /// Looks the color up by its packed ARGB key and creates, freezes and stores a brush only
        /// on a miss; the shown code only adds entries, so the cache grows with each new color.
        /// </summary>
        private SolidColorBrush GetOrCreateBrush(Color color)
        {
            uint colorKey = PackColor(color);
            if (_brushByColor.TryGetValue(colorKey, out var cachedBrush))
            {
                return cachedBrush;
            }

            SolidColorBrush brush = CreateFrozenBrush(color);
            _brushByColor.Add(colorKey, brush);
            return brush;
        }

        /// <summary>
        /// One frozen, faint white brush shared by the grid lines of every canvas.
        /// </summary>
        public static SolidColorBrush SharedGridBrush { get; } = CreateFrozenBrush(Color.FromArgb(0x19, 0xFF, 0xFF, 0xFF));

        /// <summary>
        /// Frozen brushes cannot be changed afterwards, which lets one instance be shared by many
        /// shapes; callers must swap brushes instead of setting Color.
        /// </summary>
        private static SolidColorBrush CreateFrozenBrush(Color color)
        {
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Packs A, R, G and B into one 32-bit key, one byte each from high to low, so every
        /// distinct color maps to a distinct key.
        /// </summary>
        private static uint PackColor(Color color)
        {
            return ((uint)color.A << 24)
                | ((uint)color.R << 16)
                | ((uint)color.G << 8)
                | color.B;
        }

        private readonly Dictionary<uint, SolidColorBrush> _brushByColor = new();
    }

    /// <summary>
    /// Holds the shapes that are reused for one canvas: seven grid lines and one or two series,
    /// each with a fill, a stroke and a latest-point dot, plus the fixed order in which they are
    /// added to the canvas.
    /// </summary>
    internal sealed class LineAreaCanvasVisualState
    {
        /// <summary>
        /// Lines are placed at each eighth of the height from 1/8 to 7/8, which gives seven.
        /// </summary>
        public const int GridLineCount = 7;

        /// <summary>
        /// The topology is fixed for the life of the state; the renderer creates a new state when a
        /// canvas is drawn with the other topology.
        /// </summary>
        public LineAreaCanvasVisualState(LineAreaCanvasTopology topology)
        {
            Topology = topology;
            GridBrush = LineAreaBrushCache.SharedGridBrush;
            GridLines = CreateGridLines(GridBrush);

            PrimarySeries = new LineAreaSeriesVisual();
            var renderSeriesOrder = new List<LineAreaSeriesVisual>(capacity: 2);
            // The secondary series goes first in render order, so the primary series is added
            // later and drawn on top of it.
            if (topology == LineAreaCanvasTopology.DualSeries)
            {
                SecondarySeries = new LineAreaSeriesVisual();
                renderSeriesOrder.Add(SecondarySeries);
            }
            renderSeriesOrder.Add(PrimarySeries);
            RenderSeriesOrder = renderSeriesOrder;
            // Built once here, so the list order is the z-order the renderer compares against and
            // restores.
            OrderedVisuals = BuildOrderedVisuals(GridLines, RenderSeriesOrder);
        }

        public LineAreaCanvasTopology Topology { get; }

        public SolidColorBrush GridBrush { get; }

        public IReadOnlyList<Line> GridLines { get; }

        public LineAreaSeriesVisual PrimarySeries { get; }

        public LineAreaSeriesVisual? SecondarySeries { get; }

        public IReadOnlyList<LineAreaSeriesVisual> RenderSeriesOrder { get; }

        public IReadOnlyList<Shape> OrderedVisuals { get; }

        /// <summary>
        /// All lines share the one grid brush; their coordinates stay at zero until the renderer
        /// sets them.
        /// </summary>
        private static IReadOnlyList<Line> CreateGridLines(SolidColorBrush gridBrush)
        {
            var gridLines = new List<Line>(GridLineCount);
            for (int i = 0; i < GridLineCount; i++)
            {
                gridLines.Add(new Line
                {
                    Stroke = gridBrush,
                    StrokeThickness = 0.5
                });
            }

            return gridLines;
        }

        /// <summary>
        /// Orders grid lines first, then per series the fill, stroke and dot, so each series' line
        /// and dot sit over its own area. The count is 7 + 3 × series: 10 for one series, 13 for
        /// two.
        /// </summary>
        private static IReadOnlyList<Shape> BuildOrderedVisuals(
            IReadOnlyList<Line> gridLines,
            IReadOnlyList<LineAreaSeriesVisual> renderSeriesOrder)
        {
            var orderedVisuals = new List<Shape>(gridLines.Count + (renderSeriesOrder.Count * 3));
            for (int i = 0; i < gridLines.Count; i++)
            {
                orderedVisuals.Add(gridLines[i]);
            }

            for (int i = 0; i < renderSeriesOrder.Count; i++)
            {
                LineAreaSeriesVisual series = renderSeriesOrder[i];
                orderedVisuals.Add(series.FillShape);
                orderedVisuals.Add(series.StrokeShape);
                orderedVisuals.Add(series.LatestDot);
            }

            return orderedVisuals;
        }
    }

    /// <summary>
    /// The shapes for one plotted series. The fill polygon and stroke polyline are bound to point
    /// collections that are edited in place, so each redraw changes the existing shapes instead of
    /// creating new ones.
    /// </summary>
    internal sealed class LineAreaSeriesVisual
    {
        public LineAreaSeriesVisual()
        {
            // These starting brushes are not frozen, which lets the single-series draw path set
            // their Color directly; the dual path replaces them with frozen cached brushes through
            // SetBrushes.
            FillBrush = new SolidColorBrush(Colors.Transparent);
            StrokeBrush = new SolidColorBrush(Colors.Transparent);

            // Created once and shared with the shapes below, so clearing and refilling them
            // updates what is drawn.
            AreaPoints = new PointCollection();
            LinePoints = new PointCollection();

            FillShape = new Polygon
            {
                Points = AreaPoints
            };

            StrokeShape = new Polyline
            {
                Points = LinePoints,
                StrokeLineJoin = PenLineJoin.Round
            };

            LatestDot = new Ellipse
            {
                Width = 3,
                Height = 3
            };

            // Applies the brushes at once so the shapes have a fill and stroke before the first
            // draw.
            SetBrushes(FillBrush, StrokeBrush);
        }

        public SolidColorBrush FillBrush { get; private set; }

        public SolidColorBrush StrokeBrush { get; private set; }

        public PointCollection AreaPoints { get; }

        public PointCollection LinePoints { get; }

        public Polygon FillShape { get; }

        public Polyline StrokeShape { get; }

        public Ellipse LatestDot { get; }

        /// <summary>
        /// The dot uses the stroke brush, so it always matches the line color. A series given
        /// frozen brushes here must not later have those brushes' Color changed.
        /// </summary>
        public void SetBrushes(SolidColorBrush fillBrush, SolidColorBrush strokeBrush)
        {
            FillBrush = fillBrush;
            StrokeBrush = strokeBrush;

            FillShape.Fill = fillBrush;
            StrokeShape.Stroke = strokeBrush;
            LatestDot.Fill = strokeBrush;
        }
    }

    /// <summary>
    /// Draws one or two series onto a canvas, keeping one visual state per canvas and updating its
    /// shapes in place on each call.
    /// </summary>
    internal sealed class LineAreaRenderer
    {
        /// <summary>
        /// Alpha applied to the fill color of every series, so the area is a faint tint under its
        /// line.
        /// </summary>
        private const byte PrimarySeriesFillAlpha = 45;
        private const double PrimarySeriesStrokeWidth = 1.2;
        /// <summary>
        /// Scratch list reused by Draw for the buffer's values; its contents are valid only during
        /// a single call.
        /// </summary>
        private readonly List<float> _tempHistory = new(60);
        private readonly LineAreaBrushCache _brushCache = new();
        /// <summary>
        /// Maps each canvas to the shapes it was last drawn with; a canvas drawn with a different
        /// series count gets a new state that replaces the old one.
        /// </summary>
        private readonly Dictionary<Canvas, LineAreaCanvasVisualState> _retainedVisualStateByCanvas = new();

        /// <summary>
        /// Single-series draw: it fetches the buffer's history and redraws the primary series,
        /// changing its brush colors in place.
        /// </summary>
        public void Draw(Canvas canvas, MetricDataBuffer buffer, Color lineColor)
        {
            // The state is ensured before the count check, so a canvas switched to one series
            // swaps state even when there is too little data to draw.
            var retainedVisualState = EnsureRetainedVisualState(canvas, LineAreaCanvasTopology.SingleSeries);
            buffer.CopyNormalizedTo(_tempHistory);
            // Uses the fallback size when the canvas has no explicit size.
            var (w, h) = GetCanvasRenderSize(canvas);

            // At least two points are needed to span the width; with fewer, the canvas is emptied
            // and the retained shapes are re-attached on the next draw that has data.
            if (_tempHistory.Count < 2) { Clear(canvas); return; }

            // Attaching comes before the point updates, but both orders give the same picture
            // because the shapes are edited in place.
            EnsureRetainedVisualsAttached(canvas, retainedVisualState);
            UpdateGrid(retainedVisualState, w, h);
            UpdateSeriesVisual(
                retainedVisualState.PrimarySeries,
                _tempHistory,
                lineColor,
                w,
                h,
                fillAlpha: PrimarySeriesFillAlpha,
                strokeWidth: PrimarySeriesStrokeWidth);
        }

        /// <summary>
        /// Two-series draw from histories the caller has already prepared; both are read as
        /// percentages of the height and plotted against the same vertical range.
        /// </summary>
        public void DrawDualUniform(
            Canvas canvas,
            IReadOnlyList<float> firstHistory,
            IReadOnlyList<float> secondHistory,
            Color firstColor,
            Color secondColor)
        {
            var retainedVisualState = EnsureRetainedVisualState(canvas, LineAreaCanvasTopology.DualSeries);
            var (w, h) = GetCanvasRenderSize(canvas);

            // Both series need at least two points, otherwise nothing is drawn for either.
            if (firstHistory.Count < 2 || secondHistory.Count < 2) { Clear(canvas); return; }

            EnsureRetainedVisualsAttached(canvas, retainedVisualState);
            UpdateGrid(retainedVisualState, w, h);
            // A DualSeries state always has a secondary series, so this throw only guards the
            // invariant. Update order does not set z-order; the order in OrderedVisuals does.
            UpdateRetainedSeriesVisual(
                retainedVisualState.SecondarySeries ?? throw new InvalidOperationException("Dual-series retained state is missing the secondary series."),
                secondHistory,
                secondColor,
                w,
                h,
                fillAlpha: PrimarySeriesFillAlpha,
                strokeWidth: PrimarySeriesStrokeWidth);
            UpdateRetainedSeriesVisual(
                retainedVisualState.PrimarySeries,
                firstHistory,
                firstColor,
                w,
                h,
                fillAlpha: PrimarySeriesFillAlpha,
                strokeWidth: PrimarySeriesStrokeWidth);
        }

        /// <summary>
        /// Removes every child, including the retained shapes; the per-canvas state is kept for
        /// reuse.
        /// </summary>
        public void Clear(Canvas canvas)
        {
            canvas.Children.Clear();
        }

        /// <summary>
        /// Returns null for a canvas that has never been drawn on.
        /// </summary>
        internal LineAreaCanvasVisualState? GetRetainedVisualState(Canvas canvas)
        {
            return _retainedVisualStateByCanvas.TryGetValue(canvas, out var retainedVisualState)
                ? retainedVisualState
                : null;
        }

        /// <summary>
        /// Reuses the stored state only when its topology matches; otherwise it builds a new one
        /// and overwrites the entry, so the old shapes are dropped when the canvas is next
        /// re-attached.
        /// </summary>
        internal LineAreaCanvasVisualState EnsureRetainedVisualState(Canvas canvas, LineAreaCanvasTopology topology)
        {
            if (_retainedVisualStateByCanvas.TryGetValue(canvas, out var retainedVisualState)
                && retainedVisualState.Topology == topology)
            {
                return retainedVisualState;
            }

            retainedVisualState = new LineAreaCanvasVisualState(topology);
            _retainedVisualStateByCanvas[canvas] = retainedVisualState;
            return retainedVisualState;
        }

        /// <summary>
        /// Reads the explicit Width and Height, which are NaN when unset, and not the laid-out
        /// size.
        /// </summary>
        private static (double Width, double Height) GetCanvasRenderSize(Canvas canvas)
        {
            double w = canvas.Width;
            double h = canvas.Height;

            // Missing or non-positive sizes fall back to a 58 × 20 drawing area.
            if (double.IsNaN(w) || w <= 0) w = 58;
            if (double.IsNaN(h) || h <= 0) h = 20;

            return (w, h);
        }

        /// <summary>
        /// Leaves the canvas alone when it already holds exactly the retained shapes in order, so
        /// steady redraws do not rebuild the children list.
        /// </summary>
        private static void EnsureRetainedVisualsAttached(Canvas canvas, LineAreaCanvasVisualState retainedVisualState)
        {
            if (CanvasHasOrderedRetainedVisuals(canvas, retainedVisualState))
            {
                return;
            }

            // Anything else on the canvas, such as after Clear or a topology swap, is removed
            // first, and all retained shapes are then added in z-order.
            canvas.Children.Clear();
            for (int i = 0; i < retainedVisualState.OrderedVisuals.Count; i++)
            {
                canvas.Children.Add(retainedVisualState.OrderedVisuals[i]);
            }
        }

        /// <summary>
        /// Matches by reference and position, so the same shapes in a different order count as a
        /// mismatch.
        /// </summary>
        private static bool CanvasHasOrderedRetainedVisuals(
            Canvas canvas,
            LineAreaCanvasVisualState retainedVisualState)
        {
            if (canvas.Children.Count != retainedVisualState.OrderedVisuals.Count)
            {
                return false;
            }

            for (int i = 0; i < retainedVisualState.OrderedVisuals.Count; i++)
            {
                if (!ReferenceEquals(canvas.Children[i], retainedVisualState.OrderedVisuals[i]))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Places seven horizontal lines across the full width at equal eighths of the height.
        /// </summary>
        private static void UpdateGrid(LineAreaCanvasVisualState retainedVisualState, double w, double h)
        {
            for (int i = 0; i < LineAreaCanvasVisualState.GridLineCount; i++)
            {
                // Example: with h = 20 the lines fall at y = 2.5, 5, 7.5 … 17.5.
                double y = h * (i + 1) / 8d;
                Line gridLine = retainedVisualState.GridLines[i];
                gridLine.X1 = 0;
                gridLine.X2 = w;
                gridLine.Y1 = y;
                gridLine.Y2 = y;
            }
        }

        /// <summary>
        /// Used by the single-series path, which recolors the series' own unfrozen brushes in place
        /// rather than swapping them.
        /// </summary>
        private static void UpdateSeriesVisual(
            LineAreaSeriesVisual series,
            IReadOnlyList<float> normalizedHistory,
            Color color,
            double w,
            double h,
            byte fillAlpha,
            double strokeWidth)
        {
            UpdateSeriesPoints(normalizedHistory, w, h, series.LinePoints, series.AreaPoints);

            // Setting Color here throws if the brush is frozen, which is why this path must never
            // receive brushes from the cache.
            series.FillBrush.Color = Color.FromArgb(fillAlpha, color.R, color.G, color.B);
            series.StrokeBrush.Color = color;
            series.StrokeShape.StrokeThickness = strokeWidth;

            // Callers ensure at least two points, so the last point always exists.
            var latestPt = series.LinePoints[^1];
            // The 3 × 3 dot is offset so its center sits at (X - 1, Y) from the newest point.
            Canvas.SetLeft(series.LatestDot, latestPt.X - 2.5);
            Canvas.SetTop(series.LatestDot, latestPt.Y - 1.5);
        }

        /// <summary>
        /// Used by the dual-series path; it swaps in frozen cached brushes for the color instead of
        /// editing brush colors.
        /// </summary>
        private void UpdateRetainedSeriesVisual(
            LineAreaSeriesVisual series,
            IReadOnlyList<float> normalizedHistory,
            Color color,
            double w,
            double h,
            byte fillAlpha,
            double strokeWidth)
        {
            UpdateSeriesPoints(normalizedHistory, w, h, series.LinePoints, series.AreaPoints);

            // Repeated draws with the same color get back the same brush instances from the cache.
            SolidColorBrush fillBrush = _brushCache.GetFillBrush(color, fillAlpha);
            SolidColorBrush strokeBrush = _brushCache.GetStrokeBrush(color);
            series.SetBrushes(fillBrush, strokeBrush);
            series.StrokeShape.StrokeThickness = strokeWidth;

            var latestPt = series.LinePoints[^1];
            Canvas.SetLeft(series.LatestDot, latestPt.X - 2.5);
            Canvas.SetTop(series.LatestDot, latestPt.Y - 1.5);
        }

        /// <summary>
        /// Rebuilds both point lists from values read as 0–100 percent of the height. The area
        /// polygon gets two extra baseline corners, so it ends up with count + 2 points. Requires
        /// at least two values.
        /// </summary>
        private static void UpdateSeriesPoints(
            IReadOnlyList<float> normalizedHistory,
            double w,
            double h,
            PointCollection linePoints,
            PointCollection areaPoints)
        {
            int count = normalizedHistory.Count;

            // With count points the gaps number count - 1, so the first x is 0 and the last is w;
            // with one value this would divide by zero.
            double step = w / (count - 1);

            linePoints.Clear();
            areaPoints.Clear();
            // Close fill at bottom-left so the area visually sits on the bar baseline.
            areaPoints.Add(new System.Windows.Point(0, h));

            for (int i = 0; i < count; i++)
            {
                double x = i * step;
                // Inverts the y axis so larger values are higher. Example: h = 20 and 50 give y =
                // 10.
                double y = h - (normalizedHistory[i] / 100.0 * h);
                // Keeps the line half a pixel inside the canvas: 100 or more maps to 0.5 and 0 or
                // less maps to h - 0.5.
                y = Math.Max(0.5, Math.Min(h - 0.5, y));
                var pt = new System.Windows.Point(x, y);
                linePoints.Add(pt);
                areaPoints.Add(pt);
            }

            // Close fill at bottom-right.
            areaPoints.Add(new System.Windows.Point(w, h));
        }
    }

    /// <summary>
    /// Turns the configured disk or network name into the key scales are stored under. Blank or
    /// null becomes empty, and anything else is trimmed.
    /// </summary>
    internal static class LineAreaScaleSourceKey
    {
        public static string GetDiskKey(string? configuredDiskInstance)
        {
            return NormalizeSourceKey(configuredDiskInstance);
        }

        public static string GetNetworkKey(string? configuredAdapter)
        {
            return NormalizeSourceKey(configuredAdapter);
        }

        /// <summary>
        /// Uses the same rule as the controller's own key normalization, so a key made here matches
        /// the key it compares and looks up.
        /// </summary>
        private static string NormalizeSourceKey(string? value)
        {
            return string.IsNullOrWhiteSpace(value)
                ? string.Empty
                : value.Trim();
        }
    }

    /// <summary>
    /// Learns the scale one source is drawn against. The learned floor starts from a stored value
    /// per source, rises when a higher rounded level holds steady for 8 seconds, and steps down
    /// after 30 seconds below half of it. A recent peak follows spikes at once and steps down every
    /// 5 seconds. CurrentScale is the larger of the two.
    /// </summary>
    internal sealed class PersistedLineAreaScaleController
    {
        /// <summary>
        /// Observations are padded by 25% before rounding, so a value at the scale's top edge is
        /// not drawn against the ceiling.
        /// </summary>
        private const float HeadroomMultiplier = 1.25f;
        /// <summary>
        /// The floor decays only while raw values stay at or below half of it.
        /// </summary>
        private const float FloorDecayThresholdRatio = 0.5f;
        /// <summary>
        /// A higher rounded scale must hold unchanged this long before it becomes the learned
        /// floor.
        /// </summary>
        private static readonly TimeSpan PromoteFloorDuration = TimeSpan.FromSeconds(8);
        /// <summary>
        /// Time the raw value must stay below the decay threshold for each one-step drop of the
        /// floor.
        /// </summary>
        private static readonly TimeSpan FloorDecayDuration = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Interval between one-step drops of the recent peak while observations are lower.
        /// </summary>
        private static readonly TimeSpan PeakDecayStepInterval = TimeSpan.FromSeconds(5);
        /// <summary>
        /// Nice mantissas within one decade; scales round up to these values times a power of ten
        /// and step down through them, for example 10, 7.5, 5, 4.
        /// </summary>
        private static readonly float[] NiceScaleSteps = [1f, 1.25f, 1.5f, 2f, 2.5f, 3f, 4f, 5f, 7.5f, 10f];
        /// <summary>
        /// Lowest scale used: the lower limit for rounding and decay, and the fallback when a
        /// source has no stored value.
        /// </summary>
        private readonly float _defaultScale;
        private float _recentDecayingPeak;
        private float _candidateFloorScale;
        private DateTime _candidateFloorSinceUtc;
        private DateTime _belowFloorSinceUtc;
        private DateTime _recentPeakStepUtc;
        /// <summary>
        /// Key of the active source after trimming; empty until a non-blank source is set.
        /// </summary>
        public string CurrentSourceKey { get; private set; } = string.Empty;

        /// <summary>
        /// An invalid default falls back to 1, and every scale starts there until SetSource loads a
        /// stored value.
        /// </summary>
        public PersistedLineAreaScaleController(float defaultScale = 1.0f)
        {
            _defaultScale = NormalizeScale(defaultScale, 1.0f);
            LearnedFloor = _defaultScale;
            CurrentScale = _defaultScale;
            _recentDecayingPeak = _defaultScale;
        }

        public float CurrentScale { get; private set; }
        public float LearnedFloor { get; private set; }

        /// <summary>
        /// Switches to a source and loads its stored scale as both the floor and the current scale,
        /// resetting all timers. The call does nothing when the key is unchanged, unless
        /// forceReload is set. It returns true only when the key actually changed, so a forced
        /// reload of the same key returns false.
        /// </summary>
        public bool SetSource(
            string? sourceKey,
            IReadOnlyDictionary<string, float>? persistedScales,
            bool forceReload = false)
        {
            string normalized = NormalizeSourceKey(sourceKey);
            // Keys that differ only by case count as the same source; the stored dictionary's own
            // comparer decides whether a lookup matches.
            bool sourceChanged = !string.Equals(
                CurrentSourceKey,
                normalized,
                StringComparison.OrdinalIgnoreCase);
            if (!forceReload && !sourceChanged)
            {
                return false;
            }

            // Every timer goes back to its not-started value, so no promotion or decay carries
            // over from the previous source.
            CurrentSourceKey = normalized;
            LearnedFloor = ResolvePersistedScale(persistedScales, normalized, _defaultScale);
            _recentDecayingPeak = LearnedFloor;
            CurrentScale = LearnedFloor;
            _candidateFloorScale = 0f;
            _candidateFloorSinceUtc = DateTime.MinValue;
            _belowFloorSinceUtc = DateTime.MinValue;
            _recentPeakStepUtc = DateTime.MinValue;
            return sourceChanged;
        }

        public bool Observe(float firstValue, float secondValue)
        {
            return Observe(firstValue, secondValue, DateTime.UtcNow);
        }

        /// <summary>
        /// Takes the clock as a parameter so the timed promotion and decay rules can be driven with
        /// chosen times; the public overload passes the current UTC time.
        /// </summary>
        internal bool Observe(float firstValue, float secondValue, DateTime nowUtc)
        {
            // Negative inputs count as zero, and the larger of the two series drives the scale.
            float value = Math.Max(0f, firstValue);
            float secondary = Math.Max(0f, secondValue);
            value = Math.Max(value, secondary);

            // A zero value, or NaN, which fails the > 0 test, maps to the default scale.
            float observedScale = value > 0f
                ? ExpandScale(value, _defaultScale)
                : _defaultScale;

            // The recent peak is updated before the floor rules run, so the max with LearnedFloor
            // below also covers a floor promoted in this call.
            UpdateRecentPeak(observedScale, nowUtc);
            // The non-short-circuit | makes both floor rules run on every sample. The result is
            // true only when LearnedFloor changed.
            bool changed = UpdateLearnedFloorGrowth(observedScale, nowUtc)
                | UpdateLearnedFloorDecay(value, nowUtc);

            // A source's own remembered maximum is a lower bound. The recent
            // peak may follow the actual source down faster than the learned
            // floor, without pinning the axis to the previous source's floor.
            _recentDecayingPeak = Math.Max(_recentDecayingPeak, LearnedFloor);
            CurrentScale = Math.Max(LearnedFloor, _recentDecayingPeak);

            return changed;
        }

        /// <summary>
        /// Rounds observed × 1.25 up to the next nice step within its decade, never below the
        /// minimum. Example: 3.5 gives 4.375, which rounds to 5, and 85 gives 106.25, which rounds
        /// to 125.
        /// </summary>
        internal static float ExpandScale(float observed, float minimumScale)
        {
            float baseScale = NormalizeScale(minimumScale, 1f);
            // An overflowing or otherwise invalid product falls back to the minimum.
            float target = NormalizeScale(
                Math.Max(observed, baseScale) * HeadroomMultiplier,
                baseScale);
            if (target <= baseScale)
            {
                return baseScale;
            }

            // Power of ten at or below the target, so target / order falls in [1, 10).
            float order = MathF.Pow(10f, MathF.Floor(MathF.Log10(target)));
            if (!float.IsFinite(order) || order <= 0f)
            {
                return baseScale;
            }

            float normalized = target / order;
            // Steps are in ascending order, so the first one that is at least the mantissa is the
            // smallest nice value that covers the target.
            foreach (float step in NiceScaleSteps)
            {
                if (normalized <= step)
                {
                    return Math.Max(baseScale, step * order);
                }
            }

            // Only reached if the mantissa went past every step, in which case the next decade is
            // used.
            return Math.Max(baseScale, 10f * order);
        }

        /// <summary>
        /// Returns the nice step just below the current scale, never going under the minimum.
        /// Example: 5 gives 4 and 10 gives 7.5.
        /// </summary>
        internal static float StepDownScale(float currentScale, float minimumScale)
        {
            float baseScale = NormalizeScale(minimumScale, 1f);
            float current = NormalizeScale(currentScale, baseScale);
            // Values at or below the minimum cannot step lower.
            if (current <= baseScale)
            {
                return baseScale;
            }

            float order = MathF.Pow(10f, MathF.Floor(MathF.Log10(current)));
            if (!float.IsFinite(order) || order <= 0f)
            {
                return baseScale;
            }

            float normalized = current / order;
            for (int i = NiceScaleSteps.Length - 1; i >= 0; i--)
            {
                float step = NiceScaleSteps[i];
                // The tolerance makes a scale that sits exactly on a step move to the step below
                // it and not stay put.
                if (step < normalized - 0.0001f)
                {
                    return Math.Max(baseScale, step * order);
                }
            }

            // A mantissa of 1 has no smaller step in its decade, so the step drops into the decade
            // below at 7.5, the next-to-last entry.
            float lowerOrder = order / 10f;
            if (!float.IsFinite(lowerOrder) || lowerOrder <= 0f)
            {
                return baseScale;
            }

            return Math.Max(baseScale, NiceScaleSteps[^2] * lowerOrder);
        }

        /// <summary>
        /// Raises the recent peak at once to any observed scale at least as high, and otherwise
        /// lowers it one nice step per elapsed 5-second interval, never below the floor or the
        /// current observation.
        /// </summary>
        private void UpdateRecentPeak(float observedScale, DateTime nowUtc)
        {
            // The peak must not start below the learned floor.
            _recentDecayingPeak = Math.Max(_recentDecayingPeak, LearnedFloor);

            // The first call starts the step clock, so decay is measured from the first
            // observation.
            if (_recentPeakStepUtc == DateTime.MinValue)
            {
                _recentPeakStepUtc = nowUtc;
            }

            if (observedScale >= _recentDecayingPeak - 0.0001f)
            {
                _recentDecayingPeak = observedScale;
                _recentPeakStepUtc = nowUtc;
                return;
            }

            // Do not start decay from a scale below the learned floor or the
            // current observation.
            float decayFloor = Math.Max(LearnedFloor, observedScale);

            // During a quiet source period, step the recent peak down slowly
            // without moving the learned floor.
            while (
                _recentDecayingPeak > decayFloor + 0.0001f
                && nowUtc - _recentPeakStepUtc >= PeakDecayStepInterval)
            {
                // Catches up on several intervals at once. Example: peak 10, floor 1, observation
                // 2 and 12 seconds since the last step give two steps, 7.5 and then 5, and the
                // clock moves forward 10 seconds.
                float next = StepDownScale(_recentDecayingPeak, decayFloor);
                // If a step makes no progress, the peak drops straight to the lower limit so the
                // loop always ends.
                _recentDecayingPeak = next < _recentDecayingPeak - 0.0001f
                    ? Math.Max(decayFloor, next)
                    : decayFloor;
                // Moving the clock by whole intervals, not to now, keeps any leftover time toward
                // the next step.
                _recentPeakStepUtc += PeakDecayStepInterval;
            }
        }

        /// <summary>
        /// Promotes the floor only when the same rounded scale above it is seen on every sample for
        /// at least 8 seconds. Any sample at or below the floor, or a different rounded scale,
        /// restarts the wait.
        /// </summary>
        private bool UpdateLearnedFloorGrowth(float observedScale, DateTime nowUtc)
        {
            if (observedScale <= LearnedFloor + 0.0001f)
            {
                _candidateFloorScale = 0f;
                _candidateFloorSinceUtc = DateTime.MinValue;
                return false;
            }

            // A new higher level becomes the candidate and its timer starts now, so a level that
            // keeps moving between steps is never promoted.
            if (Math.Abs(_candidateFloorScale - observedScale) > 0.0001f)
            {
                _candidateFloorScale = observedScale;
                _candidateFloorSinceUtc = nowUtc;
                return false;
            }

            // MinValue marks a timer that has not started.
            if (
                _candidateFloorSinceUtc == DateTime.MinValue
                || nowUtc - _candidateFloorSinceUtc < PromoteFloorDuration)
            {
                return false;
            }

            // A promotion also cancels any decay wait in progress.
            LearnedFloor = _candidateFloorScale;
            _candidateFloorScale = 0f;
            _candidateFloorSinceUtc = DateTime.MinValue;
            _belowFloorSinceUtc = DateTime.MinValue;
            return true;
        }

        /// <summary>
        /// Lowers the floor one nice step toward the default after the raw value has stayed at or
        /// below half the floor for 30 seconds. Each later step needs another full 30 seconds.
        /// Example: floor 10 steps to 7.5 and then, with values still at or below 3.75, to 5.
        /// </summary>
        private bool UpdateLearnedFloorDecay(float observed, DateTime nowUtc)
        {
            // A floor at the default has nowhere to decay to.
            if (LearnedFloor <= _defaultScale + 0.0001f)
            {
                _belowFloorSinceUtc = DateTime.MinValue;
                return false;
            }

            // This compares the raw value, not the rounded scale, against half the floor, and any
            // sample above it restarts the wait.
            if (observed > LearnedFloor * FloorDecayThresholdRatio)
            {
                _belowFloorSinceUtc = DateTime.MinValue;
                return false;
            }

            // The first quiet sample only starts the timer.
            if (_belowFloorSinceUtc == DateTime.MinValue)
            {
                _belowFloorSinceUtc = nowUtc;
                return false;
            }

            if (nowUtc - _belowFloorSinceUtc < FloorDecayDuration)
            {
                return false;
            }

            float next = StepDownScale(LearnedFloor, _defaultScale);
            // When no lower step exists, the timer restarts and the floor stays.
            if (next >= LearnedFloor - 0.0001f)
            {
                _belowFloorSinceUtc = nowUtc;
                return false;
            }

            // A decay cancels any pending promotion and restarts the timer for the next step.
            LearnedFloor = next;
            _candidateFloorScale = 0f;
            _candidateFloorSinceUtc = DateTime.MinValue;
            _belowFloorSinceUtc = nowUtc;
            return true;
        }

        /// <summary>
        /// An empty key, a missing dictionary or entry, or a stored value that is not a finite
        /// positive number all give the fallback.
        /// </summary>
        private static float ResolvePersistedScale(
            IReadOnlyDictionary<string, float>? persistedScales,
            string key,
            float fallback)
        {
            if (persistedScales != null
                && key.Length > 0
                && persistedScales.TryGetValue(key, out float persisted))
            {
                return NormalizeScale(persisted, fallback);
            }

            return fallback;
        }

        private static string NormalizeSourceKey(string? sourceKey)
        {
            return string.IsNullOrWhiteSpace(sourceKey)
                ? string.Empty
                : sourceKey.Trim();
        }

        /// <summary>
        /// Accepts only finite positive scales; anything else yields the fallback.
        /// </summary>
        private static float NormalizeScale(float value, float fallback)
        {
            if (!float.IsNaN(value) && !float.IsInfinity(value) && value > 0f)
            {
                return value;
            }

            return fallback;
        }
    }

    /// <summary>
    /// Switch for scale diagnostics, read from an environment variable.
    /// </summary>
    internal static class LineAreaScaleDiagnostics
    {
        private const string EnvironmentVariableName = "RESOURCERADAR_DEBUG_LINEAREA_SCALE";
        /// <summary>
        /// Read once when the type is first used, so changing the variable later has no effect
        /// while the process runs.
        /// </summary>
        private static readonly bool Enabled = IsEnabledValue(Environment.GetEnvironmentVariable(EnvironmentVariableName));

        internal static bool IsEnabled => Enabled;

        public static void Log(string message)
        {
            if (!Enabled || string.IsNullOrWhiteSpace(message))
            {
                return;
            }
        }

        /// <summary>
        /// Unset, blank, and the values 0, false, no and off (trimmed, case-insensitive) count as
        /// off; any other value counts as on.
        /// </summary>
        internal static bool IsEnabledValue(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            string normalized = value.Trim();
            return !(string.Equals(normalized, "0", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "false", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "no", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "off", StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Detects when a trimmed key changes between calls, treating the first key seen as a baseline
    /// rather than a change.
    /// </summary>
    internal sealed class LineAreaTransitionState
    {
        private string _currentKey = string.Empty;
        private bool _initialized;

        /// <summary>
        /// Empty before the first Observe and after Reset.
        /// </summary>
        public string CurrentKey => _initialized ? _currentKey : string.Empty;

        /// <summary>
        /// Returns true only when a key differs from the previous one. Null and blank both
        /// normalize to empty, so switching between them is not a change.
        /// </summary>
        public bool Observe(string? key)
        {
            string normalized = Normalize(key);
            // The first key after creation or Reset is recorded silently, so it never reports a
            // change.
            if (!_initialized)
            {
                _currentKey = normalized;
                _initialized = true;
                return false;
            }

            // This comparison is case-sensitive, unlike the scale controller's source comparison,
            // so a difference in case alone counts as a transition here.
            if (string.Equals(_currentKey, normalized, StringComparison.Ordinal))
            {
                return false;
            }

            _currentKey = normalized;
            return true;
        }

        /// <summary>
        /// The next Observe becomes a silent first sight again.
        /// </summary>
        public void Reset()
        {
            _initialized = false;
            _currentKey = string.Empty;
        }

        /// <summary>
        /// Null and blank keys become empty, and other keys are trimmed.
        /// </summary>
        private static string Normalize(string? key)
        {
            return string.IsNullOrWhiteSpace(key) ? string.Empty : key.Trim();
        }
    }
}
