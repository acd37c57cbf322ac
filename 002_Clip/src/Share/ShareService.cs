using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Windows.Media.Imaging;
using Clip.Ai;
using Clip.Library;
using Clip.Model;
using Clip.Render;
using Clip.Ui;

namespace Clip.Share;

/// Everything "share" does with one capture: files, cloud folders, links, mail, Slack, clipboard.
public static class ShareService
{
    public sealed record UploadResult(string Url);

    internal static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

    /// The format follows the path's extension.
    public static void Export(BitmapSource image, string path, string title)
    {
        var ext = Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
        if (Path.GetDirectoryName(path) is { Length: > 0 } dir) Directory.CreateDirectory(dir);
        if (ext == "pdf") { File.WriteAllBytes(path, PdfWriter.Images([image])); return; }
        BitmapEncoder enc = ext switch
        {
            "png" => new PngBitmapEncoder(),
            "jpg" or "jpeg" => new JpegBitmapEncoder { QualityLevel = 92 },
            "bmp" => new BmpBitmapEncoder(),
            "gif" => new GifBitmapEncoder(),
            "tif" or "tiff" => new TiffBitmapEncoder { Compression = TiffCompressOption.Lzw },
            _ => throw new NotSupportedException(L.T("Can't save this file type:") + " ." + ext),
        };
        // JPEG and TIFF carry the title in their metadata; JPEG and BMP have no alpha.
        var meta = ext is "jpg" or "jpeg" or "tif" or "tiff" ? new BitmapMetadata(ext.StartsWith('j') ? "jpg" : "tiff") { Title = title } : null;
        enc.Frames.Add(BitmapFrame.Create(ext is "jpg" or "jpeg" or "bmp" ? PdfWriter.Opaque(image) : image, null, meta, null));
        using var fs = File.Create(path);
        enc.Save(fs);
    }

    /// Into "<cloud folder>\Prap" under a name made from the title; the client syncs it.
    public static string SaveToCloud(BitmapSource image, string title, CloudFolders.Folder folder)
    {
        var dir = Path.Combine(folder.Path, "Prap");
        Directory.CreateDirectory(dir);
        var name = SafeName(title);
        var path = Path.Combine(dir, name + ".png");
        for (int n = 2; File.Exists(path); n++) path = Path.Combine(dir, $"{name} ({n}).png");
        Export(image, path, title);
        return path;
    }

    /// The flattened picture to the share server; its answer holds the public link.
    public static async Task<UploadResult> UploadAsync(ClipDocument doc)
    {
        var s = AiSettings.Load();
        if (string.IsNullOrWhiteSpace(s.ServerUrl)) throw new InvalidOperationException(L.T("Set a share server in Settings to create links."));
        var png = new ByteArrayContent(ClipFile.EncodePng(Renderer.Flatten(doc)));
        png.Headers.ContentType = new MediaTypeHeaderValue("image/png");
        using var req = new HttpRequestMessage(HttpMethod.Post, s.ServerUrl.TrimEnd('/') + "/api/upload")
        {
            Content = new MultipartFormDataContent { { png, "file", SafeName(doc.DisplayTitle) + ".png" }, { new StringContent(doc.DisplayTitle), "title" } },
        };
        if (!string.IsNullOrWhiteSpace(s.ServerToken)) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", s.ServerToken);
        using var res = await Http.SendAsync(req);
        res.EnsureSuccessStatusCode();
        using var json = JsonDocument.Parse(await res.Content.ReadAsStringAsync());
        return new UploadResult(json.RootElement.GetProperty("url").GetString() is { Length: > 0 } url ? url : throw new InvalidDataException(L.T("The share server sent no link.")));
    }

    /// A mailto: draft: the title as subject, the caption and the page's link as body.
    public static string EmailDraft(ClipDocument doc) =>
        "mailto:?subject=" + Uri.EscapeDataString(doc.DisplayTitle) + "&body=" + Uri.EscapeDataString(Message(doc, doc.Meta.Url));

    /// Posts title, caption and a fresh share link (when a share server is set) to the Slack webhook.
    public static async Task<string> SlackAsync(ClipDocument doc)
    {
        var s = AiSettings.Load();
        if (string.IsNullOrWhiteSpace(s.SlackWebhook)) throw new InvalidOperationException(L.T("Add a Slack webhook in Settings first."));
        var link = string.IsNullOrWhiteSpace(s.ServerUrl) ? doc.Meta.Url : (await UploadAsync(doc)).Url;
        var text = Message(doc, link);
        using var res = await Http.PostAsync(s.SlackWebhook, new StringContent(JsonSerializer.Serialize(new { text }), Encoding.UTF8, "application/json"));
        res.EnsureSuccessStatusCode();
        return text;
    }

    /// The flattened PNG as a temp file on the clipboard — pastes into chats, mail and Explorer.
    public static bool CopyAsFile(ClipDocument doc)
    {
        var dir = Path.Combine(Path.GetTempPath(), "Prap", doc.Meta.Id);
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, SafeName(doc.DisplayTitle) + ".png");
        File.WriteAllBytes(path, ClipFile.EncodePng(Renderer.Flatten(doc)));
        return SafeClipboard.SetFiles([path]);
    }

    public static void Log(ClipLibrary library, ClipDocument doc, string target, string detail) =>
        library.LogShare(target, doc.DisplayTitle, detail);

    static string Message(ClipDocument doc, string? link) =>
        string.Join("\n", new[] { doc.DisplayTitle, doc.Meta.Ai.Caption, link }.Where(x => !string.IsNullOrWhiteSpace(x)));

    /// A title made safe as a file name (never empty, never overlong).
    internal static string SafeName(string title)
    {
        var s = string.Concat(title.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)).Trim().TrimEnd('.');
        return s.Length == 0 ? "Capture" : s.Length > 80 ? s[..80].Trim() : s;
    }
}
