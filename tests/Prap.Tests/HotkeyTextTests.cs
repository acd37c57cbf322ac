using Clip;
using Xunit;

public class HotkeyTextTests
{
    /// CaptureService.Hotkeys' default chords give the MOD_ flags and virtual keys registered for them.
    [Fact]
    public void DefaultChordsParseToTheirFlagsAndKeys()
    {
        foreach (var (text, mods, vk) in new[] { ("Ctrl+Shift+X", 6u, 88u), ("Ctrl+Alt+D", 3u, 68u), ("Ctrl+Alt+S", 3u, 83u), ("Ctrl+Alt+R", 3u, 82u),
                     ("Ctrl+Alt+G", 3u, 71u), ("Ctrl+Alt+T", 3u, 84u), ("Ctrl+Alt+P", 3u, 80u), ("PrintScreen", 0u, 44u) })
        {
            Assert.True(HotkeyText.TryParse(text, out var m, out var k), text);
            Assert.Equal((mods, vk), (m, k));
        }
    }

    /// No key, two keys, an unknown name and blank text are no chord, and leave nothing behind.
    [Fact]
    public void TextThatIsNoChordIsRefused()
    {
        foreach (var text in new[] { null, "", "Ctrl+Alt", "Ctrl+A+B", "Ctrl+Banana" })
        {
            Assert.False(HotkeyText.TryParse(text, out var m, out var k), text);
            Assert.Equal((0u, 0u), (m, k));
        }
    }
}
