/*
 * The one base of every message on the support channel. JsonHelper reads and writes it
 * polymorphically: a "type" property names the record, and every message record is registered
 * here.
 */
using System.Text.Json.Serialization;
using App.Events;
using App.Updates;
using Operations;

namespace Admin;

[JsonPolymorphic(TypeDiscriminatorPropertyName = "type")]
[JsonDerivedType(typeof(ClientSession), nameof(ClientSession))]
[JsonDerivedType(typeof(ClientCredentials), nameof(ClientCredentials))]
[JsonDerivedType(typeof(CodeRequest), nameof(CodeRequest))]
[JsonDerivedType(typeof(SessionRequest), nameof(SessionRequest))]
[JsonDerivedType(typeof(DisplayRequest), nameof(DisplayRequest))]
[JsonDerivedType(typeof(SessionAcceptance), nameof(SessionAcceptance))]
[JsonDerivedType(typeof(EmptyMessage2), nameof(EmptyMessage2))]
[JsonDerivedType(typeof(TextMessage2), nameof(TextMessage2))]
[JsonDerivedType(typeof(AddressedMessage), nameof(AddressedMessage))]
[JsonDerivedType(typeof(FileTransferInfo), nameof(FileTransferInfo))]
[JsonDerivedType(typeof(TransferRef), nameof(TransferRef))]
[JsonDerivedType(typeof(ControlState), nameof(ControlState))]
[JsonDerivedType(typeof(ScreenState), nameof(ScreenState))]
[JsonDerivedType(typeof(TransferResult), nameof(TransferResult))]
[JsonDerivedType(typeof(CatalogState), nameof(CatalogState))]
[JsonDerivedType(typeof(ScriptRunRequest), nameof(ScriptRunRequest))]
public abstract record ProtocolMessage;
