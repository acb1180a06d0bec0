/*
 * Serializes control messages to UTF-8 JSON with one shared option set, and defines two binary
 * frame layouts told apart by their first byte: 1 for a ScreenFrame with a header plus any number
 * of changed rectangles, each with its own JPEG, and 2 for a TaggedPayload with one JPEG prefixed
 * by a machine index. Both binary encoders size their buffer exactly up front and write
 * little-endian fields in a fixed order that the matching decoder reads back in the same order.
 * Decoders never copy JPEG bytes; what they return are views over the received array, so that
 * array must stay unchanged while they are in use.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Admin;
/* All messages: UTF-8 JSON, ONE per WebSocket binary frame. */
public static class JsonHelper
{
    /* Single shared options. */
    public static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        AllowOutOfOrderMetadataProperties = true,
    };
    /// <summary>
    /// Both writers use JsonOptions, so web defaults such as camelCase names apply and null
    /// properties are omitted; readers must pass the same options for names to match.
    /// </summary>
    public static byte[] ToUtf8Bytes(ProtocolMessage message) => JsonSerializer.SerializeToUtf8Bytes(message, JsonOptions);
    public static string ToJson(ProtocolMessage message) => JsonSerializer.Serialize(message, JsonOptions);
    /* ReadOnlySpan<byte> overload so a WebSocket receive loop can deserialize straight from its pooled buffer
       (no allocation). Returns null on malformed/empty. */
    public static ProtocolMessage? FromUtf8Bytes(ReadOnlySpan<byte> utf8Json)
    {
        // Empty input or broken JSON makes Deserialize throw JsonException, and a type the options
        // cannot handle throws NotSupportedException; both become null, so callers test for null
        // instead of catching. A literal JSON null also yields null.
        try
        {
            return JsonSerializer.Deserialize<ProtocolMessage>(utf8Json, JsonOptions);
        }
        catch (JsonException)
        {
            return null;
        }
        catch (NotSupportedException)
        {
            return null;
        }
    }
    /// <summary>
    /// Unlike FromUtf8Bytes this does not catch, so malformed JSON throws JsonException to the
    /// caller.
    /// </summary>
    public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, JsonOptions);
    public static string ToJsonOf<T>(T value) => JsonSerializer.Serialize(value, JsonOptions);
}
/// <summary>
/// Equality and hashing cover the four ints plus the ReadOnlyMemory itself, which for
/// ReadOnlyMemory means the same backing array, start and length, not equal byte content; two rects
/// holding identical bytes in different arrays are unequal.
/// </summary>
public readonly struct DirtyRect : IEquatable<DirtyRect>
{
    /* Left — screen X.   */
    private readonly int left;
    /* Top — screen Y.    */
    private readonly int top;
    /* Width — width.    */
    private readonly int width;
    /* Height — height.    */
    private readonly int height;
    /* Jpeg — JPEG bytes. */
    private readonly ReadOnlyMemory<byte> jpeg;
    /// <summary>
    /// Parameters map to the fields in order; the init accessors below also let a `with` expression
    /// replace single values.
    /// </summary>
    public DirtyRect(int X, int Y, int W, int H, ReadOnlyMemory<byte> Jpeg)
    {
        left = X;
        this.top = Y;
        this.width = W;
        this.height = H;
        jpeg = Jpeg;
    }
    public int Left
    {
        get => left;
        init => left = value;
    }
    public int Top
    {
        get => top;
        init => top = value;
    }
    public int Width
    {
        get => width;
        init => width = value;
    }
    public int Height
    {
        get => height;
        init => height = value;
    }
    public ReadOnlyMemory<byte> Jpeg
    {
        get => jpeg;
        init => jpeg = value;
    }
    public override string ToString()
    {
        StringBuilder builder = new StringBuilder();
        // Text pieces come from the string table; PrintMembers always returns true, so a space is
        // always added before the closing brace.
        builder.Append(App.Resources.StringTable.GetString469());
        builder.Append(App.Resources.StringTable.GetString180());
        if (PrintMembers(builder)) builder.Append(' ');
        builder.Append('}');
        return builder.ToString();
    }
    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append(App.Resources.StringTable.GetString470());
        builder.Append(Left.ToString());
        builder.Append(App.Resources.StringTable.GetString465());
        builder.Append(Top.ToString());
        builder.Append(App.Resources.StringTable.GetString466());
        builder.Append(Width.ToString());
        builder.Append(App.Resources.StringTable.GetString467());
        builder.Append(Height.ToString());
        builder.Append(App.Resources.StringTable.GetString471());
        // ReadOnlyMemory's ToString reports the type and length, so the JPEG bytes themselves
        // never appear in the text.
        builder.Append(Jpeg.ToString());
        return true;
    }
    public static bool operator !=(DirtyRect left, DirtyRect right) => !(left == right);
    public static bool operator ==(DirtyRect left, DirtyRect right) => left.Equals(right);
    public override int GetHashCode()
    {
        // Folds the five fields in the same order Equals compares them, by repeated
        // multiply-and-add.
        return ((((EqualityComparer<int>.Default.GetHashCode(left) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(top)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(width)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(height)) * -1521134295 + EqualityComparer<ReadOnlyMemory<byte>>.Default.GetHashCode(jpeg));
    }
    public override bool Equals(object? obj) => obj is DirtyRect other && Equals(other);
    public bool Equals(DirtyRect other) => EqualityComparer<int>.Default.Equals(left, other.left) && EqualityComparer<int>.Default.Equals(top, other.top) && EqualityComparer<int>.Default.Equals(width, other.width) && EqualityComparer<int>.Default.Equals(height, other.height) && EqualityComparer<ReadOnlyMemory<byte>>.Default.Equals(jpeg, other.jpeg);
    public void Deconstruct(out int left, out int top, out int width, out int height, out ReadOnlyMemory<byte> jpeg)
    {
        left = this.Left;
        top = this.Top;
        width = this.Width;
        height = this.Height;
        jpeg = this.Jpeg;
    }
}
public sealed class ScreenFrame
{
    private readonly uint sequence;
    private readonly int screenWidth;
    private readonly int screenHeight;
    private readonly bool full;
    /* Sequence — monotonically increasing frame number.   */
    public uint Sequence
    {
        get => sequence;
        init => sequence = value;
    }
    /* ScreenWidth — full screen width, for the client when scaling etc.   */
    public int ScreenWidth
    {
        get => screenWidth;
        init => screenWidth = value;
    }
    /* ScreenHeight — full screen height.   */
    public int ScreenHeight
    {
        get => screenHeight;
        init => screenHeight = value;
    }
    /* Full — true if this is a full-screen repaint and not just changed parts   */
    public bool Full
    {
        get => full;
        init => full = value;
    }
    /* Rects — the rectangles, each with its own JPEG, packed below in a single frame.   */
    public List<DirtyRect> Rects
    {
        get => rects;
        init => rects = value;
    }
    /// <summary>
    /// Starts as an empty list so a ScreenFrame built without setting Rects never exposes null.
    /// </summary>
    private readonly List<DirtyRect> rects = new List<DirtyRect>();
    /// <summary>
    /// Layout is a 12-byte header (1 magic, 4 sequence, 2 width, 2 height, 1 full flag, 2 rect
    /// count), then per rect a 12-byte entry (2 each for left, top, width, height, 4 for JPEG
    /// length) followed by the JPEG bytes. Example: one rect with a 100-byte JPEG gives 12 + 12 +
    /// 100 = 124 bytes.
    /// </summary>
    public static byte[] Encode(uint sequence, int screenWidth, int screenHeight, bool full, IReadOnlyList<DirtyRect> rects)
    {
        int size = 12;
        foreach (DirtyRect rect in rects) size += 12 + rect.Jpeg.Length;
        byte[] buffer = new byte[size];
        Span<byte> span = buffer.AsSpan();
        int offset = 0;
        span[offset++] = 1;
        BinaryPrimitives.WriteUInt32LittleEndian(span[offset..], sequence);
        offset += 4;
        // The ushort casts keep only the low 16 bits, so values outside 0..65535, including
        // negatives, come back different after Decode.
        BinaryPrimitives.WriteUInt16LittleEndian(span[offset..], (ushort)screenWidth);
        offset += 2;
        BinaryPrimitives.WriteUInt16LittleEndian(span[offset..], (ushort)screenHeight);
        offset += 2;
        span[offset++] = (byte)(full ? 1 : 0);
        BinaryPrimitives.WriteUInt16LittleEndian(span[offset..], (ushort)rects.Count);
        offset += 2;
        foreach (DirtyRect rect in rects)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(span[offset..], (ushort)rect.Left);
            offset += 2;
            BinaryPrimitives.WriteUInt16LittleEndian(span[offset..], (ushort)rect.Top);
            offset += 2;
            BinaryPrimitives.WriteUInt16LittleEndian(span[offset..], (ushort)rect.Width);
            offset += 2;
            BinaryPrimitives.WriteUInt16LittleEndian(span[offset..], (ushort)rect.Height);
            offset += 2;
            BinaryPrimitives.WriteUInt32LittleEndian(span[offset..], (uint)rect.Jpeg.Length);
            offset += 4;
            // Each JPEG lands right after its entry header, so offset finishes exactly at size and
            // the buffer has no slack.
            rect.Jpeg.Span.CopyTo(span[offset..]);
            offset += rect.Jpeg.Length;
        }
        return buffer;
    }
    /// <summary>
    /// Returns null rather than throwing for input under 12 bytes, a first byte other than 1, or a
    /// rect whose entry or JPEG would run past the end; bytes after the last rect are ignored.
    /// </summary>
    public static ScreenFrame? Decode(byte[] data)
    {
        if (data.Length < 12 || data[0] != 1) return null;
        Span<byte> span = data.AsSpan();
        int offset = 1;
        uint sequence = BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(offset));
        offset += 4;
        int screenWidth = BinaryPrimitives.ReadUInt16LittleEndian(span.Slice(offset));
        offset += 2;
        int screenHeight = BinaryPrimitives.ReadUInt16LittleEndian(span.Slice(offset));
        offset += 2;
        bool full = span[offset++] != 0;
        // The count is used only as a loop bound; each pass checks its own 12-byte entry and JPEG
        // length against data.Length.
        int count = BinaryPrimitives.ReadUInt16LittleEndian(span.Slice(offset));
        offset += 2;
        List<DirtyRect> rects = new List<DirtyRect>(count);
        for (int i = 0; i < count; i++)
        {
            if (offset + 12 > data.Length) return null;
            int left = BinaryPrimitives.ReadUInt16LittleEndian(span.Slice(offset));
            offset += 2;
            int top = BinaryPrimitives.ReadUInt16LittleEndian(span.Slice(offset));
            offset += 2;
            int width = BinaryPrimitives.ReadUInt16LittleEndian(span.Slice(offset));
            offset += 2;
            int height = BinaryPrimitives.ReadUInt16LittleEndian(span.Slice(offset));
            offset += 2;
            // A stored length above int.MaxValue turns negative in the int cast and is rejected by
            // the next check.
            int length = (int)BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(offset));
            offset += 4;
            if (length < 0 || length > data.Length - offset) return null;
            // AsMemory wraps data without copying, so every decoded JPEG shares the caller's
            // array.
            rects.Add(new DirtyRect(left, top, width, height, data.AsMemory(offset, length)));
            offset += length;
        }
        return new()
        {
            Sequence = sequence,
            ScreenWidth = screenWidth,
            ScreenHeight = screenHeight,
            Full = full,
            Rects = rects,
        };
    }
}
public static class TaggedPayload
{
    /* Server -> client: a JPEG for one machine. Leading discriminator byte + little-endian int32 machineIndex
     + the already-encoded JPEG bytes, packed into one WebSocket binary frame. The discriminator 0x02 distinguishes
     this from a stream frame (ScreenFrame 0x01 magic). */
    public static byte[] Encode(int machineIndex, ReadOnlySpan<byte> jpeg)
    {
        // Example: machine 3 with a 1000-byte JPEG gives 1005 bytes, namely 2, then 03 00 00 00,
        // then the JPEG; an empty JPEG gives just the 5-byte header.
        byte[] buffer = new byte[5 + jpeg.Length];
        buffer[0] = 2;
        BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(1), machineIndex);
        jpeg.CopyTo(buffer.AsSpan(5));
        return buffer;
    }
    /* Returns true and fills machineIndex + jpeg from a binary frame made by Encode,
     or false if the frame does not start with the 0x02 discriminator. The returned ReadOnlyMemory is a view into the original
     `data` array — the caller can hold it without re-allocating. */
    public static bool TryDecode(byte[] data, out int machineIndex, out ReadOnlyMemory<byte> jpeg)
    {
        // Outs are set first so a false return leaves index 0 and an empty JPEG.
        machineIndex = 0;
        jpeg = default;
        // Only the first byte and the length are checked, so any array of 5 or more bytes starting
        // with 2 decodes, and exactly 5 bytes yields an empty JPEG.
        if (data.Length < 5 || data[0] != 2) return false;
        machineIndex = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(1));
        jpeg = data.AsMemory(5, data.Length - 5);
        return true;
    }
}
/// <summary>
/// Carries only a message string, with no inner exception or extra fields.
/// </summary>
public sealed class ProtocolException : Exception
{
    public ProtocolException(string message) : base(message)
    {
    }
}
