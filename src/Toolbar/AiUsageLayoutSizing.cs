namespace ResourceRadar.Toolbar;

internal static class AiUsageLayoutSizing
{
    /// <summary>
    /// Both usage rows of a two-bar section share one value width. The sample is the longer row text
    /// with every digit as '0', so the measured width holds while the percentages change.
    /// </summary>
    public static string GetMeasureSample(string? primaryText, string? secondaryText)
    {
        var primarySample = ToMeasureSample(primaryText);
        var secondarySample = ToMeasureSample(secondaryText);
        return secondarySample.Length > primarySample.Length ? secondarySample : primarySample;
    }

    private static string ToMeasureSample(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        var characters = text.ToCharArray();
        for (var index = 0; index < characters.Length; index++)
        {
            if (char.IsDigit(characters[index]))
            {
                characters[index] = '0';
            }
        }

        return new string(characters);
    }
}
