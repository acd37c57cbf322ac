/*
 * Holds the style settings for markup tools, each property starting from a fixed default, and can
 * hand out a separate copy of itself.
 */
using Clip.Model;

namespace Clip.Editor;

/// <summary>The user-set style applied to each new markup tool.</summary>
public sealed class ToolStyle
{
    public string Color { get; set; } = "#E5484D";
    public double Stroke { get; set; } = 4.0;
    public double FontSize { get; set; } = 22.0;
    public double Opacity { get; set; } = 1.0;
    public bool Shadow { get; set; }
    public bool Bold { get; set; } = true;
    public string Glyph { get; set; } = "✔";
    public RedactStyle Redact { get; set; }
    public bool Filled { get; set; }
    public string StepFormat { get; set; } = "1";
    public string ArrowStyle { get; set; } = "end";
    public string ShapeName { get; set; } = "rounded";
    public string Seam { get; set; } = "torn";

    /// <summary>
    /// MemberwiseClone returns a new ToolStyle holding the same property values, so assigning a
    /// property on the copy leaves this instance unchanged.
    /// </summary>
    public ToolStyle Copy() => (ToolStyle)MemberwiseClone();
}
