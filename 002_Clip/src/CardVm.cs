using System.Windows.Media.Imaging;
using Clip.Library;

namespace Clip;

/// One card of the library grid; App.xaml's CaptureGrid template shows Thumb, Title, Sub and Tags.
public sealed record CardVm(LibraryItem Item, BitmapSource? Thumb, string Title, string Sub, List<string> Tags);
