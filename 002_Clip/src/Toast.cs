/*
 * Shows small frameless, topmost notification windows in the bottom-right corner of the work area.
 * Show displays a toast that closes itself after a delay. ShowPersistent returns the toast for the
 * caller to close and can poll for Escape or hide the toast from screen capture. CountdownAsync
 * shows a large toast that counts down one second at a time. All three build the private Toast,
 * which puts a wrapping text block inside a dark, rounded border.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace Clip;

// Small frameless notification.
public sealed class Toast : Window
{
    readonly TextBlock _text;

    public string Text
    {
        get => _text.Text;
        set => _text.Text = value;
    }

    private Toast(string text)
    {
        _text = new TextBlock
        {
            Foreground = Brushes.White, FontSize = 14, TextWrapping = TextWrapping.Wrap, MaxWidth = 420
        };
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;
        Text = text;
        Content = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(240, 28, 32, 36)),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(16, 12, 16, 12),
            Child = _text
        };
        Loaded += (_, _) =>
        {
            var wa = SystemParameters.WorkArea;
            // Placed in Loaded because ActualWidth and ActualHeight are only valid after layout;
            // the toast sits 20 pixels in from the right and bottom edges.
            Left = wa.Right - ActualWidth - 20;
            Top = wa.Bottom - ActualHeight - 20;
        };
    }

    public static void Show(string text, int ms = 3000)
    {
        var t = new Toast(text);
        t.Show();
        // The continuation runs off the UI thread, so Close is marshalled through the window's
        // Dispatcher.
        Task.Delay(ms).ContinueWith(_ => t.Dispatcher.Invoke(t.Close));
    }
    
    // Until closed by the caller. excludeFromCapture hides it from capture
    // (DWM affinity) so a recording toast never shows up in a screenshot, while staying
    // visible on screen. Escape calls onEscape.
    [DllImport("user32.dll")] static extern short GetAsyncKeyState(int key);
    public static Toast ShowPersistent(string text, Action? onEscape, bool excludeFromCapture = false)
    {
        var t = new Toast(text);
        // The affinity is applied in SourceInitialized because the window handle exists only from
        // that point on.
        if (excludeFromCapture) t.SourceInitialized += (_, _) => SetWindowDisplayAffinity(
            new System.Windows.Interop.WindowInteropHelper(t).Handle, 0x11); // EXCLUDEFROMCAPTURE
        if (onEscape != null)
        {
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(80) };
            timer.Tick += (_, _) =>
            {
                // Polls the global key state every 80 ms; the high bit means Escape is down right
                // now. The timer stops before onEscape runs, so the callback fires once.
                if ((GetAsyncKeyState(0x1B) & 0x8000) != 0) { timer.Stop(); onEscape(); }
            };
            timer.Start();
            // Stops polling when the caller closes the toast, so onEscape cannot fire afterwards.
            t.Closed += (_, _) => timer.Stop();
        }
        t.Show();
        return t;
    }

    public static async Task CountdownAsync(int seconds)
    {
        var returnToast = new Toast("");
        returnToast._text.FontSize = 28;
        returnToast.Show();
        // With seconds = 3, the toast shows 3, 2 and 1, one second each, then closes. If seconds
        // is zero or negative, the blank toast opens and closes at once.
        for (var i = seconds; i > 0; i--)
        {
            returnToast.Text = $"Capturing in {i}…";
            await Task.Delay(1000);
        }

        returnToast.Close();
    }
    [System.Runtime.InteropServices.DllImport("user32.dll")] static extern bool SetWindowDisplayAffinity(nint hwnd, uint affinity);
}
