using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Clip.Ai;
using Clip.Library;

namespace Clip.Setup;

/// <summary>
/// Updates from a manifest signed by the publisher (see <see cref="UpdateSigning"/>), at &lt;CloudUrl&gt;/update/manifest.
/// Manifest: {"version":"1.2.0","notes":"…","url":"zip, absolute or relative to the manifest","sha256":"64 hex of the zip","action":"remove" (optional),"message":"… (optional, said on removal)"}
/// </summary>
public static class Updater
{
    public sealed class UpdateInfo
    {
        public string Version { get; init; } = "";
        public string Notes { get; init; } = "";
        /// The publisher withdrew this build: it removes itself.
        public bool IsRemove { get; init; }
        public string? Message { get; init; }
        internal Uri? Zip { get; init; }
        internal string Sha256 { get; init; } = "";
    }

    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// Why the last check found nothing usable (no server, unreachable, unsigned, unknown key, edited…); null when it was fine.
    public static string? LastProblem { get; private set; }

    /// The manifest's build when it is newer than this one (or a removal); null otherwise.
    public static async Task<UpdateInfo?> CheckAsync(string? manifestUrl = null)
    {
        LastProblem = null;
        var cloud = AiSettings.Load().CloudUrl;
        manifestUrl ??= string.IsNullOrWhiteSpace(cloud) ? null : cloud.TrimEnd('/') + "/update/manifest";
        if (manifestUrl is null) { LastProblem = "no update server is set"; return null; }
        string signed;
        try { signed = await Http.GetStringAsync(manifestUrl); }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or UriFormatException or InvalidOperationException)
        { LastProblem = "unreachable: " + e.Message; return null; }
        if (UpdateSigning.Verify(signed, out var why) is not { } text) { LastProblem = why; return null; }
        try
        {
            using var d = JsonDocument.Parse(text);
            string? S(string n) => d.RootElement.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            var u = new UpdateInfo
            {
                Version = S("version") ?? "", Notes = S("notes") ?? "", Message = S("message"), IsRemove = S("action") == "remove",
                Zip = S("url") is { } z ? new Uri(new Uri(manifestUrl), z) : null, Sha256 = S("sha256") ?? "",
            };
            if (u.IsRemove) return u;
            if (!System.Version.TryParse(u.Version, out var v)) { LastProblem = "the manifest has no version"; return null; }
            return Full(v) > Full(Installer.CurrentVersion) ? u : null;
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException or UriFormatException) { LastProblem = "unreadable manifest"; return null; }
    }

    /// "1.2" and "1.2.0.0" are the same build.
    static Version Full(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));

    /// Downloads the zip, checks it against the signed SHA-256 and unpacks it; returns the staging folder.
    public static async Task<string> DownloadAsync(UpdateInfo u)
    {
        if (u.Zip is null || !System.Version.TryParse(u.Version, out var v)) throw new InvalidDataException("The update names no download.");
        var root = Path.Combine(AppPaths.LocalData, "Updates");
        Directory.CreateDirectory(root);
        var zip = Path.Combine(root, "download.zip");
        using (var res = await Http.GetAsync(u.Zip, HttpCompletionOption.ResponseHeadersRead))
        {
            res.EnsureSuccessStatusCode();
            await using var f = File.Create(zip);
            await res.Content.CopyToAsync(f);
        }
        try
        {
            string hash;
            await using (var f = File.OpenRead(zip)) hash = Convert.ToHexString(await SHA256.HashDataAsync(f));
            if (!hash.Equals(u.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The download doesn't match the signed update, so it was not used.");
            var staged = Path.Combine(root, Full(v).ToString());
            if (Directory.Exists(staged)) Directory.Delete(staged, true);
            ZipFile.ExtractToDirectory(zip, staged);
            return staged;
        }
        finally { File.Delete(zip); }
    }

    /// Once Prap has exited, the staged build is mirrored over this one (files it lacks are deleted; the data folder never) and Prap starts again.
    public static void ApplyOnExit(string staged, string arguments)
    {
        var install = AppContext.BaseDirectory.TrimEnd('\\', '/');
        var exe = Path.Combine(install, Path.GetFileName(Environment.ProcessPath ?? "Prap.exe"));
        PowerShell($$"""
            Wait-Process -Id {{Environment.ProcessId}} -ErrorAction SilentlyContinue
            robocopy {{Q(staged)}} {{Q(install)}} /MIR /XD {{Q(AppPaths.LocalData.TrimEnd('\\', '/'))}} /R:10 /W:1 /NP /NFL /NDL /NJH /NJS | Out-Null
            if ($LASTEXITCODE -lt 8) { Remove-Item -LiteralPath {{Q(staged)}} -Recurse -Force -ErrorAction SilentlyContinue }
            Start-Process -FilePath {{Q(exe)}}{{(arguments.Length > 0 ? " -ArgumentList " + Q(arguments) : "")}}
            """)?.Dispose();
    }

    /// A hidden PowerShell running this script; elevated asks for administrator approval (throws Win32Exception when refused).
    internal static Process? PowerShell(string script, bool elevated = false) => Process.Start(new ProcessStartInfo("powershell.exe",
        "-NoProfile -NonInteractive -ExecutionPolicy Bypass -WindowStyle Hidden -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(script)))
    { UseShellExecute = elevated, Verb = elevated ? "runas" : "", CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden });

    /// A PowerShell single-quoted string.
    internal static string Q(string s) => "'" + s.Replace("'", "''") + "'";
}
