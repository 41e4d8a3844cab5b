/*
 * Builds a small WPF preview of one toolbar metric box from a ToolbarMetricBoxPreviewModel.
 * SetPreview stores the model and, once the control is loaded, queues a single render on the
 * dispatcher. RenderNow clears the previous visual tree and tracking lists, then builds a bordered
 * frame whose horizontal section starts with a rotated title tab. After the tab it adds either a
 * "Select source" prompt or the content for the model's kind: a bar, text rows, a line area, or
 * two AI usage bars. The injected renderer draws bars and line areas and measures AI value text,
 * while this control records its canvases, value strings and source status for the internal
 * inspection properties. Unloading clears both the tree and the renderer.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using ResourceRadar.Toolbar;

namespace ResourceRadar.SettingsUi;

internal sealed class ToolbarMetricBoxPreviewControl : UserControl
{
    /// <summary>
    /// Receives every bar and line-area drawing call and the AI text measurement; the constructor
    /// rejects null, and OnUnloaded calls its Clear.
    /// </summary>
    private readonly IToolbarMetricBoxPreviewRenderer _renderer;
    private readonly Grid _root = new();
    /// <summary>
    /// Canvases created by the current render. They are emptied at the start of every RenderNow, so
    /// the count properties only ever describe the latest render.
    /// </summary>
    private readonly List<Canvas> _currentCanvases = new();
    /// <summary>
    /// Value strings in the order CreateValueText and AddUnavailableLineAreaPlaceholder added them
    /// during the current render.
    /// </summary>
    private readonly List<string> _currentValueTexts = new();
    private ToolbarMetricBoxPreviewModel? _model;
    /// <summary>
    /// Prevents a second dispatcher callback from being queued while one is pending. RenderNow
    /// resets it first, so a later SetPreview can queue again.
    /// </summary>
    private bool _renderQueued;
    private string _currentSourceStatusText = string.Empty;

    /// <summary>
    /// Uses the concrete renderer; the internal overload accepts any
    /// IToolbarMetricBoxPreviewRenderer in its place.
    /// </summary>
    public ToolbarMetricBoxPreviewControl()
        : this(new ToolbarMetricBoxPreviewRenderer())
    {
    }

    internal ToolbarMetricBoxPreviewControl(IToolbarMetricBoxPreviewRenderer renderer)
    {
        _renderer = renderer ?? throw new ArgumentNullException(nameof(renderer));
        Content = _root;
        HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        VerticalAlignment = System.Windows.VerticalAlignment.Top;
        AutomationProperties.SetName(this, "Selected metric toolbar preview");
        // ScheduleRender ignores calls until IsLoaded is true, so Loaded renders any model that
        // was set before the control entered the tree.
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    internal ToolbarMetricBoxPreviewModel? CurrentModel => _model;
    internal int CurrentCanvasCount => _currentCanvases.Count;
    internal int CurrentCanvasChildCount =>
        _currentCanvases.Sum(canvas => canvas.Children.Count);
    /// <summary>
    /// Counts every Polygon or Polyline on the current canvases. This includes the fill and stroke
    /// pair that AddUnavailableLineAreaSample adds for each sampled placeholder, plus any such
    /// shapes the renderer places there.
    /// </summary>
    internal int CurrentLineAreaPlaceholderSampleShapeCount =>
        _currentCanvases.Sum(canvas =>
            canvas.Children.Cast<UIElement>().Count(child =>
                child is Polygon or Polyline));
    internal IReadOnlyList<string> CurrentValueTexts => _currentValueTexts;
    internal string CurrentSourceStatusText => _currentSourceStatusText;

    /// <summary>
    /// Rendering is deferred. Several calls before the queued callback runs collapse into one
    /// render that uses the last model stored.
    /// </summary>
    internal void SetPreview(ToolbarMetricBoxPreviewModel model)
    {
        _model = model;
        ScheduleRender();
    }

    /// <summary>
    /// Can also be called directly to render synchronously. Clearing the queued flag first lets a
    /// later SetPreview schedule another render even if this call came from the queued callback.
    /// </summary>
    internal void RenderNow()
    {
        _renderQueued = false;
        ClearCurrentPreview();

        var model = _model;
        // A null or hidden model collapses the control, and the root stays empty because
        // ClearCurrentPreview has already run.
        if (model is null || !model.IsVisible)
        {
            Visibility = Visibility.Collapsed;
            return;
        }

        Visibility = Visibility.Visible;
        var frame = CreateFrame(model);
        var section = CreateSection(model);
        // The section already holds the title tab, so every later child is laid out to the right
        // of it.
        frame.Child = section;
        _root.Children.Add(frame);

        // The source prompt replaces all metric content, so PreviewKind is never consulted in this
        // case.
        if (model.UsesSourcePrompt)
        {
            _currentSourceStatusText = "Select source";
            section.Children.Add(CreateSourcePrompt());
            return;
        }

        // Only the Selected state yields a status string. Any other state leaves it empty, just as
        // ClearCurrentPreview did.
        _currentSourceStatusText = model.SourceState == ToolbarMetricBoxPreviewSourceState.Selected
            ? "Source selected"
            : string.Empty;

        // A kind not listed here leaves only the title tab in the frame, and ResolveSectionWidth
        // gives it the default width of 58.
        switch (model.PreviewKind)
        {
            case ToolbarMetricBoxPreviewKind.Bar:
                RenderBarPreview(section, model);
                break;
            case ToolbarMetricBoxPreviewKind.Text:
                RenderTextPreview(section, model);
                break;
            case ToolbarMetricBoxPreviewKind.LineArea:
                RenderLineAreaPreview(section, model);
                break;
            case ToolbarMetricBoxPreviewKind.AiTwoBar:
                RenderAiTwoBarPreview(section, model);
                break;
        }
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        ScheduleRender();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // The visual tree and tracking lists are dropped, but the model is kept, so the next
        // Loaded event rebuilds the same preview.
        ClearCurrentPreview();
        _renderer.Clear();
    }

    private void ScheduleRender()
    {
        // No render is queued while the control is not loaded; OnLoaded calls this method again
        // later.
        if (!IsLoaded)
        {
            return;
        }

        if (_renderQueued)
        {
            return;
        }

        _renderQueued = true;
        // Posting at Render priority lets any further model changes in the same dispatcher turn
        // land before the single RenderNow runs.
        _ = Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Render,
            RenderNow);
    }

    private void ClearCurrentPreview()
    {
        // All four pieces of per-render state are reset together, so the inspection properties
        // never mix results from two renders.
        _root.Children.Clear();
        _currentCanvases.Clear();
        _currentValueTexts.Clear();
        _currentSourceStatusText = string.Empty;
    }

    private static Border CreateFrame(ToolbarMetricBoxPreviewModel model)
    {
        // The width adds the section width, the left and right content margins (2 + 1) and 2 for
        // the 1-pixel border on each side. For example, Bar gives 58 + 3 + 2 = 63.
        return new Border
        {
            Width = ResolveFrameWidth(model),
            Height = ResolveFrameHeight(),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            VerticalAlignment = System.Windows.VerticalAlignment.Top,
            Background = CreateBrush("#101020", "#101020"),
            BorderBrush = CreateBrush("#808080", "#808080"),
            BorderThickness = new Thickness(1),
            SnapsToDevicePixels = true
        };
    }

    private static StackPanel CreateSection(ToolbarMetricBoxPreviewModel model)
    {
        // The section is 35 high inside a 38-high frame. Its bottom margin of 1, plus 1 for each
        // border edge, fills the remaining 3.
        var panel = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Height = ResolveSectionHeight(),
            Margin = ResolveFrameContentMargin()
        };
        panel.Children.Add(CreateTitleTab(model));
        return panel;
    }

    private static Border CreateTitleTab(ToolbarMetricBoxPreviewModel model)
    {
        // LayoutTransform, unlike RenderTransform, makes layout measure the rotated text. Rotating
        // by -90 makes the title read bottom to top inside the 12 by 31 tab.
        var text = new TextBlock
        {
            Text = model.TitleText,
            FontSize = 11,
            Foreground = CreateBrush(model.TitleForegroundHex, "#FFFFFF"),
            FontFamily = PreviewFontFamily,
            FontWeight = System.Windows.FontWeights.Black,
            FontStretch = System.Windows.FontStretches.Expanded,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            TextAlignment = System.Windows.TextAlignment.Center,
            UseLayoutRounding = true,
            SnapsToDevicePixels = true,
            LayoutTransform = new RotateTransform(-90)
        };
        // These are the same display-mode and ClearType settings used for value text and the AI
        // measurement template, so all text renders consistently.
        TextOptions.SetTextFormattingMode(text, TextFormattingMode.Display);
        TextOptions.SetTextHintingMode(text, TextHintingMode.Fixed);
        TextOptions.SetTextRenderingMode(text, TextRenderingMode.ClearType);
        RenderOptions.SetClearTypeHint(text, ClearTypeHint.Enabled);

        return new Border
        {
            Width = 12,
            Height = 31,
            Background = CreateBrush(model.TitleBackgroundHex, "#505050"),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Child = text
        };
    }

    private static FrameworkElement CreateSourcePrompt()
    {
        // At 67 wide, plus its 4 + 4 margins, the prompt may wrap onto two lines inside the
        // 35-high section.
        return new TextBlock
        {
            Text = "Select source",
            Width = 67,
            Margin = new Thickness(4, 1, 4, 0),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            FontSize = 10,
            Foreground = CreateBrush("#808080", "#808080"),
            FontFamily = PreviewFontFamily,
            FontWeight = System.Windows.FontWeights.Bold,
            TextAlignment = System.Windows.TextAlignment.Center,
            TextWrapping = System.Windows.TextWrapping.Wrap
        };
    }

    private void RenderBarPreview(StackPanel section, ToolbarMetricBoxPreviewModel model)
    {
        // The canvas sits above the value text in a vertical stack. The margins of 3 + 4 plus the
        // 39-wide canvas and the 12-wide tab add up to the Bar section width of 58.
        var rowPanel = new StackPanel
        {
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Orientation = System.Windows.Controls.Orientation.Vertical,
            Margin = new Thickness(3, 0, 4, 0)
        };

        var canvas = new Canvas
        {
            Width = 39,
            Height = 10,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new Thickness(0, 1, 0, 0),
            RenderTransform = new TranslateTransform(0, 2)
        };

        rowPanel.Children.Add(canvas);
        rowPanel.Children.Add(CreateValueText(
            model.BarValueText,
            model.IsBarValueAvailable
                ? HorizontalBarRenderer.ResolveValueTextColor(model.BarNormalizedPercent, model.MetricColors)
                : ResolveUnavailableColor(model)));
        section.Children.Add(rowPanel);

        // The canvas is recorded before drawing, so it is counted even if the renderer adds
        // nothing to it.
        _currentCanvases.Add(canvas);
        _renderer.DrawHorizontalBar(canvas, model.BarNormalizedPercent, model.MetricColors);
    }

    private void RenderTextPreview(StackPanel section, ToolbarMetricBoxPreviewModel model)
    {
        var panel = new StackPanel
        {
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Margin = new Thickness(5, 0, 4, 0)
        };

        // Each row's top margin is 0 for the first row and 2 for later ones, judged by the child
        // count before adding. An empty TextRows list leaves the panel empty.
        foreach (var row in model.TextRows)
        {
            panel.Children.Add(CreateTextMetricRow(
                row.Label,
                row.Value,
                row.Unit,
                row.IsAvailable,
                row.RawSpeedValue,
                model,
                panel.Children.Count == 0 ? 0 : 2));
        }

        section.Children.Add(panel);
    }

    private void RenderLineAreaPreview(StackPanel section, ToolbarMetricBoxPreviewModel model)
    {
        // Tab 12 plus margins 3 + 3 plus the canvas width matches the section widths in
        // ResolveSectionWidth: 12 + 6 + 67 = 85 for dual series, and 12 + 6 + 58 = 76 for a single
        // series.
        var canvas = new Canvas
        {
            Width = model.UsesDualSeriesLineArea ? 67 : 58,
            Height = 31,
            Margin = new Thickness(3, 0, 3, 0),
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        section.Children.Add(canvas);
        _currentCanvases.Add(canvas);

        var primaryColor = ParseColor(model.LineAreaColorHex, "#2288FF");
        if (!model.UsesDualSeriesLineArea)
        {
            var buffer = model.LineAreaBuffer;
            // A line needs at least two samples. With fewer, or a null buffer, a faded sample
            // shape with an unavailable label is shown.
            if (buffer is not null && buffer.Count >= 2)
            {
                _renderer.DrawLineArea(canvas, buffer, primaryColor);
            }
            else
            {
                AddUnavailableLineAreaPlaceholder(canvas, model, showSample: true);
            }

            return;
        }

        // When the secondary hex is unusable, the fallback colour depends on the metric: Disk gets
        // one value and every other key gets another.
        var secondaryColor = ParseColor(
            model.SecondaryLineAreaColorHex,
            model.MetricKey == ToolbarMetricKey.Disk ? "#00FF64" : "#FF3C3C");

        // Both histories need at least two points. Otherwise only the unavailable label is drawn,
        // without sample shapes.
        if (model.DualLineAreaPrimaryHistory.Count >= 2
            && model.DualLineAreaSecondaryHistory.Count >= 2)
        {
            _renderer.DrawDualLineArea(
                canvas,
                model.DualLineAreaPrimaryHistory,
                model.DualLineAreaSecondaryHistory,
                primaryColor,
                secondaryColor);
        }
        else
        {
            AddUnavailableLineAreaPlaceholder(canvas, model, showSample: false);
        }
    }

    private void RenderAiTwoBarPreview(StackPanel section, ToolbarMetricBoxPreviewModel model)
    {
        var panel = new StackPanel
        {
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Margin = new Thickness(5, 0, 6, 0)
        };

        var usageRows = model.AiUsageRows;

        // Two rows are always shown. Missing entries become "5h" and "7d" rows with an unavailable
        // usage, so a partial list still fills the layout.
        var row1 = usageRows.Count > 0
            ? usageRows[0]
            : new ToolbarMetricBoxPreviewAiUsageRow("5h", UsagePercentDisplay.Unavailable);
        var row2 = usageRows.Count > 1
            ? usageRows[1]
            : new ToolbarMetricBoxPreviewAiUsageRow("7d", UsagePercentDisplay.Unavailable);

        // This TextBlock is never added to the tree. It only carries the font and ClearType
        // settings that the renderer measures text with.
        var measureLabel = new TextBlock
        {
            FontFamily = PreviewFontFamily,
            FontSize = 11,
            FontWeight = System.Windows.FontWeights.Bold,
            TextAlignment = System.Windows.TextAlignment.Right
        };
        TextOptions.SetTextFormattingMode(measureLabel, TextFormattingMode.Display);
        TextOptions.SetTextHintingMode(measureLabel, TextHintingMode.Fixed);
        TextOptions.SetTextRenderingMode(measureLabel, TextRenderingMode.ClearType);
        RenderOptions.SetClearTypeHint(measureLabel, ClearTypeHint.Enabled);

        const double aiValueTextMaxWidth = 44;
        // Both rows get the same measured width, capped at 44, so their right-aligned values line
        // up.
        var maxValueTextWidth = Math.Min(
            aiValueTextMaxWidth,
            _renderer.MeasureAiUsageTextWidth(
                AiUsageLayoutSizing.GetMeasureSample(row1.Usage.Text, row2.Usage.Text),
                measureLabel));

        section.Children.Add(panel);
        AddAiUsageRow(panel, row1, maxValueTextWidth, model);
        AddAiUsageRow(panel, row2, maxValueTextWidth, model, topMargin: 2);
    }

    /// <summary>
    /// Each row is a 14-wide label, a 39 by 8 bar canvas and a right-aligned value of the shared
    /// width. The canvas is recorded before the renderer draws into it.
    /// </summary>
    private void AddAiUsageRow(
        Panel panel,
        ToolbarMetricBoxPreviewAiUsageRow rowValue,
        double valueWidth,
        ToolbarMetricBoxPreviewModel model,
        double topMargin = 0)
    {
        var row = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new Thickness(0, topMargin, 0, 0)
        };
        row.Children.Add(CreateLabelText(rowValue.Label, 14));

        var canvas = new Canvas
        {
            Width = 39,
            Height = 8,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new Thickness(3, 0, 0, 0)
        };
        row.Children.Add(canvas);

        // UsedPercent is on a 0 to 100 scale, so dividing by 100 gives the fraction
        // HorizontalBarRenderer expects; for example, 75 becomes 0.75.
        var valueColor = rowValue.Usage.IsAvailable
            ? HorizontalBarRenderer.ResolveValueTextColor(
                rowValue.Usage.UsedPercent / 100f,
                model.MetricColors)
            : ResolveUnavailableColor(model);

        row.Children.Add(CreateValueText(
            rowValue.Usage.Text,
            valueColor,
            valueWidth,
            new Thickness(4, 0, 0, 0),
            System.Windows.TextAlignment.Right,
            System.Windows.HorizontalAlignment.Left,
            11));

        _currentCanvases.Add(canvas);
        panel.Children.Add(row);

        // An override colour goes to the bar only when usage is available and the displayed
        // percent differs from the used percent by more than 0.001. In every other case, null is
        // passed.
        _renderer.DrawHorizontalBar(
            canvas,
            rowValue.Usage.NormalizedBarPercent,
            model.MetricColors,
            rowValue.Usage.IsAvailable
                && Math.Abs(rowValue.Usage.DisplayPercent - rowValue.Usage.UsedPercent) > 0.001f
                ? valueColor
                : null);
    }

    /// <summary>
    /// Builds a horizontal row of label, value and unit. The value's width of 36 selects
    /// CreateValueText's 11-point, right-aligned defaults, and its -3 left margin pulls it toward
    /// the label.
    /// </summary>
    private FrameworkElement CreateTextMetricRow(
        string label,
        string value,
        string unit,
        bool isAvailable,
        float rawSpeedValue,
        ToolbarMetricBoxPreviewModel model,
        double topMargin = 0)
    {
        var panel = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new Thickness(0, topMargin, 0, 0)
        };

        panel.Children.Add(CreateLabelText(label));
        panel.Children.Add(CreateValueText(
            value,
            isAvailable ? ToolbarWindow.GetSpeedValueColor(rawSpeedValue, model.MetricColors) : ResolveUnavailableColor(model),
            width: 36,
            margin: new Thickness(-3, 0, 0, 0)));
        panel.Children.Add(new TextBlock
        {
            Text = unit,
            FontSize = 9,
            Foreground = CreateBrush("#CCCCCC", "#CCCCCC"),
            FontFamily = PreviewFontFamily,
            Width = 20,
            Margin = new Thickness(2, 2, 0, 0),
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        });
        return panel;
    }

    /// <summary>
    /// A width of NaN leaves the label auto-sized.
    /// </summary>
    private static TextBlock CreateLabelText(string text, double width = double.NaN)
    {
        return new TextBlock
        {
            Text = text,
            FontSize = 11,
            Foreground = CreateBrush("#CCCCCC", "#CCCCCC"),
            FontFamily = PreviewFontFamily,
            FontWeight = System.Windows.FontWeights.Bold,
            Width = width,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
    }

    /// <summary>
    /// Every call records its text, which feeds CurrentValueTexts. Omitted arguments take defaults
    /// keyed on width 36: text rows get 11 point, right alignment and left placement, while the
    /// bar's NaN width gets 12 point, centred, with a top margin of 5. Explicit arguments always
    /// win.
    /// </summary>
    private TextBlock CreateValueText(
        string text,
        System.Windows.Media.Color color,
        double width = double.NaN,
        Thickness? margin = null,
        System.Windows.TextAlignment? textAlignment = null,
        System.Windows.HorizontalAlignment? horizontalAlignment = null,
        double? fontSize = null)
    {
        _currentValueTexts.Add(text);

        var textBlock = new TextBlock
        {
            Text = text,
            FontSize = fontSize ?? (width == 36 ? 11d : 12d),
            Foreground = new SolidColorBrush(color),
            FontFamily = PreviewFontFamily,
            FontWeight = System.Windows.FontWeights.Bold,
            Width = width,
            TextAlignment = textAlignment ?? (width == 36
                ? System.Windows.TextAlignment.Right
                : System.Windows.TextAlignment.Center),
            HorizontalAlignment = horizontalAlignment ?? (width == 36
                ? System.Windows.HorizontalAlignment.Left
                : System.Windows.HorizontalAlignment.Center),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = margin ?? new Thickness(0, 5, 0, 0)
        };
        TextOptions.SetTextFormattingMode(textBlock, TextFormattingMode.Display);
        TextOptions.SetTextHintingMode(textBlock, TextHintingMode.Fixed);
        TextOptions.SetTextRenderingMode(textBlock, TextRenderingMode.ClearType);
        RenderOptions.SetClearTypeHint(textBlock, ClearTypeHint.Enabled);
        return textBlock;
    }

    private void AddUnavailableLineAreaPlaceholder(
        Canvas canvas,
        ToolbarMetricBoxPreviewModel model,
        bool showSample)
    {
        // The unavailable text is recorded like a value text, so CurrentValueTexts reflects the
        // placeholder too.
        var text = UsagePercentDisplay.Unavailable.Text;
        _currentValueTexts.Add(text);

        var color = ResolveUnavailableColor(model);
        if (showSample)
        {
            AddUnavailableLineAreaSample(canvas, color);
        }

        // The label covers the whole canvas and is shifted down 8 to sit roughly mid-height. It is
        // added after the sample shapes, so it draws on top of them.
        var label = new TextBlock
        {
            Text = text,
            FontSize = 12,
            Foreground = new SolidColorBrush(color),
            FontFamily = PreviewFontFamily,
            FontWeight = System.Windows.FontWeights.Bold,
            Width = canvas.Width,
            Height = canvas.Height,
            TextAlignment = System.Windows.TextAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center
        };
        Canvas.SetTop(label, 8);
        canvas.Children.Add(label);
    }

    private static void AddUnavailableLineAreaSample(Canvas canvas, System.Windows.Media.Color unavailableColor)
    {
        var width = ResolveCanvasDimension(canvas.Width, 58);
        var height = ResolveCanvasDimension(canvas.Height, 31);
        const double margin = 1;
        var right = Math.Max(margin + 1, width - margin);
        var bottom = Math.Max(1, height - 2);
        var top = Math.Min(bottom - 1, 4);
        var points = new System.Windows.Media.PointCollection
        {
            new(margin, bottom - 4),
            new(width * 0.18, bottom - 8),
            new(width * 0.36, bottom - 5),
            new(width * 0.54, bottom - 13),
            new(width * 0.72, bottom - 9),
            new(right, top + 5)
        };
        var polygonPoints = new System.Windows.Media.PointCollection
        {
            new(margin, bottom)
        };
        foreach (var point in points)
        {
            polygonPoints.Add(point);
        }

        polygonPoints.Add(new System.Windows.Point(right, bottom));

        // The fill uses alpha 22 and the stroke alpha 70 on the unavailable RGB, keeping the
        // sample faint behind the label.
        var fill = new Polygon
        {
            Points = polygonPoints,
            Fill = new SolidColorBrush(System.Windows.Media.Color.FromArgb(
                22,
                unavailableColor.R,
                unavailableColor.G,
                unavailableColor.B)),
            IsHitTestVisible = false,
            SnapsToDevicePixels = true
        };
        canvas.Children.Add(fill);

        var stroke = new Polyline
        {
            Points = points,
            Stroke = new SolidColorBrush(System.Windows.Media.Color.FromArgb(
                70,
                unavailableColor.R,
                unavailableColor.G,
                unavailableColor.B)),
            StrokeThickness = 1.1,
            StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
            StrokeEndLineCap = System.Windows.Media.PenLineCap.Round,
            StrokeLineJoin = System.Windows.Media.PenLineJoin.Round,
            IsHitTestVisible = false,
            SnapsToDevicePixels = true
        };
        canvas.Children.Add(stroke);
    }

    private static double ResolveCanvasDimension(double value, double fallback)
    {
        // Unset (NaN) or non-positive sizes fall back to the defaults, so the sample geometry
        // never collapses to zero.
        return !double.IsNaN(value) && value > 0 ? value : fallback;
    }

    private static double ResolveSectionWidth(ToolbarMetricBoxPreviewModel model)
    {
        // These widths include the 12-wide title tab. A kind without a case falls back to 58, the
        // same as Bar.
        return model.PreviewKind switch
        {
            ToolbarMetricBoxPreviewKind.Bar => 58,
            ToolbarMetricBoxPreviewKind.Text => 89,
            ToolbarMetricBoxPreviewKind.LineArea => model.UsesDualSeriesLineArea ? 85 : 76,
            ToolbarMetricBoxPreviewKind.AiTwoBar => 112,
            _ => 58
        };
    }

    private static double ResolveFrameWidth(ToolbarMetricBoxPreviewModel model)
    {
        var margin = ResolveFrameContentMargin();
        return ResolveSectionWidth(model) + margin.Left + margin.Right + 2;
    }

    private static double ResolveFrameHeight()
    {
        return 38;
    }

    private static double ResolveSectionHeight()
    {
        return 35;
    }

    /// <summary>
    /// Left 2, top 0, right 1, bottom 1; ResolveFrameWidth adds the left and right values to the
    /// frame width.
    /// </summary>
    private static readonly Thickness ToolbarFrameContentMargin = new(2, 0, 1, 1);

    private static Thickness ResolveFrameContentMargin()
    {
        return ToolbarFrameContentMargin;
    }

    private static System.Windows.Media.Color ResolveUnavailableColor(ToolbarMetricBoxPreviewModel model)
    {
        // A missing or invalid palette entry falls back to mid grey.
        return ParseColor(model.MetricColors.UnavailableColorHex, "#505050");
    }

    private static SolidColorBrush CreateBrush(string rawHex, string fallbackHex)
    {
        var brush = new SolidColorBrush(ParseColor(rawHex, fallbackHex));
        // A frozen brush cannot change afterwards and costs WPF less to render; the check skips
        // freezing when WPF reports it impossible.
        if (brush.CanFreeze)
        {
            brush.Freeze();
        }

        return brush;
    }

    private static System.Windows.Media.Color ParseColor(string rawHex, string fallbackHex)
    {
        // The normalized string is read as "#RRGGBB": characters 1–2, 3–4 and 5–6 are the
        // channels, and alpha is always 255. For example, "#2288FF" gives 34, 136, 255.
        var normalized = MetricColorPaletteSettings.NormalizeHexColor(rawHex, fallbackHex);
        try
        {
            var red = byte.Parse(normalized.AsSpan(1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            var green = byte.Parse(normalized.AsSpan(3, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            var blue = byte.Parse(normalized.AsSpan(5, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return System.Windows.Media.Color.FromRgb(red, green, blue);
        }
        catch (FormatException)
        {
            // On a parse failure, the fallback is parsed instead, with "#505050" as its own
            // fallback.
            return ParseColor(fallbackHex, "#505050");
        }
    }

    /// <summary>
    /// Every text element in the preview shares this one Consolas family.
    /// </summary>
    private static readonly System.Windows.Media.FontFamily PreviewFontFamily = new("Consolas");
}
