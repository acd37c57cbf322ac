/*
 * Shows a frameless, topmost bar while steps are recorded, with a running capture count and Finish
 * and Cancel buttons. Callers set Count as captures arrive and await Done.Task, which becomes true
 * on Finish and false on Cancel or when the window closes. Because TrySetResult keeps only the
 * first outcome, closing the bar after Finish still leaves the result true.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Clip;

public sealed class StepBar : Window
{
    public TaskCompletionSource<bool> Done { get; }
    readonly TextBlock _count;

    /// <summary>
    /// Write-only; each assignment rewrites the label, so Count = 5 shows "5 captured".
    /// </summary>
    public int Count { set => _count.Text = $"● Recording steps — {value} captured"; }

    public StepBar()
    {
        _count = new TextBlock { Foreground = Brushes.White, FontSize = 14, VerticalAlignment = VerticalAlignment.Center,
                                 Margin = new Thickness(0, 0, 12, 0) };
        Done = new TaskCompletionSource<bool>();
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;
        // Sets the label text before the first layout, so SizeToContent measures the real width.
        Count = 0;

        var finish = new Button { Content = "Finish & build guide", Style = (Style)Application.Current.FindResource("Primary") };
        finish.Click += (_, _) => Done.TrySetResult(true);
        var cancel = new Button { Content = "Cancel", Foreground = Brushes.White };
        cancel.Click += (_, _) => Done.TrySetResult(false);

        Content = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(240, 28, 32, 36)),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14, 8, 10, 8),
            Child = new StackPanel { Orientation = Orientation.Horizontal, Children = { _count, finish, cancel } }
        };

        MouseLeftButtonDown += (_, e) =>
        {
            // Only a press on the Border itself starts a drag, so clicks on the buttons and the
            // label do not move the bar.
            if (e.OriginalSource is Border) DragMove(); // drag by empty bar only
        };
        Loaded += (_, _) =>
        {
            var wa = SystemParameters.WorkArea;
            // This runs in Loaded because ActualWidth is known only after layout. For example, a
            // 1920-wide work area and a 600-wide bar give Left 660.
            Left = wa.Left + (wa.Width - ActualWidth) / 2; // top-center
            Top = wa.Top + 12;
        };
        Closed += (_, _) => Done.TrySetResult(false);
    }
}
