using System.Text.RegularExpressions;
using Clip.Model;

namespace Clip.Editor;

/// <summary>The one rule for what must not leave a screenshot — emails, phone numbers, card numbers and key-like tokens —
/// shared by the editor's Smart Redact and the guide's copy for sharing.</summary>
public static class SmartRedact
{
    static readonly Regex Email = new(@"[\w.+%-]+@[\w-]+(\.[\w-]+)+", RegexOptions.Compiled);
    static readonly Regex Card = new(@"(?<!\d)\d(?:[ -]?\d){12,18}(?!\d)", RegexOptions.Compiled);
    static readonly Regex Phone = new(@"(?<![\w+])\+?(?:\(\d{1,4}\)|\d{1,4})(?:[ .-]?(?:\(\d{1,4}\)|\d{2,4})){2,5}(?!\w)", RegexOptions.Compiled);
    static readonly Regex Date = new(@"^\d{1,4}[./-]\d{1,2}[./-]\d{1,4}$", RegexOptions.Compiled);
    static readonly Regex Key = new(@"^(?:(?:sk|pk|rk)_(?:live|test)_\w{8,}|sk-[\w-]{16,}|gh[pousr]_\w{20,}|github_pat_\w{20,}|xox[abprs]-[\w-]{10,}|AKIA[0-9A-Z]{16}|AIza[\w-]{30,}|eyJ[\w-]{8,}\.[\w-]{8,}(?:\.[\w-]+)?)$", RegexOptions.Compiled);
    static readonly Regex Token = new(@"^[A-Za-z0-9_\-+/=]{24,}$", RegexOptions.Compiled);
    static readonly char[] Punct = ",;:()[]{}<>\"'`".ToCharArray();

    public static List<Annotation> Find(IReadOnlyList<OcrWord> words)
    {
        var found = new List<Annotation>();
        foreach (var line in Lines(words))
        {
            // The line as one string (numbers are often split into several OCR words), remembering where each word sits.
            var text = ""; var spans = new List<(int Start, int End, OcrWord Word)>();
            foreach (var w in line) { if (text.Length > 0) text += " "; spans.Add((text.Length, text.Length + w.Text.Length, w)); text += w.Text; }
            var taken = new bool[text.Length];
            bool Free(int at, int len) => !taken.Skip(at).Take(len).Any(t => t);
            void Add(int at, int len, string why)
            {
                for (int i = at; i < at + len; i++) taken[i] = true;
                found.Add(Cover(spans.Where(s => s.Start < at + len && s.End > at).Select(s => s.Word), why));
            }
            foreach (Match m in Email.Matches(text)) Add(m.Index, m.Length, "email");
            foreach (Match m in Card.Matches(text)) if (Free(m.Index, m.Length) && Luhn(m.Value)) Add(m.Index, m.Length, "card");
            foreach (Match m in Phone.Matches(text))
            {
                var d = m.Value.Count(char.IsDigit);
                if (Free(m.Index, m.Length) && d is >= 7 and <= 15 && (d >= 9 || m.Value.StartsWith('+') || m.Value.Contains('(')) && !Date.IsMatch(m.Value))
                    Add(m.Index, m.Length, "phone");
            }
            foreach (var s in spans)
            {
                var t = s.Word.Text.Trim(Punct);
                if (Free(s.Start, s.End - s.Start) && (Key.IsMatch(t) || Token.IsMatch(t) && t.Any(char.IsDigit) && t.Any(char.IsLetter)))
                    Add(s.Start, s.End - s.Start, "key");
            }
        }
        return found;
    }

    /// <summary>Words grouped into lines: same height band, left to right, split where a gap is wider than the text is tall.</summary>
    internal static List<List<OcrWord>> Lines(IReadOnlyList<OcrWord> words)
    {
        static double Mid(OcrWord w) => w.Y + w.H / 2;
        var rows = new List<List<OcrWord>>();
        foreach (var w in words.Where(w => !string.IsNullOrWhiteSpace(w.Text)).OrderBy(Mid))
            if (rows.Count > 0 && Math.Abs(Mid(rows[^1][0]) - Mid(w)) < Math.Max(rows[^1][0].H, w.H) / 2) rows[^1].Add(w);
            else rows.Add(new() { w });
        var lines = new List<List<OcrWord>>();
        foreach (var row in rows)
        {
            List<OcrWord>? cur = null;
            foreach (var w in row.OrderBy(w => w.X))
            {
                if (cur == null || w.X - (cur[^1].X + cur[^1].W) > 1.5 * Math.Max(w.H, cur[^1].H)) lines.Add(cur = new());
                cur.Add(w);
            }
        }
        return lines;
    }

    /// <summary>A blackout over these words, a little larger than their boxes.</summary>
    internal static Annotation Cover(IEnumerable<OcrWord> words, string reason)
    {
        var l = words.ToList();
        return new Annotation
        {
            Kind = ShapeKind.Redact, Redact = RedactStyle.Blackout, Reason = reason,
            X1 = l.Min(w => w.X) - 2, Y1 = l.Min(w => w.Y) - 2, X2 = l.Max(w => w.X + w.W) + 2, Y2 = l.Max(w => w.Y + w.H) + 2,
        };
    }

    static bool Luhn(string s)
    {
        var d = s.Where(char.IsDigit).Select(c => c - '0').Reverse().ToList();
        return d.Count is >= 13 and <= 19 && d.Select((x, i) => i % 2 == 0 ? x : x * 2 > 9 ? x * 2 - 9 : x * 2).Sum() % 10 == 0;
    }
}
