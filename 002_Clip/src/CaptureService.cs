/*
 * Coordinates how captures start and where their results go. Global hotkeys on a hidden message
 * window, the tray menu, the hold gesture, preset hotkeys and calls from other windows lead into
 * Run, RunSetupAsync, HoldCaptureAsync or RunPreset; folder watchers and the phone window feed the
 * import paths. Image modes first freeze the screen: FreezeAsync hides this app's windows and
 * snapshots the virtual screen, cursor, foreground source, browser URL and optionally UI elements.
 * The user then selects an area, a ClipDocument is built and DeliverAsync saves, indexes and
 * routes it. Recordings run through RecorderBar sessions and AddRecordingAsync, which indexes the
 * file, makes a thumbnail and may start transcription. A shared _busy flag keeps interactive
 * captures from overlapping, and each library write is followed by LibraryChanged so open windows
 * refresh.
 */
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Clip.Ai;
using Clip.Capture;
using Clip.Library;
using Clip.Model;
using Clip.Recording;
using Clip.Render;
using Clip.Ui;
using Clip.Video;
using Clip.Vision;
namespace Clip;
/// Orchestrator: hotkeys, capture modes, the tray menu, and delivering new
/// captures to the library, the editor and sharing.
public sealed class CaptureService : IDisposable
{
    /// <summary>
    /// The hidden window every hotkey is registered against; WndProc receives WM_HOTKEY through its
    /// hook, so hotkeys work whether or not any visible window exists.
    /// </summary>
    private readonly HwndSource _msgWindow;
    private System.Windows.Forms.NotifyIcon? _tray;
    /// <summary>
    /// Hotkey texts that could not be registered in the last RegisterHotkeys pass; cleared at the
    /// start of each pass, so it reflects only the current settings.
    /// </summary>
    public List<string> HotkeyFailures { get; } = new();
    /// <summary>
    /// Set while an interactive capture, hold capture, bug report or image preset runs; those entry
    /// points return at once when it is set, so a second hotkey press during a selection is dropped
    /// rather than queued.
    /// </summary>
    private bool _busy;

    public ClipLibrary Library { get; }
    public IAiService Ai { get; private set; }
    public event EventHandler? LibraryChanged;
    /// <summary>
    /// Factories supplied by the host; the tray menu, TrayDoubleClick and Settings call them, and
    /// nothing opens when they are null.
    /// </summary>
    public Func<LibraryWindow>? ShowLibrary { get; set; }
    public Func<CaptureWindow>? ShowCapture { get; set; }
    /// <summary>
    /// Path returned by GuideBuilder.Write for the most recent guide written by WriteGuideAsync.
    /// </summary>
    public string? LastGuide { get; private set; }

    private DispatcherTimer? _feedbackTimer;
    /// Prints come in on their own schedule: a watcher on the printer's folder.
    private FileSystemWatcher? _printWatcher;
    /// <summary>
    /// Admits one printed-job import at a time; ImportPrintedAsync tries it without waiting, so a
    /// watcher event arriving while an import runs returns instead of waiting its turn.
    /// </summary>
    private readonly SemaphoreSlim _printGate = new(1, 1);
    /// <summary>
    /// Incremented after a printed PDF has been moved and imported.
    /// </summary>
    internal int PrintedJobs;
    /// <summary>
    /// Watches the capture folder tree; set up by WatchLibraryFolder and fed into QueueSync.
    /// </summary>
    private FileSystemWatcher? _watcher;
    /// <summary>
    /// Debounce timer for library sync, created on the first WatchLibraryFolder call and restarted
    /// on each queued change.
    /// </summary>
    private DispatcherTimer? _syncTimer;

    /// Phone → here: open the QR window, and every photo sent lands in the
    /// library. The first one also opens, like a capture — grab the phone
    /// and just send. Keep the window open; more can come.
    public Clip.Share.PhoneDropWindow OpenPhoneDrop()
    {
        // Captured by the callback below, so it carries across photos for the life of this window:
        // only the photo that arrives first opens in the editor.
        bool first = true;
        var w = new Clip.Share.PhoneDropWindow((img, name) =>
        {
            // NewDoc stamps the current time as CapturedAt, which also decides the file name
            // NewCapturePath produces.
            var doc = NewDoc(img, "Phone", name);
            doc.Meta.Tags = ["from phone"];
            // Later photos take the quiet path: saved with a .clip extension, upserted into the
            // index and announced through LibraryChanged, without opening a window.
            if (first) { SaveNewAndOpen(doc); first = false; }
            else { ClipFile.Save(doc, AppPaths.NewCapturePath(doc.Meta.CapturedAt, ".clip")); Library.Upsert(doc); LibraryChanged?.Invoke(this, EventArgs.Empty); }
            Toast.Show($"Received {name} from your phone.");
        });
        w.Show();
        w.Activate();
        return w;
    }

    /// Watch a folder for PDFs and import each new one: every page becomes a
    /// capture, OCR'd and searchable in the library.
    public void WatchPrinter(string? folder = null)
    {
        // With no argument the folder comes from PrinterCapture.Folder; if it can't be created the
        // method returns without watching anything.
        folder ??= Clip.Setup.PrinterCapture.Folder;
        try { System.IO.Directory.CreateDirectory(folder); } catch { return; }
        // Replaces any earlier print watcher, so repeated calls don't stack watchers on the same
        // folder.
        _printWatcher?.Dispose();
        _printWatcher = new FileSystemWatcher(folder, "*.pdf")
        {
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
            EnableRaisingEvents = true,
        };
        // Watcher events arrive off the UI thread; the import is queued on the dispatcher because
        // it opens windows and toasts. Created and Changed both lead here, since a spooler can
        // create a file and keep writing to it; the gate in ImportPrintedAsync drops calls made
        // while an import is underway.
        _printWatcher.Created += (_, e) => System.Windows.Application.Current.Dispatcher.InvokeAsync(() => ImportPrintedAsync(e.FullPath));
        _printWatcher.Changed += (_, e) => System.Windows.Application.Current.Dispatcher.InvokeAsync(() => ImportPrintedAsync(e.FullPath));
    }

    /// Every page of a PDF becomes a capture; the first one opens in the editor.
    public async Task<int> ImportPdfAsync(string path, string app = "pdf")
    {
        // Renders every page to a bitmap; with no pages the loop is skipped, nothing opens and the
        // method returns 0.
        var pages = await Clip.Setup.PrinterCapture.RenderPdfAsync(path, 150, 200, 0);
        for (int i = 0; i < pages.Count; i++)
        {
            // Page titles are 1-based: the third page of "report.pdf" becomes "report — page 3".
            var doc = NewDoc(pages[i], app, $"{System.IO.Path.GetFileNameWithoutExtension(path)} — page {i + 1}");
            // Only the "Printed" source gets the printed tag; any other app value is tagged pdf.
            doc.Meta.Tags = [app == "Printed" ? "printed" : "pdf"];
            // OCR text and word boxes are stored on the document metadata, so the page can be
            // found by its text in the library.
            try { (doc.Meta.OcrText, doc.Meta.OcrWords) = await LocalVision.OcrAsync(pages[i]); }
            catch { }                            // OCR is best-effort per page
            // The first page goes through SaveNewAndOpen and opens in the editor; the others are
            // saved and indexed without opening, and one LibraryChanged after the loop covers
            // them.
            if (i == 0) SaveNewAndOpen(doc);
            else { ClipFile.Save(doc, AppPaths.NewCapturePath(doc.Meta.CapturedAt, ".clip")); Library.Upsert(doc); }
        }
        LibraryChanged?.Invoke(this, EventArgs.Empty);
        return pages.Count;
    }

    /// A printed job: wait until the spooler has finished writing it, move it
    /// out of the watched folder and import its pages.
    private async Task ImportPrintedAsync(string path)
    {
        // Zero timeout: if another import holds the gate, this call returns instead of queuing.
        if (!await _printGate.WaitAsync(0)) return;
        try
        {
            // The file counts as finished once two successive polls, 500 ms apart, see the same
            // nonzero length while it can be opened with no sharing. Example: lengths 0, 4096,
            // 9000, 9000 stop on the fourth poll. An IOException skips that poll. After 40 polls,
            // about 20 seconds, the loop ends and the move is attempted anyway.
            long last = -1;
            for (int i = 0; i < 40; i++)
            {
                await Task.Delay(500);
                try
                {
                    var length = new FileInfo(path).Length;
                    // Opening with FileShare.None fails while another process still has the file
                    // open, which is what keeps the loop polling.
                    using (File.Open(path, FileMode.Open, FileAccess.Read, FileShare.None))
                    {
                        if (length > 0 && length == last) break;
                        last = length;
                    }
                }
                catch (IOException) { }
            }
            // A timestamped name in a folder under the temp path, so the import runs outside the
            // watched folder; the millisecond stamp keeps two jobs from sharing a name.
            var moved = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "Prap", $"printed-{DateTime.Now:HHmmssfff}.pdf");
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(moved)!);
            // Move with overwrite; a failure here or in the import falls to the empty catch, and
            // the gate is released in finally either way.
            System.IO.File.Move(path, moved, true);
            var pages = await ImportPdfAsync(moved, "Printed");
            PrintedJobs++;
            // Plural only when the count isn't 1: "1 page", "3 pages".
            Toast.Show($"Printed to Prap: {pages} page{(pages == 1 ? "" : "s")}.");
        }
        catch { }
        finally { _printGate.Release(); }
    }

    /// Feedback and shared-updated: check now, and every ten minutes while
    /// Prap stays running so a comment shows up while you're sharing.
    public void WatchFeedback()
    {
        // Ten-minute period; the first check runs right away below rather than waiting for the
        // first tick.
        _feedbackTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(10) };
        _feedbackTimer.Tick += async (_, _) => await CheckFeedbackAsync();
        _feedbackTimer.Start();
        // Not awaited: the check runs on its own and CheckFeedbackAsync catches its own errors.
        _ = CheckFeedbackAsync();
    }

    /// Anything new since the last look; returns the number of new comments.
    public async Task<int> CheckFeedbackAsync()
    {
        try
        {
            // Each entry pairs a share with its count of new comments.
            var news = await Clip.Share.Collaboration.NewFeedbackAsync();
            // One share with news gets a toast naming it; several get a summary toast; none shows
            // nothing.
            if (news.Count == 1)
                Toast.Show($"{news[0].New} new comment{(news[0].New == 1 ? "" : "s")} on “{news[0].Share.Title}”");
            else if (news.Count > 1)
                Toast.Show($"New comments on {news.Count} of your shares — see Share history.");
            // Total new comments across all shares, e.g. shares with 2 and 3 new give 5; any
            // failure above yields 0.
            return news.Sum(n => n.New);
        }
        catch { return 0; }
    }

    /// What the update check found last.
    internal Clip.Setup.Updater.UpdateInfo? AvailableUpdate { get; private set; }

    /// Whether the signed-in account allows capturing. `true` when allowed.
    public Func<bool>? Gate { get; set; }

    /// <summary>
    /// With no gate set, capturing is allowed.
    /// </summary>
    private bool Allowed() => Gate?.Invoke() ?? true;

    /// Handles the quiet (non-interactive) update checks.
    public Clip.Setup.AutoUpdater? Updates { get; set; }

    /// Find the newest release; when asked interactively, offer to download
    /// and install it, then restart.
    public async Task CheckUpdatesAsync(bool interactive = false)
    {
        // Quiet checks are handed entirely to the AutoUpdater, and skipped when none is set.
        if (!interactive)
        {
            if (Updates != null) await Updates.CheckAsync(null);
            return;
        }
        try
        {
            // Also stored in AvailableUpdate, so the last interactive result stays readable.
            var u = AvailableUpdate = await Clip.Setup.Updater.CheckAsync();
            // Null covers both "nothing newer" and a failed check; LastProblem tells the two apart
            // for the toast.
            if (u == null)
                { Toast.Show(Clip.Setup.Updater.LastProblem is { } why ? "Couldn't check for updates: " + why : $"Prap {Clip.Setup.Installer.CurrentVersion.ToString(3)} is up to date."); return; }
            // A removal notice goes to the AutoUpdater's handling rather than being offered as a
            // download.
            if (u.IsRemove)
            {
                if (Updates != null) await Updates.CheckAsync(null);
                return;
            }
            if (Prompt.Ask(null, $"Prap {u.Version} is available.\n\n{u.Notes}\n\nDownload and install it now? Prap restarts when it's done.", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
            Toast.Show($"Downloading Prap {u.Version}…");
            // The download is staged to be applied when the process exits, with the given
            // arguments for the restarted app, and the shutdown that follows ends the process.
            Clip.Setup.Updater.ApplyOnExit(await Clip.Setup.Updater.DownloadAsync(u), "--background --show-bar");
            System.Windows.Application.Current.Shutdown();
        }
        catch (Exception ex) { if (interactive) Toast.Show("Update failed: " + ex.Message); }
    }

    /// <summary>
    /// Set by the property setter; while non-null it wins over the saved setting.
    /// </summary>
    private int? _timedOverride;
    internal int TimedDelaySeconds
    {
        // Without an override the saved delay is clamped to 1–60 s: 0 gives 1, 90 gives 60.
        get => _timedOverride ?? Math.Clamp(AiSettings.Load().TimedDelay, 1, 60);
        set => _timedOverride = value;
    }
    /// <summary>
    /// Live while a time-lapse runs, so its loop can be cancelled from outside; cleared when it
    /// ends.
    /// </summary>
    internal System.Threading.CancellationTokenSource? TimeLapseCts { get; private set; }
    internal System.Windows.Forms.ContextMenuStrip? TrayMenu => _tray?.ContextMenuStrip;
    public CaptureService(ClipLibrary library)
    {
        Library = library;
        // The AI service is built from saved settings here and again in ReloadSettings.
        Ai = AiRouter.Create(AiSettings.Load());
        // The tray icon follows recordings from wherever they were started.
        RecordingChanged += OnRecordingChanged;
        // Message-only window that owns the hotkeys, independent of UI state.
        _msgWindow = new HwndSource(new HwndSourceParameters("ClipHotkeys") { Width = 0, Height = 0, WindowStyle = 0 });
        // The hook is attached before RegisterHotkeys, so the window can handle WM_HOTKEY as soon
        // as a key is registered.
        _msgWindow.AddHook(WndProc);
        RegisterHotkeys();
    }
    /// <summary>
    /// Raw handle of the hidden hotkey window.
    /// </summary>
    internal nint MessageWindow => _msgWindow.Handle;

    /// Re-read settings and re-create the AI service (after Settings save).
    public void ReloadSettings()
    {
        // Settings are loaded fresh on each call rather than cached.
        Ai = AiRouter.Create(AiSettings.Load());
        // Any value other than "jpg" falls back to png.
        AppPaths.PictureFormat = AiSettings.Load().PictureFormat == "jpg" ? "jpg" : "png";
        // Re-registering picks up changed hotkeys and presets; the old ids are unregistered first.
        RegisterHotkeys();
        // The hold gesture is re-applied only if the host started it earlier, so a reload doesn't
        // turn it on by itself.
        if (_quickStarted) StartQuickCapture();
        // Rebuilt because the menu shows each mode's effective shortcut and the preset list.
        if (_tray != null) _tray.ContextMenuStrip = BuildTrayMenu();
    }
    /// <summary>
    /// A user hotkey stored under the mode's name wins; otherwise the default from Hotkeys. A mode
    /// with no row there (FixedSize, for instance) gets the tuple's default value with a null Key
    /// and yields "".
    /// </summary>
    public static string EffectiveHotkey(CaptureMode mode, AiSettings s) =>
        s.Hotkeys.TryGetValue(mode.ToString(), out var hk) ? hk : Hotkeys.FirstOrDefault(h => h.Mode == mode).Key ?? "";

    /// <summary>
    /// Base ids for registration: built-in modes use WmHotkey plus their index in Hotkeys, presets
    /// use WmPreset plus their index, for up to 64 presets.
    /// </summary>
    private const int WmHotkey = 0xC100, WmPreset = 0xC140;
    /// <summary>
    /// The modes that get a global hotkey and a tray entry, in menu order; registration parses the
    /// Key text, or the user's replacement for it, through HotkeyText.
    /// </summary>
    public static readonly (CaptureMode Mode, uint Mods, uint Vk, string Key)[] Hotkeys =
    [
        (CaptureMode.Image, 6, 88, "Ctrl+Shift+X"),
        (CaptureMode.Timed, 3, 68, "Ctrl+Alt+D"),
        (CaptureMode.Scrolling, 3, 83, "Ctrl+Alt+S"),
        (CaptureMode.Video, 3, 82, "Ctrl+Alt+R"),
        (CaptureMode.Gif, 3, 71, "Ctrl+Alt+G"),
        (CaptureMode.Text, 3, 84, "Ctrl+Alt+T"),
        (CaptureMode.Steps, 3, 80, "Ctrl+Alt+P"),
        (CaptureMode.Capture, 0, 44, "PrintScreen"),
    ];

    public void RegisterHotkeys()
    {
        // Every id in the range the service uses is unregistered first, so keys removed from the
        // settings stop firing and re-registration doesn't collide with ids held from the previous
        // pass.
        for (int i = WmHotkey; i < WmPreset + 64; i++) Native.UnregisterHotKey(_msgWindow.Handle, i);
        HotkeyFailures.Clear();
        var settings = AiSettings.Load();
        for (int i = 0; i < Hotkeys.Length; i++)
        {
            var hk = EffectiveHotkey(Hotkeys[i].Mode, settings);
            // Empty or unparsable text, as for a cleared hotkey, leaves that mode without a hotkey
            // and isn't reported as a failure.
            if (!HotkeyText.TryParse(hk, out var mods, out var vk)) continue;
            // MOD_NOREPEAT keeps a held key from firing again and again.
            if (!Native.RegisterHotKey(_msgWindow.Handle, WmHotkey + i, mods | Native.MOD_NOREPEAT, vk))
                // Print Screen is often grabbed by Windows itself: only warn if
                // the user chose it, so defaults don't nag.
                if (Hotkeys[i].Mode != CaptureMode.Capture || settings.Hotkeys.ContainsKey("Capture"))
                    HotkeyFailures.Add(hk);
        }
        // Kept so WndProc can map a preset id back to its preset; the list is replaced on each
        // pass.
        _presets = settings.Presets;
        // Presets past the 64th get no hotkey, since their ids would fall outside the range
        // WndProc and the unregister loop cover.
        for (int i = 0; i < _presets.Count && i < 64; i++)
        {
            if (!HotkeyText.TryParse(_presets[i].Hotkey, out var mods, out var vk)) continue;
            // Preset failures are reported in every case, unlike the default Print Screen.
            if (!Native.RegisterHotKey(_msgWindow.Handle, WmPreset + i, mods | Native.MOD_NOREPEAT, vk)) HotkeyFailures.Add(_presets[i].Hotkey);
        }
    }
    private List<CapturePreset> _presets = [];
    /// <summary>
    /// For WM_HOTKEY, wParam carries the id passed at registration.
    /// </summary>
    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // Ids from WmHotkey up to WmPreset are built-in modes; the second bound keeps an id with
        // no row from indexing past the table. Example: id WmHotkey + 3 runs Hotkeys[3], Video.
        if (msg == Native.WM_HOTKEY && wParam.ToInt32() is >= WmHotkey and < WmPreset && wParam.ToInt32() - WmHotkey < Hotkeys.Length)
        {
            handled = true;
            // Run's task isn't awaited; its own try/catch reports errors.
            Run(Hotkeys[wParam.ToInt32() - WmHotkey].Mode);
        }
        // Preset ids are checked against the current list, so an id left over after presets shrank
        // is ignored.
        if (msg == Native.WM_HOTKEY && wParam.ToInt32() is >= WmPreset and < WmPreset + 64 && wParam.ToInt32() - WmPreset < _presets.Count)
        {
            handled = true; _ = RunPreset(_presets[wParam.ToInt32() - WmPreset]);
        }
        return nint.Zero;
    }
    public void CreateTray()
    {
        // The tooltip text mentions the default hotkeys.
        _tray = new System.Windows.Forms.NotifyIcon { Icon = TrayIcon(), Text = "Prap — Print Screen or Ctrl+Shift+X to capture", Visible = true, ContextMenuStrip = BuildTrayMenu() };
        // When system preferences change, the icon is redrawn on the UI thread, since the event
        // can arrive on another thread.
        Microsoft.Win32.SystemEvents.UserPreferenceChanged += (_, _) =>
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(RefreshTrayIcon));
        _tray.DoubleClick += (_, _) => System.Windows.Application.Current.Dispatcher.InvokeAsync(TrayDoubleClick);
        // A balloon's click action is one-shot: taken and cleared before it runs, and also cleared
        // when the balloon closes, so a later click on a balloon without an action doesn't rerun
        // an old one.
        _tray.BalloonTipClicked += (_, _) =>
        {
            var action = _balloonClick; _balloonClick = null;
            if (action != null) System.Windows.Application.Current.Dispatcher.InvokeAsync(action);
        };
        _tray.BalloonTipClosed += (_, _) => _balloonClick = null;
    }
    private System.Windows.Forms.ContextMenuStrip BuildTrayMenu()
    {
        // Built fresh from current settings, so the shortcuts and presets shown match what
        // RegisterHotkeys registered.
        var menu = new System.Windows.Forms.ContextMenuStrip { ShowImageMargin = false, Padding = new System.Windows.Forms.Padding(2, 4, 2, 4) };
        var settings = AiSettings.Load();
        Item("Open capture bar", () => ShowCapture?.Invoke()); Item("Open library — your pictures and videos", () => ShowLibrary?.Invoke()); menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        // One entry per hotkey mode, in Hotkeys order, each showing its effective shortcut.
        foreach (var (mode, _, _, _) in Hotkeys)
            Item(ModeName(mode), () => Run(mode), EffectiveHotkey(mode, settings));
        Item("Capture exact size…", () => Run(CaptureMode.FixedSize));
        Item("Capture multiple areas", () => Run(CaptureMode.MultiArea));
        Item("Time-lapse capture…", () => Run(CaptureMode.TimeLapse));
        if (settings.Presets.Count > 0)
        {
            var sub = new System.Windows.Forms.ToolStripMenuItem(L.T("Presets")) { Padding = new System.Windows.Forms.Padding(4, 2, 4, 2) };
            // Each preset entry runs the preset just as its hotkey would, with the preset's hotkey
            // text shown as the shortcut.
            foreach (var p in settings.Presets) sub.DropDownItems.Add(MenuItem(p.Name, p.Hotkey, () => _ = RunPreset(p)));
            menu.Items.Add(sub);
        }
        menu.Items.Add(new System.Windows.Forms.ToolStripSeparator()); Item("Ask Prap (offline AI)…", () => new Clip.Ai.AssistantWindow().Show()); Item("Prap Text (notes)", () => OpenText("", "New text").Activate(), (string?)null); Item("Send from phone (QR code)…", () => OpenPhoneDrop()); Item("Record camera", () => Run(CaptureMode.Camera)); Item("Report a bug…", () => ReportBugFromScreenAsync()); Item("Settings…", () => Dialogs.Settings(ShowLibrary?.Invoke(), this));
        menu.Items.Add(new System.Windows.Forms.ToolStripSeparator()); Item("Check for updates", () => CheckUpdatesAsync(true)); Item("Exit Prap", () => System.Windows.Application.Current.Shutdown());
        return menu;
        // Local helper that appends a MenuItem to this menu.
        void Item(string text, Action a, string? shortcut = null) => menu.Items.Add(MenuItem(text, shortcut, a));
    }
    /// A tray menu entry: localized text, the shortcut shown on the right,
    /// and the action run on the UI thread.
    internal static System.Windows.Forms.ToolStripMenuItem MenuItem(string text, string? shortcut, Action a)
    {
        // Text goes through the localizer L.T, so callers pass English source strings.
        var item = new System.Windows.Forms.ToolStripMenuItem(L.T(text)) { Padding = new System.Windows.Forms.Padding(4, 2, 4, 2) };
        if (!string.IsNullOrEmpty(shortcut)) { item.ShortcutKeyDisplayString = ShortcutLabel(shortcut); item.ShowShortcutKeys = true; }
        // Clicks arrive on the WinForms side; the action is queued on the WPF dispatcher.
        item.Click += (_, _) => System.Windows.Application.Current.Dispatcher.InvokeAsync(a);
        return item;
    }
    /// "Print Screen", not the enum's "PrintScreen".
    internal static string ShortcutLabel(string hotkey) => string.Join(" + ", hotkey.Split('+', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).Select(k => k.Equals("PrintScreen", StringComparison.OrdinalIgnoreCase) || k.Equals("Snapshot", StringComparison.OrdinalIgnoreCase) ? "Print Screen" : k));

    /// <summary>
    /// Action for the balloon shown last; Balloon overwrites it, so only the newest balloon's click
    /// is acted on.
    /// </summary>
    private Action? _balloonClick;
    /// How many balloons this service has shown.
    internal int Notices { get; private set; }
    /// <summary>
    /// Notices counts even before CreateTray, when no balloon can be shown.
    /// </summary>
    public void Balloon(string title, string text, Action? onClick = null)
    { _balloonClick = onClick; Notices++; _tray?.ShowBalloonTip(5000, title, text, System.Windows.Forms.ToolTipIcon.None); }
    internal void TrayDoubleClick()
    {
        // If the capture window is on screen, double-click dismisses it — it
        // goes to the tray like the close button, not down to the library.
        var open = System.Windows.Application.Current.Windows.OfType<CaptureWindow>().FirstOrDefault(w => w.IsVisible && w.WindowState != WindowState.Minimized);
        // Size and position are saved before hiding, so the next show comes back in the same
        // place.
        if (open != null) { open.SaveBounds(); open.Hide(); return; }
        // With no capture-bar factory, the library opens instead.
        if (ShowCapture != null) ShowCapture();
        else ShowLibrary?.Invoke();
    }
    /// How many times `Revive` has run.
    internal int Revivals { get; private set; }
    /// Put back everything that can stop one from capturing: hotkeys, the
    /// hold gesture and the tray icon. Safe to call spuriously.
    public void Revive()
    {
        Revivals++;
        // `Native.RegisterHotKey` is per-thread, so a restart of the UI thread
        // books its hotkeys again; if that's what happened this is a no-op.
        try { RegisterHotkeys(); } catch { }
        // The gesture's hook doesn't outlive its thread either.
        if (_hold != null) { _hold.Dispose(); _hold = null; }
        // Disposing the gesture above and restarting here builds a fresh one, because
        // StartQuickCapture creates a gesture only when _hold is null.
        if (_quickStarted) StartQuickCapture();
        // A tray icon whose window went away stays visible and clicks into
        // nothing; rebuilding it removes the stale entry.
        if (_tray != null) { _tray.Visible = false; RefreshTrayIcon(); _tray.Visible = true; }
    }

    /// Raised as a recording starts and again when its bar closes.
    internal static event Action<bool>? RecordingChanged;

    /// <summary>
    /// The icon variant depends on the recording flag; RefreshTrayIcon swaps it in when that flag
    /// changes.
    /// </summary>
    internal System.Drawing.Icon TrayIcon() => AppIcons.Tray(_recording, null);

    /// Whether the icon carries the record dot.
    internal bool TrayShowsRecording => _recording;
    public bool IsRecording => _recording;
    /// <summary>
    /// RecordingChanged is static and is raised by any recording session; the handler posts to the
    /// dispatcher, so the flag and icon change on the UI thread after the raiser returns. With no
    /// Application.Current, as at shutdown, it does nothing.
    /// </summary>
    private void OnRecordingChanged(bool on) => System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
    { _recording = on; RefreshTrayIcon(); }));
    private bool _recording;
    private void RefreshTrayIcon()
    {
        // Nothing to refresh before CreateTray has run.
        if (_tray == null) return;
        // Keep the old icon so its handle can be released after the swap.
        var old = _tray.Icon;
        _tray.Icon = TrayIcon();
        // Disposed only after the replacement is assigned, so the tray never holds a disposed
        // icon.
        if (old != null) old.Dispose();
    }

    /// <summary>
    /// Labels for menus; a mode with no case falls back to its enum name.
    /// </summary>
    public static string ModeName(CaptureMode m) => m switch
    {
        CaptureMode.Image => "Capture image",
        CaptureMode.Capture => "Capture (saved settings)",
        CaptureMode.Timed => "Timed capture",
        CaptureMode.TimeLapse => "Time-lapse capture",
        CaptureMode.FixedSize => "Capture exact size",
        CaptureMode.MultiArea => "Capture multiple areas",
        CaptureMode.Scrolling => "Scrolling capture",
        CaptureMode.Video => "Record video",
        CaptureMode.Gif => "Record GIF",
        CaptureMode.Text => "Grab text",
        CaptureMode.Steps => "Step capture",
        CaptureMode.Camera => "Record camera",
        _ => m.ToString(),
    };
    // ---------------- capture ----------------
    /// Run a capture mode. `fullScreen` = the "Full screen" flavour of Image
    /// capture (captures the whole screen instead of selecting an area).
    public async Task Run(CaptureMode mode, bool fullScreen = false)
    {
        // The busy check and the account gate come first; a refused call returns with no message.
        if (_busy || !Allowed()) return; _busy = true;
        try
        {
            switch (mode)
            {
                case CaptureMode.Image:
                    // Full screen takes the whole virtual screen with no selector; otherwise the
                    // user drags a region or picks a window.
                    await CaptureImageAsync(new CaptureOptions { Area = fullScreen ? "FullScreen" : "Region", Cursor = AiSettings.Load().IncludeCursor });
                    break;
                case CaptureMode.Timed:
                    // Same as Image, with a countdown of TimedDelaySeconds before the screen is
                    // frozen.
                    await CaptureImageAsync(new CaptureOptions { Area = fullScreen ? "FullScreen" : "Region", Delay = TimedDelaySeconds, Cursor = AiSettings.Load().IncludeCursor });
                    break;
                case CaptureMode.FixedSize:
                    // A test hook can supply the size; otherwise a prompt, whose null on cancel
                    // ends quietly.
                    var spec = FixedSizeHook?.Invoke() ?? Dialogs.Prompt(null, "Capture exact size", "Width x height in pixels (e.g. 1280x720):", "1280x720");
                    if (spec is null) break;
                    // Normalizes the typed size: "1280 × 720" becomes "1280x720" and splits into
                    // two numbers. A side under 8, as in "4x100", or anything that isn't two
                    // integers, gets a hint toast.
                    var parts = spec.ToLowerInvariant().Replace("×", "x").Replace(" ", "").Split('x');
                    if (parts.Length != 2 || !int.TryParse(parts[0], out var w) || !int.TryParse(parts[1], out var h) || w < 8 || h < 8)
                        { Toast.Show("Type a size like 1280x720."); break; }
                    await CaptureImageAsync(new CaptureOptions { Area = "Fixed", Width = w, Height = h, Cursor = AiSettings.Load().IncludeCursor });
                    break;
                case CaptureMode.MultiArea:
                    // Multi-area capture doesn't take the cursor setting.
                    await CaptureImageAsync(new CaptureOptions { Area = "Multiple" });
                    break;
                case CaptureMode.TimeLapse:
                    await TimeLapseAsync();
                    break;
                case CaptureMode.Scrolling:
                    await ScrollingAsync();
                    break;
                case CaptureMode.Video:
                    await RecordAsync(RecordFormat.Mp4);
                    break;
                case CaptureMode.Gif:
                    await RecordAsync(RecordFormat.Gif);
                    break;
                case CaptureMode.Text:
                    await GrabTextAsync();
                    break;
                case CaptureMode.Steps:
                    await StepsAsync();
                    break;
                case CaptureMode.Camera:
                    await RecordCameraAsync();
                    break;
                case CaptureMode.Capture:
                    await RunSetupCoreAsync(AiSettings.Load().Capture);
                    break;
                case CaptureMode.AreaInspect:
                    // The text UI Automation knows inside an area, read while the windows are still as they were.
                    var fi = await FreezeAsync(0);
                    string found = "";
                    try
                    {
                        if (Select(fi, "Select the area whose text to copy · Esc = cancel") is not { } pick) break;
                        // The selection as a WPF Rect, for bounds tests against UI elements.
                        var box = new Rect(pick.Rect.X, pick.Rect.Y, pick.Rect.Width, pick.Rect.Height);
                        // Only windows overlapping the selection are searched; the two numbers are
                        // passed unchanged to CollectAsync.
                        var els = await UiElements.CollectAsync(ScreenCapture.EnumerateWindows().Where(x => x.Bounds.IntersectsWith(box)).Select(x => x.Handle).ToList(), 4000, 1500);
                        // Elements lying fully inside the box with a non-blank name are kept,
                        // ordered the way text reads: by 12-pixel horizontal bands, then left to
                        // right. Example: names at Y=30 and Y=35 share band 2 and sort by X; one
                        // at Y=40 is in band 3. A repeated name is kept once.
                        found = string.Join(Environment.NewLine, els.Where(e => box.Contains(e.Bounds) && !string.IsNullOrWhiteSpace(e.Name))
                            .OrderBy(e => (int)(e.Bounds.Y / 12)).ThenBy(e => e.Bounds.X).Select(e => e.Name.Trim()).Distinct());
                    }
                    finally { Restore(fi); }
                    // SafeClipboard reports a busy clipboard instead of throwing, and the toast
                    // says which happened.
                    if (found.Length == 0) Toast.Show("No text found in that area.");
                    else Toast.Show(SafeClipboard.SetText(found) ? "Copied the text in that area — paste anywhere with Ctrl+V." : "Couldn't reach the clipboard (another app is using it) — try again in a moment.");
                    break;
            }
        }
        catch (Exception ex) { Prompt.Error(null, ex.Message); }
        finally { _busy = false; }
    }
    /// What you're about to capture, photographed before anything can appear
    /// on it. This app's own windows are hidden first, so none of them ends
    /// up in the picture.
    private static async Task<Frozen> FreezeAsync(int delaySeconds, bool elements = false)
    {
        // The foreground source and window are read before any of this app's windows are hidden,
        // so they name what the user was looking at.
        var source = ScreenCapture.ForegroundSource();

        var fg = Native.GetForegroundWindow();
        // The browser URL lookup runs on a worker thread while windows hide and the countdown
        // runs; it gets a bounded wait below.
        var urlTask = Task.Run(() => BrowserUrl.TryGet(fg));

        // Visible windows of this app are hidden except the recorder bar and any window
        // KeepVisible asks to keep; the list goes into Frozen so Restore can show them again.
        var hidden = System.Windows.Application.Current.Windows.OfType<Window>()
            .Where(w => w.IsVisible && w is not RecorderBar && KeepVisible?.Invoke(w) != true).ToList();
        foreach (var w in hidden) w.Hide();
        if (delaySeconds > 0) await Toast.CountdownAsync(delaySeconds);   // the thing you're about to capture is on screen

        // The pointer is taken after any countdown, so it is where it is at
        // the moment of the capture.
        var cursor = CursorShot.Capture();
        // What hit-testing needs from here and now, gathered while the windows
        // are still where they are — see `UiElements`.
        Task<List<UiElements.Element>>? uia = null;
        // Elements are gathered only when asked, as for Region captures, where the selector can
        // snap to them.
        if (elements)
        {
            // Other processes' windows, menus first, at most six of them.
            int own = System.Environment.ProcessId;
            // This process's windows are left out; windows titled "Menu" sort first, so open menus
            // are read before the limit of six is reached.
            var ids = ScreenCapture.EnumerateWindows()
                .Where(w => { Native.GetWindowThreadProcessId(w.Handle, out var p); return p != own; })
                .OrderByDescending(w => w.Title == "Menu").Take(6).Select(w => w.Handle).ToList();
            uia = UiElements.CollectAsync(ids, 2500, 450);
        }
        // A short pause between hiding windows and taking the shot, giving them time to leave the
        // screen.
        await Task.Delay(220);
        // The URL gets at most 800 ms more; if it isn't ready then, the capture goes ahead with no
        // URL.
        var urlDone = await Task.WhenAny(urlTask, Task.Delay(800));
        var url = ReferenceEquals(urlDone, urlTask) ? urlTask.Result : null;
        // Virtual screen bounds; selection rectangles are relative to its origin, which can be
        // negative when a monitor sits left of or above the primary one.
        var vs = ScreenCapture.VirtualScreen;
        var shot = ScreenCapture.CaptureVirtualScreen();
        // A desktop holding HDR content gets saved with mis-tinted colors otherwise.
        try { shot = await Hdr.FixAsync(shot, vs); } catch { }
        // UI elements that take longer than this are skipped rather than
        // holding the capture up.
        var snapped = uia == null ? new() : await Task.WhenAny(uia, Task.Delay(700)) == uia ? uia.Result : new();
        // Cursor and elements ride along as init properties; elements that took longer than 700 ms
        // beyond the shot come back empty.
        return new Frozen(shot, vs, source, url, hidden) { Cursor = cursor, Elements = snapped };
    }
    /// <summary>
    /// Showing a window that has since been closed throws InvalidOperationException, which is
    /// ignored so the remaining windows still come back.
    /// </summary>
    private static void Restore(Frozen f) { foreach (var w in f.Hidden) { try { w.Show(); } catch (InvalidOperationException) { } } }
    internal Clip.Capture.HoldGesture? Hold => _hold;
    /// Where a selection goes. Real selection normally; tests record or supply one.
    internal Func<BitmapSource, Int32Rect, string, Selection?>? SelectHook;
    /// <summary>
    /// When set, these hooks replace the size prompt, the interval prompt and the image/video
    /// chooser with the value they return.
    /// </summary>
    internal Func<string>? FixedSizeHook;
    internal Func<string>? TimeLapseHook;
    internal Func<string>? AllInOneHook;
    /// <summary>
    /// Consulted by FreezeAsync for each visible window; returning true keeps that window on screen
    /// during a capture.
    /// </summary>
    internal static Func<Window, bool>? KeepVisible;
    /// Where the bug-report window goes once it's built — opened normally,
    /// recorded by tests.
    internal Action<Clip.Share.BugReportWindow>? BugWindowHook;
    /// Where the finished guide window goes — opened normally, recorded by tests.
    internal Action<Clip.Guides.GuideWindow>? GuideWindowHook;
    /// <summary>
    /// Incremented with Interlocked in TranscribeInBackgroundAsync, since transcriptions can start
    /// from several places.
    /// </summary>
    internal int TranscriptionsStarted;
    /// <summary>
    /// With no options, the selector gets the elements gathered at freeze time. With SelectHook
    /// set, no window is shown: the hook gets the frozen shot, the screen bounds and the hint plus
    /// a suffix such as " [multiple]" or " [fixed 1280x720]". Otherwise RegionSelectWindow runs
    /// modally and its Result, or null on cancel, is returned.
    /// </summary>
    private Selection? Select(Frozen f, string hint, SelectOptions? options = null)
    { options ??= new SelectOptions { Elements = f.Elements }; if (SelectHook != null) return SelectHook(f.Shot, f.Screen, hint + (options.Multiple ? " [multiple]" : options.FixedSize is { } s ? $" [fixed {s.Width}x{s.Height}]" : "")); var w = new RegionSelectWindow(f.Shot, f.Screen, ScreenCapture.EnumerateWindows(), hint, options); w.ShowDialog(); return w.Result; }
    /// <summary>
    /// Last selected rectangle, relative to the virtual screen; reused by "LastArea" captures and
    /// recordings.
    /// </summary>
    private Int32Rect? _lastArea;

    /// Run a capture with explicit settings — the notification's clicks and
    /// the `--capture` argument both go through here.
    public async Task RunSetupAsync(CaptureSetup setup)
    {
        // Same busy and gate checks as Run; errors become an error prompt.
        if (_busy || !Allowed()) return;
        _busy = true;
        try { await RunSetupCoreAsync(setup); }
        catch (Exception ex) { Prompt.Error(null, ex.Message); }
        finally { _busy = false; }
    }

    /// A capture as the capture bar describes it: which tab, which selection,
    /// which effects and where the result goes.
    private async Task RunSetupCoreAsync(CaptureSetup s)
    {
        // Output is limited to these four targets; anything else, including an empty value, opens
        // the editor.
        var target = s.OpenIn is "Editor" or "Library" or "Clipboard" or "File" ? s.OpenIn : "Editor";
        // Video tab: camera-only records the bubble; otherwise the selection name picks full
        // screen, last area or a dragged region.
        if (s.Tab == "Video")
        {
            if (s.VideoSelection == "CameraOnly") await RecordCameraAsync();
            else await RecordAsync(s.Gif ? RecordFormat.Gif : RecordFormat.Mp4, s, s.VideoSelection);
            return;
        }
        // The All-in-One tab becomes an area kind that CaptureImageAsync handles itself.
        var area = s.Tab == "AllInOne" ? "AllInOne" : s.ImageSelection;
        var opts = new CaptureOptions
        {
            Area = area,
            Width = s.Width,
            Height = s.Height,
            Delay = s.Delay ? Math.Clamp(s.DelaySeconds, 1, 60) : 0,
            Cursor = s.Cursor,
            CaptureInfo = s.CaptureInfo,
            Border = s.Effect is "Border" or "BorderShadow",
            Shadow = s.Effect is "Shadow" or "BorderShadow",
            TornEdge = s.Effect == "Torn",
            Rounded = s.Effect == "Rounded",
            Output = target,
            Share = s.Share,
            CopyToClipboard = s.CopyToClipboard,
            Setup = s,
        };
        // Some image selections are modes of their own.
        switch (area)
        {
            // These selections start modes of their own and ignore the options built above.
            case "Scrolling": await ScrollingAsync(); break;
            case "Text": await GrabTextAsync(); break;
            case "Steps": await StepsAsync(); break;
            case "TimeLapse": await TimeLapseAsync(); break;
            default: await CaptureImageAsync(opts); break;
        }
    }

    /// The hold-to-capture gesture: hold the button still, then drag.
    private Clip.Capture.HoldGesture? _hold;
    private bool _quickStarted;
    public void StartQuickCapture()
    {
        // Remembered so ReloadSettings and Revive re-apply the gesture only once the host has
        // started it.
        _quickStarted = true;
        var s = AiSettings.Load();
        // With the setting off, any running gesture is torn down and the screen memory stops.
        if (!s.HoldToCapture) { _hold?.Dispose(); _hold = null; ScreenMemory.Stop(); return; }
        if (_hold == null)
        {
            // The gesture fires only while no other capture is running.
            _hold = new Clip.Capture.HoldGesture { CanTrigger = () => !_busy };
            // Triggered hands over the press point and a frame taken when the hold began; the
            // capture runs unawaited.
            _hold.Triggered += (start, frame) => _ = HoldCaptureAsync(start, frame);
            _hold.Start();
        }
        // One-time migration: the 3s and 1s holds are turned on, and a 1s
        // hold becomes 3s.
        if (!s.HoldThreeSeconds) { s.HoldThreeSeconds = true; s.HoldOneSecond = true; if (s.HoldSeconds == 1) s.HoldSeconds = 3; s.Save(); }
        // Hold time of 1–5 s, in milliseconds: 0 gives 1000, 8 gives 5000.
        _hold.HoldMs = Math.Clamp(s.HoldSeconds, 1, 5) * 1000;
        // The list may be split by commas, semicolons, spaces or newlines; a trailing ".exe" is
        // dropped and names compare without case: "notepad.exe; Code" becomes {notepad, Code}.
        _hold.ExcludedApps = new HashSet<string>(s.HoldExcludedApps.Split(',', ';', ' ', '\r', '\n').Select(a => a.Trim()).Where(a => a.Length > 0)
            .Select(a => a.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? a[..^4] : a), StringComparer.OrdinalIgnoreCase);
        // The last seconds of the screen, kept so they can be saved afterwards.
        ScreenMemory.Start(Math.Clamp(s.ScreenMemorySeconds, 3, 30));
    }

    internal async Task HoldCaptureAsync(System.Drawing.Point press, BitmapSource? frame)
    {
        // Same busy and gate checks; the screen memory paused here resumes in finally.
        if (_busy || !Allowed()) return;
        _busy = true; ScreenMemory.Paused = true;   // the selector and chooser are not part of the last seconds
        try
        {
            // The frame taken when the hold began, if it covers the whole screen.
            var vs = ScreenCapture.VirtualScreen;
            // The frame from the start of the hold is used only if it matches the virtual screen's
            // size; otherwise the screen is grabbed now.
            var shot = frame is { PixelWidth: var pw, PixelHeight: var ph } && pw == vs.Width && ph == vs.Height
                ? frame : ScreenCapture.CaptureVirtualScreen();
            var source = ScreenCapture.ForegroundSource();
            var fg = Native.GetForegroundWindow();
            // Lookup errors become null; the result is awaited only for a bug report.
            var urlTask = Task.Run(() => { try { return BrowserUrl.TryGet(fg); } catch { return null; } });
            // No windows are hidden on this path, so the hidden list is empty and there is nothing
            // to restore.
            var f = new Frozen(shot, vs, source, null, []);
            var sel = Select(f, "Move to select an area · let go to take the window under the pointer · Esc = cancel",
                new SelectOptions { StartDrag = press });
            if (sel == null) return;
            _lastArea = sel.Rect;
            // The selection is relative to the virtual screen; adding its origin gives screen
            // coordinates. Example: with the virtual screen at X = -1920, a selection at X = 100
            // is at X = -1820.
            var abs = new Int32Rect(sel.Rect.X + vs.X, sel.Rect.Y + vs.Y, sel.Rect.Width, sel.Rect.Height);
            // Seconds of screen memory available to save as the last moments.
            var backfill = ScreenMemory.Running && ScreenMemory.Count > 1 ? ScreenMemory.Seconds : 0;
            var pointer = System.Windows.Forms.Cursor.Position;
            // The chooser returns "Last", "Video", "Gif", "Bug", null on cancel, or another
            // answer, which makes an image.
            var action = AllInOneHook != null ? AllInOneHook() : AllInOneChooser.Ask(abs, backfill, pointer, true);
            if (action == null) return;
            var s = AiSettings.Load().Capture;
            // Names come from the window under the selection when there is one, else from the
            // foreground source.
            var appName = sel.Window?.Title ?? f.Source.WindowTitle; var appExe = sel.Window?.App ?? f.Source.App;
            // Recordings and saved seconds open their player unless the saved capture setting
            // sends results to the library.
            if (action == "Last") await SaveLastSecondsAsync(abs, appName, appExe, s.OpenIn != "Library");
            else if (action is "Video" or "Gif") await RecordRegionAsync(action == "Gif" ? RecordFormat.Gif : RecordFormat.Mp4, abs, appName, appExe, s, s.OpenIn != "Library");
            else if (action == "Bug")
            {
                var crop = ScreenCapture.Crop(shot, sel.Rect); var app = appExe; var title = appName;
                var url = await urlTask;
                await ReportBugAsync(abs, crop, app, title, url);
            }
            else
            {
                var doc = NewDoc(ScreenCapture.Crop(shot, sel.Rect), appExe, appName);
                // Effects follow the saved capture setting; "BorderShadow" turns on both border
                // and shadow.
                var fx = doc.Page.Effects;
                fx.Border = s.Effect is "Border" or "BorderShadow";
                fx.Shadow = s.Effect is "Shadow" or "BorderShadow";
                fx.TornEdge = s.Effect == "Torn";
                fx.Rounded = s.Effect == "Rounded";
                // Output follows the saved setting when it names library, clipboard or file;
                // otherwise the hold's preview setting chooses between the quick preview and the
                // editor.
                await DeliverAsync(doc, new CaptureOptions
                {
                    Output = s.OpenIn is "Library" or "Clipboard" or "File" ? s.OpenIn : AiSettings.Load().HoldPreview ? "Preview" : "Editor",
                    Share = s.Share,
                    CopyToClipboard = s.CopyToClipboard,
                });
            }
        }
        catch (Exception ex) { Prompt.Error(null, ex.Message); }
        finally { _busy = false; ScreenMemory.Paused = false; }
    }

    /// <summary>
    /// Set once collection succeeds, before the window opens.
    /// </summary>
    internal Clip.Share.BugReport? LastBugReport { get; private set; }

    /// Collect a bug report for an area of the screen and show it.
    internal async Task ReportBugAsync(Int32Rect abs, BitmapSource screenshot, string app, string? title, string? url)
    {
        // A persistent toast that shows the collection's progress messages; it closes even if
        // collection throws, and the exception reaches the caller's handler.
        var toast = Toast.ShowPersistent("Putting the bug report together…", null, false);
        Clip.Share.BugReport report;
        try { report = await Clip.Share.BugReport.CollectAsync(abs, screenshot, app, title ?? "", url, new Progress<string>(t => toast.Text = t)); }
        finally { toast.Close(); }
        LastBugReport = report;
        var win = new Clip.Share.BugReportWindow(report);
        // With the hook set, the window is handed over and not shown.
        if (BugWindowHook != null) { BugWindowHook(win); return; }
        win.Show();
        win.Activate();
    }

    /// Select the area a bug is in, then report it.
    public async Task ReportBugFromScreenAsync()
    {
        if (_busy || !Allowed()) return;
        _busy = true;
        try
        {
            // The foreground window is read before the freeze hides anything.
            var fg = Native.GetForegroundWindow();
            var urlTask = Task.Run(() => { try { return BrowserUrl.TryGet(fg); } catch { return null; } });
            // Windows come back right after the selection; the rest works from the frozen shot.
            var f = await FreezeAsync(0);
            Selection? sel;
            try { sel = Select(f, "Select the area the bug is in (or click a window) · Esc = cancel"); }
            finally { Restore(f); }
            if (sel == null) return;
            // Converted to screen coordinates the same way as in HoldCaptureAsync.
            var abs = new Int32Rect(sel.Rect.X + f.Screen.X, sel.Rect.Y + f.Screen.Y, sel.Rect.Width, sel.Rect.Height);
            var crop = ScreenCapture.Crop(f.Shot, sel.Rect);
            var app = sel.Window?.App ?? f.Source.App;
            var title = sel.Window?.Title ?? f.Source.WindowTitle;
            // The freeze's own URL is preferred; the separate lookup fills in when that one timed
            // out.
            var url = f.Url ?? await urlTask;
            await ReportBugAsync(abs, crop, app, title, url);
        }
        catch (Exception ex) { Prompt.Error(null, ex.Message); }
        finally { _busy = false; }
    }

    internal Clip.Capture.QuickPreview? LastPreview { get; private set; }

    /// Save the screen memory's last seconds of an area as a GIF.
    internal async Task<string?> SaveLastSecondsAsync(Int32Rect abs, string title, string app, bool open)
    {
        // Half a second beyond the configured span is requested, so a frame right at the boundary
        // isn't lost.
        var frames = ScreenMemory.Frames(TimeSpan.FromSeconds(ScreenMemory.Seconds + 0.5));
        // Fewer than two frames can't make an animation.
        if (frames.Count < 2) { Toast.Show("Nothing remembered yet — the screen memory starts with Prap."); return null; }
        // A frame that repeats the previous one only lengthens it.
        var parts = new List<(BitmapSource Image, Int32Rect Bounds, int DelayMs)>();
        for (int i = 0; i < frames.Count; i++)
        {
            var (time, image, bounds) = frames[i];
            // Each frame lasts until the next frame's time; the last gets 250 ms. A frame that is
            // the same bitmap object as the previous one is folded into it. Example: frames at 0,
            // 100 and 300 ms where the second repeats the first give one 300 ms part, then a 250
            // ms part.
            var delay = i + 1 < frames.Count ? (int)(frames[i + 1].Item1 - time).TotalMilliseconds : 250;
            if (parts.Count > 0 && ReferenceEquals(parts[^1].Image, image))
            {
                parts[^1] = (parts[^1].Image, parts[^1].Bounds, parts[^1].DelayMs + delay);
                continue;
            }
            parts.Add((image, bounds, delay));
        }
        // The recording's timestamp also names its file.
        var at = DateTime.Now;
        var path = AppPaths.NewCapturePath(at, ".gif");
        // Encoding runs off the UI thread.
        await Task.Run(() =>
        {
            using var gif = new GifWriter(path, abs.Width, abs.Height, looping: true);
            foreach (var (image, bounds, delayMs) in parts)
            {
                // A frame's bounds may differ from the area, so the area's offset inside the frame
                // is clamped into the image and the copy shrinks to what fits. Example: an area at
                // X=500 and 2000 wide, in a frame at X=0 and 1920 wide, copies 1420 columns.
                int x = Math.Clamp(abs.X - bounds.X, 0, image.PixelWidth - 1), y = Math.Clamp(abs.Y - bounds.Y, 0, image.PixelHeight - 1);
                var src = new Int32Rect(x, y, Math.Min(abs.Width, image.PixelWidth - x), Math.Min(abs.Height, image.PixelHeight - y));
                // Four bytes per pixel, rows packed at src.Width * 4.
                var px = new byte[src.Width * src.Height * 4];
                image.CopyPixels(src, px, src.Width * 4, 0);
                // Frame delays under 40 ms are raised to 40.
                gif.AddFrame(px, src.Width * 4, 0, 0, delayMs: Math.Max(40, delayMs));
            }
        });
        // The title uses the window title, or the app name when that is blank.
        await AddRecordingAsync(path, RecordFormat.Gif, at, $"Last {ScreenMemory.Seconds} s — {(string.IsNullOrWhiteSpace(title) ? app : title)}", app, open);
        return path;
    }

    internal string? LastShare { get; private set; }

    private async Task CaptureImageAsync(CaptureOptions o)
    {
        // UI elements are gathered only for plain Region selections.
        var f = await FreezeAsync(o.Delay, elements: o.Area == "Region");
        try
        {
            Selection? sel;
            switch (o.Area)
            {
                // Full screen selects the entire frozen shot without showing a selector.
                case "FullScreen": sel = new Selection(new Int32Rect(0, 0, f.Screen.Width, f.Screen.Height), null, null); break;
                // LastArea reuses the previous rectangle; with none stored yet, the case doesn't
                // match and the default selector runs.
                case "LastArea" when _lastArea is { } last: sel = new Selection(last, null, null); break;
                case "Fixed": sel = Select(f, $"Place the {o.Width} × {o.Height} frame", new SelectOptions { FixedSize = new System.Windows.Size(o.Width, o.Height) }); break;
                case "Multiple": sel = Select(f, "Select several areas", new SelectOptions { Multiple = true }); break;
                case "Window": sel = Select(f, "Click a window · or drag a region · Esc = cancel"); break;
                case "AllInOne": sel = Select(f, "All-in-One: drag a region · click a window · then choose image, video or GIF"); break;
                default: sel = Select(f, "Drag a region · click a window · Enter = full screen · Esc = cancel"); break;
            }
            if (sel == null) return;
            _lastArea = sel.Rect;
            // All-in-One asks after the selection whether to make an image, video or GIF; null
            // ends the capture.
            if (o.Area == "AllInOne")
            {
                var allRect = new Int32Rect(sel.Rect.X + f.Screen.X, sel.Rect.Y + f.Screen.Y, sel.Rect.Width, sel.Rect.Height);
                var action = AllInOneHook != null ? AllInOneHook() : AllInOneChooser.Ask(allRect, 0, null, false);
                if (action == null) return;
                if (action is "Video" or "Gif")
                {
                    // Windows come back before the recording starts.
                    Restore(f);
                    // The player opens unless output is the library.
                    await RecordRegionAsync(action == "Gif" ? RecordFormat.Gif : RecordFormat.Mp4, allRect, sel.Window?.Title ?? f.Source.WindowTitle, sel.Window?.App ?? f.Source.App, o.Setup, o.Output != "Library");
                    return;
                }
            }
            // Several areas are composed into one image over their bounding rectangle; otherwise
            // the shot is cropped.
            var image = sel.Areas is { Count: > 0 } setAreas ? ComposeAreas(f.Shot, setAreas, sel.Rect) : ScreenCapture.Crop(f.Shot, sel.Rect);
            // A captured window is grabbed on its own with WGC where supported:
            // truer than a crop of the screen beneath it.
            if (sel.Window is { } win && WgcSession.IsSupported)
            {
                // A direct grab of that window gets 1500 ms; a null result or an exception keeps
                // the crop.
                try { if (await WgcSession.GrabAsync(() => WgcSession.ForWindow(win.Handle), 1500) is { } viaWgc) image = viaWgc; }
                catch { }
            }
            // The URL is kept only when no window was picked or the picked window is the
            // foreground one, so a background window isn't given the browser's address.
            var doc = NewDoc(image, sel.Window?.App ?? f.Source.App,
                                     sel.Window?.Title ?? f.Source.WindowTitle,
                                     sel.Window is null || sel.Window.Handle == Native.GetForegroundWindow() ? f.Url : null);
            if (sel.Areas is { Count: > 0 }) doc.Meta.Tags.Add("multiple areas");
            if (o.Cursor)
            {
                var c = f.Cursor; if (c != null)
                {
                    // The pointer position is turned into image coordinates by subtracting the
                    // screen origin and the selection offset. It is added as an annotation when
                    // any part of its image overlaps the capture: a 32-pixel cursor at cx = -20
                    // still shows its right 12 pixels.
                    double cx = c.X - f.Screen.X - sel.Rect.X, cy = c.Y - f.Screen.Y - sel.Rect.Y;
                    if (cx > -c.Image.PixelWidth && cy > -c.Image.PixelHeight && cx < image.PixelWidth && cy < image.PixelHeight)
                        doc.Page.Objects.Add(new Annotation { Kind = ShapeKind.Cursor, X1 = cx, Y1 = cy, X2 = cx + c.Image.PixelWidth, Y2 = cy + c.Image.PixelHeight,
                            Data = Convert.ToBase64String(ClipFile.EncodePng(c.Image)), Reason = "cursor" });
                }
            }
            // Capture info is added as an object on the page, built from the document's metadata.
            if (o.CaptureInfo) doc.Page.Objects.Add(Clip.Editor.CaptureInfo.Make(doc));
            // Effects are recorded on the page, not drawn into the pixels.
            var fx = doc.Page.Effects; fx.Border = o.Border; fx.Shadow = o.Shadow; fx.Rounded = o.Rounded; fx.TornEdge = o.TornEdge;
            Restore(f); // the bar is back before delivery, so "Open in bar" shows where you were
            await DeliverAsync(doc, o);
        }
        finally { Restore(f); }
    }

    /// One picture out of several regions, each placed where it was on the screen.
    internal static BitmapSource ComposeAreas(BitmapSource shot, IReadOnlyList<Int32Rect> areas, Int32Rect bounds)
    {
        // Each area is drawn at its offset from the bounding rectangle: an area at (120, 80) in
        // bounds at (100, 50) lands at (20, 30). Pixels no area covers stay transparent in the
        // render target.
        var v = new DrawingVisual();
        using (var dc = v.RenderOpen())
            foreach (var a in areas)
                dc.DrawImage(new CroppedBitmap(shot, a), new System.Windows.Rect(a.X - bounds.X, a.Y - bounds.Y, a.Width, a.Height));
        // At 96 dpi one drawing unit is one pixel, so the output is exactly bounds.Width by
        // bounds.Height.
        var rtb = new RenderTargetBitmap(bounds.Width, bounds.Height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        rtb.Render(v);
        // Converted from premultiplied to straight BGRA and frozen, which lets other threads read
        // it.
        var f = new FormatConvertedBitmap(rtb, System.Windows.Media.PixelFormats.Bgra32, null, 0);
        f.Freeze();
        return f;
    }

    /// <summary>
    /// Editor output saves and opens through SaveNewAndOpen; other outputs save with the default
    /// extension and index it, and savedAt is handed only to the preview.
    /// </summary>
    private async Task DeliverAsync(ClipDocument doc, CaptureOptions o)
    {
        string? savedAt = null;
        if (o.Output == "Editor") SaveNewAndOpen(doc);
        else { savedAt = AppPaths.NewCapturePath(doc.Meta.CapturedAt); ClipFile.Save(doc, savedAt); Library.Upsert(doc); LibraryChanged?.Invoke(this, EventArgs.Empty); }
        // Remembered as the latest delivered document.
        LastQuickCapture = doc;
        // The flattened bitmap, with annotations and effects drawn in, is what the clipboard,
        // sharing and export receive.
        var flat = Renderer.Flatten(doc);
        // Skipped for clipboard output, which copies below and reports the result.
        if (o.CopyToClipboard && o.Output != "Clipboard") SafeClipboard.SetImage(flat);
        // Sharing runs before the output's own action; "None" or an empty value skips it.
        if (o.Share is { Length: > 0 } share && share != "None") await ShareAfterAsync(doc, flat, share);
        switch (o.Output)
        {
            case "Preview": LastPreview = Clip.Capture.QuickPreview.Show(this, doc, savedAt); break;
            case "Library": Toast.Show("Saved to the library."); break;
            case "Clipboard": Toast.Show(SafeClipboard.SetImage(flat) ? "Captured and copied — paste with Ctrl+V." : "Couldn't reach the clipboard (another app is using it) — try again in a moment."); break;
            case "File":
                // File output defaults to an Exports folder inside the captures folder; the name
                // is the optional prefix and a space, then the capture time in yyyy-MM-dd HH.mm.ss
                // form, with the chosen extension.
                var folder = string.IsNullOrWhiteSpace(o.Folder) ? System.IO.Path.Combine(AppPaths.CapturesDir, "Exports") : o.Folder;
                System.IO.Directory.CreateDirectory(folder);
                var filePath = System.IO.Path.Combine(folder, (string.IsNullOrEmpty(o.Name) ? "" : o.Name + " ") + $"{doc.Meta.CapturedAt:yyyy-MM-dd HH.mm.ss}.{o.Format}");
                Clip.Share.ShareService.Export(flat, filePath, doc.DisplayTitle);
                Toast.Show("Saved " + System.IO.Path.GetFileName(filePath));
                break;
            case "Cloud":
                // A capture saved into a synced folder appears on every device
                // signed in to it.
                var cloud = Clip.Share.CloudFolders.Detect().FirstOrDefault(f => o.Folder == null || f.Name == o.Folder || string.Equals(f.Path, o.Folder, StringComparison.OrdinalIgnoreCase));
                if (cloud == null) { Toast.Show("No OneDrive / Dropbox / Google Drive folder found — saved to the library."); break; }
                var cloudPath = Clip.Share.ShareService.SaveToCloud(flat, doc.DisplayTitle, cloud);
                Toast.Show("Saved to " + cloud.Name + ": " + System.IO.Path.GetFileName(cloudPath));
                break;
        }
    }

    /// Perform the Share setting's action on a freshly captured image: copy a public
    /// link, draft an email, save to a cloud folder, post to Slack, or copy as a file.
    private async Task ShareAfterAsync(ClipDocument doc, BitmapSource flat, string share)
    {
        // LastShare records the kind and its result, such as "link " plus the URL or "cloud none";
        // a failure records "error " plus the message and shows a toast instead of throwing.
        try
        {
            switch (share)
            {
                case "Link":
                    var res = await Clip.Share.ShareService.UploadAsync(doc);
                    SafeClipboard.SetText(res.Url);
                    LastShare = "link " + res.Url;
                    Toast.Show("Link copied — " + res.Url);
                    break;
                case "Email":
                    // EmailDraft returns a URL that the shell opens.
                    var url = Clip.Share.ShareService.EmailDraft(doc);
                    LastShare = "email " + url;
                    Prompt.Shell(url);
                    break;
                case "Cloud":
                    // The share option takes the first detected synced folder, with no choice
                    // offered.
                    var folder = Clip.Share.CloudFolders.Detect().FirstOrDefault();
                    if (folder == null) { LastShare = "cloud none"; Toast.Show("No OneDrive / Dropbox / Google Drive folder found."); break; }
                    var path = Clip.Share.ShareService.SaveToCloud(flat, doc.DisplayTitle, folder);
                    LastShare = "cloud " + path;
                    Toast.Show("Saved to " + folder.Name + ": " + System.IO.Path.GetFileName(path));
                    break;
                case "Slack":
                    var posted = await Clip.Share.ShareService.SlackAsync(doc);
                    LastShare = "slack " + posted;
                    Toast.Show("Posted to Slack.");
                    break;
                case "CopyFile":
                    // "file busy" when the clipboard couldn't be reached; the toast is shown
                    // either way.
                    LastShare = Clip.Share.ShareService.CopyAsFile(doc) ? "file" : "file busy";
                    Toast.Show("Copied as a file — paste it into a chat or a folder.");
                    break;
            }
        }
        catch (Exception ex) { LastShare = "error " + ex.Message; Toast.Show("Couldn't share: " + ex.Message); }
    }
    /// <summary>
    /// The document most recently passed through DeliverAsync.
    /// </summary>
    internal ClipDocument? LastQuickCapture { get; private set; }

    /// <summary>
    /// There is no busy check at entry: image presets set the flag themselves, and other modes rely
    /// on Run's.
    /// </summary>
    public async Task RunPreset(CapturePreset p)
    {
        if (!Allowed()) return;
        // An unknown mode name falls back to Image.
        if (!Enum.TryParse<CaptureMode>(p.Mode, out var mode)) mode = CaptureMode.Image;
        if (mode is CaptureMode.Image or CaptureMode.Capture)
        {
            if (_busy) return; _busy = true;
            // The preset's own area, output, folder, format and name go straight into the options,
            // so Capture-mode presets also run as image captures.
            try { await CaptureImageAsync(new CaptureOptions { Area = p.Area, Width = p.Width, Height = p.Height, Delay = p.Delay, Cursor = p.Cursor, CaptureInfo = p.CaptureInfo, Border = p.Border, Shadow = p.Shadow, Rounded = p.Rounded, TornEdge = p.TornEdge, Output = p.Output, Folder = p.Folder, Format = p.Format, Name = p.Name }); }
            catch (Exception ex) { Prompt.Error(null, ex.Message); }
            finally { _busy = false; }
            return;
        }
        await Run(mode);
    }
    private async Task TimeLapseAsync()
    {
        // The prompt's default is the last interval used.
        var spec = TimeLapseHook?.Invoke() ?? Dialogs.Prompt(null, "Time-lapse capture", "Seconds between captures:", AiSettings.Load().TimeLapseSeconds.ToString());
        // Cancel, non-numeric text or a value under 1 ends quietly.
        if (!int.TryParse(spec, out var secs) || secs < 1) return;
        // The accepted interval is saved as the next default.
        var ss = AiSettings.Load(); ss.TimeLapseSeconds = secs; ss.Save();
        var f = await FreezeAsync(0);
        var sel = Select(f, "Select the area to capture repeatedly · Esc = cancel");
        // Windows are shown again as soon as the area is chosen, since later frames are taken from
        // the live screen.
        Restore(f);
        if (sel == null) return;
        var abs = new Int32Rect(sel.Rect.X + f.Screen.X, sel.Rect.Y + f.Screen.Y, sel.Rect.Width, sel.Rect.Height);
        // Exposed through TimeLapseCts for outside stopping; the toast's Esc action cancels the
        // same source.
        using var cts = TimeLapseCts = new System.Threading.CancellationTokenSource();
        var toast = Toast.ShowPersistent($"Time-lapse every {secs} s — press Esc to stop", () => cts.Cancel(), true);
        var frames = new List<BitmapSource>();
        var session = $"time-lapse {DateTime.Now:yyyy-MM-dd HH.mm}";
        try
        {
            // Stops on cancel or after 1000 frames. Each frame is saved and indexed as it is
            // taken, so an interrupted time-lapse still leaves its captures.
            while (!cts.IsCancellationRequested && frames.Count < 1000)
            {
                var img = ScreenCapture.CaptureRect(abs);
                frames.Add(img);
                var doc = NewDoc(img, f.Source.App, f.Source.WindowTitle, f.Url);
                // The session tag groups the frames of one run.
                doc.Meta.Tags = ["time-lapse", session];
                doc.Meta.Ai.Title = $"Time-lapse {frames.Count} — {doc.Meta.CapturedAt:HH:mm:ss}";
                ClipFile.Save(doc, AppPaths.NewCapturePath(doc.Meta.CapturedAt));
                Library.Upsert(doc);
                LibraryChanged?.Invoke(this, EventArgs.Empty);
                toast.Text = $"Time-lapse: {frames.Count} captured (every {secs} s) — Esc to stop";
                // Cancelling during the wait ends the delay early instead of throwing out of the
                // loop.
                try { await Task.Delay(TimeSpan.FromSeconds(secs), cts.Token); } catch (OperationCanceledException) { }
            }
        }
        finally { toast.Close(); TimeLapseCts = null; }
        // A run that ends with one frame stops here, with no GIF.
        if (frames.Count < 2) { Toast.Show($"Time-lapse: {frames.Count} capture saved."); return; }
        // Animated GIF. Frames are scaled to max 800 px wide to keep it small.
        var at = DateTime.Now;
        var path = AppPaths.NewCapturePath(at, ".gif");
        // Width is scaled to at most 800: a 1600×900 area becomes 800×450, while a 600-wide area
        // keeps scale 1. Each side is at least 2.
        double scale = Math.Min(1.0, 800.0 / abs.Width);
        int w = Math.Max(2, (int)(abs.Width * scale)), h = Math.Max(2, (int)(abs.Height * scale));
        using (var w2 = new GifWriter(path, w, h, looping: true))
        {
            foreach (var frame in frames)
            {
                var scaled = new FormatConvertedBitmap(new TransformedBitmap(frame, new System.Windows.Media.ScaleTransform(scale, scale)), PixelFormats.Bgra32, null, 0);
                var px = new byte[w * h * 4];
                // The copy rectangle is clipped to the scaled bitmap, which may come out a pixel
                // smaller than w or h; bytes not filled stay zero.
                scaled.CopyPixels(new Int32Rect(0, 0, Math.Min(w, scaled.PixelWidth), Math.Min(h, scaled.PixelHeight)), px, w * 4, 0);
                // Frames are 500 ms apart in the GIF, whatever the real interval.
                w2.AddFrame(px, w * 4, 0, 0, delayMs: 500);
            }
        }
        // The GIF is added like a recording and opens its player.
        await AddRecordingAsync(path, RecordFormat.Gif, at, $"Time-lapse ({frames.Count} frames, every {secs} s)", f.Source.App);
    }

    private async Task GrabTextAsync()
    {
        var f = await FreezeAsync(0);
        try
        {
            var sel = Select(f, "Select the text to copy · Esc = cancel");
            if (sel == null) return;
            // OCR runs on the crop of the frozen shot, not the live screen.
            var crop = ScreenCapture.Crop(f.Shot, sel.Rect);
            var (text, words) = await LocalVision.OcrAsync(crop);
            // Windows come back before the result is shown; the finally repeats this for early
            // returns.
            Restore(f);
            if (string.IsNullOrWhiteSpace(text)) { Toast.Show("No text found in that area."); return; }
            var copied = SafeClipboard.SetText(text);
            // Open the text in a window when the setting asks for it, or when
            // the clipboard couldn't be reached — the text is not lost then.
            if (AiSettings.Load().GrabTextOpensWindow || !copied)
            {
                // The origin label names the source app when it is known.
                var origin = string.IsNullOrWhiteSpace(f.Source.App) ? "Grabbed text" : "Grabbed from " + f.Source.App;
                var win = OpenText(text, origin);
                win.Activate();
                Toast.Show(copied
                    ? $"Copied {words.Count} words — paste anywhere with Ctrl+V, or edit and save them here."
                    : "The clipboard was busy, so the text is in Prap Text — click Copy all.");
            }
            else Toast.Show($"Copied {words.Count} words to the clipboard — paste anywhere with Ctrl+V.");
        }
        finally { Restore(f); }
    }

    private async Task ScrollingAsync()
    {
        var f = await FreezeAsync(0);
        var sel = Select(f, "Select the scrolling area (or click a window) · capture scrolls automatically · Esc = cancel");
        // A cancelled selection restores the windows and ends.
        if (sel == null) { Restore(f); return; }
        var abs = new Int32Rect(sel.Rect.X + f.Screen.X, sel.Rect.Y + f.Screen.Y, sel.Rect.Width, sel.Rect.Height);
        using var cts = new System.Threading.CancellationTokenSource();
        var toast = Toast.ShowPersistent("Scrolling… press Esc to finish here", () => cts.Cancel(), true);
        BitmapSource? img = null;
        // Esc cancels the token; a returned image is kept, and a cancellation exception leaves img
        // null.
        try { img = await ScrollingCapture.RunAsync(abs, new Progress<string>(s => toast.Text = s + "   (Esc = finish here)"), cts.Token, 80, 30000); }
        catch (OperationCanceledException) { }     // Esc = keep what was captured so far
        finally { toast.Close(); Restore(f); }
        // With nothing captured, it falls back to the selected area of the frozen shot, provided
        // that has a size.
        if (img == null) img = sel.Rect.Width > 0 && sel.Rect.Height > 0 ? new CroppedBitmap(f.Shot, sel.Rect) : null;
        if (img == null) return;
        // Scrolling results open in the editor regardless of output settings.
        SaveNewAndOpen(NewDoc(img, sel.Window?.App ?? f.Source.App,
                                   sel.Window?.Title ?? f.Source.WindowTitle,
                                   f.Url));
    }

    /// Record video/GIF. `area` is a Video selection: "FullScreen", "LastArea",
    /// or anything else for drag-a-region (clicking a window records that window).
    private async Task RecordAsync(RecordFormat format, CaptureSetup? setup = null, string area = "Region")
    {
        var f = await FreezeAsync(0);
        // "FullScreen" records the monitor under the pointer, not the whole virtual screen;
        // "LastArea" reuses the stored rectangle when there is one, otherwise the selector
        // appears.
        Selection? sel = area switch
        {
            "FullScreen" => new Selection(MonitorUnderCursor(f.Screen), null, null),
            "LastArea" when _lastArea is { } last => new Selection(last, null, null),
            _ => Select(f, "Select the area to record as " + (format == RecordFormat.Gif ? "GIF" : "video") + " · click a window · Enter = full screen"),
        };
        if (sel == null) { Restore(f); return; }
        _lastArea = sel.Rect;
        var abs = new Int32Rect(sel.Rect.X + f.Screen.X, sel.Rect.Y + f.Screen.Y, sel.Rect.Width, sel.Rect.Height);
        Restore(f);   // the windows are back before recording starts, as in image capture
        // Opening the player is skipped only when a setup routes output to the library; with no
        // setup, setup?.OpenIn is null and the player opens.
        await RecordRegionAsync(format, abs, sel.Window?.Title ?? f.Source.WindowTitle, sel.Window?.App ?? f.Source.App, setup, setup?.OpenIn != "Library");
    }

    /// Run one recording session end to end: announce it, step the capture
    /// bar aside while the recorder is up, and bring it back afterward.
    private static async Task RecordingSession(RecorderBar bar)
    {
        // Listeners, including this service's tray icon, hear the start before the bar shows.
        RecordingChanged?.Invoke(true);
        // Every start gets its end, even for a bar that closes fast.
        bar.Closed += (_, _) => RecordingChanged?.Invoke(false);
        // Visible capture bars are hidden for the session and shown again in finally, even if
        // showing the bar throws.
        var stepAside = System.Windows.Application.Current.Windows.OfType<CaptureWindow>().Where(w => w.IsVisible).ToList();
        foreach (var w in stepAside) w.Hide();
        var done = new TaskCompletionSource();
        // The session ends when the bar closes, however it closes.
        bar.Closed += (_, _) => done.TrySetResult();
        try { bar.Show(); bar.Activate(); await done.Task; }
        finally { foreach (var w in stepAside) { try { w.Show(); } catch (InvalidOperationException) { } } }
    }

    /// Full-screen recording: the monitor under the pointer, with even
    /// dimensions, relative to the virtual screen.
    private static Int32Rect MonitorUnderCursor(Int32Rect vs)
    {
        // Bounds of the pointer's monitor in screen coordinates, made relative to the virtual
        // screen below.
        var mon = System.Windows.Forms.Screen.FromPoint(System.Windows.Forms.Cursor.Position).Bounds;
        // & ~1 clears the lowest bit so both sides are even: 1365 becomes 1364.
        return new Int32Rect(mon.X - vs.X, mon.Y - vs.Y, mon.Width & ~1, mon.Height & ~1);
    }

    /// Record an area that's already been worked out in absolute coordinates.
    private async Task RecordRegionAsync(RecordFormat format, Int32Rect abs, string title, string app, CaptureSetup? setup, bool open)
    {
        var at = DateTime.Now;
        var path = AppPaths.NewCapturePath(at, format == RecordFormat.Gif ? ".gif" : ".mp4");
        var bar = new RecorderBar(abs, path, format, false, setup);
        // Kept so other code can reach the running recorder.
        CurrentRecorder = bar;
        await RecordingSession(bar);
        // A null Result means the recording wasn't kept; nothing is added.
        if (bar.Result == null) return;
        // Click positions are stored beside MP4 files for AutoZoom; GIFs don't get them.
        if (format == RecordFormat.Mp4 && bar.Clicks.Count > 0) AutoZoom.SaveClicks(path, bar.Clicks);
        // Without a title, a generic one per format is used.
        await AddRecordingAsync(path, format, at, string.IsNullOrWhiteSpace(title) ? (format == RecordFormat.Gif ? "GIF recording" : "Screen recording") : title, app, open);
        var share = setup?.Share;
        // Sharing runs after the library entry exists, and only when a setup names a share other
        // than None.
        if (share != null && share != "None") await ShareVideoAfterAsync(path, string.IsNullOrWhiteSpace(title) ? "Recording" : title, share);
    }

    /// Video's Share setting, applied once the file is saved: a link copied,
    /// the file saved into a synced folder, or copied as a file.
    private async Task ShareVideoAfterAsync(string path, string title, string share)
    {
        try
        {
            switch (share)
            {
                case "Link":
                    var url = await Clip.Share.Collaboration.ShareVideoAsync(path, title);
                    SafeClipboard.SetText(url);
                    LastShare = "link " + url;
                    Toast.Show("Link copied — " + url);
                    break;
                case "Cloud":
                    var folder = Clip.Share.CloudFolders.Detect().FirstOrDefault();
                    if (folder == null) { LastShare = "cloud none"; Toast.Show("No OneDrive / Dropbox / Google Drive folder found."); break; }
                    // The copy goes into a subfolder of the first detected synced folder, keeping
                    // the file name and overwriting an earlier copy.
                    var saved = System.IO.Path.Combine(folder.Path, "Prap", System.IO.Path.GetFileName(path));
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(saved)!);
                    System.IO.File.Copy(path, saved, overwrite: true);
                    LastShare = "cloud " + saved;
                    Toast.Show("Saved to " + folder.Name + ": " + System.IO.Path.GetFileName(saved));
                    break;
                case "CopyFile":
                    // The video file itself goes on the clipboard as a file list.
                    LastShare = SafeClipboard.SetFiles([path]) ? "file" : "file busy";
                    Toast.Show("Copied as a file — paste it into a chat or a folder.");
                    break;
                // Other share kinds are recorded as unsupported, with no toast.
                default: LastShare = "unsupported " + share; break;
            }
        }
        catch (Exception ex) { LastShare = "error " + ex.Message; Toast.Show("Couldn't share: " + ex.Message); }
    }

    /// Camera only: a bubble in the middle of the work area, recorded
    /// without its rim.
    private async Task RecordCameraAsync()
    {
        // Without a camera, only the toast is shown.
        if (!await CameraBubble.AvailableAsync()) { Toast.Show("No camera found."); return; }
        var wa = Clip.Ui.Theme.WorkArea();
        // Bubble size is 60% of the work area's width, capped at 960.
        var cam = new CameraBubble(Math.Min(960, wa.Width * 0.6));
        cam.Locked = true;   // recording: the bubble is what the recording is of, not a thing in a corner
        cam.Left = wa.Left + (wa.Width - cam.Width) / 2;
        // Centred in the work area, 30 units above the middle.
        cam.Top = wa.Top + (wa.Height - cam.Height) / 2 - 30;
        cam.Show();
        // The pause lets the bubble reach the screen before its frame is measured.
        await Task.Delay(300);
        // FrameBounds is read from the window handle, so the rectangle is in screen pixels.
        var frame = Native.FrameBounds(new System.Windows.Interop.WindowInteropHelper(cam).Handle);
        var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(cam).DpiScaleX;
        // The rim width scales with DPI and rounds up: at 150% scaling 13 × 1.5 = 19.5 gives 20.
        var pad = (int)Math.Ceiling(13 * dpi);   // the rim, left out
        // The rim is removed on every side, and width and height are made even as in
        // MonitorUnderCursor.
        var abs = new Int32Rect(frame.Left + pad, frame.Top + pad, (frame.Width - 2 * pad) & ~1, (frame.Height - 2 * pad) & ~1);
        var at = DateTime.Now;
        var path = AppPaths.NewCapturePath(at, ".mp4");
        CurrentRecorder = new RecorderBar(abs, path, RecordFormat.Mp4, true, null);
        // The bubble closes whether the session ends normally or throws.
        try { await RecordingSession(CurrentRecorder); }
        finally { cam.Close(); }
        if (CurrentRecorder.Result == null) return;
        // Uses the default open flag, so the camera recording opens in the player.
        await AddRecordingAsync(path, RecordFormat.Mp4, at, "Camera recording", "Camera");
    }

    /// Presenting a group: the captures play on a stage, the stage is
    /// recorded, and the recording lands in the library like any other.
    public async Task PresentAsync(IReadOnlyList<ClipDocument> docs)
    {
        // Nothing to present for an empty list.
        if (docs.Count == 0) return;
        // Each capture is flattened once up front; the stage plays these bitmaps.
        var frames = docs.Select(d => (BitmapSource)Clip.Render.Renderer.Flatten(d)).ToList();
        var stage = new PresentWindow(frames) { }; CurrentPresentation = stage;
        stage.Show();
        await Task.Delay(400);   // the stage's first frame is on screen
        var at = DateTime.Now;
        var path = AppPaths.NewCapturePath(at, ".mp4");
        // The bar records the stage's screen region.
        var bar = new RecorderBar(stage.Region(), path, RecordFormat.Mp4, false, null);
        CurrentRecorder = bar;
        var done = new TaskCompletionSource();
        bar.Closed += (_, _) => done.TrySetResult();
        // Closing the stage closes the bar, which ends the wait; closing the bar first also ends
        // it, and the stage is closed below.
        stage.Closed += (_, _) => { if (bar.IsVisible) bar.Close(); };
        bar.Show();
        await done.Task;
        stage.Close(); CurrentPresentation = null;
        if (bar.Result == null) return;
        // As with region recordings, clicks are stored for AutoZoom.
        if (bar.Clicks.Count > 0) AutoZoom.SaveClicks(path, bar.Clicks);
        // One capture titles the recording after itself; several give "Walkthrough of N captures".
        await AddRecordingAsync(path, RecordFormat.Mp4, at, docs.Count == 1 ? docs[0].DisplayTitle : $"Walkthrough of {docs.Count} captures", "Prap presenter");
    }

    internal Clip.Recording.RecorderBar? CurrentRecorder { get; private set; }
    internal Clip.Recording.PresentWindow? CurrentPresentation { get; private set; }

    /// A recording becomes a library item like any capture — thumbnail first
    /// frame — and opens its player.
    private async Task AddRecordingAsync(string path, RecordFormat format, DateTime at, string title, string app, bool open = true)
    {
        // The "N" format gives 32 hex digits without hyphens, used for both the thumbnail file and
        // the media entry.
        var id = Guid.NewGuid().ToString("N");
        try
        {
            // MP4 thumbnails come from VideoWindow.SaveThumb; GIFs use their first frame as a PNG.
            // A failure is ignored here, and EnsureMediaThumbsAsync later fills in thumbnails that
            // are still missing.
            if (format == RecordFormat.Mp4) await VideoWindow.SaveThumb(id, path);
            else
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(AppPaths.ThumbPath(id))!);
                using var gs = System.IO.File.OpenRead(path);
                var dec = new GifBitmapDecoder(gs, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                System.IO.File.WriteAllBytes(AppPaths.ThumbPath(id), ClipFile.EncodePng(dec.Frames[0]));
            }
        }
        catch { }
        // Straight to the index, without rescanning the whole library.
        Library.UpsertMedia(new Clip.Library.MediaEntry(id, path, at, title, app, format == RecordFormat.Gif ? "gif" : "video", "", ""));
        // The entry goes into the index directly, so it appears before any folder sync would find
        // it.
        LibraryChanged?.Invoke(this, EventArgs.Empty);
        // The player opens only when asked; it is also passed to transcription so it can show
        // progress.
        var player = open ? OpenMedia(path) : null;

        // Videos with speech come into the library searchable. The recording
        // has already been saved and counted; transcription catches up below.
        if (format == RecordFormat.Mp4 && Transcriber.Available && AiSettings.Load().AutoTranscribe)
            _ = TranscribeAfterRecordingAsync(path, player);
        else if (!open) Toast.Show("Recording saved to the library.");
    }

    /// The recording is saved the moment the bar closes; the transcript is
    /// shown on the player once it's ready.
    private async Task TranscribeAfterRecordingAsync(string path, Clip.Video.VideoWindow? player)
    {
        // With no player these calls do nothing; the toast at the end still reports the outcome.
        player?.ShowTranscribing(TimeSpan.Zero);
        // notify is off, so the toast below is the only one.
        var segs = await TranscribeInBackgroundAsync(path, new Progress<TimeSpan>(t => player?.ShowTranscribing(t)), notify: false);
        player?.TranscriptDone(segs);
        // Null means failure, an empty list means no speech, otherwise the count of lines.
        Toast.Show(segs == null ? "Recording saved — transcription failed (✦ Enhance › Transcribe to retry)."
            : segs.Count == 0 ? "Recording ready — no speech to transcribe."
            : $"Recording ready — transcript added ({segs.Count} lines). What you said is now searchable.");
    }
    /// Transcribe a video in the background and add it to the library afterwards.
    /// Returns the transcript (null if it failed) so a caller can put it in a
    /// guide too; `notify` turns the plain "transcribed" toast off when another
    /// toast is on screen, so the two can't stack.
    public async Task<List<Clip.Ai.TranscriptSegment>?> TranscribeInBackgroundAsync(string path, IProgress<TimeSpan>? progress = null, bool notify = true)
    {
        // Counted before the attempt, so failed runs count too.
        Interlocked.Increment(ref TranscriptionsStarted);
        try
        {
            var segs = await Transcriber.TranscribeAsync(path, progress);
            // An empty transcript writes nothing and leaves the library text unchanged.
            if (segs.Count == 0) return segs;
            // Subtitles go next to the video with the same name and a .srt extension, e.g.
            // clip.mp4 gets clip.srt; the words are saved and the text set on the library entry
            // for search.
            System.IO.File.WriteAllText(System.IO.Path.ChangeExtension(path, ".srt"), Transcriber.ToSrt(segs));
            Transcriber.SaveWords(path, segs);
            Library.SetMediaText(path, Transcriber.ToText(segs));
            LibraryChanged?.Invoke(this, EventArgs.Empty);
            if (notify) Toast.Show("Transcribed " + System.IO.Path.GetFileName(path) + " — the spoken words are now searchable.");
            return segs;
        }
        catch (Exception ex) { if (notify) Toast.Show("Transcription failed: " + ex.Message); return null; }
    }

    private async Task StepsAsync()
    {
        var bar = new StepBar();
        // Exposed through CurrentStepBar while the session runs.
        CurrentStepBar = bar; bar.Show();
        await Task.Delay(100);                        // let it paint before the mode activates
        List<Clip.Capture.StepShot> steps;
        string session;
        // The recorder gets the bar's handle and is disposed when this block ends, after the guide
        // is built.
        using (var rec = new Clip.Capture.StepRecorder(new WindowInteropHelper(bar).Handle))
        {
            rec.Warm();      // pay for Windows' screenshot hiccup now, not under the first click
            // Step events can arrive off the UI thread, so the bar's counter is updated on the
            // dispatcher.
            rec.StepAdded += s => System.Windows.Application.Current.Dispatcher.InvokeAsync(() => bar.Count = s.Number);
            // Done completes with whether the steps should be kept; discarding, or having no
            // steps, ends here.
            var saved = await bar.Done.Task;
            bar.Close();
            if (!saved || rec.Steps.Count == 0) return;
            session = $"session-{DateTime.Now:yyyyMMdd-HHmmss}";
            await rec.LabelsReady();     // the UIA read finishes after the bar closes
            steps = rec.Steps;
            var docs = steps.Select(s =>
            {
                var d = Clip.Capture.StepRecorder.ToDocument(s, session);
                // Labels keyed by step number give the clicked element's text and role where the
                // read found one.
                if (rec.Labels.TryGetValue(s.Number, out var l)) { d.Meta.ClickLabel = l.Item1; d.Meta.ClickRole = l.Item2; }
                return d;
            }).ToList();
            var toast = Toast.ShowPersistent($"Building guide from {docs.Count} steps…", null, false);
            try
            {
                foreach (var d in docs)
                {
                    try { (d.Meta.OcrText, d.Meta.OcrWords) = await LocalVision.OcrAsync(d.Original); }
                    catch { }                            // OCR is best-effort per step
                    // Each step is saved and indexed before the guide is built, so the steps are
                    // in the library even if guide writing fails.
                    ClipFile.Save(d, AppPaths.NewCapturePath(d.Meta.CapturedAt));
                    Library.Upsert(d);
                }
                LibraryChanged?.Invoke(this, EventArgs.Empty);
                // The toast stays up through guide writing and is closed in finally.
                await WriteGuideAsync(docs, toast);
            }
            finally { toast.Close(); }
        }
    }

    /// Build a guide out of captured steps (and their voice notes) and show it.
    /// Public so tests can drive the whole pipeline with the demo's series.
    public async Task WriteGuideAsync(IReadOnlyList<ClipDocument> docs, Toast? toast = null)
    {
        // The toast text changes only when an AI service is configured.
        if (toast != null && Ai.Configured) toast.Text = "Claude is writing the guide…";
        var guide = await Clip.Guides.GuideBuilder.BuildAsync(docs, Ai);
        // In any private mode other than "Off", the documents are redacted after the guide is
        // built and before it is written.
        if (Clip.Ai.AiSettings.Load().PrivateMode != "Off")
            Clip.Guides.GuideBuilder.RedactForSharing(docs);
        // The folder name is the guide title plus the current minute, with invalid characters
        // replaced; if that folder exists, " (2)", " (3)" and so on are tried until one is free.
        var folder = System.IO.Path.Combine(AppPaths.CapturesDir, "Guides", Safe($"{guide.Title} {DateTime.Now:yyyy-MM-dd HHmm}"));
        for (int n = 2; System.IO.Directory.Exists(folder); n++)
            folder = System.IO.Path.Combine(AppPaths.CapturesDir, "Guides", Safe($"{guide.Title} {DateTime.Now:yyyy-MM-dd HHmm} ({n})"));
        var path = Clip.Guides.GuideBuilder.Write(guide, docs, folder);
        // A Word copy alongside the folder — images embedded, same wording the
        // window shows.
        try
        {
            // Each block pairs a step's instruction and note with the step-N.png image read from
            // the guide folder; steps beyond the guide's step list get an empty instruction. Any
            // failure skips only the Word copy.
            var blocks = docs.Select((d, i) => new Clip.Share.DocBlock(
                $"Step {i + 1}. {(i < guide.Steps.Count ? guide.Steps[i].Instruction : "")}",
                i < guide.Steps.Count ? guide.Steps[i].Note : null,
                new System.Windows.Media.Imaging.BitmapImage(new Uri(System.IO.Path.Combine(folder, $"step-{i + 1}.png"))))).ToList();
            Clip.Share.OfficeWriter.Docx(System.IO.Path.Combine(folder, "guide.docx"), guide.Title, guide.Intro, blocks);
        }
        catch { }
        // Remembered as the path of the latest guide.
        LastGuide = path;
        var win = new Clip.Guides.GuideWindow(guide, docs, folder);
        LastGuideWindow = win;
        // The hook receives the window instead of it being shown.
        if (GuideWindowHook != null) GuideWindowHook(win);
        else { win.Show(); win.Activate(); }
    }
    internal Clip.Guides.GuideWindow? LastGuideWindow { get; private set; }
    internal StepBar? CurrentStepBar { get; private set; }
    /// <summary>
    /// Each invalid file-name character becomes '_' and the ends are trimmed: "Q3: plan/draft"
    /// becomes "Q3_ plan_draft".
    /// </summary>
    private static string Safe(string s) => string.Concat(s.Select(c => System.IO.Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)).Trim();
    /// <summary>
    /// CapturedAt is set to now, which NewCapturePath uses to name the file.
    /// </summary>
    private static ClipDocument NewDoc(BitmapSource img, string app, string window, string? url = null) =>
        new() { Original = img, Meta = { App = app, WindowTitle = window, Url = url, CapturedAt = DateTime.Now } };
    public void SaveNewAndOpen(ClipDocument doc)
    {
        // Save, index, notify, then open, so the editor opens on a document already in the
        // library.
        ClipFile.Save(doc, AppPaths.NewCapturePath(doc.Meta.CapturedAt));
        Library.Upsert(doc);
        LibraryChanged?.Invoke(this, EventArgs.Empty);
        var win = OpenEditor(doc);
        win.Activate();
        // Auto-describe runs unawaited when the setting is on and an AI service is configured.
        if (AiSettings.Load().AutoDescribe && Ai.Configured) _ = win.AutoDescribeAsync();
    }
    public Clip.Text.TextWindow OpenText(string text, string origin, string? path = null)
    { var w = new Clip.Text.TextWindow(text, origin, Ai, path); w.Show(); return w; }
    public Clip.Editor.EditorWindow OpenEditor(ClipDocument doc)
    {
        var win = new Clip.Editor.EditorWindow(doc, Library, Ai, this);
        // Saves in the editor are relayed as LibraryChanged.
        win.Saved += (_, _) => LibraryChanged?.Invoke(this, EventArgs.Empty);
        win.Show(); return win;
    }
    public Clip.Video.VideoWindow? OpenMedia(string path)
    {
        // Only MP4 files get the built-in player, which can send frames back as captures through
        // SaveNewAndOpen; any other file is opened by the shell and null is returned.
        if (path.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase))
        {
            var win = new Clip.Video.VideoWindow(path, Library, SaveNewAndOpen) { AiService = Ai };
            win.LibraryChanged += (_, _) => LibraryChanged?.Invoke(this, EventArgs.Empty);
            win.Show();
            return win;
        }
        Prompt.Shell(path);
        return null;
    }
    public void Dispose()
    {
        // The event is static, so without unsubscribing it would keep this instance reachable and
        // keep calling its handler.
        RecordingChanged -= OnRecordingChanged;
        _hold?.Dispose();
        ScreenMemory.Stop();
        // Built-in mode hotkeys are unregistered before the window that owns them is disposed.
        for (int i = 0; i < Hotkeys.Length; i++) Native.UnregisterHotKey(_msgWindow.Handle, WmHotkey + i);
        _msgWindow.Dispose(); _watcher?.Dispose(); if (_tray != null) { _tray.Visible = false; _tray.Dispose(); }
    }

    /// Changed library files, collected until the sync timer fires.
    private readonly HashSet<string> _changed = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// FileSystemWatcher raises events on worker threads; the path is added on the dispatcher and
    /// the timer restarted, so a sync fires 1.5 s after the last change. Example: ten events spread
    /// over one second lead to a single sync of the distinct paths.
    /// </summary>
    private void QueueSync(string p)
    {
        System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
        { lock (_changed) _changed.Add(p); _syncTimer!.Stop(); _syncTimer.Start(); }));
    }
    private void OnSyncTick(object? sender, EventArgs e)
    {
        // Stopped first, so it won't tick again until a new change restarts it.
        _syncTimer!.Stop();
        // The set is swapped out under the lock, so changes queued during syncing land in the next
        // batch.
        string[] batch; lock (_changed) { batch = _changed.ToArray(); _changed.Clear(); }
        foreach (var p in batch) Library.SyncFile(p);
        // One notification per batch; new media files may need thumbnails.
        if (batch.Length != 0) { LibraryChanged?.Invoke(this, EventArgs.Empty); _ = EnsureMediaThumbsAsync(); }
    }

    /// Videos added (or first seen) after start get a thumbnail in the
    /// background — no rescan needed, and misses retry on sync events and
    /// at the next start.
    public async Task EnsureMediaThumbsAsync()
    {
        // Up to 500 entries each of video and GIF, from empty search queries.
        foreach (var m in Library.Search("", 500, "video").Concat(Library.Search("", 500, "gif")))
        {
            // Entries with a thumbnail, or whose file is gone, are skipped; a failure leaves the
            // thumbnail missing so a later call retries.
            if (File.Exists(AppPaths.ThumbPath(m.Id)) || !File.Exists(m.Path)) continue;
            try
            {
                if (m.Kind == "video") await VideoWindow.SaveThumb(m.Id, m.Path);
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(AppPaths.ThumbPath(m.Id))!);
                    using var gs = File.OpenRead(m.Path);
                    var dec = new GifBitmapDecoder(gs, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                    File.WriteAllBytes(AppPaths.ThumbPath(m.Id), ClipFile.EncodePng(dec.Frames[0]));
                }
            }
            catch { }
        }
    }

    /// Move the whole library to another folder: files first, then point at
    /// it and index in place. Existing files are never overwritten.
    public int MoveLibrary(string folder, bool moveFiles)
    {
        var old = AppPaths.CapturesDir;
        Directory.CreateDirectory(folder);
        int moved = 0;
        // Files move only when asked, when the old folder exists, and when the two paths differ
        // after resolving and trimming a trailing backslash, compared without case.
        if (moveFiles && Directory.Exists(old) && !string.Equals(Path.GetFullPath(old).TrimEnd('\\'), Path.GetFullPath(folder).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
        {
            // The listing is materialized before moving, so the moves don't disturb the
            // enumeration.
            foreach (var src in Directory.EnumerateFiles(old, "*", SearchOption.AllDirectories).ToList())
            {
                // Relative layout is kept: old\Guides\x\step-1.png goes to
                // folder\Guides\x\step-1.png.
                var dest = Path.Combine(folder, Path.GetRelativePath(old, src));
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                // A file already at the destination stays in the old folder, and failed moves are
                // skipped; neither is counted, so the result is the number actually moved.
                if (!File.Exists(dest)) { try { File.Move(src, dest); moved++; } catch { } }
            }
        }
        // The new folder becomes the library root even when nothing moved, then it is reindexed
        // and watched.
        AppPaths.CapturesDir = folder;
        Library.Reindex();
        WatchLibraryFolder();
        LibraryChanged?.Invoke(this, EventArgs.Empty);
        _ = EnsureMediaThumbsAsync();
        return moved;
    }
    public void WatchLibraryFolder()
    {
        // An earlier library watcher is disposed, so only one watches the current folder.
        _watcher?.Dispose();
        _printWatcher?.Dispose();
        System.IO.Directory.CreateDirectory(AppPaths.CapturesDir);
        // Changes are collected and synced together once things go quiet.
        _syncTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1500) };
        // Removing before adding keeps exactly one tick handler when this method runs more than
        // once.
        _syncTimer.Tick -= OnSyncTick;
        _syncTimer.Tick += OnSyncTick;
        // Subdirectories are included, and file-name, size and write changes are reported.
        _watcher = new FileSystemWatcher(AppPaths.CapturesDir) { IncludeSubdirectories = true,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite };
        _watcher.Created += (_, e) => QueueSync(e.FullPath);
        _watcher.Changed += (_, e) => QueueSync(e.FullPath);
        _watcher.Deleted += (_, e) => QueueSync(e.FullPath);
        _watcher.Renamed += (_, e) => { QueueSync(e.OldFullPath); QueueSync(e.FullPath); };   // both the old and the new name
        // Events start only after all handlers are attached.
        _watcher.EnableRaisingEvents = true;
    }

    /// The screen as it was when a capture began, and the windows hidden for it.
    private sealed record Frozen(BitmapSource Shot, Int32Rect Screen, CaptureSource Source, string? Url, List<Window> Hidden)
    {
        /// <summary>
        /// Pointer image and position at capture time.
        /// </summary>
        public CursorShot? Cursor { get; init; }
        /// <summary>
        /// Defaults to an empty list, so the selector receives a list even when no elements were
        /// gathered.
        /// </summary>
        public List<UiElements.Element> Elements { get; init; } = new();
    }

    /// How an image capture is taken and where it goes.
    public sealed record CaptureOptions
    {
        /// <summary>
        /// Defaults: region selection, a 1280×720 fixed size, no delay, editor output, png export
        /// and no share.
        /// </summary>
        public string Area { get; init; } = "Region";
        public int Width { get; init; } = 1280;
        public int Height { get; init; } = 720;
        public int Delay { get; init; }
        public bool Cursor { get; init; }
        public bool CaptureInfo { get; init; }
        public bool Border { get; init; }
        public bool Shadow { get; init; }
        public bool Rounded { get; init; }
        public bool TornEdge { get; init; }
        public string Output { get; init; } = "Editor";
        public string? Folder { get; init; }
        public string Format { get; init; } = "png";
        public string? Name { get; init; }
        public string? Share { get; init; } = "None";
        public bool CopyToClipboard { get; init; }
        public CaptureSetup? Setup { get; init; }
    }
}
