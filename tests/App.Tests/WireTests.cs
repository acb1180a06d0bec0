/*
 * Round-trip and rejection tests for the wire formats: JSON protocol messages tagged with their
 * type name, and the binary ScreenFrame and TaggedPayload encodings. Messages supplies one
 * instance of each listed message type to the round-trip theory.
 */
using System.Text;
using Admin;
using App.Events;
using App.Updates;
using Operations;

namespace App.Tests;

public class WireTests
{
    /// <summary>
    /// The round trip is compared with Equal, which relies on each message having value equality.
    /// </summary>
    public static TheoryData<ProtocolMessage> Messages() =>
    [
        new ClientSession("token", "PC1", "anna", "Windows 11", "1.2.3", "win"),
        new ClientCredentials("c1", "123456", "Org"),
        new CodeRequest("123456"),
        new SessionRequest("s1", "Tom", "Org", "s0"),
        new DisplayRequest("Anna", "Org"),
        new SessionAcceptance("s1", true),
        new EmptyMessage2(),
        new TextMessage2("bye"),
        new AddressedMessage("Tom", "hello"),
        new FileTransferInfo(7, "a.txt", 12),
        new TransferRef(7),
        new ControlState(true),
        new ScreenState(true),
        new TransferResult(7, true, "/tmp/a.txt", ""),
        new CatalogState(true, 3),
        new ScriptRunRequest("r1", "m1", "Flush DNS", "cmd", "ipconfig /flushdns", true, 30, "p"),
    ];

    [Theory]
    [MemberData(nameof(Messages))]
    public void EveryMessageRoundTripsThroughJsonWithItsType(ProtocolMessage message)
    {
        string json = JsonHelper.ToJson(message);
        // The discriminator is the CLR type name, written with no space around the colon.
        Assert.Contains("\"type\":\"" + message.GetType().Name + "\"", json);
        Assert.Equal(message, JsonHelper.FromUtf8Bytes(JsonHelper.ToUtf8Bytes(message)));
    }

    /// <summary>
    /// Empty input, malformed JSON, a JSON null, a missing type and an unknown type all decode to
    /// null rather than throwing.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("{not json")]
    [InlineData("null")]
    [InlineData("{\"text\":\"no type\"}")]
    [InlineData("{\"type\":\"Nobody\"}")]
    public void BadInputReadsAsNull(string json) =>
        Assert.Null(JsonHelper.FromUtf8Bytes(Encoding.UTF8.GetBytes(json)));

    [Fact]
    public void TypeMayComeAfterTheOtherProperties() =>
        Assert.Equal(new TextMessage2("x"), JsonHelper.FromUtf8Bytes("{\"text\":\"x\",\"type\":\"TextMessage2\"}"u8));

    [Fact]
    public void ScreenFrameDecodesWhatItEncodes()
    {
        byte[] jpegA = [1, 2, 3], jpegB = [];
        byte[] data = ScreenFrame.Encode(9, 1920, 1080, true, [new DirtyRect(1, 2, 3, 4, jpegA), new DirtyRect(5, 6, 7, 8, jpegB)]);
        // The expected 39 bytes are 12 + 12 + 3 + 12: three 12-byte parts plus the first
        // rectangle's three JPEG bytes; the empty JPEG adds nothing.
        Assert.Equal(12 + 12 + 3 + 12, data.Length);
        ScreenFrame frame = ScreenFrame.Decode(data)!;
        Assert.Equal((9u, 1920, 1080, true), (frame.Sequence, frame.ScreenWidth, frame.ScreenHeight, frame.Full));
        Assert.Equal(2, frame.Rects.Count);
        Assert.Equal((1, 2, 3, 4), (frame.Rects[0].Left, frame.Rects[0].Top, frame.Rects[0].Width, frame.Rects[0].Height));
        Assert.Equal(jpegA, frame.Rects[0].Jpeg.ToArray());
        Assert.Equal(0, frame.Rects[1].Jpeg.Length);
    }

    [Fact]
    public void ScreenFrameRejectsShortWrongOrTruncatedData()
    {
        byte[] good = ScreenFrame.Encode(1, 10, 10, false, [new DirtyRect(0, 0, 1, 1, new byte[] { 9, 9 })]);
        // Null comes back for the first 11 bytes only, for a first byte replaced by 2, for the
        // last byte dropped, and for a cut at 20 bytes, which ends partway through the rectangle.
        Assert.Null(ScreenFrame.Decode(good[..11]));
        Assert.Null(ScreenFrame.Decode([2, .. good[1..]]));
        Assert.Null(ScreenFrame.Decode(good[..^1]));
        Assert.Null(ScreenFrame.Decode(good[..20]));
    }

    [Fact]
    public void TaggedPayloadDecodesWhatItEncodesAndRejectsOthers()
    {
        // The negative index -3 survives the round trip.
        byte[] data = TaggedPayload.Encode(-3, [7, 8]);
        Assert.True(TaggedPayload.TryDecode(data, out int index, out var jpeg));
        Assert.Equal(-3, index);
        Assert.Equal([7, 8], jpeg.ToArray());
        // Both a four-byte buffer starting with 2 and a ScreenFrame encoding are refused, so
        // TryDecode does not accept screen frames.
        Assert.False(TaggedPayload.TryDecode([2, 0, 0, 0], out index, out jpeg));
        Assert.False(TaggedPayload.TryDecode(ScreenFrame.Encode(1, 1, 1, true, []), out _, out _));
    }
}
