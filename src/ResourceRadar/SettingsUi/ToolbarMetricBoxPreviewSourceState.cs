/*
 * Whether a preview's data source applies, is missing, or is selected.
 */
using System.Windows.Controls;
using ResourceRadar.Toolbar;

namespace ResourceRadar.SettingsUi;

internal enum ToolbarMetricBoxPreviewSourceState
{
    NotApplicable,
    Missing,
    Selected,
}
