/*
 * Hosts a player window for one recording, where the user marks an in/out range on the timeline
 * and saves new files made from it with Windows.Media.Editing compositions: trimmed or cut copies,
 * GIFs, thumbnails and single frames. The constructor builds the whole UI in code and wires up the
 * player, the seek slider and a 100 ms timer that keeps the slider and time label in step with
 * playback. The marked range lives in _in and _out, measured against _duration, and Marks() must
 * run after every change so it can redraw the bar, enable the trim buttons and rewrite the status
 * line. The Enhance and Share menus start transcription, chapters, auto-zoom, pause cutting and
 * uploading. Each new file is added to the library, announced through LibraryChanged and opened in
 * a new window of this same type.
 */
namespace Clip.Video;

using Clip.Library;
using Clip.Model;
using Clip.Ui;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

/// <summary>Trim a clip: drag the timeline, mark start/end with buttons or keys, save a trimmed copy.</summary>
public sealed class VideoWindow : Window
{
    private readonly string _path;
    private readonly ClipLibrary _library;
    private readonly Action<ClipDocument> _openImage;
    /// <summary>
    /// Manual loading means setting Source alone does not start the media; the Loaded handler calls
    /// Play to open it. ScrubbingEnabled lets a paused player still show the frame at each new
    /// Position.
    /// </summary>
    private readonly MediaElement _player = new() { LoadedBehavior = MediaState.Manual, UnloadedBehavior = MediaState.Stop, ScrubbingEnabled = true };
    /// <summary>
    /// The slider's value is in seconds, and MediaOpened sets Maximum to the duration.
    /// IsMoveToPointEnabled makes a click on the track jump straight there, which the ValueChanged
    /// handler turns into a seek.
    /// </summary>
    private readonly Slider _seek = new() { Minimum = 0, IsMoveToPointEnabled = true, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _time = new() { VerticalAlignment = VerticalAlignment.Center, Width = 130, Foreground = Theme.Brush("Muted") };
    private readonly TextBlock _status = new() { Foreground = Theme.Brush("Muted"), VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// This canvas lies under the slider in the same grid cell and draws the marked range. It
    /// ignores hit testing so that clicks fall through to the slider.
    /// </summary>
    private readonly Canvas _marks = new() { Height = 6, IsHitTestVisible = false };
    private readonly Button _play, _keep, _remove, _clearMarks;
    private readonly ListBox _transcript = new() { BorderThickness = new Thickness(0), FontSize = 13 };
    private readonly Border _transcriptPanel;
    /// <summary>
    /// Each tick copies the play position into the slider and the time label. Nothing else moves
    /// the slider during playback.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(100) };
    /// <summary>
    /// The marked range as offsets from the start of the video. A range of _in = 0 and _out =
    /// _duration counts as nothing marked; see HasMarks.
    /// </summary>
    private TimeSpan _in, _out, _duration;
    /// <summary>
    /// Set between the thumb's DragStarted and DragCompleted. While it is set, the timer leaves the
    /// slider alone and every value change seeks the player.
    /// </summary>
    private bool _dragging;
    /// <summary>
    /// Kept by hand because MediaElement does not report whether it is playing. TogglePlay,
    /// MediaEnded and SaveFrame keep it matched to the button caption.
    /// </summary>
    private bool _playing;
    private string? _speech; // last thing the transcriber said — Mark/Clear restores it

    public event EventHandler? LibraryChanged;
    internal string StatusText => _status.Text;
    internal TimeSpan Duration => _duration;
    /// <summary>
    /// Sets both ends with no ordering or range check, then redraws through Marks.
    /// </summary>
    internal void SetRange(TimeSpan a, TimeSpan b) { _in = a; _out = b; Marks(); }

    public VideoWindow(string path, ClipLibrary library, Action<ClipDocument> openImage)
    {
        Theme.Dress(this);
        _path = path; _library = library; _openImage = openImage;
        Title = Path.GetFileName(path) + " — Solvivan";
        Width = 1100; Height = 760; MinWidth = 700; MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        _play = Tb("▶ Play", "Play / pause  (Space)", (_, _) => TogglePlay());
        _play.MinWidth = 78;
        var marks = new DockPanel { Margin = new Thickness(12, 4, 12, 8), LastChildFill = false };
        var trim = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        trim.Children.Add(Caption("TRIM"));
        trim.Children.Add(Tb("Mark start", "The marked part begins here — at the current play position  (I)", (_, _) => MarkStart()));
        trim.Children.Add(Tb("Mark end", "The marked part ends here — at the current play position  (O)", (_, _) => MarkEnd()));
        // Clear resets the range to the whole video, which HasMarks reads as nothing marked.
        trim.Children.Add(_clearMarks = Tb("Clear", "Forget the marked part", (_, _) => { _in = TimeSpan.Zero; _out = _duration; Marks(); }));
        trim.Children.Add(Sep());
        trim.Children.Add(_keep = Tb("Keep part", "Save a new video with just the marked part (the original stays untouched)", async (_, _) => await Edit(keepSelection: true)));
        trim.Children.Add(_remove = Tb("Delete part", "Save a new video without the marked part (the original stays untouched)", async (_, _) => await Edit(keepSelection: false)));
        DockPanel.SetDock(trim, Dock.Left);
        marks.Children.Add(trim);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        EnhanceButton = Tb("✦ Enhance ▾", "Transcribe, auto-zoom on clicks, cut pauses, chapters", (_, _) => ShowEnhance());
        actions.Children.Add(EnhanceButton);
        actions.Children.Add(Tb("Save frame", "Open the current frame in the image editor", async (_, _) => await SaveFrame()));
        actions.Children.Add(Tb("Make GIF…", "Animated GIF of the marked part (or the whole video)", async (_, _) => await ExportGif()));
        ShareButton = Tb("Share ▾", "Share link, copy the file, show in folder", (_, _) => ShowShare());
        ShareButton.Style = (Style)Application.Current.FindResource("Primary");
        ShareButton.Margin = new Thickness(4, 2, 0, 2);
        actions.Children.Add(ShareButton);
        DockPanel.SetDock(actions, Dock.Right);
        marks.Children.Add(actions);

        // Preview handling on the window catches these keys before any child control sees them.
        // Keys typed into a TextBox are left alone.
        PreviewKeyDown += (_, e) =>
        {
            if (e.OriginalSource is TextBox) return;
            switch (e.Key)
            {
                case Key.Space: TogglePlay(); break;
                case Key.I: MarkStart(); break;
                case Key.O: MarkEnd(); break;
                // Left and Right step 5 s, clamped to 0 and to the duration. For example, at 3 s
                // Left goes to 0 and not to −2 s.
                case Key.Left: _player.Position = TimeSpan.FromSeconds(Math.Max(0, _player.Position.TotalSeconds - 5)); break;
                case Key.Right: _player.Position = TimeSpan.FromSeconds(Math.Min(_duration.TotalSeconds, _player.Position.TotalSeconds + 5)); break;
                // Any other key returns before Handled is set, so it carries on to its normal
                // target.
                default: return;
            }
            e.Handled = true;
        };

        var grid = new Grid { Margin = new Thickness(12, 10, 12, 2) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var track = new Grid();
        track.Children.Add(_marks);
        track.Children.Add(_seek);
        // Bottom alignment puts the 6 px range bar under the slider's track instead of centring it
        // over the thumb.
        _marks.VerticalAlignment = VerticalAlignment.Bottom;
        _time.Margin = new Thickness(8, 0, 4, 0); Grid.SetColumn(_time, 1);
        Grid.SetColumn(track, 2);
        grid.Children.Add(_play); grid.Children.Add(_time); grid.Children.Add(track);

        var panel = new StackPanel { Background = Theme.Brush("Panel") };
        panel.Children.Add(grid);
        panel.Children.Add(marks);
        panel.Children.Add(new Border { Padding = new Thickness(14, 0, 12, 10), Child = _status });

        var root = new DockPanel();
        DockPanel.SetDock(panel, Dock.Bottom);
        root.Children.Add(panel);

        // A side panel, normally closed: video first.
        _transcriptPanel = new Border
        {
            Width = 320, Background = Theme.Brush("Panel"), BorderBrush = Theme.Brush("Line"),
            BorderThickness = new Thickness(1, 0, 0, 0), Visibility = Visibility.Collapsed,
            Child = new DockPanel { Children = { Header("TRANSCRIPT (offline) — click a line to jump"), _transcript } },
        };
        DockPanel.SetDock(_transcriptPanel, Dock.Right);
        root.Children.Add(_transcriptPanel);
        // Every transcript and chapter row keeps its start time in Tag, so picking a row seeks the
        // player to that moment.
        _transcript.SelectionChanged += (_, _) =>
        {
            if (_transcript.SelectedItem is ListBoxItem { Tag: TimeSpan at } item) _player.Position = at;
        };
        // A .srt file next to the video, from an earlier transcription, fills the transcript panel
        // as soon as the window opens.
        var srt = Path.ChangeExtension(path, ".srt");
        if (File.Exists(srt)) ShowTranscript(ParseSrt(File.ReadAllText(srt)));

        root.Children.Add(new Border { Background = System.Windows.Media.Brushes.Black, Child = _player });
        Content = root;

        _player.MediaOpened += (_, _) =>
        {
            // If the media reports no time span, the duration stays zero. HasMarks is then false
            // and Marks draws nothing, so trimming is blocked.
            _duration = _player.NaturalDuration.HasTimeSpan ? _player.NaturalDuration.TimeSpan : TimeSpan.Zero;
            _seek.Maximum = _duration.TotalSeconds;
            // A fresh video starts with the whole length selected, which counts as unmarked.
            _out = _duration;
            Marks();
            // The Play call in Loaded is only there to open the media. Pausing here leaves the
            // window on the first frame, which matches _playing being false.
            _player.Pause();
        };
        _player.MediaEnded += (_, _) => { _player.Pause(); _playing = false; _play.Content = "▶ Play"; };
        _seek.AddHandler(Thumb.DragStartedEvent, new DragStartedEventHandler((_, _) => _dragging = true));
        // The position is set again on drop, so the player lands on the exact value where the
        // thumb was released.
        _seek.AddHandler(Thumb.DragCompletedEvent, new DragCompletedEventHandler((_, _) => { _dragging = false; _player.Position = TimeSpan.FromSeconds(_seek.Value); }));
        // Ticks write the slider about every 100 ms and sit well inside 0.3 s of the player
        // position, so they do not seek. A drag, or a click far along the track, differs by more
        // and moves the player. For example, if the player is at 12.0 s and a tick writes 12.05,
        // nothing happens; a click at 40 s seeks.
        _seek.ValueChanged += (_, e) => { if (_dragging || Math.Abs(e.NewValue - _player.Position.TotalSeconds) > 0.3) _player.Position = TimeSpan.FromSeconds(e.NewValue); };
        _timer.Tick += (_, _) =>
        {
            if (!_dragging) _seek.Value = _player.Position.TotalSeconds;
            _time.Text = Fmt(_player.Position) + " / " + Fmt(_duration);
        };
        // The source is set only once the window has loaded, and Play starts opening the file.
        Loaded += (_, _) => { _player.Source = new Uri(_path); _player.Play(); _timer.Start(); };
        // Closing the player lets go of the media, and stopping the timer ends the ticks that read
        // its position.
        Closed += (_, _) => { _timer.Stop(); _player.Close(); };
        // Bar positions are worked out from the slider's pixel width, so a resize has to redraw
        // them.
        SizeChanged += (_, _) => Marks();
    }

    private static TextBlock Header(string s)
    {
        // Docked to the top so that the ListBox added after it fills the rest of the panel.
        var header = new TextBlock
        {
            Text = s, FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = Theme.Brush("Muted"),
            Margin = new Thickness(12, 10, 12, 6), TextWrapping = TextWrapping.Wrap,
        };
        DockPanel.SetDock(header, Dock.Top);
        return header;
    }

    /// <summary>
    /// Set by the code that creates the window. It is passed on to every window opened for a
    /// derived file.
    /// </summary>
    public Clip.Ai.IAiService? AiService { get; set; }

    /// <summary>
    /// Chapters made in this window. ShowTranscript prefers these over chapters loaded from disk
    /// for the video.
    /// </summary>
    internal List<Clip.Share.Collaboration.Chapter>? ChapterList { get; private set; }

    internal string? LastShareUrl { get; private set; }

    /// <summary>
    /// Chapters are built from the transcript, so the video is transcribed first when there is no
    /// .srt. The second check covers transcription that failed or could not run. The whole window
    /// is disabled while this works and enabled again in finally.
    /// </summary>
    private async Task ChaptersAsync()
    {
        var srt = Path.ChangeExtension(_path, ".srt");
        if (!File.Exists(srt)) await TranscribeAsync();
        if (!File.Exists(srt)) return;
        IsEnabled = false;
        _status.Text = AiService is { Configured: true } ? AiService.Name + " is finding chapters…" : "Finding chapters…";
        try
        {
            var segs = ParseSrt(File.ReadAllText(srt));
            // AiService may be null; the call receives it either way. The status line above names
            // it only when it is configured.
            ChapterList = await global::Clip.Share.Collaboration.MakeChaptersAsync(_path, segs, AiService);
            // The transcript is shown again so the new chapter rows appear above the speech lines.
            ShowTranscript(segs);
            _status.Text = ChapterList.Count == 0 ? "No speech to make chapters from." : $"{ChapterList.Count} chapters — click one to jump there. They're included when you share a link.";
        }
        catch (Exception ex) { _status.Text = ex.Message; }
        finally { IsEnabled = true; }
    }

    internal string? LastOutput { get; private set; }

    /// <summary>
    /// Needs the clicks recorded with the video. The render runs on a worker thread, and progress
    /// values from 0 to 1 are posted back as percentages in the status line.
    /// </summary>
    private async Task AutoZoomAsync()
    {
        var clicks = AutoZoom.LoadClicks(_path);
        if (clicks.Count == 0) { _status.Text = "No clicks were recorded in this video (record with Solvivan to use auto-zoom)."; return; }
        IsEnabled = false;
        try
        {
            // The output sits beside the source with " (zoom)" added to its name. For example,
            // "demo.mp4" gives "demo (zoom).mp4".
            var outPath = Path.Combine(Path.GetDirectoryName(_path)!, Path.GetFileNameWithoutExtension(_path) + " (zoom).mp4");
            var progress = new Progress<double>(p => _status.Text = $"Auto-zoom… {p:P0}");
            await Task.Run(() => AutoZoom.Render(_path, outPath, clicks, progress));
            await AddDerived(outPath, "zoom");
            _status.Text = $"Made {Path.GetFileName(outPath)} — zooms on {clicks.Count} click(s).";
        }
        catch (Exception ex) { _status.Text = ex.Message; }
        finally { IsEnabled = true; }
    }

    /// <summary>
    /// Silences are found from transcript timing, so a missing .srt is produced first. The 1.2 and
    /// 0.25 second values are passed to CutSilencesAsync unchanged.
    /// </summary>
    private async Task CutPausesAsync()
    {
        var srt = Path.ChangeExtension(_path, ".srt");
        if (!File.Exists(srt)) await TranscribeAsync();       // pauses come from the transcript
        if (!File.Exists(srt)) return;
        IsEnabled = false;
        _status.Text = "Removing pauses…";
        try
        {
            var outPath = await AutoZoom.CutSilencesAsync(_path, ParseSrt(File.ReadAllText(srt)), 1.2, 0.25);
            await AddDerived(outPath, "no pauses");
            _status.Text = $"Made {Path.GetFileName(outPath)}.";
        }
        catch (Exception ex) { _status.Text = ex.Message; }
        finally { IsEnabled = true; }
    }

    internal TextEditWindow? LastTextEditor { get; private set; }

    /// <summary>
    /// async void, because a menu item starts it and nothing waits for it. The editor window calls
    /// back with each file it writes, and that file goes through AddDerived tagged "edited".
    /// </summary>
    private async void EditByText()
    {
        if (!File.Exists(Path.ChangeExtension(_path, ".srt"))) await TranscribeAsync();
        if (!File.Exists(Path.ChangeExtension(_path, ".srt"))) return;
        LastTextEditor = new TextEditWindow(_path, async out_ => await AddDerived(out_, "edited")) { Owner = this };
        LastTextEditor.Show();
    }

    // The follow-ups share one result shape: a derived file the library knows about and a new
    // window for it.
    private async Task AddDerived(string outPath, string tag)
    {
        // Each derived file gets a fresh id in hex with no dashes. The id names both the library
        // entry and its thumbnail file.
        var id = Guid.NewGuid().ToString("N");
        // A failed thumbnail is ignored, so the file still reaches the library and opens even
        // without a picture.
        try { await SaveThumb(id, outPath); } catch { }
        _library.UpsertMedia(new MediaEntry(id, outPath, DateTime.Now, Path.GetFileNameWithoutExtension(outPath), "Solvivan recorder", "video", tag, ""));
        LibraryChanged?.Invoke(this, EventArgs.Empty);
        LastOutput = outPath;
        new VideoWindow(outPath, _library, _openImage) { AiService = AiService }.Show();
    }

    private async Task ShareLinkAsync()
    {
        IsEnabled = false;
        _status.Text = "Uploading…";
        // The URL is copied to the clipboard and also shown in the status line. Any upload error
        // lands in the status line instead.
        try { LastShareUrl = await global::Clip.Share.Collaboration.ShareVideoAsync(_path, Path.GetFileNameWithoutExtension(_path)); SafeClipboard.SetText(LastShareUrl); _status.Text = "Link copied: " + LastShareUrl; }
        catch (Exception ex) { _status.Text = ex.Message; }
        finally { IsEnabled = true; }
    }

    /// <summary>
    /// Rebuilds the list from scratch, with chapters first and then one row per transcript segment.
    /// Each row keeps its start time in Tag for the SelectionChanged handler to seek to. Opening
    /// the side panel is the last step.
    /// </summary>
    private void ShowTranscript(List<Clip.Ai.TranscriptSegment> segs)
    {
        _transcript.Items.Clear();
        // Chapters made in this window come first. If there are none, chapters saved for the video
        // are used, and failing both the list has no chapter rows.
        foreach (var c in ChapterList ?? global::Clip.Share.Collaboration.LoadChapters(_path) ?? [])
            _transcript.Items.Add(new ListBoxItem
            {
                Tag = TimeSpan.FromSeconds(c.T), Padding = new Thickness(10, 7, 10, 7),
                Content = new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap, Width = 280, FontWeight = FontWeights.SemiBold,
                    Inlines = { new System.Windows.Documents.Run("▸ " + Fmt(TimeSpan.FromSeconds(c.T)) + "  ") { Foreground = Theme.Brush("Accent") },
                                new System.Windows.Documents.Run(c.Title) },
                },
            });
        foreach (var s in segs)
            _transcript.Items.Add(new ListBoxItem
            {
                Tag = s.Start, Padding = new Thickness(10, 6, 10, 6),
                Content = new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap, Width = 280,
                    Inlines = { new System.Windows.Documents.Run(Fmt(s.Start) + "  ")
                                    { Foreground = Theme.Brush("Accent") },
                                new System.Windows.Documents.Run(s.Text) },
                },
            });
        _transcriptPanel.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Reads SubRip text: blocks are separated by blank lines, the first line of each block is the
    /// index, the second is "start --&gt; end", and the remaining lines are joined with spaces into
    /// the text. For example, "00:01:02,500" parses to 62.5 s.
    /// </summary>
    private static List<Clip.Ai.TranscriptSegment> ParseSrt(string srt)
    {
        static TimeSpan T(string s) => TimeSpan.ParseExact(s.Trim(), @"hh\:mm\:ss\,fff", null);
        var segs = new List<Clip.Ai.TranscriptSegment>();
        // Carriage returns are removed first, so files with CRLF line endings split on "\n\n" as
        // well.
        foreach (var block in srt.Replace("\r", "").Split("\n\n", StringSplitOptions.RemoveEmptyEntries))
        {
            var lines = block.Split('\n');
            // Blocks with fewer than three lines, or a timing line without exactly two parts, are
            // skipped.
            if (lines.Length < 3) continue;
            var t = lines[1].Split(" --> ");
            if (t.Length != 2) continue;
            // A block whose times do not match hh:mm:ss,fff throws inside T and is dropped without
            // a message, and the other blocks still load.
            try { segs.Add(new Clip.Ai.TranscriptSegment(T(t[0]), T(t[1]), string.Join(" ", lines.Skip(2)))); }
            catch { }
        }
        return segs;
    }

    /// <summary>
    /// Runs only when the local transcriber is available; if not, the settings dialog opens and
    /// nothing is written. On success it saves the .srt beside the video, saves the word timings,
    /// gives the library the plain text for search, raises LibraryChanged and shows the transcript.
    /// </summary>
    private async Task TranscribeAsync()
    {
        if (!global::Clip.Ai.Transcriber.Available) { Dialogs.Settings(this); return; }
        IsEnabled = false;
        _status.Text = "Transcribing on this PC…";
        try
        {
            // Progress reports how far into the video the transcriber has got, shown against the
            // full duration.
            var progress = new Progress<TimeSpan>(t => _status.Text = "Transcribing on this PC… " + Fmt(t) + " / " + Fmt(_duration));
            var segs = await global::Clip.Ai.Transcriber.TranscribeAsync(_path, progress);
            var srt = Path.ChangeExtension(_path, ".srt");
            File.WriteAllText(srt, global::Clip.Ai.Transcriber.ToSrt(segs));
            global::Clip.Ai.Transcriber.SaveWords(_path, segs);
            _library.SetMediaText(_path, global::Clip.Ai.Transcriber.ToText(segs));
            LibraryChanged?.Invoke(this, EventArgs.Empty);
            ShowTranscript(segs);
            _status.Text = segs.Count == 0 ? "No speech found." : $"Transcribed {segs.Count} segments · saved subtitles (.srt) · words are now searchable in the library.";
        }
        catch (Exception ex) { _status.Text = ex.Message; }
        finally { IsEnabled = true; }
    }

    internal Button EnhanceButton { get; }

    internal Button ShareButton { get; }

    internal ContextMenu? LastMenu { get; private set; }

    /// <summary>
    /// Builds a context menu above the button and opens it at once. A header of "-" adds a
    /// separator in place of an item. Headers pass through L.T, while tooltips are used as given.
    /// LastMenu is set so RunMenu can find the items.
    /// </summary>
    private ContextMenu Menu(Button owner, params (string Header, string Tip, Action Run)[] items)
    {
        var menu = new ContextMenu { PlacementTarget = owner, Placement = System.Windows.Controls.Primitives.PlacementMode.Top };
        foreach (var (header, tip, run) in items)
        {
            if (header == "-") { menu.Items.Add(new Separator()); continue; }
            var item = new MenuItem { Header = L.T(header), ToolTip = tip };
            item.Click += (_, _) => run();
            menu.Items.Add(item);
        }
        LastMenu = menu;
        menu.IsOpen = true;
        return menu;
    }

    /// <summary>
    /// The menu actions are not awaited. The methods they start report their outcome in the status
    /// line.
    /// </summary>
    private void ShowEnhance() => Menu(EnhanceButton,
        (File.Exists(Path.ChangeExtension(_path, ".srt")) ? "Transcribe again" : "Transcribe", "Turn speech into text on this PC — click a line to jump there", () => TranscribeAsync()),
        ("-", null, () => { }),
        ("Auto-zoom on clicks", "Zoom in smoothly wherever you clicked while recording (makes a new video)", () => AutoZoomAsync()),
        ("Edit by text…", "Cut words from the transcript and they're cut from the video — remove ums and long pauses too", () => EditByText()),
        ("Cut pauses", "Remove long silences between what you say (makes a new video)", () => CutPausesAsync()),
        ("Chapters", "Split the video into named chapters from what is said (transcribes first if needed)", () => ChaptersAsync()));

    private void ShowShare() => Menu(ShareButton,
        ("Share link…", "Upload to your Solvivan server; viewers get captions, chapters, comments and reactions", () => ShareLinkAsync()),
        ("Copy file", "Paste the video into chat, mail or Explorer", () => _status.Text = SafeClipboard.SetFiles([_path]) ? "File copied — paste into chat, mail or Explorer." : "Couldn't reach the clipboard (another app is using it) — try again in a moment."),
        ("Show in folder", null, () => global::Clip.Ui.Prompt.Shell("explorer.exe", "/select,\"" + _path + "\"")));

    /// <summary>Test seam: pick an item from the open menu by its (undecorated) header.</summary>
    internal void RunMenu(Button owner, string header)
    {
        // Clicking the owner runs ShowEnhance or ShowShare, which opens a new menu and sets
        // LastMenu.
        owner.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        // The StartsWith match lets a short header find a longer one; for example, "Transcribe"
        // finds "Transcribe again". The first match wins.
        var item = LastMenu!.Items.OfType<MenuItem>().First(i => (string)i.Header == header || ((string)i.Header).StartsWith(header));
        item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        LastMenu.IsOpen = false;
    }

    private static TextBlock Caption(string text) => new()
    {
        Text = L.T(text), FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = Theme.Brush("Muted"),
        VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0),
    };

    /// <summary>
    /// Lets the caller report transcription progress from outside. The text is also kept in _speech
    /// so that Marks puts it back when no part is marked.
    /// </summary>
    internal void ShowTranscribing(TimeSpan done)
        => _status.Text = _speech = done <= TimeSpan.Zero
            ? "Transcribing on this PC…"
            : "Transcribing on this PC… " + Fmt(done) + " / " + Fmt(_duration);

    /// <summary>
    /// A null list means the transcription failed and an empty list means no speech was found. Both
    /// outcomes, and success, are kept in _speech as well as shown.
    /// </summary>
    internal void TranscriptDone(List<Clip.Ai.TranscriptSegment>? segs)
    {
        if (segs is null) { _status.Text = _speech = "Transcription failed — try ✦ Enhance › Transcribe."; return; }
        if (segs.Count > 0) ShowTranscript(segs);
        _status.Text = _speech = segs.Count == 0 ? "No speech found in this recording."
            : $"Transcribed {segs.Count} lines · words are searchable in the library · click a line to jump there.";
    }

    /// <summary>
    /// Shows minutes:seconds.tenths, with whole minutes taken from TotalMinutes. For example, 75.45
    /// s gives 1 min, 15 s and 450 ms, which prints "01:15.4".
    /// </summary>
    private static string Fmt(TimeSpan t) => $"{(int)t.TotalMinutes:00}:{t.Seconds:00}.{t.Milliseconds / 100}";

    private static Button Tb(string text, string tip, RoutedEventHandler click)
    {
        var b = new Button { Content = text, ToolTip = tip, Margin = new Thickness(0, 2, 6, 2), Focusable = false };
        b.Style = (Style)(Application.Current.FindResource("Secondary"));
        b.Padding = new Thickness(11, 5, 11, 5);
        b.Click += click;
        return b;
    }

    /// <summary>
    /// If the new start is at or after the old end, the end moves out to the end of the video. For
    /// example, with the end at 20 s, marking the start at 30 s sets the end to the full duration.
    /// </summary>
    private void MarkStart() { _in = _player.Position; if (_out <= _in) _out = _duration; Marks(); }
    /// <summary>
    /// If the new end is at or before the start, the start goes back to zero, so the range always
    /// ends at the new mark.
    /// </summary>
    private void MarkEnd() { _out = _player.Position; if (_out <= _in) _in = TimeSpan.Zero; Marks(); }

    /// <summary>
    /// A part counts as marked when the video has a length, the range is longer than 100 ms, and at
    /// least one end is more than 100 ms from its edge. For a 60 s video, 0.05–59.95 s is not
    /// marked, while 10–20 s is.
    /// </summary>
    internal bool HasMarks => _duration > TimeSpan.Zero && _out - _in > TimeSpan.FromMilliseconds(100)
                              && (_in > TimeSpan.FromMilliseconds(100) || _duration - _out > TimeSpan.FromMilliseconds(100));

    private static Border Sep() => new() { Width = 1, Background = Theme.Brush("Line"), Margin = new Thickness(8, 2, 8, 2) };

    private void TogglePlay()
    {
        if (_playing) _player.Pause(); else _player.Play();
        _playing = !_playing;
        _play.Content = _playing ? "❚❚ Pause" : "▶ Play";
    }

    /// <summary>
    /// Redraws the range bar, enables the three trim buttons only when HasMarks holds, and rewrites
    /// the status line.
    /// </summary>
    private void Marks()
    {
        _marks.Children.Clear();
        _remove.IsEnabled = _clearMarks.IsEnabled = _keep.IsEnabled = HasMarks;
        // The buttons are updated before this return, so they are right even before the slider has
        // a width or the media has a duration.
        if (_duration <= TimeSpan.Zero || _seek.ActualWidth <= 0) return;
        // The bar is inset 5 px at each side of the slider. For example, a 410 px slider on a 60 s
        // video puts a start of 15 s at 5 + 400 × 0.25 = 105 px.
        var w = _seek.ActualWidth - 10;
        var x1 = 5 + w * _in.TotalSeconds / _duration.TotalSeconds;
        var x2 = 5 + w * _out.TotalSeconds / _duration.TotalSeconds;
        var marked = HasMarks;
        _remove.IsEnabled = _clearMarks.IsEnabled = _keep.IsEnabled = marked;
        // With nothing marked, the status shows the last transcription message if there is one,
        // and otherwise the trimming hint.
        if (!marked) { _status.Text = _speech ?? "To trim: play to where a part begins and click Mark start (I), then to where it ends and click Mark end (O)."; return; }
        // The bar is drawn at least 2 px wide so that a very short range stays visible.
        var bar = new System.Windows.Shapes.Rectangle { Width = Math.Max(2, x2 - x1), Height = 6, Fill = new SolidColorBrush(System.Windows.Media.Color.FromArgb(160, 0x3E, 0x63, 0xDD)) };
        Canvas.SetLeft(bar, x1);
        _marks.Children.Add(bar);
        _status.Text = $"Marked part: {Fmt(_in)} – {Fmt(_out)} ({(_out - _in).TotalSeconds:0.0} s). Keep part or Delete part.";
    }

    /// <summary>
    /// A composition holding the whole file as a single clip. It is used to pull frames at any time
    /// point.
    /// </summary>
    private async Task<Windows.Media.Editing.MediaComposition> Composition()
    {
        var comp = new Windows.Media.Editing.MediaComposition();
        var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(_path);
        comp.Clips.Add(await Windows.Media.Editing.MediaClip.CreateFromFileAsync(file));
        return comp;
    }

    /// <summary>
    /// Renders the kept or removed part into a new file. It then makes its thumbnail, adds it to
    /// the library and opens it in a new window. A failure at any step, the thumbnail included,
    /// ends in the catch with the error in the status line and no library entry.
    /// </summary>
    private async Task Edit(bool keepSelection)
    {
        if (!HasMarks) { _status.Text = "Mark a part first: play to where it begins and click Mark start, then to where it ends and click Mark end."; return; }
        if (!keepSelection && _in <= TimeSpan.FromMilliseconds(100) && _duration - _out <= TimeSpan.FromMilliseconds(100)) { _status.Text = "That would delete the whole video."; return; }
        _status.Text = "Rendering…"; IsEnabled = false;
        try
        {
            var outPath = await RenderEditAsync(_path, _duration, _in, _out, keepSelection);
            var id = Guid.NewGuid().ToString("N");
            await SaveThumb(id, outPath);
            _library.UpsertMedia(new MediaEntry(id, outPath, DateTime.Now, Path.GetFileNameWithoutExtension(outPath), "Solvivan recorder", "video", "", ""));
            LibraryChanged?.Invoke(this, EventArgs.Empty);
            _status.Text = "Saved " + Path.GetFileName(outPath);
            new VideoWindow(outPath, _library, _openImage) { AiService = AiService }.Show();
        }
        catch (Exception ex) { _status.Text = ex.Message; }
        finally { IsEnabled = true; }
    }

    /// <summary>
    /// Joins the files end to end in the order given. A render that does not succeed throws an
    /// IOException that names the failure reason.
    /// </summary>
    internal static async Task CombineAsync(IReadOnlyList<string> paths, string outPath)
    {
            var comp = new Windows.Media.Editing.MediaComposition();
            foreach (var p in paths)
            {
                var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(p);
                comp.Clips.Add(await Windows.Media.Editing.MediaClip.CreateFromFileAsync(file));
            }
            // GetFileFromPathAsync needs the file to exist, so an empty file is written first and
            // then rendered into.
            File.WriteAllBytes(outPath, []);
            var f = await Windows.Storage.StorageFile.GetFileFromPathAsync(outPath);
            var result = await comp.RenderToFileAsync(f, Windows.Media.Editing.MediaTrimmingPreference.Precise);
            if (result != Windows.Media.Transcoding.TranscodeFailureReason.None)
                throw new IOException($"Combining failed: {result}");
    }

    /// <summary>
    /// Keeping the part trims a single clip down to in–out. Deleting the part joins up to two
    /// clips: 0 to in, and out to the end. For example, with a 60 s video and a range of 10–20 s,
    /// the first clip has 50 s trimmed from its end, the second has 20 s trimmed from its start,
    /// and the result runs 50 s.
    /// </summary>
    internal static async Task<string> RenderEditAsync(string path, TimeSpan duration, TimeSpan inT, TimeSpan outT, bool keepSelection)
    {
        var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(path);
        var comp = new Windows.Media.Editing.MediaComposition();
        if (keepSelection)
        {
            var clip = await Windows.Media.Editing.MediaClip.CreateFromFileAsync(file);
            clip.TrimTimeFromStart = inT;
            clip.TrimTimeFromEnd = duration - outT;
            comp.Clips.Add(clip);
        }
        else
        {
            // A side is added only when it is longer than 100 ms, so a range that touches an edge
            // leaves a single clip.
            if (inT > TimeSpan.FromMilliseconds(100))
            {
                var first = await Windows.Media.Editing.MediaClip.CreateFromFileAsync(file);
                first.TrimTimeFromEnd = duration - inT;
                comp.Clips.Add(first);
            }
            if (duration - outT > TimeSpan.FromMilliseconds(100))
            {
                var second = await Windows.Media.Editing.MediaClip.CreateFromFileAsync(file);
                second.TrimTimeFromStart = outT;
                comp.Clips.Add(second);
            }
        }
        var dir = Path.GetDirectoryName(path)!;
        var name = Path.GetFileNameWithoutExtension(path);
        // The name is fixed per mode, so a second trim or cut of the same video writes over the
        // earlier output.
        var outPath = Path.Combine(dir, name + (keepSelection ? " (trimmed).mp4" : " (cut).mp4"));
        File.WriteAllBytes(outPath, []);
        var outFile = await Windows.Storage.StorageFile.GetFileFromPathAsync(outPath);
        var result = await comp.RenderToFileAsync(outFile, Windows.Media.Editing.MediaTrimmingPreference.Precise);
        if (result != Windows.Media.Transcoding.TranscodeFailureReason.None) throw new IOException($"Render failed: {result}");
        return outPath;
    }

    /// <summary>
    /// Grabs the frame nearest to t at the requested size and copies the stream into memory. OnLoad
    /// decodes it straight away, and Freeze lets the bitmap be used beyond the thread that made it.
    /// </summary>
    private static async Task<BitmapSource> Frame(Windows.Media.Editing.MediaComposition comp, TimeSpan t, int w, int h)
    {
        using var img = await comp.GetThumbnailAsync(t, w, h, Windows.Media.Editing.VideoFramePrecision.NearestFrame);
        using var raw = System.IO.WindowsRuntimeStreamExtensions.AsStreamForRead(img);
        var ms = new MemoryStream();
        await raw.CopyToAsync(ms);
        ms.Position = 0;
        var bmp = new BitmapImage();
        bmp.BeginInit();
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.StreamSource = ms;
        bmp.EndInit();
        bmp.Freeze();
        return bmp;
    }

    /// <summary>A clip card's picture: a frame from half a second in (or the middle of a shorter clip).</summary>
    public static async Task SaveThumb(string id, string videoPath)
    {
        var comp = new Windows.Media.Editing.MediaComposition();
        var f = await Windows.Storage.StorageFile.GetFileFromPathAsync(videoPath);
        comp.Clips.Add(await Windows.Media.Editing.MediaClip.CreateFromFileAsync(f));
        // Half a second in, or halfway through clips shorter than one second. For example, a 0.6 s
        // clip is sampled at 300 ms. The frame is 480×270.
        var frame = await Frame(comp, TimeSpan.FromMilliseconds(Math.Min(500, comp.Duration.TotalMilliseconds / 2)), 480, 270);
        var path = AppPaths.ThumbPath(id);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, ClipFile.EncodePng(frame));
    }

    /// <summary>
    /// Pauses first, so the frame taken matches the position on screen, and keeps the button and
    /// _playing in step. The frame is grabbed at the video's own resolution and changed to Bgra32
    /// before the image editor gets it.
    /// </summary>
    private async Task SaveFrame()
    {
        _player.Pause(); _playing = false; _play.Content = "▶ Play";
        try
        {
            var comp = await Composition();
            var f = await Windows.Storage.StorageFile.GetFileFromPathAsync(_path);
            var props = await f.Properties.GetVideoPropertiesAsync();
            var bmp = await Frame(comp, _player.Position, (int)props.Width, (int)props.Height);
            var converted = new FormatConvertedBitmap(bmp, PixelFormats.Bgra32, null, 0);
            converted.Freeze();
            var doc = new ClipDocument { Original = converted };
            doc.Meta.App = "Video frame";
            doc.Meta.WindowTitle = Path.GetFileName(_path) + " @ " + Fmt(_player.Position);
            _openImage(doc);
        }
        catch (Exception ex) { _status.Text = ex.Message; }
    }

    private async Task ExportGif()
    {
        // The marked part is used when there is one, and otherwise the whole video.
        var (inT, outT) = HasMarks ? (_in, _out) : (TimeSpan.Zero, _duration);
        var opts = Dialogs.GifOptions(this, (outT - inT).TotalSeconds);
        if (opts is null) return;
        var dest = global::Clip.Ui.Prompt.SaveFile(this, "Animated GIF|*.gif", Path.GetFileNameWithoutExtension(_path) + ".gif");
        if (dest is null) return;
        IsEnabled = false;
        try
        {
            var comp = await Composition();
            var f = await Windows.Storage.StorageFile.GetFileFromPathAsync(_path);
            var props = await f.Properties.GetVideoPropertiesAsync();
            // A width of 0 or less keeps the native size. Otherwise the frame is scaled down and
            // never up. For example, a 1920×1080 video with a width of 480 gives a scale of 0.25
            // and 480×270 frames.
            var scale = opts.Width <= 0 ? 1.0 : Math.Min(1.0, opts.Width / (double)props.Width);
            var w = Math.Max(2, (int)(props.Width * scale));
            var h = Math.Max(2, (int)(props.Height * scale));
            var fps = opts.Fps;
            // One frame per 1/fps seconds, with at least one. For example, 4 s at 10 fps gives 40
            // frames. The delay of 1000 / fps uses integer division, so 15 fps gives 66 ms.
            var frames = (int)Math.Max(1, (outT - inT).TotalSeconds * fps);
            using var gif = new Clip.Recording.GifWriter(dest, w, h, opts.Loop);
            for (var i = 0; i < frames; i++)
            {
                _status.Text = $"Encoding GIF… {i + 1}/{frames}";
                var bmp = await Frame(comp, inT + TimeSpan.FromSeconds(i / (double)fps), w, h);
                var conv = new FormatConvertedBitmap(bmp, PixelFormats.Bgra32, null, 0);
                var pixels = new byte[w * h * 4];  // transparent outside the frame
                // Only the area the decoded frame really covers is copied, in case it comes back
                // smaller than w×h.
                conv.CopyPixels(new System.Windows.Int32Rect(0, 0, Math.Min(w, conv.PixelWidth), Math.Min(h, conv.PixelHeight)), pixels, w * 4, 0);
                gif.AddFrame(pixels, w * 4, 0, 0, 1000 / fps);
            }
            _status.Text = $"GIF saved: {dest} ({new FileInfo(dest).Length / 1024} KB)";
        }
        catch (Exception ex) { _status.Text = ex.Message; }
        finally { IsEnabled = true; }
    }
}
