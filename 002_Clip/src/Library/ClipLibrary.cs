using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Clip.Model;

namespace Clip.Library;

/// <summary>One capture, video or GIF as the library window lists it.</summary>
public sealed class LibraryItem
{
    public string Id { get; init; } = "";
    public string Path { get; init; } = "";
    /// <summary>"image", "video" or "gif".</summary>
    public string Kind { get; init; } = "image";
    public string Title { get; init; } = "";
    public string App { get; init; } = "";
    public DateTime CapturedAt { get; init; }
    public List<string> Tags { get; init; } = new();
    public bool IsImage { get; init; }
    public string? Caption { get; init; }
}

/// <summary>A recording for the index. Kind "video"/"gif"; Tags is one tag ("combined", "zoom", ... or ""); Text is the transcript.</summary>
public sealed record MediaEntry(string Id, string Path, DateTime CapturedAt, string Title, string App, string Kind, string Tags, string Text);

/// <summary>The index of everything in the captures folder, kept as one JSON file under AppPaths.LocalData so browsing and
/// searching never open the files. Safe to call from any thread.</summary>
public sealed class ClipLibrary
{
    private sealed class Entry
    {
        public string Id { get; set; } = "";
        public string Path { get; set; } = "";
        public string Kind { get; set; } = "image";
        public string Title { get; set; } = "";
        public string Window { get; set; } = "";
        public string App { get; set; } = "";
        public string? Url { get; set; }
        public DateTime CapturedAt { get; set; }
        public List<string> Tags { get; set; } = new();
        public string? Caption { get; set; }
        public string? Ocr { get; set; }
        public string? Text { get; set; }
        /// <summary>Seconds (videos, GIFs).</summary>
        public double Duration { get; set; }
        public int Frames { get; set; }
        public long Size { get; set; }
        public DateTime Modified { get; set; }

        public IEnumerable<string?> Searchable() => new[] { Title, Window, Caption, App, Url, Ocr, Text }.Concat(Tags);
        public LibraryItem ToItem() => new() { Id = Id, Path = Path, Kind = Kind, Title = Title, App = App, CapturedAt = CapturedAt,
            Tags = new(Tags), IsImage = Kind == "image", Caption = Caption };
    }

    private sealed record Share(DateTime When, string Target, string Title, string Detail);
    private sealed class Index { public List<Entry> Items { get; set; } = new(); public List<Share> Shares { get; set; } = new(); }

    private static readonly StringComparer Ci = StringComparer.OrdinalIgnoreCase;
    private readonly object _gate = new();
    private readonly string _file = System.IO.Path.Combine(AppPaths.LocalData, "library.json");
    private Index _index = new();

    public ClipLibrary()
    {
        try { _index = JsonSerializer.Deserialize<Index>(File.ReadAllText(_file)) ?? new(); return; }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
        Reindex();   // first start, or the index was lost: build it from the folder
    }

    /// <summary>Rebuilds the index from the .clip, .mp4 and .gif files in the captures folder. Recordings keep their id (and so
    /// their thumbnail), title and transcript, also when the folder moved (matched by name and size).</summary>
    public int Reindex()
    {
        var dir = AppPaths.CapturesDir;
        var files = Directory.Exists(dir)
            ? Directory.EnumerateFiles(dir, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true }).Where(IsIndexed).ToList() : new List<string>();
        lock (_gate)
        {
            var old = _index.Items;
            var items = new List<Entry>();
            foreach (var f in files)
            {
                var size = new FileInfo(f).Length;
                var prev = old.FirstOrDefault(e => Same(e.Path, f))
                           ?? old.FirstOrDefault(e => e.Kind != "image" && e.Size == size && Ci.Equals(System.IO.Path.GetFileName(e.Path), System.IO.Path.GetFileName(f)));
                if (Read(f, prev) is { } e) items.Add(Unique(items, e));
            }
            _index.Items = items;
            Save();
            return items.Count;
        }
    }

    /// <summary>Brings one file's entry up to date: adds it, refreshes it, or drops it when the file is gone.</summary>
    public void SyncFile(string path)
    {
        path = System.IO.Path.GetFullPath(path);
        lock (_gate)
        {
            var prev = _index.Items.FirstOrDefault(e => Same(e.Path, path));
            if (!File.Exists(path)) { if (_index.Items.RemoveAll(e => Same(e.Path, path)) > 0) Save(); return; }
            if (!IsIndexed(path) || Read(path, prev) is not { } e) return;   // unreadable while still being written: the next change event retries
            Put(e);
        }
    }

    public void Upsert(ClipDocument doc)
    {
        if (doc.FilePath.Length == 0) return;   // never saved: nothing to open from the library
        lock (_gate) Put(FromMeta(doc.Meta, doc.FilePath));
    }

    public void UpsertMedia(MediaEntry m)
    {
        var path = System.IO.Path.GetFullPath(m.Path);
        var e = Media(path, new Entry { Id = m.Id, Title = m.Title, App = m.App, Kind = m.Kind, CapturedAt = m.CapturedAt,
            Tags = m.Tags.Length == 0 ? new() : new() { m.Tags }, Text = m.Text.Length == 0 ? null : m.Text });
        lock (_gate) { _index.Items.RemoveAll(x => x.Id == m.Id); Put(e); }
    }

    /// <summary>Stores a recording's transcript so its spoken words are searchable.</summary>
    public void SetMediaText(string path, string text)
    {
        SyncFile(path);
        lock (_gate)
        {
            if (_index.Items.FirstOrDefault(e => Same(e.Path, path)) is not { } e) return;
            e.Text = text;
            Save();
        }
    }

    /// <summary>Drops an entry (the caller deletes the file); a recording's thumbnail goes with it.</summary>
    public void Remove(string id)
    {
        lock (_gate) { if (_index.Items.RemoveAll(e => e.Id == id) == 0) return; Save(); }
        try { File.Delete(AppPaths.ThumbPath(id)); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    /// <summary>Every query word must occur in the title, caption, tags, app, url, OCR or transcript; the filters narrow further.</summary>
    public List<LibraryItem> Search(string query, int limit, string? kind = null, string? app = null, DateTime? since = null,
        string? site = null, string? tag = null, string? sort = null)
    {
        var words = (query ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        lock (_gate)
        {
            var q = _index.Items.Where(e => (kind == null || e.Kind == kind) && (app == null || Ci.Equals(e.App, app))
                && (since == null || e.CapturedAt >= since) && (site == null || Ci.Equals(Host(e.Url), site))
                && (tag == null || e.Tags.Contains(tag, Ci))
                && words.All(w => e.Searchable().Any(s => s != null && s.Contains(w, StringComparison.OrdinalIgnoreCase))));
            q = sort switch
            {
                "oldest" => q.OrderBy(e => e.CapturedAt),
                "duration" => q.OrderByDescending(e => e.Duration).ThenByDescending(e => e.CapturedAt),
                "frames" => q.OrderByDescending(e => e.Frames).ThenByDescending(e => e.CapturedAt),
                "size" => q.OrderByDescending(e => e.Size),
                "modified" => q.OrderByDescending(e => e.Modified),
                _ => q.OrderByDescending(e => e.CapturedAt),
            };
            return q.Take(Math.Max(0, limit)).Select(e => e.ToItem()).ToList();
        }
    }

    public List<string> Apps() => Distinct(e => new[] { e.App });
    /// <summary>The websites captures came from (host of their Url).</summary>
    public List<string> Sites() => Distinct(e => new[] { Host(e.Url) });
    public List<string> Tags() => Distinct(e => e.Tags);

    /// <summary>What was shared where, newest first.</summary>
    public List<(DateTime when, string target, string title, string detail)> ShareHistory(int limit = 100)
    {
        lock (_gate) return _index.Shares.OrderByDescending(s => s.When).Take(limit).Select(s => (s.When, s.Target, s.Title, s.Detail)).ToList();
    }

    /// <summary>Records one share (ShareService.Log calls this). The oldest entries go past 1000.</summary>
    public void LogShare(string target, string title, string detail)
    {
        lock (_gate)
        {
            _index.Shares.Add(new Share(DateTime.Now, target, title, detail ?? ""));
            if (_index.Shares.Count > 1000) _index.Shares.RemoveRange(0, _index.Shares.Count - 1000);
            Save();
        }
    }

    /// <summary>Each entry with the text that describes it (title, caption, tags, OCR, transcript), for SemanticSearch.</summary>
    internal List<(LibraryItem Item, string Text)> Descriptions()
    {
        lock (_gate)
            return _index.Items.OrderByDescending(e => e.CapturedAt).Select(e => (e.ToItem(), string.Join("\n",
                new[] { e.Title, e.Caption, string.Join(", ", e.Tags), e.Ocr, e.Text }.Where(s => !string.IsNullOrWhiteSpace(s))))).ToList();
    }

    private List<string> Distinct(Func<Entry, IEnumerable<string>> pick)
    {
        lock (_gate) return _index.Items.SelectMany(pick).Where(s => !string.IsNullOrWhiteSpace(s)).Distinct(Ci).Order(Ci).ToList();
    }

    private static string Host(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Host.Length > 0 ? (u.Host.StartsWith("www.") ? u.Host[4..] : u.Host).ToLowerInvariant() : "";

    private static bool IsIndexed(string path) => System.IO.Path.GetExtension(path).ToLowerInvariant() is ".clip" or ".mp4" or ".gif";
    private static bool Same(string a, string b) => Ci.Equals(System.IO.Path.GetFullPath(a), System.IO.Path.GetFullPath(b));

    /// <summary>Replaces the entry of the same file; an entry of the same id whose file is gone was this one before a move.</summary>
    private void Put(Entry e)
    {
        _index.Items.RemoveAll(x => Same(x.Path, e.Path) || x.Id == e.Id && !File.Exists(x.Path));
        _index.Items.Add(Unique(_index.Items, e));
        Save();
    }

    /// <summary>A copied .clip carries the same meta Id as its original; its entry gets an id of its own so Remove hits one file.</summary>
    private static Entry Unique(List<Entry> items, Entry e)
    {
        if (items.Any(x => x.Id == e.Id))
            e.Id += "-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(e.Path.ToLowerInvariant())))[..8];
        return e;
    }

    /// <summary>An entry read from the file itself; null when it can't be read (yet).</summary>
    private static Entry? Read(string path, Entry? prev)
    {
        try
        {
            path = System.IO.Path.GetFullPath(path);
            if (System.IO.Path.GetExtension(path).Equals(".clip", StringComparison.OrdinalIgnoreCase)) return FromMeta(ClipFile.ReadMeta(path), path);
            var fi = new FileInfo(path);
            var e = prev ?? new Entry { Id = Guid.NewGuid().ToString("N"), Title = System.IO.Path.GetFileNameWithoutExtension(path),
                Kind = fi.Extension.Equals(".gif", StringComparison.OrdinalIgnoreCase) ? "gif" : "video",
                CapturedAt = fi.CreationTime < fi.LastWriteTime ? fi.CreationTime : fi.LastWriteTime };   // a copy's creation time is the copy's
            return Media(path, e);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or JsonException or UnauthorizedAccessException) { return null; }
    }

    private static Entry FromMeta(ClipMeta m, string path)
    {
        var fi = new FileInfo(path);
        return new Entry
        {
            Id = m.Id, Path = fi.FullName, Kind = "image", Title = new ClipDocument { Meta = m }.DisplayTitle, Window = m.WindowTitle, App = m.App,
            Url = m.Url, CapturedAt = m.CapturedAt, Tags = new(m.Tags), Caption = m.Ai.Caption, Ocr = m.OcrText,
            Size = fi.Exists ? fi.Length : 0, Modified = fi.Exists ? fi.LastWriteTime : DateTime.Now,
        };
    }

    /// <summary>Fills in what the file says about a recording: length, frames, size, and a transcript left beside it (.srt).</summary>
    private static Entry Media(string path, Entry e)
    {
        var fi = new FileInfo(path);
        e.Path = fi.FullName;
        if (fi.Exists && (fi.Length != e.Size || fi.LastWriteTime != e.Modified || e.Duration == 0))
        {
            (e.Duration, e.Frames) = e.Kind == "gif" ? MediaInfo.Gif(path) : MediaInfo.Video(path);
            (e.Size, e.Modified) = (fi.Length, fi.LastWriteTime);
        }
        if (string.IsNullOrEmpty(e.Text) && MediaInfo.Srt(System.IO.Path.ChangeExtension(path, ".srt")) is { Length: > 0 } t) e.Text = t;
        return e;
    }

    private void Save()
    {
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_file)!);
        var tmp = _file + ".tmp";
        File.WriteAllBytes(tmp, JsonSerializer.SerializeToUtf8Bytes(_index));
        File.Move(tmp, _file, true);
    }
}

/// <summary>Length and frame count of recordings, read once when a file is indexed.</summary>
file static class MediaInfo
{
    /// <summary>An MP4's length from the Windows property system; frames from its frame rate (System.Video.FrameRate, in frames per 1000 s).</summary>
    public static (double, int) Video(string path)
    {
        try
        {
            return Task.Run(async () =>
            {
                var f = await Windows.Storage.StorageFile.GetFileFromPathAsync(path);
                var p = await f.Properties.GetVideoPropertiesAsync();
                var x = await p.RetrievePropertiesAsync(new[] { "System.Video.FrameRate" });
                var rate = x.TryGetValue("System.Video.FrameRate", out var v) && v is uint r ? r / 1000.0 : 0;
                return (p.Duration.TotalSeconds, (int)Math.Round(p.Duration.TotalSeconds * rate));
            }).GetAwaiter().GetResult();
        }
        catch (Exception) { return (0, 0); }   // not a readable video (yet): sorts as zero length
    }

    /// <summary>A GIF's frames and total delay, walking its blocks: image descriptors (0x2C) count frames, graphic control
    /// extensions (0x21 0xF9) carry each frame's delay in 1/100 s.</summary>
    public static (double, int) Gif(string path)
    {
        var b = File.ReadAllBytes(path);
        if (b.Length < 13 || b[0] != 'G' || b[1] != 'I' || b[2] != 'F') return (0, 0);
        int i = 13, frames = 0, delay = 0;
        if ((b[10] & 0x80) != 0) i += 3 << ((b[10] & 7) + 1);   // global colour table
        while (i < b.Length)
            switch (b[i++])
            {
                case 0x2C when i + 9 < b.Length:
                    frames++;
                    var flags = b[i + 8];
                    i += 9;
                    if ((flags & 0x80) != 0) i += 3 << ((flags & 7) + 1);   // local colour table
                    i = SkipBlocks(b, i + 1);   // after the LZW code size
                    break;
                case 0x21 when i + 1 < b.Length:
                    if (b[i] == 0xF9 && i + 4 < b.Length) delay += b[i + 3] | b[i + 4] << 8;
                    i = SkipBlocks(b, i + 1);
                    break;
                default: return (delay / 100.0, frames);   // trailer (0x3B) or a truncated file
            }
        return (delay / 100.0, frames);
    }

    private static int SkipBlocks(byte[] b, int i)
    {
        while (i < b.Length && b[i] != 0) i += b[i] + 1;
        return i + 1;
    }

    /// <summary>The spoken text of a subtitle file: its lines without the cue numbers and times.</summary>
    public static string Srt(string path) => !File.Exists(path) ? "" : string.Join(" ", File.ReadLines(path)
        .Select(l => l.Trim()).Where(l => l.Length > 0 && !l.Contains("-->") && !l.All(char.IsDigit)));
}
