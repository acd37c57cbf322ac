using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Clip.Setup;

/// <summary>
/// Signed update manifests: {"manifest": base64(the manifest's UTF-8 bytes), "sig": base64(ECDSA P-256, SHA-256, IEEE P1363 r||s,
/// over exactly those bytes), "key": base64(SubjectPublicKeyInfo)}. Only a key in <see cref="TrustedKeys"/> counts.
/// No WPF: the tests compile this file.
/// </summary>
public static class UpdateSigning
{
    /// The publisher's public key, built in. Its private key is kept nowhere in this repository.
    static readonly List<string> Keys = ["MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEvQiEPO9vwxU2OssmIZA+S2YMsECfAP9PzFd/Tg4mDCV2ASLd/Fp3pmgprOlcnQKlWEGK+T2OC+HxCHoMhBiiNw=="];

    public static string[] TrustedKeys { get { lock (Keys) return [.. Keys]; } }

    /// Only tests call this: they sign with throwaway keys of their own.
    internal static void AddTrustedKey(string publicKeyBase64)
    {
        using var k = ECDsa.Create();
        k.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeyBase64), out _);   // refuses anything that isn't a public key
        var key = Convert.ToBase64String(k.ExportSubjectPublicKeyInfo());
        lock (Keys) if (!Keys.Contains(key)) Keys.Add(key);
    }

    /// <param name="privateKey">base64 PKCS#8 of a P-256 key.</param>
    public static string Sign(string manifest, string privateKey)
    {
        using var k = ECDsa.Create();
        k.ImportPkcs8PrivateKey(Convert.FromBase64String(privateKey), out _);
        var bytes = Encoding.UTF8.GetBytes(manifest);
        // Written by hand: a JSON encoder escapes '+', and the manifest's base64 must appear exactly as it is.
        return $"{{\"manifest\":\"{Convert.ToBase64String(bytes)}\",\"sig\":\"{Convert.ToBase64String(k.SignData(bytes, HashAlgorithmName.SHA256))}\",\"key\":\"{Convert.ToBase64String(k.ExportSubjectPublicKeyInfo())}\"}}";
    }

    /// The manifest text when a trusted key signed exactly these bytes; else null and why: "unsigned", "unknown key" or "edited".
    internal static string? Verify(string signed, out string? problem)
    {
        string? manifest = null, sig = null, key = null;
        try
        {
            using var d = JsonDocument.Parse(signed);
            if (d.RootElement.ValueKind == JsonValueKind.Object)
                (manifest, sig, key) = (Str(d.RootElement, "manifest"), Str(d.RootElement, "sig"), Str(d.RootElement, "key"));
        }
        catch (JsonException) { }
        problem = "unsigned";
        if (manifest is null || sig is null || key is null) return null;
        problem = "unknown key";
        try
        {
            var spki = Convert.FromBase64String(key!);
            if (!TrustedKeys.Any(t => Convert.FromBase64String(t).AsSpan().SequenceEqual(spki))) return null;
            problem = "edited";
            using var k = ECDsa.Create();
            k.ImportSubjectPublicKeyInfo(spki, out _);
            var bytes = Convert.FromBase64String(manifest!);
            if (!k.VerifyData(bytes, Convert.FromBase64String(sig!), HashAlgorithmName.SHA256)) return null;
            problem = null;
            return Encoding.UTF8.GetString(bytes);
        }
        catch (Exception e) when (e is FormatException or CryptographicException) { return null; }
    }

    static string? Str(JsonElement o, string name) => o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
