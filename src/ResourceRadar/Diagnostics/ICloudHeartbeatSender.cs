/*
 * An asynchronous contract that sends one heartbeat request, returns its send result and takes a
 * cancellation token.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ResourceRadar.Diagnostics;

internal interface ICloudHeartbeatSender
{
    Task<CloudHeartbeatSendResult> SendHeartbeatAsync(
        CloudHeartbeatRequest request,
        CancellationToken cancellationToken);
}
