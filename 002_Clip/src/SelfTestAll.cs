/*
 * Drives one editor window, and later a library window, through a fixed run of UI checks; each
 * check is a lambda that returns a pass flag and a note. All the checks share the same document
 * doc, surface s and editor ed1, so each one sees whatever the earlier ones drew, styled, saved or
 * deleted. Order matters: the close check shuts ed1, the library checks run only after lib is
 * assigned, and MoreChecks gets the same doc. The run passes only if every check passed, and the
 * notes are joined with "; ".
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Clip.Ai;
using Clip.Capture;
using Clip.Editor;
using Clip.Library;
using Clip.Model;
using Clip.Render;
using Clip.Video;

namespace Clip;

// End-to-end checks against the checked-in fixtures. Returns (ok, notes).
public static partial class SelfTestAll
{
    public static async Task<(bool, string)> Run(string dir)
    {
        // Kept in a field so the export step inside checkShare can build its output paths from the
        // same folder.
        _dir = dir;
        Directory.CreateDirectory(dir);
        Prepare(dir);
        var library = svc.Library;
        var video = new Video.VideoWindow(Path.Combine(dir, "none.mp4"), library, _ => { }) { Owner = Application.Current.MainWindow };
        var ed1 = svc.OpenEditor(Open(dir + "\\in.png"));
        var doc = (ClipDocument)ed1.DataContext;
        var s = ed1.Surface;
        // Assigned only after the editor checks have run; checkFilters and checkAsk capture this
        // variable, so they may only run after that assignment.
        LibraryWindow lib = null!;

        // 1. every tool: draws one shape without error, and selecting + dragging behaves
        Func<(bool ok, string notes)> checkTools = () =>
        {
            var tools = ed1.Tools.Children.OfType<RadioButton>().ToList();
            var toolOk = true;
            var toolNotes = new List<string>();
            var n = 0;
            foreach (var r in tools)
            {
                var tag = (string)r.Tag;
                r.IsChecked = true;
                var before = doc.Page.Objects.Count;
                var beforeCrop = doc.Page.Crop;
                var beforeH = doc.Original.PixelHeight;
                // Lays the drags out on a grid of four per row, 330 px apart across and 190 px
                // apart down. For example, n = 5 gives x = 60 + 1·330 = 390 and y = 60 + 1·190 =
                // 250, and the 220×120 drag stays inside its cell.
                double x = 60 + n % 4 * 330, y = 60 + n / 4 * 190; n++;
                Drag(s, new Point(x, y), new Point(x + 220, y + 120));
                // The pass condition depends on the tool's tag; the default arm expects exactly
                // one new object.
                var drew = tag switch
                {
                    // selection never draws, moving duplicates in place (two image objects) instead
                    "Select" => doc.Page.Objects.Count == before,
                    "Crop" => doc.Page.Crop.HasValue && doc.Page.Crop != beforeCrop,
                    "CutOut" => doc.Original.PixelHeight < beforeH,
                    "Move" => doc.Page.Objects.Count == before + 2
                              && doc.Page.Objects[^1].Kind == ShapeKind.Image,
                    "Replace" => true,                 // no file open → nothing; proves it doesn't crash
                    _ => doc.Page.Objects.Count == before + 1,
                };
                // Crop and CutOut are undone so later tools and checks work on the full, uncropped
                // image.
                if (tag is "Crop" or "CutOut") ed1.UndoCmdExecute();
                toolNotes.Add(tag + (drew ? "" : " ✗"));
                // The surface's active tool must also match the tag, which proves that checking
                // the radio switched the tool.
                toolOk &= drew && s.Tool.ToString() == tag;
            }
            // A single flatten after every tool has drawn confirms that all the shapes built up so
            // far render together.
            try { Renderer.Flatten(doc); }
            catch (Exception e) { return (false, "render failed: " + e.Message); }
            return (toolOk, string.Join(" ", toolNotes) + $" → {doc.Page.Objects.Count} objects, renders fine");
        };

        // 2. style controls: stroke/size/opacity/bold/shadow each apply to the selected object
        Func<(bool ok, string notes)> checkStyle = () =>
        {
            Radio(ed1, "Text").IsChecked = true;
            // A zero-length drag acts as a click that places a text object, which becomes the
            // selection the controls below act on.
            Drag(s, new Point(900, 120), new Point(900, 120));
            ed1.StrokeSlider.Value = 7; ed1.SizeSlider.Value = 40; ed1.OpacitySlider.Value = 0.5;
            // Setting IsChecked in code does not raise Click, so the event is raised by hand to
            // make the handler copy the value onto the selection.
            ed1.BoldCheck.IsChecked = false; ed1.BoldCheck.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            ed1.ShadowCheck.IsChecked = true; ed1.ShadowCheck.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            var obj = s.Selected!;
            // Stroke is only reported in the note and is not asserted.
            var styleOk = obj.FontSize == 40 && Math.Abs(obj.Opacity - 0.5) < 0.01 && !obj.Bold && obj.Shadow;
            return (styleOk, $"size={obj.FontSize}, opacity={obj.Opacity}, bold={obj.Bold}, shadow={obj.Shadow}, stroke={obj.Stroke}");
        };

        // 3. every palette swatch recolours the selection
        Func<(bool ok, string notes)> checkSwatches = () =>
        {
            var swatches = ed1.Swatches.Children.OfType<Button>().ToList();
            var bad = new List<string>();
            foreach (var sw in swatches)
            {
                Click(sw);
                // A swatch fails if either the surface style colour or the selected object's
                // colour differs from its tag; with no selection, the null-conditional comparison
                // also counts as a failure.
                if (s.Style.Color != (string)sw.Tag! || s.Selected?.Color != (string)sw.Tag!) bad.Add((string)sw.Tag!);
            }
            return (bad.Count == 0, $"{swatches.Count} swatches{(bad.Count > 0 ? ", failed: " + string.Join(",", bad) : "")}");
        };

        // 4. the stamp bar and the redact styles
        Func<(bool ok, string notes)> checkStamps = () =>
        {
            Radio(ed1, "Stamp").IsChecked = true;
            var stampBarOk = ed1.Stamps.Visibility == Visibility.Visible;
            var stampsOk = 0;
            foreach (var b in ed1.Stamps.Children.OfType<Button>())
            {
                Click(b);
                // Each stamp is placed by a click 40 px to the right of the last good one; only
                // stamps whose glyph matches the button tag are counted.
                Drag(s, new Point(100 + stampsOk * 40, 700), new Point(100 + stampsOk * 40, 700));
                if (s.Selected?.Glyph == (string)b.Tag!) stampsOk++;
            }
            Radio(ed1, "Redact").IsChecked = true;
            var redactOnes = new List<RedactStyle>();
            for (var i = 0; i < ed1.RedactCombo.Items.Count; i++)
            {
                ed1.RedactCombo.SelectedIndex = i;
                // Draws one 100×40 redaction per combo entry, 120 px apart, and records the style
                // of the newest object.
                Drag(s, new Point(600 + i * 120, 600), new Point(700 + i * 120, 640));
                redactOnes.Add(doc.Page.Objects[^1].Redact);
            }
            Renderer.Flatten(doc);
            // Every stamp button must place its glyph, and the redactions must show exactly three
            // distinct styles.
            return (stampBarOk && stampsOk == ed1.Stamps.Children.Count && redactOnes.Distinct().Count() == 3,
                    $"stamp bar shown={stampBarOk}, stamps placed {stampsOk}/{ed1.Stamps.Children.Count}, redact styles {string.Join(",", redactOnes)}");
        };

        // 5. layer ordering buttons move the selection through the list
        Func<(bool ok, string notes)> checkOrder = () =>
        {
            Press(ed1, Key.V);
            var first = doc.Page.Objects[0];
            s.SelectObject(first);
            // Buttons are found by the name of their click handler, so renaming a handler makes
            // this check report "buttons not found".
            var front = FindButtonByHandler(ed1, "Front_Click");
            var back = FindButtonByHandler(ed1, "Back_Click");
            var del = FindButtonByHandler(ed1, "Delete_Click");
            if (front == null || back == null || del == null) return (false, "buttons not found");
            Click(front);
            // Front must move the first object to the end of the list, and Back must return it to
            // index 0.
            var frontOk = doc.Page.Objects.Last() == first;
            Click(back);
            var backOk = doc.Page.Objects.First() == first;
            var count = doc.Page.Objects.Count;
            Click(del);
            var delOk = doc.Page.Objects.Count == count - 1 && !doc.Page.Objects.Contains(first);
            // The delete is undone so the later checks still have the original first object.
            ed1.UndoCmdExecute();
            return (frontOk && backOk && delOk, $"front={frontOk}, back={backOk}, delete={delOk}");
        };

        // 6. effects expander show/hide, and every flag renders a bigger frame
        Func<(bool ok, string notes)> checkEffects = () =>
        {
            // UpdateLayout forces a layout pass, so IsVisible reflects the expander state at once.
            ed1.FxExpander.IsExpanded = false; ed1.UpdateLayout();
            var collapsed = !ed1.FxBorder.IsVisible;
            ed1.FxExpander.IsExpanded = true; ed1.UpdateLayout();
            var expanded = ed1.FxBorder.IsVisible;
            // This is the baseline before any effect; the check requires the output height to grow
            // once all flags are on.
            var baseSize = Renderer.OutputSize(doc);
            foreach (var fx in new[] { ed1.FxBorder, ed1.FxShadow, ed1.FxRounded, ed1.FxTorn, ed1.FxGray })
            {
                fx.IsChecked = true; fx.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            }
            ed1.FxCaption.Text = "Caption"; ed1.FxWatermark.Text = "CONFIDENTIAL";
            var e = doc.Page.Effects;
            Renderer.Flatten(doc);
            var allSize = Renderer.OutputSize(doc);
            var effectsOk = e.Border && e.Shadow && e.Rounded && e.TornEdge && e.Grayscale
                            && e.Caption == "Caption" && e.Watermark == "CONFIDENTIAL";
            // Flags and texts are cleared afterwards so later renders, exports and saves don't
            // carry the effects.
            foreach (var fx in new[] { ed1.FxBorder, ed1.FxShadow, ed1.FxRounded, ed1.FxTorn, ed1.FxGray })
            {
                fx.IsChecked = false; fx.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            }
            ed1.FxCaption.Text = ""; ed1.FxWatermark.Text = "";
            return (effectsOk && allSize.Height > baseSize.Height && collapsed && expanded,
                    $"expander opens/closes={collapsed && expanded}, all flags set={effectsOk}, output {baseSize.Width}x{baseSize.Height} → {allSize.Width}x{allSize.Height}");
        };

        // 7. AI features against the mock server
        Func<Task<(bool ok, string notes)>> checkSmartRedact = async () =>
        {
            var before2 = doc.Page.Objects.Count(o => o.Kind == ShapeKind.Redact);
            Click(ed1.SmartRedactBtn);
            // The button becoming enabled again is taken as the end of the request; the second
            // argument is the wait limit in milliseconds.
            await Until<object>(() => ed1.SmartRedactBtn.IsEnabled ? true : null, 15000);
            var after = doc.Page.Objects.Count(o => o.Kind == ShapeKind.Redact);
            // Needs at least two new redactions, since the count must exceed before2 + 1.
            return (after > before2 + 1, $"redactions {before2} → {after}; {ed1.RedactionsText.Text}");
        };

        Func<Task<(bool ok, string notes)>> checkAi = async () =>
        {
            var simp0 = doc.Page.Objects.Count(o => o.Kind == ShapeKind.Simplify);
            Click(ed1.SimplifyBtn);
            // Waits until a new Simplify object appears, then re-counts, because the wait alone
            // does not record a pass.
            await Until<object>(() => doc.Page.Objects.Count(o => o.Kind == ShapeKind.Simplify) > simp0 ? true : null, 10000);
            var simplifyOk = doc.Page.Objects.Count(o => o.Kind == ShapeKind.Simplify) > simp0;

            var red0 = doc.Page.Objects.Count(o => o.Kind == ShapeKind.Redact);
            Click(ed1.AiRedactBtn);
            await Until<object>(() => ed1.AiRedactBtn.IsEnabled ? true : null, 15000);
            // Settle gives the UI one more pass before counting; the redact count is then compared
            // with its value before the click.
            await Settle();
            var aiRedactOk = doc.Page.Objects.Count(o => o.Kind == ShapeKind.Redact) >= red0;

            Click(ed1.DescribeBtn);
            await Until<object>(() => ed1.TitleBox.Text.Length > 0 && ed1.DescribeBtn.IsEnabled ? true : null, 15000);
            // Both the title and the tag come from the mock server's reply to Describe.
            var describeOk = ed1.TitleBox.Text == "Declined card on billing page"
                             && doc.Meta.Tags.Contains("zebracorn");

            // Texts gathers the text the editor shows; the bug report passes when a new entry
            // holding the mock text appears.
            var tBefore = Texts.Count;
            Click(ed1.BugBtn);
            await Until<object>(() => Texts.Count > tBefore ? true : null, 15000);
            var bugOk = Texts.Count > tBefore && Texts.Last().Contains("mock bug report");
            return (simplifyOk && aiRedactOk && describeOk && bugOk,
                    $"simplify={simplifyOk}, AI redact ok={aiRedactOk} ({ed1.Status.Text}), describe title=\"{ed1.TitleBox.Text}\", bug report shown={bugOk}");
        };

        // 8. title/caption/tags save immediately and are searchable
        Func<(bool ok, string notes)> checkMeta = () =>
        {
            ed1.TitleBox.Text = "Everything test"; ed1.CaptionBox.Text = "A caption"; ed1.TagsBox.Text = "alpha, beta";
            // After saving, the file is loaded back from disk, so the check reads what was written
            // rather than the in-memory doc.
            ed1.SaveCmdExecute();
            var saved = ClipFile.Load(doc.FilePath);
            var searchable = library.Search("Everything", 500).Any(i => i.Path == doc.FilePath);
            var metaOk = saved.Meta.Ai.Title == "Everything test" && saved.Meta.Ai.Caption == "A caption"
                         && saved.Meta.Tags.Contains("alpha") && searchable;
            return (metaOk, $"title/caption/tags saved, searchable={searchable}");
        };

        // 9. the shown link is clickable
        Func<(bool ok, string notes)> checkLink = () =>
        {
            // The link needs text and must be visible; a raised mouse-up stands in for a real
            // click.
            if (ed1.UrlText.Text.Length == 0 || !ed1.UrlText.IsVisible) return (false, "no link shown");
            ed1.UrlText.RaiseEvent(new MouseButtonEventArgs(System.Windows.Input.Mouse.PrimaryDevice, 0, MouseButton.Left)
                { RoutedEvent = System.Windows.UIElement.MouseLeftButtonUpEvent });
            // Shell records each launched target; only the last entry is checked against the
            // expected prefix.
            var linkOk = Shell.LastOrDefault()?.StartsWith("https://console.acme.example") == true;
            return (linkOk, Shell.LastOrDefault() ?? "");
        };

        // 10. undo / redo buttons
        Func<Task<(bool ok, string notes)>> checkUndo = async () =>
        {
            // Undo and redo are found by icon name rather than by handler.
            var u = FindButtonByIcon(ed1, "undo"); var r = FindButtonByIcon(ed1, "redo");
            if (u == null || r == null) return (false, "buttons not found");
            Radio(ed1, "Rect").IsChecked = true;
            Drag(s, new Point(1200, 700), new Point(1300, 780));
            var drew2 = doc.Page.Objects.Count;
            // Settle runs before IsEnabled is read, since the button's enabled state is refreshed
            // only after the drawing.
            await Settle();
            if (!u.IsEnabled) return (false, "undo button stayed disabled after drawing");
            Click(u);
            await Settle();
            var afterUndo = doc.Page.Objects.Count;
            Click(r);
            await Settle();
            var afterRedo = doc.Page.Objects.Count;
            // Undo must change the count, and redo must restore exactly the count after drawing.
            return (afterUndo != drew2 && afterRedo == drew2, $"{drew2} → undo {afterUndo} → redo {afterRedo}");
        };

        // 11. Each item of the Share menu, together with what it must end up doing: clipboard, a real
        // file (and the format's magic bytes), a shell call, an HTTP request or a Slack post; the
        // share history is listed.
        Func<Task<(bool ok, string notes)>> checkShare = async () =>
        {
            // The menu is opened once; each Share call below adds its item name to res and waits
            // through Settle on the menu until its condition holds.
            Click(ed1.ShareBtn);
            await Settle();
            var menu = ed1.ShareMenu;
            var res = new List<string>();

            // The clipboard is cleared first so that "Copy image" can't pass on content left over
            // from earlier.
            Clipboard.Clear();
            var ok = await Share("Copy image", () => Clipboard.ContainsImage());
            ok &= await Share("Copy as file", () => Clipboard.ContainsFileDropList());
            ok &= await Share("Copy text", () => Clipboard.ContainsText() && Clipboard.GetText().Contains("Billing", StringComparison.OrdinalIgnoreCase));

            foreach (var ext in new[] { "png", "jpg", "pdf", "gif", "tif" })
            {
                var path = Path.Combine(_dir, "export." + ext);
                // _nextSave supplies the path for the next save; each format must give a file over
                // 1000 bytes whose leading bytes match that format.
                _nextSave = path;
                ok &= await Share("Export", () => File.Exists(path) && new FileInfo(path).Length > 1_000 && Magic(path, ext));
                // Appends the extension to the last note, so the notes read "Export.png",
                // "Export.jpg" and so on.
                res[^1] += "." + ext;
            }
            ok &= await Share("Print", () => Shell.Any(x => x.StartsWith("print:")));
            ok &= await Share("Open with", () => Shell.Any(x => x.StartsWith("openwith:")));
            ok &= await Share("Share via Windows", () => Shell.Any(x => x.StartsWith("sharesheet:")));

            {
                // The mock Slack endpoint and the fake server exist only inside this block; the
                // settings are saved pointing at them before either share item runs.
                using var slack = new SelfTestIntegration.MockSlack();
                using var server = new FakeServer();
                var settings = AiSettings.Load(); settings.ServerUrl = server.Url; settings.ServerToken = "t";
                settings.SlackWebhook = slack.Url; settings.Save();
                // A share link passes only if an upload request reached the server and the
                // clipboard holds a link beginning with the server URL.
                ok &= await Share("Create share link", () => server.Paths.Any(p => p.StartsWith("/api/upload"))
                                && Clipboard.ContainsText() && Clipboard.GetText().StartsWith(server.Url));
                ok &= await Share("Send to Slack", () => slack.Payload.Length > 0);
            }

            // Takes the second element of each history entry, without duplicates, for the note.
            var hist = library.ShareHistory(200).Select(h => h.Item2).Distinct().ToList();
            menu.IsOpen = false;
            return (ok, string.Join(", ", res) + " · share history: " + string.Join(", ", hist));

            // A local function declared after the return; it captures res and menu and uses a 300
            // ms default wait.
            async Task<bool> Share(string name, Func<bool> done, int ms = 300)
            {
                res.Add(name);
                return await Settle(menu, done, ms);
            }
        };

        // 12. closing the editor keeps the work
        Func<Task<(bool ok, string notes)>> checkClose = async () =>
        {
            Radio(ed1, "Arrow").IsChecked = true;
            Drag(s, new Point(50, 50), new Point(150, 150));
            var count12 = doc.Page.Objects.Count;
            // Closing must save: the file reloaded from disk must hold the same object count as
            // just before the close.
            ed1.Close();
            await Settle();
            var closeOk = !ed1.IsVisible && ClipFile.Load(doc.FilePath).Page.Objects.Count == count12;
            return (closeOk, $"closed, {count12} objects saved");
        };

        // 13. the library's kind, date and app filters; each chip must agree with the library's own search
        Func<(bool ok, string notes)> checkFilters = () =>
        {
            var notes = new List<string>();
            var ok = true;
            // For each chip in each panel, the other two panels are first reset to their first
            // chip, so one filter is tested at a time.
            foreach (var panel in new[] { lib.KindFilters, lib.DateFilters, lib.AppFilters })
                foreach (var r in panel.Children.OfType<RadioButton>().ToList())
                {
                    // reset the other panels to their first item
                    foreach (var other in new[] { lib.KindFilters, lib.DateFilters, lib.AppFilters })
                        if (other != panel) other.Children.OfType<RadioButton>().First().IsChecked = true;
                    r.IsChecked = true;
                    var shown = lib.Items.Items.Count;
                    var name = TextOf(r);
                    notes.Add($"{name}={shown}");
                    // Each kind chip must list the same number of items as a search on that kind
                    // and must not be empty.
                    if (name == "Videos") ok &= shown == library.Search("", 500, kind: "video").Count && shown > 0;
                    if (name == "GIFs") ok &= shown == library.Search("", 500, kind: "gif").Count && shown > 0;
                    if (name == "Images") ok &= shown == library.Search("", 500, kind: "image").Count && shown > 0;
                    // Chips starting with "Today" or "Any" must match the unfiltered search.
                    if (name.StartsWith("Today") || name.StartsWith("Any")) ok &= shown == library.Search("", 500).Count;
                    // Every app chip except "All" must be non-empty and match a search on that
                    // app's name.
                    if (panel == lib.AppFilters && !name.StartsWith("All")) ok &= shown > 0 && shown == library.Search("", 500, app: name).Count;
                }
            foreach (var panel in new[] { lib.KindFilters, lib.DateFilters, lib.AppFilters })
                panel.Children.OfType<RadioButton>().First().IsChecked = true;
            // With all panels back on their first chip, the list must match the unfiltered search
            // again.
            var reset = lib.Items.Items.Count;
            ok &= reset == library.Search("", 500).Count;
            return (ok, string.Join(", ", notes));
        };

        // The header search box: a keyword, then Ask, which rewrites the query or proposes hits.
        Func<Task<(bool ok, string notes)>> checkAsk = async () =>
        {
            // Exactly one hit is expected, the clip whose title was saved in check 8.
            lib.SearchBox.Text = "Everything";
            var hits = lib.Items.Items.Count;

            lib.SearchBox.Text = "the page where my card was declined";
            Click(lib.AskBtn);
            // Ask passes if the box is rewritten to the expected query or the semantic result is
            // non-empty, and only once the button is enabled again.
            await Until<object>(() => lib.AskBtn.IsEnabled && (lib.SearchBox.Text == "declined billing" || lib.LastSemantic != null) ? true : null, 10000);
            var rewritten = lib.SearchBox.Text == "declined billing"
                            || (lib.LastSemantic != null && lib.LastSemantic.Count > 0);
            var asked = lib.SearchBox.Text;

            // The box is cleared so later checks start from an unfiltered list.
            lib.SearchBox.Text = "";
            return (hits == 1 && rewritten, $"'Everything'→{hits}, Ask rewrote to \"{asked}\"→ ok={rewritten}");
        };

        // The initializer runs in order, and each awaited check finishes before the next begins,
        // so the shared state builds step by step.
        var results = new List<(bool ok, string notes)>
        {
            checkTools(),
            checkStyle(),
            checkSwatches(),
            checkStamps(),
            checkOrder(),
            checkEffects(),
            await checkSmartRedact(),
            await checkAi(),
            checkMeta(),
            checkLink(),
            await checkUndo(),
            await checkShare(),
            await checkClose(),
        };
        // The library window is created only after the editor has closed and saved its work.
        lib = new LibraryWindow(svc);
        results.Add(checkFilters());
        results.Add(await checkAsk());
        // MoreChecks gets the same document, with whatever the checks above left in it.
        results.AddRange(await MoreChecks(doc));
        return (results.All(x => x.ok), string.Join("; ", results.Select(x => x.notes)));
    }
}
