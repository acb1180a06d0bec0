/*
 * The program's settings carried inside its own file: the server connection and, for an
 * unattended agent, the device's credentials. FooterWriter appends them to a program file as
 * UTF-8 JSON followed by the JSON's length and a fixed marker; FooterReader reads the last such
 * footer back. A settings file holds the same JSON.
 */
using System.Buffers.Binary;
using System.Text;
using System.Text.Json;
using Admin;

namespace App.Updates;

public sealed record Footer(string? Server, string? OrgKey, string? Brand, DeviceCredential? Device = null)
{
    public ServerConnection Connection => new(Server, OrgKey, Brand);
}

public static class FooterWriter
{
    internal static readonly byte[] Marker = "SVFOOT01"u8.ToArray();

    /// <summary>Appends the footer at the end of the stream.</summary>
    public static void Append(Stream stream, Footer footer)
    {
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(footer, JsonHelper.JsonOptions);
        byte[] length = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(length, json.Length);
        stream.Seek(0, SeekOrigin.End);
        stream.Write(json);
        stream.Write(length);
        stream.Write(Marker);
    }
}

public static class FooterReader
{
    /// <summary>The footer at the end of the file, or null when it carries none.</summary>
    public static Footer? Read(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        int tail = 4 + FooterWriter.Marker.Length;
        if (stream.Length < tail) return null;
        byte[] end = new byte[tail];
        stream.Seek(-tail, SeekOrigin.End);
        stream.ReadExactly(end);
        int length = BinaryPrimitives.ReadInt32LittleEndian(end);
        if (!end.AsSpan(4).SequenceEqual(FooterWriter.Marker) || length <= 0 || length > stream.Length - tail) return null;
        byte[] json = new byte[length];
        stream.Seek(-tail - length, SeekOrigin.End);
        stream.ReadExactly(json);
        return Parse(Encoding.UTF8.GetString(json));
    }

    /// <summary>The same JSON, as a settings file holds it.</summary>
    public static Footer? Parse(string json) => JsonHelper.FromJson<Footer>(json);
}
