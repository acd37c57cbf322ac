using System.Text.Json;
using Clip.Ai;
using Clip.Recording;
using Clip.Ui;
using Windows.Media.Editing;
using Windows.Media.Effects;
using Windows.Media.MediaProperties;
using Windows.Media.Transcoding;
using Windows.Storage;

namespace Clip.Video;

/// New videos cut from an original: zoomed in on the recorded clicks, or without the long pauses.
/// Both are a MediaComposition of trimmed pieces of the original file.
public static class AutoZoom
{
    private const double Zoom = 2, Ramp = 0.5, Hold = 1.5, Step = 1 / 15.0;

    private static string ClicksFile(string video) => Path.ChangeExtension(video, ".clicks.json");

    public static void SaveClicks(string videoPath, List<RecordedClick> clicks) => File.WriteAllText(ClicksFile(videoPath), JsonSerializer.Serialize(clicks));

    public static List<RecordedClick> LoadClicks(string videoPath) =>
        File.Exists(ClicksFile(videoPath)) ? JsonSerializer.Deserialize<List<RecordedClick>>(File.ReadAllText(ClicksFile(videoPath))) ?? [] : [];

    /// Zooms in smoothly before each click, holds, and eases back out; clicks close together pan
    /// from one to the next while zoomed. Ramps are cut into 1/15 s pieces, each with its own crop.
    public static void Render(string inPath, string outPath, List<RecordedClick> clicks, IProgress<double> progress) =>
        RenderAsync(inPath, outPath, clicks, progress).GetAwaiter().GetResult();

    private static async Task RenderAsync(string inPath, string outPath, List<RecordedClick> clicks, IProgress<double> progress)
    {
        var file = await StorageFile.GetFileFromPathAsync(inPath);
        var props = await file.Properties.GetVideoPropertiesAsync();
        double vw = props.Width, vh = props.Height;
        var source = await MediaClip.CreateFromFileAsync(file);
        var dur = source.OriginalDuration.TotalSeconds;
        var keys = Keys(clicks, dur);
        var comp = new MediaComposition();
        for (int i = 0; i + 1 < keys.Count; i++)
        {
            var (a, b) = (keys[i], keys[i + 1]);
            // Zoomed out, the centre doesn't matter: take the other end's, so zooming doesn't also pan.
            var (x0, y0) = a.Z <= 1 ? (b.X, b.Y) : (a.X, a.Y);
            var (x1, y1) = b.Z <= 1 ? (a.X, a.Y) : (b.X, b.Y);
            bool still = a.Z == b.Z && (a.Z <= 1 || (x0 == x1 && y0 == y1));
            int n = still ? 1 : Math.Max(1, (int)Math.Ceiling((b.T - a.T) / Step));
            for (int k = 0; k < n; k++)
            {
                double t0 = a.T + (b.T - a.T) * k / n, t1 = a.T + (b.T - a.T) * (k + 1) / n, f = (k + 0.5) / n;
                f = f * f * (3 - 2 * f);
                double z = a.Z + (b.Z - a.Z) * f, cx = x0 + (x1 - x0) * f, cy = y0 + (y1 - y0) * f;
                var piece = Piece(source, t0, t1, dur);
                if (z > 1.001)
                {
                    double w = vw / z, h = vh / z;
                    piece.VideoEffectDefinitions.Add(new VideoTransformEffectDefinition
                    {
                        CropRectangle = new Windows.Foundation.Rect(Math.Clamp(cx - w / 2, 0, vw - w), Math.Clamp(cy - h / 2, 0, vh - h), w, h),
                        OutputSize = new Windows.Foundation.Size(vw, vh),
                    });
                }
                comp.Clips.Add(piece);
            }
        }
        await SaveAsync(comp, inPath, outPath, progress);
    }

    /// Key states (time, zoom, centre) the zoom eases between.
    private static List<(double T, double Z, double X, double Y)> Keys(List<RecordedClick> clicks, double dur)
    {
        var keys = new List<(double T, double Z, double X, double Y)> { (0, 1, 0, 0) };
        RecordedClick? prev = null;
        foreach (var c in clicks.OrderBy(c => c.T))
        {
            if (prev != null && c.T - prev.T < 0.4) continue;                   // a double click zooms once
            if (prev != null && c.T - prev.T < Hold + 2 * Ramp + 0.1) { keys.Add((c.T - 0.4, Zoom, prev.X, prev.Y)); keys.Add((c.T - 0.05, Zoom, c.X, c.Y)); }
            else
            {
                if (prev != null) { keys.Add((prev.T + Hold, Zoom, prev.X, prev.Y)); keys.Add((prev.T + Hold + Ramp, 1, prev.X, prev.Y)); }
                keys.Add((c.T - Ramp, 1, c.X, c.Y)); keys.Add((c.T, Zoom, c.X, c.Y));
            }
            prev = c;
        }
        if (prev != null) { keys.Add((prev.T + Hold, Zoom, prev.X, prev.Y)); keys.Add((prev.T + Hold + Ramp, 1, prev.X, prev.Y)); }
        keys.Add((dur, 1, 0, 0));
        var clean = new List<(double T, double Z, double X, double Y)>();
        foreach (var k in keys)
        {
            var t = Math.Clamp(k.T, 0, dur);
            if (clean.Count == 0 || t > clean[^1].T + 0.02) clean.Add(k with { T = t });
        }
        return clean;
    }

    /// Keeps the spoken parts: pauses longer than minPauseSeconds go, paddingSeconds stay on each side of speech.
    public static async Task<string> CutSilencesAsync(string videoPath, List<TranscriptSegment> segs, double minPauseSeconds, double paddingSeconds)
    {
        var speech = new List<(double A, double B)>();
        foreach (var s in segs.Where(s => !string.IsNullOrWhiteSpace(s.Text)).OrderBy(s => s.Start))
        {
            double a = s.Start.TotalSeconds, b = s.End.TotalSeconds;
            if (speech.Count > 0 && a - speech[^1].B <= minPauseSeconds) speech[^1] = (speech[^1].A, Math.Max(speech[^1].B, b));
            else speech.Add((a, b));
        }
        if (speech.Count == 0) throw new InvalidOperationException("No speech found in this recording.");
        return await CutAsync(videoPath, speech.Select(r => (r.A - paddingSeconds, r.B + paddingSeconds)).ToList(), " (no pauses)");
    }

    /// A new video beside `path` made of the given ranges (seconds; clamped, overlaps merged), in order.
    internal static async Task<string> CutAsync(string path, List<(double A, double B)> ranges, string suffix)
    {
        var source = await MediaClip.CreateFromFileAsync(await StorageFile.GetFileFromPathAsync(path));
        var dur = source.OriginalDuration.TotalSeconds;
        var merged = new List<(double A, double B)>();
        foreach (var (a, b) in ranges.Select(r => (A: Math.Max(0, r.A), B: Math.Min(dur, r.B))).Where(r => r.B - r.A > 0.05).OrderBy(r => r.A))
            if (merged.Count > 0 && a <= merged[^1].B) merged[^1] = (merged[^1].A, Math.Max(merged[^1].B, b));
            else merged.Add((a, b));
        if (merged.Count == 0) throw new InvalidOperationException(L.T("That would delete the whole video."));
        var comp = new MediaComposition();
        foreach (var (a, b) in merged) comp.Clips.Add(Piece(source, a, b, dur));
        var outPath = Path.Combine(Path.GetDirectoryName(path)!, Path.GetFileNameWithoutExtension(path) + suffix + ".mp4");
        await SaveAsync(comp, path, outPath, null);
        return outPath;
    }

    private static MediaClip Piece(MediaClip source, double from, double to, double dur)
    {
        var c = source.Clone();
        c.TrimTimeFromStart = TimeSpan.FromSeconds(from);
        c.TrimTimeFromEnd = TimeSpan.FromSeconds(Math.Max(0, dur - to));
        return c;
    }

    /// Renders a composition with the encoding of the file it was cut from (plus AAC when background sound is added).
    internal static async Task SaveAsync(MediaComposition comp, string like, string outPath, IProgress<double>? progress)
    {
        var profile = await MediaEncodingProfile.CreateFromFileAsync(await StorageFile.GetFileFromPathAsync(like));
        if (profile.Audio == null && comp.BackgroundAudioTracks.Count > 0) profile.Audio = AudioEncodingProperties.CreateAac(48000, 2, 192000);
        File.WriteAllBytes(outPath, []);
        var op = comp.RenderToFileAsync(await StorageFile.GetFileFromPathAsync(outPath), MediaTrimmingPreference.Precise, profile);
        if (progress != null) op.Progress = (_, p) => progress.Report(p / 100);
        var result = await op;
        if (result != TranscodeFailureReason.None) { File.Delete(outPath); throw new IOException("Rendering failed: " + result); }
    }
}
