namespace Clip;

/// A chord as settings store it ("Ctrl+Shift+X", "PrintScreen") → RegisterHotKey's MOD_ flags and virtual key.
/// Strings and numbers only, so the test project compiles it without WPF.
public static class HotkeyText
{
    /// MOD_ALT 1, MOD_CONTROL 2, MOD_SHIFT 4, MOD_WIN 8.
    static readonly Dictionary<string, uint> Mods = new(StringComparer.OrdinalIgnoreCase)
    { ["Alt"] = 1, ["Ctrl"] = 2, ["Control"] = 2, ["Shift"] = 4, ["Win"] = 8, ["Windows"] = 8 };

    /// Named keys, under Windows' and WPF's Key names (HotkeyBox writes the latter; WPF aliases some OEM keys).
    static readonly Dictionary<string, uint> Keys = new(StringComparer.OrdinalIgnoreCase)
    {
        ["PrintScreen"] = 44, ["Snapshot"] = 44, ["Pause"] = 19, ["Space"] = 32, ["Enter"] = 13, ["Return"] = 13, ["Tab"] = 9,
        ["Esc"] = 27, ["Escape"] = 27, ["Backspace"] = 8, ["Back"] = 8, ["Insert"] = 45, ["Delete"] = 46, ["Home"] = 36, ["End"] = 35,
        ["PageUp"] = 33, ["Prior"] = 33, ["PageDown"] = 34, ["Next"] = 34, ["Left"] = 37, ["Up"] = 38, ["Right"] = 39, ["Down"] = 40,
        ["OemSemicolon"] = 0xBA, ["Oem1"] = 0xBA, ["OemPlus"] = 0xBB, ["OemComma"] = 0xBC, ["OemMinus"] = 0xBD, ["OemPeriod"] = 0xBE,
        ["OemQuestion"] = 0xBF, ["Oem2"] = 0xBF, ["OemTilde"] = 0xC0, ["Oem3"] = 0xC0, ["OemOpenBrackets"] = 0xDB, ["Oem4"] = 0xDB,
        ["OemPipe"] = 0xDC, ["Oem5"] = 0xDC, ["OemCloseBrackets"] = 0xDD, ["Oem6"] = 0xDD, ["OemQuotes"] = 0xDE, ["Oem7"] = 0xDE,
    };

    /// True for modifiers plus exactly one key; false for blank text, modifiers alone, two keys or an unknown name.
    public static bool TryParse(string? text, out uint mods, out uint vk)
    {
        mods = 0; vk = 0;
        if (string.IsNullOrWhiteSpace(text)) return false;
        foreach (var part in text.Split('+', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            if (Mods.TryGetValue(part, out var m)) { mods |= m; continue; }
            if (vk != 0 || Key(part) is not uint k) { mods = vk = 0; return false; }
            vk = k;
        }
        if (vk == 0) mods = 0;
        return vk != 0;
    }

    static uint? Key(string s)
    {
        if (Keys.TryGetValue(s, out var k)) return k;
        var c = char.ToUpperInvariant(s[^1]);
        if (s.Length == 1 && c is >= 'A' and <= 'Z' or >= '0' and <= '9') return c;
        if (s.Length == 2 && s[0] is 'D' or 'd' && char.IsAsciiDigit(c)) return c;              // WPF's D0–D9
        if (s.StartsWith("NumPad", StringComparison.OrdinalIgnoreCase) && s.Length == 7 && char.IsAsciiDigit(c)) return 96u + (uint)(c - '0');
        if (s.Length is 2 or 3 && s[0] is 'F' or 'f' && uint.TryParse(s[1..], out var f) && f is >= 1 and <= 24) return 111 + f;
        return null;
    }
}
