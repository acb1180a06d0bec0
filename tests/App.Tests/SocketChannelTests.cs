/*
 * Checks SocketChannel over a real WebSocket: the http-to-ws and https-to-wss URI mapping, a
 * message in each direction, an unknown message type that never surfaces to the reader, and a
 * peer's close that reads as null.
 */
using System.Net;
using System.Net.WebSockets;
using App.Channel;
using App.Events;

namespace App.Tests;

public class SocketChannelTests
{
    [Fact]
    public async Task MessagesCrossBothWaysAndAClosedChannelReadsNull()
    {
        // These completion sources hand the server's raw socket and its SocketChannel from the
        // handler task back to the test.
        var serverSide = new TaskCompletionSource<SocketChannel>();
        var raw = new TaskCompletionSource<WebSocket>();
        using var server = new Loopback(async context =>
        {
            var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
            raw.SetResult(socket);
            serverSide.SetResult(new SocketChannel(socket));
            // The delay keeps the handler from returning, because Loopback closes the response as
            // soon as it does.
            await Task.Delay(5000);
        });
        Assert.Equal(new Uri(server.Url.Replace("http", "ws") + "channel"), SocketChannel.ChannelUri(server.Url));
        Assert.StartsWith("wss://host/", SocketChannel.ChannelUri("https://host/").ToString());

        using var client = await SocketChannel.ConnectAsync(server.Url, default);
        var peer = await serverSide.Task;
        await client.SendAsync(new DisplayRequest("Anna", "Org"), default);
        Assert.Equal(new DisplayRequest("Anna", "Org"), await peer.ReceiveAsync(default));

        // An unknown type is sent raw, ahead of the credentials; the client's next read still
        // yields the credentials.
        await (await raw.Task).SendAsync("{\"type\":\"Unknown\"}"u8.ToArray(), WebSocketMessageType.Binary, true, default);
        // The 40,000-character code makes this a large message.
        await peer.SendAsync(new ClientCredentials("c", new string('7', 40_000), "Org"), default);
        Assert.Equal(new ClientCredentials("c", new string('7', 40_000), "Org"), await client.ReceiveAsync(default));

        // The read is started before the close so that it is already pending when the close
        // arrives.
        var closed = client.ReceiveAsync(default);
        await peer.CloseAsync(WebSocketCloseStatus.NormalClosure, null);
        Assert.Null(await closed);
        Assert.False(client.IsOpen);
    }
}
