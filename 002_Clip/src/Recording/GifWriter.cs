namespace Clip.Recording;

/// GIF89a encoder without WPF: each frame gets its own 256-colour palette (median cut),
/// LZW-packed, with its delay; the NETSCAPE block makes it loop forever when asked.
public sealed class GifWriter : IDisposable
{
    private readonly Stream _out;
    private readonly int _w, _h;
    private bool _closed;

    public GifWriter(string path, int width, int height, bool looping)
    {
        _w = width; _h = height;
        _out = File.Create(path);
        _out.Write("GIF89a"u8); U16(width); U16(height);
        _out.Write([0, 0, 0]);                                   // no global colour table
        if (looping) { _out.Write([0x21, 0xFF, 11]); _out.Write("NETSCAPE2.0"u8); _out.Write([3, 1, 0, 0, 0]); }
    }

    /// A BGRA frame (width = stride / 4) placed at x, y on the canvas; pixels with alpha < 128 are transparent.
    public void AddFrame(byte[] bgra, int stride, int x, int y, int delayMs)
    {
        int fw = Math.Min(stride / 4, _w - x), fh = Math.Min(bgra.Length / stride, _h - y);
        if (fw <= 0 || fh <= 0) return;
        var (palette, index, clear) = Quantize(bgra, stride, fw, fh);
        int cs = Math.Clamp((delayMs + 5) / 10, 0, 65535);
        // Disposal "leave in place", so a smaller or partly clear frame draws over the last one.
        _out.Write([0x21, 0xF9, 4, (byte)(4 | (clear ? 1 : 0)), (byte)cs, (byte)(cs >> 8), 255, 0]);
        _out.WriteByte(0x2C); U16(x); U16(y); U16(fw); U16(fh);
        _out.WriteByte(0x87);                                    // local table of 2^8 colours
        _out.Write(palette);
        _out.WriteByte(8);
        Lzw(index);
        _out.WriteByte(0);
    }

    public void Dispose()
    {
        if (_closed) return;
        _closed = true;
        _out.WriteByte(0x3B);
        _out.Dispose();
    }

    private void U16(int v) { _out.WriteByte((byte)v); _out.WriteByte((byte)(v >> 8)); }

    /// Median cut over a 15-bit histogram; a bucket's colour is the mean of the real colours in it,
    /// so a frame with at most 256 colours (most screens) keeps them exactly. Index 255 = transparent.
    private static (byte[] Palette, byte[] Index, bool Clear) Quantize(byte[] px, int stride, int w, int h)
    {
        var count = new int[32768];
        var sum = new long[32768 * 3];
        bool clear = false;
        for (int y = 0; y < h; y++)
            for (int x = 0, o = y * stride; x < w; x++, o += 4)
            {
                if (px[o + 3] < 128) { clear = true; continue; }
                int k = Key(px, o);
                count[k]++; sum[k * 3] += px[o + 2]; sum[k * 3 + 1] += px[o + 1]; sum[k * 3 + 2] += px[o];
            }
        var keys = Enumerable.Range(0, 32768).Where(k => count[k] > 0).ToArray();
        var boxes = new List<(int Start, int Len)>();
        if (keys.Length > 0) boxes.Add((0, keys.Length));
        int max = clear ? 255 : 256;
        while (boxes.Count < max)
        {
            int best = -1, bestRange = 0, axis = 0;
            for (int b = 0; b < boxes.Count; b++)
            {
                if (boxes[b].Len < 2) continue;
                for (int s = 0; s < 3; s++)
                {
                    int lo = 31, hi = 0;
                    for (int i = boxes[b].Start; i < boxes[b].Start + boxes[b].Len; i++) { int c = keys[i] >> (s * 5) & 31; lo = Math.Min(lo, c); hi = Math.Max(hi, c); }
                    if (hi - lo > bestRange) { best = b; bestRange = hi - lo; axis = s; }
                }
            }
            if (best < 0) break;
            var (start, len) = boxes[best];
            int sh = axis * 5;
            Array.Sort(keys, start, len, Comparer<int>.Create((a, b) => (a >> sh & 31) - (b >> sh & 31)));
            long total = 0, run = 0;
            for (int i = start; i < start + len; i++) total += count[keys[i]];
            int cut = start + 1;
            for (int i = start; i < start + len - 1; i++) { run += count[keys[i]]; cut = i + 1; if (run * 2 >= total) break; }
            boxes[best] = (start, cut - start);
            boxes.Add((cut, start + len - cut));
        }
        var palette = new byte[768];
        var map = new byte[32768];
        for (int b = 0; b < boxes.Count; b++)
        {
            long n = 0, r = 0, g = 0, bl = 0;
            for (int i = boxes[b].Start; i < boxes[b].Start + boxes[b].Len; i++)
            {
                int k = keys[i]; map[k] = (byte)b;
                n += count[k]; r += sum[k * 3]; g += sum[k * 3 + 1]; bl += sum[k * 3 + 2];
            }
            palette[b * 3] = (byte)(r / n); palette[b * 3 + 1] = (byte)(g / n); palette[b * 3 + 2] = (byte)(bl / n);
        }
        var index = new byte[w * h];
        for (int y = 0, j = 0; y < h; y++)
            for (int x = 0, o = y * stride; x < w; x++, o += 4, j++)
                index[j] = px[o + 3] < 128 ? (byte)255 : map[Key(px, o)];
        return (palette, index, clear);
    }

    private static int Key(byte[] px, int o) => (px[o + 2] >> 3) << 10 | (px[o + 1] >> 3) << 5 | px[o] >> 3;

    /// Variable-width LZW (minimum code size 8), codes packed LSB first into sub-blocks of up to 255 bytes.
    private void Lzw(byte[] data)
    {
        const int clearCode = 256, eoi = 257;
        var dict = new Dictionary<int, int>();
        var block = new byte[256];
        int size = 9, last = eoi, n = 0, bits = 0, acc = 0;
        void Flush() { block[0] = (byte)n; _out.Write(block, 0, n + 1); n = 0; }
        void Put(int code)
        {
            acc |= code << bits; bits += size;
            for (; bits >= 8; bits -= 8, acc >>= 8) { block[++n] = (byte)acc; if (n == 255) Flush(); }
        }
        Put(clearCode);
        int cur = data[0];
        for (int i = 1; i < data.Length; i++)
        {
            int key = cur << 8 | data[i];
            if (dict.TryGetValue(key, out var c)) { cur = c; continue; }
            Put(cur);
            dict[key] = ++last;
            if (last >= 1 << size) size++;
            if (last == 4095) { Put(clearCode); dict.Clear(); size = 9; last = eoi; }
            cur = data[i];
        }
        Put(cur);
        Put(clearCode);
        size = 9; Put(eoi);
        if (bits > 0) { block[++n] = (byte)acc; if (n == 255) Flush(); }
        if (n > 0) Flush();
    }
}
