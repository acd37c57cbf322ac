using Clip;
using Xunit;

public class HotkeyTextTests
{
    /// CaptureService.Hotkeys' default chords and the MOD_ flags / virtual keys registered for them.
    [Theory]
    [InlineData("Ctrl+Shift+X", 6u, 88u)]
    [InlineData("Ctrl+Alt+D", 3u, 68u)]
    [InlineData("Ctrl+Alt+S", 3u, 83u)]
    [InlineData("Ctrl+Alt+R", 3u, 82u)]
    [InlineData("Ctrl+Alt+G", 3u, 71u)]
    [InlineData("Ctrl+Alt+T", 3u, 84u)]
    [InlineData("Ctrl+Alt+P", 3u, 80u)]
    [InlineData("PrintScreen", 0u, 44u)]
    public void DefaultChords(string text, uint mods, uint vk)
    {
        Assert.True(HotkeyText.TryParse(text, out var m, out var k));
        Assert.Equal((mods, vk), (m, k));
    }

    /// What HotkeyBox writes and what people type: spacing, case, WPF key names, F-keys, Win.
    [Theory]
    [InlineData("ctrl + shift + x", 6u, 88u)]
    [InlineData("Win+Shift+D5", 12u, 53u)]
    [InlineData("Alt+F12", 1u, 123u)]
    [InlineData("Ctrl+NumPad3", 2u, 99u)]
    [InlineData("Ctrl+Alt+OemComma", 3u, 0xBCu)]
    [InlineData("Shift+Snapshot", 4u, 44u)]
    public void OtherForms(string text, uint mods, uint vk)
    {
        Assert.True(HotkeyText.TryParse(text, out var m, out var k));
        Assert.Equal((mods, vk), (m, k));
    }

    /// No key, two keys, unknown names and blank text are no chord, and leave nothing behind.
    [Theory]
    [InlineData(null)]
    [InlineData("")]
    [InlineData("Ctrl+Alt")]
    [InlineData("Ctrl+A+B")]
    [InlineData("Ctrl+Banana")]
    [InlineData("F25")]
    [InlineData("hello world")]
    public void NotAChord(string? text)
    {
        Assert.False(HotkeyText.TryParse(text, out var m, out var k));
        Assert.Equal((0u, 0u), (m, k));
    }
}
