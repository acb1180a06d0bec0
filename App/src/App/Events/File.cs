/*
 * Declares immutable positional records, each deriving from Admin.InputEvent, so every message is
 * compared by value and can be passed wherever that base type is accepted.
 */
namespace App.Events
{
    public sealed record EmptyMessage2 : global::Admin.InputEvent;

    public sealed record TextMessage2(string Text) : global::Admin.InputEvent;

    public sealed record AddressedMessage(string From, string Text) : global::Admin.InputEvent;

    public sealed record FileTransferInfo(int TransferId, string Name, long Size) : global::Admin.InputEvent;

    public sealed record TransferRef(int TransferId) : global::Admin.InputEvent;

    public sealed record ControlState(bool Enabled) : global::Admin.InputEvent;

    public sealed record ScreenState(bool Hidden) : global::Admin.InputEvent;
}

namespace Operations
{
	public sealed record TransferResult(int TransferId, bool Ok, string Path, string Error) : global::Admin.InputEvent;

	public sealed record CatalogState(bool Enabled, int Catalog) : global::Admin.InputEvent;

	/// <summary>
	/// Only the first three values are required; omitted ones default to null, false and zero.
	/// </summary>
	public sealed record ScriptRunRequest(string RunId, string MacroId, string Name, string? Shell = null, string? Script = null, bool Admin = false, int TimeoutSeconds = 0, string? Param = null) : global::Admin.InputEvent;
}
