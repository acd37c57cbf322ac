using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using Clip.Shell;

// Does Explorer's part for one .clip: hand the handlers an IStream, read the properties, ask for a thumbnail.
if (args.Length != 1) { Console.Error.WriteLine("usage: dotnet run --project 001_ClipShell/example -- some.clip"); return 2; }
var handler = new ClipPropertyHandler();
handler.Initialize(new FileIStream(File.ReadAllBytes(args[0])), 0);
foreach (var (name, key) in new[] { ("Title", ClipPropertyHandler.Title), ("Subject", ClipPropertyHandler.Subject),
    ("Keywords", ClipPropertyHandler.Keywords), ("Comment", ClipPropertyHandler.Comment), ("Company", ClipPropertyHandler.Company) })
    Console.WriteLine($"{name}: {handler.Get(key)}");
if (OperatingSystem.IsWindows())   // GDI+ exists only on Windows
{
    var thumbs = new ClipThumbnailProvider();
    thumbs.Initialize(new FileIStream(File.ReadAllBytes(args[0])), 0);
    thumbs.GetThumbnail(256, out var hbm, out _);
    using var bmp = System.Drawing.Image.FromHbitmap(hbm);
    Console.WriteLine($"Thumbnail: {bmp.Width}x{bmp.Height}");
}
return 0;

/// The read-only stream Explorer would hand over: only Read is called.
sealed class FileIStream(byte[] data) : IStream
{
    int _pos;
    public void Read(byte[] pv, int cb, IntPtr pcbRead)
    {
        int n = Math.Min(cb, data.Length - _pos);
        Array.Copy(data, _pos, pv, 0, n); _pos += n;
        Marshal.WriteInt32(pcbRead, n);
    }
    public void Write(byte[] pv, int cb, IntPtr pcbWritten) => throw new NotSupportedException();
    public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition) => throw new NotSupportedException();
    public void SetSize(long libNewSize) => throw new NotSupportedException();
    public void CopyTo(IStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten) => throw new NotSupportedException();
    public void Commit(int grfCommitFlags) { }
    public void Revert() { }
    public void LockRegion(long libOffset, long cb, int dwLockType) { }
    public void UnlockRegion(long libOffset, long cb, int dwLockType) { }
    public void Stat(out STATSTG pstatstg, int grfStatFlag) => pstatstg = new STATSTG { cbSize = data.Length };
    public void Clone(out IStream ppstm) => throw new NotSupportedException();
}
