using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Windows.Media.Imaging;
using Clip.Model;
using Clip.Render;

namespace Clip.Share;

/// Snagit's .snagx: a zip of JSON (index.json, metadata.json, one page JSON) and PNGs
/// (the page picture and thumbnail.png).
public static class SnagxFormat
{
    /// Writes the flattened picture as the page, with the title and capture time in metadata.json.
    public static void Export(ClipDocument doc, string path)
    {
        var img = Renderer.Flatten(doc);
        var id = Guid.NewGuid().ToString().ToUpperInvariant();
        double s = Math.Min(1, 256.0 / Math.Max(img.PixelWidth, img.PixelHeight));
        var thumb = new TransformedBitmap(img, new System.Windows.Media.ScaleTransform(s, s));
        byte[] J(object o) => Encoding.UTF8.GetBytes(JsonSerializer.Serialize(o));
        Zip.Create(path,
        [
            ("index.json", J(new { Version = "1.0", Pages = new[] { id + ".json" } })),
            ("metadata.json", J(new { Title = doc.DisplayTitle, AppName = doc.Meta.App, WindowName = doc.Meta.WindowTitle, doc.Meta.Url, CaptureDate = doc.Meta.CapturedAt.ToString("o", CultureInfo.InvariantCulture) })),
            (id + ".json", J(new { Width = img.PixelWidth, Height = img.PixelHeight, Background = id + ".png", CaptureObjects = Array.Empty<object>() })),
            (id + ".png", ClipFile.EncodePng(img)),
            ("thumbnail.png", ClipFile.EncodePng(thumb)),
        ]);
    }

    /// The largest picture in the file becomes the capture; any title, app, window and
    /// time found in its JSON (metadata.json first) come along; without them the file's name and date stand in.
    public static ClipDocument Import(string path)
    {
        using var zip = ZipFile.OpenRead(path);
        BitmapSource? best = null;
        var found = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in zip.Entries.OrderBy(e => e.Name.Equals("metadata.json", StringComparison.OrdinalIgnoreCase) ? 0 : 1))
        {
            var ext = Path.GetExtension(e.Name).ToLowerInvariant();
            using var ms = new MemoryStream();
            using (var s = e.Open()) s.CopyTo(ms);
            ms.Position = 0;
            if (ext is ".png" or ".jpg" or ".jpeg" or ".bmp" or ".gif" or ".tif" or ".tiff")
            {
                var f = BitmapDecoder.Create(ms, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
                if (best == null || (long)f.PixelWidth * f.PixelHeight > (long)best.PixelWidth * best.PixelHeight) best = f;
            }
            else if (ext == ".json" && TryJson(ms) is { } j) Collect(j, found);
        }
        if (best == null) throw new InvalidDataException(Path.GetFileName(path) + ": no picture inside.");
        best.Freeze();
        string? Get(params string[] keys) => keys.Select(k => found.GetValueOrDefault(k)).FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));
        var doc = new ClipDocument
        {
            Original = best,
            Meta = new ClipMeta
            {
                App = Get("AppName", "App") ?? "Snagit",
                WindowTitle = Get("WindowName", "WindowTitle") ?? "",
                Url = Get("Url"),
                CapturedAt = DateTime.TryParse(Get("CaptureDate", "CapturedAt", "CreationDate"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var at) ? at : File.GetLastWriteTime(path),
                Tags = ["imported from Snagit"],
            },
        };
        doc.Meta.Ai.Title = Get("Title") ?? Path.GetFileNameWithoutExtension(path);
        return doc;
    }

    static JsonElement? TryJson(Stream s)
    {
        try { using var d = JsonDocument.Parse(s); return d.RootElement.Clone(); }
        catch (JsonException) { return null; }   // not every .json in a Snagit file is readable JSON (some are empty)
    }

    /// Every string or date value by its property name, first one wins.
    static void Collect(JsonElement e, Dictionary<string, string> into)
    {
        if (e.ValueKind == JsonValueKind.Array) foreach (var x in e.EnumerateArray()) Collect(x, into);
        if (e.ValueKind != JsonValueKind.Object) return;
        foreach (var p in e.EnumerateObject())
            if (p.Value.ValueKind == JsonValueKind.String) into.TryAdd(p.Name, p.Value.GetString()!);
            else Collect(p.Value, into);
    }
}
