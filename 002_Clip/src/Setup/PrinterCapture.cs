using System.Windows.Media.Imaging;
using Clip.Library;
using Windows.Data.Pdf;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Clip.Setup;

/// <summary>"Print to Prap": a printer whose port writes each job as a PDF into <see cref="Folder"/> (CaptureService watches
/// it), and PDF pages turned into pictures.</summary>
public static class PrinterCapture
{
    public static string Folder => Path.Combine(AppPaths.LocalData, "Printed");

    /// Up to maxPages pages from firstPage (0-based), each at dpi.
    public static async Task<List<BitmapSource>> RenderPdfAsync(string path, int dpi, int maxPages, int firstPage)
    {
        var pdf = await PdfDocument.LoadFromFileAsync(await StorageFile.GetFileFromPathAsync(Path.GetFullPath(path)));
        var pages = new List<BitmapSource>();
        for (var i = (uint)Math.Max(firstPage, 0); i < pdf.PageCount && pages.Count < maxPages; i++)
        {
            using var page = pdf.GetPage(i);
            using var png = new InMemoryRandomAccessStream();
            // Size is in DIPs (1/96 inch).
            await page.RenderToStreamAsync(png, new PdfPageRenderOptions
            {
                DestinationWidth = (uint)Math.Max(1, Math.Round(page.Size.Width * dpi / 96)),
                DestinationHeight = (uint)Math.Max(1, Math.Round(page.Size.Height * dpi / 96)),
            });
            var bytes = new MemoryStream();
            png.Seek(0);
            await png.AsStreamForRead().CopyToAsync(bytes);
            bytes.Position = 0;
            var frame = BitmapFrame.Create(bytes, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            frame.Freeze();
            pages.Add(frame);
        }
        return pages;
    }

    /// Adds a "Prap" printer on the Microsoft Print to PDF driver whose port is a file in Folder. True when it worked
    /// (false also when administrator approval was refused).
    public static bool InstallElevated()
    {
        Directory.CreateDirectory(Folder);
        var port = Updater.Q(Path.Combine(Folder, "printed.pdf"));
        try
        {
            using var p = Updater.PowerShell($$"""
                $ErrorActionPreference = 'Stop'
                try {
                  if (Get-Printer -Name 'Prap' -ErrorAction SilentlyContinue) { Remove-Printer -Name 'Prap' }
                  if (-not (Get-PrinterPort -Name {{port}} -ErrorAction SilentlyContinue)) { Add-PrinterPort -Name {{port}} }
                  Add-Printer -Name 'Prap' -DriverName 'Microsoft Print To PDF' -PortName {{port}}
                  exit 0
                } catch { exit 1 }
                """, elevated: true);
            if (p is null) return false;
            p.WaitForExit();
            return p.ExitCode == 0;
        }
        catch (System.ComponentModel.Win32Exception) { return false; }
    }
}
