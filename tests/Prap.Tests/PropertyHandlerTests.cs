using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using Clip.Shell;
using Xunit;
namespace Prap.Tests;

/// Explorer's side of the job: an IStream over a .clip, Initialize, then Get.
public class PropertyHandlerTests
{
    /// Hands the bytes out a few at a time, as a shell stream may.
    sealed class ChunkStream(byte[] data, int chunk) : IStream
    {
        int _pos;
        public void Read(byte[] pv, int cb, IntPtr pcbRead)
        {
            int n = Math.Min(Math.Min(cb, chunk), data.Length - _pos);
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

    static ClipPropertyHandler Open(string? metaJson)
    {
        var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
        {
            if (metaJson != null) using (var w = new StreamWriter(zip.CreateEntry("meta.json").Open())) w.Write(metaJson);
            using (var w = zip.CreateEntry("thumb.png").Open()) w.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47 });
        }
        var h = new ClipPropertyHandler();
        h.Initialize(new ChunkStream(ms.ToArray(), 7), 0);
        return h;
    }

    [Fact]
    public void ExplorerReadsTheFiveProperties()
    {
        var h = Open("""{"App":"chrome","WindowTitle":"Billing","Url":"https://shop.example/pay","Tags":["card","declined"],"OcrText":"Card declined","Ai":{"Title":"Declined card","Caption":"A payment failed."}}""");
        Assert.Equal("Declined card", h.Get(ClipPropertyHandler.Title));
        Assert.Equal("chrome · https://shop.example/pay", h.Get(ClipPropertyHandler.Subject));
        Assert.Equal("card;declined", h.Get(ClipPropertyHandler.Keywords));
        Assert.Equal("A payment failed.\nCard declined", h.Get(ClipPropertyHandler.Comment));
        Assert.Equal("chrome", h.Get(ClipPropertyHandler.Company));
    }

    [Fact]
    public void TitleCommentAndMissingMetaRules()
    {
        var h = Open("""{"App":"notepad","WindowTitle":"notes.txt","Ai":{"Title":""}}""");
        Assert.Equal("notes.txt", h.Get(ClipPropertyHandler.Title));
        Assert.Equal("", h.Get(ClipPropertyHandler.Comment));

        var longOcr = "  " + new string('x', 9000);
        h = Open($$"""{"OcrText":"{{longOcr}}"}""");
        var comment = h.Get(ClipPropertyHandler.Comment);
        Assert.Equal(8000, comment.Length);
        Assert.StartsWith("xxx", comment);

        h = Open(null);
        Assert.Null(h.Get(ClipPropertyHandler.Title));
        h.GetCount(out var count);
        Assert.Equal(0u, count);
    }
}
