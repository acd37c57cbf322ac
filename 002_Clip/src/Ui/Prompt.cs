using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Clip.Ai;
using Windows.ApplicationModel.DataTransfer;

namespace Clip.Ui;

/// Every question, error and file picker the app shows, and the one way it opens things.
/// While Testing, nothing is shown or run: texts and opened targets go to SelfTestAll's lists.
public static class Prompt
{
    public static bool Testing { get; set; }

    /// Replaces the preset editor (SettingsWindow asks it when set).
    public static Func<CapturePreset, bool>? PresetHook { get; set; }

    public static MessageBoxResult Ask(Window? owner, string text, MessageBoxButton buttons, MessageBoxImage image)
    {
        if (Testing)
        {
            SelfTestAll.Texts.Add(text);
            return buttons is MessageBoxButton.YesNo or MessageBoxButton.YesNoCancel ? MessageBoxResult.Yes : MessageBoxResult.OK;
        }
        return Dialogs.Visible(owner) is { } o ? MessageBox.Show(o, L.T(text), "Prap", buttons, image) : MessageBox.Show(L.T(text), "Prap", buttons, image);
    }

    public static void Error(Window? owner, string text)
    {
        if (Testing) { SelfTestAll.Texts.Add(text); return; }
        if (Dialogs.Visible(owner) is { } o) MessageBox.Show(o, L.T(text), "Prap", MessageBoxButton.OK, MessageBoxImage.Error);
        else MessageBox.Show(L.T(text), "Prap", MessageBoxButton.OK, MessageBoxImage.Error);
    }

    /// Opens a file, folder, URL or program through the Windows shell. Prefixes: "print:" prints the file,
    /// "openwith:" asks which app opens it, "sharesheet:" offers it in the Windows share sheet.
    public static void Shell(string file, string? arguments = null)
    {
        if (Testing) { SelfTestAll.Shell.Add(arguments is null ? file : file + " " + arguments); return; }
        try
        {
            if (file.StartsWith("print:")) Process.Start(new ProcessStartInfo(file[6..]) { UseShellExecute = true, Verb = "print" });
            else if (file.StartsWith("openwith:")) Process.Start("rundll32.exe", "shell32.dll,OpenAs_RunDLL " + file[9..]);
            else if (file.StartsWith("sharesheet:")) _ = ShareAsync(file[11..]);
            else Process.Start(new ProcessStartInfo(file) { UseShellExecute = true, Arguments = arguments ?? "" });
        }
        catch (Exception ex) { Error(null, L.T("Couldn't open") + " " + file + ": " + ex.Message); }
    }

    /// The share sheet belongs to a window: our active one, else whatever is in front.
    static async Task ShareAsync(string path)
    {
        try
        {
            var item = await Windows.Storage.StorageFile.GetFileFromPathAsync(Path.GetFullPath(path));
            var active = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive);
            var hwnd = active != null ? new WindowInteropHelper(active).Handle : Native.GetForegroundWindow();
            var dtm = DataTransferManagerInterop.GetForWindow(hwnd);
            void Requested(DataTransferManager s, DataRequestedEventArgs e)
            {
                s.DataRequested -= Requested;
                e.Request.Data.Properties.Title = Path.GetFileNameWithoutExtension(path);
                e.Request.Data.SetStorageItems([item]);
            }
            dtm.DataRequested += Requested;
            DataTransferManagerInterop.ShowShareUIForWindow(hwnd);
        }
        catch (Exception ex) { Error(null, ex.Message); }
    }

    public static string? Folder(Window? owner, string title)
    {
        if (Testing) return null;
        var d = new Microsoft.Win32.OpenFolderDialog { Title = L.T(title) };
        return d.ShowDialog(Dialogs.Visible(owner)) == true ? d.FolderName : null;
    }

    /// filter is "Name|*.ext|…"; the first pattern gives the extension added to a bare name.
    public static string? SaveFile(Window? owner, string filter, string fileName)
    {
        if (Testing) return SelfTestAll._nextSave;
        var ext = filter.Split('|').ElementAtOrDefault(1)?.Split(';')[0].TrimStart('*', '.') ?? "";
        var d = new Microsoft.Win32.SaveFileDialog { Filter = filter, DefaultExt = ext, AddExtension = true,
            FileName = string.Concat(fileName.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)) };
        return d.ShowDialog(Dialogs.Visible(owner)) == true ? d.FileName : null;
    }

    public static string[]? OpenFiles(Window? owner, string filter)
    {
        if (Testing) return null;
        var d = new Microsoft.Win32.OpenFileDialog { Filter = filter, Multiselect = true };
        return d.ShowDialog(Dialogs.Visible(owner)) == true ? d.FileNames : null;
    }

    /// One of the options (as given, not as translated), or null when cancelled.
    public static string? Choose(Window? owner, string title, string label, IReadOnlyList<string> options)
    {
        if (Testing || options.Count == 0) return null;
        var box = new ComboBox { ItemsSource = options.Select(L.T).ToList(), SelectedIndex = 0, MinWidth = 260 };
        return Dialogs.Form(owner, title, Dialogs.Caption(label), box) && box.SelectedIndex >= 0 ? options[box.SelectedIndex] : null;
    }
}
