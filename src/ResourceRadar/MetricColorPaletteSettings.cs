/*
 * Holds the shared five-color palette for metric levels and validates hex color strings for it and
 * for the per-metric appearance entries. TryNormalizeHexColor is the validator. NormalizeHexColor
 * wraps it and substitutes a caller-chosen fallback on failure. CloneNormalized applies that
 * fallback to each palette color, using the built-in default for that color.
 */
using System;
using System.Linq;

namespace ResourceRadar;

public sealed class MetricColorPaletteSettings
{
    private const string DefaultLowColorHex = "#00FF64";
    private const string DefaultMediumColorHex = "#FFDC00";
    private const string DefaultOrangeColorHex = "#FF8C00";
    private const string DefaultHighColorHex = "#FF3C3C";
    private const string DefaultUnavailableColorHex = "#505050";

    public string LowColorHex { get; set; } = DefaultLowColorHex;

    public string MediumColorHex { get; set; } = DefaultMediumColorHex;

    public string OrangeColorHex { get; set; } = DefaultOrangeColorHex;

    public string HighColorHex { get; set; } = DefaultHighColorHex;

    public string UnavailableColorHex { get; set; } = DefaultUnavailableColorHex;

    /// <summary>
    /// Each blank or invalid color reverts to its own built-in default; valid ones are returned
    /// uppercased with a leading "#".
    /// </summary>
    public MetricColorPaletteSettings CloneNormalized()
    {
        return new MetricColorPaletteSettings
        {
            LowColorHex = NormalizeHexColor(LowColorHex, DefaultLowColorHex),
            MediumColorHex = NormalizeHexColor(MediumColorHex, DefaultMediumColorHex),
            OrangeColorHex = NormalizeHexColor(OrangeColorHex, DefaultOrangeColorHex),
            HighColorHex = NormalizeHexColor(HighColorHex, DefaultHighColorHex),
            UnavailableColorHex = NormalizeHexColor(UnavailableColorHex, DefaultUnavailableColorHex)
        };
    }

    /// <summary>
    /// The fallback is returned as given, without validation.
    /// </summary>
    public static string NormalizeHexColor(string? value, string fallback)
    {
        return TryNormalizeHexColor(value, out var normalized) ? normalized : fallback;
    }

    public static bool TryNormalizeHexColor(string? value, out string normalized)
    {
        normalized = string.Empty;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        string digits = value.Trim();
        // Only one leading "#" is stripped, so "##FF8C00" keeps seven characters and fails.
        if (digits.StartsWith('#'))
        {
            digits = digits.Substring(1);
        }

        // Only the six-digit form passes: "#abc" and eight-digit forms with alpha are rejected,
        // while " ff8c00 " becomes "#FF8C00".
        if (digits.Length != 6 || !digits.All(Uri.IsHexDigit))
        {
            return false;
        }

        normalized = "#" + digits.ToUpperInvariant();
        return true;
    }
}
