/*
 * WebSocket client for the phone's control port (ws://host:port/). Every message is one JSON text
 * frame written with ControlJson.Options (camelCase) and told apart by its "type":
 *
 *   host -> phone  {"type":"configureStream","id":1,"payload":{ConfigureStreamRequest}}
 *                  {"type":"setParams","id":2,"payload":{partial camera params}}
 *                  {"type":"triggerFocus","id":3,"payload":{TriggerFocusRequest}}
 *                  {"type":"requestKeyFrame","id":4}
 *   phone -> host  {"type":"hello",...HelloMessage}
 *                  {"type":"capabilities","cameras":[CameraCapability...]}
 *                  {"type":"telemetry",...TelemetryMessage}
 *                  {"type":"ack","id":1,"ok":true|false,"errorMessage":"..."}
 *
 * An ack answers the request with the same id. A request made while no open link is up waits up
 * to five seconds for the next link and is sent on it. Requests that no link takes within that
 * time, unanswered within five seconds, or still open when the link ends get a failed ControlAck
 * instead of an exception. Unknown types are ignored.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using AndroidCam.Core.Protocol;

namespace AndroidCam.Core.Control;

public sealed class ControlWebSocketClient
{
    private static readonly TimeSpan AckTimeout = TimeSpan.FromSeconds(5);
    private readonly ConcurrentDictionary<long, TaskCompletionSource<ControlAck>> _pending = new();
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private ClientWebSocket? _socket;
    /// <summary>Completed with the socket of the next link to open, then replaced.</summary>
    private TaskCompletionSource<ClientWebSocket> _nextLink = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private long _nextId;

    public event Action<HelloMessage>? HelloReceived;
    public event Action<CapabilitiesMessage>? CapabilitiesReceived;
    public event Action<TelemetryMessage>? TelemetryReceived;
    public event Action<bool>? ConnectionStateChanged;

    /// <summary>
    /// Connects and reads messages until the phone closes the link or the token is cancelled.
    /// A failed connect throws before ConnectionStateChanged(true) is raised.
    /// </summary>
    public async Task RunAsync(string host, int port, CancellationToken cancellationToken)
    {
        using var socket = new ClientWebSocket();
        await socket.ConnectAsync(new Uri($"ws://{host}:{port}/"), cancellationToken);
        _socket = socket;
        Interlocked.Exchange(ref _nextLink, new(TaskCreationOptions.RunContinuationsAsynchronously)).TrySetResult(socket);
        ConnectionStateChanged?.Invoke(true);
        try
        {
            var buffer = new byte[64 * 1024];
            using var message = new MemoryStream();
            while (socket.State == WebSocketState.Open)
            {
                var result = await socket.ReceiveAsync(buffer, cancellationToken);
                if (result.MessageType == WebSocketMessageType.Close) break;
                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage) continue;
                if (result.MessageType == WebSocketMessageType.Text) Dispatch(message.ToArray());
                message.SetLength(0);
            }
        }
        finally
        {
            _socket = null;
            foreach (var id in _pending.Keys)
            {
                if (_pending.TryRemove(id, out var tcs)) tcs.TrySetResult(new ControlAck(false, "Connection closed."));
            }
            ConnectionStateChanged?.Invoke(false);
        }
    }

    public Task<ControlAck> ConfigureStreamAsync(ConfigureStreamRequest request, CancellationToken cancellationToken) =>
        SendRequestAsync("configureStream", JsonSerializer.SerializeToNode(request, ControlJson.Options), cancellationToken);

    public Task<ControlAck> SetParamsAsync(JsonObject partialParams, CancellationToken cancellationToken) =>
        SendRequestAsync("setParams", partialParams.DeepClone(), cancellationToken);

    public Task<ControlAck> TriggerFocusAsync(TriggerFocusRequest request, CancellationToken cancellationToken) =>
        SendRequestAsync("triggerFocus", JsonSerializer.SerializeToNode(request, ControlJson.Options), cancellationToken);

    /// <summary>
    /// Fire and forget: the phone sends no ack, and nothing is sent while not connected.
    /// </summary>
    public async Task RequestKeyFrameAsync(CancellationToken cancellationToken)
    {
        var socket = _socket;
        if (socket is null) return;
        await SendAsync(socket, new JsonObject { ["type"] = "requestKeyFrame", ["id"] = Interlocked.Increment(ref _nextId) }, cancellationToken);
    }

    private async Task<ControlAck> SendRequestAsync(string type, JsonNode? payload, CancellationToken cancellationToken)
    {
        // The next link is taken before the socket is read, so a link that opens in between is not missed.
        var nextLink = Volatile.Read(ref _nextLink).Task;
        var socket = _socket;
        if (socket?.State != WebSocketState.Open)
        {
            try
            {
                socket = await nextLink.WaitAsync(AckTimeout, cancellationToken);
            }
            catch (TimeoutException)
            {
                return new ControlAck(false, "Not connected.");
            }
        }

        var id = Interlocked.Increment(ref _nextId);
        var tcs = new TaskCompletionSource<ControlAck>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[id] = tcs;
        try
        {
            await SendAsync(socket, new JsonObject { ["type"] = type, ["id"] = id, ["payload"] = payload }, cancellationToken);
            return await tcs.Task.WaitAsync(AckTimeout, cancellationToken);
        }
        catch (TimeoutException)
        {
            return new ControlAck(false, $"No reply to {type} within {AckTimeout.TotalSeconds:0} s.");
        }
        catch (WebSocketException ex)
        {
            return new ControlAck(false, ex.Message);
        }
        finally
        {
            _pending.TryRemove(id, out _);
        }
    }

    private async Task SendAsync(ClientWebSocket socket, JsonObject message, CancellationToken cancellationToken)
    {
        var bytes = Encoding.UTF8.GetBytes(message.ToJsonString(ControlJson.Options));
        await _sendLock.WaitAsync(cancellationToken);
        try
        {
            await socket.SendAsync(bytes, WebSocketMessageType.Text, true, cancellationToken);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    private void Dispatch(byte[] json)
    {
        // A malformed message is dropped rather than ending the link.
        try
        {
            var node = JsonNode.Parse(json);
            switch (node?["type"]?.GetValue<string>())
            {
                case "hello":
                    HelloReceived?.Invoke(node.Deserialize<HelloMessage>(ControlJson.Options)!);
                    break;
                case "capabilities":
                    CapabilitiesReceived?.Invoke(node.Deserialize<CapabilitiesMessage>(ControlJson.Options)!);
                    break;
                case "telemetry":
                    TelemetryReceived?.Invoke(node.Deserialize<TelemetryMessage>(ControlJson.Options)!);
                    break;
                case "ack":
                    var id = node["id"]?.GetValue<long>() ?? 0;
                    if (_pending.TryRemove(id, out var tcs))
                        tcs.TrySetResult(node.Deserialize<ControlAck>(ControlJson.Options)!);
                    break;
            }
        }
        catch (JsonException)
        {
        }
        catch (InvalidOperationException)
        {
        }
    }
}
