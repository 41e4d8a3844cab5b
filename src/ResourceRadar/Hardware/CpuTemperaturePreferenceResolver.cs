/*
 * Picks the temperature sensor that best represents the CPU from a list of named readings.
 * DetectVendor guesses the vendor from the hardware name. TrySelectBestCandidate drops readings
 * outside a plausible range and scores the rest with TryScoreCandidate, which lower-cases the
 * name, rejects exclusion tokens and applies an Intel, AMD or vendor-neutral table that yields a
 * score, confidence and reason tag. TrySelectBestMotherboardFallbackCandidate works the same way
 * with its own scorer, which gives every match Medium confidence. Both selectors keep only a local
 * running best and share no state between calls.
 */
namespace ResourceRadar.Hardware;

internal static class CpuTemperaturePreferenceResolver
{
    /// <summary>
    /// Returns Unknown for null, empty or whitespace names. Tokens match case-insensitively as
    /// substrings, and the AMD tokens are tested first, so a name containing both "Ryzen" and
    /// "Core" resolves to Amd.
    /// </summary>
    internal static CpuVendor DetectVendor(string? hardwareName)
    {
        if (string.IsNullOrWhiteSpace(hardwareName))
        {
            return CpuVendor.Unknown;
        }

        string normalized = hardwareName.Trim();
        if (ContainsAny(normalized, "AMD", "Ryzen", "Threadripper", "EPYC"))
        {
            return CpuVendor.Amd;
        }

        if (ContainsAny(normalized, "Intel", "Core", "Xeon", "Pentium", "Celeron"))
        {
            return CpuVendor.Intel;
        }

        return CpuVendor.Unknown;
    }

    /// <summary>
    /// Ranks by confidence first, then score, then the hotter reading, so a High candidate scoring
    /// 800 beats a Medium one scoring 1000. The found flag makes the first accepted candidate win
    /// unconditionally. When nothing is accepted the outputs stay default, None and "no-match" and
    /// the method returns false. Confidence is compared by the enum's underlying values, so the
    /// member order of TemperatureConfidence decides the ranking.
    /// </summary>
    internal static bool TrySelectBestCandidate(
        CpuVendor vendor,
        IReadOnlyList<CpuTemperatureCandidate> candidates,
        out CpuTemperatureCandidate selected,
        out TemperatureConfidence confidence,
        out string reason)
    {
        selected = default;
        confidence = TemperatureConfidence.None;
        reason = "no-match";

        bool found = false;
        int bestScore = int.MinValue;

        for (int i = 0; i < candidates.Count; i++)
        {
            CpuTemperatureCandidate candidate = candidates[i];
            if (!IsPlausibleTemperature(candidate.TemperatureC) ||
                !TryScoreCandidate(vendor, candidate.Name, out int score, out TemperatureConfidence candidateConfidence, out string candidateReason))
            {
                continue;
            }

            // Example: two Intel "cpu package" readings of 55 and 61 both score 1000 with High
            // confidence, so the last clause lets 61 replace 55.
            if (!found ||
                candidateConfidence > confidence ||
                (candidateConfidence == confidence && score > bestScore) ||
                (candidateConfidence == confidence && score == bestScore && candidate.TemperatureC > selected.TemperatureC))
            {
                selected = candidate;
                confidence = candidateConfidence;
                reason = candidateReason;
                bestScore = score;
                found = true;
            }
        }

        return found;
    }

    /// <summary>
    /// Unlike the main selector, this ranks by score first, then confidence, then temperature. Its
    /// scorer only ever yields Medium, so a tie on score falls straight to the higher temperature.
    /// Returns false with default outputs when no candidate is accepted.
    /// </summary>
    internal static bool TrySelectBestMotherboardFallbackCandidate(
        IReadOnlyList<CpuTemperatureCandidate> candidates,
        out CpuTemperatureCandidate selected,
        out TemperatureConfidence confidence,
        out string reason)
    {
        selected = default;
        confidence = TemperatureConfidence.None;
        reason = "no-match";

        bool found = false;
        int bestScore = int.MinValue;

        for (int i = 0; i < candidates.Count; i++)
        {
            CpuTemperatureCandidate candidate = candidates[i];
            if (!IsPlausibleTemperature(candidate.TemperatureC) ||
                !TryScoreMotherboardFallbackCandidate(candidate.Name, out int score, out TemperatureConfidence candidateConfidence, out string candidateReason))
            {
                continue;
            }

            if (!found ||
                score > bestScore ||
                (score == bestScore && candidateConfidence > confidence) ||
                (score == bestScore && candidateConfidence == confidence && candidate.TemperatureC > selected.TemperatureC))
            {
                selected = candidate;
                confidence = candidateConfidence;
                reason = candidateReason;
                bestScore = score;
                found = true;
            }
        }

        return found;
    }

    /// <summary>
    /// Returns false with score 0, None and "rejected" for null or whitespace names and for every
    /// exclusion below. Otherwise the result comes entirely from the vendor table chosen at the
    /// end.
    /// </summary>
    internal static bool TryScoreCandidate(
        CpuVendor vendor,
        string? candidateName,
        out int score,
        out TemperatureConfidence confidence,
        out string reason)
    {
        score = 0;
        confidence = TemperatureConfidence.None;
        reason = "rejected";

        if (string.IsNullOrWhiteSpace(candidateName))
        {
            return false;
        }

        // Lower-casing here lets the ordinal lower-case prefix checks in StartsWithCoreIndex and
        // the exact "package" comparison match whatever casing the sensor uses.
        string normalized = candidateName.Trim().ToLowerInvariant();
        // Matching is by substring, so each token rejects any name that contains it anywhere. A
        // short token such as "ec" or "aux" rejects every name containing those letters, even
        // inside a longer word.
        if (ContainsAny(
                normalized,
                "distance to tjmax",
                "gpu",
                "graphics",
                "igpu",
                "hot spot",
                "hotspot",
                "junction",
                "memory",
                "dimm",
                "vrm",
                "mos",
                "nvidia",
                "geforce",
                "radeon",
                "pch",
                "chipset",
                "storage",
                "fan",
                "voltage",
                "power",
                "load",
                "clock",
                "socket",
                "cputin",
                "tmpin",
                "motherboard",
                "mainboard",
                "system",
                "ambient",
                "board",
                "aux",
                "coolant",
                "liquid",
                "water",
                "acpi",
                "wmi",
                "ec",
                "smbus",
                "super i/o"))
        {
            return false;
        }

        // A bare Tctl reading is a control value rather than the die temperature;
        // Tctl/Tdie variants remain accepted.
        if (ContainsAny(normalized, "tctl") && !ContainsAny(normalized, "tdie"))
        {
            return false;
        }

        // Names containing "iod" or "soc" are rejected for every vendor before scoring.
        if (ContainsAny(normalized, "iod", "soc"))
        {
            return false;
        }

        // A "ccd" name survives only as "tccd" or together with "tdie". The AMD and vendor-neutral
        // tables then score it 950 as "tccd"; the Intel table has no rule for it, so it ends up
        // rejected.
        if (ContainsAny(normalized, "ccd") && !IsExplicitAmdCcdDieCandidate(normalized))
        {
            return false;
        }

        // Unknown and any other vendor value use the neutral table, which combines the AMD rules
        // with the Intel numbered-core rule at a lower score.
        return vendor switch
        {
            CpuVendor.Intel => TryScoreIntelCandidate(normalized, out score, out confidence, out reason),
            CpuVendor.Amd => TryScoreAmdCandidate(normalized, out score, out confidence, out reason),
            _ => TryScoreVendorNeutralCandidate(normalized, out score, out confidence, out reason)
        };
    }

    /// <summary>
    /// Scores sensor names for the fallback path, giving every match Medium confidence. Its
    /// exclusion list adds "core average" but leaves out "acpi", "wmi", "ec", "smbus" and "super
    /// i/o". It also skips the tctl, iod, soc and ccd rejections, so such names can still reach the
    /// rules below. Scores fall from 1000 for a CPU package to 800 for a generic CPU temperature
    /// name.
    /// </summary>
    internal static bool TryScoreMotherboardFallbackCandidate(
        string? candidateName,
        out int score,
        out TemperatureConfidence confidence,
        out string reason)
    {
        score = 0;
        confidence = TemperatureConfidence.None;
        reason = "rejected";

        if (string.IsNullOrWhiteSpace(candidateName))
        {
            return false;
        }

        string normalized = candidateName.Trim().ToLowerInvariant();
        if (ContainsAny(
                normalized,
                "core average",
                "distance to tjmax",
                "gpu",
                "graphics",
                "igpu",
                "hot spot",
                "hotspot",
                "junction",
                "memory",
                "dimm",
                "vrm",
                "mos",
                "nvidia",
                "geforce",
                "radeon",
                "pch",
                "chipset",
                "storage",
                "fan",
                "voltage",
                "power",
                "load",
                "clock",
                "socket",
                "cputin",
                "tmpin",
                "motherboard",
                "mainboard",
                "system",
                "ambient",
                "board",
                "aux",
                "coolant",
                "liquid",
                "water"))
        {
            return false;
        }

        if (IsCpuPackageName(normalized))
        {
            score = 1000;
            confidence = TemperatureConfidence.Medium;
            reason = "cpu-package";
            return true;
        }

        if (ContainsAny(normalized, "peci"))
        {
            score = 980;
            confidence = TemperatureConfidence.Medium;
            reason = "cpu-peci";
            return true;
        }

        if (ContainsAny(normalized, "tsi"))
        {
            score = 975;
            confidence = TemperatureConfidence.Medium;
            reason = "cpu-tsi";
            return true;
        }

        // A standalone Tdie reading outranks the combined Tctl/Tdie one. The second clause routes
        // "core (tctl/tdie)" names to the 960 rule below.
        if (ContainsAny(normalized, "tdie") && !ContainsAny(normalized, "tctl/tdie", "core (tctl/tdie)"))
        {
            score = 970;
            confidence = TemperatureConfidence.Medium;
            reason = "tdie";
            return true;
        }

        if (ContainsAny(normalized, "core (tctl/tdie)", "tctl/tdie"))
        {
            score = 960;
            confidence = TemperatureConfidence.Medium;
            reason = "tctl-tdie";
            return true;
        }

        if (ContainsAny(normalized, "tcase"))
        {
            score = 930;
            confidence = TemperatureConfidence.Medium;
            reason = "cpu-tcase";
            return true;
        }

        if (ContainsAny(normalized, "core max"))
        {
            score = 900;
            confidence = TemperatureConfidence.Medium;
            reason = "core-max";
            return true;
        }

        // Accepts numbered-core names such as "core #0", or any name containing "cpu core", all at
        // 850 whatever the index.
        if (IsIndividualIntelCoreName(normalized) || ContainsAny(normalized, "cpu core"))
        {
            score = 850;
            confidence = TemperatureConfidence.Medium;
            reason = "cpu-core";
            return true;
        }

        if (IsMotherboardFallbackCpuName(normalized))
        {
            score = 800;
            confidence = TemperatureConfidence.Medium;
            reason = "cpu";
            return true;
        }

        return false;
    }

    /// <summary>
    /// Accepts only finite readings strictly between 0 and 130 °C. Both selectors skip exactly 0,
    /// exactly 130, NaN and infinities before any scoring.
    /// </summary>
    private static bool IsPlausibleTemperature(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value) && value > 0f && value < 130f;
    }

    /// <summary>
    /// Returns true on the first token found as a case-insensitive substring, and false when none
    /// is found.
    /// </summary>
    private static bool ContainsAny(string value, params string[] tokens)
    {
        foreach (string token in tokens)
        {
            if (value.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Accepts only package, core-max, numbered-core and core-average names; Tdie, Tctl/Tdie and
    /// Tccd names are rejected for Intel. Core average gets 100 with Medium confidence, so any High
    /// candidate outranks it in TrySelectBestCandidate.
    /// </summary>
    private static bool TryScoreIntelCandidate(
        string candidateName,
        out int score,
        out TemperatureConfidence confidence,
        out string reason)
    {
        if (IsCpuPackageName(candidateName))
        {
            score = 1000;
            confidence = TemperatureConfidence.High;
            reason = "cpu-package";
            return true;
        }

        if (ContainsAny(candidateName, "core max"))
        {
            score = 900;
            confidence = TemperatureConfidence.High;
            reason = "core-max";
            return true;
        }

        if (IsIndividualIntelCoreName(candidateName))
        {
            score = 800;
            confidence = TemperatureConfidence.High;
            reason = "cpu-core";
            return true;
        }

        if (ContainsAny(candidateName, "core average"))
        {
            score = 100;
            confidence = TemperatureConfidence.Medium;
            reason = "core-average";
            return true;
        }

        score = 0;
        confidence = TemperatureConfidence.None;
        reason = "rejected";
        return false;
    }

    /// <summary>
    /// Expects an already lower-cased name, and each prefix must be followed directly by a digit.
    /// </summary>
    private static bool IsIndividualIntelCoreName(string candidateName)
    {
        return StartsWithCoreIndex(candidateName, "cpu core #") ||
               StartsWithCoreIndex(candidateName, "core #") ||
               StartsWithCoreIndex(candidateName, "p-core #") ||
               StartsWithCoreIndex(candidateName, "e-core #");
    }

    /// <summary>
    /// Qualifies only the exact name "cpu" or a name containing one of the listed CPU phrases.
    /// </summary>
    private static bool IsMotherboardFallbackCpuName(string candidateName)
    {
        if (string.Equals(candidateName, "cpu", StringComparison.Ordinal))
        {
            return true;
        }

        // Bare "temperature"/"thermal"/"diode" names are intentionally excluded.
        return ContainsAny(candidateName, "cpu temp", "cpu temperature", "cpu thermal", "cpu diode");
    }

    /// <summary>
    /// Example: "p-core #12" matches "p-core #" because the next character is the digit 1. "core #"
    /// alone fails the length check and "core #a" fails the digit check. The prefix comparison is
    /// ordinal and case-sensitive.
    /// </summary>
    private static bool StartsWithCoreIndex(string candidateName, string prefix)
    {
        return candidateName.StartsWith(prefix, StringComparison.Ordinal) &&
               candidateName.Length > prefix.Length &&
               char.IsDigit(candidateName[prefix.Length]);
    }

    /// <summary>
    /// AMD order is package 1000, explicit CCD die 950, standalone Tdie 900, Tctl/Tdie 850 and core
    /// max 800, all with High confidence. Numbered-core and core-average names are rejected for
    /// this vendor.
    /// </summary>
    private static bool TryScoreAmdCandidate(
        string candidateName,
        out int score,
        out TemperatureConfidence confidence,
        out string reason)
    {
        if (IsCpuPackageName(candidateName))
        {
            score = 1000;
            confidence = TemperatureConfidence.High;
            reason = "cpu-package";
            return true;
        }

        if (IsExplicitAmdCcdDieCandidate(candidateName))
        {
            score = 950;
            confidence = TemperatureConfidence.High;
            reason = "tccd";
            return true;
        }

        if (ContainsAny(candidateName, "tdie") && !ContainsAny(candidateName, "tctl/tdie", "core (tctl/tdie)"))
        {
            score = 900;
            confidence = TemperatureConfidence.High;
            reason = "tdie";
            return true;
        }

        if (ContainsAny(candidateName, "core (tctl/tdie)", "tctl/tdie"))
        {
            score = 850;
            confidence = TemperatureConfidence.High;
            reason = "tctl-tdie";
            return true;
        }

        if (ContainsAny(candidateName, "core max"))
        {
            score = 800;
            confidence = TemperatureConfidence.High;
            reason = "core-max";
            return true;
        }

        score = 0;
        confidence = TemperatureConfidence.None;
        reason = "rejected";
        return false;
    }

    /// <summary>
    /// Uses the AMD order and scores up to core max, then numbered cores at 700 with High
    /// confidence and core average at 100 with Medium. An unknown vendor therefore still accepts
    /// sensors named in either family's style.
    /// </summary>
    private static bool TryScoreVendorNeutralCandidate(
        string candidateName,
        out int score,
        out TemperatureConfidence confidence,
        out string reason)
    {
        if (IsCpuPackageName(candidateName))
        {
            score = 1000;
            confidence = TemperatureConfidence.High;
            reason = "cpu-package";
            return true;
        }

        if (IsExplicitAmdCcdDieCandidate(candidateName))
        {
            score = 950;
            confidence = TemperatureConfidence.High;
            reason = "tccd";
            return true;
        }

        if (ContainsAny(candidateName, "tdie") && !ContainsAny(candidateName, "tctl/tdie", "core (tctl/tdie)"))
        {
            score = 900;
            confidence = TemperatureConfidence.High;
            reason = "tdie";
            return true;
        }

        if (ContainsAny(candidateName, "core (tctl/tdie)", "tctl/tdie"))
        {
            score = 850;
            confidence = TemperatureConfidence.High;
            reason = "tctl-tdie";
            return true;
        }

        if (ContainsAny(candidateName, "core max"))
        {
            score = 800;
            confidence = TemperatureConfidence.High;
            reason = "core-max";
            return true;
        }

        if (IsIndividualIntelCoreName(candidateName))
        {
            score = 700;
            confidence = TemperatureConfidence.High;
            reason = "cpu-core";
            return true;
        }

        if (ContainsAny(candidateName, "core average"))
        {
            score = 100;
            confidence = TemperatureConfidence.Medium;
            reason = "core-average";
            return true;
        }

        score = 0;
        confidence = TemperatureConfidence.None;
        reason = "rejected";
        return false;
    }

    /// <summary>
    /// The exact "package" test is ordinal, so it depends on the caller having trimmed and
    /// lower-cased the name. Any other name needs the phrase "cpu package" somewhere.
    /// </summary>
    private static bool IsCpuPackageName(string candidateName)
    {
        return string.Equals(candidateName, "package", StringComparison.Ordinal) ||
               ContainsAny(candidateName, "cpu package");
    }

    /// <summary>
    /// "&amp;&amp;" binds tighter than "||", so this reads as "tccd", or "ccd" together with
    /// "tdie".
    /// </summary>
    private static bool IsExplicitAmdCcdDieCandidate(string candidateName)
    {
        return ContainsAny(candidateName, "tccd") ||
               ContainsAny(candidateName, "ccd") && ContainsAny(candidateName, "tdie");
    }
}
