namespace Clip;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Clip.Ai;

public static partial class SelfTestAll
{
    /// What the program showed, opened and will save to while Prompt.Testing is on (Prompt and Dialogs record here).
    internal static readonly List<string> Texts = new(), Shell = new();
    internal static string? _nextSave;
    internal static string _dir = "";

    // ----- 12: updates --------------------------------------------------

    static async Task<(bool ok, string info)> UpdateTrust()
    {
        if (!up)
            return (false, "server didn't start");

        // Must FAIL: a manifest nobody signed, and one signed by someone else.
        Write(Body(""));
        var unsignedIgnored = await Setup.Updater.CheckAsync(url) is null;
        var unsignedWhy = Setup.Updater.LastProblem;
        Write(Setup.UpdateSigning.Sign(Body(""), strangerPriv));
        var otherIgnored = await Setup.Updater.CheckAsync(url) is null;
        var otherWhy = Setup.Updater.LastProblem;

        // An edited manifest carries the signature of the old one — it no longer
        // matches and is ignored.
        var good = Setup.UpdateSigning.Sign(Body(""), priv);
        var tampered = good.Replace(
            Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(Body(""))),
            Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(
                Body("").Replace(sha, new string('A', 64)))));
        Write(tampered);
        var editedIgnored = await Setup.Updater.CheckAsync(url) is null;

        Write(good);
        var accepted = await Setup.Updater.CheckAsync(url);
        var trusted = Setup.UpdateSigning.TrustedKeys.Length > 0;

        var ok = unsignedIgnored && otherIgnored && editedIgnored
              && accepted?.Version == "99.1.0" && trusted;
        return (ok, $"unsigned ignored={unsignedIgnored} ({unsignedWhy}), "
                  + $"other key ignored={otherIgnored} ({otherWhy}), "
                  + $"edited ignored={editedIgnored}, signed found={accepted?.Version}, "
                  + $"publisher key built in={trusted}");
    }

    // The auto-updater: a signed newer build is downloaded and unpacked, no extra
    // notice is shown, it waits while the PC is in use or a window is open, and
    // installs when idle by restarting with --background.
    static async Task<(bool ok, string info)> AutoUpdate()
    {
        var s = Clip.Ai.AiSettings.Load();
        s.AutoUpdate = true;
        s.Save();

        var notices = svc.Notices;
        var result = await updater.CheckAsync(url);
        var staged = updater.Staged is not null
            && File.ReadAllText(Path.Combine(updater.Staged, "Prap.exe")) == "new build";

        // Restarting the updated build would end this process. Swap it for a
        // record; record the arguments.
        var applied = new List<string>();
        Setup.AutoUpdater.ApplyHook = (_, args) => applied.Add(args);

        Setup.AutoUpdater.IdleOverride = TimeSpan.FromSeconds(5);    // "typing" right now
        var waitedForIdle = updater.ApplyIfIdle() == false;

        // A window left open says the person is still there, so it waits.
        var stale = new Window { Width = 200, Height = 100, ShowActivated = false, Left = -3000 };
        stale.Show();
        Setup.AutoUpdater.IdleOverride = TimeSpan.FromHours(1);
        var quiet = updater.QuietMoment(out var whyWaited);
        stale.Close();

        var visible = Application.Current.Windows.OfType<Window>()
            .Where(w => w.IsVisible && w is not CaptureWindow && w.GetType().Name != "LibraryWindow")
            .ToList();
        foreach (var w in visible) w.Hide();
        var applyNow = updater.ApplyIfIdle();
        foreach (var w in visible) w.Show();

        var ok = result == "downloaded" && staged
              && svc.Notices == notices
              && waitedForIdle
              && !quiet                                       // a window that is open waits
              && applyNow                                     // nothing open → the install runs
              && applied.Count == 1
              && applied[0].Contains("--background");
        return (ok, $"{result}, unpacked+verified={staged}, "
                  + $"notices={svc.Notices - notices}, waited while the PC was in use={waitedForIdle}, "
                  + $"waited while a window was open={!quiet} ({whyWaited}), "
                  + $"installed when idle={applyNow} → restart "
                  + $"\"{applied.FirstOrDefault()}\"");
    }

    static async Task<(bool ok, string info)> UpdateReminder()
    {
        var s = Clip.Ai.AiSettings.Load();
        s.AutoUpdate = false;
        s.UpdateRemindedAt = null;
        s.UpdateRemindedVersion = null;
        s.Save();

        var notices = svc.Notices;
        var first = await updater.CheckAsync(url);
        var second = await updater.CheckAsync(url);

        s = Clip.Ai.AiSettings.Load();
        s.UpdateRemindedAt = DateTime.Now.AddDays(-8);
        s.Save();
        var third = await updater.CheckAsync(url);

        var ok = first == "reminded" && second == "reminded recently"
              && third == "reminded"
              && svc.Notices == notices + 2;    // one on check, one a week later
        return (ok, $"first={first}, again right away={second}, a week later={third}, "
                  + $"notices shown={svc.Notices - notices}");
    }

    // A server may tell a build to remove itself. A removal signed with another
    // key must be ignored; one signed with the publisher key is acted on.
    static async Task<(bool ok, string info)> ServerRemoval()
    {
        var removed = new List<string>();
        Setup.AutoUpdater.RemoveHook = u => removed.Add(u.Message ?? "");

        Write(Setup.UpdateSigning.Sign(
            Body(",\"action\":\"remove\",\"message\":\"Retired\""), strangerPriv));
        var fake = await updater.CheckAsync(url);

        Write(Setup.UpdateSigning.Sign(
            Body(",\"action\":\"remove\",\"message\":\"Retired\""), priv));
        var real = await updater.CheckAsync(url);

        Write(Setup.UpdateSigning.Sign(Body(""), priv));

        var ok = fake != "removed" && real == "removed"
              && removed.SequenceEqual(["Retired"]);
        return (ok, $"wrong key → {fake}; signed → {real}");
    }

    // An old install with a file the new build no longer has.
    static void SeedOldInstall()
    {
        Directory.CreateDirectory(target);
        File.WriteAllText(Path.Combine(target, "Prap.exe"), "v1");
        File.WriteAllText(Path.Combine(target, "old-only.dll"), "x");
    }

    static bool RecordStart(string exe, string args)
    {
        startedWith = args;
        return true;
    }

    // ----- accounts -----------------------------------------------------

    // Follows the sign-in link like a browser would.
    static void OpenLink(string u)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                lastPage = await browser.GetStringAsync(u);
            }
            catch (Exception e)
            {
                lastPage = e.Message;
            }
        });
    }

    static void UseMockCloud(Clip.Ai.AiSettings st)
    {
        st.CloudUrl = sb.Url;
    }

    // An expired access token is renewed with the refresh token, and the
    // refresh token rotates.
    static async Task<(bool ok, string info)> AccountSignIn()
    {
        var first = await Setup.Account.SendEmailAsync("test.person@example.com");
        first.Item1?.Dispose();
        await Setup.Account.VerifyCodeAsync("test.person@example.com", sb.LastEmail!.Value.Item3);
        await Setup.Account.ConfirmAsync("Test", "Person");

        sb.ExpireAccessTokens();
        var renewed = await Setup.Account.RefreshAsync();
        var ok = renewed && Setup.Account.SignedIn && Setup.Account.Current?.FirstName == "Test";
        var before = Clip.Ai.AiSettings.Load().AccountToken;
        sb.ExpireAccessTokens();
        await Setup.Account.RefreshAsync();
        var rotated = Clip.Ai.AiSettings.Load().AccountToken != before && Setup.Account.SignedIn;

        await Setup.Account.SignOutAsync();
        var signedOut = !Setup.Account.SignedIn && sb.Logouts == 1;
        return (ok && rotated && signedOut, $"renewed after expiry={ok}, refresh token rotated={rotated}, sign out={signedOut}");
    }

    // The email step, the link signs in and goes to names (empty, because this
    // is a new person), then the names are saved on the account.
    static async Task<(bool ok, string info)> AccountWindow()
    {
        Setup.AccountWindow.EnsureAllowed();
        var w = Setup.AccountWindow.Open!;
        w.EmailBox.Text = "ana.smith@example.com";
        await w.SendEmailAsync();
        var stepped = w.Shown == Setup.AccountWindow.Step.Email
            && sb.LastEmail?.Item1 == "ana.smith@example.com";
        await Settle();
        Shot(w, "account-email.png");

        OpenLink(sb.LastEmail!.Value.Item2);
        await Until<object>(() => w.Shown == Setup.AccountWindow.Step.Confirm ? (object?)true : null, 8000);
        var confirmed = w.Shown == Setup.AccountWindow.Step.Confirm;

        w.FirstName.Text = "Ana";
        w.LastName.Text = "Smith";
        await w.ConfirmAsync();
        var who = Setup.Account.Current;
        var ok = stepped && confirmed
            && who?.Email == "ana.smith@example.com" && who.FirstName == "Ana" && who.Provider == "email";
        return (ok, $"\"Check your email\" step={stepped}, link signed in → name step (empty for a new person)={confirmed}, account {who?.FirstName} {who?.LastName} <{who?.Email}>");
    }

    // A wrong code is refused and says why; the right one signs in, and settings
    // then lists the account.
    static async Task<(bool ok, string info)> AccountCodeSignIn()
    {
        await Setup.Account.SignOutAsync();
        Setup.AccountWindow.EnsureAllowed();
        var w = Setup.AccountWindow.Open!;
        w.EmailBox.Text = "ana.smith@example.com";
        await w.SendEmailAsync();

        w.CodeBox.Text = "000000";
        await w.VerifyCodeAsync();
        var wrong = w.Shown == Setup.AccountWindow.Step.Email
            && w.Status.Text.Contains("didn't work");

        w.CodeBox.Text = sb.LastEmail!.Value.Item3;
        await w.VerifyCodeAsync();
        await Settle();
        var closed = !w.IsVisible && Setup.Account.SignedIn;

        Dialogs.WakeTaskHook = _ => { };
        var sw = new SettingsWindow(null, svc);
        sw.Show();
        await Settle();
        var listed = sw.AccountPanel.Visibility == Visibility.Visible
            && sw.AccountText.Text.Contains("ana.smith@example.com")
            && sw.AccountDelete.Visibility == Visibility.Visible;
        sw.Close();
        Dialogs.WakeTaskHook = null;

        return (wrong && closed && listed, $"wrong code refused={wrong}, right code signed in (no second name check)={closed}, settings shows it={listed}");
    }

    static async Task<(bool ok, string info)> AccountDelete()
    {
        var result = await Setup.Account.DeleteAsync();
        var ok = result is null && !sb.Users.ContainsKey("ana.smith@example.com")
            && !Setup.Account.SignedIn && !Setup.Account.Allowed;
        return (ok, $"{result ?? "deleted"}, still on the server={sb.Users.ContainsKey("ana.smith@example.com")}, signed in={Setup.Account.SignedIn}");
    }

    // A confirmation more than a year old asks again on the next capture.
    static async Task<(bool ok, string info)> AccountRefresh()
    {
        sb.Users["ana.smith@example.com"].ConfirmedAt = DateTime.UtcNow.AddDays(-400);
        await Setup.Account.RefreshAsync();
        var due = Setup.Account.NeedsConfirm;
        await svc.Run(CaptureMode.Image, false);
        await Settle();
        var w = Setup.AccountWindow.Open;
        var asked = w is not null
            && w.Shown == Setup.AccountWindow.Step.Confirm
            && w.Title2.Text == "Is this still you?";
        if (w is not null) { Shot(w, "account-yearly.png"); await w.ConfirmAsync(); }

        return (due && asked && !Setup.Account.NeedsConfirm && Setup.AccountWindow.EnsureAllowed(), $"due={due}, asked={asked}, done={!Setup.Account.NeedsConfirm}");
    }

    static async Task<(bool ok, string info)> AccountRefreshRules()
    {
        // Unreachable server: keeps the saved value, and the window still opens.
        Configure(a => { a.CloudUrl = "http://127.0.0.1:9"; a.AccountVerifiedAt = DateTime.Now.AddDays(-13); });
        var kept = await Setup.Account.RefreshAsync();
        var allowed = Setup.Account.Allowed && Setup.Account.SignedIn;

        // Past the grace period it asks again.
        Configure(a => a.AccountVerifiedAt = DateTime.Now.AddDays(-15));
        var over = !Setup.Account.Allowed;
        Configure(a => { a.CloudUrl = sb.Url; a.AccountVerifiedAt = DateTime.Now; });

        return (!kept && allowed && over, $"server unreachable={!kept}, day 13 still works={allowed}, day 15 asks again={over}");
    }

    static void ResetAccount(Clip.Ai.AiSettings a)
    {
        a.CloudUrl = null;
        a.FirstRunAt = keepFirstRun;
        a.AccountToken = null;
        a.AccountEmail = null;
        a.AccountFirstName = null;
        a.AccountLastName = null;
        a.AccountProvider = null;
        a.AccountVerifiedAt = null;
        a.AccountNeedsConfirm = false;
    }

    // ----- waits --------------------------------------------------------

    static object? ThreeMoreTimeLapses()
    {
        if (library.Search("time-lapse", 500, null, null, null, null, null, "newest")
                .Count(i => i.IsImage) < before + 3)
            return null;
        return true;
    }

    static object? AskReady()
    {
        if (!lib.AskBtn.IsEnabled || lib.LastSemantic is null)
            return null;
        return true;
    }

    // ----- shell --------------------------------------------------------

    static void LoadThumbnail()
    {
        var iid = new Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b");
        hr = SHCreateItemFromParsingName(file, IntPtr.Zero, ref iid, out IShellItemImageFactory factory);
        if (hr == 0)
            hr = factory.GetImage(new NativeSize { cx = 256, cy = 256 }, 8, out hbmp);    // thumbnail only
    }

    static string ReadField(string field)
    {
        return (string)handler.GetType().GetMethod("Get")!
            .Invoke(handler, new object?[] { keyType.GetField(field)!.GetValue(null) })!;
    }

    static void CountClick(object sender, RoutedEventArgs e)
    {
        clicks++;
    }
}
