using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Clip.Library;
using Clip.Render;

namespace Clip.Model;

/// <summary>The .clip file: a zip of meta.json, page.json, original.png and thumb.png (001_ClipShell reads meta.json and thumb.png).</summary>
public static class ClipFile
{
    /// <summary>Default property names (the shell extension relies on them); enums as names so page.json survives reordering.</summary>
    private static readonly JsonSerializerOptions Json = new() { Converters = { new JsonStringEnumConverter() } };

    /// <summary>Writes the .clip (via a temp file, so a failed save never leaves half a file) and the flattened picture beside it.</summary>
    public static void Save(ClipDocument doc, string path)
    {
        path = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var flat = Renderer.Flatten(doc);
        var scale = Math.Min(1.0, 256.0 / Math.Max(flat.PixelWidth, flat.PixelHeight));
        var thumb = scale < 1 ? new TransformedBitmap(flat, new ScaleTransform(scale, scale)) : flat;
        var tmp = path + ".tmp";
        File.Delete(tmp);   // a leftover of an earlier failed save
        using (var zip = ZipFile.Open(tmp, ZipArchiveMode.Create))
        {
            void Put(string name, byte[] data) { using var s = zip.CreateEntry(name).Open(); s.Write(data); }
            Put("meta.json", JsonSerializer.SerializeToUtf8Bytes(doc.Meta, Json));
            Put("page.json", JsonSerializer.SerializeToUtf8Bytes(doc.Page, Json));
            Put("original.png", EncodePng(doc.Original));
            Put("thumb.png", EncodePng(thumb));
        }
        File.Move(tmp, path, true);
        doc.FilePath = path;
        if (AppPaths.PictureOf(path) is { } pic) File.WriteAllBytes(pic, AppPaths.PictureFormat == "jpg" ? EncodeJpg(flat) : EncodePng(flat));
    }

    public static ClipDocument Load(string path)
    {
        using var zip = ZipFile.OpenRead(path);
        var page = zip.GetEntry("page.json") is { } pe ? Read<ClipPage>(pe) : null;
        return new ClipDocument
        {
            Meta = ReadMeta(zip),
            Page = page ?? new ClipPage(),
            Original = Decode(zip.GetEntry("original.png") ?? throw new InvalidDataException(path + " has no original.png")),
            FilePath = Path.GetFullPath(path),
        };
    }

    /// <summary>Only the meta of a .clip, without decoding any picture (the library index reads this).</summary>
    internal static ClipMeta ReadMeta(string path)
    {
        using var zip = ZipFile.OpenRead(path);
        return ReadMeta(zip);
    }

    private static ClipMeta ReadMeta(ZipArchive zip) =>
        (zip.GetEntry("meta.json") is { } e ? Read<ClipMeta>(e) : null) ?? new ClipMeta();

    /// <summary>The small picture stored in the .clip, or null when there is none or the file can't be read.</summary>
    public static BitmapSource? LoadThumbnail(string path)
    {
        try
        {
            using var zip = ZipFile.OpenRead(path);
            return zip.GetEntry("thumb.png") is { } e ? Decode(e) : null;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or NotSupportedException or UnauthorizedAccessException) { return null; }
    }

    public static byte[] EncodePng(BitmapSource image) => Encode(new PngBitmapEncoder(), image);

    private static byte[] Encode(BitmapEncoder enc, BitmapSource image)
    {
        enc.Frames.Add(BitmapFrame.Create(image));
        using var ms = new MemoryStream();
        enc.Save(ms);
        return ms.ToArray();
    }

    /// <summary>JPEG has no alpha: transparent parts (shadow, rounded corners) are laid on white instead of turning black.</summary>
    private static byte[] EncodeJpg(BitmapSource image)
    {
        var src = new FormatConvertedBitmap(image, PixelFormats.Bgra32, null, 0);
        int w = src.PixelWidth, h = src.PixelHeight, stride = w * 4;
        var px = new byte[stride * h];
        src.CopyPixels(px, stride, 0);
        for (int i = 0; i < px.Length; i += 4)
        {
            int a = px[i + 3];
            for (int c = 0; c < 3; c++) px[i + c] = (byte)((px[i + c] * a + 255 * (255 - a)) / 255);
            px[i + 3] = 255;
        }
        var opaque = BitmapSource.Create(w, h, image.DpiX, image.DpiY, PixelFormats.Bgra32, null, px, stride);
        return Encode(new JpegBitmapEncoder { QualityLevel = 90 }, new FormatConvertedBitmap(opaque, PixelFormats.Bgr24, null, 0));
    }

    private static T? Read<T>(ZipArchiveEntry e)
    {
        using var s = e.Open();
        return JsonSerializer.Deserialize<T>(s, Json);
    }

    /// <summary>Decoded fully (the zip closes right after) and frozen, so any thread may use it.</summary>
    private static BitmapSource Decode(ZipArchiveEntry e)
    {
        var ms = new MemoryStream();
        using (var s = e.Open()) s.CopyTo(ms);
        ms.Position = 0;
        BitmapSource img = BitmapDecoder.Create(ms, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
        if (img.Format != PixelFormats.Bgra32) img = new FormatConvertedBitmap(img, PixelFormats.Bgra32, null, 0);
        img.Freeze();
        return img;
    }
}
