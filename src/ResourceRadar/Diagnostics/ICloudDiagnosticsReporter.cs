/*
 * An asynchronous contract that sends one diagnostics request and returns a result object. A
 * cancellation token can stop the send.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ResourceRadar.Diagnostics;

internal interface ICloudDiagnosticsReporter
{
    Task<CloudDiagnosticsSendResult> SendDiagnosticsAsync(
        CloudDiagnosticsSendRequest request,
        CancellationToken cancellationToken);
}
