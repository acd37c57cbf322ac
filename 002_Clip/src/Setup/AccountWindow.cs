/*
 * Shows a single borderless sign-in window whose card swaps its content between three steps: email
 * entry, waiting for the emailed link or code, and confirming the user's name. EnsureAllowed is
 * the entry point: it asks Account which step is needed and opens at most one visible window,
 * tracked in Open. Entering an email calls Account.SendEmailAsync, and the returned EmailSignIn
 * drives the wait step. There the emailed link (LinkAsync) and a typed code (VerifyCodeAsync) race
 * to reach SignedIn. SignedIn closes the window or moves to confirmation depending on
 * Account.Current. The control properties are reassigned on every step, so they always point at
 * the controls of the step currently shown.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Clip.Ai;
using Ui = Clip.Ui.Theme;
using Clip.Ui;

namespace Clip.Setup;

/// <summary>
/// The sign-in window. To keep using Solvivan you sign in with your email — we send a sign-in link, and
/// opening it takes you straight to your confirmation. The same window is used when your free trial
/// runs out.
/// It is a single window that changes its own content, so the sign-in
/// window never closes between steps.
/// </summary>
public sealed class AccountWindow : Window
{
    /// <summary>
    /// The constructor uses only SignIn to choose its first screen; any other value opens the
    /// yearly confirmation.
    /// </summary>
    public enum Step { SignIn, Email, Confirm }

    /// <summary>
    /// The sign-in started by the last successful email request. It is disposed when replaced,
    /// abandoned, completed, or when the window closes.
    /// </summary>
    Account.EmailSignIn? _email;
    /// <summary>
    /// Cancels the background wait for the emailed link. It is null whenever no such wait is
    /// running, and "Not now" relies on that to decide between cancelling and closing.
    /// </summary>
    CancellationTokenSource? _signIn;

    /// <summary>
    /// The step on screen now. Escape handling and the link-wait guard both check it.
    /// </summary>
    internal Step Shown { get; private set; }
    internal TextBox EmailBox { get; private set; } = null!;
    internal Button EmailButton { get; private set; } = null!;
    internal TextBox CodeBox { get; private set; } = null!;
    internal Button CodeButton { get; private set; } = null!;
    internal Button OtherEmailButton { get; private set; } = null!;
    internal Button NotNowButton { get; private set; } = null!;
    internal TextBox FirstName { get; private set; } = null!;
    internal TextBox LastName { get; private set; } = null!;
    internal Button ContinueButton { get; private set; } = null!;
    internal TextBlock Status { get; private set; } = null!;
    internal TextBlock Title2 { get; private set; } = null!;
    /// <summary>
    /// Set only just before a successful Close, so callers can tell a finished sign-in or
    /// confirmation from a dismissed window.
    /// </summary>
    internal bool Done { get; private set; }

    /// <summary>
    /// Font family lists with a fallback: WPF uses the first installed family.
    /// </summary>
    const string Display = "Segoe UI Variable Display, Segoe UI";
    const string Text = "Segoe UI Variable Text, Segoe UI";

    /// <summary>
    /// The card's only child. Each step replaces its Content, so the window and frame stay open
    /// across steps.
    /// </summary>
    readonly ContentControl _body = new();

    public AccountWindow(Step step)
    {
        Title = "Solvivan";
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = System.Windows.Media.Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Topmost = true;
        ShowInTaskbar = true;
        global::Clip.Ui.Theme.Dress(this);
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Ideal);
        UseLayoutRounding = true;

        var frame = new Border
        {
            Width = 380,
            CornerRadius = new CornerRadius(18),
            Padding = new Thickness(36, 34, 36, 26),
            Margin = new Thickness(24),
            Child = _body,
        };
        // Resource references rather than fixed brushes, so the card follows whatever brushes the
        // theme's "Panel" and "Line" resources currently supply.
        frame.SetResourceReference(Border.BackgroundProperty, "Panel");
        frame.SetResourceReference(Border.BorderBrushProperty, "Line");
        frame.BorderThickness = new Thickness(1);
        // The card's 24-unit margin leaves transparent room inside the window so this 30-unit blur
        // shadow is not cut off at the window edge.
        frame.Effect = new DropShadowEffect
        {
            BlurRadius = 30, ShadowDepth = 6, Direction = 270, Opacity = 0.18, Color = System.Windows.Media.Colors.Black,
        };
        frame.MouseLeftButtonDown += (_, e) =>
        {
            // Clicks that start inside a text box are left alone so text selection still works.
            // DragMove throws if the left button is no longer down, which the empty catch
            // swallows.
            if (e.OriginalSource is not System.Windows.Controls.TextBox)
                try { DragMove(); } catch { }
        };
        Content = frame;

        // Escape only dismisses the first step, so a pending link wait or the confirmation is
        // never closed by accident.
        KeyDown += (_, e) => { if (e.Key == Key.Escape && Shown == Step.SignIn) Close(); };
        // Stops the link wait and releases the sign-in when the window goes away by any route, so
        // the background task ends at its cancellation check.
        Closed += (_, _) =>
        {
            _signIn?.Cancel();
            _email?.Dispose();
        };

        if (step == Step.SignIn) ShowSignIn(); else ShowConfirm(yearly: true);
    }

    /// <summary>
    /// True when Solvivan may be used; otherwise sign-in is open and the caller must stop.
    /// </summary>
    public static bool EnsureAllowed()
    {
        // Not allowed leads to SignIn, allowed but needing confirmation leads to Confirm, and
        // anything else gives null, meaning no window is needed.
        Step? shown = Account.Allowed
            ? (Account.NeedsConfirm ? Step.Confirm : null)
            : Step.SignIn;
        if (shown == null) return true;

        // An already visible window is brought forward instead of opening a second one; the caller
        // still gets false.
        if (Open is { IsVisible: true } open) { open.Activate(); return false; }
        Open = new AccountWindow(shown.Value);
        // Clearing Open on close lets the next call create a fresh window.
        Open.Closed += (_, _) => Open = null;
        Open.Show();
        Open.Activate();
        return false;
    }

    internal static AccountWindow? Open { get; private set; }

    // --- shared pieces ---

    static TextBlock Heading(string s) => new()
    {
        Text = s,
        FontFamily = new System.Windows.Media.FontFamily(Display),
        FontSize = 26,
        FontWeight = FontWeights.SemiBold,
        TextAlignment = TextAlignment.Center,
        Margin = new Thickness(0, 18, 0, 8),
        TextWrapping = TextWrapping.Wrap,
    };

    /// <summary>
    /// Centered, wrapping, muted text. Line height scales with size, for example size 14 gives
    /// 19.6.
    /// </summary>
    static TextBlock Line(string s, double size = 14, double top = 0)
    {
        var t = new TextBlock
        {
            Text = s,
            FontFamily = new System.Windows.Media.FontFamily(Text),
            FontSize = size,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, top, 0, 0),
            LineHeight = size * 1.4,
        };
        t.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
        return t;
    }

    static Image AppIcon() => new()
    {
        Source = AppIcons.Window,
        Width = 72, Height = 72,
        HorizontalAlignment = HorizontalAlignment.Center,
    };

    /// <summary>
    /// A button template with 12-unit rounded corners that takes its fill and border from the
    /// button itself. Its opacity follows IsEnabled through EnabledOpacity, so buttons disabled
    /// during a request fade visibly.
    /// </summary>
    static ControlTemplate Rounded()
    {
        var t = new ControlTemplate(typeof(Button));
        var b = new FrameworkElementFactory(typeof(Border));
        b.SetValue(Border.CornerRadiusProperty, new CornerRadius(12));
        b.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        b.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        b.SetBinding(Border.BorderBrushProperty, new System.Windows.Data.Binding("BorderBrush") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        b.SetBinding(OpacityProperty, new System.Windows.Data.Binding("IsEnabled") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent, Converter = new EnabledOpacity() });
        var p = new FrameworkElementFactory(typeof(ContentPresenter));
        p.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        p.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        b.AppendChild(p);
        t.VisualTree = b;
        return t;
    }

    sealed class EnabledOpacity : System.Windows.Data.IValueConverter
    {
        public object Convert(object v, System.Type t, object p, System.Globalization.CultureInfo c)
            => v is true ? 1.0 : 0.5;
        public object ConvertBack(object v, System.Type t, object p, System.Globalization.CultureInfo c)
            => throw new System.NotSupportedException();
    }

    /// <summary>A bare text action: small, accent, no chrome.</summary>
    static Button TextButton(string label)
    {
        var b = new Button
        {
            Content = label,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 14, 0, 0),
            Cursor = Cursors.Hand,
            FontSize = 13,
            FontFamily = new System.Windows.Media.FontFamily(Text),
            Padding = new Thickness(8, 4, 8, 4),
            Template = new ControlTemplate(typeof(Button))
            {
                VisualTree = new FrameworkElementFactory(typeof(ContentPresenter)),
            },
        };
        b.SetResourceReference(Control.ForegroundProperty, "Accent");
        return b;
    }

    /// <summary>
    /// The hint is kept in Tag, and the label becomes the automation name, since the visible label
    /// above the box is a separate TextBlock not linked to it.
    /// </summary>
    TextBox Input(string label, string hint)
    {
        var f = new TextBox
        {
            FontSize = 15,
            FontFamily = new System.Windows.Media.FontFamily(Text),
            Padding = new Thickness(4, 3, 4, 3),
            Margin = new Thickness(0, 4, 0, 0),
            Tag = hint,
        };
        AutomationProperties.SetName(f, label);
        return f;
    }

    /// <summary>
    /// An empty fixed-height border used for vertical spacing in the stack.
    /// </summary>
    static FrameworkElement Spacer(double h) => new Border { Height = h };

    /// <summary>
    /// A full-width, accent-filled button built on the rounded template.
    /// </summary>
    static Button Primary(string label)
    {
        var b = new Button
        {
            Height = 46,
            Margin = new Thickness(0, 10, 0, 0),
            Cursor = Cursors.Hand,
            Template = Rounded(),
            Content = new TextBlock
            {
                Text = label, FontSize = 15, FontWeight = FontWeights.SemiBold,
                FontFamily = new System.Windows.Media.FontFamily(Text),
                Foreground = System.Windows.Media.Brushes.White,
            },
        };
        b.SetResourceReference(Control.BackgroundProperty, "Accent");
        b.SetResourceReference(Control.BorderBrushProperty, "Accent");
        return b;
    }

    // --- the sign-in step ---

    void ShowSignIn()
    {
        Shown = Step.SignIn;
        var trialDays = Account.TrialDaysLeft;
        Title2 = Heading("Solvivan is free");

        // The friendlier wording is used unless sign-in is required and no trial days are left, in
        // which case the trial-over message is shown.
        var sub = Line(!Account.Required || trialDays > 0
            ? "Sign in with your email and Solvivan stays free. No password — we send you a link."
            : "Your 3 free trial days are up. Sign in with your email to keep capturing — it's free, and there's no password.");

        EmailBox = Input("Email address", "you@example.com");
        EmailBox.Margin = new Thickness(0, 4, 0, 0);
        // Prefills the last email saved in settings, or leaves the box empty when none is stored.
        EmailBox.Text = AiSettings.Load().AccountEmail ?? "";

        EmailButton = Primary("Continue with email");
        EmailBox.KeyDown += async (_, e) => { if (e.Key == Key.Enter) await SendEmailAsync(); };

        // Collapsed until SendEmailAsync has an error to show, so it takes no space before then.
        Status = Line("", 13, 12);
        Status.Visibility = Visibility.Collapsed;

        NotNowButton = TextButton("Not now");
        // While a link wait is running this only cancels it; otherwise it closes the window.
        NotNowButton.Click += (_, _) => { if (_signIn != null) _signIn.Cancel(); else Close(); };

        var privacy = Line("We keep only your name and email. Your captures never leave this PC.", 11.5, 16);

        EmailButton.Click += async (_, _) => await SendEmailAsync();

        static TextBlock Label(string t)
        {
            var l = new TextBlock { Text = t, FontSize = 12, FontFamily = new System.Windows.Media.FontFamily(Text), Margin = new Thickness(2, 6, 0, 0) };
            l.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
            return l;
        }

        _body.Content = new StackPanel
        {
            Children =
            {
                AppIcon(), Title2, sub, Spacer(22),
                Label("Email"),
                EmailBox,
                EmailButton,
                Status, NotNowButton,
                privacy,
            },
        };
        // Focus is deferred through the dispatcher because the new box is not yet in the visual
        // tree at this point.
        Dispatcher.BeginInvoke(() => EmailBox.Focus());
    }

    /// <summary>Asks for a sign-in link and code; <see cref="Account.EmailSignIn.LinkAsync" /> is what moves this on when they open the link.</summary>
    internal async Task SendEmailAsync()
    {
        // Disabling the button while the request is in flight stops repeated clicks from sending
        // several emails; Enter in the box is not blocked this way.
        EmailButton.IsEnabled = false;
        var (sign, error) = await Account.SendEmailAsync(EmailBox.Text);
        EmailButton.IsEnabled = true;

        // A null sign-in means the request failed. The error text, or an empty string, is shown
        // and the user stays on the email step.
        if (sign == null)
        {
            Status.Text = error ?? "";
            Status.Visibility = Visibility.Visible;
            return;
        }

        // Any earlier sign-in is disposed before being replaced so only one stays live.
        _email?.Dispose();
        _email = sign;
        ShowEmail(sign);
    }

    void ShowEmail(Account.EmailSignIn sign)
    {
        Shown = Step.Email;
        Title2 = Heading("Check your email");
        var sent = Line("We sent a sign-in link to " + sign.Email + ". Open it on this PC — or type the 6-digit code from the same email.");

        CodeBox = Input("6-digit code", "123456");
        // Large centred digits for the code. The box accepts up to 8 characters.
        CodeBox.FontSize = 22;
        CodeBox.TextAlignment = TextAlignment.Center;
        CodeBox.MaxLength = 8;
        CodeBox.Margin = new Thickness(0, 22, 0, 0);

        CodeButton = Primary("Sign in");
        // IsDefault lets Enter anywhere in the window trigger Sign in.
        CodeButton.IsDefault = true;
        Status = Line("", 13, 12);

        OtherEmailButton = TextButton("Use a different email");
        // Abandons this attempt completely, cancelling the link wait and disposing the sign-in,
        // before rebuilding the email step.
        OtherEmailButton.Click += (_, _) =>
        {
            _signIn?.Cancel();
            _signIn = null;
            _email?.Dispose();
            _email = null;
            ShowSignIn();
        };

        CodeButton.Click += async (_, _) => await VerifyCodeAsync();

        _body.Content = new StackPanel
        {
            Children =
            {
                AppIcon(), Title2, sent,
                CodeBox,
                CodeButton,
                Status,
                OtherEmailButton,
            },
        };
        Dispatcher.BeginInvoke(() => CodeBox.Focus());

        // Opening the link on this PC signs us in.
        _signIn = new CancellationTokenSource();
        // The token is captured now, so a later reassignment of _signIn cannot affect this wait.
        var ct = _signIn.Token;
        // Runs on the UI thread, so touching Status and calling SignedIn after the await needs no
        // marshalling.
        Dispatcher.InvokeAsync(async () =>
        {
            var error = await sign.LinkAsync(ct);
            // The result is ignored if the wait was cancelled, the window has unloaded, or the
            // user has left the email step, for example after choosing a different email.
            if (ct.IsCancellationRequested || !IsLoaded || Shown != Step.Email) return;
            if (error == null) SignedIn();
            else Status.Text = error;
        });
    }

    internal async Task VerifyCodeAsync()
    {
        // Nothing to verify unless an email sign-in is in progress.
        if (_email == null) return;

        CodeButton.IsEnabled = false;
        // Sends the code exactly as typed; Account.VerifyCodeAsync decides whether it is valid and
        // returns an error message or null.
        var error = await Account.VerifyCodeAsync(_email.Email, CodeBox.Text);
        CodeButton.IsEnabled = true;

        if (error != null) { Status.Text = error; return; }
        SignedIn();
    }

    void SignedIn()
    {
        // Whichever path finished first, link or code, this stops the other and releases the
        // sign-in.
        _signIn?.Cancel();
        _signIn = null;
        _email?.Dispose();
        _email = null;
        // Brings the window to the front, since the link may have been opened in another
        // application.
        Activate();

        // A confirmed account opens Solvivan straight away — no second thing to do.
        var signedIn = Account.Current;
        // Only a known account that needs no confirmation finishes here. A null Current falls
        // through to the confirmation step.
        if (signedIn is { NeedsConfirm: false })
        {
            Done = true;
            Close();
            return;
        }

        ShowConfirm(yearly: false);
    }

    // --- confirm: every year, or after signing in ---

    void ShowConfirm(bool yearly)
    {
        Shown = Step.Confirm;
        var p = Account.Current;

        // After sign-in the heading is "Welcome", followed by a comma and the first name when one
        // is present and not blank.
        Title2 = Heading(yearly ? "Is this still you?" : "Welcome" + (string.IsNullOrWhiteSpace(p?.FirstName) ? "" : ", " + p!.FirstName));
        var sub = Line(yearly ? "Once a year Solvivan checks that your details are right." : "Check that your name is right, and you're all set.");

        // Unlike Input, these boxes start prefilled with the account's current values.
        TextBox Field(string value, string label)
        {
            var f = new TextBox
            {
                Text = value,
                FontSize = 15,
                FontFamily = new System.Windows.Media.FontFamily(Text),
                Padding = new Thickness(4, 3, 4, 3),
                Margin = new Thickness(0, 4, 0, 0),
            };
            AutomationProperties.SetName(f, label);
            return f;
        }
        FirstName = Field(p?.FirstName ?? "", "First name");
        LastName = Field(p?.LastName ?? "", "Last name");

        static TextBlock Label(string t)
        {
            var l = new TextBlock { Text = t, FontSize = 12, FontFamily = new System.Windows.Media.FontFamily(Text), Margin = new Thickness(2, 14, 0, 0) };
            l.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
            return l;
        }

        // The email is shown as plain text, so it cannot be edited in this step.
        var email = new TextBlock { Text = p?.Email ?? "", FontSize = 13, FontFamily = new System.Windows.Media.FontFamily(Text), TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 14, 0, 0) };
        email.SetResourceReference(TextBlock.ForegroundProperty, "Ink");

        // Built like Primary but with a larger top margin and a label that depends on yearly;
        // IsDefault makes Enter confirm.
        ContinueButton = new Button { Height = 46, Margin = new Thickness(0, 24, 0, 0), Cursor = Cursors.Hand, Template = Rounded(), IsDefault = true, Content = new TextBlock { Text = yearly ? "Looks right" : "Continue", FontSize = 15, FontWeight = FontWeights.SemiBold, FontFamily = new System.Windows.Media.FontFamily(Text), Foreground = System.Windows.Media.Brushes.White } };
        ContinueButton.SetResourceReference(Control.BackgroundProperty, "Accent");
        ContinueButton.SetResourceReference(Control.BorderBrushProperty, "Accent");

        Status = Line("", 13, 12);

        ContinueButton.Click += async (_, _) => await ConfirmAsync();

        _body.Content = new StackPanel
        {
            Children =
            {
                AppIcon(), Title2, sub,
                email,
                Label("First name"), FirstName,
                Label("Last name"), LastName,
                ContinueButton,
                Status,
            },
        };

        // Selecting all of the first name lets the user retype it straight away, or keep it and
        // press Enter.
        Dispatcher.BeginInvoke(() => { FirstName.Focus(); FirstName.SelectAll(); });
    }

    internal async Task ConfirmAsync()
    {
        ContinueButton.IsEnabled = false;
        // The names are passed as typed; any validation error comes back as text and the user
        // stays on this step.
        var error = await Account.ConfirmAsync(FirstName.Text, LastName.Text);
        ContinueButton.IsEnabled = true;

        if (error != null) { Status.Text = error; return; }

        // Done is set before Close so Closed handlers already see success.
        Done = true;
        Close();
    }
}
