using System.Text.Json;
using Microsoft.Win32;

namespace Clip.Share;

/// The synced folders of the cloud clients installed here, read from where each
/// client records its folder; a file saved into one appears on every device.
public static class CloudFolders
{
    public sealed record Folder(string Name, string Path);

    public static List<Folder> Detect()
    {
        var found = new List<Folder>();
        void Add(string name, string? path)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            path = System.IO.Path.GetFullPath(path.Trim());
            if (Directory.Exists(path) && !found.Any(f => string.Equals(f.Path.TrimEnd('\\'), path.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)))
                found.Add(new Folder(name, path));
        }

        // OneDrive: one key per signed-in account (Personal, Business1, Business2…).
        using (var accounts = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\OneDrive\Accounts"))
            foreach (var a in accounts?.GetSubKeyNames() ?? [])
            {
                using var k = accounts!.OpenSubKey(a);
                var org = k?.GetValue("DisplayName") as string;
                Add(a.StartsWith("Business") && !string.IsNullOrWhiteSpace(org) ? "OneDrive - " + org : "OneDrive", k?.GetValue("UserFolder") as string);
            }
        Add("OneDrive", Environment.GetEnvironmentVariable("OneDrive"));

        // Dropbox: info.json names the personal and the business folder.
        foreach (var root in new[] { Environment.SpecialFolder.ApplicationData, Environment.SpecialFolder.LocalApplicationData })
        {
            var info = System.IO.Path.Combine(Environment.GetFolderPath(root), "Dropbox", "info.json");
            if (File.Exists(info) && Json(() => File.ReadAllText(info)) is { ValueKind: JsonValueKind.Object } j)
                foreach (var p in j.EnumerateObject())
                    if (p.Value.ValueKind == JsonValueKind.Object && p.Value.TryGetProperty("path", out var dp))
                        Add(p.Name == "business" ? "Dropbox (work)" : "Dropbox", dp.GetString());
        }

        // Google Drive for desktop: a drive letter per account (PerAccountPreferences) or the default
        // mount point; the files are under "My Drive". The older Backup and Sync used a plain folder.
        using (var g = Registry.CurrentUser.OpenSubKey(@"Software\Google\DriveFS"))
        {
            var mounts = new List<string?> { g?.GetValue("DefaultMountPoint") as string };
            if (g?.GetValue("PerAccountPreferences") is string prefs && Json(() => prefs) is { ValueKind: JsonValueKind.Object } j
                && j.TryGetProperty("per_account_preferences", out var list) && list.ValueKind == JsonValueKind.Array)
                foreach (var e in list.EnumerateArray())
                    if (e.TryGetProperty("value", out var v) && v.TryGetProperty("mount_point_path", out var mp)) mounts.Insert(0, mp.GetString());
            foreach (var m in mounts.Where(m => !string.IsNullOrWhiteSpace(m)))
            {
                var root = m!.Length <= 2 ? m.TrimEnd(':') + @":\" : m;
                Add("Google Drive", System.IO.Path.Combine(root, "My Drive"));
            }
        }
        Add("Google Drive", System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Google Drive"));
        return found;
    }

    /// A client's settings file may be half-written while it saves: then it counts as absent.
    static JsonElement? Json(Func<string> read)
    {
        try { using var d = JsonDocument.Parse(read()); return d.RootElement.Clone(); }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException) { return null; }
    }
}
