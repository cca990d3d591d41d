using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows.Media;

namespace TelveDor;

/// <summary>
/// The callaNor account at Config.AccountUrl: sign-in, account, billing and website links.
/// Events are raised on the caller's context, since App's handlers touch windows.
/// </summary>
internal static class Cloud
{
    private const string SignedOutText = "You're signed out. Sign in to keep using callaNor.";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    private static CancellationTokenSource? poll;

    public static event Action? SignedIn;
    public static event Action? SignedOut;

    /// <summary>True when the last sign-in came from the emailed link rather than the code.</summary>
    public static bool LastSignInViaLink { get; private set; }

    public sealed record Limit(double Fraction, DateTime? ResetsAt)
    {
        public static readonly Limit Empty = new(0, null);
    }

    public sealed class Info
    {
        public string Email { get; set; } = "";
        public string? Name { get; set; }
        public string PlanName { get; set; } = "";
        public string State { get; set; } = "free";
        public string Message { get; set; } = "";
        public DateTime PeriodEnd { get; set; }
        public string UsageText { get; set; } = "";
        public string DashboardUrl { get; set; } = "";
        public Limit FiveHour { get; set; } = Limit.Empty;
        public Limit Week { get; set; } = Limit.Empty;
    }

    public sealed class BillingInfo
    {
        public string PlanName { get; set; } = "";
        public string State { get; set; } = "free";
        public DateTime? Ends { get; set; }
        public string Team { get; set; } = "";
        public string Message { get; set; } = "";
        public List<Plan> Plans { get; set; } = new();
        public List<Payment> Payments { get; set; } = new();
    }

    public sealed record Plan(string Name, string Path, bool Current, int Monthly, int Yearly, int YearlyDiscount);

    public sealed record Payment(int Amount, string Status, string Plan, string What, bool Yearly, DateTime Date, DateTime? Ends);

    private sealed record CodeReply(string Message, string Request);
    private sealed record TokenReply(string? Token, string? Email);
    private sealed record UrlReply(string Url);

    private static async Task<T> SendAsync<T>(HttpMethod method, string path, object? body = null)
    {
        var c = Config.Current;
        if (!Uri.TryCreate(c.AccountUrl.TrimEnd('/') + "/" + path, UriKind.Absolute, out var uri))
            throw new OllamaException("Enter the callaNor website address in Settings.");
        using var req = new HttpRequestMessage(method, uri);
        if (body != null) req.Content = JsonContent.Create(body, options: Json);
        if (c.AccountToken.Length > 0) req.Headers.Add("Authorization", "Bearer " + c.AccountToken);
        using var resp = await Http.SendAsync(req);
        var text = await resp.Content.ReadAsStringAsync();
        if (resp.StatusCode == HttpStatusCode.Unauthorized) throw new OllamaException(SignedOutText);
        if (!resp.IsSuccessStatusCode)
            throw new OllamaException(ServerMessage(text) ?? $"callaNor error {(int)resp.StatusCode}. Try again.");
        return JsonSerializer.Deserialize<T>(text, Json)!;
    }

    /// <summary>
    /// Emails a code and a link. While the user reads it, the site is asked every few seconds
    /// whether the link has been opened.
    /// </summary>
    public static async Task<string> SendCodeAsync(string email)
    {
        var reply = await SendAsync<CodeReply>(HttpMethod.Post, "api/v1/auth/code", new { email });
        poll?.Cancel();
        poll = new CancellationTokenSource(TimeSpan.FromMinutes(15));
        _ = PollAsync(reply.Request, poll.Token);
        return reply.Message;
    }

    private static async Task PollAsync(string request, CancellationToken ct)
    {
        try
        {
            while (true)
            {
                await Task.Delay(TimeSpan.FromSeconds(2), ct);
                var reply = await SendAsync<TokenReply>(HttpMethod.Get, "api/v1/auth/poll/" + request);
                if (ct.IsCancellationRequested) return;
                if (reply.Token is { Length: > 0 }) { Remember(reply, viaLink: true); return; }
            }
        }
        catch { }   // time is up or the request is gone: the code still works
    }

    public static async Task<Info> SignInAsync(string email, string code)
    {
        Remember(await SendAsync<TokenReply>(HttpMethod.Post, "api/v1/auth/verify", new { email, code }), viaLink: false);
        return await MeAsync();
    }

    private static void Remember(TokenReply reply, bool viaLink)
    {
        poll?.Cancel();
        var c = Config.Current;
        c.AccountToken = reply.Token ?? "";
        c.AccountEmail = reply.Email ?? c.AccountEmail;
        c.Save();
        LastSignInViaLink = viaLink;
        SignedIn?.Invoke();
    }

    public static Task<Info> MeAsync() => SendAsync<Info>(HttpMethod.Get, "api/v1/me");

    public static Task<BillingInfo> BillingAsync() => SendAsync<BillingInfo>(HttpMethod.Get, "api/v1/billing");

    /// <summary>Opens a page of the website with a one-time link that signs the browser in.</summary>
    public static async Task OpenWebsiteAsync(string path)
    {
        var reply = await SendAsync<UrlReply>(HttpMethod.Post, "api/v1/auth/web", new { path });
        Process.Start(new ProcessStartInfo(reply.Url) { UseShellExecute = true });
    }

    public static async Task SignOutAsync()
    {
        // Signed out here whatever the site says.
        try { await SendAsync<JsonElement>(HttpMethod.Post, "api/v1/auth/signout"); }
        catch { }
        Forget();
    }

    public static void Forget()
    {
        Config.Current.AccountToken = "";
        Config.Current.Save();
        SignedOut?.Invoke();
    }

    /// <summary>The body's "error" object, or null when it has none or isn't JSON.</summary>
    public static JsonElement? ServerError(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.Object
                ? e.Clone() : null;
        }
        catch (JsonException) { return null; }
    }

    public static string? ServerMessage(string body)
        => ServerError(body) is { } e && e.TryGetProperty("message", out var m) ? m.GetString() : null;

    public static Color UsageColor(double fraction)
        => fraction >= 1 ? Color.FromRgb(217, 48, 37)
            : fraction >= 0.8 ? Color.FromRgb(227, 139, 0)
            : Color.FromRgb(30, 158, 80);

    /// <summary>A short local time for the reset line; the day is added when it isn't today.</summary>
    public static string Clock(DateTime time)
    {
        var local = time.ToLocalTime();
        return local.ToString(local.Date == DateTime.Today ? "h:mm tt" : "ddd h:mm tt");
    }
}
