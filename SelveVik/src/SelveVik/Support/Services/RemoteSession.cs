/*
 * The live session with the technician: what the customer does in it travels as a message, sent
 * through the engine's channel (a message sent while the channel is down is dropped).
 */
using Admin;
using App.Events;

namespace SelveVik.Support.Services;

internal sealed class RemoteSession(Func<ProtocolMessage, Task> send)
{
    /// <summary>The customer ends the session.</summary>
    public Task ShutdownAsync(string reason) => send(new TextMessage2(reason));

    public Task SetControlEnabledAsync(bool enabled) => send(new ControlState(enabled));

    public Task SetScreenHiddenAsync(bool hidden) => send(new ScreenState(hidden));

    public Task SendChatAsync(string name, string text) => send(new AddressedMessage(name, text));
}
