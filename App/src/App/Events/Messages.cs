/*
 * Declares immutable positional records, each deriving from Admin.ProtocolMessage, so every
 * message is compared by value and can be passed wherever that base type is accepted.
 */
namespace App.Events
{
    public sealed record EmptyMessage2 : global::Admin.ProtocolMessage;

    public sealed record TextMessage2(string Text) : global::Admin.ProtocolMessage;

    public sealed record AddressedMessage(string From, string Text) : global::Admin.ProtocolMessage;

    public sealed record FileTransferInfo(int TransferId, string Name, long Size) : global::Admin.ProtocolMessage;

    public sealed record TransferRef(int TransferId) : global::Admin.ProtocolMessage;

    public sealed record ControlState(bool Enabled) : global::Admin.ProtocolMessage;

    public sealed record ScreenState(bool Hidden) : global::Admin.ProtocolMessage;
}

namespace Operations
{
	public sealed record TransferResult(int TransferId, bool Ok, string Path, string Error) : global::Admin.ProtocolMessage;

	public sealed record CatalogState(bool Enabled, int Catalog) : global::Admin.ProtocolMessage;

	/// <summary>
	/// Only the first three values are required; omitted ones default to null, false and zero.
	/// </summary>
	public sealed record ScriptRunRequest(string RunId, string MacroId, string Name, string? Shell = null, string? Script = null, bool Admin = false, int TimeoutSeconds = 0, string? Param = null) : global::Admin.ProtocolMessage;
}
