/*
 * Turns raw metric readings into display text and bar fractions. Speeds are scaled by powers of
 * 1000 into a number and unit, and temperatures are rounded to whole degrees in °C or °F and
 * mapped onto a bar from 0 to a given maximum. Usage percentages are clamped and can be flipped to
 * show the remaining share.
 */
using System;
using System.Globalization;

namespace ResourceRadar.Toolbar;

internal static class ToolbarValueFormatting
{
    internal const int MinMaxTemperatureScaleC = 80;
    internal const int MaxMaxTemperatureScaleC = 150;
    private const float MinTemperatureC = 0f;
    private static readonly float MinTemperatureF = CelsiusToFahrenheit(MinTemperatureC);
    private static readonly string[] NetworkUnits = ["Kb/s", "Mb/s", "Gb/s", "Tb/s", "Pb/s"];
    private static readonly string[] DriveUnits = ["KB/s", "MB/s", "GB/s", "TB/s", "PB/s"];

    public static ScaledValue FormatNetworkSpeed(float speedMbits)
    {
        // Mbit/s times 1000 gives Kb/s, the first unit: 2.5 becomes 2500 Kb/s, shown as "2.5"
        // Mb/s.
        return FormatScaledSpeed(speedMbits * 1000.0, NetworkUnits);
    }

    public static ScaledValue FormatNetworkSpeed(float speedMbits, bool isAvailable)
    {
        if (!isAvailable)
        {
            return new ScaledValue("--", string.Empty);
        }

        return FormatNetworkSpeed(speedMbits);
    }

    public static ScaledValue FormatDriveSpeed(float speedMBps)
    {
        // MB/s times 1000 gives KB/s: 1500 MB/s becomes 1,500,000 KB/s, shown as "1.5" GB/s.
        return FormatScaledSpeed(speedMBps * 1000.0, DriveUnits);
    }

    public static ScaledValue FormatDriveSpeed(float speedMBps, bool isAvailable)
    {
        if (!isAvailable)
        {
            return new ScaledValue("--", string.Empty);
        }

        return FormatDriveSpeed(speedMBps);
    }

    public static string FormatTemperatureText(float celsius, bool useFahrenheit, float maxTemperatureC)
    {
        if (useFahrenheit)
        {
            var fahrenheit = CelsiusToFahrenheit(celsius);
            // MathF.Round rounds halves to even, so 72.5°F shows as 72°F.
            return $"{(int)MathF.Round(fahrenheit)}°F";
        }

        return $"{(int)MathF.Round(celsius)}°C";
    }

    public static float NormalizeTemperatureForBar(float celsius, bool useFahrenheit, float maxTemperatureC)
    {
        if (useFahrenheit)
        {
            var fahrenheit = CelsiusToFahrenheit(celsius);
            // The bar spans 0°C (32°F) up to the max in either scale, so the fraction matches. For
            // example, 45°C with a 90°C max gives 0.5, the same as 113°F within 32–194°F.
            var range = CelsiusToFahrenheit(maxTemperatureC) - MinTemperatureF;
            if (range <= 0f)
            {
                return 0f;
            }

            return Math.Clamp((fahrenheit - MinTemperatureF) / range, 0f, 1f);
        }

        var celsiusRange = maxTemperatureC - MinTemperatureC;
        if (celsiusRange <= 0f)
        {
            return 0f;
        }

        return Math.Clamp((celsius - MinTemperatureC) / celsiusRange, 0f, 1f);
    }

    public static float ClampTemperatureC(float celsius, float maxTemperatureC)
    {
        // Math.Clamp throws if maxTemperatureC is below 0, because min would then exceed max.
        return Math.Clamp(celsius, MinTemperatureC, maxTemperatureC);
    }

    public static UsagePercentDisplay FormatUsagePercent(double? usedPercent, bool showRemaining)
    {
        if (usedPercent is null ||
            double.IsNaN(usedPercent.Value) ||
            double.IsInfinity(usedPercent.Value))
        {
            return UsagePercentDisplay.Unavailable;
        }

        var clampedUsed = Math.Clamp((float)usedPercent.Value, 0f, 100f);
        // The bar fill follows the displayed number. 73.4% used with showRemaining gives 26.6 for
        // both text and bar, and inputs above 100 clamp to 100 used, 0 remaining.
        var displayValue = showRemaining
            ? Math.Clamp(100f - clampedUsed, 0f, 100f)
            : clampedUsed;

        return new UsagePercentDisplay(
            IsAvailable: true,
            UsedPercent: clampedUsed,
            DisplayPercent: displayValue,
            BarFillPercent: displayValue);
    }

    private static ScaledValue FormatScaledSpeed(double baseValue, string[] units)
    {
        var unitIndex = 0;
        var value = baseValue;

        // Stops at the last unit, so larger values stay in Pb/s with big numbers. Values under
        // 1000, including negatives, stay in the first unit.
        while (value >= 1000.0 && unitIndex < units.Length - 1)
        {
            value /= 1000.0;
            unitIndex++;
        }

        // F1 with the invariant culture always gives one decimal and a '.' separator.
        return new ScaledValue(
            value.ToString("F1", CultureInfo.InvariantCulture),
            units[unitIndex]);
    }

    private static float CelsiusToFahrenheit(float celsius)
    {
        return celsius * 9f / 5f + 32f;
    }
}
