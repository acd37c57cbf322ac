using System.Windows.Controls;
using System.Windows.Input;

namespace Clip.Ui;

/// A box that shows the chord pressed in it ("Ctrl+Alt+D"), in the form HotkeyText reads. Backspace or Delete clears it.
public class HotkeyBox : TextBox
{
    public HotkeyBox()
    {
        IsReadOnly = true;
        IsReadOnlyCaretVisible = true;
        IsUndoEnabled = false;
        ToolTip = L.T("Click, then press the shortcut (e.g. Ctrl+Alt+K). Backspace clears it.");
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        var key = e.Key switch { Key.System => e.SystemKey, Key.ImeProcessed => e.ImeProcessedKey, _ => e.Key };
        var mods = Keyboard.Modifiers;
        bool win = Keyboard.IsKeyDown(Key.LWin) || Keyboard.IsKeyDown(Key.RWin);
        // Tab and Escape alone keep their meaning: move on, close the dialog.
        if (mods == ModifierKeys.None && !win && key is Key.Tab or Key.Escape) { base.OnPreviewKeyDown(e); return; }
        e.Handled = true;
        if (mods == ModifierKeys.None && !win && key is Key.Back or Key.Delete) { Text = ""; return; }
        if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin) return;
        var parts = new List<string>();
        if (mods.HasFlag(ModifierKeys.Control)) parts.Add("Ctrl");
        if (mods.HasFlag(ModifierKeys.Alt)) parts.Add("Alt");
        if (mods.HasFlag(ModifierKeys.Shift)) parts.Add("Shift");
        if (win) parts.Add("Win");
        parts.Add(key switch
        {
            >= Key.D0 and <= Key.D9 => ((char)('0' + (key - Key.D0))).ToString(),
            Key.Snapshot => "PrintScreen",
            Key.Return => "Enter",
            Key.PageUp => "PageUp",
            Key.PageDown => "PageDown",
            _ => key.ToString(),
        });
        var chord = string.Join("+", parts);
        if (HotkeyText.TryParse(chord, out _, out _)) { Text = chord; CaretIndex = Text.Length; }
    }
}
