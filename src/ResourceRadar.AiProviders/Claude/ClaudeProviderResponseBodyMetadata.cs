/*
 * Reduces a response body to facts that carry none of its values: presence, a length bucket, the
 * content type, whether it parsed as JSON, and up to 16 dotted field paths with their JSON kinds.
 * FromBody parses once, and CollectShapes walks the object tree depth first until the cap is
 * reached.
 */
using System.Text.Json;

namespace ResourceRadar.AiProviders.Claude;

/// <summary>
/// Shape of a provider response body without its values: presence, size bucket, content type and JSON field shapes.
/// </summary>
internal sealed class ClaudeProviderResponseBodyMetadata
{
    private const int MaxFieldShapes = 16;

    public bool BodyPresent { get; init; }
    public string BodyLengthBucket { get; init; } = "empty";
    public string? ContentType { get; init; }
    public string JsonParseStatus { get; init; } = "NotAttempted";
    public IReadOnlyList<string> JsonFieldShapes { get; init; } = Array.Empty<string>();

    public static ClaudeProviderResponseBodyMetadata FromBody(string? body, string? contentType)
    {
        // Null, empty or whitespace bodies keep the defaults: not present, "empty", NotAttempted
        // and no shapes.
        if (string.IsNullOrWhiteSpace(body))
        {
            return new ClaudeProviderResponseBodyMetadata { ContentType = contentType };
        }

        var shapes = new List<string>();
        string parseStatus;
        try
        {
            using var document = JsonDocument.Parse(body);
            CollectShapes(document.RootElement, string.Empty, shapes);
            parseStatus = "Parsed";
        }
        catch (JsonException)
        {
            parseStatus = "NotJson";
        }

        // Length is counted in UTF-16 chars, so 500 chars falls in 128-1023 and exactly 8192 in
        // >=8192. Bodies that are not JSON still get a bucket, but no shapes.
        return new ClaudeProviderResponseBodyMetadata
        {
            BodyPresent = true,
            BodyLengthBucket = body.Length switch
            {
                < 128 => "<128",
                < 1024 => "128-1023",
                < 8192 => "1024-8191",
                _ => ">=8192",
            },
            ContentType = contentType,
            JsonParseStatus = parseStatus,
            JsonFieldShapes = shapes,
        };
    }

    /// <summary>
    /// Only objects are descended. An array or scalar adds a "$:kind" entry when it is the root and
    /// nothing when nested. For example, {"error":{"type":"x"}} gives error:object, then
    /// error.type:string. The count is checked before each add, so the list never exceeds 16.
    /// </summary>
    private static void CollectShapes(JsonElement element, string prefix, List<string> shapes)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            if (prefix.Length == 0)
            {
                shapes.Add("$:" + element.ValueKind.ToString().ToLowerInvariant());
            }

            return;
        }

        foreach (var property in element.EnumerateObject())
        {
            if (shapes.Count >= MaxFieldShapes)
            {
                return;
            }

            var name = prefix + property.Name;
            shapes.Add(name + ":" + property.Value.ValueKind.ToString().ToLowerInvariant());
            CollectShapes(property.Value, name + ".", shapes);
        }
    }
}
