/*
 * Line-area canvases hold one or two series, and metrics use either the default display or the
 * line area.
 */
using System.Windows;
using System.Windows.Controls;
using ResourceRadar.Hardware;
using ResourceRadar.SettingsUi;

namespace ResourceRadar.Toolbar;

internal enum LineAreaCanvasTopology
{
    SingleSeries,
    DualSeries,
}

public enum MetricDisplayMode
{
    Default,
    LineArea,
}
