using System.Windows.Automation;

namespace Clip.Capture;

/// <summary>The address a browser window shows, read from its address bar through UI Automation.</summary>
public static class BrowserUrl
{
    static readonly HashSet<string> Browsers = new(StringComparer.OrdinalIgnoreCase)
        { "chrome", "msedge", "firefox", "brave", "opera", "vivaldi", "arc", "chromium", "waterfox", "librewolf" };

    /// <summary>Null for anything that isn't a browser, or when the bar holds no address (e.g. a search being typed).</summary>
    public static string? TryGet(nint hwnd)
    {
        if (hwnd == 0 || !Browsers.Contains(ScreenCapture.AppOf(hwnd))) return null;
        try
        {
            // The toolbar comes before the page in the tree, so the first edit field is the address bar.
            var bar = AutomationElement.FromHandle(hwnd).FindFirst(TreeScope.Descendants,
                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Edit));
            if (bar?.TryGetCurrentPattern(ValuePattern.Pattern, out var p) != true) return null;
            var text = ((ValuePattern)p).Current.Value.Trim();
            if (text.Length == 0 || text.Contains(' ')) return null;
            if (Uri.TryCreate(text, UriKind.Absolute, out var u) && u.Scheme is "http" or "https" or "file" or "ftp") return u.ToString();
            // Chromium hides "https://" until the bar is focused.
            return text.Contains('.') && Uri.TryCreate("https://" + text, UriKind.Absolute, out var guessed) ? guessed.ToString() : null;
        }
        catch (Exception ex) when (ex is ElementNotAvailableException or InvalidOperationException or ArgumentException or System.Runtime.InteropServices.COMException) { return null; }
    }
}
