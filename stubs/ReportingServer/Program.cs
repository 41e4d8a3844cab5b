// Stand-in for the product's cloud reporting service, which can't be had here. It answers the two requests
// that Resource Radar's CloudReportingClient sends, on http://127.0.0.1:<port>/ of this machine:
//   POST /v1/diagnostics  gzip JSON upload: stored as <data folder>/<report ID>/upload.json, answers 202 {"reportId": ...}
//   POST /v1/heartbeat    JSON heartbeat: appended to <data folder>/heartbeats.jsonl, answers 204
// A malformed body gets 400, anything else 404.
// Usage: dotnet run --project stubs/ReportingServer -- <port> [data folder]
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Json;

var port = args.Length > 0 ? int.Parse(args[0]) : 5080;
var dataFolder = Path.GetFullPath(args.Length > 1 ? args[1] : "reporting-data");
Directory.CreateDirectory(dataFolder);

using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Reporting server listening on http://127.0.0.1:{port}/, storing in {dataFolder}");

string[] diagnosticsFields = ["anonymousUserId", "reportGeneratedAtUtc", "userMessage", "replyEmail", "reportContentType", "report"];
string[] heartbeatFields = ["anonymousUserId", "appVersion", "sentAtUtc"];

while (true)
{
    var context = await listener.GetContextAsync();
    var request = context.Request;
    var response = context.Response;
    using var bodyStream = new MemoryStream();
    await request.InputStream.CopyToAsync(bodyStream);
    var body = bodyStream.ToArray();
    var path = request.Url!.AbsolutePath;

    if (request.HttpMethod != "POST" || path is not ("/v1/diagnostics" or "/v1/heartbeat"))
    {
        response.StatusCode = 404;
    }
    else if (path == "/v1/diagnostics")
    {
        var json = TryDecompress(body);
        if (json is null || !HasFields(json, diagnosticsFields))
        {
            response.StatusCode = 400;
        }
        else
        {
            var reportId = $"RR-{DateTime.UtcNow:yyyyMMdd}-{Guid.NewGuid():N}"[..24];
            var reportFolder = Directory.CreateDirectory(Path.Combine(dataFolder, reportId)).FullName;
            await File.WriteAllBytesAsync(Path.Combine(reportFolder, "upload.json"), json);
            response.StatusCode = 202;
            response.ContentType = "application/json";
            await response.OutputStream.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(new { reportId }));
            Console.WriteLine($"Diagnostics upload stored as {reportId}");
        }
    }
    else if (!HasFields(body, heartbeatFields))
    {
        response.StatusCode = 400;
    }
    else
    {
        await File.AppendAllTextAsync(
            Path.Combine(dataFolder, "heartbeats.jsonl"),
            Encoding.UTF8.GetString(body) + Environment.NewLine);
        response.StatusCode = 204;
        Console.WriteLine("Heartbeat recorded");
    }

    response.Close();
}

static byte[]? TryDecompress(byte[] body)
{
    try
    {
        using var gzip = new GZipStream(new MemoryStream(body), CompressionMode.Decompress);
        using var json = new MemoryStream();
        gzip.CopyTo(json);
        return json.ToArray();
    }
    catch (InvalidDataException)
    {
        return null;
    }
}

// A JSON object with a numeric schemaVersion and each of the named fields as a string.
static bool HasFields(byte[] json, string[] stringFields)
{
    try
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        return root.ValueKind == JsonValueKind.Object &&
            root.TryGetProperty("schemaVersion", out var schemaVersion) &&
            schemaVersion.ValueKind == JsonValueKind.Number &&
            stringFields.All(name => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String);
    }
    catch (JsonException)
    {
        return false;
    }
}
