using System.Windows;
using System.Windows.Media.Imaging;

namespace Clip.Model;

/// <summary>One capture: the untouched original picture, what is known about it, and the editable page drawn over it.</summary>
public sealed class ClipDocument
{
    public BitmapSource Original { get; set; } = null!;
    public ClipMeta Meta { get; set; } = new();
    public ClipPage Page { get; init; } = new();
    /// <summary>Where it was last loaded from or saved to ("" while unsaved).</summary>
    public string FilePath { get; set; } = "";
    public string DisplayTitle =>
        !string.IsNullOrWhiteSpace(Meta.Ai.Title) ? Meta.Ai.Title! :
        !string.IsNullOrWhiteSpace(Meta.WindowTitle) ? Meta.WindowTitle :
        !string.IsNullOrWhiteSpace(Meta.App) ? Meta.App :
        Meta.CapturedAt.ToString("yyyy-MM-dd HH:mm:ss");
}

/// <summary>meta.json of a .clip; 001_ClipShell reads these names (System.Text.Json defaults), so keep them.</summary>
public sealed class ClipMeta
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string App { get; set; } = "";
    public string WindowTitle { get; set; } = "";
    public string? Url { get; set; }
    public DateTime CapturedAt { get; set; } = DateTime.Now;   // imports, combines and video frames don't set it
    public List<string> Tags { get; set; } = new();
    public string? OcrText { get; set; }
    public List<OcrWord> OcrWords { get; set; } = new();
    public AiMeta Ai { get; set; } = new();
    public string? ClickLabel { get; set; }
    public string? ClickRole { get; set; }
}

public sealed class AiMeta
{
    public string? Title { get; set; }
    public string? Caption { get; set; }
    public List<string> Entities { get; set; } = new();
    public DateTime? GeneratedAt { get; set; }
}

/// <summary>page.json: everything drawn over the original, kept editable.</summary>
public sealed class ClipPage
{
    public List<Annotation> Objects { get; init; } = new();
    public PageEffects Effects { get; init; } = new();
    public Int32Rect? Crop { get; set; }
}

public sealed class PageEffects
{
    public bool Border { get; set; }
    public bool Shadow { get; set; }
    public bool Rounded { get; set; }
    public bool TornEdge { get; set; }
    public bool Grayscale { get; set; }
    public string? Watermark { get; set; }
    public string? Caption { get; set; }
}

public enum ShapeKind { Arrow, Rect, Text, Stamp, Redact, Simplify, Image, Cursor }

public enum RedactStyle { Pixelate, Blackout, Blur }

/// <summary>One object on the page; coordinates in pixels of the ORIGINAL image (not the cropped one).</summary>
public sealed class Annotation
{
    public ShapeKind Kind { get; set; }
    public double X1 { get; set; }
    public double Y1 { get; set; }
    public double X2 { get; set; }
    public double Y2 { get; set; }
    public string Color { get; set; } = "#E5484D";
    public double Stroke { get; set; } = 4;
    public double FontSize { get; set; } = 22;
    public double Opacity { get; set; } = 1;
    public bool Bold { get; set; }
    public bool Shadow { get; set; }
    /// <summary>Text kind.</summary>
    public string? Text { get; set; }
    /// <summary>Stamp kind.</summary>
    public string? Glyph { get; set; }
    public RedactStyle Redact { get; set; }
    /// <summary>Image/Cursor: base64 PNG.</summary>
    public string? Data { get; set; }
    /// <summary>Why it was added: "cursor", "email", "phone", "card", "key", "ai", "capture info"...</summary>
    public string? Reason { get; set; }
    public Annotation Clone() => (Annotation)MemberwiseClone();
}

/// <summary>One recognised word with its box in pixels of the original image.</summary>
public sealed record OcrWord(string Text, double X, double Y, double W, double H);
