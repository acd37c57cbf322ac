using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Clip.Model;
using Clip.Render;

namespace Clip.Ai;

/// <summary>The AI features the windows use; AiRouter picks the provider.</summary>
public interface IAiService
{
    bool Configured { get; }
    string Name { get; }
    Task<Description> DescribeAsync(ClipDocument doc);
    Task<string> SearchKeywordsAsync(string question);
    Task<string> AskAsync(string question, IReadOnlyList<BitmapSource> images, string? context);
    Task<List<string>> MatchAsync(string question, IReadOnlyList<(string Id, string Text)> items, int limit);
    Task<List<string>> PrivateWordsAsync(IReadOnlyList<string> words);
    Task<string> BugReportAsync(BitmapSource image, string context);
    Task<List<(double Start, string Title)>> ChaptersAsync(IReadOnlyList<TranscriptSegment> segs);
    Task<(string Title, string Intro, List<string> Steps)> GuideAsync(IReadOnlyList<BitmapSource> images, IReadOnlyList<string> facts);
    Task<string> TidyTextAsync(string text);
}

public sealed class Description
{
    public string Title { get; set; } = "";
    public string Caption { get; set; } = "";
    public List<string> Entities { get; set; } = [];
    public List<string> Tags { get; set; } = [];

    /// Writes it into a capture's meta: the AI fields (the title only where none is kept), its tags added to those there.
    public void ApplyTo(ClipMeta m, bool keepTitle = false)
    {
        if (!keepTitle || string.IsNullOrWhiteSpace(m.Ai.Title)) m.Ai.Title = Title;
        m.Ai.Caption = Caption; m.Ai.Entities = Entities; m.Ai.GeneratedAt = DateTime.Now;
        m.Tags = m.Tags.Concat(Tags).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }
}

public static class AiRouter
{
    /// <summary>"cloud" = Claude; anything else = the OpenAI-compatible endpoint.</summary>
    public static IAiService Create(AiSettings s) => s.Provider == "cloud" ? new ClaudeService(s) : new OpenAiCompatService(s);
}

/// <summary>Prompts, answer parsing and HTTP shared by both providers, which only send one request each.
/// Answers asked for: Describe JSON {"title","caption","entities":[],"tags":[]}; PrivateWords JSON ["word",...];
/// SearchKeywords plain words; Ask/BugReport/TidyText plain text; Chapters JSON [{"t":seconds,"title":"..."}];
/// Guide JSON {"title","intro","steps":[]}; Match JSON ["id",...]. The first JSON value in the answer is read.</summary>
public abstract class AiServiceBase(AiSettings s) : IAiService
{
    protected AiSettings S { get; } = s;
    public abstract bool Configured { get; }
    public abstract string Name { get; }

    /// <summary>One request: instructions, the user's text and images; returns the model's text.</summary>
    protected abstract Task<string> SendAsync(string system, string prompt, IReadOnlyList<BitmapSource> images, int maxTokens);

    const string Sys = "You help people with the screenshots and screen recordings they captured. Be accurate and brief; write in the language of the content.";
    const string OnlyJson = " Answer with only the JSON, no other text.";

    public async Task<Description> DescribeAsync(ClipDocument doc)
    {
        var m = doc.Meta;
        var ans = await SendAsync(Sys, "Describe this screenshot for a searchable library." + Facts(("App", m.App), ("Window", m.WindowTitle), ("URL", m.Url), ("Text on screen", Cut(m.OcrText, 4000)))
            + "\nAnswer JSON {\"title\": a short title (at most 8 words), \"caption\": one sentence, \"entities\": [people, companies, products, error codes shown], \"tags\": [3 to 8 lowercase one-word tags]}." + OnlyJson,
            [Renderer.Flatten(doc)], 600);
        var o = Json(ans, '{') as JsonObject ?? throw Bad(ans);
        return new() { Title = Str(o["title"]), Caption = Str(o["caption"]), Entities = Strs(o["entities"]), Tags = Strs(o["tags"]).Distinct(StringComparer.OrdinalIgnoreCase).ToList() };
    }

    public async Task<string> SearchKeywordsAsync(string question)
    {
        var ans = await SendAsync(Sys, "Turn this question about a library of screenshots into 1 to 4 search words likely to appear in the screenshots' text, titles or tags. Answer with only the words, separated by spaces.\nQuestion: " + question, [], 60);
        var line = ans.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0) ?? "";
        return string.Join(' ', line.Split([' ', '\t', ',', ';', '"', '`'], StringSplitOptions.RemoveEmptyEntries));
    }

    public async Task<string> AskAsync(string question, IReadOnlyList<BitmapSource> images, string? context) =>
        (await SendAsync(Sys, (string.IsNullOrWhiteSpace(context) ? "" : "Context:\n" + context + "\n\n") + question, images, 1500)).Trim();

    public async Task<List<string>> MatchAsync(string question, IReadOnlyList<(string Id, string Text)> items, int limit)
    {
        if (items.Count == 0 || limit <= 0) return [];
        var list = string.Join("\n", items.Select(i => i.Id + ": " + Cut(i.Text.ReplaceLineEndings(" "), 300)));
        var ans = await SendAsync(Sys, $"Which of these items match the question by meaning? Items (id: text):\n{list}\n\nQuestion: {question}\nAnswer a JSON array of the ids of at most {limit} matching items, best first; [] if none." + OnlyJson, [], 400);
        var ids = items.Select(i => i.Id).ToHashSet();
        return Strs(Json(ans, '[')).Where(ids.Contains).Distinct().Take(limit).ToList();
    }

    public async Task<List<string>> PrivateWordsAsync(IReadOnlyList<string> words)
    {
        if (words.Count == 0) return [];
        var ans = await SendAsync(Sys, "These words were read from a screenshot. Which are private details: people's names, email addresses, phone numbers, street addresses, account, card or ID numbers, passwords, keys or tokens?\nWords: "
            + JsonSerializer.Serialize(words) + "\nAnswer a JSON array of those words exactly as given; [] if none." + OnlyJson, [], 800);
        var named = Strs(Json(ans, '[')).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return words.Where(named.Contains).Distinct().ToList();   // the caller's own spelling, never invented words
    }

    public async Task<string> BugReportAsync(BitmapSource image, string context) =>
        (await SendAsync(Sys, "Write a bug report about what this screenshot shows" + (string.IsNullOrWhiteSpace(context) ? "." : ", with these details:\n" + context)
            + "\nPlain text: first a line \"Title: …\", then the sections \"Steps to reproduce:\", \"Expected:\" and \"Actual:\".", [image], 1000)).Trim();

    public async Task<List<(double Start, string Title)>> ChaptersAsync(IReadOnlyList<TranscriptSegment> segs)
    {
        if (segs.Count == 0) return [];
        var lines = string.Join("\n", segs.Select(x => $"[{(int)x.Start.TotalSeconds}] {x.Text.Trim()}"));
        var ans = await SendAsync(Sys, "Split this recording's transcript (each line starts with [seconds]) into chapters where the topic changes: 2 to 10 chapters, the first at 0.\n"
            + Cut(lines, 30000) + "\nAnswer a JSON array [{\"t\": start in seconds, \"title\": a short chapter title}]." + OnlyJson, [], 800);
        return (Json(ans, '[') as JsonArray ?? throw Bad(ans)).OfType<JsonObject>().Select(c => (Start: Seconds(c["t"]), Title: Str(c["title"])))
            .Where(c => c.Start >= 0 && c.Title.Length > 0).OrderBy(c => c.Start).ToList();
    }

    public async Task<(string Title, string Intro, List<string> Steps)> GuideAsync(IReadOnlyList<BitmapSource> images, IReadOnlyList<string> facts)
    {
        var ans = await SendAsync(Sys, $"These {images.Count} screenshots are the steps of a how-to, in order. What was done:\n" + string.Join("\n", facts.Select((f, i) => $"{i + 1}. {f}"))
            + $"\nWrite a step-by-step guide. Answer JSON {{\"title\": the guide's title, \"intro\": one or two sentences, \"steps\": [exactly {images.Count} instructions, one per screenshot, in order]}}." + OnlyJson, images, 2000);
        var o = Json(ans, '{') as JsonObject ?? throw Bad(ans);
        var steps = Strs(o["steps"]);
        // One step per image: a missing one falls back to what was recorded for it.
        return (Str(o["title"]), Str(o["intro"]), Enumerable.Range(0, images.Count).Select(i => i < steps.Count ? steps[i] : i < facts.Count ? facts[i] : "").ToList());
    }

    public async Task<string> TidyTextAsync(string text) =>
        (await SendAsync(Sys, "Tidy this text: fix spelling, punctuation, spacing and line breaks; keep its meaning, language and structure. Answer with only the tidied text.\n\n" + text, [], 4000)).Trim();

    // ----- shared plumbing -----
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(3) };

    /// <summary>GET (no body) or POST JSON; an error answer throws with the API's own message.</summary>
    protected static async Task<JsonNode> CallAsync(string url, JsonObject? body, Action<HttpRequestHeaders> auth, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(body is null ? HttpMethod.Get : HttpMethod.Post, url);
        auth(req.Headers);
        if (body is not null) req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        using var res = await Http.SendAsync(req, ct);
        var text = await res.Content.ReadAsStringAsync(ct);
        JsonNode? json = null;
        try { json = JsonNode.Parse(text); } catch (JsonException) { }
        if (res.IsSuccessStatusCode && json is not null) return json;
        var err = json?["error"];
        var msg = Str(err is JsonObject e ? e["message"] : err);
        throw new HttpRequestException((msg.Length > 0 ? msg : Cut(text, 300)) + $" ({(int)res.StatusCode})", null, res.StatusCode);
    }

    /// <summary>Base64 PNG, scaled so the long side is at most 1568 px (the size vision models work at).</summary>
    protected static string Png64(BitmapSource img)
    {
        var k = 1568.0 / Math.Max(img.PixelWidth, img.PixelHeight);
        return Convert.ToBase64String(ClipFile.EncodePng(k < 1 ? new TransformedBitmap(img, new ScaleTransform(k, k)) : img));
    }

    /// <summary>The first JSON value starting with <paramref name="open"/> in an answer (models wrap JSON in prose or fences).</summary>
    protected static JsonNode? Json(string text, char open)
    {
        for (var i = text.IndexOf(open); i >= 0; i = text.IndexOf(open, i + 1))
            try
            {
                var r = new Utf8JsonReader(Encoding.UTF8.GetBytes(text[i..]), new JsonReaderOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
                if (r.Read()) return JsonNode.Parse(ref r);
            }
            catch (JsonException) { }
        return null;
    }

    protected static string Str(JsonNode? n) => (n is JsonValue v ? v.TryGetValue(out string? s) ? s : v.ToJsonString() : "").Trim();
    static List<string> Strs(JsonNode? n) => n is JsonArray a ? a.Select(Str).Where(x => x.Length > 0).ToList()
        : Str(n).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
    static double Seconds(JsonNode? n) =>
        double.TryParse(Str(n), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d
        : TimeSpan.TryParseExact(Str(n), [@"m\:ss", @"h\:mm\:ss"], CultureInfo.InvariantCulture, out var t) ? t.TotalSeconds : -1;
    static string Facts(params (string Label, string? Value)[] f) => string.Concat(f.Where(x => !string.IsNullOrWhiteSpace(x.Value)).Select(x => $"\n{x.Label}: {x.Value}"));
    static string Cut(string? s, int n) => s is null ? "" : s.Length <= n ? s : s[..n] + "…";
    static InvalidDataException Bad(string ans) => new("The AI's answer wasn't in the expected form: " + Cut(ans, 200));
}
