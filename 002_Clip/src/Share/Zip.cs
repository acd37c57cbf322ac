using System.IO.Compression;

namespace Clip.Share;

/// Office files and .snagx are plain zips; entries go in the given order
/// (OOXML readers expect [Content_Types].xml first).
public static class Zip
{
    public static void Create(string path, IEnumerable<(string name, byte[] bytes)> entries)
    {
        using var fs = File.Create(path);
        using var zip = new ZipArchive(fs, ZipArchiveMode.Create);
        foreach (var (name, bytes) in entries)
        {
            using var s = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
            s.Write(bytes);
        }
    }
}
