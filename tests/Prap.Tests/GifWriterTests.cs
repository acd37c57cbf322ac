using Clip.Recording;
using Xunit;

public class GifWriterTests
{
    /// Writes frames, then walks the GIF's blocks: size, loop block, one image per frame with its delay.
    private static (int W, int H, bool Loop, List<int> Delays, int Images) WriteAndRead(bool looping, int[] delays)
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".gif");
        using (var gif = new GifWriter(path, 40, 30, looping))
            for (int f = 0; f < delays.Length; f++)
            {
                var px = new byte[40 * 30 * 4];
                for (int i = 0; i < px.Length; i += 4) { px[i] = (byte)(i * 7 + f * 50); px[i + 1] = (byte)(i / 160 * 9); px[i + 2] = (byte)(f * 80); px[i + 3] = 255; }
                gif.AddFrame(px, 40 * 4, 0, 0, delayMs: delays[f]);
            }
        var b = File.ReadAllBytes(path);
        File.Delete(path);
        Assert.Equal("GIF89a", System.Text.Encoding.ASCII.GetString(b, 0, 6));
        int p = 13, images = 0;
        bool loop = false;
        var got = new List<int>();
        void SkipSubBlocks() { while (b[p] != 0) p += b[p] + 1; p++; }
        while (b[p] != 0x3B)
        {
            if (b[p] == 0x21 && b[p + 1] == 0xFF) { loop |= System.Text.Encoding.ASCII.GetString(b, p + 3, 11) == "NETSCAPE2.0"; p += 2; SkipSubBlocks(); }
            else if (b[p] == 0x21 && b[p + 1] == 0xF9) { got.Add((b[p + 4] | b[p + 5] << 8) * 10); p += 2; SkipSubBlocks(); }
            else if (b[p] == 0x2C)
            {
                Assert.Equal(0x87, b[p + 9]);
                p += 10 + 768 + 1;   // descriptor, local palette, LZW minimum code size
                SkipSubBlocks();
                images++;
            }
            else throw new Xunit.Sdk.XunitException($"unknown block 0x{b[p]:X2} at {p}");
        }
        Assert.Equal(b.Length - 1, p);
        return (b[6] | b[7] << 8, b[8] | b[9] << 8, loop, got, images);
    }

    [Fact]
    public void LoopingGifHasSizeFramesDelaysAndLoopBlock()
    {
        var (w, h, loop, delays, images) = WriteAndRead(true, [100, 250, 40]);
        Assert.Equal((40, 30), (w, h));
        Assert.True(loop);
        Assert.Equal(3, images);
        Assert.Equal([100, 250, 40], delays);
    }

    [Fact]
    public void PlayOnceGifHasNoLoopBlock()
    {
        var (_, _, loop, delays, images) = WriteAndRead(false, [500, 500]);
        Assert.False(loop);
        Assert.Equal(2, images);
        Assert.Equal([500, 500], delays);
    }
}
