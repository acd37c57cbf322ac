using Clip.Ai;
using Clip.Model;

namespace Clip.Library;

/// <summary>"Find that error I saw last week": the configured AI service picks the captures whose descriptions match a
/// question by meaning, rather than by its exact words.</summary>
public sealed class SemanticSearch(ClipLibrary library)
{
    public sealed record Hit(LibraryItem Item);

    public bool Available
    {
        get { var s = AiSettings.Load(); return s.SemanticSearch && AiRouter.Create(s).Configured; }
    }

    /// <summary>Images not yet described are described first (newest first) and keep that description, in their .clip and
    /// the index, so each capture is described once; then the service ranks every description against the question.</summary>
    public async Task<List<Hit>> SearchAsync(string query, int limit)
    {
        var ai = AiRouter.Create(AiSettings.Load());
        foreach (var (item, _) in library.Descriptions().Where(d => d.Item.IsImage && string.IsNullOrEmpty(d.Item.Caption)))
        {
            ClipDocument doc;
            try { doc = ClipFile.Load(item.Path); }
            catch (Exception ex) when (ex is IOException or InvalidDataException or NotSupportedException or UnauthorizedAccessException
                                       or System.Text.Json.JsonException) { continue; }   // unreadable file: it can't be described
            (await ai.DescribeAsync(doc)).ApplyTo(doc.Meta, keepTitle: true);
            ClipFile.Save(doc, item.Path);
            library.Upsert(doc);
        }
        var all = library.Descriptions();
        var byId = all.GroupBy(d => d.Item.Id).ToDictionary(g => g.Key, g => g.First().Item);
        var ids = await ai.MatchAsync(query, all.Select(d => (d.Item.Id, d.Text)).ToList(), limit);
        return ids.Distinct().Where(byId.ContainsKey).Take(limit).Select(id => new Hit(byId[id])).ToList();
    }
}
