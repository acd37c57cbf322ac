using Clip.Ai;

namespace Clip.Library;

/// <summary>Where captures, their pictures and the app's local data live. Both folders are settable so the self-test can use its own.</summary>
public static class AppPaths
{
    /// <summary>The library index, video/GIF thumbnails and other per-machine data.</summary>
    public static string LocalData { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Prap");

    private static string? _captures;
    /// <summary>The library folder: set explicitly, else the folder chosen in settings, else Pictures\Prap. Setting null goes back to that.</summary>
    public static string CapturesDir
    {
        get => _captures ?? (AiSettings.Load().CapturesFolder is { } f && !string.IsNullOrWhiteSpace(f) ? f
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "Prap"));
        set => _captures = string.IsNullOrWhiteSpace(value) ? null : value;
    }

    /// <summary>"png" or "jpg": the format of the flattened picture saved beside each .clip.</summary>
    public static string PictureFormat { get; set; } = "png";

    /// <summary>A new, unused file in the captures folder named by the capture time (a .clip's picture must be free too).</summary>
    public static string NewCapturePath(DateTime at, string ext = ".clip")
    {
        var dir = CapturesDir;
        Directory.CreateDirectory(dir);
        var stem = Path.Combine(dir, $"Capture {at:yyyy-MM-dd HH.mm.ss}");
        var path = stem + ext;
        for (int n = 2; File.Exists(path) || PictureOf(path) is { } p && File.Exists(p); n++) path = $"{stem} ({n}){ext}";
        return path;
    }

    /// <summary>The first-frame thumbnail of a video or GIF library item.</summary>
    public static string ThumbPath(string id) => Path.Combine(LocalData, "thumbs", id + ".png");

    /// <summary>The flattened picture written beside a .clip (null for anything that is not a .clip).</summary>
    public static string? PictureOf(string clipPath) =>
        clipPath.EndsWith(".clip", StringComparison.OrdinalIgnoreCase) ? Path.ChangeExtension(clipPath, "." + PictureFormat) : null;
}
