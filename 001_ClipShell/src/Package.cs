using System.Runtime.InteropServices;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
namespace Clip.Shell;

// Shared by both providers: the package reader. The shell hands the provider
// an IStream, not a path; this drains it with chunked IStream.Read calls into
// the seekable MemoryStream that ZipArchive needs.
internal static class Package
{
    public static MemoryStream Read(System.Runtime.InteropServices.ComTypes.IStream s)
    {
        var ms = new MemoryStream();
        var buf = new byte[81920];
        var prt = Marshal.AllocHGlobal(sizeof(int));
        try
        {
            while (true)
            {
                s.Read(buf, buf.Length, prt);
                int n = Marshal.ReadInt32(prt);
                if (n <= 0) break;
                ms.Write(buf, 0, n);
            }
        }
        finally { Marshal.FreeHGlobal(prt); }
        ms.Position = 0;
        return ms;
    }
}
