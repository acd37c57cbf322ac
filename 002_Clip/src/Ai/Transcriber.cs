using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Whisper.net;
using Windows.Media.MediaProperties;
using Windows.Media.Transcoding;
using Windows.Storage;

namespace Clip.Ai;

public sealed record TranscriptSegment(TimeSpan Start, TimeSpan End, string Text);

/// <summary>Speech to text on this PC with Whisper: the audio never leaves the machine. No WPF here (the tests compile it).</summary>
public static class Transcriber
{
    public static bool Available => LocalModels.Usable is not null;

    /// <summary>Progress reports how far into the recording Whisper has got.</summary>
    public static async Task<List<TranscriptSegment>> TranscribeAsync(string path, IProgress<TimeSpan>? progress = null)
    {
        var model = LocalModels.Usable ?? throw new InvalidOperationException("Download a speech model in Settings first.");
        var lang = AiSettings.Load().SpeechLanguage;
        var wav = Path.Combine(Path.GetTempPath(), "prap-" + Guid.NewGuid().ToString("N") + ".wav");
        try
        {
            await ToWavAsync(path, wav);
            return await Task.Run(async () =>
            {
                using var factory = WhisperFactory.FromPath(LocalModels.FileOf(model));
                var b = factory.CreateBuilder();
                await using var proc = (string.IsNullOrWhiteSpace(lang) ? b.WithLanguageDetection() : b.WithLanguage(lang)).Build();
                await using var audio = File.OpenRead(wav);
                var segs = new List<TranscriptSegment>();
                await foreach (var s in proc.ProcessAsync(audio))
                {
                    // Only where someone speaks: Whisper marks silence and noise as "[BLANK_AUDIO]", "(music)"...
                    if (!NoSpeech.IsMatch(s.Text)) segs.Add(new(s.Start, s.End, s.Text.Trim()));
                    progress?.Report(s.End);
                }
                return segs;
            });
        }
        finally { try { File.Delete(wav); } catch (IOException) { } }
    }
    static readonly Regex NoSpeech = new(@"^\s*(\[[^\]]*\]|\([^)]*\)|\*[^*]*\*|\s)*\s*$");

    /// <summary>The recording's audio as 16 kHz mono 16-bit PCM, what Whisper reads.</summary>
    static async Task ToWavAsync(string src, string dst)
    {
        var input = await StorageFile.GetFileFromPathAsync(Path.GetFullPath(src));
        File.WriteAllBytes(dst, []);
        var output = await StorageFile.GetFileFromPathAsync(dst);
        var profile = MediaEncodingProfile.CreateWav(AudioEncodingQuality.Low);
        profile.Audio = AudioEncodingProperties.CreatePcm(16000, 1, 16);
        profile.Video = null;
        var prep = await new MediaTranscoder().PrepareFileTranscodeAsync(input, output, profile);
        if (!prep.CanTranscode) throw new InvalidOperationException("Can't read the sound of this file (" + prep.FailureReason + ").");
        await prep.TranscodeAsync();
    }

    /// <summary>SubRip: numbered from 1, "hh:mm:ss,fff --> hh:mm:ss,fff", one line of text, a blank line after each.
    /// Empty segments are left out (an empty cue would end the block early and break readers).</summary>
    public static string ToSrt(IReadOnlyList<TranscriptSegment> segs)
    {
        var sb = new StringBuilder();
        var n = 0;
        foreach (var s in segs.Where(s => !string.IsNullOrWhiteSpace(s.Text)))
            sb.Append($"{++n}\r\n{Srt(s.Start)} --> {Srt(s.End)}\r\n{s.Text.Trim().ReplaceLineEndings(" ")}\r\n\r\n");
        return sb.ToString();
    }
    static string Srt(TimeSpan t) => $"{(int)t.TotalHours:00}:{t.Minutes:00}:{t.Seconds:00},{t.Milliseconds:000}";

    /// <summary>The spoken words, a line per segment (what the library searches).</summary>
    public static string ToText(IReadOnlyList<TranscriptSegment> segs) => string.Join("\n", segs.Select(s => s.Text.Trim()).Where(t => t.Length > 0));

    /// <summary>Every word with its time in seconds, spread over its segment by length, as "name.words.json" beside the video: [{"w","s","e"}].</summary>
    public static void SaveWords(string path, IReadOnlyList<TranscriptSegment> segs)
    {
        var words = new List<object>();
        foreach (var seg in segs)
        {
            var parts = seg.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            double total = parts.Sum(p => p.Length + 1), at = 0, start = seg.Start.TotalSeconds, span = (seg.End - seg.Start).TotalSeconds;
            foreach (var p in parts)
            {
                var from = start + span * at / total;
                at += p.Length + 1;
                words.Add(new { w = p, s = Math.Round(from, 2), e = Math.Round(start + span * at / total, 2) });
            }
        }
        File.WriteAllText(Path.ChangeExtension(path, ".words.json"), JsonSerializer.Serialize(words));
    }
}

/// <summary>The ggml Whisper models offered, their download into %LOCALAPPDATA%\Prap\models, and which one transcribing uses.</summary>
public static class LocalModels
{
    public sealed record WhisperModel(string Id, string Name, int SizeMb);
    public sealed record Progress(long Done, long Total);

    /// <summary>Smallest first.</summary>
    public static readonly WhisperModel[] All = [new("tiny", "Whisper Tiny", 78), new("base", "Whisper Base", 148), new("small", "Whisper Small", 488),
        new("medium", "Whisper Medium", 1533), new("large-v3-turbo", "Whisper Large v3 Turbo", 1624)];
    static readonly string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Prap", "models");
    static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };

    /// <summary>Unknown ids give Base.</summary>
    public static WhisperModel Model(string? id) => All.FirstOrDefault(m => m.Id == id) ?? All[1];
    public static WhisperModel Selected => Model(AiSettings.Load().SpeechModel);
    internal static string FileOf(WhisperModel m) => Path.Combine(Dir, $"ggml-{m.Id}.bin");
    public static bool Installed(WhisperModel m) => File.Exists(FileOf(m));
    /// <summary>The selected model when it's here, else the largest one that is.</summary>
    public static WhisperModel? Usable => Installed(Selected) ? Selected : All.LastOrDefault(Installed);
    public static Task? Installing { get; private set; }
    public static string? InstallingModel { get; private set; }
    /// <summary>Raised on a worker thread, about every MB.</summary>
    public static event Action<Progress>? InstallProgress;

    /// <summary>Starts the download, or returns the running one for the same model; one at a time.</summary>
    public static Task StartWhisperInstall(string id)
    {
        var m = Model(id);
        if (Installing is { IsCompleted: false } running)
            return InstallingModel == m.Id ? running : Task.FromException(new InvalidOperationException(Model(InstallingModel).Name + " is still downloading."));
        InstallingModel = m.Id;
        return Installing = Task.Run(() => DownloadAsync(m));
    }

    static async Task DownloadAsync(WhisperModel m)
    {
        Directory.CreateDirectory(Dir);
        var part = FileOf(m) + ".part";
        using (var res = await Http.GetAsync($"https://huggingface.co/ggerganov/whisper.cpp/resolve/main/ggml-{m.Id}.bin", HttpCompletionOption.ResponseHeadersRead))
        {
            res.EnsureSuccessStatusCode();
            var total = res.Content.Headers.ContentLength ?? m.SizeMb * 1_000_000L;
            await using var src = await res.Content.ReadAsStreamAsync();
            await using var dst = File.Create(part);
            var buf = new byte[1 << 16];
            long done = 0, shown = 0;
            for (int n; (n = await src.ReadAsync(buf)) > 0;)
            {
                await dst.WriteAsync(buf.AsMemory(0, n));
                done += n;
                if (done - shown >= 1 << 20) { shown = done; InstallProgress?.Invoke(new(done, total)); }
            }
            if (res.Content.Headers.ContentLength is long want && done != want) throw new IOException($"The download stopped at {done / 1_000_000} of {want / 1_000_000} MB.");
            InstallProgress?.Invoke(new(done, total));
        }
        // Only a complete file counts as installed.
        File.Move(part, FileOf(m), true);
    }
}
