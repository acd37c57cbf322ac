/*
 * Shows the capture library as a list of cards and runs the user's actions on them: filtering,
 * searching, opening, deleting, combining, exporting and importing. Filter state is held in
 * private fields. Each filter button sets one field and calls Refresh, which queries the library
 * with every field at once, rebuilds the cards and status line, and rebuilds the filter rows when
 * the library's apps, sites or tags change in number. Actions on the selection go through
 * SelectedItems or SelectedDocs. Exports flatten each document to a bitmap before handing it to a
 * writer. Closing only hides the window unless AllowClose is set, so the instance and its
 * LibraryChanged handler stay alive.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Clip.Ai;
using Clip.Library;
using Clip.Model;
using Clip.Share;
using Clip.Ui;

namespace Clip;

public partial class LibraryWindow : Window
{
    /// <summary>
    /// Source of the library, capture runs, AI calls and editors. Its LibraryChanged event drives
    /// Refresh.
    /// </summary>
    private readonly CaptureService _svc;
    /// <summary>
    /// Thumbnail cache keyed by item id joined with the file's last-write ticks, so a rewritten
    /// file gets a fresh entry. Thumb stores only non-null results here.
    /// </summary>
    private readonly Dictionary<string, BitmapSource?> _thumbs = new();

    /// <summary>
    /// While false, the Closing handler cancels the close and hides the window instead.
    /// </summary>
    public bool AllowClose { get; set; }
    public ClipLibrary Library => _svc.Library;

    /// <summary>
    /// Active filters, where null means no filter on that field. Refresh passes all of them to
    /// Library.Search, and the filter rows use them to restore which button is checked after a
    /// rebuild.
    /// </summary>
    private string? _kind, _app, _site, _tag;
    private DateTime? _since;
    /// <summary>
    /// Title shown while the search box is empty. Only the kind buttons pass a heading to Nav, so
    /// date, app, site and tag choices leave it unchanged.
    /// </summary>
    private string _heading = "All captures";
    /// <summary>
    /// Sort key passed to Library.Search; it is replaced by the Tag string of the chosen SortCombo
    /// item.
    /// </summary>
    private string _sort = "newest";

    public LibraryWindow(CaptureService service)
    {
        InitializeComponent();
        BrandMark.Source = AppIcons.Mark(Theme.IsDark);
        Theme.Dress(this);
        _svc = service;
        // Dispatcher.InvokeAsync queues Refresh on the window's dispatcher, so the UI is only
        // touched on its own thread, whichever thread raises the event.
        _svc.LibraryChanged += (_, _) => Dispatcher.InvokeAsync(Refresh);
        // Builds the filter rows now, but the first Refresh waits for Loaded, when the named
        // elements are laid out.
        BuildFilters();
        Loaded += (_, _) => Refresh();
        // Hiding keeps the same window instance for the next time it is shown, together with its
        // filters and thumbnail cache.
        Closing += (_, e) => { if (!AllowClose) { e.Cancel = true; Hide(); } };
    }

    /// <summary>
    /// Makes one filter button. Radio buttons that share a GroupName uncheck one another, so each
    /// group keeps exactly one active choice. IsChecked is set in the initializer, before Checked
    /// is hooked, so building a row never fires apply or Refresh.
    /// </summary>
    private RadioButton Nav(string text, string icon, string group, bool on, Action apply, string? heading = null)
    {
        var b = new RadioButton { Style = (Style)FindResource("Nav"), Content = Icons.WithText(icon, text), GroupName = group, IsChecked = on, ToolTip = text };
        // The order matters: apply updates the filter field, then the heading is set when one was
        // given, and only then does Refresh read both.
        b.Checked += (_, _) => { apply(); if (heading != null) _heading = heading; Refresh(); };
        return b;
    }

    private void BuildFilters()
    {
        KindFilters.Children.Add(Nav("All captures", "grid", "kind", true, () => _kind = null, "All captures"));
        KindFilters.Children.Add(Nav("Images", "image", "kind", false, () => _kind = "image", "Images"));
        KindFilters.Children.Add(Nav("Videos", "video", "kind", false, () => _kind = "video", "Videos"));
        KindFilters.Children.Add(Nav("GIFs", "gif", "kind", false, () => _kind = "gif", "GIFs"));

        // Dates count from midnight today. For example, "Last 7 days" on a Wednesday sets _since
        // to the previous Wednesday at 00:00.
        DateFilters.Children.Add(Nav("Any time", "clock", "date", true, () => _since = null));
        DateFilters.Children.Add(Nav("Today", "clock", "date", false, () => _since = DateTime.Today));
        DateFilters.Children.Add(Nav("Last 7 days", "clock", "date", false, () => _since = DateTime.Today.AddDays(-7)));
        DateFilters.Children.Add(Nav("Last 30 days", "clock", "date", false, () => _since = DateTime.Today.AddDays(-30)));

        RefreshApps();
        RefreshSitesAndTags();
        RefreshPresets();
    }

    private void Sort_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Only items whose Tag is a string change the sort. The IsLoaded check skips Refresh for
        // selection events raised while the window is still initialising; the Loaded handler runs
        // the first Refresh anyway.
        if (SortCombo.SelectedItem is ComboBoxItem { Tag: string s })
        {
            _sort = s;
            if (IsLoaded) Refresh();
        }
    }

    private void RefreshSitesAndTags()
    {
        // Both rows are rebuilt from scratch. Each button is checked when it matches the current
        // _site or _tag, so the active filter still shows after a rebuild.
        SiteFilters.Children.Clear(); TagFilters.Children.Clear();
        var sites = Library.Sites();
        var tags = Library.Tags();

        SiteFilters.Children.Add(Nav("All websites", "cloud", "site", _site == null, () => _site = null));
        // foreach gives each iteration its own s, so every lambda sets the site of its own button.
        foreach (var s in sites) SiteFilters.Children.Add(Nav(s, "cloud", "site", _site == s, () => _site = s));

        TagFilters.Children.Add(Nav("All tags", "stamp", "tag", _tag == null, () => _tag = null));
        foreach (var t in tags) TagFilters.Children.Add(Nav(t, "stamp", "tag", _tag == t, () => _tag = t));

        // The caption and the row are hidden together when the library has no sites; the same
        // applies to tags on the next line.
        SitesLabel.Visibility = SiteFilters.Visibility = sites.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        TagsLabel.Visibility = TagFilters.Visibility = tags.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    /// Preset buttons under the library filters: one click runs a whole
    /// capture preset.
    internal void RefreshPresets()
    {
        // Presets are read from AiSettings again on every call, so the buttons follow the saved
        // settings.
        PresetButtons.Children.Clear();
        var presets = AiSettings.Load().Presets;
        PresetsLabel.Visibility = PresetButtons.Visibility = presets.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        foreach (var p in presets)
        {
            // Tag carries the preset id. The tooltip shows mode, area and output, followed by the
            // hotkey when there is one.
            var b = new Button { Style = (Style)FindResource("Btn"), HorizontalContentAlignment = HorizontalAlignment.Left, Padding = new Thickness(10, 7, 10, 7), Content = Icons.WithText("capture", p.Name), Tag = p.Id,
                ToolTip = $"{p.Mode} · {p.Area} → {p.Output}" + (string.IsNullOrEmpty(p.Hotkey) ? "" : "   " + p.Hotkey) };
            // The handler captures this p. A later edit only reaches the button when the row is
            // rebuilt.
            b.Click += async (_, _) => await _svc.RunPreset(p);
            PresetButtons.Children.Add(b);
        }
    }

    /// The top-bar "More" button — the extra capture forms in one place,
    /// plus your saved presets.
    internal ContextMenu? MoreMenu { get; private set; }

    /// <summary>
    /// A new menu is built on each click, so the preset items match the current settings. MoreMenu
    /// keeps the last menu built.
    /// </summary>
    private void More_Click(object sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu { PlacementTarget = MoreBtn, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        void Item(string h, Func<Task> a)
        {
            var m = new MenuItem { Header = h };
            m.Click += async (_, _) => await a();
            menu.Items.Add(m);
        }
        Item("Capture exact size…", () => _svc.Run(CaptureMode.FixedSize));
        Item("Capture multiple areas", () => _svc.Run(CaptureMode.MultiArea));
        Item("Time-lapse capture…", () => _svc.Run(CaptureMode.TimeLapse));
        Item("Full screen now", () => _svc.Run(CaptureMode.Image, true));
        var presets = AiSettings.Load().Presets;
        // The separator appears only when at least one preset follows it.
        if (presets.Count > 0) menu.Items.Add(new Separator());
        foreach (var p in presets) Item(p.Name, () => _svc.RunPreset(p));
        MoreMenu = menu;
        menu.IsOpen = true;
    }

    /// <summary>
    /// The row always starts with an "All apps" button. Refresh relies on this when it compares
    /// Children.Count minus one with the app count.
    /// </summary>
    private void RefreshApps()
    {
        AppFilters.Children.Clear();
        AppFilters.Children.Add(Nav("All apps", "app", "app", _app == null, () => _app = null));
        foreach (var a in Library.Apps())
            AppFilters.Children.Add(Nav(a, "app", "app", _app == a, () => _app = a));
    }

    public void Refresh()
    {
        // Returns at most 500 items that match the search text and all the filters together.
        var items = Library.Search(SearchBox.Text, 500, _kind, _app, _since, _site, _tag, _sort);
        // The card subtitle is the app followed by the time when the app is non-empty. For
        // example, app "Editor" captured on 3 March at 14:05 gives "Editor · Mar 3, 14:05"; with
        // no app it gives "Mar 3, 14:05".
        Items.ItemsSource = items.Select(i => new CardVm(i, Thumb(i), i.Title, (i.App is { Length: > 0 } ? i.App + " · " : "") + i.CapturedAt.ToString("MMM d, HH:mm"), i.Tags)).ToList();
        // The empty-library placeholder needs no results and also no search text and no filter, so
        // a filter that matches nothing shows an empty list instead.
        Empty.Visibility = items.Count == 0 && string.IsNullOrEmpty(SearchBox.Text) && _kind == null && _app == null && _since == null && _site == null && _tag == null ? Visibility.Visible : Visibility.Collapsed;
        SearchHint.Visibility = string.IsNullOrEmpty(SearchBox.Text) ? Visibility.Visible : Visibility.Collapsed;
        HeaderTitle.Text = string.IsNullOrEmpty(SearchBox.Text) ? _heading : "Search";
        // For 1234 items with the app filter "Editor" and _since on 1 March, this gives "1,234
        // items from Editor since Mar 1". A count of exactly one gives "1 item" with no suffix.
        Status.Text = items.Count == 1 ? "1 item" : $"{items.Count:N0} items" + (_app != null ? " from " + _app : "") + (_since != null ? $" since {_since:MMM d}" : "");
        // New or removed apps are detected by count alone, minus the leading "All apps" button.
        if (AppFilters.Children.Count - 1 != Library.Apps().Count) RefreshApps();
        RefreshPresets();   // an edited preset keeps the count: rebuild so each button runs the saved version
        // Sites and tags are checked the same way, and the two rows are rebuilt together when
        // either count differs.
        if (SiteFilters.Children.Count - 1 != Library.Sites().Count || TagFilters.Children.Count - 1 != Library.Tags().Count) RefreshSitesAndTags();
    }

    /// <summary>
    /// Returns null when the file is missing. Images are thumbnailed from the capture file itself;
    /// other kinds use a separate thumbnail file, when one exists.
    /// </summary>
    private BitmapSource? Thumb(LibraryItem i)
    {
        if (!File.Exists(i.Path)) return null;
        var key = i.Id + File.GetLastWriteTimeUtc(i.Path).Ticks;
        if (_thumbs.TryGetValue(key, out var cached)) return cached;
        BitmapSource? t = null;
        try
        {
            if (i.IsImage) t = ClipFile.LoadThumbnail(i.Path);
            else if (File.Exists(AppPaths.ThumbPath(i.Id)))
            {
                var b = new BitmapImage();
                b.BeginInit();
                // OnLoad reads the whole file during EndInit instead of holding it open. Freeze
                // makes the bitmap immutable so WPF can share it.
                b.CacheOption = BitmapCacheOption.OnLoad;
                b.UriSource = new Uri(AppPaths.ThumbPath(i.Id));
                b.EndInit();
                b.Freeze();
                t = b;
            }
        }
        catch { t = null; }
        return t == null ? null : _thumbs[key] = t;   // a video's thumbnail may still be in the making: look again next time
    }

    /// <summary>
    /// Builds a new list on every read, mapping the selected cards back to their items in selection
    /// order.
    /// </summary>
    private List<LibraryItem> SelectedItems => Items.SelectedItems.Cast<CardVm>().Select(c => c.Item).ToList();

    private void Items_SelectionChanged(object sender, SelectionChangedEventArgs e)
        => SelectionActions.Visibility = Items.SelectedItems.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

    private void Search_Changed(object sender, TextChangedEventArgs e) => Refresh();

    private void Search_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Only Ctrl+Enter with no other modifier runs Ask. Plain Enter leaves the text to the
        // normal search.
        if (e.Key == System.Windows.Input.Key.Enter && System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control)
            Ask_Click(sender, e);
    }

    /// <summary>
    /// Items from the last semantic search that returned hits. Set only on that path.
    /// </summary>
    internal List<LibraryItem>? LastSemantic { get; private set; }

    /// <summary>
    /// An empty query only shows a hint, and without AI settings the settings dialog opens.
    /// Otherwise it tries a search by meaning first; when that is unavailable, finds nothing or
    /// fails, it asks the AI for keywords and runs them as an ordinary search.
    /// </summary>
    private async void Ask_Click(object sender, RoutedEventArgs e)
    {
        var q = SearchBox.Text.Trim();
        if (q.Length == 0)
        {
            Status.Text = "Type what you're looking for, e.g. “the error dialog from the billing page”, then ✦ Ask.";
            return;
        }
        if (!_svc.Ai.Configured) { Dialogs.Settings(this, _svc); return; }
        // The button is enabled again on both exits: the early return after semantic hits, and the
        // finally block of the keyword path.
        AskBtn.IsEnabled = false;

        // A real vector search if it's available. Then "find that error I
        // saw last week" works, instead of keyword guessing.
        var semantic = new global::Clip.Library.SemanticSearch(Library);
        if (semantic.Available)
        {
            try
            {
                Status.Text = "Searching by meaning…";
                // Asks for up to 60 hits.
                var hits = await semantic.SearchAsync(q, 60);
                if (hits.Count > 0)
                {
                    // The cards are replaced directly rather than through Refresh. Any later
                    // Refresh, such as typing or a library change, brings back the normal search
                    // results.
                    Items.ItemsSource = hits.Select(h => new CardVm(h.Item, Thumb(h.Item), h.Item.Title, (h.Item.App is { Length: > 0 } ? h.Item.App + " · " : "") + h.Item.CapturedAt.ToString("MMM d, HH:mm"), h.Item.Tags)).ToList();
                    HeaderTitle.Text = "Search";
                    Status.Text = $"{hits.Count} match{(hits.Count == 1 ? "" : "es")} by meaning for “{q}”";
                    LastSemantic = hits.Select(x => x.Item).ToList();
                    AskBtn.IsEnabled = true;
                    return;
                }
            }
            catch (Exception ex) { Status.Text = ex.Message; }
        }

        try
        {
            Status.Text = "Asking Claude…";
            var terms = await _svc.Ai.SearchKeywordsAsync(q);
            // Setting the text raises Search_Changed, which runs Refresh with the keywords. The
            // status is written only after that, so it is not overwritten.
            SearchBox.Text = terms;
            Status.Text = $"Searched for “{terms}” (from: {q})";
        }
        catch (Exception ex) { Status.Text = ex.Message; }
        finally { AskBtn.IsEnabled = true; }
    }

    private void Items_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) => OpenSelected();

    private void Open_Click(object sender, RoutedEventArgs e) => OpenSelected();

    private void Items_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Enter opens the selection, Delete deletes it, and Ctrl+A selects every card.
        if (e.Key == System.Windows.Input.Key.Enter) OpenSelected();
        else if (e.Key == System.Windows.Input.Key.Delete) Delete_Click(sender, e);
        else if (e.Key == System.Windows.Input.Key.A && System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control) Items.SelectAll();
    }

    private void OpenSelected()
    {
        // Opens at most 8 captures per action. Images go to the editor and other kinds to the
        // media viewer. A failure shows an error dialog and the loop moves on to the next item.
        foreach (var item in SelectedItems.Take(8))
        {
            try
            {
                if (item.IsImage) _svc.OpenEditor(ClipFile.Load(item.Path));
                else _svc.OpenMedia(item.Path);
            }
            catch (Exception ex) { Prompt.Error(this, "Couldn't open capture: " + ex.Message); }
        }
    }

    /// <summary>
    /// Keeps only images, ordered oldest first whatever the selection order, and loads each capture
    /// file into a document.
    /// </summary>
    private List<ClipDocument> SelectedDocs() =>
        SelectedItems.Where(i => i.IsImage).OrderBy(i => i.CapturedAt).Select(i => ClipFile.Load(i.Path)).ToList();

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        var sel = SelectedItems;
        if (sel.Count == 0) return;
        // Anything other than OK cancels the deletion.
        if (Prompt.Ask(this, $"Move {sel.Count} capture(s) to the Recycle Bin?",
                MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
        foreach (var item in sel)
        {
            try
            {
                // Each item's picture file, when AppPaths.PictureOf returns one, and the capture
                // file go to the Recycle Bin, with dialogs only on errors. The library entry is
                // removed only when both moves succeeded, because an exception skips
                // Library.Remove.
                foreach (var f in new[] { AppPaths.PictureOf(item.Path), item.Path })
                    if (f != null && File.Exists(f))
                        Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(f,
                            Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                            Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
                Library.Remove(item.Id);
            }
            catch (Exception ex) { Status.Text = ex.Message; }
        }
        // A single Refresh runs after all items, whether they succeeded or not.
        Refresh();
    }

    private async void Combine_Click(object sender, RoutedEventArgs e)
    {
        // A bunch of recordings joins into one recording — order by when
        // they were taken — instead of being stacked into one image.
        var videos = SelectedItems.Where(i => i.Kind == "video").OrderBy(i => i.CapturedAt).ToList();
        // The join runs only when every selected item is a video and there are at least two. A
        // mixed selection falls through to the image path, where SelectedDocs drops the videos.
        if (videos.Count >= 2 && videos.Count == SelectedItems.Count)
        {
            Status.Text = $"Joining {videos.Count} videos…";
            try
            {
                var at = DateTime.Now;
                // The joined file gets a fresh capture path stamped with the current time.
                var path = AppPaths.NewCapturePath(at, ".mp4");
                await Video.VideoWindow.CombineAsync(videos.Select(v => v.Path).ToList(), path);
                var id = Guid.NewGuid().ToString("N");
                // A failed thumbnail is ignored; Thumb returns null for the item until a thumbnail
                // file exists.
                try { await Video.VideoWindow.SaveThumb(id, path); } catch { }
                Library.UpsertMedia(new MediaEntry(id, path, at, $"{videos.Count} videos combined", "Prap recorder", "video", "combined", ""));
                Refresh();
                Status.Text = $"Combined {videos.Count} videos into one.";
                _svc.OpenMedia(path);
            }
            catch (Exception ex) { Status.Text = ex.Message; }
            // Returning here keeps the image layout code below from running.
            return;
        }

        var docs = SelectedDocs();
        if (docs.Count < 2) { Status.Text = "Select two or more images to combine."; return; }
        var layout = Prompt.Choose(this, "Combine images", "Layout:",
            new[] { "Vertical", "Horizontal", "Grid" });
        if (layout == null) return;
        var imgs = docs.Select(global::Clip.Render.Renderer.Flatten).ToList();
        // The column count comes from the layout: Horizontal puts every image in one row, Grid
        // uses the ceiling of the square root, and Vertical uses one column. For example, 5 images
        // in Grid give cols 3 and rows ceil(5/3) = 2.
        int cols = layout switch { "Horizontal" => imgs.Count, "Grid" => (int)Math.Ceiling(Math.Sqrt(imgs.Count)), _ => 1 };
        int rows = (int)Math.Ceiling(imgs.Count / (double)cols);
        // Image i sits in column i % cols and row i / cols. Each column is as wide as its widest
        // image and each row as tall as its tallest.
        int[] colW = Enumerable.Range(0, cols).Select(c => imgs.Where((_, i) => i % cols == c).Max(b => b.PixelWidth)).ToArray();
        int[] rowH = Enumerable.Range(0, rows).Select(r => imgs.Where((_, i) => i / cols == r).Max(b => b.PixelHeight)).ToArray();
        // There is a 16-pixel gap around and between cells. For example, two columns 800 and 600
        // wide give W = 800 + 600 + 16 × 3 = 1448.
        int gap = 16, W = colW.Sum() + gap * (cols + 1), H = rowH.Sum() + gap * (rows + 1);
        var dv = new System.Windows.Media.DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            // The white background fills the gaps and any space beside images that are smaller
            // than their cell.
            dc.DrawRectangle(System.Windows.Media.Brushes.White, null, new System.Windows.Rect(0, 0, W, H));
            for (int idx = 0; idx < imgs.Count; idx++)
            {
                int c = idx % cols, r = idx / cols;
                // Each image is drawn at its pixel size in the top-left of its cell. For column 1
                // with colW[0] = 800, x = 16 + 800 + 16 = 832.
                dc.DrawImage(imgs[idx], new System.Windows.Rect(gap + colW.Take(c).Sum() + gap * c, gap + rowH.Take(r).Sum() + gap * r, imgs[idx].PixelWidth, imgs[idx].PixelHeight));
            }
        }
        // At 96 dpi one drawing unit is one pixel, which matches the pixel sizes used above.
        // RenderTargetBitmap renders into Pbgra32, which is then converted to Bgra32 for the
        // document.
        var bmp = new RenderTargetBitmap(W, H, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        bmp.Render(dv);
        var composite = new FormatConvertedBitmap(bmp, System.Windows.Media.PixelFormats.Bgra32, null, 0);
        composite.Freeze();
        var doc = new ClipDocument { Original = composite };
        doc.Meta.App = "Combined";
        doc.Meta.WindowTitle = $"{docs.Count} images combined";
        doc.Meta.Tags = new List<string> { "combined" };
        _svc.SaveNewAndOpen(doc);
    }

    private async void Guide_Click(object sender, RoutedEventArgs e)
    {
        var docs = SelectedDocs();
        // With nothing selected, only a hint is shown. The status wording depends on whether AI is
        // configured.
        if (docs.Count == 0) { Status.Text = "Select the images for the guide (in order of capture)."; return; }
        Status.Text = _svc.Ai.Configured ? "Claude is writing the guide…" : "Building guide…";
        try
        {
            await _svc.WriteGuideAsync(docs);
            Status.Text = "Guide created.";
        }
        catch (Exception ex) { Status.Text = ex.Message; }
    }

    private void Template_Click(object sender, RoutedEventArgs e)
    {
        var docs = SelectedDocs();
        if (docs.Count == 0) { Status.Text = "Select one or more images for the template."; return; }
        var tpl = Prompt.Choose(this, "Create from template", "Template:", Templates.TemplateBuilder.Names);
        if (tpl == null) return;
        // The default title is the single image's title, or "How to …" for several. A blank answer
        // falls back to the template name, and cancelling stops the command.
        var title = Dialogs.Prompt(this, "Create from template", "Title:", docs.Count == 1 ? docs[0].DisplayTitle : "How to …");
        if (title == null) return;
        // At most 12 images go into the template.
        _svc.SaveNewAndOpen(Templates.TemplateBuilder.Build(tpl, docs.Take(12).ToList(), title.Trim().Length == 0 ? tpl : title.Trim()));
        Status.Text = "Created “" + tpl + "”. Double-click any text to change it.";
    }

    private async void Present_Click(object sender, RoutedEventArgs e)
    {
        var docs = SelectedDocs();
        if (docs.Count == 0) { Status.Text = "Select the images to talk over (in the order you want them)."; return; }
        Status.Text = "Presenting — click Record, talk through the slides with ← →, then Stop.";
        // At most 60 images go into the presentation.
        await _svc.PresentAsync(docs.Take(60).ToList());
    }

    /// Every place the selected captures can go, in one dropdown.
    internal ContextMenu? ExportMenu { get; private set; }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        // The menu is rebuilt on every click, so cloud folders are detected again each time.
        var menu = new ContextMenu { PlacementTarget = ExportBtn, Placement = System.Windows.Controls.Primitives.PlacementMode.Top };
        void Item(string header, Action a)
        {
            var m = new MenuItem { Header = header };
            m.Click += (_, _) => a();
            menu.Items.Add(m);
        }
        // The PDF item reuses Pdf_Click with placeholder arguments.
        Item("PDF document…", () => Pdf_Click(this, new()));
        Item("Word document (.docx)…", () => ExportOffice(".docx"));
        Item("PowerPoint slides (.pptx)…", () => ExportOffice(".pptx"));
        Item("Excel workbook (.xlsx)…", () => ExportOffice(".xlsx"));
        Item("Snagit captures (.snagx)…", ExportSnagx);
        Item("Convert / batch export…", BatchExport);

        var cloud = CloudFolders.Detect();
        if (cloud.Count > 0) menu.Items.Add(new Separator());
        foreach (var c in cloud)
            Item("Save to " + c.Name, () => SaveToCloud(c));

        ExportMenu = menu;
        menu.IsOpen = true;
    }

    /// <summary>
    /// Turns the selected images into DocBlocks, each with its flattened image and its AI caption
    /// as the note when that is not blank. It then writes the file in the format chosen by the
    /// extension and logs one share entry per capture.
    /// </summary>
    private void ExportOffice(string ext)
    {
        var docs = SelectedDocs();
        if (docs.Count == 0) return;
        // The title gives the default file name, title plus extension, and also heads the
        // document.
        var title = docs.Count == 1 ? docs[0].DisplayTitle : "Prap captures";
        var path = Prompt.SaveFile(this, ext == ".docx" ? "Word document|*.docx" : ext == ".xlsx" ? "Excel workbook|*.xlsx" : "PowerPoint|*.pptx", title + ext);
        if (path == null) return;
        var blocks = docs.Select(d => new DocBlock(d.DisplayTitle,
            string.IsNullOrWhiteSpace(d.Meta.Ai.Caption) ? null : d.Meta.Ai.Caption,
            global::Clip.Render.Renderer.Flatten(d))).ToList();
        if (ext == ".docx") OfficeWriter.Docx(path, title, $"{docs.Count} capture(s) · {DateTime.Now:MMMM d, yyyy}", blocks);
        else if (ext == ".xlsx") OfficeWriter.Xlsx(path, title, blocks);
        else OfficeWriter.Pptx(path, title, blocks);
        foreach (var d in docs) ShareService.Log(Library, d, ext == ".docx" ? "Word" : ext == ".xlsx" ? "Excel" : "PowerPoint", path);
        Status.Text = $"Saved {docs.Count} capture(s) to {path}";
    }

    private void ExportSnagx()
    {
        var docs = SelectedDocs();
        if (docs.Count == 0) return;
        var folder = Prompt.Folder(this, "Save Snagit captures to");
        if (folder == null) return;
        foreach (var d in docs)
        {
            // Characters that are not valid in file names become '_'. For example, "Login: error"
            // becomes "Login_ error".
            var safe = string.Concat(d.DisplayTitle.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)).Trim();
            var path = Path.Combine(folder, (safe.Length == 0 ? "Capture" : safe) + ".snagx");
            int n = 2;
            while (File.Exists(path)) path = Path.Combine(folder, $"{safe} ({n++}).snagx");
            SnagxFormat.Export(d, path);
        }
        Status.Text = $"Saved {docs.Count} Snagit capture(s) to {folder}";
    }

    private void BatchExport()
    {
        var docs = SelectedDocs();
        if (docs.Count == 0) { Status.Text = "Select the captures to convert."; return; }
        // Null means the dialog was cancelled. The options carry the effects, size limit, format
        // and target folder.
        var opts = Dialogs.Batch(this, docs.Count);
        if (opts == null) return;
        int n = BatchProcess(docs, opts);
        Status.Text = $"Converted {n} capture(s) to {opts.Format.ToUpperInvariant()} in {opts.Folder}";
        global::Clip.Ui.Prompt.Shell("explorer.exe", opts.Folder);
    }

    /// The whole batch run, which any number of export queues can drive.
    internal static int BatchProcess(IReadOnlyList<ClipDocument> docs, Dialogs.BatchOpts o)
    {
        Directory.CreateDirectory(o.Folder);
        int n = 0;
        foreach (var d in docs)
        {
            var fx = d.Page.Effects;
            if (o.Border) fx.Border = true;
            if (o.Shadow) fx.Shadow = true;
            if (o.Rounded) fx.Rounded = true;
            if (o.Torn) fx.TornEdge = true;
            if (o.Gray) fx.Grayscale = true;
            if (!string.IsNullOrWhiteSpace(o.Watermark)) fx.Watermark = o.Watermark;
            if (o.CaptureInfo) d.Page.Objects.Add(global::Clip.Editor.CaptureInfo.Make(d));
            var img = global::Clip.Render.Renderer.Flatten(d);
            // A MaxWidth of 0 turns resizing off. For example, a 2500-pixel-wide image with
            // MaxWidth 1000 is scaled by 0.4 on both axes, keeping its aspect ratio.
            if (o.MaxWidth > 0 && img.PixelWidth > o.MaxWidth)
            {
                var t = new System.Windows.Media.Imaging.TransformedBitmap(img, new System.Windows.Media.ScaleTransform((double)o.MaxWidth / img.PixelWidth, (double)o.MaxWidth / img.PixelWidth));
                t.Freeze();
                img = t;
            }
            var safe = string.Concat(d.DisplayTitle.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)).Trim();
            var path = Path.Combine(o.Folder, (safe.Length == 0 ? "Capture" : safe) + "." + o.Format);
            int k = 2;
            while (File.Exists(path)) path = Path.Combine(o.Folder, $"{safe} ({k++}).{o.Format}");
            ShareService.Export(img, path, d.DisplayTitle);
            n++;
        }
        // Returns the number of files written, which equals docs.Count when no step throws.
        return n;
    }

    private void SaveToCloud(CloudFolders.Folder folder)
    {
        var docs = SelectedDocs();
        // Holds the last saved file. With nothing selected it stays null and the method returns
        // silently.
        string? path = null;
        foreach (var d in docs)
        {
            path = ShareService.SaveToCloud(global::Clip.Render.Renderer.Flatten(d), d.DisplayTitle, folder);
            ShareService.Log(Library, d, folder.Name, path);
        }
        if (path == null) return;
        Status.Text = $"Saved {docs.Count} capture(s) to {folder.Name} — they sync and can be shared from there.";
        // /select makes the shell open the folder with the last saved file highlighted.
        global::Clip.Ui.Prompt.Shell("explorer.exe", "/select,\"" + path + "\"");
    }

    private void Pdf_Click(object sender, RoutedEventArgs e)
    {
        var docs = SelectedDocs();
        if (docs.Count == 0) return;
        var path = Prompt.SaveFile(this, "PDF document|*.pdf", docs.Count == 1 ? docs[0].DisplayTitle : "Prap captures");
        if (path == null) return;
        // Every document becomes one page of the PDF, in SelectedDocs order.
        File.WriteAllBytes(path, PdfWriter.Images(docs.Select(global::Clip.Render.Renderer.Flatten).ToList()));
        Status.Text = $"Saved {docs.Count} page(s) to {path}";
    }

    private async void DescribeAll_Click(object sender, RoutedEventArgs e)
    {
        if (!_svc.Ai.Configured) { Dialogs.Settings(this, _svc); return; }
        // Describe the selected images that have no caption yet.
        var todo = SelectedItems.Where(i => i.IsImage && string.IsNullOrEmpty(i.Caption)).ToList();
        int n = 0;
        foreach (var item in todo)
        {
            // Captures are described one at a time, and the status counts them, for example
            // "Describing 2/5…".
            Status.Text = $"Describing {++n}/{todo.Count}…";
            try
            {
                var doc = ClipFile.Load(item.Path);
                (await _svc.Ai.DescribeAsync(doc)).ApplyTo(doc.Meta);
                ClipFile.Save(doc, item.Path);
                Library.Upsert(doc);
            }
            catch (Exception ex) { Status.Text = ex.Message; return; }
        }
        Refresh();
        Status.Text = $"Described {todo.Count} capture(s).";
    }

    private async void Capture_Click(object sender, RoutedEventArgs e) => await _svc.Run(CaptureMode.Image);

    private async void Mode_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag must be the name of a CaptureMode member, since Enum.Parse takes it as
        // the mode to run.
        if (sender is Button b && b.Tag is string tag) await _svc.Run(Enum.Parse<CaptureMode>(tag));
    }

    /// <summary>
    /// Refresh afterwards so the list and preset buttons reflect any changed settings.
    /// </summary>
    private void Settings_Click(object sender, RoutedEventArgs e) { Dialogs.Settings(this, _svc); Refresh(); }

    private void Assistant_Click(object sender, RoutedEventArgs e)
    {
        // Only paths that still exist on disk reach the assistant.
        var paths = SelectedItems.Select(i => i.Path).Where(File.Exists).ToList();
        new AssistantWindow(paths).Show();
    }

    private void Phone_Click(object sender, RoutedEventArgs e) => _svc.OpenPhoneDrop();

    /// Everything selected, read out as text (local OCR — offline and free)
    /// and handed to a text window.
    private async void Text_Click(object sender, RoutedEventArgs e)
    {
        // With no images selected, an empty text window opens instead.
        var sel = SelectedItems.Where(i => i.IsImage).ToList();
        if (sel.Count == 0) { _svc.OpenText("", "New text").Activate(); return; }
        var parts = new List<string>();
        // At most 20 captures are read. OCR runs only when no text is stored yet, and its result
        // is saved and indexed, so the next read is instant. OCR failures are ignored.
        foreach (var item in sel.Take(20))
        {
            var doc = ClipFile.Load(item.Path);
            if (string.IsNullOrWhiteSpace(doc.Meta.OcrText))
            {
                Status.Text = "Reading text…";
                try
                {
                    (doc.Meta.OcrText, doc.Meta.OcrWords) = await global::Clip.Vision.LocalVision.OcrAsync(doc.Original);
                    ClipFile.Save(doc, item.Path); Library.Upsert(doc);
                }
                catch { }
            }
            if (!string.IsNullOrWhiteSpace(doc.Meta.OcrText)) parts.Add(doc.Meta.OcrText);
        }
        Status.Text = "";
        var text = string.Join("\r\n\r\n", parts);   // CRLF so the text box shows the breaks
        _svc.OpenText(text, sel.Count == 1 ? "Text from " + sel[0].Title : $"Text from {sel.Count} captures").Activate();
    }

    private void History_Click(object sender, RoutedEventArgs e)
    {
        var rows = Library.ShareHistory();
        // Each row shows the short date, the target padded to 14 characters, the title, and "→
        // detail" when a detail exists.
        Dialogs.ShowText(this, "Share history", rows.Count == 0
            ? "Nothing shared yet."
            : string.Join("\n", rows.Select(r => $"{r.when:g}  {r.target,-14} {r.title}{(r.detail.Length > 0 ? "  →  " + r.detail : "")}")));
    }

    private void Folder_Click(object sender, RoutedEventArgs e)
    {
        // Creating the folder first gives the shell an existing folder to open.
        Directory.CreateDirectory(AppPaths.CapturesDir);
        global::Clip.Ui.Prompt.Shell("explorer.exe", AppPaths.CapturesDir);
    }

    /// Imports a Snagit library folder: .snagx captures become captures here,
    /// .mp4 and .gif recordings are copied in.
    private async void ImportSnagit_Click(object sender, RoutedEventArgs e)
    {
        var folder = Prompt.Folder(this, "Your Snagit library folder (usually Documents\\Snagit)");
        if (folder == null) return;
        Status.Text = "Importing from Snagit…";
        // The progress callback updates the status with the running count of imported files.
        var (images, videos, failed) = await ImportSnagitFolderAsync(_svc, folder,
            p => Status.Text = "Importing from Snagit… " + p);
        Refresh();
        Status.Text = $"Imported {images} captures and {videos} recordings from Snagit" +
            (failed > 0 ? $" ({failed} couldn't be read)" : "") + ".";
    }

    /// A whole Snagit library, its images and recordings alike.
    internal static async Task<(int images, int videos, int failed)> ImportSnagitFolderAsync(
        CaptureService svc, string folder, Action<string>? progress = null)
    {
        // Collects the titles of earlier imports, found by a fixed search phrase with a limit of
        // 100,000. A .snagx file is skipped when its file name without extension matches one of
        // those titles, ignoring case.
        int images = 0, videos = 0, failed = 0;
        var already = svc.Library.Search("imported from Snagit", 100000).Select(i => i.Title)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Walks every file under the folder, including subfolders.
        foreach (var path in Directory.EnumerateFiles(folder, "*.*", SearchOption.AllDirectories))
        {
            var ext = Path.GetExtension(path).ToLowerInvariant();
            try
            {
                if (ext == ".snagx")
                {
                    if (already.Contains(Path.GetFileNameWithoutExtension(path))) continue;
                    var doc = SnagxFormat.Import(path);
                    // A capture with no time falls back to the file's creation time. If that
                    // lookup fails, the time is left unchanged.
                    try { doc.Meta.CapturedAt = doc.Meta.CapturedAt == default ? File.GetCreationTime(path) : doc.Meta.CapturedAt; } catch { }
                    (doc.Meta.OcrText, doc.Meta.OcrWords) = await global::Clip.Vision.LocalVision.OcrAsync(doc.Original);
                    ClipFile.Save(doc, AppPaths.NewCapturePath(doc.Meta.CapturedAt, ".clip"));
                    svc.Library.Upsert(doc);
                    images++;
                }
                else if (ext is ".mp4" or ".gif")
                {
                    // Recordings are copied into a fixed subfolder of the captures folder. One
                    // whose name already exists there is skipped, so running the import again adds
                    // no copies.
                    var dest = Path.Combine(AppPaths.CapturesDir, "Snagit", Path.GetFileName(path));
                    if (File.Exists(dest)) continue;
                    Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                    File.Copy(path, dest);
                    svc.Library.SyncFile(dest);
                    videos++;
                }
                else continue;
                progress?.Invoke($"{images + videos}");
            }
            catch { failed++; }
        }
        // The media thumbnails are made before the caller's Refresh, so the new recordings have
        // thumbnails when the list is drawn.
        await svc.EnsureMediaThumbsAsync();   // before the caller's Refresh, so the recordings show their first frame
        return (images, videos, failed);
    }

    private void Reindex_Click(object sender, RoutedEventArgs e)
    {
        // Returns the number of captures indexed.
        var n = Library.Reindex();
        Refresh();
        Status.Text = $"Re-indexed {n} capture(s).";
    }

    private async void Import_Click(object sender, RoutedEventArgs e)
    {
        var files = Prompt.OpenFiles(this, "Images, PDFs and captures|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.webp;*.pdf;*.clip;*.snagx|Snagit captures|*.snagx|Prap captures|*.clip|PDF documents|*.pdf");
        if (files == null) return;
        foreach (var file in files)
        {
            // A capture file opens straight in the editor without being saved again. PDFs are
            // imported page by page, .snagx files are converted and saved as new captures, and
            // anything else is read as an image.
            if (file.EndsWith(".clip", StringComparison.OrdinalIgnoreCase))
                _svc.OpenEditor(ClipFile.Load(file));
            else if (file.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                try { var n = await _svc.ImportPdfAsync(file); Status.Text = $"Imported {n} page(s) from {Path.GetFileName(file)}"; }
                catch (Exception ex) { Status.Text = "Couldn't import " + Path.GetFileName(file) + ": " + ex.Message; }
            }
            else if (file.EndsWith(".snagx", StringComparison.OrdinalIgnoreCase))
            {
                try { _svc.SaveNewAndOpen(SnagxFormat.Import(file)); }
                catch (Exception ex) { Status.Text = "Couldn't import " + Path.GetFileName(file) + ": " + ex.Message; }
            }
            else
            {
                var img = new BitmapImage();
                img.BeginInit();
                // OnLoad reads the whole file before EndInit returns, so the file is not kept
                // open.
                img.CacheOption = BitmapCacheOption.OnLoad;
                img.UriSource = new Uri(file);
                img.EndInit();
                var fc = new FormatConvertedBitmap(img, System.Windows.Media.PixelFormats.Bgra32, null, 0);
                // Bgra32 uses 4 bytes per pixel, so the stride is width × 4. For example, a
                // 1920-pixel-wide image has 7680 bytes per row.
                int stride = fc.PixelWidth * 4;
                var buf = new byte[stride * fc.PixelHeight];
                fc.CopyPixels(buf, stride, 0);
                // The pixels are copied into a new 96-dpi bitmap, so the capture's size in pixels
                // and drawing units agree whatever DPI the file declared.
                var bmp = BitmapSource.Create(fc.PixelWidth, fc.PixelHeight, 96, 96,
                    System.Windows.Media.PixelFormats.Bgra32, null, buf, stride);
                bmp.Freeze();
                _svc.SaveNewAndOpen(new ClipDocument
                {
                    Original = bmp,
                    Meta = { App = "Imported", WindowTitle = Path.GetFileName(file), Tags = new List<string> { "imported" } }
                });
            }
        }
    }
}
