using System.Net;
using System.Text;
using Clip.Ai;
using Clip.Model;
using Clip.Render;

namespace Clip.Guides;

public sealed class Guide
{
    public string Title { get; init; } = "";
    public string? Intro { get; init; }
    public List<GuideStep> Steps { get; init; } = new();
}

public sealed class GuideStep
{
    public string Instruction { get; init; } = "";
    public string? Note { get; init; }
}

/// Captured steps -> a how-to: title, intro, one instruction per capture, written to a folder as pictures + guide.html.
public static class GuideBuilder
{
    public static async Task<Guide> BuildAsync(IReadOnlyList<ClipDocument> docs, IAiService ai)
    {
        var plain = docs.Select(Instruction).ToList();
        var notes = docs.Select((d, i) => Note(d, i == 0 ? null : docs[i - 1])).ToList();
        var apps = docs.Select(d => d.Meta.App).Where(a => a.Length > 0).Distinct().Take(3).ToList();
        var title = apps.Count > 0 ? $"{string.Join(", ", apps)}: {docs.Count} steps" : $"{docs.Count} steps";
        var when = docs.Count > 0 ? docs.Min(d => d.Meta.CapturedAt) : DateTime.Now;
        var intro = $"{docs.Count} steps, captured {when:d MMMM yyyy}" + (apps.Count > 0 ? $" in {string.Join(", ", apps)}." : ".");
        if (ai.Configured && docs.Count > 0)
        {
            try
            {
                // The AI sees the same facts the plain rule uses, plus where each step happened and what the screen said.
                var facts = docs.Select((d, i) => $"{plain[i]} (in {d.DisplayTitle}{(d.Meta.App.Length > 0 ? ", " + d.Meta.App : "")})"
                    + (string.IsNullOrWhiteSpace(d.Meta.OcrText) ? "" : " Screen text: " + Cut(d.Meta.OcrText!, 400))).ToList();
                var (t, n, s) = await ai.GuideAsync(docs.Select(Renderer.Flatten).ToList(), facts);
                return new Guide
                {
                    Title = string.IsNullOrWhiteSpace(t) ? title : t.Trim(), Intro = string.IsNullOrWhiteSpace(n) ? intro : n.Trim(),
                    Steps = docs.Select((_, i) => new GuideStep { Instruction = i < s.Count && !string.IsNullOrWhiteSpace(s[i]) ? s[i].Trim() : plain[i], Note = notes[i] }).ToList(),
                };
            }
            catch (Exception) { }   // offline or a bad answer: the plain guide below still serves
        }
        return new Guide { Title = title, Intro = intro, Steps = plain.Select((p, i) => new GuideStep { Instruction = p, Note = notes[i] }).ToList() };
    }

    /// Cover emails, phone, card and key-like numbers with the editor's Smart Redact rule (shared, not copied).
    public static void RedactForSharing(IReadOnlyList<ClipDocument> docs)
    {
        foreach (var d in docs)
            foreach (var a in Clip.Editor.SmartRedact.Find(d.Meta.OcrWords))
                if (!d.Page.Objects.Any(o => o.Kind == ShapeKind.Redact && Covers(o, a))) d.Page.Objects.Add(a);
    }

    /// step-N.png (flattened) and guide.html into folder; returns the html's path.
    public static string Write(Guide guide, IReadOnlyList<ClipDocument> docs, string folder)
    {
        Directory.CreateDirectory(folder);
        static string H(string? s) => WebUtility.HtmlEncode(s ?? "");
        var html = new StringBuilder($"<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>{H(guide.Title)}</title><style>"
            + "body{font-family:Segoe UI,sans-serif;max-width:960px;margin:32px auto;padding:0 16px;color:#1f2328}"
            + "li{margin:0 0 32px}.i{font-size:18px;font-weight:600}.n{color:#59636e}img{max-width:100%;border:1px solid #d0d7de;border-radius:6px;margin-top:8px}"
            + $"</style></head><body>\n<h1>{H(guide.Title)}</h1>\n");
        if (!string.IsNullOrWhiteSpace(guide.Intro)) html.Append($"<p>{H(guide.Intro)}</p>\n");
        html.Append("<ol>\n");
        for (int i = 0; i < docs.Count; i++)
        {
            File.WriteAllBytes(Path.Combine(folder, $"step-{i + 1}.png"), ClipFile.EncodePng(Renderer.Flatten(docs[i])));
            var s = i < guide.Steps.Count ? guide.Steps[i] : new GuideStep();
            html.Append($"<li><div class=\"i\">{H(s.Instruction)}</div>");
            if (!string.IsNullOrWhiteSpace(s.Note)) html.Append($"<div class=\"n\">{H(s.Note)}</div>");
            html.Append($"<img src=\"step-{i + 1}.png\" alt=\"Step {i + 1}\"></li>\n");
        }
        html.Append("</ol>\n</body></html>\n");
        var path = Path.Combine(folder, "guide.html");
        File.WriteAllText(path, html.ToString());
        return path;
    }

    /// The plain rule: what was clicked (UI Automation's name and role), else the screen text at the click, else where it happened.
    internal static string Instruction(ClipDocument d)
    {
        var label = d.Meta.ClickLabel?.Trim();
        var role = (d.Meta.ClickRole ?? "").ToLowerInvariant();
        if (!string.IsNullOrEmpty(label))
            return role.Contains("menu") ? $"Choose ‘{label}’"
                : role.Contains("check") ? $"Tick ‘{label}’"
                : role.Contains("tab") ? $"Open the ‘{label}’ tab"
                : role.Contains("edit") || role.Contains("text") || role.Contains("document") ? $"Click in ‘{label}’ and type"
                : role.Contains("link") ? $"Follow the ‘{label}’ link"
                : role.Contains("list") || role.Contains("tree") || role.Contains("combo") ? $"Select ‘{label}’"
                : $"Click ‘{label}’";
        var at = WordsAtClick(d);
        return at.Length > 0 ? $"Click ‘{at}’" : $"Go to {d.DisplayTitle}";
    }

    /// The OCR line fragment nearest the marked click (the cursor or step marker the recorder drew).
    static string WordsAtClick(ClipDocument d)
    {
        var mark = d.Page.Objects.FirstOrDefault(o => o.Kind == ShapeKind.Cursor) ?? d.Page.Objects.FirstOrDefault(o => o.Reason is "click" or "cursor" or "step")
            ?? d.Page.Objects.FirstOrDefault(o => o.Kind == ShapeKind.Stamp);
        var words = d.Meta.OcrWords;
        if (mark == null || words.Count == 0) return "";
        // A cursor image's hotspot is its top-left; other marks are centred on the click.
        double x = mark.Kind == ShapeKind.Cursor ? Math.Min(mark.X1, mark.X2) : (mark.X1 + mark.X2) / 2, y = mark.Kind == ShapeKind.Cursor ? Math.Min(mark.Y1, mark.Y2) : (mark.Y1 + mark.Y2) / 2;
        static double Dist(OcrWord w, double x, double y) => Math.Max(0, Math.Max(w.X - x, x - w.X - w.W)) + Math.Max(0, Math.Max(w.Y - y, y - w.Y - w.H));
        var near = words.MinBy(w => Dist(w, x, y))!;
        if (Dist(near, x, y) > 60) return "";
        // Grow to the neighbours on the same line that sit within a space's width: "Save as", not "Save".
        var line = words.Where(w => Math.Abs(w.Y + w.H / 2 - (near.Y + near.H / 2)) < near.H / 2).OrderBy(w => w.X).ToList();
        int a = line.IndexOf(near), b = a;
        static double Gap(OcrWord l, OcrWord r) => r.X - (l.X + l.W);
        while (a > 0 && Gap(line[a - 1], line[a]) < near.H && b - a < 4) a--;
        while (b < line.Count - 1 && Gap(line[b], line[b + 1]) < near.H && b - a < 4) b++;
        return string.Join(" ", line.Skip(a).Take(b - a + 1).Select(w => w.Text)).Trim();
    }

    /// A caption the user gave the step, else where it happened when that changed from the step before.
    static string? Note(ClipDocument d, ClipDocument? prev) =>
        !string.IsNullOrWhiteSpace(d.Page.Effects.Caption) ? d.Page.Effects.Caption :
        !string.IsNullOrWhiteSpace(d.Meta.Ai.Caption) ? d.Meta.Ai.Caption :
        prev == null || prev.Meta.WindowTitle != d.Meta.WindowTitle ? (d.Meta.WindowTitle.Length > 0 ? "In " + d.Meta.WindowTitle : null) : null;

    static bool Covers(Annotation o, Annotation a) =>
        Math.Min(o.X1, o.X2) <= Math.Min(a.X1, a.X2) + 1 && Math.Max(o.X1, o.X2) >= Math.Max(a.X1, a.X2) - 1
        && Math.Min(o.Y1, o.Y2) <= Math.Min(a.Y1, a.Y2) + 1 && Math.Max(o.Y1, o.Y2) >= Math.Max(a.Y1, a.Y2) - 1;

    static string Cut(string s, int n) { s = string.Join(" ", s.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)); return s.Length <= n ? s : s[..n] + "…"; }
}
