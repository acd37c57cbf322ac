using System.Net.Http.Headers;
using System.Text.Json.Nodes;
using System.Windows.Media.Imaging;

namespace Clip.Ai;

/// <summary>Claude over the Messages API: the public endpoint, or BaseUrl (the team server's proxy) when set.
/// KnownModels lives in AiSettings.cs, which must stay free of WPF.</summary>
public sealed partial class ClaudeService(AiSettings s) : AiServiceBase(s)
{
    const string Public = "https://api.anthropic.com";
    /// <summary>The user's key; through the proxy the server token stands in for it.</summary>
    string Key => !string.IsNullOrWhiteSpace(S.ApiKey) ? S.ApiKey : S.BaseUrl is not null ? S.ServerToken ?? "" : "";
    public override bool Configured => Key.Length > 0;
    public override string Name => "Claude";

    static void Auth(HttpRequestHeaders h, string key) { h.Add("x-api-key", key); h.Add("anthropic-version", "2023-06-01"); }

    /// <summary>The models the key can use, newest first (the API's own order).</summary>
    public static async Task<List<string>> LatestModelsAsync(string key, int count, string baseUrl, CancellationToken ct)
    {
        var json = await CallAsync(baseUrl.TrimEnd('/') + "/v1/models?limit=100", null, h => Auth(h, key), ct);
        return ((json["data"] as JsonArray)?.OfType<JsonObject>() ?? []).Select(m => Str(m["id"])).Where(id => id.Length > 0).Take(count).ToList();
    }

    protected override async Task<string> SendAsync(string system, string prompt, IReadOnlyList<BitmapSource> images, int maxTokens)
    {
        if (!Configured) throw new InvalidOperationException("Add your Anthropic API key in Settings first.");
        var content = new JsonArray();
        foreach (var img in images)
            content.Add(new JsonObject { ["type"] = "image", ["source"] = new JsonObject { ["type"] = "base64", ["media_type"] = "image/png", ["data"] = Png64(img) } });
        content.Add(new JsonObject { ["type"] = "text", ["text"] = prompt });
        var body = new JsonObject { ["model"] = S.Model, ["max_tokens"] = maxTokens, ["system"] = system, ["messages"] = new JsonArray(new JsonObject { ["role"] = "user", ["content"] = content }) };
        var json = await CallAsync((S.BaseUrl ?? Public).TrimEnd('/') + "/v1/messages", body, h => Auth(h, Key));
        return string.Join("\n", ((json["content"] as JsonArray)?.OfType<JsonObject>() ?? []).Where(c => Str(c["type"]) == "text").Select(c => Str(c["text"])));
    }
}
