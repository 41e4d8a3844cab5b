/*
 * Preview visual kinds, with Bar (0) as the default.
 */
using System.Windows;
using System.Windows.Controls;
using ResourceRadar.Hardware;
using ResourceRadar.Toolbar;

namespace ResourceRadar.SettingsUi;

internal enum ToolbarMetricBoxPreviewKind
{
    Bar,
    Text,
    LineArea,
    AiTwoBar,
}
