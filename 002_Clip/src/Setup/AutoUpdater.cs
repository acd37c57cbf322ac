using System.Runtime.InteropServices;
using System.Windows;
using Clip.Ai;
using Clip.Ui;

namespace Clip.Setup;

/// <summary>
/// The quiet update checks. With AutoUpdate on a newer build downloads and waits, unannounced, for a moment nobody is using
/// Prap; off, a balloon says so once per version and again a week later. A signed removal removes this build.
/// </summary>
public sealed class AutoUpdater(CaptureService service)
{
    static readonly TimeSpan Idle = TimeSpan.FromMinutes(5), RemindAgain = TimeSpan.FromDays(7);

    /// Replaces installing and restarting (staged folder, arguments): the self-test records it instead of ending the process.
    public static Action<string, string>? ApplyHook { get; set; }
    /// Stands in for the time since the last key or mouse input.
    public static TimeSpan? IdleOverride { get; set; }
    /// Replaces the uninstall a signed removal asks for.
    public static Action<Updater.UpdateInfo>? RemoveHook { get; set; }

    /// A downloaded, checked and unpacked build waiting to be installed.
    public string? Staged { get; private set; }
    string? _stagedVersion;

    /// What it did: "downloaded", "reminded", "reminded recently", "removed", "up to date", "download failed: …", or why the manifest was ignored.
    public async Task<string> CheckAsync(string? manifestUrl)
    {
        var u = await Updater.CheckAsync(manifestUrl);
        if (u is null) return Updater.LastProblem ?? "up to date";
        if (u.IsRemove) { Remove(u); return "removed"; }
        var s = AiSettings.Load();
        if (s.AutoUpdate)
        {
            if (_stagedVersion == u.Version && Directory.Exists(Staged)) return "downloaded";
            try { (Staged, _stagedVersion) = (await Updater.DownloadAsync(u), u.Version); }
            catch (Exception e) { return "download failed: " + e.Message; }
            return "downloaded";
        }
        if (s.UpdateRemindedVersion == u.Version && s.UpdateRemindedAt is { } at && DateTime.UtcNow - at.ToUniversalTime() < RemindAgain)
            return "reminded recently";
        (s.UpdateRemindedVersion, s.UpdateRemindedAt) = (u.Version, DateTime.UtcNow);
        s.Save();
        service.Balloon(string.Format(L.T("Prap {0} is available"), u.Version), L.T("Click to see what's new and install it."), () => _ = service.CheckUpdatesAsync(true));
        return "reminded";
    }

    /// Installs the staged build now if this is a quiet moment: restarts with --background.
    public bool ApplyIfIdle()
    {
        if (Staged is not { } staged || !Directory.Exists(staged) || !QuietMoment(out _)) return false;
        Staged = _stagedVersion = null;
        if (ApplyHook is { } hook) hook(staged, "--background");
        else { Updater.ApplyOnExit(staged, "--background"); Application.Current.Shutdown(); }
        return true;
    }

    /// Nobody is at the keyboard for a while and no window of Prap is open but the capture bar and the library.
    public bool QuietMoment(out string why)
    {
        var idle = IdleOverride ?? LastInput();
        if (idle < Idle) { why = $"in use (last input {idle.TotalSeconds:0} s ago)"; return false; }
        var open = Application.Current?.Windows.OfType<Window>()
            .FirstOrDefault(w => w.IsVisible && w is not CaptureWindow and not Toast && w.GetType().Name != "LibraryWindow");
        why = open is null ? "idle" : $"a window is open ({(string.IsNullOrEmpty(open.Title) ? open.GetType().Name : open.Title)})";
        return open is null;
    }

    /// The publisher withdrew this build: say so, drop the login entry and shortcuts, delete the program once it has exited.
    void Remove(Updater.UpdateInfo u)
    {
        if (RemoveHook is { } hook) { hook(u); return; }
        Prompt.Ask(null, u.Message ?? L.T("This version of Prap has been withdrawn and will now be removed. Your captures stay on this PC."),
            MessageBoxButton.OK, MessageBoxImage.Information);
        Dialogs.SetStartup(false);
        var install = AppContext.BaseDirectory.TrimEnd('\\', '/');
        Updater.PowerShell($$"""
            Wait-Process -Id {{Environment.ProcessId}} -ErrorAction SilentlyContinue
            $shell = New-Object -ComObject WScript.Shell
            Get-ChildItem -LiteralPath ([Environment]::GetFolderPath('Programs')), ([Environment]::GetFolderPath('Desktop')) -Filter *.lnk -Recurse -ErrorAction SilentlyContinue |
              Where-Object { $shell.CreateShortcut($_.FullName).TargetPath -like ({{Updater.Q(install)}} + '\*') } | Remove-Item -Force
            Remove-Item -LiteralPath {{Updater.Q(install)}} -Recurse -Force -ErrorAction SilentlyContinue
            """)?.Dispose();
        Application.Current.Shutdown();
    }

    static TimeSpan LastInput()
    {
        var li = new LastInputInfo { Size = (uint)Marshal.SizeOf<LastInputInfo>() };
        return GetLastInputInfo(ref li) ? TimeSpan.FromMilliseconds(unchecked((uint)Environment.TickCount - li.Time)) : TimeSpan.Zero;
    }

    [StructLayout(LayoutKind.Sequential)] struct LastInputInfo { public uint Size, Time; }
    [DllImport("user32.dll")] static extern bool GetLastInputInfo(ref LastInputInfo info);
}
