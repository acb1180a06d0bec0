/*
 * The support channel: one WebSocket to the server carrying JsonHelper messages, one per binary
 * frame. The client connects to the server's base URL (ws/wss for http/https) at ChannelPath;
 * the server wraps the socket it accepts. Sends are serialized, since a WebSocket takes one send
 * at a time; ReceiveAsync returns the next message, skipping frames that are not one, and null
 * once the socket is closed.
 */
using System.Net.WebSockets;
using Admin;
using App.Updates;

namespace App.Channel;

public sealed class SocketChannel : IDisposable
{
    /// <summary>The path of the channel under the server's base URL.</summary>
    public const string ChannelPath = "/channel";

    /// <summary>The path under which the server serves a sent file by its transfer id.</summary>
    public const string FilesPath = "/files/";

    private readonly WebSocket socket;
    private readonly SemaphoreSlim sendLock = new(1, 1);
    private readonly byte[] receiveBuffer = new byte[16 * 1024];

    public SocketChannel(WebSocket socket) => this.socket = socket;

    public bool IsOpen => socket.State == WebSocketState.Open;

    /// <summary>The channel's address for a server base URL: http becomes ws, https wss.</summary>
    public static Uri ChannelUri(string server)
    {
        var builder = new UriBuilder(UrlNormalizer.NormalizeUrl(server) + ChannelPath);
        builder.Scheme = builder.Scheme == Uri.UriSchemeHttps ? "wss" : "ws";
        return builder.Uri;
    }

    /// <summary>The address of a file the server sends, by its transfer id.</summary>
    public static Uri FileUri(string server, int transferId) => new(UrlNormalizer.NormalizeUrl(server) + FilesPath + transferId);

    public static async Task<SocketChannel> ConnectAsync(string server, CancellationToken cancellationToken)
    {
        var client = new ClientWebSocket();
        try
        {
            await client.ConnectAsync(ChannelUri(server), cancellationToken).ConfigureAwait(false);
            return new SocketChannel(client);
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }

    /// <summary>Sends one message as one binary frame.</summary>
    public async Task SendAsync(ProtocolMessage message, CancellationToken cancellationToken)
    {
        await sendLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await socket.SendAsync(JsonHelper.ToUtf8Bytes(message), WebSocketMessageType.Binary, true, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            sendLock.Release();
        }
    }

    /// <summary>Closes the channel with the given status.</summary>
    public Task CloseAsync(WebSocketCloseStatus status, string? description) =>
        socket.CloseAsync(status, description, CancellationToken.None);

    /// <summary>The next message, or null once the channel is closed.</summary>
    public async Task<ProtocolMessage?> ReceiveAsync(CancellationToken cancellationToken)
    {
        using var frame = new MemoryStream();
        while (IsOpen)
        {
            var result = await socket.ReceiveAsync(receiveBuffer, cancellationToken).ConfigureAwait(false);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                if (socket.State == WebSocketState.CloseReceived)
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None).ConfigureAwait(false);
                return null;
            }
            frame.Write(receiveBuffer, 0, result.Count);
            if (!result.EndOfMessage) continue;
            if (JsonHelper.FromUtf8Bytes(frame.ToArray()) is { } message) return message;
            frame.SetLength(0);
        }
        return null;
    }

    public void Dispose()
    {
        socket.Dispose();
        sendLock.Dispose();
    }
}
