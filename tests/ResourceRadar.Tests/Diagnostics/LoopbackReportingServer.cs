using System.IO;
using System.Net;
using System.Net.Sockets;

namespace ResourceRadar.Tests.Diagnostics;

// A listener on 127.0.0.1 that stands where the product's reporting service would be.
internal sealed class LoopbackReportingServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public LoopbackReportingServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Endpoint = new Uri($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add(Endpoint.ToString());
        _listener.Start();
    }

    public Uri Endpoint { get; }

    public async Task<ReceivedRequest> AnswerNextAsync(int statusCode, string responseBody, string? retryAfter = null)
    {
        var context = await _listener.GetContextAsync().WaitAsync(TimeSpan.FromSeconds(20));
        using var body = new MemoryStream();
        await context.Request.InputStream.CopyToAsync(body);
        var received = new ReceivedRequest(
            context.Request.HttpMethod,
            context.Request.Url!.AbsolutePath,
            context.Request.ContentType,
            context.Request.Headers["Content-Encoding"],
            body.ToArray());

        context.Response.StatusCode = statusCode;
        if (retryAfter is not null)
        {
            context.Response.Headers["Retry-After"] = retryAfter;
        }

        var bytes = System.Text.Encoding.UTF8.GetBytes(responseBody);
        context.Response.ContentType = "application/json";
        await context.Response.OutputStream.WriteAsync(bytes);
        context.Response.Close();
        return received;
    }

    public void Dispose()
    {
        _listener.Close();
    }

    internal sealed record ReceivedRequest(
        string Method,
        string Path,
        string? ContentType,
        string? ContentEncoding,
        byte[] Body);
}

internal sealed class FixedDiagnosticsClock : ResourceRadar.Diagnostics.IDiagnosticsClock
{
    public FixedDiagnosticsClock(DateTime utcNow)
    {
        UtcNow = utcNow;
    }

    public DateTime UtcNow { get; set; }
}
