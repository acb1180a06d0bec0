/*
 * Sealed positional record whose four constructor parameters become init-only properties.
 */
using System;

namespace App.Chat;

public sealed record class ChatMessage(
    bool Mine,
    string From,
    string Text,
    DateTime Time);
