using System.Security.Cryptography;
using System.Text;

namespace Clip.Ai;

/// <summary>Tokens in settings.json, encrypted for this Windows user (DPAPI), so the file alone is useless elsewhere.</summary>
public static class Secrets
{
    public static string? Protect(string? plain) => string.IsNullOrWhiteSpace(plain) ? null
        : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plain.Trim()), null, DataProtectionScope.CurrentUser));

    /// <summary>Null when blank or unreadable (another user's or PC's secret).</summary>
    public static string? Unprotect(string? stored)
    {
        if (string.IsNullOrWhiteSpace(stored)) return null;
        try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(stored), null, DataProtectionScope.CurrentUser)); }
        catch (Exception e) when (e is FormatException or CryptographicException) { return null; }
    }
}
