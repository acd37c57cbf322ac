using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using Clip.Ai;
using Clip.Library;
using Clip.Ui;

namespace Clip.Share;

/// Videos on the user's own server: share links, comments on them, and chapters.
/// Server protocol: POST /api/upload (multipart: title, file, srt, chapters) answers {"url": ...};
/// GET /api/feedback?since=ISO-8601 answers [{"title": ..., "new": count}] for the user's shares.
public static class Collaboration
{
    public sealed record Chapter(double T, string Title);
    public sealed record SharedItem(string Title);
    public sealed record Feedback(SharedItem Share, int New);

    private const double PauseSeconds = 2.5;   // without AI, a silence this long starts a chapter
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(30) };

    private static string ChaptersFile(string video) => Path.ChangeExtension(video, ".chapters.json");

    /// Uploads the video with its subtitles and chapters when they exist; returns the viewer link.
    public static async Task<string> ShareVideoAsync(string path, string title)
    {
        var s = AiSettings.Load();
        using var form = new MultipartFormDataContent { { new StringContent(title), "title" } };
        var video = new StreamContent(File.OpenRead(path));
        video.Headers.ContentType = new MediaTypeHeaderValue("video/mp4");
        form.Add(video, "file", Path.GetFileName(path));
        foreach (var (extra, name) in new[] { (Path.ChangeExtension(path, ".srt"), "srt"), (ChaptersFile(path), "chapters") })
            if (File.Exists(extra)) form.Add(new ByteArrayContent(File.ReadAllBytes(extra)), name, Path.GetFileName(extra));
        using var req = Request(HttpMethod.Post, s, "/api/upload");
        req.Content = form;
        using var res = await Http.SendAsync(req);
        res.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync());
        return doc.RootElement.GetProperty("url").GetString() ?? throw new InvalidDataException(L.T("The share server sent no link."));
    }

    /// Comments on the user's shares since the last look; the time of this look is kept for the next.
    public static async Task<List<Feedback>> NewFeedbackAsync()
    {
        var s = AiSettings.Load();
        if (string.IsNullOrWhiteSpace(s.ServerUrl)) return [];
        var mark = Path.Combine(AppPaths.LocalData, "feedback-seen.txt");
        var since = File.Exists(mark) ? File.ReadAllText(mark).Trim() : DateTime.MinValue.ToString("o");
        var now = DateTime.UtcNow;
        using var req = Request(HttpMethod.Get, s, "/api/feedback?since=" + Uri.EscapeDataString(since));
        using var res = await Http.SendAsync(req);
        res.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync());
        var news = doc.RootElement.EnumerateArray()
            .Select(e => new Feedback(new SharedItem(e.GetProperty("title").GetString() ?? ""), e.GetProperty("new").GetInt32()))
            .Where(f => f.New > 0).ToList();
        Directory.CreateDirectory(AppPaths.LocalData);
        File.WriteAllText(mark, now.ToString("o"));
        return news;
    }

    /// Chapters named by the AI service from the transcript, else one per long pause (titled by its first words);
    /// saved beside the video.
    public static async Task<List<Chapter>> MakeChaptersAsync(string path, List<TranscriptSegment> segs, IAiService? ai)
    {
        List<Chapter> list;
        if (segs.Count == 0) list = [];
        else if (ai is { Configured: true }) list = (await ai.ChaptersAsync(segs)).Select(c => new Chapter(Math.Max(0, c.Start), c.Title)).OrderBy(c => c.T).ToList();
        else
        {
            list = [];
            for (int i = 0; i < segs.Count; i++)
                if (i == 0 || (segs[i].Start - segs[i - 1].End).TotalSeconds >= PauseSeconds)
                {
                    var words = segs[i].Text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    list.Add(new Chapter(i == 0 ? 0 : segs[i].Start.TotalSeconds, string.Join(' ', words.Take(6)) + (words.Length > 6 ? "…" : "")));
                }
        }
        File.WriteAllText(ChaptersFile(path), JsonSerializer.Serialize(list));
        return list;
    }

    public static List<Chapter>? LoadChapters(string path) =>
        File.Exists(ChaptersFile(path)) ? JsonSerializer.Deserialize<List<Chapter>>(File.ReadAllText(ChaptersFile(path))) : null;

    private static HttpRequestMessage Request(HttpMethod method, AiSettings s, string path)
    {
        if (string.IsNullOrWhiteSpace(s.ServerUrl)) throw new InvalidOperationException(L.T("Set a share server in Settings to create links."));
        var req = new HttpRequestMessage(method, s.ServerUrl.TrimEnd('/') + path);
        if (!string.IsNullOrWhiteSpace(s.ServerToken)) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", s.ServerToken);
        return req;
    }
}
