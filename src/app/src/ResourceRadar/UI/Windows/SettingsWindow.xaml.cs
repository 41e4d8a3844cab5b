/*
 * Builds the whole settings window in code rather than from markup. InitializeComponent creates
 * every named control in the fields below and subscribes each one's events to the class's handler
 * methods. It then calls ArrangeControls, which sets sizes, text and brushes and nests the
 * controls into panels. The small static helpers Label, Stack, AddChildren, StackRows and
 * StackColumns do most of that nesting. The root grid has three rows: header buttons, a two-column
 * shell (metric list and inspector) and a footer. A modal overlay and a drag overlay are laid over
 * all three rows, and the result becomes the window's Content.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;

namespace ResourceRadar
{
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Each named control field is null until InitializeComponent assigns it. ArrangeControls
        /// dereferences nearly all of them, so every assignment must come before the
        /// ArrangeControls call.
        /// </summary>
        internal Grid SettingsWindowRoot;
        internal Border HeaderActionsHost;
        internal Image HeaderLogoImage;
        internal Button HeaderSettingsButton;
        internal Button HeaderDiagnosticsButton;
        internal Button HeaderAboutButton;
        internal Button HeaderUpdateButton;
        internal Grid SettingsShellRoot;
        internal Border MetricListHost;
        internal ListBox MetricListBox;
        /// <summary>
        /// A 2px accent bar that lives on a hit-test-invisible Canvas above MetricListBox, so
        /// moving it never reflows the list.
        /// </summary>
        internal Border MetricInsertionIndicator;
        internal Border MetricInspectorHost;
        internal Grid MetricInspectorHeader;
        internal Border InspectorMetricBadge;
        internal Path InspectorMetricBadgeIconPath;
        internal TextBlock InspectorMetricTitleText;
        internal StackPanel InspectorProviderStatusPanel;
        internal Ellipse InspectorProviderStatusDot;
        internal TextBlock InspectorProviderStatusText;
        internal Border DisplayModeCardsHost;
        internal StackPanel DisplayModeCardsPanel;
        internal ToggleButton DefaultDisplayModeCard;
        internal TextBlock DefaultDisplayModeLabelText;
        internal ContentControl DefaultDisplayModePreviewHost;
        internal ToggleButton LineAreaDisplayModeCard;
        internal TextBlock LineAreaDisplayModeLabelText;
        internal ContentControl LineAreaDisplayModePreviewHost;
        internal StackPanel MetricInspectorControlsHost;
        internal Border DetectedDevicePanel;
        internal Run DetectedDeviceText;
        internal Border SourcesGroupBox;
        internal Grid DiskSourceInspectorPanel;
        internal ComboBox DiskComboBox;
        internal Grid NetworkSourceInspectorPanel;
        internal ComboBox NetworkComboBox;
        internal Grid GpuSourceInspectorPanel;
        internal ComboBox GpuComboBox;
        internal TextBlock OptionsLoadingText;
        internal Border TemperatureSettingsPanel;
        internal CheckBox DisplayTempFahrenheitCheckBox;
        internal TextBox MaxTemperatureScaleCTextBox;
        internal StackPanel TemperatureSensorSettingsPanel;
        internal Grid TemperatureSensorModePanel;
        internal Border TemperatureSensorModeSegmentHost;
        internal ToggleButton TemperatureSensorAutoModeButton;
        internal ToggleButton TemperatureSensorManualModeButton;
        internal TextBlock TemperatureSensorLoadingText;
        internal TextBlock TemperatureSensorValidationText;
        internal Button GpuTemperatureDevicePromptButton;
        internal TextBlock CpuTemperatureNoSensorHintText;
        internal TextBlock GpuTemperatureUnavailableHintText;
        internal TextBlock AdminStatusText;
        internal Border ClaudeProviderInspectorPanel;
        internal Border ClaudeAiPanel;
        internal StackPanel ClaudeAutoDetectSection;
        internal Grid ClaudeStatusDetailRow;
        internal Ellipse ClaudeAiDot;
        internal TextBlock ClaudeAiStatusText;
        internal Button ClaudeAiRateLimitInfoButton;
        internal TextBlock ClaudeCredentialInfoText;
        internal TextBlock ClaudeAiExpiryText;
        internal TextBlock ClaudeAiTimestampText;
        internal TextBlock ClaudeAiPlanText;
        internal TextBlock ClaudeCliRequiredHint;
        internal StackPanel ClaudeActionRow;
        internal Button ClaudeAiLogoutButton;
        internal Button ClaudeSignInButton;
        internal Button ClaudeUseAutoButton;
        internal Button ClaudeAiRefreshButton;
        internal CheckBox ClaudeShowRemainingCheckBox;
        internal Border CodexProviderInspectorPanel;
        internal Border CodexPanel;
        internal StackPanel CodexAutoDetectSection;
        internal Grid CodexStatusDetailRow;
        internal Ellipse CodexStatusDot;
        internal TextBlock CodexStatusText;
        internal TextBlock CodexDetailText;
        internal TextBlock CodexAccountWarningText;
        internal TextBlock CodexStatusTimestampText;
        internal TextBlock CodexSourceText;
        internal TextBlock CodexCliRequiredHint;
        internal StackPanel CodexActionRow;
        internal Button CodexHeaderDisconnectButton;
        internal Button CodexSignInButton;
        internal Button CodexUseAutoButton;
        internal Button CodexRefreshButton;
        internal CheckBox CodexShowRemainingCheckBox;
        internal TextBlock CodexStateCleanupText;
        internal Button CodexStateCleanupButton;
        internal Border InspectorAppearancePanel;
        internal CheckBox StylingSectionToggle;
        internal StackPanel CustomPalettePanel;
        internal UniformGrid InspectorAppearanceSlotsGrid;
        internal Border TitleTextSlot;
        internal TextBox InspectorTitleBox;
        internal Button TitleBgSlotButton;
        internal TextBlock TitleBgSlotLabel;
        internal Border TitleBgSlotSwatch;
        internal Button TitleColorSlotButton;
        internal TextBlock TitleColorSlotLabel;
        internal Border TitleColorSlotSwatch;
        internal Button LowSlotButton;
        internal TextBlock LowSlotLabel;
        internal Border LowSlotSwatch;
        internal Button ModerateSlotButton;
        internal TextBlock ModerateSlotLabel;
        internal Border ModerateSlotSwatch;
        internal Button HighSlotButton;
        internal TextBlock HighSlotLabel;
        internal Border HighSlotSwatch;
        internal Button CriticalSlotButton;
        internal TextBlock CriticalSlotLabel;
        internal Border CriticalSlotSwatch;
        internal Border CustomColorEditorPanel;
        internal Slider CustomColorHueSlider;
        internal Slider CustomColorShadeSlider;
        internal TextBox CustomColorHexTextBox;
        internal UniformGrid CustomPresetSwatchesPanel;
        internal Button ApplySelectedResourceSettingsButton;
        internal Button ResetSelectedResourceSettingsButton;
        internal Border SettingsFooterHost;
        internal TextBlock SettingsFooterCopyrightTextBlock;
        internal TextBlock SettingsFooterVersionText;
        internal TextBlock SettingsFooterUpdatesTextBlock;
        internal Hyperlink SettingsFooterUpdatesHyperlink;
        /// <summary>
        /// Full-window layer that spans all three root rows and holds ModalFrame. It starts
        /// collapsed and dims everything beneath it when shown.
        /// </summary>
        internal Grid ModalOverlayHost;
        internal Border ModalFrame;
        internal Path ModalTitleIconPath;
        internal TextBlock ModalTitleText;
        internal Button ModalCloseButton;
        internal ContentControl ModalContentHost;
        internal Border SettingsModalPanel;
        internal Grid SettingsModalContentGrid;
        internal CheckBox AlwaysOnTopCheckBox;
        internal CheckBox StartWithWindowsCheckBox;
        internal CheckBox StartElevatedForHardwareSensorsCheckBox;
        internal TextBlock StartupTaskUnavailableHintText;
        internal Grid SettingsModalActionsGrid;
        internal Button ExportSettingsButton;
        internal Button ImportSettingsButton;
        internal Button ResetSettingsButton;
        internal Border TemperatureSensorModalPanel;
        internal Grid TemperatureSensorModalContentGrid;
        internal Grid TemperatureSensorModalHeaderGrid;
        internal ListBox TemperatureSensorModalListBox;
        internal Border DiagnosticsModalPanel;
        internal TextBox DiagnosticsSummaryTextBox;
        internal TextBox DiagnosticsUserMessageTextBox;
        internal TextBlock DiagnosticsUserMessagePlaceholderTextBlock;
        internal TextBox DiagnosticsReplyEmailTextBox;
        internal Button SendDiagnosticsButton;
        internal Button CopyDiagnosticsSummaryButton;
        internal Button SaveDiagnosticsSummaryButton;
        internal TextBlock DiagnosticsSendStatusTextBlock;
        internal Border AboutModalPanel;
        internal Image AboutLogoImage;
        internal TextBlock AboutVersionText;
        internal Button AboutPrivacyPolicyButton;
        /// <summary>
        /// Floating card on its own hit-test-invisible Canvas above everything else, so it cannot
        /// swallow the mouse events of the list beneath it.
        /// </summary>
        internal Border MetricDragGhost;
        internal Path DragGhostIconPath;
        internal TextBlock DragGhostTitleText;
        internal TextBlock DragGhostSummaryText;

        /// <summary>
        /// The preset loop indexes PresetColorHexValues by 0..PresetColorButtonCount-1, so this
        /// count must never exceed the array's length, which is 12 entries now.
        /// </summary>
        private const int PresetColorButtonCount = 12;
        /// <summary>
        /// Each string is used three ways for one preset button: as its Tag, parsed by
        /// BrushConverter into its Background, and as its automation name. A value BrushConverter
        /// cannot parse makes InitializeComponent throw.
        /// </summary>
        private static readonly string[] PresetColorHexValues =
        {
            "#2288FF", "#FF7848", "#B478FF", "#00D8B0", "#FF4A82", "#00FF64",
            "#FF3C3C", "#FF8C00", "#00D090", "#FFFFFF", "#808080", "#000000"
        };

        /// <summary>
        /// Creates controls in visual-section order, subscribing events as each control is made so
        /// no control exists without its handlers. Shared factories (CreateClickButton,
        /// CreateSourceComboBox and the others) keep the wiring uniform for controls of the same
        /// role. The preset loop makes 12 buttons, one per hex string, each 24x24 with a 2px margin
        /// and border. All of them share OnInspectorPresetColorClick, which can tell them apart
        /// only by Tag. ArrangeControls runs only after the last field is assigned, and Content is
        /// set at the very end, so the window never shows a half-built tree.
        /// </summary>
        public void InitializeComponent()
        {
            SettingsWindowRoot = new Grid();
            HeaderActionsHost = new Border();
            HeaderLogoImage = new Image();

            HeaderSettingsButton = CreateClickButton(OnHeaderSettingsClick);
            HeaderDiagnosticsButton = CreateClickButton(OnHeaderDiagnosticsClick);
            HeaderAboutButton = CreateClickButton(OnHeaderAboutClick);
            HeaderUpdateButton = CreateClickButton(OnHeaderUpdateClick);

            SettingsShellRoot = new Grid();
            MetricListHost = new Border();
            MetricListBox = new ListBox();
            MetricListBox.PreviewMouseLeftButtonDown += OnMetricListPreviewMouseLeftButtonDown;
            MetricListBox.PreviewMouseMove += OnMetricListPreviewMouseMove;
            MetricListBox.PreviewMouseLeftButtonUp += OnMetricListPreviewMouseLeftButtonUp;
            MetricListBox.PreviewKeyDown += OnMetricListPreviewKeyDown;
            MetricListBox.SelectionChanged += OnShellMetricSelectionChanged;
            MetricInsertionIndicator = new Border();

            MetricInspectorHost = new Border();
            MetricInspectorHeader = new Grid();
            InspectorMetricBadge = new Border();
            InspectorMetricBadgeIconPath = new Path();
            InspectorMetricTitleText = new TextBlock();
            InspectorProviderStatusPanel = new StackPanel();
            InspectorProviderStatusDot = new Ellipse();
            InspectorProviderStatusText = new TextBlock();

            DisplayModeCardsHost = new Border();
            DisplayModeCardsPanel = new StackPanel();
            DefaultDisplayModeCard = CreateDisplayModeCard();
            DefaultDisplayModeLabelText = new TextBlock();
            DefaultDisplayModePreviewHost = new ContentControl();
            LineAreaDisplayModeCard = CreateDisplayModeCard();
            LineAreaDisplayModeLabelText = new TextBlock();
            LineAreaDisplayModePreviewHost = new ContentControl();

            MetricInspectorControlsHost = new StackPanel();
            DetectedDevicePanel = new Border();
            DetectedDeviceText = new Run();
            SourcesGroupBox = new Border();
            DiskSourceInspectorPanel = new Grid();
            DiskComboBox = CreateSourceComboBox();
            NetworkSourceInspectorPanel = new Grid();
            NetworkComboBox = CreateSourceComboBox();
            GpuSourceInspectorPanel = new Grid();
            GpuComboBox = CreateSourceComboBox();
            OptionsLoadingText = new TextBlock();

            TemperatureSettingsPanel = new Border();
            DisplayTempFahrenheitCheckBox = new CheckBox();
            DisplayTempFahrenheitCheckBox.PreviewKeyDown += OnToggleButtonPreviewKeyDown;
            MaxTemperatureScaleCTextBox = new TextBox();
            TemperatureSensorSettingsPanel = new StackPanel();
            TemperatureSensorModePanel = new Grid();
            TemperatureSensorModeSegmentHost = new Border();
            TemperatureSensorAutoModeButton = new ToggleButton();
            TemperatureSensorAutoModeButton.Click += OnTemperatureSensorModeButtonClick;
            TemperatureSensorManualModeButton = new ToggleButton();
            TemperatureSensorManualModeButton.Click += OnTemperatureSensorModeButtonClick;
            TemperatureSensorLoadingText = new TextBlock();
            TemperatureSensorValidationText = new TextBlock();
            GpuTemperatureDevicePromptButton = CreateClickButton(OnGpuTemperatureDevicePromptClick);
            CpuTemperatureNoSensorHintText = new TextBlock();
            var cpuTemperatureNoSensorHintLink = new Hyperlink();
            cpuTemperatureNoSensorHintLink.Click += OnCpuTemperatureNoSensorHintLinkClick;
            cpuTemperatureNoSensorHintLink.Inlines.Add(new Run("Learn more"));
            CpuTemperatureNoSensorHintText.Inlines.Add(new Run("No CPU temperature sensor was found. "));
            CpuTemperatureNoSensorHintText.Inlines.Add(cpuTemperatureNoSensorHintLink);
            GpuTemperatureUnavailableHintText = new TextBlock();
            AdminStatusText = new TextBlock();

            ClaudeProviderInspectorPanel = new Border();
            ClaudeAiPanel = new Border();
            ClaudeAutoDetectSection = new StackPanel();
            ClaudeStatusDetailRow = new Grid();
            ClaudeAiDot = new Ellipse();
            ClaudeAiStatusText = new TextBlock();
            ClaudeAiRateLimitInfoButton = CreateClickButton(ClaudeAiRateLimitInfoButton_Click);
            ClaudeCredentialInfoText = new TextBlock();
            ClaudeAiExpiryText = new TextBlock();
            ClaudeAiTimestampText = new TextBlock();
            ClaudeAiPlanText = new TextBlock();
            ClaudeCliRequiredHint = new TextBlock();
            ClaudeActionRow = new StackPanel();
            ClaudeAiLogoutButton = CreateClickButton(ClaudeAiLogoutButton_Click);
            ClaudeSignInButton = CreateClickButton(ClaudeSignInButton_Click);
            ClaudeUseAutoButton = CreateClickButton(ClaudeUseAutoButton_Click);
            ClaudeAiRefreshButton = CreateClickButton(ClaudeAiRefreshButton_Click);
            ClaudeShowRemainingCheckBox = CreateShowRemainingCheckBox();

            CodexProviderInspectorPanel = new Border();
            CodexPanel = new Border();
            CodexAutoDetectSection = new StackPanel();
            CodexStatusDetailRow = new Grid();
            CodexStatusDot = new Ellipse();
            CodexStatusText = new TextBlock();
            CodexDetailText = new TextBlock();
            CodexAccountWarningText = new TextBlock();
            CodexStatusTimestampText = new TextBlock();
            CodexSourceText = new TextBlock();
            CodexCliRequiredHint = new TextBlock();
            CodexActionRow = new StackPanel();
            CodexHeaderDisconnectButton = CreateClickButton(CodexHeaderDisconnectButton_Click);
            CodexSignInButton = CreateClickButton(CodexSignInButton_Click);
            CodexUseAutoButton = CreateClickButton(CodexUseAutoButton_Click);
            CodexRefreshButton = CreateClickButton(CodexRefreshButton_Click);
            CodexShowRemainingCheckBox = CreateShowRemainingCheckBox();
            CodexStateCleanupText = new TextBlock();
            CodexStateCleanupButton = CreateClickButton(CodexStateCleanupButton_Click);

            InspectorAppearancePanel = new Border();
            StylingSectionToggle = new CheckBox();
            StylingSectionToggle.PreviewKeyDown += OnToggleButtonPreviewKeyDown;
            CustomPalettePanel = new StackPanel();
            InspectorAppearanceSlotsGrid = new UniformGrid();
            TitleTextSlot = new Border();
            InspectorTitleBox = new TextBox();
            InspectorTitleBox.TextChanged += OnInspectorTitleTextChanged;
            TitleBgSlotButton = CreateAppearanceColorSlotButton();
            TitleBgSlotLabel = new TextBlock();
            TitleBgSlotSwatch = new Border();
            TitleColorSlotButton = CreateAppearanceColorSlotButton();
            TitleColorSlotLabel = new TextBlock();
            TitleColorSlotSwatch = new Border();
            LowSlotButton = CreateAppearanceColorSlotButton();
            LowSlotLabel = new TextBlock();
            LowSlotSwatch = new Border();
            ModerateSlotButton = CreateAppearanceColorSlotButton();
            ModerateSlotLabel = new TextBlock();
            ModerateSlotSwatch = new Border();
            HighSlotButton = CreateAppearanceColorSlotButton();
            HighSlotLabel = new TextBlock();
            HighSlotSwatch = new Border();
            CriticalSlotButton = CreateAppearanceColorSlotButton();
            CriticalSlotLabel = new TextBlock();
            CriticalSlotSwatch = new Border();

            CustomColorEditorPanel = new Border();
            CustomColorHueSlider = new Slider();
            CustomColorHueSlider.ValueChanged += OnInspectorHueShadeSliderValueChanged;
            CustomColorShadeSlider = new Slider();
            CustomColorShadeSlider.ValueChanged += OnInspectorHueShadeSliderValueChanged;
            CustomColorHexTextBox = new TextBox();
            CustomColorHexTextBox.TextChanged += OnInspectorColorHexTextChanged;
            CustomPresetSwatchesPanel = new UniformGrid();
            for (int i = 0; i < PresetColorButtonCount; i++)
            {
                var presetButton = CreateClickButton(OnInspectorPresetColorClick);
                presetButton.Tag = PresetColorHexValues[i];
                presetButton.Width = 24;
                presetButton.Height = 24;
                presetButton.Margin = new Thickness(2);
                presetButton.BorderThickness = new Thickness(2);
                presetButton.Background = (Brush)new BrushConverter().ConvertFrom(PresetColorHexValues[i])!;
                AutomationProperties.SetName(presetButton, PresetColorHexValues[i]);
                CustomPresetSwatchesPanel.Children.Add(presetButton);
            }

            ApplySelectedResourceSettingsButton = CreateClickButton(OnApplySelectedResourceSettingsClick);
            ResetSelectedResourceSettingsButton = CreateClickButton(OnResetSelectedResourceSettingsClick);

            SettingsFooterHost = new Border();
            SettingsFooterCopyrightTextBlock = new TextBlock();
            SettingsFooterVersionText = new TextBlock();
            SettingsFooterUpdatesTextBlock = new TextBlock();
            SettingsFooterUpdatesHyperlink = new Hyperlink();
            SettingsFooterUpdatesHyperlink.Click += OnFooterUpdatesLinkClick;
            SettingsFooterUpdatesTextBlock.Inlines.Add(SettingsFooterUpdatesHyperlink);

            ModalOverlayHost = new Grid();
            ModalFrame = new Border();
            ModalTitleIconPath = new Path();
            ModalTitleText = new TextBlock();
            ModalCloseButton = CreateClickButton(OnModalCloseClick);
            ModalContentHost = new ContentControl();

            SettingsModalPanel = new Border();
            SettingsModalContentGrid = new Grid();
            AlwaysOnTopCheckBox = CreateGeneralSettingsCheckBox();
            StartWithWindowsCheckBox = CreateGeneralSettingsCheckBox();
            StartElevatedForHardwareSensorsCheckBox = CreateGeneralSettingsCheckBox();
            StartupTaskUnavailableHintText = new TextBlock();
            SettingsModalActionsGrid = new Grid();
            ExportSettingsButton = CreateClickButton(OnExportSettingsClick);
            ImportSettingsButton = CreateClickButton(OnImportSettingsClick);
            ResetSettingsButton = CreateClickButton(OnResetSettingsClick);

            TemperatureSensorModalPanel = new Border();
            TemperatureSensorModalContentGrid = new Grid();
            TemperatureSensorModalHeaderGrid = new Grid();
            TemperatureSensorModalListBox = new ListBox();
            TemperatureSensorModalListBox.SelectionChanged += OnTemperatureSensorModalSelectionChanged;

            DiagnosticsModalPanel = new Border();
            DiagnosticsSummaryTextBox = new TextBox();
            DiagnosticsUserMessageTextBox = new TextBox();
            DiagnosticsUserMessageTextBox.PreviewMouseDown += DiagnosticsUserMessageTextBox_PreviewMouseDown;
            DiagnosticsUserMessageTextBox.LostKeyboardFocus += DiagnosticsUserMessageTextBox_LostKeyboardFocus;
            DiagnosticsUserMessageTextBox.TextChanged += DiagnosticsSendInput_TextChanged;
            DiagnosticsUserMessagePlaceholderTextBlock = new TextBlock();
            DiagnosticsReplyEmailTextBox = new TextBox();
            DiagnosticsReplyEmailTextBox.TextChanged += DiagnosticsSendInput_TextChanged;
            SendDiagnosticsButton = CreateClickButton(SendDiagnosticsButton_Click);
            CopyDiagnosticsSummaryButton = CreateClickButton(CopyDiagnosticsSummaryButton_Click);
            SaveDiagnosticsSummaryButton = CreateClickButton(SaveDiagnosticsSummaryButton_Click);
            DiagnosticsSendStatusTextBlock = new TextBlock();

            AboutModalPanel = new Border();
            AboutLogoImage = new Image();
            AboutVersionText = new TextBlock();
            AboutPrivacyPolicyButton = CreateClickButton(OnAboutPrivacyPolicyClick);

            MetricDragGhost = new Border();
            DragGhostIconPath = new Path();
            DragGhostTitleText = new TextBlock();
            DragGhostSummaryText = new TextBlock();

            ArrangeControls();
            Content = SettingsWindowRoot;
        }

        /// <summary>
        /// Sets every layout property and parent-child link. It assumes every field is already
        /// non-null, so it must run only after the creation steps. It must also run once per
        /// window, because a UIElement can have only one parent and adding the same type key to
        /// Resources twice throws.
        /// </summary>
        private void ArrangeControls()
        {
            // The 760x480 minimums leave room for the fixed 260px list column plus the inspector
            // once the window is shrunk from its 980x720 start.
            Title = "Resource Radar Settings";
            Width = 980;
            Height = 720;
            MinWidth = 760;
            MinHeight = 480;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // This brush instance is also assigned to ModalFrame.Background, so the modal frame
            // always matches the window's color.
            Background = new SolidColorBrush(Color.FromRgb(0x16, 0x16, 0x1E));
            // A resource reference rather than a fixed brush, so the foreground updates whenever
            // the SettingsTextBrush resource is replaced. If the key is missing, the default
            // foreground is used.
            SetResourceReference(ForegroundProperty, "SettingsTextBrush");
            // An implicit style keyed by the CheckBox type reaches every CheckBox in the window,
            // including those generated by the metric list template. DynamicResourceExtension in
            // the setter keeps each one tracking SettingsTextBrush. Because this is a plain Add, a
            // second run would throw on the duplicate key.
            var checkBoxStyle = new Style(typeof(CheckBox));
            checkBoxStyle.Setters.Add(new Setter(ForegroundProperty, new DynamicResourceExtension("SettingsTextBrush")));
            Resources.Add(typeof(CheckBox), checkBoxStyle);

            HeaderSettingsButton.Content = "Settings";
            HeaderDiagnosticsButton.Content = "Diagnostics";
            HeaderAboutButton.Content = "About";
            HeaderUpdateButton.Content = "Updates";
            HeaderLogoImage.Width = 24;
            HeaderLogoImage.Height = 24;
            HeaderActionsHost.Padding = new Thickness(12, 8, 12, 8);
            // Stack adds a 4px top and bottom margin, so the header row is 8px taller than its
            // tallest item plus the host padding.
            HeaderActionsHost.Child = Stack(Orientation.Horizontal,
                HeaderLogoImage, HeaderSettingsButton, HeaderDiagnosticsButton, HeaderAboutButton, HeaderUpdateButton);

            MetricListBox.ItemTemplate = CreateMetricListItemTemplate();
            MetricListBox.Background = Brushes.Transparent;
            MetricListBox.SetResourceReference(Control.ForegroundProperty, "SettingsTextBrush");
            MetricInsertionIndicator.Height = 2;
            MetricInsertionIndicator.SetResourceReference(Border.BackgroundProperty, "SettingsAccentBrush");
            MetricInsertionIndicator.Visibility = Visibility.Collapsed;
            // The list and the overlay share the single cell of metricListGrid. The overlay is
            // added second, so it draws on top, and IsHitTestVisible false lets clicks pass
            // through to the list.
            var metricListOverlay = new Canvas { IsHitTestVisible = false };
            metricListOverlay.Children.Add(MetricInsertionIndicator);
            var metricListGrid = new Grid();
            metricListGrid.Children.Add(MetricListBox);
            metricListGrid.Children.Add(metricListOverlay);
            // The fixed 260px width plus the 12 and 6 horizontal margins gives the list column an
            // Auto width of 278px.
            MetricListHost.Width = 260;
            MetricListHost.Margin = new Thickness(12, 0, 6, 0);
            MetricListHost.Child = metricListGrid;

            InspectorMetricBadge.Width = 28;
            InspectorMetricBadge.Height = 28;
            InspectorMetricBadge.Child = InspectorMetricBadgeIconPath;
            InspectorMetricBadgeIconPath.Stroke = Brushes.White;
            InspectorMetricBadgeIconPath.StrokeThickness = 1.5;
            InspectorMetricBadgeIconPath.Stretch = Stretch.Uniform;
            InspectorMetricBadgeIconPath.Margin = new Thickness(4);
            InspectorMetricTitleText.FontSize = 18;
            InspectorMetricTitleText.Margin = new Thickness(8, 0, 8, 0);
            InspectorProviderStatusDot.Width = 8;
            InspectorProviderStatusDot.Height = 8;
            InspectorProviderStatusPanel.Orientation = Orientation.Horizontal;
            AddChildren(InspectorProviderStatusPanel, InspectorProviderStatusDot, InspectorProviderStatusText);
            // StackColumns gives each header part its own Auto column: badge in column 0, title in
            // 1, provider status in 2.
            StackColumns(MetricInspectorHeader, InspectorMetricBadge, InspectorMetricTitleText, InspectorProviderStatusPanel);

            // Only the line-area card gets a Tag; the default card's Tag stays null. A shared
            // click handler can tell the two cards apart by this value.
            LineAreaDisplayModeCard.Tag = "LineArea";
            DefaultDisplayModeCard.Content = Stack(Orientation.Vertical, DefaultDisplayModeLabelText, DefaultDisplayModePreviewHost);
            LineAreaDisplayModeCard.Content = Stack(Orientation.Vertical, LineAreaDisplayModeLabelText, LineAreaDisplayModePreviewHost);
            LineAreaDisplayModeLabelText.Text = "Line Area:";
            DisplayModeCardsPanel.Orientation = Orientation.Horizontal;
            AddChildren(DisplayModeCardsPanel, DefaultDisplayModeCard, LineAreaDisplayModeCard);
            DisplayModeCardsHost.Child = DisplayModeCardsPanel;

            // A Run is an inline, not a UIElement, so it cannot go into a panel directly; it is
            // wrapped in a wrapping TextBlock built from that inline.
            DetectedDevicePanel.Child = new TextBlock(DetectedDeviceText) { TextWrapping = TextWrapping.Wrap };
            StackColumns(DiskSourceInspectorPanel, Label("Drive"), DiskComboBox);
            StackColumns(NetworkSourceInspectorPanel, Label("Network adapter"), NetworkComboBox);
            StackColumns(GpuSourceInspectorPanel, Label("GPU device"), GpuComboBox);
            // All three source rows and the loading text are stacked unconditionally; which of
            // them a user sees depends only on their Visibility values.
            SourcesGroupBox.Child = Stack(Orientation.Vertical,
                DiskSourceInspectorPanel, NetworkSourceInspectorPanel, GpuSourceInspectorPanel, OptionsLoadingText);

            DisplayTempFahrenheitCheckBox.Content = "Show temperatures in Fahrenheit";
            // MaxLength limits input to three characters, for example "105", but does not restrict
            // the text to digits.
            MaxTemperatureScaleCTextBox.MaxLength = 3;
            MaxTemperatureScaleCTextBox.Width = 60;
            TemperatureSensorAutoModeButton.Content = "Auto";
            TemperatureSensorManualModeButton.Content = "Manual";
            // These are plain ToggleButtons with no group, so WPF does not uncheck one when the
            // other is checked. Both route to OnTemperatureSensorModeButtonClick, which is where
            // their states are decided.
            TemperatureSensorModeSegmentHost.Child = Stack(Orientation.Horizontal,
                TemperatureSensorAutoModeButton, TemperatureSensorManualModeButton);
            StackColumns(TemperatureSensorModePanel, Label("Sensor"), TemperatureSensorModeSegmentHost);
            TemperatureSensorLoadingText.Text = "Loading temperature sensors...";
            OptionsLoadingText.Text = "Loading...";
            GpuTemperatureDevicePromptButton.Content = "Select GPU device";
            CpuTemperatureNoSensorHintText.TextWrapping = TextWrapping.Wrap;
            GpuTemperatureUnavailableHintText.TextWrapping = TextWrapping.Wrap;
            AddChildren(TemperatureSensorSettingsPanel,
                TemperatureSensorModePanel, TemperatureSensorLoadingText, TemperatureSensorValidationText,
                GpuTemperatureDevicePromptButton, CpuTemperatureNoSensorHintText, GpuTemperatureUnavailableHintText);
            // The temperature-maximum row is an inline Grid built by StackColumns, which returns
            // the grid so it can be passed straight into Stack.
            TemperatureSettingsPanel.Child = Stack(Orientation.Vertical,
                DisplayTempFahrenheitCheckBox,
                StackColumns(new Grid(), Label("Temperature scale maximum (C)"), MaxTemperatureScaleCTextBox),
                TemperatureSensorSettingsPanel,
                AdminStatusText);

            ClaudeAiDot.Width = 8;
            ClaudeAiDot.Height = 8;
            ClaudeAiRateLimitInfoButton.Content = "i";
            // Three Auto columns: status dot, status text, then the "i" info button directly after
            // the text.
            StackColumns(ClaudeStatusDetailRow, ClaudeAiDot, ClaudeAiStatusText, ClaudeAiRateLimitInfoButton);
            ClaudeAiLogoutButton.Content = "Log Out";
            ClaudeSignInButton.Content = "Sign In";
            ClaudeUseAutoButton.Content = "Use Auto";
            ClaudeAiRefreshButton.Content = "Refresh";
            ClaudeShowRemainingCheckBox.Content = "Show remaining quota";
            ClaudeActionRow.Orientation = Orientation.Horizontal;
            AddChildren(ClaudeActionRow, ClaudeAiLogoutButton, ClaudeSignInButton, ClaudeUseAutoButton, ClaudeAiRefreshButton);
            // The credential, expiry, timestamp, plan and CLI-hint lines sit between the status
            // row and the action buttons, in this vertical order.
            AddChildren(ClaudeAutoDetectSection,
                ClaudeStatusDetailRow, ClaudeCredentialInfoText, ClaudeAiExpiryText, ClaudeAiTimestampText,
                ClaudeAiPlanText, ClaudeCliRequiredHint, ClaudeActionRow, ClaudeShowRemainingCheckBox);
            ClaudeAiPanel.Child = ClaudeAutoDetectSection;
            ClaudeProviderInspectorPanel.Child = ClaudeAiPanel;

            CodexStatusDot.Width = 8;
            CodexStatusDot.Height = 8;
            StackColumns(CodexStatusDetailRow, CodexStatusDot, CodexStatusText);
            CodexHeaderDisconnectButton.Content = "Disconnect";
            CodexSignInButton.Content = "Sign In";
            CodexUseAutoButton.Content = "Use Auto";
            CodexRefreshButton.Content = "Refresh";
            CodexShowRemainingCheckBox.Content = "Show remaining quota";
            CodexStateCleanupButton.Content = "Clean Up Codex State";
            CodexActionRow.Orientation = Orientation.Horizontal;
            AddChildren(CodexActionRow, CodexHeaderDisconnectButton, CodexSignInButton, CodexUseAutoButton, CodexRefreshButton);
            // Like the first provider panel, but with extra detail, warning and source lines and a
            // state-cleanup text and button at the bottom.
            AddChildren(CodexAutoDetectSection,
                CodexStatusDetailRow, CodexDetailText, CodexAccountWarningText, CodexStatusTimestampText,
                CodexSourceText, CodexCliRequiredHint, CodexActionRow, CodexShowRemainingCheckBox,
                CodexStateCleanupText, CodexStateCleanupButton);
            CodexPanel.Child = CodexAutoDetectSection;
            CodexProviderInspectorPanel.Child = CodexPanel;

            // Fixes the inspector's section order. Every section is always a child here, so
            // per-metric differences must come from each section's Visibility.
            AddChildren(MetricInspectorControlsHost,
                DetectedDevicePanel, SourcesGroupBox, TemperatureSettingsPanel,
                ClaudeProviderInspectorPanel, CodexProviderInspectorPanel);

            StylingSectionToggle.Content = "Custom styling";
            TitleTextSlot.Child = Stack(Orientation.Vertical, Label("Title"), InspectorTitleBox);
            SetSlotContent(TitleBgSlotButton, TitleBgSlotSwatch, TitleBgSlotLabel);
            SetSlotContent(TitleColorSlotButton, TitleColorSlotSwatch, TitleColorSlotLabel);
            SetSlotContent(LowSlotButton, LowSlotSwatch, LowSlotLabel);
            SetSlotContent(ModerateSlotButton, ModerateSlotSwatch, ModerateSlotLabel);
            SetSlotContent(HighSlotButton, HighSlotSwatch, HighSlotLabel);
            SetSlotContent(CriticalSlotButton, CriticalSlotSwatch, CriticalSlotLabel);
            // With four columns and seven children, UniformGrid makes two rows: the title slot and
            // three color slots first, then three color slots and one empty cell.
            InspectorAppearanceSlotsGrid.Columns = 4;
            AddChildren(InspectorAppearanceSlotsGrid,
                TitleTextSlot, TitleBgSlotButton, TitleColorSlotButton, LowSlotButton,
                ModerateSlotButton, HighSlotButton, CriticalSlotButton);
            // Hue spans 0 to 360, the usual degree range, and shade spans 0 to 1. Both sliders
            // share OnInspectorHueShadeSliderValueChanged.
            CustomColorHueSlider.Minimum = 0;
            CustomColorHueSlider.Maximum = 360;
            CustomColorShadeSlider.Minimum = 0;
            CustomColorShadeSlider.Maximum = 1;
            // Seven characters fits a "#RRGGBB" string such as the preset "#2288FF".
            CustomColorHexTextBox.MaxLength = 7;
            // Six columns over the 12 preset buttons gives exactly two full rows.
            CustomPresetSwatchesPanel.Columns = 6;
            // The editor starts collapsed; nothing in this method ever makes it visible.
            CustomColorEditorPanel.Visibility = Visibility.Collapsed;
            CustomColorEditorPanel.Child = Stack(Orientation.Vertical,
                Label("Hue"), CustomColorHueSlider, Label("Shade"), CustomColorShadeSlider,
                Label("Hex"), CustomColorHexTextBox, CustomPresetSwatchesPanel);
            AddChildren(CustomPalettePanel, InspectorAppearanceSlotsGrid, CustomColorEditorPanel);
            InspectorAppearancePanel.Child = Stack(Orientation.Vertical, StylingSectionToggle, CustomPalettePanel);

            ApplySelectedResourceSettingsButton.Content = "Apply";
            ResetSelectedResourceSettingsButton.Content = "Reset";
            MetricInspectorHost.Margin = new Thickness(6, 0, 12, 0);
            // A ScrollViewer's horizontal scrollbar is disabled by default, so the inspector
            // content is constrained to the column's width and scrolls only vertically.
            MetricInspectorHost.Child = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = Stack(Orientation.Vertical,
                    MetricInspectorHeader, DisplayModeCardsHost, MetricInspectorControlsHost, InspectorAppearancePanel,
                    Stack(Orientation.Horizontal, ApplySelectedResourceSettingsButton, ResetSelectedResourceSettingsButton)),
            };
            // StackColumns makes both columns Auto; the next line turns column 1 into a star
            // column so the inspector takes all width the 278px list column leaves.
            StackColumns(SettingsShellRoot, MetricListHost, MetricInspectorHost);
            SettingsShellRoot.ColumnDefinitions[1].Width = new GridLength(1, GridUnitType.Star);

            SettingsFooterHost.Padding = new Thickness(12, 6, 12, 6);
            // The trailing spaces separate this text from the version text that follows in the
            // same horizontal stack.
            SettingsFooterCopyrightTextBlock.Text = "© Resource Radar  ";
            SettingsFooterUpdatesHyperlink.Inlines.Add(new Run("Check for updates"));
            SettingsFooterHost.Child = Stack(Orientation.Horizontal,
                SettingsFooterCopyrightTextBlock, SettingsFooterVersionText, SettingsFooterUpdatesTextBlock);

            AlwaysOnTopCheckBox.Content = "Always on top";
            StartWithWindowsCheckBox.Content = "Start with Windows";
            StartElevatedForHardwareSensorsCheckBox.Content = "Start elevated for hardware sensors";
            StartupTaskUnavailableHintText.TextWrapping = TextWrapping.Wrap;
            ExportSettingsButton.Content = "Export...";
            ImportSettingsButton.Content = "Import...";
            ResetSettingsButton.Content = "Reset All";
            StackColumns(SettingsModalActionsGrid, ExportSettingsButton, ImportSettingsButton, ResetSettingsButton);
            // Each general setting and the action grid gets its own Auto row, in this
            // top-to-bottom order.
            StackRows(SettingsModalContentGrid,
                AlwaysOnTopCheckBox, StartWithWindowsCheckBox, StartElevatedForHardwareSensorsCheckBox,
                StartupTaskUnavailableHintText, SettingsModalActionsGrid);
            SettingsModalPanel.Child = SettingsModalContentGrid;

            // Header labels sit in Auto columns sized to their own text; the list rows use the
            // fixed widths from CreateTemperatureSensorItemTemplate.
            StackColumns(TemperatureSensorModalHeaderGrid, Label("Sensor"), Label("Value"), Label("Status"));
            TemperatureSensorModalListBox.ItemTemplate = CreateTemperatureSensorItemTemplate();
            // Beyond 360px the ListBox scrolls internally instead of growing the modal.
            TemperatureSensorModalListBox.MaxHeight = 360;
            StackRows(TemperatureSensorModalContentGrid, TemperatureSensorModalHeaderGrid, TemperatureSensorModalListBox);
            TemperatureSensorModalPanel.Child = TemperatureSensorModalContentGrid;

            // A read-only, fixed-height, wrapping summary box that scrolls vertically once its
            // text exceeds 200px.
            DiagnosticsSummaryTextBox.IsReadOnly = true;
            DiagnosticsSummaryTextBox.Height = 200;
            DiagnosticsSummaryTextBox.TextWrapping = TextWrapping.Wrap;
            DiagnosticsSummaryTextBox.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            DiagnosticsUserMessageTextBox.Height = 80;
            DiagnosticsUserMessageTextBox.AcceptsReturn = true;
            DiagnosticsUserMessageTextBox.TextWrapping = TextWrapping.Wrap;
            DiagnosticsUserMessagePlaceholderTextBlock.Text = "Describe the problem";
            DiagnosticsUserMessagePlaceholderTextBlock.IsHitTestVisible = false;
            DiagnosticsUserMessagePlaceholderTextBlock.Margin = new Thickness(6, 4, 6, 4);
            DiagnosticsUserMessagePlaceholderTextBlock.SetResourceReference(TextBlock.ForegroundProperty, "SettingsMutedTextBrush");
            // The message box and the placeholder share one cell, and the placeholder is added
            // second so it draws over the box. Because it is not hit-testable, clicks fall through
            // to the TextBox.
            var diagnosticsMessageGrid = new Grid();
            diagnosticsMessageGrid.Children.Add(DiagnosticsUserMessageTextBox);
            diagnosticsMessageGrid.Children.Add(DiagnosticsUserMessagePlaceholderTextBlock);
            SendDiagnosticsButton.Content = "Send to Support";
            CopyDiagnosticsSummaryButton.Content = "Copy";
            SaveDiagnosticsSummaryButton.Content = "Save...";
            DiagnosticsSendStatusTextBlock.TextWrapping = TextWrapping.Wrap;
            DiagnosticsModalPanel.Child = Stack(Orientation.Vertical,
                DiagnosticsSummaryTextBox, Label("Message"), diagnosticsMessageGrid,
                Label("Reply email"), DiagnosticsReplyEmailTextBox,
                Stack(Orientation.Horizontal, SendDiagnosticsButton, CopyDiagnosticsSummaryButton, SaveDiagnosticsSummaryButton),
                DiagnosticsSendStatusTextBlock);

            AboutLogoImage.Width = 64;
            AboutLogoImage.Height = 64;
            AboutPrivacyPolicyButton.Content = "Privacy Policy";
            AboutModalPanel.Child = Stack(Orientation.Vertical, AboutLogoImage, AboutVersionText, AboutPrivacyPolicyButton);

            // All four modal panels occupy the same single cell and overlap, so which one appears
            // depends on their Visibility values.
            var modalPanels = new Grid();
            AddChildren(modalPanels, SettingsModalPanel, TemperatureSensorModalPanel, DiagnosticsModalPanel, AboutModalPanel);
            ModalContentHost.Content = modalPanels;
            ModalTitleIconPath.Width = 18;
            ModalTitleIconPath.Height = 18;
            ModalTitleIconPath.Stretch = Stretch.Uniform;
            ModalTitleIconPath.SetResourceReference(Shape.StrokeProperty, "SettingsTextBrush");
            ModalTitleText.FontSize = 16;
            ModalTitleText.Margin = new Thickness(8, 0, 8, 0);
            ModalCloseButton.Content = "Close";
            // Column 1, holding the title text, is made star-sized so it absorbs spare width and
            // pushes the close button to the right edge.
            var modalHeader = StackColumns(new Grid(), ModalTitleIconPath, ModalTitleText, ModalCloseButton);
            modalHeader.ColumnDefinitions[1].Width = new GridLength(1, GridUnitType.Star);
            ModalFrame.Background = Background;
            ModalFrame.Padding = new Thickness(16);
            ModalFrame.HorizontalAlignment = HorizontalAlignment.Center;
            ModalFrame.VerticalAlignment = VerticalAlignment.Center;
            ModalFrame.Child = StackRows(new Grid(), modalHeader, ModalContentHost);
            // Alpha 0xA0 is 160 of 255, about 63% opacity, so the window behind the overlay stays
            // faintly visible.
            ModalOverlayHost.Background = new SolidColorBrush(Color.FromArgb(0xA0, 0, 0, 0));
            ModalOverlayHost.Visibility = Visibility.Collapsed;
            ModalOverlayHost.Children.Add(ModalFrame);

            DragGhostIconPath.Width = 20;
            DragGhostIconPath.Height = 20;
            DragGhostIconPath.Stretch = Stretch.Uniform;
            DragGhostIconPath.SetResourceReference(Shape.StrokeProperty, "SettingsTextBrush");
            MetricDragGhost.Width = 220;
            MetricDragGhost.Height = 48;
            // Alpha 0xE0 is 224 of 255, about 88% opacity.
            MetricDragGhost.Background = new SolidColorBrush(Color.FromArgb(0xE0, 0x22, 0x22, 0x30));
            MetricDragGhost.Visibility = Visibility.Collapsed;
            MetricDragGhost.Child = Stack(Orientation.Horizontal,
                DragGhostIconPath, Stack(Orientation.Vertical, DragGhostTitleText, DragGhostSummaryText));
            // Not hit-testable, so the ghost never intercepts the mouse events that drive the
            // metric list.
            var dragOverlay = new Canvas { IsHitTestVisible = false };
            dragOverlay.Children.Add(MetricDragGhost);

            // Rows are header, shell and footer. Only row 1 is star-sized, so the header and
            // footer keep their natural height and the shell gets the rest.
            StackRows(SettingsWindowRoot, HeaderActionsHost, SettingsShellRoot, SettingsFooterHost);
            SettingsWindowRoot.RowDefinitions[1].Height = new GridLength(1, GridUnitType.Star);
            // Both overlays span all three rows. They are added after the rows' content so they
            // draw above it, and the drag overlay comes last so it draws above the modal.
            Grid.SetRowSpan(ModalOverlayHost, 3);
            Grid.SetRowSpan(dragOverlay, 3);
            SettingsWindowRoot.Children.Add(ModalOverlayHost);
            SettingsWindowRoot.Children.Add(dragOverlay);
        }

        /// <summary>
        /// Builds each metric row from bindings to the item's IconGeometry, BadgeTextBrush,
        /// BadgeBrush, ShortTitle, DisplayName, Summary, IsVisible, VisibilityAutomationName and
        /// AutomationName. A property the item lacks leaves that part at its default value instead
        /// of throwing. This is an instance method because the toggle's Click handler is an
        /// instance method.
        /// </summary>
        private DataTemplate CreateMetricListItemTemplate()
        {
            var badgeIcon = new FrameworkElementFactory(typeof(Path));
            badgeIcon.SetBinding(Path.DataProperty, new Binding("IconGeometry"));
            badgeIcon.SetBinding(Shape.StrokeProperty, new Binding("BadgeTextBrush"));
            badgeIcon.SetValue(Shape.StrokeThicknessProperty, 1.5);
            badgeIcon.SetValue(Shape.StretchProperty, Stretch.Uniform);
            badgeIcon.SetValue(FrameworkElement.MarginProperty, new Thickness(4));
            var badge = new FrameworkElementFactory(typeof(Border));
            badge.SetBinding(Border.BackgroundProperty, new Binding("BadgeBrush"));
            // Template values are boxed as object, so the width and height must be double
            // literals; an int here would fail at runtime.
            badge.SetValue(FrameworkElement.WidthProperty, 28.0);
            badge.SetValue(FrameworkElement.HeightProperty, 28.0);
            badge.AppendChild(badgeIcon);

            var shortTitle = new FrameworkElementFactory(typeof(TextBlock));
            shortTitle.SetBinding(TextBlock.TextProperty, new Binding("ShortTitle"));
            shortTitle.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
            var displayName = new FrameworkElementFactory(typeof(TextBlock));
            displayName.SetBinding(TextBlock.TextProperty, new Binding("DisplayName"));
            var summary = new FrameworkElementFactory(typeof(TextBlock));
            summary.SetBinding(TextBlock.TextProperty, new Binding("Summary"));
            summary.SetResourceReference(TextBlock.ForegroundProperty, "SettingsMutedTextBrush");
            var texts = new FrameworkElementFactory(typeof(StackPanel));
            texts.SetValue(FrameworkElement.MarginProperty, new Thickness(8, 0, 8, 0));
            // The fixed 160px width keeps every row's text block the same size, so the visibility
            // checkboxes line up in one column.
            texts.SetValue(FrameworkElement.WidthProperty, 160.0);
            texts.AppendChild(shortTitle);
            texts.AppendChild(displayName);
            texts.AppendChild(summary);

            var visibilityToggle = new FrameworkElementFactory(typeof(CheckBox));
            // OneWay means clicking the checkbox never writes back to IsVisible; only
            // OnShellMetricVisibilityChanged, attached below, can carry the change to the item.
            visibilityToggle.SetBinding(ToggleButton.IsCheckedProperty, new Binding("IsVisible") { Mode = BindingMode.OneWay });
            visibilityToggle.SetBinding(AutomationProperties.NameProperty, new Binding("VisibilityAutomationName"));
            visibilityToggle.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            visibilityToggle.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(OnShellMetricVisibilityChanged));

            var row = new FrameworkElementFactory(typeof(StackPanel));
            row.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            row.SetBinding(AutomationProperties.NameProperty, new Binding("AutomationName"));
            row.AppendChild(badge);
            row.AppendChild(texts);
            row.AppendChild(visibilityToggle);
            // The name "MetricRowBorder" lets code find this element inside each generated row
            // through the template's FindName.
            var rowBorder = new FrameworkElementFactory(typeof(Border), "MetricRowBorder");
            rowBorder.AppendChild(row);
            return new DataTemplate { VisualTree = rowBorder };
        }

        /// <summary>
        /// Each sensor row is three fixed-width TextBlocks bound to Label, ValueDisplay and
        /// StateDisplay, 580px in total.
        /// </summary>
        private static DataTemplate CreateTemperatureSensorItemTemplate()
        {
            var row = new FrameworkElementFactory(typeof(StackPanel));
            row.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            // Each tuple pairs a binding path with its column width, so a new column needs only
            // one more entry here.
            foreach (var (path, width) in new[] { ("Label", 360.0), ("ValueDisplay", 100.0), ("StateDisplay", 120.0) })
            {
                var text = new FrameworkElementFactory(typeof(TextBlock));
                text.SetBinding(TextBlock.TextProperty, new Binding(path));
                text.SetValue(FrameworkElement.WidthProperty, width);
                row.AppendChild(text);
            }

            return new DataTemplate { VisualTree = row };
        }

        private static TextBlock Label(string text)
        {
            // The right margin of 8 separates a label from the control to its right in
            // StackColumns rows.
            return new TextBlock { Text = text, Margin = new Thickness(0, 4, 8, 4), VerticalAlignment = VerticalAlignment.Center };
        }

        private static StackPanel Stack(Orientation orientation, params UIElement[] children)
        {
            // Every Stack gets a 4px top and bottom margin, so nested stacks add up: three levels
            // deep add 12px above the innermost content.
            var panel = new StackPanel { Orientation = orientation, Margin = new Thickness(0, 4, 0, 4) };
            AddChildren(panel, children);
            return panel;
        }

        /// <summary>
        /// Adds children in argument order, which sets the draw order in overlapping panels. An
        /// element that already has a parent makes Add throw, so each control may be passed only
        /// once.
        /// </summary>
        private static void AddChildren(Panel panel, params UIElement[] children)
        {
            foreach (var child in children)
            {
                panel.Children.Add(child);
            }
        }

        /// <summary>
        /// Appends one Auto row per child and places the child in the new last row. With an empty
        /// grid and three children, the third gets row index 2. A grid that already has rows keeps
        /// them, and the new children follow.
        /// </summary>
        private static Grid StackRows(Grid grid, params UIElement[] children)
        {
            foreach (var child in children)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                Grid.SetRow(child, grid.RowDefinitions.Count - 1);
                grid.Children.Add(child);
            }

            return grid;
        }

        /// <summary>
        /// The column twin of StackRows. It returns the same grid so a new Grid can be built and
        /// placed inline in one expression.
        /// </summary>
        private static Grid StackColumns(Grid grid, params UIElement[] children)
        {
            foreach (var child in children)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                Grid.SetColumn(child, grid.ColumnDefinitions.Count - 1);
                grid.Children.Add(child);
            }

            return grid;
        }

        /// <summary>
        /// Gives the button a 20x20 swatch and its label side by side. Border's BorderBrush is null
        /// by default, so the 2px swatch border draws nothing until a brush is assigned.
        /// </summary>
        private static void SetSlotContent(Button slotButton, Border swatch, TextBlock label)
        {
            swatch.Width = 20;
            swatch.Height = 20;
            swatch.BorderThickness = new Thickness(2);
            swatch.Margin = new Thickness(0, 0, 6, 0);
            slotButton.Margin = new Thickness(2);
            slotButton.Content = Stack(Orientation.Horizontal, swatch, label);
        }

        /// <summary>
        /// The handler is attached before the button is returned, so every button made here has a
        /// click handler even before its content is set in ArrangeControls.
        /// </summary>
        private static Button CreateClickButton(RoutedEventHandler clickHandler)
        {
            var button = new Button();
            button.Click += clickHandler;
            return button;
        }

        /// <summary>
        /// The PreviewKeyDown handler runs before the ToggleButton's own key handling, so it can
        /// act on a key before the card toggles itself.
        /// </summary>
        private ToggleButton CreateDisplayModeCard()
        {
            var card = new ToggleButton();
            card.PreviewKeyDown += OnToggleButtonPreviewKeyDown;
            card.Click += OnDisplayModeCardClick;
            return card;
        }

        private ComboBox CreateSourceComboBox()
        {
            var comboBox = new ComboBox();
            // Runs on any keyboard focus, whether by Tab or by a click that moves focus, in
            // addition to selection changes and opening the drop-down.
            comboBox.GotKeyboardFocus += OnSourceComboInteraction;
            comboBox.SelectionChanged += OnSourceSelectionChanged;
            comboBox.DropDownOpened += OnSourceComboDropDownOpened;
            return comboBox;
        }

        private CheckBox CreateShowRemainingCheckBox()
        {
            var checkBox = new CheckBox();
            checkBox.PreviewKeyDown += OnToggleButtonPreviewKeyDown;
            // Checked and Unchecked share one handler, and WPF raises them when IsChecked is set
            // from code too, so loading a saved value also calls OnPendingAiUsageSettingChanged.
            checkBox.Checked += OnPendingAiUsageSettingChanged;
            checkBox.Unchecked += OnPendingAiUsageSettingChanged;
            return checkBox;
        }

        private CheckBox CreateGeneralSettingsCheckBox()
        {
            var checkBox = new CheckBox();
            // As with the quota boxes, code that sets IsChecked also raises these events.
            checkBox.Checked += OnGeneralSettingsToggleChanged;
            checkBox.Unchecked += OnGeneralSettingsToggleChanged;
            checkBox.PreviewKeyDown += OnToggleButtonPreviewKeyDown;
            return checkBox;
        }

        private Button CreateAppearanceColorSlotButton()
        {
            var button = new Button();
            // Hover and keyboard focus are wired as matched pairs, enter with leave and got with
            // lost, so each state that is begun has a matching end.
            button.MouseEnter += OnInspectorAppearanceColorSlotMouseEnter;
            button.MouseLeave += OnInspectorAppearanceColorSlotMouseLeave;
            button.GotKeyboardFocus += OnInspectorAppearanceColorSlotGotKeyboardFocus;
            button.LostKeyboardFocus += OnInspectorAppearanceColorSlotLostKeyboardFocus;
            button.Click += OnInspectorAppearanceColorSlotClick;
            return button;
        }
    }
}
