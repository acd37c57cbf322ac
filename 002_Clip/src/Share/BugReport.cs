using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using Clip.Ai;
using Clip.Model;
using Clip.Ui;

namespace Clip.Share;

/// A bug report for an area of the screen: the picture, the facts a developer asks
/// for first, and — with an AI service set up — a title, steps and expected/actual.
public sealed class BugReport
{
    internal BitmapSource Screenshot { get; private init; } = null!;
    internal string Title { get; private init; } = "";
    internal string Text { get; private init; } = "";

    public static async Task<BugReport> CollectAsync(Int32Rect area, BitmapSource screenshot, string app, string title, string? url, IProgress<string> progress)
    {
        progress.Report(L.T("Noting the app, Windows version and screens…"));
        var facts = string.Join("\n", new[]
        {
            "App: " + app, "Window: " + title, url is { Length: > 0 } ? "URL: " + url : null,
            "Windows: " + WindowsVersion(), "Screens: " + Screens(area),
            $"Area: {area.Width}×{area.Height} at {area.X},{area.Y}", $"Time: {DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz}",
        }.Where(x => x != null));
        string? draft = null, aiNote = null;
        var ai = AiRouter.Create(AiSettings.Load());
        if (ai.Configured)
        {
            progress.Report(string.Format(L.T("{0} is writing the steps…"), ai.Name));
            try { draft = await ai.BugReportAsync(screenshot, facts); }
            catch (Exception ex) { aiNote = L.T("(The AI draft failed: ") + ex.Message + ")"; }
        }
        // The AI's "Title:" line becomes the report's title; the rest is its body.
        var m = draft == null ? null : Regex.Match(draft, @"^[#*\s]*Title[*\s]*:[*\s]*(.+?)[*\s]*$", RegexOptions.Multiline | RegexOptions.IgnoreCase);
        var body = m is { Success: true } ? draft!.Remove(m.Index, m.Length).Trim() : draft?.Trim();
        body ??= "Steps to reproduce:\n1. \n\nExpected:\n\nActual:\n" + (aiNote == null ? "" : "\n" + aiNote + "\n");
        return new BugReport
        {
            Screenshot = screenshot,
            Title = m is { Success: true } ? m.Groups[1].Value.Trim() : "Bug in " + app + (title.Length > 0 ? ": " + title : ""),
            Text = body + "\n\nEnvironment\n" + facts,
        };
    }

    static string WindowsVersion()
    {
        const string key = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        string? V(string name) => Microsoft.Win32.Registry.GetValue(key, name, null)?.ToString();
        var build = V("CurrentBuild") ?? Environment.OSVersion.Version.Build.ToString();
        // Windows 11 still calls itself "Windows 10" in ProductName; the build number tells.
        var product = (V("ProductName") ?? "Windows").Replace("Windows 10", int.TryParse(build, out var b) && b >= 22000 ? "Windows 11" : "Windows 10");
        return $"{product} {V("DisplayVersion")} (build {build}.{V("UBR") ?? "0"})".Replace("  ", " ");
    }

    static string Screens(Int32Rect area)
    {
        var all = System.Windows.Forms.Screen.AllScreens;
        var centre = new System.Drawing.Point(area.X + area.Width / 2, area.Y + area.Height / 2);
        return $"{all.Length} — " + string.Join("; ", all.Select((s, i) =>
            $"{i + 1}) {s.Bounds.Width}×{s.Bounds.Height} at {s.Bounds.X},{s.Bounds.Y}, {s.BitsPerPixel}-bit{(s.Primary ? ", primary" : "")}{(s.Bounds.Contains(centre) ? ", the area is here" : "")}"));
    }
}

/// The report, editable, with its picture: copy it, save it, or file it in a tracker
/// Settings has a key for (one plain HTTP call each) and get the ticket's link.
public sealed class BugReportWindow : Window
{
    readonly BugReport _report;
    readonly TextBox _title = new() { FontSize = 16, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) };
    readonly TextBox _text = new() { AcceptsReturn = true, AcceptsTab = true, TextWrapping = TextWrapping.Wrap, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, FontSize = 13 };
    readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0), Foreground = Theme.Brush("Muted") };

    public BugReportWindow(BugReport report)
    {
        Theme.Dress(this);
        _report = report;
        Title = "Bug report — Prap";
        Width = 1040; Height = 700; MinWidth = 640; MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        _title.Text = report.Title;
        _text.Text = report.Text;

        var buttons = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        Button Add(string text, string style, Func<Task> run)
        {
            var b = new Button { Content = L.T(text), Margin = new Thickness(0, 0, 8, 6), Padding = new Thickness(12, 5, 12, 5) };
            b.SetResourceReference(StyleProperty, style);
            b.Click += async (_, _) => { b.IsEnabled = false; try { await run(); } finally { b.IsEnabled = true; } };
            buttons.Children.Add(b);
            return b;
        }
        Add("Copy", "Primary", () => { _status.Text = L.T(SafeClipboard.SetText(Markdown()) ? "Copied — paste it into your tracker or chat." : "Couldn't reach the clipboard — try again in a moment."); return Task.CompletedTask; });
        Add("Save as file…", "Secondary", () => { Save(); return Task.CompletedTask; });
        var s = AiSettings.Load();
        if (Set(s.JiraUrl, s.JiraEmail, s.JiraToken, s.JiraProject)) Add("Send to Jira", "Secondary", () => Send("Jira", () => Jira(s)));
        if (Set(s.LinearKey, s.LinearTeam)) Add("Send to Linear", "Secondary", () => Send("Linear", () => Linear(s)));
        if (Set(s.GitHubToken, s.GitHubRepo)) Add("Send to GitHub", "Secondary", () => Send("GitHub", () => GitHub(s)));
        if (Set(s.SlackBotToken, s.SlackChannel)) Add("Send to Slack", "Secondary", () => Send("Slack", () => Slack(s)));

        var right = new DockPanel { Margin = new Thickness(8, 16, 16, 16) };
        DockPanel.SetDock(_title, Dock.Top);
        var foot = new StackPanel { Children = { buttons, _status } };
        DockPanel.SetDock(foot, Dock.Bottom);
        right.Children.Add(_title);
        right.Children.Add(foot);
        right.Children.Add(_text);
        var pic = new Border
        {
            Margin = new Thickness(16, 16, 8, 16), BorderThickness = new Thickness(1), BorderBrush = Theme.Brush("Line"), Background = Theme.Brush("Panel"),
            Child = new Image { Source = report.Screenshot, Stretch = System.Windows.Media.Stretch.Uniform, StretchDirection = StretchDirection.DownOnly },
        };
        var grid = new Grid { ColumnDefinitions = { new() { Width = new GridLength(1, GridUnitType.Star) }, new() { Width = new GridLength(1.2, GridUnitType.Star) } } };
        Grid.SetColumn(right, 1);
        grid.Children.Add(pic);
        grid.Children.Add(right);
        Content = grid;
    }

    static bool Set(params string?[] values) => values.All(v => !string.IsNullOrWhiteSpace(v));

    string Markdown() => "# " + _title.Text.Trim() + "\n\n" + _text.Text.Trim() + "\n";

    /// The text as Markdown, the picture beside it as PNG (linked from the text).
    void Save()
    {
        var path = Prompt.SaveFile(this, "Markdown|*.md|Text|*.txt", ShareService.SafeName(_title.Text) + ".md");
        if (path == null) return;
        var png = Path.ChangeExtension(path, ".png");
        File.WriteAllBytes(png, ClipFile.EncodePng(_report.Screenshot));
        File.WriteAllText(path, Markdown() + "\n![Screenshot](" + Uri.EscapeDataString(Path.GetFileName(png)) + ")\n");
        _status.Text = L.T("Saved") + " " + path;
    }

    async Task Send(string tracker, Func<Task<string>> create)
    {
        _status.Text = string.Format(L.T("Sending to {0}…"), tracker);
        try
        {
            var link = await create();
            var h = new Hyperlink(new Run(link));
            h.Click += (_, _) => Prompt.Shell(link);
            _status.Inlines.Clear();
            _status.Inlines.Add(new Run(string.Format(L.T("Filed in {0}:"), tracker) + " "));
            _status.Inlines.Add(h);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException or KeyNotFoundException)
        {
            _status.Text = string.Format(L.T("Couldn't send to {0}:"), tracker) + " " + ex.Message;
        }
    }

    async Task<string> Jira(AiSettings s)
    {
        var site = s.JiraUrl!.TrimEnd('/');
        var req = Json(site + "/rest/api/2/issue", new { fields = new { project = new { key = s.JiraProject }, summary = _title.Text.Trim(), description = _text.Text, issuetype = new { name = "Bug" } } });
        req.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(s.JiraEmail + ":" + Secrets.Unprotect(s.JiraToken))));
        return site + "/browse/" + (await Call(req)).GetProperty("key").GetString();
    }

    async Task<string> Linear(AiSettings s)
    {
        var req = Json("https://api.linear.app/graphql", new
        {
            query = "mutation($input: IssueCreateInput!) { issueCreate(input: $input) { success issue { url } } }",
            variables = new { input = new { teamId = s.LinearTeam, title = _title.Text.Trim(), description = _text.Text } },
        });
        req.Headers.TryAddWithoutValidation("Authorization", Secrets.Unprotect(s.LinearKey));   // a personal key goes without "Bearer"
        var j = await Call(req);
        if (j.TryGetProperty("errors", out var errors) && errors.GetArrayLength() > 0) throw new InvalidOperationException(errors[0].GetProperty("message").GetString());
        return j.GetProperty("data").GetProperty("issueCreate").GetProperty("issue").GetProperty("url").GetString()!;
    }

    async Task<string> GitHub(AiSettings s)
    {
        var req = Json($"https://api.github.com/repos/{s.GitHubRepo!.Trim('/')}/issues", new { title = _title.Text.Trim(), body = _text.Text });
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Secrets.Unprotect(s.GitHubToken));
        req.Headers.UserAgent.ParseAdd("Prap");
        req.Headers.Accept.ParseAdd("application/vnd.github+json");
        return (await Call(req)).GetProperty("html_url").GetString()!;
    }

    async Task<string> Slack(AiSettings s)
    {
        var req = Json("https://slack.com/api/chat.postMessage", new { channel = s.SlackChannel, text = "*" + _title.Text.Trim() + "*\n" + _text.Text });
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Secrets.Unprotect(s.SlackBotToken));
        var j = await Call(req);
        if (!j.GetProperty("ok").GetBoolean()) throw new InvalidOperationException(j.TryGetProperty("error", out var e) ? e.GetString() : "not ok");
        // The message's permalink, built from the channel and timestamp Slack answered with.
        return $"https://slack.com/archives/{j.GetProperty("channel").GetString()}/p{j.GetProperty("ts").GetString()!.Replace(".", "")}";
    }

    static HttpRequestMessage Json(string url, object body) =>
        new(HttpMethod.Post, url) { Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json") };

    static async Task<JsonElement> Call(HttpRequestMessage req)
    {
        using (req)
        using (var res = await ShareService.Http.SendAsync(req))
        {
            var text = await res.Content.ReadAsStringAsync();
            if (!res.IsSuccessStatusCode) throw new HttpRequestException($"{(int)res.StatusCode} {res.ReasonPhrase}: {text[..Math.Min(text.Length, 300)]}");
            using var d = JsonDocument.Parse(text);
            return d.RootElement.Clone();
        }
    }
}
