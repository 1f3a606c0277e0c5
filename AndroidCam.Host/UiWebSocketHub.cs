/*
 * Keeps the open UI WebSockets and pushes {"type":...,"payload":...} text messages to all of them.
 * A client first gets the current snapshot as a "state" message; its own messages are read and
 * ignored until it closes. A socket whose send fails is dropped.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text.Json;
using AndroidCam.Core.Protocol;

namespace AndroidCam.Host;

public sealed class UiWebSocketHub
{
    private readonly ConcurrentDictionary<WebSocket, SemaphoreSlim> _clients = new();

    public void Broadcast(string type, object payload)
    {
        var message = Serialize(type, payload);
        foreach (var socket in _clients.Keys)
        {
            _ = SendAsync(socket, message, CancellationToken.None);
        }
    }

    public async Task HandleClientAsync(WebSocket socket, HostStateSnapshot snapshot, CancellationToken cancellationToken)
    {
        _clients[socket] = new SemaphoreSlim(1, 1);
        try
        {
            await SendAsync(socket, Serialize("state", snapshot), cancellationToken);
            var buffer = new byte[4096];
            while (socket.State == WebSocketState.Open)
            {
                var result = await socket.ReceiveAsync(buffer, cancellationToken);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                }
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or WebSocketException)
        {
        }
        finally
        {
            _clients.TryRemove(socket, out _);
        }
    }

    private static byte[] Serialize(string type, object payload) =>
        JsonSerializer.SerializeToUtf8Bytes(new { type, payload }, ControlJson.Options);

    private async Task SendAsync(WebSocket socket, byte[] message, CancellationToken cancellationToken)
    {
        if (!_clients.TryGetValue(socket, out var sendLock)) return;
        await sendLock.WaitAsync(cancellationToken);
        try
        {
            await socket.SendAsync(message, WebSocketMessageType.Text, true, cancellationToken);
        }
        catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException)
        {
            _clients.TryRemove(socket, out _);
        }
        finally
        {
            sendLock.Release();
        }
    }
}
