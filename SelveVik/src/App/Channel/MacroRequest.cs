/*
 * A script request as the customer is asked about it, and a script request's state as the
 * window shows it.
 */
namespace App.Channel;

/// <summary>
/// Custom is a script the technician wrote rather than one from their catalog; ScriptPreview is
/// the script's text, where there is one.
/// </summary>
public sealed record MacroRequest(string Name, string TechName, string Description, string Shell, string? ScriptPreview, bool Admin, bool Custom);

public sealed record MacroState(string State, string Name);
