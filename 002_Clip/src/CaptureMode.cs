namespace Clip;

/// <summary>What a hotkey, tray item or capture-bar button captures. Names are stored (hotkeys, presets, XAML tags), so don't rename.</summary>
public enum CaptureMode { Image, Timed, Scrolling, Video, Gif, Text, Steps, Capture, FixedSize, MultiArea, TimeLapse, Camera, AreaInspect }
