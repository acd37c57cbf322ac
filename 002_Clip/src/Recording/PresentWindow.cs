using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Clip.Ui;

namespace Clip.Recording;

/// A stage that shows the captures one at a time for recording a walkthrough: ← → (or PgUp/PgDn, Space) move, Esc ends.
/// It leaves room above and below for the recorder bar.
public sealed class PresentWindow : Window
{
    private readonly List<BitmapSource> _frames;
    private readonly Image _image = new() { Stretch = Stretch.Uniform };
    private int _at;

    public PresentWindow(List<BitmapSource> frames)
    {
        _frames = frames;
        Theme.Dress(this);
        Title = L.T("Present");
        WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize; Topmost = true; Background = Brushes.Black;
        var wa = Theme.WorkArea();
        double aspect = frames.Count > 0 ? frames[0].PixelWidth / (double)Math.Max(1, frames[0].PixelHeight) : 16 / 9.0;
        double w = wa.Width * 0.86, h = w / aspect;
        if (h > wa.Height * 0.78) { h = wa.Height * 0.78; w = h * aspect; }
        Width = w; Height = h;
        Left = wa.Left + (wa.Width - w) / 2; Top = wa.Top + (wa.Height - h) / 2;
        RenderOptions.SetBitmapScalingMode(_image, BitmapScalingMode.HighQuality);
        Content = _image;
        Go(0);
        KeyDown += (_, e) =>
        {
            switch (e.Key)
            {
                case Key.Right or Key.Down or Key.PageDown or Key.Space: Go(_at + 1); break;
                case Key.Left or Key.Up or Key.PageUp: Go(_at - 1); break;
                case Key.Home: Go(0); break;
                case Key.End: Go(_frames.Count - 1); break;
                case Key.Escape: Close(); break;
                default: return;
            }
            e.Handled = true;
        };
    }

    private void Go(int i)
    {
        if (_frames.Count == 0) return;
        _at = Math.Clamp(i, 0, _frames.Count - 1);
        _image.Source = _frames[_at];
    }

    /// The stage on screen in physical pixels, with even sides for the H.264 encoder.
    public Int32Rect Region()
    {
        var r = Native.FrameBounds(new WindowInteropHelper(this).Handle);
        return new Int32Rect(r.Left, r.Top, r.Width & ~1, r.Height & ~1);
    }
}
