using System.Windows.Media;
using System.Windows.Media.Imaging;
using Clip.Model;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using OcrWord = Clip.Model.OcrWord;

namespace Clip.Vision;

/// <summary>Text recognition with Windows OCR on this PC: nothing leaves the machine.</summary>
public static class LocalVision
{
    /// <summary>The text (lines joined by newlines) and every word's box in pixels of <paramref name="image"/>.</summary>
    public static async Task<(string Text, List<OcrWord> Words)> OcrAsync(BitmapSource image)
    {
        if (image.PixelWidth == 0 || image.PixelHeight == 0) return ("", []);
        var engine = OcrEngine.TryCreateFromUserProfileLanguages()
            ?? OcrEngine.AvailableRecognizerLanguages.Select(OcrEngine.TryCreateFromLanguage).FirstOrDefault(e => e is not null)
            ?? throw new InvalidOperationException("Windows has no text-recognition language installed (Settings › Time & language › Language & region).");
        // OCR refuses images larger than MaxImageDimension: big ones are read scaled down and the boxes scaled back up.
        var k = OcrEngine.MaxImageDimension / (double)Math.Max(image.PixelWidth, image.PixelHeight);
        var src = new FormatConvertedBitmap(k < 1 ? new TransformedBitmap(image, new ScaleTransform(k, k)) : image, PixelFormats.Pbgra32, null, 0);
        int w = src.PixelWidth, h = src.PixelHeight;
        var px = new byte[w * h * 4];
        src.CopyPixels(px, w * 4, 0);
        using var bmp = SoftwareBitmap.CreateCopyFromBuffer(Windows.Security.Cryptography.CryptographicBuffer.CreateFromByteArray(px), BitmapPixelFormat.Bgra8, w, h, BitmapAlphaMode.Premultiplied);
        var result = await engine.RecognizeAsync(bmp);
        double kx = (double)image.PixelWidth / w, ky = (double)image.PixelHeight / h;
        var words = result.Lines.SelectMany(l => l.Words)
            .Select(x => new OcrWord(x.Text, x.BoundingRect.X * kx, x.BoundingRect.Y * ky, x.BoundingRect.Width * kx, x.BoundingRect.Height * ky)).ToList();
        return (string.Join("\n", result.Lines.Select(l => l.Text)), words);
    }
}
