/*
 * Tests small shared helpers: the frame downscaler, agent titles, the signing key taken from the
 * build, and the check for parent-wait arguments.
 */
using Admin;
using App.Resources;
using App.Updates;

namespace App.Tests;

public class LibraryTests
{
    [Fact]
    public void AUniformFrameBecomesItsQuantisedColourAndOpaque()
    {
        int w = 100, h = 70;
        byte[] source = new byte[w * h * 4], destination = new byte[source.Length];
        // Every pixel is (100, 0, 255, 0) and comes out as (112, 16, 240, 255). Each colour value
        // matches the middle of a 32-wide band, for example 100 lies in 96..127, whose middle is
        // 112. Alpha becomes 255.
        for (int i = 0; i < source.Length; i += 4) (source[i], source[i + 1], source[i + 2], source[i + 3]) = (100, 0, 255, 0);
        ImageDownscaler.Downscale(source, destination, w, h);
        for (int i = 0; i < destination.Length; i += 4)
            Assert.Equal((112, 16, 240, 255), (destination[i], destination[i + 1], destination[i + 2], destination[i + 3]));
    }

    [Fact]
    public void CellsBlendBetweenTheirCentresAndEdgesCopyTheEdgeCell()
    {
        // 1920×1080 gives 96 and 100×10 gives 64, so a 128-wide row holds two cells: a black one
        // and one whose first channel is 255.
        Assert.Equal(96, ImageDownscaler.ComputeBlockSize(1920, 1080));
        Assert.Equal(64, ImageDownscaler.ComputeBlockSize(100, 10));
        int w = 128, h = 1;
        byte[] source = new byte[w * 4], destination = new byte[w * 4];
        for (int x = 64; x < w; x++) source[x * 4] = 255;
        ImageDownscaler.Downscale(source, destination, w, h);
        // The edge pixels copy their cell's quantised colour, 16 and 240. Pixel 64 lies between
        // the two cell centres, so it blends strictly between them.
        Assert.Equal(16, destination[0]);
        Assert.Equal(240, destination[(w - 1) * 4]);
        Assert.InRange(destination[64 * 4], 17, 239);
        byte[] untouched = [9, 9, 9, 9];
        // A width of zero leaves the destination untouched.
        ImageDownscaler.Downscale(source, untouched, 0, 1);
        Assert.Equal([9, 9, 9, 9], untouched);
    }

    [Fact]
    public void AnAgentTitleTakesTheFirstGivenName()
    {
        // A blank Name is skipped. An attended agent takes Machine, and an unattended one takes
        // Label, then Nickname. An empty Machine falls back to "PC".
        var agent = new AgentInfo("1", "c", "PC1", "u", "os", "ip", DateTime.UtcNow, "", Label: "Desk", Name: " ");
        Assert.Equal("PC1", agent.Title);
        Assert.Equal("Desk", (agent with { Unattended = true }).Title);
        Assert.Equal("Nick", (agent with { Unattended = true, Label = null, Nickname = "Nick" }).Title);
        Assert.Equal("PC", (agent with { Machine = "" }).Title);
    }

    [Fact]
    public void TheSigningKeyComesFromTheBuildAndWaitArgumentsNeedTwoValues()
    {
        var metadata = typeof(SigningKey).Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), false)
            .Cast<System.Reflection.AssemblyMetadataAttribute>();
        // The test build embeds an empty key, so PublicKey is empty.
        Assert.Equal("", metadata.Single(m => m.Key == "RemoteShared.UpdateSigningKey").Value);
        Assert.Equal("", SigningKey.PublicKey);
        // The flag must be followed by two values, though it need not come first. The flag with
        // only one value after it fails.
        Assert.True(ParentWaitHandler.HasWaitArguments(["x", StringTable.GetString202(), "12", "token"]));
        Assert.False(ParentWaitHandler.HasWaitArguments([StringTable.GetString202(), "12"]));
    }
}
