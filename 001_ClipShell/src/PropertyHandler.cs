using System.Runtime.InteropServices;
using System.IO.Compression;
using System.Text.Json;
namespace Clip.Shell;

// Property-handler CLSID 6D3A3F6E-2C1B-4C55-9B2E-6E3F2B7C1C12.
//
// Windows System.Keywords / System.Title property keys, declared as the
// canonical (FMTID, PID) pairs. Surfaced through the IPropertyStore
// implemented by the handler so the shell can display and index them.

public struct PropertyKey {
    public Guid FormatId;
    public uint PropertyId;
    public PropertyKey(Guid f, uint p) { FormatId = f; PropertyId = p; }
}

// PROPVARIANT layout used for IPropertyStore values; filled by the propsys
// helpers. VT_LPWSTR = title, VT_VECTOR|VT_LPWSTR = keywords.
[StructLayout(LayoutKind.Sequential)]
public struct PropVariant
{
    public ushort Vt;
    public ushort R1, R2, R3;
    public IntPtr P;
    public IntPtr P2;
}

[ComImport]
[Guid("b824b49d-22ac-4161-ac8a-9916e8fa3f7f")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IInitializeWithStream
{
    void Initialize(System.Runtime.InteropServices.ComTypes.IStream stream, uint grfMode);
}

[ComImport]
[Guid("886d8eeb-8cf2-4446-8d02-cdba1dbdcf99")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IPropertyStore
{
    void GetCount(out uint count);
    void GetAt(uint index, out PropertyKey key);
    void GetValue(ref PropertyKey key, out PropVariant value);
    void SetValue(ref PropertyKey key, ref PropVariant value);
    void Commit();
}

[ComImport]
[Guid("c8e2d566-186e-4d49-bf41-6909ead56acc")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IPropertyStoreCapabilities
{
    [PreserveSig]
    int IsPropertyWritable(ref PropertyKey key);
}

[ComVisible(true)]
[Guid("6D3A3F6E-2C1B-4C55-9B2E-6E3F2B7C1C12")]
[ClassInterface(ClassInterfaceType.None)]
public sealed class ClipPropertyHandler : IInitializeWithStream, IPropertyStore, IPropertyStoreCapabilities
{
    // Keywords (System.Keywords) = PKEY_System_Keywords
    //   Summary FMTID F29F85E0-4FF9-1068-AB91-08002B27B3D9, PID 5 (VT_VECTOR|VT_LPWSTR — string array)
    // Title (System.Title)       = PKEY_Title
    //   Summary FMTID F29F85E0-4FF9-1068-AB91-08002B27B3D9, PID 2 (VT_LPWSTR)
    // Comment (System.Comment)  = PKEY_Comment
    //   Summary FMTID F29F85E0-4FF9-1068-AB91-08002B27B3D9, PID 6 (VT_LPWSTR)
    // Subject (System.Subject)  = PKEY_Subject
    //   Summary FMTID F29F85E0-4FF9-1068-AB91-08002B27B3D9, PID 3 (VT_LPWSTR)
    // Company (System.Company)  = PKEY_Company
    //   Docs    FMTID D5CDD502-2E9C-101B-9397-08002B2CF9AE, PID 15 (VT_LPWSTR)

    static readonly Guid Summary = new("F29F85E0-4FF9-1068-AB91-08002B27B3D9");
    static readonly Guid Docs = new("D5CDD502-2E9C-101B-9397-08002B2CF9AE");
    public static readonly PropertyKey Title = new(Summary, 2);
    public static readonly PropertyKey Keywords = new(Summary, 5);
    public static readonly PropertyKey Comment = new(Summary, 6);
    public static readonly PropertyKey Subject = new(Summary, 3);
    public static readonly PropertyKey Company = new(Docs, 15);

    readonly Dictionary<(Guid, uint), string> _values = new();

    public void Initialize(System.Runtime.InteropServices.ComTypes.IStream stream, uint grfMode)
    {
        using var ms = Package.Read(stream);
        using var zip = new ZipArchive(ms, ZipArchiveMode.Read);
        var meta = zip.GetEntry("meta.json");
        if (meta == null) return;
        using var doc = JsonDocument.Parse(meta.Open());
        var root = doc.RootElement;
        // ai.caption, ai.title come from the 'ai' object; the window title and
        // OCR text are plain top-level meta.json fields.
        var ai = TryGetProperty(root, "Ai", out var ae) ? ae : default;
        var aiCaption = ai.ValueKind == JsonValueKind.Object ? GetStringProperty(ai, "Caption") : "";
        var aiTitle = ai.ValueKind == JsonValueKind.Object ? GetStringProperty(ai, "Title") : "";
        var winTitle = GetStringProperty(root, "WindowTitle");
        // Title: prefer the AI-generated title, fall back to the raw window title.
        var title = aiTitle.Length > 0 ? aiTitle : winTitle;
        _values[(Title.FormatId, Title.PropertyId)] = title;
        _values[(Subject.FormatId, Subject.PropertyId)] = string.Join(" · ", new[] { GetStringProperty(root, "App"), GetStringProperty(root, "Url") }.Where(s => s.Length > 0));
        var tags = TryGetProperty(root, "Tags", out var te) && te.ValueKind == JsonValueKind.Array
            ? string.Join(";", te.EnumerateArray().Select(x => x.GetString()!)) : "";
        _values[(Keywords.FormatId, Keywords.PropertyId)] = tags;
        var ocr = GetStringProperty(root, "OcrText");
        var comment = (aiCaption + "\n" + ocr).Trim();
        _values[(Comment.FormatId, Comment.PropertyId)] = comment.Length > 8000 ? comment[..8000] : comment;
        _values[(Company.FormatId, Company.PropertyId)] = GetStringProperty(root, "App");
    }

    internal static bool TryGetProperty(JsonElement el, string name, out JsonElement v)
    {
        v = default;
        if (el.ValueKind != JsonValueKind.Object) return false;
        foreach (var p in el.EnumerateObject())
            if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)) { v = p.Value; return true; }
        return false;
    }

    // Returns the string value of the named key, or "" if the element is
    // missing, not an object, or the value isn't a string.
    internal static string GetStringProperty(JsonElement el, string name) =>
        TryGetProperty(el, name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    // ---- IPropertyStore ---------------------------------------------------

    [DllImport("propsys.dll", CharSet = CharSet.Unicode)]
    static extern int InitPropVariantFromString(string s, out PropVariant pv);

    [DllImport("propsys.dll", CharSet = CharSet.Unicode)]
    static extern int InitPropVariantFromStringAsVector(string s, out PropVariant pv);

    public string Get(PropertyKey key) =>
        _values.TryGetValue((key.FormatId, key.PropertyId), out var v) ? v : null!;

    public void GetCount(out uint count) => count = (uint)_values.Count;

    public void GetAt(uint index, out PropertyKey key)
    {
        var (f, p) = _values.Keys.ElementAt((int)index);
        key = new PropertyKey(f, p);
    }

    public void GetValue(ref PropertyKey key, out PropVariant value)
    {
        value = default;
        if (!_values.TryGetValue((key.FormatId, key.PropertyId), out var s) || s.Length == 0) return;
        // Keywords is VT_VECTOR|VT_LPWSTR; InitPropVariantFromString produces a VT_LPWSTR scalar.
        if (key.FormatId == Keywords.FormatId && key.PropertyId == Keywords.PropertyId)
            Marshal.ThrowExceptionForHR(InitPropVariantFromStringAsVector(s, out value));
        else
            Marshal.ThrowExceptionForHR(InitPropVariantFromString(s, out value));
    }

    public void SetValue(ref PropertyKey key, ref PropVariant value) =>
        throw new COMException("Read-only", unchecked((int)0x80030005));

    public void Commit() {}

    // IPropertyStoreCapabilities
    public int IsPropertyWritable(ref PropertyKey key) => 1; // read-only
}
