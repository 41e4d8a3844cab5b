/*
 * Reads fields from System.Text.Json elements for the app-server protocol, where one field may
 * appear under several alternative names. TryGetProperty resolves the first listed name present,
 * and the typed readers build on it. They report malformed input by returning false with an error
 * message that names the property. Required readers name the first listed alias when nothing
 * matches, and the matched alias when the value has the wrong type. Optional readers succeed both
 * on absence and on JSON null, and a found flag separates a missing property from a present one.
 */
using System;
using System.Globalization;
using System.Text.Json;

namespace ResourceRadar.AiProviders.Codex;

internal static class CodexAppServerProtocolJson
{
    /// <summary>
    /// Also returns false when the element is not an object.
    /// </summary>
    public static bool HasAnyProperty(JsonElement element, params string[] propertyNames)
    {
        return TryGetProperty(element, out _, out _, propertyNames);
    }

    public static bool TryGetProperty(
        JsonElement element,
        out JsonElement property,
        out string? matchedName,
        params string[] propertyNames)
    {
        if (propertyNames is null)
        {
            throw new ArgumentNullException(nameof(propertyNames));
        }

        // Arrays, strings and default (Undefined) elements report not found here, instead of
        // reaching JsonElement.TryGetProperty, which throws InvalidOperationException for
        // non-object kinds.
        if (element.ValueKind is not JsonValueKind.Object)
        {
            property = default;
            matchedName = null;
            return false;
        }

        // Names are tried in the order given and the first hit wins, so the order sets priority.
        // For an object holding both "a" and "b", passing ("b", "a") returns "b". Matching is
        // exact and case-sensitive.
        for (var index = 0; index < propertyNames.Length; index++)
        {
            var propertyName = propertyNames[index];
            if (element.TryGetProperty(propertyName, out property))
            {
                matchedName = propertyName;
                return true;
            }
        }

        property = default;
        matchedName = null;
        return false;
    }

    public static bool TryReadRequiredBoolean(
        JsonElement objectElement,
        out bool value,
        out string? errorMessage,
        params string[] propertyNames)
    {
        value = default;

        if (!TryGetProperty(objectElement, out var property, out var matchedName, propertyNames))
        {
            // No alias matched, so the message falls back to the first listed name as the
            // canonical one.
            errorMessage = $"Property '{propertyNames[0]}' is required.";
            return false;
        }

        if (property.ValueKind is not JsonValueKind.True and not JsonValueKind.False)
        {
            errorMessage = $"Property '{matchedName}' must be a boolean.";
            return false;
        }

        value = property.GetBoolean();
        errorMessage = null;
        return true;
    }

    public static bool TryReadRequiredDouble(
        JsonElement objectElement,
        out double value,
        out string? errorMessage,
        params string[] propertyNames)
    {
        value = default;

        if (!TryGetProperty(objectElement, out var property, out var matchedName, propertyNames))
        {
            errorMessage = $"Property '{propertyNames[0]}' is required.";
            return false;
        }

        // The kind test runs first because TryGetDouble throws on non-number elements. The
        // short-circuit also means a string like "1.5" is rejected rather than converted.
        if (property.ValueKind is not JsonValueKind.Number || !property.TryGetDouble(out value))
        {
            errorMessage = $"Property '{matchedName}' must be a number.";
            return false;
        }

        errorMessage = null;
        return true;
    }

    public static bool TryReadRequiredInt32(
        JsonElement objectElement,
        out int value,
        out string? errorMessage,
        params string[] propertyNames)
    {
        value = default;

        if (!TryGetProperty(objectElement, out var property, out var matchedName, propertyNames))
        {
            errorMessage = $"Property '{propertyNames[0]}' is required.";
            return false;
        }

        // TryGetInt32 fails for fractional values such as 1.5 and for out-of-range ones such as
        // 3000000000. Both are reported with the same 32-bit message.
        if (property.ValueKind is not JsonValueKind.Number || !property.TryGetInt32(out value))
        {
            errorMessage = $"Property '{matchedName}' must be a 32-bit integer.";
            return false;
        }

        errorMessage = null;
        return true;
    }

    public static bool TryReadRequiredNonEmptyString(
        JsonElement objectElement,
        out string value,
        out string? errorMessage,
        params string[] propertyNames)
    {
        // Starting from the empty string keeps the out value non-null on every failure path.
        value = string.Empty;

        if (!TryGetProperty(objectElement, out var property, out var matchedName, propertyNames))
        {
            errorMessage = $"Property '{propertyNames[0]}' is required.";
            return false;
        }

        if (property.ValueKind is not JsonValueKind.String)
        {
            errorMessage = $"Property '{matchedName}' must be a string.";
            return false;
        }

        var decoded = property.GetString();
        // Whitespace-only text such as "   " is treated like an empty string and rejected.
        if (string.IsNullOrWhiteSpace(decoded))
        {
            errorMessage = $"Property '{matchedName}' must not be empty.";
            return false;
        }

        // The value is returned trimmed, so " id " yields "id".
        value = decoded.Trim();
        errorMessage = null;
        return true;
    }

    public static bool TryReadOptionalString(
        JsonElement objectElement,
        out bool found,
        out string? value,
        out string? errorMessage,
        params string[] propertyNames)
    {
        found = false;
        value = null;

        // Absence is a success with found left false. Callers use found to tell a missing property
        // from an explicit null, since both leave value null.
        if (!TryGetProperty(objectElement, out var property, out var matchedName, propertyNames))
        {
            errorMessage = null;
            return true;
        }

        found = true;
        if (property.ValueKind is JsonValueKind.Null)
        {
            errorMessage = null;
            return true;
        }

        if (property.ValueKind is not JsonValueKind.String)
        {
            errorMessage = $"Property '{matchedName}' must be a string or null.";
            return false;
        }

        // After normalization, an empty or whitespace string reads as null while found stays true,
        // which is the same outcome as an explicit JSON null.
        value = NormalizeOptionalString(property.GetString());
        errorMessage = null;
        return true;
    }

    public static bool TryReadOptionalDateTimeUtc(
        JsonElement objectElement,
        out bool found,
        out DateTime? valueUtc,
        out string? errorMessage,
        params string[] propertyNames)
    {
        found = false;
        valueUtc = null;

        if (!TryGetProperty(objectElement, out var property, out var matchedName, propertyNames))
        {
            errorMessage = null;
            return true;
        }

        found = true;
        switch (property.ValueKind)
        {
            case JsonValueKind.Null:
                errorMessage = null;
                return true;
            case JsonValueKind.Number:
                // Numbers must be whole seconds that fit in Int64, so a fractional value like 10.5
                // fails TryGetInt64 and is rejected.
                if (!property.TryGetInt64(out var unixSeconds))
                {
                    errorMessage = $"Property '{matchedName}' must be a Unix timestamp in seconds.";
                    return false;
                }

                // The result has DateTimeKind.Utc. For example, 60 becomes one minute after the
                // Unix epoch.
                valueUtc = DateTimeOffset.FromUnixTimeSeconds(unixSeconds).UtcDateTime;
                errorMessage = null;
                return true;
            case JsonValueKind.String:
                var raw = property.GetString();
                // AssumeUniversal reads a string with no offset as UTC, and AdjustToUniversal
                // shifts an offset string to UTC. A time written with +02:00 therefore comes back
                // two hours earlier. TryParse is not an exact parse, so it accepts any format the
                // invariant culture recognizes.
                if (!string.IsNullOrWhiteSpace(raw) &&
                    DateTimeOffset.TryParse(
                        raw,
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                        out var parsedOffset))
                {
                    valueUtc = parsedOffset.UtcDateTime;
                    errorMessage = null;
                    return true;
                }

                errorMessage = $"Property '{matchedName}' must be a valid ISO-8601 timestamp or Unix timestamp.";
                return false;
            // Booleans, objects and arrays land here.
            default:
                errorMessage = $"Property '{matchedName}' must be a valid ISO-8601 timestamp, Unix timestamp, or null.";
                return false;
        }
    }

    /// <summary>
    /// Null, empty and whitespace-only input all collapse to null. Any other text is returned
    /// trimmed, so "  x " becomes "x".
    /// </summary>
    public static string? NormalizeOptionalString(string? value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? null
            : value.Trim();
    }
}
