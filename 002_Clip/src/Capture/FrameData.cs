using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Clip.Capture;

/// <summary>One captured frame: tightly packed BGRA rows, time since the session's first frame.</summary>
public sealed class FrameData
{
    public int Width { get; init; }
    public int Height { get; init; }
    public byte[] Pixels { get; init; } = [];
    public TimeSpan Time { get; init; }

    /// <summary>Frozen, so any thread may use it.</summary>
    public BitmapSource ToBitmap()
    {
        var b = BitmapSource.Create(Width, Height, 96, 96, PixelFormats.Bgra32, null, Pixels, Width * 4);
        b.Freeze();
        return b;
    }
}
