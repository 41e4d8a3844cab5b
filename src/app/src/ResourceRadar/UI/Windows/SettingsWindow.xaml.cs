using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Shapes;

namespace ResourceRadar
{
    public partial class SettingsWindow : Window
    {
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
        internal Border MetricDragGhost;
        internal Path DragGhostIconPath;
        internal TextBlock DragGhostTitleText;
        internal TextBlock DragGhostSummaryText;

        private const int PresetColorButtonCount = 12;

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
                CustomPresetSwatchesPanel.Children.Add(CreateClickButton(OnInspectorPresetColorClick));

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

            Content = SettingsWindowRoot;
        }

        private static Button CreateClickButton(RoutedEventHandler clickHandler)
        {
            var button = new Button();
            button.Click += clickHandler;
            return button;
        }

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
            comboBox.GotKeyboardFocus += OnSourceComboInteraction;
            comboBox.SelectionChanged += OnSourceSelectionChanged;
            comboBox.DropDownOpened += OnSourceComboDropDownOpened;
            return comboBox;
        }

        private CheckBox CreateShowRemainingCheckBox()
        {
            var checkBox = new CheckBox();
            checkBox.PreviewKeyDown += OnToggleButtonPreviewKeyDown;
            checkBox.Checked += OnPendingAiUsageSettingChanged;
            checkBox.Unchecked += OnPendingAiUsageSettingChanged;
            return checkBox;
        }

        private CheckBox CreateGeneralSettingsCheckBox()
        {
            var checkBox = new CheckBox();
            checkBox.Checked += OnGeneralSettingsToggleChanged;
            checkBox.Unchecked += OnGeneralSettingsToggleChanged;
            checkBox.PreviewKeyDown += OnToggleButtonPreviewKeyDown;
            return checkBox;
        }

        private Button CreateAppearanceColorSlotButton()
        {
            var button = new Button();
            button.MouseEnter += OnInspectorAppearanceColorSlotMouseEnter;
            button.MouseLeave += OnInspectorAppearanceColorSlotMouseLeave;
            button.GotKeyboardFocus += OnInspectorAppearanceColorSlotGotKeyboardFocus;
            button.LostKeyboardFocus += OnInspectorAppearanceColorSlotLostKeyboardFocus;
            button.Click += OnInspectorAppearanceColorSlotClick;
            return button;
        }
    }
}
