using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media.Imaging;

namespace Clip.Ui;

/// The clipboard is shared: another app (a clipboard manager, a remote session) may hold it open for a moment.
/// A few tries a little apart; false when it stays busy.
public static class SafeClipboard
{
    /// The bitmap, plus a PNG copy so apps that read "PNG" keep transparency.
    public static bool SetImage(BitmapSource image)
    {
        var data = new DataObject();
        data.SetImage(image);
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(image));
        var png = new MemoryStream();
        enc.Save(png);
        data.SetData("PNG", png, false);
        return Put(data);
    }

    public static bool SetText(string text)
    {
        var data = new DataObject();
        data.SetText(text, TextDataFormat.UnicodeText);
        return Put(data);
    }

    /// Files as Explorer copies them: paste into a chat, a mail or a folder.
    public static bool SetFiles(IEnumerable<string> paths)
    {
        var list = new System.Collections.Specialized.StringCollection();
        list.AddRange(paths.Select(Path.GetFullPath).ToArray());
        if (list.Count == 0) return false;
        var data = new DataObject();
        data.SetFileDropList(list);
        return Put(data);
    }

    static bool Put(DataObject data)
    {
        for (int i = 0; i < 6; i++)
        {
            try { Clipboard.SetDataObject(data, true); return true; }
            catch (ExternalException) { Thread.Sleep(40 * (i + 1)); }
        }
        return false;
    }
}
