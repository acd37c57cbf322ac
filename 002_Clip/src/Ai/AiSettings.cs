using System.Text.Json;

namespace Clip.Ai;

/// <summary>Everything the user sets, kept as settings.json. No WPF here: the tests compile this file.</summary>
public sealed class AiSettings
{
    /// <summary>The file Load/Save use; the self-test points it at its own folder.</summary>
    public static string Path { get; set; } = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Prap", "settings.json");
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>A fresh copy each call (callers change it and Save); a missing or unreadable file gives the defaults.</summary>
    public static AiSettings Load()
    {
        try
        {
            if (JsonSerializer.Deserialize<AiSettings>(File.ReadAllText(Path), Json) is { } s)
            {
                s.Hotkeys ??= []; s.Presets ??= []; s.Capture ??= new();
                return s;
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or NotSupportedException) { }
        return new();
    }

    public void Save()
    {
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(Path))!);
        // Written beside and moved over, so a crash mid-write never leaves a broken file.
        var tmp = Path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json));
        File.Move(tmp, Path, true);
    }

    // Capture
    public int TimedDelay { get; set; } = 5;
    public string PictureFormat { get; set; } = "png";
    /// <summary>Keyed by CaptureMode.ToString(); only hotkeys changed from the defaults.</summary>
    public Dictionary<string, string> Hotkeys { get; set; } = [];
    public List<CapturePreset> Presets { get; set; } = [];
    public CaptureSetup Capture { get; set; } = new();
    public bool IncludeCursor { get; set; }
    public bool HoldToCapture { get; set; }
    public bool HoldThreeSeconds { get; set; }
    public bool HoldOneSecond { get; set; }
    public int HoldSeconds { get; set; } = 3;
    public string HoldExcludedApps { get; set; } = "";
    public bool HoldPreview { get; set; }
    public int ScreenMemorySeconds { get; set; } = 3;
    public int TimeLapseSeconds { get; set; } = 5;
    public bool GrabTextOpensWindow { get; set; }
    public string? CapturesFolder { get; set; }

    // AI
    /// <summary>"cloud" = Claude, anything else = an OpenAI-compatible endpoint.</summary>
    public string Provider { get; set; } = "custom";
    public bool AutoDescribe { get; set; }
    public bool AutoTranscribe { get; set; }
    public bool SemanticSearch { get; set; }
    public string? CustomName { get; set; }
    public string? CustomBaseUrl { get; set; }
    public string? CustomApiKey { get; set; }
    public string? CustomModel { get; set; }
    public bool CustomVision { get; set; }
    public string? ApiKey { get; set; }
    public string Model { get; set; } = ClaudeService.KnownModels[0];
    /// <summary>Claude requests go here instead of the public endpoint (the team server's proxy).</summary>
    public string? BaseUrl { get; set; }
    public string SpeechModel { get; set; } = "base";
    /// <summary>Empty = let Whisper detect it.</summary>
    public string SpeechLanguage { get; set; } = "";

    // Privacy: "Off", or what to do with private details found in a capture.
    public string PrivateMode { get; set; } = "Hide";
    public bool CheckBeforeSharing { get; set; } = true;

    // Sharing and integrations (tokens stored through Secrets.Protect)
    public string? ServerUrl { get; set; }
    public string? ServerToken { get; set; }
    public string? SlackWebhook { get; set; }
    public string? JiraUrl { get; set; }
    public string? JiraEmail { get; set; }
    public string? JiraProject { get; set; }
    public string? JiraToken { get; set; }
    public string? LinearKey { get; set; }
    public string? LinearTeam { get; set; }
    public string? GitHubToken { get; set; }
    public string? GitHubRepo { get; set; }
    public string? SlackBotToken { get; set; }
    public string? SlackChannel { get; set; }

    // Look and app
    public string AnnotationTheme { get; set; } = "Solvivan";
    /// <summary>Empty = the Windows language.</summary>
    public string Language { get; set; } = "";
    public string? BrandColors { get; set; }
    public string? BrandFont { get; set; }
    public bool StartWithWindows { get; set; }
    public bool AutoUpdate { get; set; } = true;
    public DateTime? UpdateRemindedAt { get; set; }
    public string? UpdateRemindedVersion { get; set; }

    // Account
    public string? CloudUrl { get; set; }
    public DateTime? FirstRunAt { get; set; }
    public string? AccountToken { get; set; }
    public string? AccountEmail { get; set; }
    public string? AccountFirstName { get; set; }
    public string? AccountLastName { get; set; }
    public string? AccountProvider { get; set; }
    public DateTime? AccountVerifiedAt { get; set; }
    public bool AccountNeedsConfirm { get; set; }
}

/// <summary>The capture bar's saved choices (CaptureMode.Capture runs them).</summary>
public sealed class CaptureSetup
{
    public string Tab { get; set; } = "Image";
    public string ImageSelection { get; set; } = "Region";
    public string VideoSelection { get; set; } = "Region";
    public bool Gif { get; set; }
    public int Width { get; set; } = 1280;
    public int Height { get; set; } = 720;
    public bool Delay { get; set; }
    public int DelaySeconds { get; set; } = 5;
    public bool Cursor { get; set; }
    public bool CaptureInfo { get; set; }
    public string Effect { get; set; } = "None";
    public string OpenIn { get; set; } = "Editor";
    public string? Share { get; set; } = "None";
    public bool CopyToClipboard { get; set; }
}

/// <summary>A named capture with its extras and destination, optionally on its own hotkey.</summary>
public sealed class CapturePreset
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string Hotkey { get; set; } = "";
    /// <summary>A CaptureMode name.</summary>
    public string Mode { get; set; } = "Image";
    public string Area { get; set; } = "Region";
    public int Width { get; set; } = 800;
    public int Height { get; set; } = 600;
    public int Delay { get; set; }
    public bool Cursor { get; set; }
    public bool CaptureInfo { get; set; }
    public bool Border { get; set; }
    public bool Shadow { get; set; }
    public bool Rounded { get; set; }
    public bool TornEdge { get; set; }
    public string Output { get; set; } = "Editor";
    public string? Folder { get; set; }
    public string Format { get; set; } = "png";
}

/// <summary>Claude's model names, newest first; here (not in ClaudeService.cs) so this file needs no WPF.</summary>
public sealed partial class ClaudeService
{
    public static string[] KnownModels { get; } = ["claude-sonnet-4-5", "claude-opus-4-5", "claude-haiku-4-5"];
}
