namespace Clip;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Clip.Ai;
using Clip.Editor;
using Clip.Library;
using Clip.Model;
using Clip.Ui;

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

    // ----- the self-test's own part: fixtures, mock servers and the helpers the checks use -----

    static ClipLibrary library = null!;
    static LibraryWindow lib = null!;
    static CaptureService svc = null!;
    static Setup.AutoUpdater updater = null!;
    static MockCloud sb = null!;
    static LoopServer? updateServer;
    static FakeServer aiServer = null!;
    static bool up;
    static string url = "", sha = "", priv = "", strangerPriv = "", target = "", file = "", manifest = "";
    static string? startedWith, lastPage;
    static readonly HttpClient browser = new();
    static DateTime? keepFirstRun;
    static int before, hr, clicks;
    static nint hbmp;
    static object handler = null!;
    static Type keyType = null!;
    static readonly List<OcrWord> Words = [];

    /// A work folder of its own: settings, captures and local data all live under dir, never the user's.
    static void Prepare(string dir)
    {
        Texts.Clear(); Shell.Clear();
        AiSettings.Path = Path.Combine(dir, "settings.json");
        AppPaths.LocalData = Path.Combine(dir, "local");
        AppPaths.CapturesDir = Path.Combine(dir, "captures");
        if (File.Exists(AiSettings.Path)) File.Delete(AiSettings.Path);
        Prompt.Testing = true;
        CaptureService.KeepVisible = _ => true;
        File.WriteAllBytes(Path.Combine(dir, "in.png"), ClipFile.EncodePng(BillingPage()));
        aiServer = new FakeServer();
        Configure(a => { a.Provider = "custom"; a.CustomBaseUrl = aiServer.Url; a.CustomApiKey = "test"; a.CustomModel = "mock-model"; });
        keepFirstRun = AiSettings.Load().FirstRunAt;
        library = new ClipLibrary();
        svc = new CaptureService(library);
        updater = new Setup.AutoUpdater(svc);
        target = Path.Combine(dir, "install");
        SeedOldInstall();
    }

    /// The fixture: a billing page with a declined card, drawn here so the words and their boxes are known.
    static BitmapSource BillingPage()
    {
        Words.Clear();
        var v = new DrawingVisual();
        using (var dc = v.RenderOpen())
        {
            dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, 1440, 900));
            dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(0x1f, 0x3a, 0x5f)), null, new Rect(0, 0, 1440, 70));
            void Line(string text, double x, double y, double size, Brush brush)
            {
                foreach (var w in text.Split(' '))
                {
                    var ft = new FormattedText(w, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), size, brush, 1);
                    dc.DrawText(ft, new Point(x, y));
                    Words.Add(new OcrWord(w, x, y, ft.Width, ft.Height));
                    x += ft.Width + size / 3;
                }
            }
            Line("Acme Console — Billing", 30, 18, 26, Brushes.White);
            Line("Billing", 60, 110, 40, Brushes.Black);
            Line("Your card was declined. Try another card or contact your bank.", 60, 190, 24, Brushes.DarkRed);
            Line("Card 4111 1111 1111 1111 expires 04/29", 60, 260, 22, Brushes.Black);
            Line("Billing email ana.smith@example.com phone +1 415 555 0134", 60, 320, 22, Brushes.Black);
            Line("API key sk_live_51Hx9QbT2eZvKYlo2C8ab3Xq", 60, 380, 22, Brushes.Black);
        }
        var bmp = new RenderTargetBitmap(1440, 900, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(v); bmp.Freeze();
        return bmp;
    }

    /// The fixture as a capture of that page, as the browser capture would make it.
    static ClipDocument Open(string path)
    {
        var img = BitmapFrame.Create(new MemoryStream(File.ReadAllBytes(path)), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        var doc = new ClipDocument { Original = img };
        doc.Meta.App = "msedge"; doc.Meta.WindowTitle = "Billing · Acme Console"; doc.Meta.Url = "https://console.acme.example/billing";
        doc.Meta.CapturedAt = DateTime.Now; doc.Meta.OcrWords = [.. Words];
        doc.Meta.OcrText = string.Join(" ", Words.Select(w => w.Text));
        ClipFile.Save(doc, AppPaths.NewCapturePath(doc.Meta.CapturedAt));
        library.Upsert(doc);
        return doc;
    }

    static void Configure(Action<AiSettings> change) { var s = AiSettings.Load(); change(s); s.Save(); }

    static void Click(ButtonBase b) =>
        typeof(ButtonBase).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(b, null);

    static void Press(Window w, Key key)
    {
        var src = PresentationSource.FromVisual(w);
        foreach (var e in new[] { Keyboard.PreviewKeyDownEvent, Keyboard.KeyDownEvent })
            w.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice, src!, 0, key) { RoutedEvent = e });
    }

    static IEnumerable<DependencyObject> All(DependencyObject root) =>
        new[] { root }.Concat(LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>().SelectMany(All));

    static RadioButton Radio(Window w, string tag) => All(w).OfType<RadioButton>().First(r => tag.Equals(r.Tag));

    static Button? FindButtonByIcon(Window w, string icon) =>
        All(w).OfType<Button>().FirstOrDefault(b => icon.Equals(b.Tag) || b.Content is FrameworkElement { Tag: string t } && t == icon);

    /// The button whose Click runs the named handler, read from WPF's own handler store.
    static Button? FindButtonByHandler(Window w, string handlerName) => All(w).OfType<Button>().FirstOrDefault(b =>
    {
        var store = typeof(UIElement).GetProperty("EventHandlersStore", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(b);
        var hs = store?.GetType().GetMethod("GetRoutedEventHandlers")!.Invoke(store, [ButtonBase.ClickEvent]) as RoutedEventHandlerInfo[];
        return hs?.Any(h => h.Handler.Method.Name == handlerName) == true;
    });

    static string TextOf(DependencyObject d) => d is ContentControl { Content: string s } ? s
        : string.Join(" ", All(d).OfType<TextBlock>().Select(t => t.Text).Where(t => t.Length > 0));

    static void Drag(EditorSurface s, Point from, Point to)
    {
        s.Down(from);
        for (var i = 1; i <= 4; i++) s.MoveTo(from + (to - from) * (i / 4.0));
        s.Up(to);
    }

    static async Task<T?> Until<T>(Func<T?> probe, int timeoutMs) where T : class
    {
        var end = DateTime.Now.AddMilliseconds(timeoutMs);
        for (T? v; ; await Task.Delay(50))
            if ((v = probe()) is not null || DateTime.Now > end) return v;
    }

    static async Task Settle()
    {
        await Application.Current.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ContextIdle);
        await Task.Delay(100);
    }

    static ContextMenu? _menu;
    static int _menuAt;
    /// Works down the menu from the item used last: clicks it, and moves on to the next item while the
    /// wanted effect (done) doesn't show in time (ms, but at least 2 s: an upload or a PDF takes longer). So repeated
    /// items (Export, once per format) are clicked again.
    static async Task<bool> Settle(ContextMenu menu, Func<bool> done, int ms)
    {
        if (menu != _menu) { _menu = menu; _menuAt = 0; }
        var items = menu.Items.OfType<MenuItem>().ToList();
        for (; _menuAt < items.Count; _menuAt++)
        {
            items[_menuAt].RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            if (await Until<object>(() => done() ? true : null, Math.Max(ms, 2000)) is not null) return true;
        }
        return false;
    }

    static bool Magic(string path, string ext)
    {
        var b = File.ReadAllBytes(path).Take(4).ToArray();
        return ext switch
        {
            "png" => b.SequenceEqual(new byte[] { 0x89, 0x50, 0x4E, 0x47 }),
            "jpg" => b[0] == 0xFF && b[1] == 0xD8,
            "pdf" => b.SequenceEqual("%PDF"u8.ToArray()),
            "gif" => b.SequenceEqual("GIF8"u8.ToArray()),
            "tif" => b.SequenceEqual(new byte[] { 0x49, 0x49, 0x2A, 0 }) || b.SequenceEqual(new byte[] { 0x4D, 0x4D, 0, 0x2A }),
            _ => false,
        };
    }

    static void Shot(Window w, string name)
    {
        w.UpdateLayout();
        var bmp = new RenderTargetBitmap(Math.Max(1, (int)w.ActualWidth), Math.Max(1, (int)w.ActualHeight), 96, 96, PixelFormats.Pbgra32);
        bmp.Render(w);
        File.WriteAllBytes(Path.Combine(_dir, name), ClipFile.EncodePng(bmp));
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = true)]
    static extern int SHCreateItemFromParsingName(string path, IntPtr pbc, ref Guid riid, out IShellItemImageFactory item);

    [ComImport, Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IShellItemImageFactory { [PreserveSig] int GetImage(NativeSize size, int flags, out nint phbm); }

    [StructLayout(LayoutKind.Sequential)]
    struct NativeSize { public int cx, cy; }

    /// The update server: the manifest Write puts there, and the signed build it points at (a zip holding Prap.exe).
    static void StartUpdateServer()
    {
        var ms = new MemoryStream();
        using (var z = new ZipArchive(ms, ZipArchiveMode.Create, true))
            using (var w = new StreamWriter(z.CreateEntry("Prap.exe").Open())) w.Write("new build");
        var zip = ms.ToArray();
        sha = Convert.ToHexString(SHA256.HashData(zip)).ToLowerInvariant();
        updateServer = new LoopServer(r => r.Path.EndsWith("update.zip") ? (200, "application/zip", zip)
            : (200, "application/json", Encoding.UTF8.GetBytes(manifest)));
        url = updateServer.Url + "/update/manifest";
        string NewKey() { using var k = ECDsa.Create(ECCurve.NamedCurves.nistP256); return Convert.ToBase64String(k.ExportPkcs8PrivateKey()); }
        priv = NewKey(); strangerPriv = NewKey();
        using (var k = ECDsa.Create()) { k.ImportPkcs8PrivateKey(Convert.FromBase64String(priv), out _); Setup.UpdateSigning.AddTrustedKey(Convert.ToBase64String(k.ExportSubjectPublicKeyInfo())); }
        up = true;
    }

    static void Write(string text) => manifest = text;
    static string Body(string extra) => $"{{\"version\":\"99.1.0\",\"notes\":\"Faster captures\",\"url\":\"update.zip\",\"sha256\":\"{sha}\"{extra}}}";

    /// Explorer's side: ClipShell's property handler, loaded from its own assembly, reads a saved capture; the thumbnail
    /// comes through the shell (it needs the extension registered with --register-search).
    static (bool ok, string info) ExplorerExtension(ClipDocument doc)
    {
        file = doc.FilePath;
        try
        {
            keyType = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "ClipShell.dll")).GetType("Clip.Shell.ClipPropertyHandler")!;
            handler = Activator.CreateInstance(keyType)!;
            Marshal.ThrowExceptionForHR(SHCreateStreamOnFileEx(file, 0, 0, false, IntPtr.Zero, out var stream));
            keyType.GetMethod("Initialize")!.Invoke(handler, [stream, 0u]);
        }
        catch (Exception e) { return (false, "property handler: " + e.GetBaseException().Message); }
        var title = ReadField("Title");
        var ok = title == doc.DisplayTitle && ReadField("Company") == doc.Meta.App && ReadField("Comment").Length > 0;
        LoadThumbnail();
        return (ok && hr == 0 && hbmp != 0, $"Explorer reads title \"{title}\", company {ReadField("Company")}; thumbnail hr=0x{hr:X8}");
    }

    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
    static extern int SHCreateStreamOnFileEx(string file, uint mode, uint attributes, bool create, IntPtr template, out System.Runtime.InteropServices.ComTypes.IStream stream);

    /// The update, account and Explorer checks, run after the editor and library ones.
    static async Task<List<(bool ok, string notes)>> MoreChecks(ClipDocument doc)
    {
        StartUpdateServer();
        using var cloud = sb = new MockCloud();
        Configure(a => { ResetAccount(a); a.FirstRunAt = keepFirstRun = DateTime.Now.AddDays(-10); a.CloudUrl = sb.Url; });
        svc.Gate = Setup.AccountWindow.EnsureAllowed;
        var checks = new Func<Task<(bool, string)>>[] { UpdateTrust, AutoUpdate, UpdateReminder, ServerRemoval,
            AccountSignIn, AccountWindow, AccountCodeSignIn, AccountRefresh, AccountRefreshRules, AccountDelete };
        var results = new List<(bool, string)>();
        foreach (var check in checks)
            try { results.Add(await check()); }
            catch (Exception e) { results.Add((false, check.Method.Name + " threw " + e.GetBaseException().Message)); }
        Configure(ResetAccount);
        updateServer?.Dispose(); aiServer.Dispose();
        results.Add(ExplorerExtension(doc));
        return results;
    }
}

/// A small HTTP/1.1 server on 127.0.0.1 only, for the self-test's mock servers: one request a connection.
sealed class LoopServer : IDisposable
{
    public sealed record Request(string Method, string Path, Dictionary<string, string> Headers, byte[] Body)
    {
        public string Text => Encoding.UTF8.GetString(Body);
    }
    readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    readonly Func<Request, (int Status, string Type, byte[] Body)> _answer;
    public string Url { get; }
    public List<string> Paths { get; } = [];

    public LoopServer(Func<Request, (int, string, byte[])> answer)
    {
        _answer = answer;
        _listener.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}";
        _ = Task.Run(Loop);
    }

    async Task Loop()
    {
        while (true)
        {
            TcpClient c;
            try { c = await _listener.AcceptTcpClientAsync(); } catch { return; }
            _ = Task.Run(() => Serve(c));
        }
    }

    async Task Serve(TcpClient c)
    {
        using (c)
        try
        {
            var s = c.GetStream();
            var head = new List<byte>();
            while (head.Count < 4 || head[^4] != '\r' || head[^3] != '\n' || head[^2] != '\r' || head[^1] != '\n')
            {
                var b = s.ReadByte(); if (b < 0) return; head.Add((byte)b);
            }
            var lines = Encoding.ASCII.GetString(head.ToArray()).Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
            var first = lines[0].Split(' ');
            var headers = lines.Skip(1).Select(l => l.Split(':', 2)).Where(p => p.Length == 2)
                .ToDictionary(p => p[0].Trim().ToLowerInvariant(), p => p[1].Trim());
            var body = new byte[headers.TryGetValue("content-length", out var n) ? int.Parse(n) : 0];
            for (int read = 0; read < body.Length;) { var k = await s.ReadAsync(body.AsMemory(read)); if (k <= 0) break; read += k; }
            lock (Paths) Paths.Add(first[1]);
            var (status, type, answer) = _answer(new Request(first[0], first[1], headers, body));
            var reply = Encoding.ASCII.GetBytes($"HTTP/1.1 {status} X\r\nContent-Type: {type}\r\nContent-Length: {answer.Length}\r\nConnection: close\r\n\r\n");
            await s.WriteAsync(reply.Concat(answer).ToArray());
        }
        catch (IOException) { }
    }

    public static (int, string, byte[]) Json(string json, int status = 200) => (status, "application/json", Encoding.UTF8.GetBytes(json));
    public void Dispose() => _listener.Stop();
}

/// The share server and the AI service (OpenAI-compatible chat completions) with the answers the checks expect.
sealed class FakeServer : IDisposable
{
    readonly LoopServer _server;
    public string Url => _server.Url;
    public List<string> Paths => _server.Paths;
    public FakeServer() => _server = new LoopServer(r =>
        r.Path.StartsWith("/api/upload") ? LoopServer.Json(JsonSerializer.Serialize(new { url = Url + "/s/" + Paths.Count }))
        : r.Path.StartsWith("/models") ? LoopServer.Json("""{"data":[{"id":"mock-model","created":1}]}""")
        : r.Path.StartsWith("/chat/completions") ? LoopServer.Json(JsonSerializer.Serialize(new { choices = new[] { new { message = new { role = "assistant", content = Reply(r.Text) } } } }))
        : LoopServer.Json("{}", 404));

    /// Each prompt of the AI service carries its own phrase.
    static string Reply(string prompt) =>
        prompt.Contains("Describe this screenshot") ? """{"title":"Declined card on billing page","caption":"A card payment was declined on the Acme billing page.","entities":["Acme"],"tags":["billing","zebracorn"]}"""
        : prompt.Contains("search words") ? "declined billing"
        : prompt.Contains("by meaning") ? "[]"
        : prompt.Contains("private details") ? """["ana.smith@example.com","4111"]"""
        : prompt.Contains("Write a bug report") ? "Title: Card declined\nThis is a mock bug report.\nSteps: open billing, pay.\nExpected: payment goes through.\nActual: card declined."
        : prompt.Contains("into chapters") ? """[{"t":0,"title":"Start"}]"""
        : prompt.Contains("step-by-step guide") ? """{"title":"Guide","intro":"Steps.","steps":[]}"""
        : "mock-model is ready.";
    public void Dispose() => _server.Dispose();
}

static partial class SelfTestIntegration
{
    /// A Slack incoming webhook: keeps the last posted payload.
    public sealed class MockSlack : IDisposable
    {
        readonly LoopServer _server;
        public string Url => _server.Url + "/hook";
        public string Payload { get; private set; } = "";
        public MockSlack() => _server = new LoopServer(r => { Payload = r.Text; return (200, "text/plain", "ok"u8.ToArray()); });
        public void Dispose() => _server.Dispose();
    }
}

/// The account server's side of the protocol Account.cs describes; LastEmail is what it would have mailed.
sealed class MockCloud : IDisposable
{
    public sealed class User
    {
        public string Email { get; set; } = "";
        public string? FirstName { get; set; }
        public string? LastName { get; set; }
        public DateTime ConfirmedAt { get; set; }
    }
    readonly LoopServer _server;
    readonly Dictionary<string, (string Email, bool Opened)> _requests = [];
    readonly Dictionary<string, string> _codes = [], _access = [], _refresh = [];
    public Dictionary<string, User> Users { get; } = [];
    public (string To, string Link, string Code)? LastEmail { get; private set; }
    public int Logouts { get; private set; }
    public string Url => _server.Url;

    public MockCloud() => _server = new LoopServer(Answer);
    public void ExpireAccessTokens() { lock (this) _access.Clear(); }

    (int, string, byte[]) Answer(LoopServer.Request r)
    {
        lock (this)
        {
            var q = r.Body.Length > 0 ? JsonDocument.Parse(r.Body).RootElement : default;
            string S(string name) => q.ValueKind == JsonValueKind.Object && q.TryGetProperty(name, out var v) ? v.GetString() ?? "" : "";
            var who = r.Headers.TryGetValue("authorization", out var a) && _access.TryGetValue(a.Replace("Bearer ", ""), out var e) ? e : null;
            switch (r.Method, r.Path.Split('?')[0])
            {
                case ("POST", "/auth/email"):
                    var id = Guid.NewGuid().ToString("N");
                    _requests[id] = (S("email"), false);
                    _codes[S("email")] = Random.Shared.Next(100000, 1000000).ToString();
                    LastEmail = (S("email"), $"{Url}/auth/link?r={id}", _codes[S("email")]);
                    return LoopServer.Json(JsonSerializer.Serialize(new { request = id }));
                case ("GET", "/auth/link"):
                    var rid = r.Path.Split("r=").Last();
                    if (!_requests.TryGetValue(rid, out var req)) return (404, "text/html", "Expired"u8.ToArray());
                    _requests[rid] = (req.Email, true);
                    return (200, "text/html", "<p>You're signed in. Go back to Prap.</p>"u8.ToArray());
                case ("POST", "/auth/poll"):
                    return !_requests.TryGetValue(S("request"), out var p) ? Error(404, "unknown request")
                        : p.Opened ? Session(p.Email) : LoopServer.Json("{}", 202);
                case ("POST", "/auth/code"):
                    return _codes.TryGetValue(S("email"), out var c) && c == S("code") ? Session(S("email")) : Error(401, "wrong code");
                case ("POST", "/auth/refresh"):
                    if (!_refresh.Remove(S("refresh"), out var owner) || !Users.ContainsKey(owner)) return Error(401, "revoked");
                    return Session(owner);
                case ("POST", "/auth/logout"):
                    _refresh.Remove(S("refresh")); Logouts++;
                    return LoopServer.Json("{}");
                case ("POST", "/account/confirm") when who is not null:
                    var u = Users[who]; u.FirstName = S("firstName"); u.LastName = S("lastName"); u.ConfirmedAt = DateTime.UtcNow;
                    return LoopServer.Json(UserJson(u));
                case ("DELETE", "/account") when who is not null:
                    Users.Remove(who);
                    foreach (var k in _refresh.Where(x => x.Value == who).Select(x => x.Key).ToList()) _refresh.Remove(k);
                    return LoopServer.Json("{}");
                default:
                    return Error(401, "not signed in");
            }
        }
    }

    (int, string, byte[]) Session(string email)
    {
        if (!Users.TryGetValue(email, out var u)) Users[email] = u = new User { Email = email };
        string access = Guid.NewGuid().ToString("N"), refresh = Guid.NewGuid().ToString("N");
        _access[access] = email; _refresh[refresh] = email;
        return LoopServer.Json($$"""{"access":"{{access}}","refresh":"{{refresh}}","user":{{UserJson(u)}}}""");
    }
    static string UserJson(User u) => JsonSerializer.Serialize(new { email = u.Email, firstName = u.FirstName, lastName = u.LastName,
        confirmedAt = u.ConfirmedAt == default ? (DateTime?)null : u.ConfirmedAt });
    static (int, string, byte[]) Error(int status, string text) => LoopServer.Json(JsonSerializer.Serialize(new { error = text }), status);
    public void Dispose() => _server.Dispose();
}
