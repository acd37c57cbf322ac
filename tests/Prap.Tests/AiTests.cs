using Clip.Ai;
using Xunit;

namespace Prap.Tests;

public class AiTests
{
    [Fact]
    public void Transcript_SrtIsNumberedFromOneWithSrtTimes_BlankSegmentsAreLeftOut()
    {
        List<TranscriptSegment> segs = [new(TimeSpan.FromMilliseconds(1500), TimeSpan.FromSeconds(4), " Hello there "),
            new(new TimeSpan(0, 1, 2, 3, 45), new TimeSpan(1, 2, 0, 5), "Second\nline"), new(TimeSpan.FromSeconds(9), TimeSpan.FromSeconds(10), "  "),
            new(TimeSpan.FromSeconds(11), TimeSpan.FromSeconds(12.25), "Last")];
        Assert.Equal("1\n00:00:01,500 --> 00:00:04,000\nHello there\n\n2\n01:02:03,045 --> 26:00:05,000\nSecond line\n\n3\n00:00:11,000 --> 00:00:12,250\nLast\n\n",
            Transcriber.ToSrt(segs).Replace("\r\n", "\n"));
        Assert.Equal("Hello there\nSecond\nline\nLast", Transcriber.ToText(segs));
        Assert.Equal("", Transcriber.ToSrt([]));
    }

    [Fact]
    public void Settings_LoadGivesWhatWasSaved_AndAMissingOrBrokenFileGivesDefaults()
    {
        var dir = Directory.CreateTempSubdirectory("prap-ai").FullName;
        var keep = AiSettings.Path;
        try
        {
            AiSettings.Path = Path.Combine(dir, "Prap", "settings.json");
            AssertDefaults(AiSettings.Load());

            var s = AiSettings.Load();
            s.PictureFormat = "jpg"; s.PrivateMode = "Off"; s.HoldSeconds = 1; s.CustomApiKey = "k"; s.UpdateRemindedAt = new DateTime(2025, 1, 2, 3, 4, 5);
            s.Hotkeys["Image"] = "Ctrl+1"; s.Capture.Tab = "Video"; s.Presets.Add(new CapturePreset { Name = "Small", Width = 640 });
            s.Save();
            var r = AiSettings.Load();
            Assert.Equal(("jpg", "Off", 1, "k", new DateTime(2025, 1, 2, 3, 4, 5)), (r.PictureFormat, r.PrivateMode, r.HoldSeconds, r.CustomApiKey, r.UpdateRemindedAt));
            Assert.Equal(("Ctrl+1", "Video"), (r.Hotkeys["Image"], r.Capture.Tab));
            Assert.Equal((s.Presets[0].Id, "Small", 640, 600), (r.Presets.Single().Id, r.Presets[0].Name, r.Presets[0].Width, r.Presets[0].Height));
            r.PictureFormat = "bmp";
            Assert.Equal("jpg", AiSettings.Load().PictureFormat);   // each Load is a fresh copy

            File.WriteAllText(AiSettings.Path, "{ \"PictureFormat\": ");
            AssertDefaults(AiSettings.Load());
        }
        finally { AiSettings.Path = keep; Directory.Delete(dir, true); }
    }

    static void AssertDefaults(AiSettings d)
    {
        Assert.Equal(("png", 5, 3, 3, 5, "custom", ClaudeService.KnownModels[0], "Hide"),
            (d.PictureFormat, d.TimedDelay, d.HoldSeconds, d.ScreenMemorySeconds, d.TimeLapseSeconds, d.Provider, d.Model, d.PrivateMode));
        Assert.Empty(d.Presets);
        Assert.Empty(d.Hotkeys);
        var c = d.Capture;
        Assert.Equal(("Image", "Region", "Region", "None", "Editor", "None", 1280, 720, 5),
            (c.Tab, c.ImageSelection, c.VideoSelection, c.Effect, c.OpenIn, c.Share, c.Width, c.Height, c.DelaySeconds));
    }
}
