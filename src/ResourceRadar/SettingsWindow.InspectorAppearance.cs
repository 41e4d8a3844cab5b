/*
 * Edits and validates per-metric appearance colors for the settings window's inspector. It
 * supplies built-in default colors per metric and per slot, and shows which color slot and which
 * preset swatch are selected. A hue/shade color editor converts hex colors to a slider position
 * and back. Shell metric items are normalized before their badges and previews are refreshed, and
 * they are read back into validated appearance entries. Hue, shade, the active slot and the
 * editor-updating flag are fields shared by these methods. SetInspectorColorEditorColor and
 * CloseInspectorColorEditor both end by refreshing the preset and slot highlights, so the
 * highlights follow the active slot and the text box.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;

namespace ResourceRadar
{
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Returns the color a slot falls back to for a metric. Title and line-area slots depend on
        /// the metric key, while the four threshold slots are the same for every metric. For a key
        /// with no line-area default, such as an unlisted metric, the line-area slots yield
        /// string.Empty rather than a color.
        /// </summary>
        private string GetInspectorSlotDefaultHex(InspectorAppearanceColorSlot slot, string metricKey)
        {
            return slot switch
            {
                InspectorAppearanceColorSlot.TitleBackground => GetMetricDefaultTitleBackground(metricKey),
                InspectorAppearanceColorSlot.TitleFont => GetMetricDefaultTitleFont(metricKey),
                InspectorAppearanceColorSlot.Low => "#00FF64",
                InspectorAppearanceColorSlot.Moderate => "#FFDC00",
                InspectorAppearanceColorSlot.High => "#FF8C00",
                InspectorAppearanceColorSlot.Critical => "#FF3C3C",
                InspectorAppearanceColorSlot.LineAreaPrimary => GetMetricDefaultLineArea(metricKey),
                InspectorAppearanceColorSlot.LineAreaSecondary => GetMetricDefaultSecondaryLineArea(metricKey),
                _ => "#505050",
            };
        }

        private bool IsActiveInspectorAppearanceSlotVisible()
        {
            // With no active slot there is nothing to show, so the answer is false.
            if (_activeInspectorAppearanceColorSlot is not InspectorAppearanceColorSlot slot)
            {
                return false;
            }

            return IsInspectorAppearanceSlotVisible(slot);
        }

        private bool IsInspectorAppearanceSlotVisible(InspectorAppearanceColorSlot slot)
        {
            // LineAreaPrimary shares the Low button and LineAreaSecondary shares the Moderate
            // button, so those slots count as visible exactly when that shared button is visible.
            var button = slot switch
            {
                InspectorAppearanceColorSlot.TitleBackground => TitleBgSlotButton,
                InspectorAppearanceColorSlot.TitleFont => TitleColorSlotButton,
                InspectorAppearanceColorSlot.Low or InspectorAppearanceColorSlot.LineAreaPrimary => LowSlotButton,
                InspectorAppearanceColorSlot.Moderate or InspectorAppearanceColorSlot.LineAreaSecondary => ModerateSlotButton,
                InspectorAppearanceColorSlot.High => HighSlotButton,
                InspectorAppearanceColorSlot.Critical => CriticalSlotButton,
                _ => null,
            };

            return button is not null && button.Visibility == Visibility.Visible;
        }

        private void RefreshInspectorAppearanceColorSlotSelection()
        {
            // Every swatch is reset first, so at most one is highlighted after the refresh, even
            // when the active slot changed or was cleared.
            SetInspectorSlotSwatchActive(TitleBgSlotSwatch, false);
            SetInspectorSlotSwatchActive(TitleColorSlotSwatch, false);
            SetInspectorSlotSwatchActive(LowSlotSwatch, false);
            SetInspectorSlotSwatchActive(ModerateSlotSwatch, false);
            SetInspectorSlotSwatchActive(HighSlotSwatch, false);
            SetInspectorSlotSwatchActive(CriticalSlotSwatch, false);

            // The active swatch is highlighted only if its button is visible, so a slot whose
            // button is hidden leaves all six swatches unhighlighted.
            if (_activeInspectorAppearanceColorSlot is InspectorAppearanceColorSlot slot
                && IsInspectorAppearanceSlotVisible(slot)
                && TryGetInspectorSlotSwatch(slot, out var swatch))
            {
                SetInspectorSlotSwatchActive(swatch, true);
            }
        }

        private bool TryGetInspectorSlotSwatch(InspectorAppearanceColorSlot slot, out Border swatch)
        {
            // The mapping matches IsInspectorAppearanceSlotVisible: line-area slots reuse the Low
            // and Moderate swatches.
            swatch = slot switch
            {
                InspectorAppearanceColorSlot.TitleBackground => TitleBgSlotSwatch,
                InspectorAppearanceColorSlot.TitleFont => TitleColorSlotSwatch,
                InspectorAppearanceColorSlot.Low or InspectorAppearanceColorSlot.LineAreaPrimary => LowSlotSwatch,
                InspectorAppearanceColorSlot.Moderate or InspectorAppearanceColorSlot.LineAreaSecondary => ModerateSlotSwatch,
                InspectorAppearanceColorSlot.High => HighSlotSwatch,
                InspectorAppearanceColorSlot.Critical => CriticalSlotSwatch,
                _ => null!,
            };

            // An unmapped slot leaves swatch null and returns false.
            return swatch != null!;
        }

        private void SetInspectorSlotSwatchActive(Border swatch, bool isActive)
        {
            if (swatch is null)
            {
                return;
            }

            // FindResource throws when the key cannot be found, so SettingsAccentBrush must be
            // defined in a resource scope this window can reach.
            swatch.BorderBrush = isActive ? (Brush)FindResource("SettingsAccentBrush") : Brushes.Transparent;
        }

        // --- Shell item appearance delegation ---

        private void ApplyInspectorAppearanceToShellItem(SettingsShellMetricItem item)
        {
            // The title and the three required colors fall back to the metric's defaults when
            // invalid. Normalizing them before building the entry makes the short title and badge
            // brushes use the cleaned values.
            var normalizedTitleName = MetricAppearanceEntry.NormalizeTitleName(item.TitleName);
            var normalizedTitleBackgroundHex = MetricColorPaletteSettings.NormalizeHexColor(item.TitleBackgroundColorHex, GetMetricDefaultTitleBackground(item.Key));
            var normalizedTitleFontHex = MetricColorPaletteSettings.NormalizeHexColor(item.TitleFontColorHex, GetMetricDefaultTitleFont(item.Key));
            var normalizedLineAreaHex = MetricColorPaletteSettings.NormalizeHexColor(item.LineAreaColorHex, GetMetricDefaultLineArea(item.Key));

            item.TitleName = normalizedTitleName;
            item.TitleBackgroundColorHex = normalizedTitleBackgroundHex;
            item.TitleFontColorHex = normalizedTitleFontHex;
            item.LineAreaColorHex = normalizedLineAreaHex;

            // Threshold colors are optional: a value that does not normalize becomes an empty
            // string and is not replaced by a default.
            item.LowColorHex = NormalizeOptionalMetricAppearanceColor(item.LowColorHex);
            item.MediumColorHex = NormalizeOptionalMetricAppearanceColor(item.MediumColorHex);
            item.OrangeColorHex = NormalizeOptionalMetricAppearanceColor(item.OrangeColorHex);
            item.HighColorHex = NormalizeOptionalMetricAppearanceColor(item.HighColorHex);

            // Only Network and Disk carry a secondary line-area color. Other metrics keep that
            // property unchanged.
            if (HasSecondaryLineAreaSlot(item.Key))
            {
                item.SecondaryLineAreaColorHex = MetricColorPaletteSettings.NormalizeHexColor(item.SecondaryLineAreaColorHex, GetMetricDefaultSecondaryLineArea(item.Key));
            }

            var entry = CreateMetricAppearanceEntryForItem(item);
            item.ShortTitle = ResolveMetricShortTitle(item.Key, entry);
            // The badge brushes are built from the normalized hex, with the metric default also
            // passed as the fallback.
            item.BadgeBrush = CreateFrozenBrush(normalizedTitleBackgroundHex, GetMetricDefaultTitleBackground(item.Key));
            item.BadgeTextBrush = CreateFrozenBrush(normalizedTitleFontHex, GetMetricDefaultTitleFont(item.Key));
            UpdateInspectorHeader(item);
            RefreshDisplayModeCardPreviews(item);
        }

        private MetricColorPaletteSettings ResolveInspectorMetricColorPalette(SettingsShellMetricItem item)
        {
            // The entry is built from the item's current values and resolved against
            // _pendingMetricColors, so the palette reflects edits not yet read back through
            // TryReadShellAppearanceEntry.
            var itemEntry = CreateMetricAppearanceEntryForItem(item);
            return itemEntry.ResolveMetricColorPalette(_pendingMetricColors);
        }

        private static MetricAppearanceEntry CreateMetricAppearanceEntryForItem(SettingsShellMetricItem item)
        {
            // Copies the item's fields as they stand, with no normalization. Callers that need
            // cleaned values normalize the item first, as ApplyInspectorAppearanceToShellItem
            // does.
            return new MetricAppearanceEntry
            {
                TitleName = item.TitleName,
                TitleBackgroundColorHex = item.TitleBackgroundColorHex,
                TitleFontColorHex = item.TitleFontColorHex,
                LineAreaColorHex = item.LineAreaColorHex,
                SecondaryLineAreaColorHex = item.SecondaryLineAreaColorHex,
                LowColorHex = item.LowColorHex,
                MediumColorHex = item.MediumColorHex,
                OrangeColorHex = item.OrangeColorHex,
                HighColorHex = item.HighColorHex,
            };
        }

        private static string NormalizeOptionalMetricAppearanceColor(string raw)
        {
            // Null, empty and malformed input all collapse to string.Empty.
            return MetricColorPaletteSettings.TryNormalizeHexColor(raw, out var normalized) ? normalized : string.Empty;
        }

        private void SetInspectorColorEditorColor(string normalizedHex, bool updateText)
        {
            // Hue and shade fields are derived before any control is written, because the sliders
            // below are set from those fields.
            var color = ParseHexColor(normalizedHex);
            UpdateInspectorHueShadeFromColor(color);

            // The flag is raised only while the text box and sliders are written, and the finally
            // block lowers it even if a write throws.
            _isUpdatingInspectorColorEditor = true;
            try
            {
                // When updateText is false, the text box keeps its current contents, and the
                // preset refresh below compares against that text.
                if (updateText)
                {
                    CustomColorHexTextBox.Text = normalizedHex;
                }

                CustomColorHueSlider.Value = _currentInspectorHueDegrees;
                CustomColorShadeSlider.Value = _currentInspectorShadePosition;
                UpdateInspectorShadeSliderBackground();
            }
            finally
            {
                _isUpdatingInspectorColorEditor = false;
            }

            // Both refreshes run after the flag is cleared, so the highlights reflect the new text
            // and the active slot.
            RefreshInspectorPresetSwatchSelection();
            RefreshInspectorAppearanceColorSlotSelection();
        }

        private void CloseInspectorColorEditor()
        {
            // The active slot is cleared first because both refreshes below treat a null slot as
            // "highlight nothing".
            _activeInspectorAppearanceColorSlot = null;

            if (CustomColorEditorPanel is not null)
            {
                CustomColorEditorPanel.Visibility = Visibility.Collapsed;
            }

            // The text is emptied under the updating flag, the same way
            // SetInspectorColorEditorColor writes its controls.
            _isUpdatingInspectorColorEditor = true;
            try
            {
                if (CustomColorHexTextBox is not null)
                {
                    CustomColorHexTextBox.Text = string.Empty;
                }
            }
            finally
            {
                _isUpdatingInspectorColorEditor = false;
            }

            RefreshInspectorPresetSwatchSelection();
            RefreshInspectorAppearanceColorSlotSelection();
        }

        private void RefreshInspectorPresetSwatchSelection()
        {
            var normalizedCurrentHex = string.Empty;
            // Presets are highlighted only while a slot is being edited and the text box holds a
            // hex value that normalizes.
            var showSelection = _activeInspectorAppearanceColorSlot.HasValue
                && MetricColorPaletteSettings.TryNormalizeHexColor(CustomColorHexTextBox?.Text, out normalizedCurrentHex);
            var greenBrush = new SolidColorBrush(Color.FromRgb(0x00, 0xFF, 0x64));

            foreach (var child in CustomPresetSwatchesPanel.Children)
            {
                if (child is not Button swatchButton)
                {
                    continue;
                }

                // Both sides are normalized and compared case-insensitively, so a preset tagged
                // "#ff8c00" matches text "#FF8C00". Children that are not buttons are skipped, and
                // buttons without a string Tag are never highlighted.
                if (showSelection
                    && swatchButton.Tag is string swatchHexRaw
                    && MetricColorPaletteSettings.TryNormalizeHexColor(swatchHexRaw, out var presetHex)
                    && string.Equals(presetHex, normalizedCurrentHex, StringComparison.OrdinalIgnoreCase))
                {
                    swatchButton.BorderBrush = greenBrush;
                }
                else
                {
                    // Clearing the local value returns non-matching buttons to their style's
                    // border instead of painting them a fixed color.
                    swatchButton.ClearValue(Control.BorderBrushProperty);
                }
            }
        }

        private void UpdateInspectorShadeSliderBackground()
        {
            // The gradient runs white → pure hue → black from left to right, matching
            // CreateColorFromHueShade: shade 0 is white, 0.5 is the pure hue and 1 is black.
            var pureHueColor = CreateHueColor(_currentInspectorHueDegrees);

            CustomColorShadeSlider.Background = new LinearGradientBrush(
                new GradientStopCollection
                {
                    new(Colors.White, 0d),
                    new(pureHueColor, 0.5d),
                    new(Colors.Black, 1d),
                },
                new Point(0d, 0d),
                new Point(1d, 0d));
        }

        private void UpdateInspectorHueShadeFromColor(Color color)
        {
            // Channels are scaled to 0–1 so that hue, saturation and brightness can use the usual
            // max/min formulas.
            var normalizedRed = color.R / 255d;
            var normalizedGreen = color.G / 255d;
            var normalizedBlue = color.B / 255d;
            var maxChannel = Math.Max(normalizedRed, Math.Max(normalizedGreen, normalizedBlue));
            var minChannel = Math.Min(normalizedRed, Math.Min(normalizedGreen, normalizedBlue));
            var delta = maxChannel - minChannel;

            // For grays (delta ≈ 0), hue is undefined, so the previous _currentInspectorHueDegrees
            // is kept and the hue slider does not jump.
            if (delta > 0.0001d)
            {
                double hue;
                if (maxChannel == normalizedRed)
                {
                    // In C#, % keeps the sign of the dividend, so a negative result here is
                    // wrapped by the +360 below. Example: #FF0040 gives (0 − 0.251)/1 → −0.251 ×
                    // 60 ≈ −15°, stored as 345°.
                    hue = 60d * (((normalizedGreen - normalizedBlue) / delta) % 6d);
                }
                else if (maxChannel == normalizedGreen)
                {
                    hue = 60d * (((normalizedBlue - normalizedRed) / delta) + 2d);
                }
                else
                {
                    hue = 60d * (((normalizedRed - normalizedGreen) / delta) + 4d);
                }

                _currentInspectorHueDegrees = hue < 0 ? hue + 360d : hue;
            }

            // Saturation is delta/max, with black (max 0) treated as 0 to avoid dividing by zero.
            var saturation = maxChannel <= 0d ? 0d : delta / maxChannel;
            if (saturation < 0.0001d)
            {
                // Grays are placed by brightness alone: white (max 1) goes to 0 and black (max 0)
                // goes to 1.
                _currentInspectorShadePosition = Math.Clamp(1d - maxChannel, 0d, 1d);
            }
            else if (maxChannel >= 0.999d)
            {
                // Full-brightness colors sit on the white half. Example: #FF8080 has max 1 and
                // saturation ≈ 0.498, giving shade ≈ 0.249. CreateColorFromHueShade(0, 0.249)
                // mixes white toward red by 0.498 and returns #FF8080 again.
                _currentInspectorShadePosition = Math.Clamp(saturation * 0.5d, 0d, 0.5d);
            }
            else
            {
                // Other colors sit on the black half by brightness only. Example: #800000 has max
                // ≈ 0.502, giving shade ≈ 0.749. Mixing red toward black by 0.498 gives #800000
                // again.
                _currentInspectorShadePosition = Math.Clamp(0.5d + ((1d - maxChannel) * 0.5d), 0.5d, 1d);
            }
        }

        private static Color CreateColorFromHueShade(double hueDegrees, double shadePosition)
        {
            var pureHueColor = CreateHueColor(hueDegrees);
            // The shade is clamped to 0–1, and each half of that range is stretched to a full 0–1
            // mix amount. Example: shade 0.25 mixes white to hue by 0.5, and shade 0.75 mixes hue
            // to black by 0.5.
            var normalizedShade = Math.Clamp(shadePosition, 0d, 1d);

            return normalizedShade <= 0.5d
                ? MixColors(Colors.White, pureHueColor, normalizedShade / 0.5d)
                : MixColors(pureHueColor, Colors.Black, (normalizedShade - 0.5d) / 0.5d);
        }

        private static Color CreateHueColor(double hueDegrees)
        {
            // Wraps any angle, including negative ones, into [0, 360). Example: −30 becomes 330,
            // and 720 becomes 0.
            var normalizedHue = (hueDegrees % 360d + 360d) % 360d;
            const double maxChannel = 1d;
            // Despite its name, chroma holds the secondary channel of the fully saturated color.
            // Example: hue 30 gives 1 − |0.5 − 1| = 0.5, so red 1, green 0.5, blue 0, which ToByte
            // turns into #FF8000.
            var chroma = maxChannel * (1d - Math.Abs(((normalizedHue / 60d) % 2d) - 1d));
            double red;
            double green;
            double blue;

            // Each 60° sector fixes one channel at full, one at zero and one at the ramping value,
            // which gives the standard fully saturated, full-brightness hue.
            if (normalizedHue < 60d)
            {
                red = maxChannel;
                green = chroma;
                blue = 0d;
            }
            else if (normalizedHue < 120d)
            {
                red = chroma;
                green = maxChannel;
                blue = 0d;
            }
            else if (normalizedHue < 180d)
            {
                red = 0d;
                green = maxChannel;
                blue = chroma;
            }
            else if (normalizedHue < 240d)
            {
                red = 0d;
                green = chroma;
                blue = maxChannel;
            }
            else if (normalizedHue < 300d)
            {
                red = chroma;
                green = 0d;
                blue = maxChannel;
            }
            else
            {
                red = maxChannel;
                green = 0d;
                blue = chroma;
            }

            return Color.FromRgb(ToByte(red), ToByte(green), ToByte(blue));
        }

        private static Color MixColors(Color start, Color end, double amount)
        {
            // Linear interpolation per channel, with the amount clamped so that out-of-range
            // values return start or end exactly. Alpha is not carried over: the result is always
            // opaque.
            var normalizedAmount = Math.Clamp(amount, 0d, 1d);
            var startRed = start.R / 255d;
            var startGreen = start.G / 255d;
            var startBlue = start.B / 255d;
            var endRed = end.R / 255d;
            var endGreen = end.G / 255d;
            var endBlue = end.B / 255d;

            return Color.FromRgb(
                ToByte(startRed + ((endRed - startRed) * normalizedAmount)),
                ToByte(startGreen + ((endGreen - startGreen) * normalizedAmount)),
                ToByte(startBlue + ((endBlue - startBlue) * normalizedAmount)));
        }

        private static byte ToByte(double value)
        {
            // Math.Round uses banker's rounding by default, so 0.5 × 255 = 127.5 becomes 128. The
            // clamp keeps values outside 0–1 inside the byte range.
            return (byte)Math.Clamp((int)Math.Round(value * 255d), 0, 255);
        }

        private static string FormatHexColor(Color color)
        {
            // Produces uppercase #RRGGBB with no alpha. Example: (255, 128, 0) becomes "#FF8000".
            return $"#{color.R:X2}{color.G:X2}{color.B:X2}";
        }

        // --- Static helpers ---

        private static bool HasSecondaryLineAreaSlot(string metricKey)
        {
            // The match is ordinal and case-sensitive, so only the exact keys "Network" and "Disk"
            // have a secondary line area.
            return string.Equals(metricKey, "Network", StringComparison.Ordinal)
                || string.Equals(metricKey, "Disk", StringComparison.Ordinal);
        }

        private static bool SetStringValue(string current, string value, Action<string> assign)
        {
            // Returns whether the value changed, and calls assign only in that case. Two nulls
            // count as equal, so no assignment happens for them.
            if (string.Equals(current, value, StringComparison.Ordinal))
            {
                return false;
            }

            assign(value);
            return true;
        }

        private static string GetMetricDefaultTitle(string metricKey)
        {
            // Unknown metric keys get an empty default title.
            return metricKey switch
            {
                "Cpu" => "CPU",
                "CpuTemp" => "CTP",
                "Ram" => "RAM",
                "Gpu" => "GPU",
                "GpuTemp" => "GTP",
                "Network" => "NET",
                "Disk" => "DRV",
                "Claude" => "CLD",
                "Codex" => "CDX",
                _ => string.Empty,
            };
        }

        private static string GetMetricDefaultTitleBackground(string metricKey)
        {
            // Only the two listed metrics override the shared title background. The _ default is
            // also the fallback that GetInspectorSlotDefaultHex uses.
            return metricKey switch
            {
                "Claude" => "#D97757",
                "Codex" => "#0D6EFD",
                _ => "#505050",
            };
        }

        private static string GetMetricDefaultTitleFont(string metricKey)
        {
            // Only the exact key "Claude" gets the dark font color. Every other key, including
            // unknown ones, gets the light one.
            return metricKey == "Claude" ? "#000000" : "#FFFFFF";
        }

        private static string GetMetricDefaultLineArea(string metricKey)
        {
            // Unknown keys yield string.Empty, which callers pass as the fallback to
            // NormalizeHexColor.
            return metricKey switch
            {
                "Cpu" => "#2288FF",
                "CpuTemp" => "#FF7848",
                "Ram" => "#B478FF",
                "Gpu" => "#00D8B0",
                "GpuTemp" => "#FF4A82",
                "Network" => "#00FF64",
                "Disk" => "#FF3C3C",
                "Claude" => "#FF8C00",
                "Codex" => "#00D090",
                _ => string.Empty,
            };
        }

        private static string GetMetricDefaultSecondaryLineArea(string metricKey)
        {
            // Only the two metrics that HasSecondaryLineAreaSlot accepts have a default here. The
            // two defaults swap the colors of those metrics' primary line areas.
            return metricKey switch
            {
                "Network" => "#FF3C3C",
                "Disk" => "#00FF64",
                _ => string.Empty,
            };
        }

        private bool TryReadShellAppearanceEntry(string label, string metricKey, out MetricAppearanceEntry entry, bool showValidationMessage)
        {
            // entry is always assigned, but a false return can leave it partly filled. For
            // example, a bad optional color fails after the line-area and title fields are already
            // set.
            entry = new MetricAppearanceEntry();
            // The item is looked up by ordinal key, and the first match wins if keys repeat.
            var item = _settingsShellMetricItems.FirstOrDefault(candidate => string.Equals(candidate.Key, metricKey, StringComparison.Ordinal));
            if (item is null)
            {
                ShowCustomizationValidationMessage($"{label}: metric settings are unavailable.", showValidationMessage);
                return false;
            }

            // Checks stop at the first invalid field and return false, so only that field's label
            // is reported. showValidationMessage is forwarded unchanged to every check.
            if (!TryReadHexColor($"{label}: Line Area color", item.LineAreaColorHex, out var normalizedLineAreaColorHex, showValidationMessage))
            {
                return false;
            }

            if (!TryReadHexColor($"{label}: Title background color", item.TitleBackgroundColorHex, out var normalizedTitleBackgroundColorHex, showValidationMessage))
            {
                return false;
            }

            if (!TryReadHexColor($"{label}: Title font color", item.TitleFontColorHex, out var normalizedTitleFontColorHex, showValidationMessage))
            {
                return false;
            }

            entry.LineAreaColorHex = normalizedLineAreaColorHex;
            entry.TitleBackgroundColorHex = normalizedTitleBackgroundColorHex;
            entry.TitleFontColorHex = normalizedTitleFontColorHex;

            // The secondary color is checked only for Network and Disk, under its own label
            // instead of the metric's label.
            if (HasSecondaryLineAreaSlot(metricKey))
            {
                var secondaryLabel = string.Equals(metricKey, "Network", StringComparison.Ordinal) ? "Net (U)" : "Drive (R)";
                if (!TryReadHexColor($"{secondaryLabel}: Line Area color", item.SecondaryLineAreaColorHex, out var normalizedSecondaryLineAreaColorHex, showValidationMessage))
                {
                    return false;
                }

                entry.SecondaryLineAreaColorHex = normalizedSecondaryLineAreaColorHex;
            }

            var defaultTitle = GetMetricDefaultTitle(metricKey);
            // The title is trimmed and compared to the metric default without regard to case. A
            // match such as " cpu " for Cpu is stored as an empty title name.
            var normalizedTitleName = (item.TitleName ?? string.Empty).Trim();
            entry.TitleName = string.Equals(normalizedTitleName, defaultTitle, StringComparison.OrdinalIgnoreCase)
                ? string.Empty
                : MetricAppearanceEntry.NormalizeTitleName(normalizedTitleName);

            // The four threshold colors are checked only after the required colors and the title,
            // and they are assigned to the entry together once all four pass.
            if (!TryReadOptionalHexColor($"{label}: Low color", item.LowColorHex, out var lowHex, showValidationMessage))
            {
                return false;
            }

            if (!TryReadOptionalHexColor($"{label}: Medium color", item.MediumColorHex, out var mediumHex, showValidationMessage))
            {
                return false;
            }

            if (!TryReadOptionalHexColor($"{label}: Orange color", item.OrangeColorHex, out var orangeHex, showValidationMessage))
            {
                return false;
            }

            if (!TryReadOptionalHexColor($"{label}: High color", item.HighColorHex, out var highHex, showValidationMessage))
            {
                return false;
            }

            entry.LowColorHex = lowHex;
            entry.MediumColorHex = mediumHex;
            entry.OrangeColorHex = orangeHex;
            entry.HighColorHex = highHex;

            return true;
        }
    }
}
