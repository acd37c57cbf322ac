using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Clip.Ai;
using Clip.Ui;

namespace Clip.Setup;

// The account server's protocol: JSON over HTTP at AiSettings.CloudUrl. Errors answer {"error":"text"}.
//   POST   /auth/email      {"email"}                  -> 200 {"request"}; mails that address a sign-in link and a 6-digit code
//   GET    <the mailed link>                           -> opening it (in a browser) approves that request
//   POST   /auth/poll       {"request"}                -> 202 until the link is opened, then 200 Session; 404 unknown/expired
//   POST   /auth/code       {"email","code"}           -> 200 Session; 401 wrong or expired code
//   POST   /auth/refresh    {"refresh"}                -> 200 Session with a NEW refresh token (the old one stops working); 401 revoked
//   POST   /auth/logout     {"refresh"}                -> 200; revokes that refresh token
//   POST   /account/confirm {"firstName","lastName"}   -> 200 User with confirmedAt = now     (Authorization: Bearer <access>)
//   DELETE /account                                    -> 200; the user and its tokens are gone  (Bearer)
//   Session = {"access","refresh","user": User}   User = {"email","firstName","lastName","confirmedAt": ISO-8601 UTC or null}
//   An expired access token answers 401: the client refreshes once and repeats the call.
// Rules (here, in the client): trial = 3 days from FirstRunAt; Allowed = signed in and verified (a sign-in or refresh that
// reached the server) within 14 days, or trial days left; NeedsConfirm when confirmedAt is missing or over a year old.

/// <summary>The email account and the free trial. State lives in AiSettings; the refresh token only through Secrets.</summary>
public static class Account
{
    public sealed class Person
    {
        public string? FirstName { get; init; }
        public string? LastName { get; init; }
        public string? Email { get; init; }
        public string? Provider { get; init; }
        public bool NeedsConfirm { get; init; }
    }

    /// <summary>One emailed sign-in; <see cref="LinkAsync"/> signs in once its link is opened.</summary>
    public sealed class EmailSignIn(string email, string request) : IDisposable
    {
        readonly CancellationTokenSource _stop = new();
        public string Email => email;

        /// Null once the link signed in; else why not.
        public async Task<string?> LinkAsync(CancellationToken ct)
        {
            using var both = CancellationTokenSource.CreateLinkedTokenSource(ct, _stop.Token);
            try
            {
                while (true)
                {
                    var (code, json) = await Call(HttpMethod.Post, "auth/poll", new { request }, null, both.Token);
                    if (code == HttpStatusCode.OK && json is { } s) return Keep(s);
                    if (code != HttpStatusCode.Accepted) return Error(json, L.T("This sign-in link has expired. Ask for a new one."));
                    await Task.Delay(1000, both.Token);
                }
            }
            catch (OperationCanceledException) { return L.T("Sign-in was cancelled."); }
            catch (Exception e) when (Offline(e)) { return Unreachable(e); }
        }

        public void Dispose() => _stop.Cancel();
    }

    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    static readonly SemaphoreSlim Renewing = new(1, 1);
    static readonly TimeSpan Trial = TimeSpan.FromDays(3), Grace = TimeSpan.FromDays(14), Year = TimeSpan.FromDays(365), Skew = TimeSpan.FromMinutes(5);
    /// The access token, only for the saved (protected) refresh token it came with; never written to disk.
    static (string Saved, string Access)? _session;

    /// The signed-in person; a token this Windows user can't read (settings copied from elsewhere) doesn't count.
    public static Person? Current => AiSettings.Load() is var a && Secrets.Unprotect(a.AccountToken) is not null
        ? new() { FirstName = a.AccountFirstName, LastName = a.AccountLastName, Email = a.AccountEmail, Provider = a.AccountProvider, NeedsConfirm = a.AccountNeedsConfirm }
        : null;

    public static bool SignedIn => Current is not null;

    /// An account is always needed once the trial is over.
    public static bool Required => true;

    /// Days left of the 3-day trial; the first call starts it. A start in the future (a moved clock) counts as over.
    public static int TrialDaysLeft
    {
        get
        {
            var a = AiSettings.Load();
            if (a.FirstRunAt is null) { a.FirstRunAt = DateTime.UtcNow; a.Save(); }
            var age = Age(a.FirstRunAt);
            return age < -Skew ? 0 : Math.Clamp((int)Math.Ceiling((Trial - age).TotalDays), 0, 3);
        }
    }

    public static bool Allowed
    {
        get
        {
            var a = AiSettings.Load();
            var age = Age(a.AccountVerifiedAt);
            return (SignedIn && age >= -Skew && age < Grace) || TrialDaysLeft > 0;
        }
    }

    /// The server wants the yearly "is this still you?".
    public static bool NeedsConfirm => Current?.NeedsConfirm == true;

    public static async Task<(EmailSignIn? Sign, string? Error)> SendEmailAsync(string email)
    {
        email = email.Trim();
        if (string.IsNullOrWhiteSpace(AiSettings.Load().CloudUrl)) return (null, L.T("No account server is set, so no sign-in email can be sent."));
        if (!System.Net.Mail.MailAddress.TryCreate(email, out var m) || m.Address != email || !m.Host.Contains('.'))
            return (null, L.T("That doesn't look like an email address."));
        try
        {
            var (code, json) = await Call(HttpMethod.Post, "auth/email", new { email });
            return code == HttpStatusCode.OK && Str(json, "request") is { Length: > 0 } id
                ? (new EmailSignIn(email, id), null)
                : (null, Error(json, L.T("The account server couldn't send the email.")));
        }
        catch (Exception e) when (Offline(e)) { return (null, Unreachable(e)); }
    }

    /// Null when the code signed in; else why not.
    public static async Task<string?> VerifyCodeAsync(string email, string code)
    {
        code = new string(code.Where(char.IsDigit).ToArray());
        if (code.Length != 6) return L.T("That code didn't work: it has 6 digits.");
        try
        {
            var (status, json) = await Call(HttpMethod.Post, "auth/code", new { email = email.Trim(), code });
            if (status == HttpStatusCode.OK && json is { } s) return Keep(s);
            return status is HttpStatusCode.Unauthorized or HttpStatusCode.BadRequest or HttpStatusCode.NotFound
                ? L.T("That code didn't work. Check the email, or ask for a new one.")
                : Error(json, L.T("The account server couldn't check the code."));
        }
        catch (Exception e) when (Offline(e)) { return Unreachable(e); }
    }

    /// Saves the names on the account (after signing up, and once a year).
    public static async Task<string?> ConfirmAsync(string firstName, string lastName)
    {
        (firstName, lastName) = (firstName.Trim(), lastName.Trim());
        if (firstName.Length == 0) return L.T("Please type your first name.");
        try
        {
            var (code, json) = await Authed(HttpMethod.Post, "account/confirm", new { firstName, lastName });
            if (code != HttpStatusCode.OK) return Error(json, L.T("The account server didn't save your name."));
            var a = AiSettings.Load();
            (a.AccountFirstName, a.AccountLastName, a.AccountNeedsConfirm) = (firstName, lastName, false);
            a.Save();
            return null;
        }
        catch (Exception e) when (Offline(e)) { return e is AccountError ? e.Message : Unreachable(e); }
    }

    /// Renews the access token (the refresh token rotates) and the account details. False, with everything kept, when the
    /// server can't be reached; a revoked sign-in signs out.
    public static async Task<bool> RefreshAsync() => await Renew() is null;

    public static async Task SignOutAsync()
    {
        if (Refresh() is { } refresh)
            try { await Call(HttpMethod.Post, "auth/logout", new { refresh }); }
            catch (Exception e) when (Offline(e)) { }                  // signed out here all the same
        Forget(keepEmail: true);
    }

    /// Removes the account on the server, then signs out. Null when done; else why not (still signed in).
    public static async Task<string?> DeleteAsync()
    {
        try
        {
            var (code, json) = await Authed(HttpMethod.Delete, "account", null);
            if (code is not (HttpStatusCode.OK or HttpStatusCode.NoContent or HttpStatusCode.NotFound))
                return Error(json, L.T("The account server didn't delete the account."));
        }
        catch (Exception e) when (Offline(e)) { return e is AccountError ? e.Message : Unreachable(e); }
        Forget(keepEmail: false);
        return null;
    }

    // --- the wire ---

    sealed class AccountError(string message) : HttpRequestException(message);

    static bool Offline(Exception e) => e is HttpRequestException or TaskCanceledException or UriFormatException or InvalidOperationException;
    static string Unreachable(Exception e) => L.T("Can't reach the account server.") + " (" + e.Message + ")";
    static string Error(JsonElement? json, string fallback) => Str(json, "error") is { Length: > 0 } m ? m : fallback;
    static string? Str(JsonElement? o, string name) =>
        o is { ValueKind: JsonValueKind.Object } e && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    static TimeSpan Age(DateTime? t) => t is { } v ? DateTime.UtcNow - v.ToUniversalTime() : TimeSpan.MaxValue;

    static async Task<(HttpStatusCode Code, JsonElement? Json)> Call(HttpMethod method, string path, object? body, string? access = null, CancellationToken ct = default)
    {
        var root = AiSettings.Load().CloudUrl;
        if (string.IsNullOrWhiteSpace(root)) throw new AccountError(L.T("No account server is set."));
        using var req = new HttpRequestMessage(method, root.TrimEnd('/') + "/" + path) { Content = body is null ? null : JsonContent.Create(body) };
        if (access is not null) req.Headers.Authorization = new("Bearer", access);
        using var res = await Http.SendAsync(req, ct);
        var text = await res.Content.ReadAsStringAsync(ct);
        try { using var d = JsonDocument.Parse(text); return (res.StatusCode, d.RootElement.Clone()); }
        catch (JsonException) { return (res.StatusCode, null); }                  // an empty or non-JSON answer
    }

    /// A call as the signed-in person: renews the access token when there is none or it has expired.
    static async Task<(HttpStatusCode Code, JsonElement? Json)> Authed(HttpMethod method, string path, object? body)
    {
        if (Access() is null && await Renew() is { } why) throw new AccountError(why);
        var r = await Call(method, path, body, Access());
        if (r.Code != HttpStatusCode.Unauthorized) return r;
        if (await Renew() is { } again) throw new AccountError(again);
        return await Call(method, path, body, Access());
    }

    static string? Access() => _session is { } s && s.Saved == AiSettings.Load().AccountToken ? s.Access : null;

    /// The refresh token; null when there is none or it isn't this Windows user's.
    static string? Refresh() => Secrets.Unprotect(AiSettings.Load().AccountToken);

    /// Null when renewed; else why not. One at a time: the refresh token changes with every use.
    static async Task<string?> Renew()
    {
        await Renewing.WaitAsync();
        try
        {
            if (Refresh() is not { } refresh) return L.T("You're not signed in.");
            var (code, json) = await Call(HttpMethod.Post, "auth/refresh", new { refresh });
            if (code == HttpStatusCode.OK && json is { } s) return Keep(s);
            if (code is not (HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)) return Error(json, L.T("The account server didn't answer as expected."));
            Forget(keepEmail: true);
            return L.T("Your sign-in has ended. Please sign in again.");
        }
        catch (Exception e) when (Offline(e)) { return e is AccountError ? e.Message : Unreachable(e); }
        finally { Renewing.Release(); }
    }

    /// Saves a Session answer: signed in and verified now. Null when it was a whole Session.
    static string? Keep(JsonElement session)
    {
        if (Str(session, "access") is not { } access || Str(session, "refresh") is not { } refresh
            || !session.TryGetProperty("user", out var user) || user.ValueKind != JsonValueKind.Object)
            return L.T("The account server didn't answer as expected.");
        var a = AiSettings.Load();
        a.AccountToken = Secrets.Protect(refresh);
        a.AccountEmail = Str(user, "email") ?? a.AccountEmail;
        a.AccountFirstName = Str(user, "firstName");
        a.AccountLastName = Str(user, "lastName");
        a.AccountProvider = "email";
        a.AccountVerifiedAt = DateTime.UtcNow;
        a.AccountNeedsConfirm = !(user.TryGetProperty("confirmedAt", out var c) && c.ValueKind == JsonValueKind.String
            && c.TryGetDateTime(out var at) && Age(at) < Year);
        a.Save();
        _session = (a.AccountToken!, access);
        return null;
    }

    static void Forget(bool keepEmail)
    {
        var a = AiSettings.Load();
        a.AccountToken = a.AccountFirstName = a.AccountLastName = a.AccountProvider = null;
        a.AccountVerifiedAt = null;
        a.AccountNeedsConfirm = false;
        if (!keepEmail) a.AccountEmail = null;
        a.Save();
        _session = null;
    }
}
