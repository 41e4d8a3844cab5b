/*
 * Holds the settings window's nested helper types. Two small value records carry button
 * presentation and the combined Claude and Codex diagnostics state. An immutable pending-state
 * record is changed only through copy-returning With methods. A bindable per-metric row item
 * raises PropertyChanged for its mutable UI state. The row keeps its display mode normalized, so
 * metrics without line-area support always hold the Default mode.
 */
using System.Windows;
using System.Windows.Media;
using ResourceRadar.Toolbar;
using ResourceRadar.AiProviders.Claude;
using ResourceRadar.AiProviders.Codex;
using ResourceRadar.Security;
using ResourceRadar.SettingsUi;

namespace ResourceRadar;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Manual-button text for the temperature sensor, with a tooltip that stays null unless one is
    /// given.
    /// </summary>
    private readonly record struct TemperatureSensorManualButtonPresentation(
        string Content,
        string? ToolTipText = null);

    /// <summary>
    /// Groups Claude and Codex credential status, usage snapshots, diagnostic details and optional
    /// refresh presentations, so the diagnostics view can pass them around as one value.
    /// </summary>
    private readonly record struct DiagnosticsProviderCredentialState(
        ClaudeCredentialStatus ClaudeCredentialStatus,
        ClaudeUsageSnapshot ClaudeUsageSnapshot,
        ClaudeDiagnosticDetail ClaudeDiagnosticDetail,
        ClaudeRefreshPresentation? ClaudePresentation,
        CodexCredentialStatus CodexCredentialStatus,
        CodexUsageSnapshot CodexUsageSnapshot,
        CodexSettingsDiagnosticDetail CodexDiagnosticDetail,
        CodexRefreshPresentation? CodexPresentation);

    /// <summary>
    /// Each With method uses a with-expression and returns a new instance, leaving the original
    /// record unchanged.
    /// </summary>
    private sealed record SettingsWindowPendingState(
        string SelectedMetricKey,
        SettingsShellModalKind OpenModal,
        AppSettings RepresentedSettings)
    {
        public static SettingsWindowPendingState Create(AppSettings settings)
        {
            ArgumentNullException.ThrowIfNull(settings);
            // A new pending state starts on the "Cpu" metric with no modal open. It stores the
            // result of Clone() rather than the caller's instance.
            return new SettingsWindowPendingState("Cpu", SettingsShellModalKind.None, settings.Clone());
        }

        public SettingsWindowPendingState WithSelectedMetric(string metricKey)
        {
            // The key is normalized through AppSettings first. If the result has length zero,
            // selection falls back to "Cpu" instead of keeping an empty key.
            string normalized = AppSettings.NormalizeMetricKey(metricKey);
            return this with { SelectedMetricKey = normalized.Length > 0 ? normalized : "Cpu" };
        }

        public SettingsWindowPendingState WithOpenModal(SettingsShellModalKind modalKind)
        {
            return this with { OpenModal = modalKind };
        }

        public SettingsWindowPendingState WithRepresentedSettings(AppSettings settings)
        {
            ArgumentNullException.ThrowIfNull(settings);
            // Throws on null before Clone is reached, matching the guard in Create.
            return this with { RepresentedSettings = settings.Clone() };
        }
    }

    /// <summary>
    /// Bindable row for one metric in the settings list. Only the properties routed through
    /// SetProperty notify the UI when they change.
    /// </summary>
    private sealed class SettingsShellMetricItem : System.ComponentModel.INotifyPropertyChanged
    {
        private string _shortTitle;
        private Brush _badgeBrush;
        private Brush _badgeTextBrush;
        private bool _isVisible;
        private MetricDisplayMode _displayMode;
        private bool _isMoveUpEnabled;
        private bool _isMoveDownEnabled;
        private bool _isDragging;
        private bool _isDragFeedbackActive;

        public SettingsShellMetricItem(
            ToolbarMetricKey metricKey,
            string key,
            string displayName,
            string shortTitle,
            string summary,
            Geometry iconGeometry,
            bool isVisible,
            MetricDisplayMode displayMode,
            string titleName,
            string titleBackgroundColorHex,
            string titleFontColorHex,
            string lineAreaColorHex,
            string secondaryLineAreaColorHex,
            string lowColorHex,
            string mediumColorHex,
            string orangeColorHex,
            string highColorHex,
            Brush badgeBrush,
            Brush badgeTextBrush)
        {
            MetricKey = metricKey;
            Key = key;
            DisplayName = displayName;
            _shortTitle = shortTitle;
            Summary = summary;
            IconGeometry = iconGeometry;
            _isVisible = isVisible;
            TitleName = titleName;
            TitleBackgroundColorHex = titleBackgroundColorHex;
            TitleFontColorHex = titleFontColorHex;
            LineAreaColorHex = lineAreaColorHex;
            SecondaryLineAreaColorHex = secondaryLineAreaColorHex;
            LowColorHex = lowColorHex;
            MediumColorHex = mediumColorHex;
            OrangeColorHex = orangeColorHex;
            HighColorHex = highColorHex;
            _badgeBrush = badgeBrush;
            _badgeTextBrush = badgeTextBrush;
            // Accessibility names are derived from the display name. For example, "Memory" yields
            // "Select Memory", "Memory visibility", "Move Memory up" and "Move Memory down".
            AutomationName = "Select " + displayName;
            VisibilityAutomationName = displayName + " visibility";
            MoveUpAutomationName = "Move " + displayName + " up";
            MoveDownAutomationName = "Move " + displayName + " down";
            DefaultDisplayModeLabel = SettingsMetricCatalog.GetDefaultDisplayModeLabel(metricKey);
            // This must be assigned before NormalizeDisplayMode runs on the next line, because
            // that method reads it. If the order were swapped, every metric would start in
            // Default.
            SupportsLineAreaDisplayMode = SettingsMetricCatalog.SupportsLineAreaDisplayMode(metricKey);
            _displayMode = NormalizeDisplayMode(displayMode);
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        public ToolbarMetricKey MetricKey { get; }
        public string Key { get; }
        public string DisplayName { get; }
        public string ShortTitle
        {
            get => _shortTitle;
            set => SetProperty(ref _shortTitle, value);
        }
        public string Summary { get; }
        public Geometry IconGeometry { get; }
        /// <summary>
        /// The title and colour hex properties are plain auto-properties, so changing them raises
        /// no PropertyChanged.
        /// </summary>
        public string TitleName { get; set; }
        public string TitleBackgroundColorHex { get; set; }
        public string TitleFontColorHex { get; set; }
        public string LineAreaColorHex { get; set; }
        public string SecondaryLineAreaColorHex { get; set; }
        public string LowColorHex { get; set; }
        public string MediumColorHex { get; set; }
        public string OrangeColorHex { get; set; }
        public string HighColorHex { get; set; }

        public bool IsVisible
        {
            get => _isVisible;
            set => SetProperty(ref _isVisible, value);
        }

        public MetricDisplayMode DisplayMode
        {
            get => _displayMode;
            // The incoming value is normalized before the equality check. Assigning LineArea to a
            // metric that cannot show it stores Default, and raises no event if the mode was
            // already Default.
            set => SetProperty(ref _displayMode, NormalizeDisplayMode(value));
        }

        public bool IsMoveUpEnabled
        {
            get => _isMoveUpEnabled;
            set => SetProperty(ref _isMoveUpEnabled, value);
        }

        public bool IsMoveDownEnabled
        {
            get => _isMoveDownEnabled;
            set => SetProperty(ref _isMoveDownEnabled, value);
        }

        public bool IsDragging
        {
            get => _isDragging;
            set => SetProperty(ref _isDragging, value);
        }

        public bool IsDragFeedbackActive
        {
            get => _isDragFeedbackActive;
            set => SetProperty(ref _isDragFeedbackActive, value);
        }

        public Brush BadgeBrush
        {
            get => _badgeBrush;
            set => SetProperty(ref _badgeBrush, value);
        }

        public Brush BadgeTextBrush
        {
            get => _badgeTextBrush;
            set => SetProperty(ref _badgeTextBrush, value);
        }

        public string AutomationName { get; }
        public string VisibilityAutomationName { get; }
        public string MoveUpAutomationName { get; }
        public string MoveDownAutomationName { get; }
        public string DefaultDisplayModeLabel { get; }
        public bool SupportsLineAreaDisplayMode { get; }

        /// <summary>
        /// Returns LineArea only when the metric supports it and that mode was requested. Every
        /// other combination maps to Default.
        /// </summary>
        private MetricDisplayMode NormalizeDisplayMode(MetricDisplayMode mode)
        {
            if (!SupportsLineAreaDisplayMode)
            {
                return MetricDisplayMode.Default;
            }

            return mode == MetricDisplayMode.LineArea
                ? MetricDisplayMode.LineArea
                : MetricDisplayMode.Default;
        }

        /// <summary>
        /// CallerMemberName fills in the calling property's name. The EqualityComparer check skips
        /// both the assignment and the event when the value is unchanged.
        /// </summary>
        private void SetProperty<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(field, value))
            {
                return;
            }

            field = value;
            // The null-conditional call makes this a no-op when nothing has subscribed to
            // PropertyChanged.
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }
}
