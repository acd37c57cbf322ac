using System.Net.Http.Headers;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Windows.Media.Imaging;

namespace Clip.Ai;

/// <summary>Any OpenAI-compatible server (OpenAI, a local model server, a company gateway): CustomBaseUrl + "/chat/completions" and "/models".</summary>
public sealed class OpenAiCompatService(AiSettings s) : AiServiceBase(s)
{
    string Url => (S.CustomBaseUrl ?? "").Trim().TrimEnd('/');
    string? _model;
    public override bool Configured => Url.Length > 0 && !string.IsNullOrWhiteSpace(S.CustomApiKey);
    public override string Name => string.IsNullOrWhiteSpace(S.CustomName) ? "AI" : S.CustomName;

    void Auth(HttpRequestHeaders h) { if (!string.IsNullOrWhiteSpace(S.CustomApiKey)) h.Authorization = new("Bearer", S.CustomApiKey.Trim()); }
    static readonly Regex NotChat = new("embed|tts|whisper|dall-e|image|audio|realtime|transcribe|moderation|search|davinci|babbage", RegexOptions.IgnoreCase);

    /// <summary>The chat models the key can use, newest first (servers that give no dates keep their order).</summary>
    public async Task<List<string>> LatestModelsAsync(int count, CancellationToken ct)
    {
        var json = await CallAsync(Url + "/models", null, Auth, ct);
        return ((json["data"] as JsonArray)?.OfType<JsonObject>() ?? []).OrderByDescending(m => m["created"] is JsonValue v && v.TryGetValue(out long c) ? c : 0)
            .Select(m => Str(m["id"])).Where(id => id.Length > 0 && !NotChat.IsMatch(id)).Take(count).ToList();
    }

    /// <summary>One short round trip; the answer names the model that replied.</summary>
    public async Task<string> TestAsync()
    {
        var answer = await SendAsync("Answer in one short line.", "Say hello and name the model you are.", [], 40);
        return $"Connected to {Name} — {_model}: {answer.Split('\n')[0].Trim()}";
    }

    /// <summary>The chosen model, else the newest the server offers.</summary>
    async Task<string> ModelAsync() => _model ??= !string.IsNullOrWhiteSpace(S.CustomModel) ? S.CustomModel.Trim()
        : (await LatestModelsAsync(1, default)).FirstOrDefault() ?? throw new InvalidOperationException("The server offers no model: choose one in Settings.");

    protected override async Task<string> SendAsync(string system, string prompt, IReadOnlyList<BitmapSource> images, int maxTokens)
    {
        if (Url.Length == 0) throw new InvalidOperationException("Set up the AI server in Settings first.");
        // Images only for a model that can see; plain text content otherwise, which every server understands.
        JsonNode content = prompt;
        if (images.Count > 0 && S.CustomVision)
        {
            var parts = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = prompt });
            foreach (var img in images) parts.Add(new JsonObject { ["type"] = "image_url", ["image_url"] = new JsonObject { ["url"] = "data:image/png;base64," + Png64(img) } });
            content = parts;
        }
        // No token limit is sent: newer OpenAI models reject max_tokens, older servers don't know max_completion_tokens.
        var body = new JsonObject { ["model"] = await ModelAsync(), ["messages"] = new JsonArray(
            new JsonObject { ["role"] = "system", ["content"] = system }, new JsonObject { ["role"] = "user", ["content"] = content }) };
        var json = await CallAsync(Url + "/chat/completions", body, Auth);
        return Str((json["choices"] as JsonArray)?.FirstOrDefault()?["message"]?["content"]);
    }
}
