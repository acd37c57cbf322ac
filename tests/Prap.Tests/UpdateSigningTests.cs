using System.Security.Cryptography;
using System.Text;
using Clip.Setup;
using Xunit;

namespace Prap.Tests;

public class UpdateSigningTests
{
    static string NewKey(out string publicKey)
    {
        using var k = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        publicKey = Convert.ToBase64String(k.ExportSubjectPublicKeyInfo());
        return Convert.ToBase64String(k.ExportPkcs8PrivateKey());
    }

    static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));

    [Fact]
    public void OnlyAnUneditedManifestSignedByATrustedKeyVerifies()
    {
        var manifest = "{\"version\":\"99.1.0\",\"url\":\"update.zip\",\"sha256\":\"" + new string('b', 64) + "\",\"notes\":\"Ünïcode + more\"}";
        var priv = NewKey(out var pub);
        var stranger = NewKey(out _);
        UpdateSigning.AddTrustedKey(pub);
        Assert.Contains(pub, UpdateSigning.TrustedKeys);
        Assert.True(UpdateSigning.TrustedKeys.Length >= 2);            // the built-in publisher key stays

        var signed = UpdateSigning.Sign(manifest, priv);
        Assert.Contains(B64(manifest), signed);
        Assert.Equal(manifest, UpdateSigning.Verify(signed, out var why));
        Assert.Null(why);

        Assert.Null(UpdateSigning.Verify(manifest, out why));
        Assert.Equal("unsigned", why);
        Assert.Null(UpdateSigning.Verify(UpdateSigning.Sign(manifest, stranger), out why));
        Assert.Equal("unknown key", why);

        var edited = signed.Replace(B64(manifest), B64(manifest.Replace(new string('b', 64), new string('A', 64))));
        Assert.NotEqual(signed, edited);
        Assert.Null(UpdateSigning.Verify(edited, out why));
        Assert.Equal("edited", why);
    }
}
