using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using Microsoft.Win32;

namespace Clip.Ui;

/// Light or dark as Windows' app setting says. App.xaml holds the light brushes; the dark values below replace them
/// in place, so everything bound with DynamicResource / SetResourceReference follows a switch while running.
public static class Theme
{
    static readonly (string Key, string Dark)[] DarkBrushes =
    [
        ("BgBrush", "#1B1C1F"), ("PanelBrush", "#24262A"), ("BorderBrush", "#383B41"), ("TextDimBrush", "#C2C6CC"),
        ("TextMutedBrush", "#8D939C"), ("ErrorBrush", "#FF6B6E"), ("HoverBrush", "#2F3237"), ("SelBrush", "#2A3552"),
        ("Panel", "#24262A"), ("Line", "#383B41"), ("Muted", "#8D939C"), ("Accent", "#5B8CFF"), ("Ink", "#ECEDEF"),
    ];
    static Dictionary<string, object>? _light;
    static bool? _shown;

    public static bool IsDark =>
        Registry.GetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize", "AppsUseLightTheme", 1) is 0;

    /// The app's brushes, fonts and title bar for this window, in the current light or dark.
    public static void Dress(Window w)
    {
        Apply();
        // Windows that draw their own frame (transparent) keep the background they chose.
        if (w.ReadLocalValue(Control.BackgroundProperty) == DependencyProperty.UnsetValue) w.SetResourceReference(Control.BackgroundProperty, "BgBrush");
        if (w.ReadLocalValue(Control.ForegroundProperty) == DependencyProperty.UnsetValue) w.SetResourceReference(Control.ForegroundProperty, "Ink");
        if (w.ReadLocalValue(Control.FontFamilyProperty) == DependencyProperty.UnsetValue) w.FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI");
        if (w.ReadLocalValue(Control.FontSizeProperty) == DependencyProperty.UnsetValue) w.FontSize = 13;
        w.Icon ??= AppIcons.Window;
        if (new WindowInteropHelper(w).Handle != 0) TitleBar(w); else w.SourceInitialized += (_, _) => TitleBar(w);
    }

    /// A brush by key (either naming scheme), already in the current light or dark.
    public static Brush Brush(string key)
    {
        Apply();
        return (Brush)Application.Current.FindResource(key);
    }

    /// The primary screen's work area, in WPF units.
    public static Rect WorkArea() => SystemParameters.WorkArea;

    /// Puts the light or dark values into the app resources when they differ from what is shown.
    static void Apply()
    {
        if (Application.Current is not { } app) return;
        if (_light == null)
        {
            _light = DarkBrushes.ToDictionary(b => b.Key, b => app.Resources[b.Key]);
            SystemEvents.UserPreferenceChanged += (_, _) => app.Dispatcher.BeginInvoke(() =>
            {
                Apply();
                foreach (Window w in app.Windows) TitleBar(w);
            });
        }
        var dark = IsDark;
        if (_shown == dark) return;
        _shown = dark;
        foreach (var (key, value) in DarkBrushes)
        {
            var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(value));
            b.Freeze();
            app.Resources[key] = dark ? b : _light[key];
        }
    }

    static void TitleBar(Window w)
    {
        var h = new WindowInteropHelper(w).Handle;
        int on = _shown == true ? 1 : 0;
        if (h != 0) DwmSetWindowAttribute(h, 20 /* DWMWA_USE_IMMERSIVE_DARK_MODE */, ref on, sizeof(int));
    }

    [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);
}
