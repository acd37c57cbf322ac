using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Clip.Ui;
using QRCoder;

namespace Clip.Share;

/// Phone → PC without cables or accounts: while this window is open a tiny web server on
/// the PC's LAN address serves an upload page; the phone opens it from the QR code and
/// every picture sent is handed to <c>received</c> on the UI thread.
public sealed class PhoneDropWindow : Window
{
    const int MaxBody = 200 * 1024 * 1024;
    readonly Action<BitmapSource, string> _received;
    readonly CancellationTokenSource _stop = new();
    readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 10, 0, 0) };
    readonly TcpListener? _listener;
    /// A random path segment: only someone who scanned the code can send.
    readonly string _key = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();

    public PhoneDropWindow(Action<BitmapSource, string> received)
    {
        Theme.Dress(this);
        _received = received;
        Title = "Send from phone — Prap";
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.CanMinimize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        var panel = new StackPanel { Margin = new Thickness(28), Width = 320 };
        panel.Children.Add(new TextBlock { Text = L.T("Scan with your phone's camera"), FontSize = 18, FontWeight = FontWeights.SemiBold, TextAlignment = TextAlignment.Center });
        panel.Children.Add(new TextBlock { Text = L.T("Your phone and this PC need to be on the same network. Keep this window open while you send."), TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Foreground = Theme.Brush("Muted"), Margin = new Thickness(0, 6, 0, 14) });
        Content = panel;
        Closed += (_, _) => { _stop.Cancel(); _listener?.Stop(); };

        var ip = LanAddress();
        if (ip == null) { _status.Text = L.T("This PC isn't connected to a network — connect it to the same Wi-Fi as your phone and open this again."); panel.Children.Add(_status); return; }
        _listener = new TcpListener(ip, 0);
        try { _listener.Start(); }
        catch (SocketException ex) { _listener = null; _status.Text = L.T("Couldn't start receiving:") + " " + ex.Message; panel.Children.Add(_status); return; }
        var url = $"http://{ip}:{((IPEndPoint)_listener.LocalEndpoint).Port}/{_key}/";
        var qr = new BitmapImage();
        qr.BeginInit();
        qr.StreamSource = new MemoryStream(PngByteQRCodeHelper.GetQRCode(url, QRCodeGenerator.ECCLevel.M, 10));
        qr.CacheOption = BitmapCacheOption.OnLoad;
        qr.EndInit();
        panel.Children.Add(new Border { Background = Brushes.White, Padding = new Thickness(8), HorizontalAlignment = HorizontalAlignment.Center, Child = new Image { Source = qr, Width = 240, Height = 240 } });
        panel.Children.Add(new TextBox { Text = url, IsReadOnly = true, BorderThickness = new Thickness(0), Background = Brushes.Transparent, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 10, 0, 0), FontSize = 13 });
        _status.Text = L.T("Waiting for photos…");
        _status.Foreground = Theme.Brush("Muted");
        panel.Children.Add(_status);
        _ = Task.Run(AcceptLoop);
    }

    /// The IPv4 address of an adapter that is up and has a gateway (the LAN the phone
    /// is on); link-local and virtual adapters without a gateway come last.
    static IPAddress? LanAddress() => NetworkInterface.GetAllNetworkInterfaces()
        .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel))
        .Select(n => (p: n.GetIPProperties(), n))
        .SelectMany(x => x.p.UnicastAddresses.Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork && !a.Address.ToString().StartsWith("169.254."))
            .Select(a => (a.Address, gw: x.p.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any)),
                wifi: x.n.NetworkInterfaceType is NetworkInterfaceType.Wireless80211 or NetworkInterfaceType.Ethernet)))
        .OrderByDescending(x => x.gw).ThenByDescending(x => x.wifi)
        .Select(x => x.Address).FirstOrDefault();

    async Task AcceptLoop()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener!.AcceptTcpClientAsync(_stop.Token); }
            catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException or SocketException) { return; }   // the window closed
            _ = Task.Run(() => Serve(client));
        }
    }

    async Task Serve(TcpClient client)
    {
        using var _ = client;
        try
        {
            var s = client.GetStream();
            var buf = new MemoryStream();
            var chunk = new byte[81920];
            int head;
            while ((head = buf.GetBuffer().AsSpan(0, (int)buf.Length).IndexOf("\r\n\r\n"u8)) < 0)
            {
                int n = await s.ReadAsync(chunk, _stop.Token);
                if (n == 0 || buf.Length > 64 * 1024) return;
                buf.Write(chunk, 0, n);
            }
            var lines = Encoding.ASCII.GetString(buf.GetBuffer(), 0, head).Split("\r\n");
            var first = lines[0].Split(' ');
            string Header(string name) => lines.Skip(1).Select(l => l.Split(':', 2)).FirstOrDefault(p => p.Length == 2 && p[0].Trim().Equals(name, StringComparison.OrdinalIgnoreCase))?[1].Trim() ?? "";
            if (first.Length < 2 || !first[1].StartsWith("/" + _key + "/")) { await Reply(s, "404 Not Found", Page("Not found. Scan the code in Prap again.")); return; }
            if (first[0] == "GET") { await Reply(s, "200 OK", Form("")); return; }
            if (first[0] != "POST") { await Reply(s, "405 Method Not Allowed", Page("Not allowed.")); return; }
            long len = long.TryParse(Header("Content-Length"), out var l) ? l : 0;
            if (len <= 0 || len > MaxBody) { await Reply(s, "413 Payload Too Large", Form("That was too large — send fewer photos at once.")); return; }
            while (buf.Length - head - 4 < len)
            {
                int n = await s.ReadAsync(chunk, _stop.Token);
                if (n == 0) return;
                buf.Write(chunk, 0, n);
            }
            var boundary = Header("Content-Type").Split(';').Select(p => p.Trim()).FirstOrDefault(p => p.StartsWith("boundary="))?["boundary=".Length..].Trim('"');
            if (string.IsNullOrEmpty(boundary)) { await Reply(s, "400 Bad Request", Form("Choose a photo first.")); return; }
            int ok = 0, bad = 0;
            foreach (var (name, data) in Parts(buf.GetBuffer().AsMemory(head + 4, (int)len), boundary))
            {
                var image = Decode(data);
                if (image == null) { bad++; continue; }
                ok++;
                await Dispatcher.InvokeAsync(() =>
                {
                    _received(image, name);
                    _status.Text = string.Format(L.T("Received {0}"), name);
                });
            }
            await Reply(s, "200 OK", Form(ok == 0 && bad == 0 ? "Choose a photo first." : $"Sent {ok} photo(s) to your PC." + (bad > 0 ? $" {bad} couldn't be read (send them as JPEG or PNG)." : "")));
        }
        catch (Exception e) when (e is IOException or SocketException or OperationCanceledException or ObjectDisposedException) { }   // the phone hung up or the window closed: nothing to answer
    }

    /// The parts of a multipart/form-data body that carry a file.
    static IEnumerable<(string name, ReadOnlyMemory<byte> data)> Parts(ReadOnlyMemory<byte> body, string boundary)
    {
        var sep = Encoding.ASCII.GetBytes("--" + boundary);
        var rest = body;
        int at = rest.Span.IndexOf(sep);
        while (at >= 0)
        {
            rest = rest[(at + sep.Length)..];
            if (rest.Span.StartsWith("--"u8)) yield break;
            int headEnd = rest.Span.IndexOf("\r\n\r\n"u8);
            if (headEnd < 0) yield break;
            var head = Encoding.UTF8.GetString(rest.Span[..headEnd]);
            rest = rest[(headEnd + 4)..];
            at = rest.Span.IndexOf(sep);
            if (at < 0) yield break;
            var file = System.Text.RegularExpressions.Regex.Match(head, "filename=\"([^\"]*)\"");
            if (file.Success && at >= 2 && file.Groups[1].Value.Length > 0)
                yield return (Path.GetFileName(file.Groups[1].Value), rest[..(at - 2)]);   // the data ends before "\r\n--boundary"
        }
    }

    /// The first frame, turned upright as the phone's EXIF orientation says; null when it isn't a picture WIC reads.
    static BitmapSource? Decode(ReadOnlyMemory<byte> data)
    {
        try
        {
            var frame = BitmapDecoder.Create(new MemoryStream(data.ToArray()), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
            var turn = (frame.Metadata as BitmapMetadata)?.ContainsQuery("System.Photo.Orientation") == true
                ? (frame.Metadata as BitmapMetadata)!.GetQuery("System.Photo.Orientation") switch { (ushort)3 => 180, (ushort)6 => 90, (ushort)8 => 270, _ => 0 } : 0;
            BitmapSource img = turn == 0 ? frame : new TransformedBitmap(frame, new RotateTransform(turn));
            img.Freeze();
            return img;
        }
        catch (Exception e) when (e is NotSupportedException or FileFormatException or ArgumentException or InvalidOperationException or System.Runtime.InteropServices.COMException) { return null; }
    }

    static string Page(string body) =>
        "<!doctype html><html><head><meta charset=utf-8><meta name=viewport content=\"width=device-width,initial-scale=1\"><title>Send to Prap</title>" +
        "<style>body{font-family:system-ui,sans-serif;margin:2em;text-align:center}button,input{font-size:1.1em;margin:.6em}p{color:#555}</style></head><body>" + body + "</body></html>";

    static string Form(string note) => Page("<h2>Send to your PC</h2>" + (note.Length > 0 ? "<p><b>" + WebUtility.HtmlEncode(note) + "</b></p>" : "") +
        "<form method=post enctype=multipart/form-data><input type=file name=photo accept=\"image/*\" multiple required><br><button type=submit>Send</button></form><p>The pictures land in Prap's library.</p>");

    static async Task Reply(NetworkStream s, string status, string html)
    {
        var body = Encoding.UTF8.GetBytes(html);
        await s.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {status}\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n"));
        await s.WriteAsync(body);
    }
}
