// Stand-in for the callaNor website: accounts, sign-in by an emailed code or link, plans,
// billing, one-time signed-in links and the chat endpoint. The "email" is printed on the console.
// No payment is taken: accounts start with no plan, and only a test's own call to GivePlan gives one.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TelveDor.Stubs;

public sealed class AccountSite
{
    private const int FiveHourLimit = 40, WeekLimit = 200;
    private static readonly TimeSpan FiveHours = TimeSpan.FromHours(5), Week = TimeSpan.FromDays(7);

    private sealed record PlanOffer(string Id, string Name, int Monthly, int Yearly);
    private static readonly PlanOffer[] Offers = { new("basic", "Basic", 300, 3000), new("pro", "Pro", 700, 7000) };

    public sealed record Payment(int Amount, string Status, string Plan, string What, bool Yearly, DateTime Date, DateTime? Ends);

    private sealed class Account(string email)
    {
        public string Email { get; } = email;
        public string? Plan { get; set; }
        public DateTime? Ends { get; set; }
        public List<DateTime> Uses { get; } = new();
        public List<Payment> Payments { get; } = new();
    }

    private sealed record CodeRequest(string Email);
    private sealed record VerifyRequest(string Email, string Code);
    private sealed record PathRequest(string Path);

    private readonly object gate = new();
    private readonly Dictionary<string, Account> accounts = new();
    private readonly Dictionary<string, string> tokens = new();     // token → email
    private readonly Dictionary<string, string> codes = new();      // email → the last code sent
    private readonly Dictionary<string, (string Email, string? Token)> requests = new();   // emailed link → sign-in
    private readonly Dictionary<string, string> webLinks = new();   // one-time link → path

    public WebApplication App { get; }
    public string Url => App.Urls.First();

    /// <summary>Every email sent, newest last.</summary>
    public List<(string To, string Code, string Link)> Outbox { get; } = new();

    public AccountSite(string url)
    {
        var builder = WebApplication.CreateBuilder();
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        builder.Services.ConfigureHttpJsonOptions(o =>
        {
            o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower;
            o.SerializerOptions.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull;
        });
        App = builder.Build();
        App.Urls.Add(url);

        App.MapPost("/api/v1/auth/code", (CodeRequest r) => SendCode(r.Email.Trim()));
        App.MapGet("/api/v1/auth/poll/{request}", (string request) => Locked(() =>
            !requests.TryGetValue(request, out var s) ? Error(404, "gone", "This sign-in has expired. Send a new code.")
            : s.Token == null ? Results.Json(new { })
            : Results.Json(new { s.Token, s.Email })));
        App.MapGet("/signin/{request}", (string request) => Locked(() =>
        {
            if (!requests.TryGetValue(request, out var s)) return Page("This link has expired. Send a new code from callaNor.");
            requests[request] = (s.Email, s.Token ?? NewToken(s.Email));
            return Page($"You're signed in as {s.Email}. Go back to callaNor.");
        }));
        App.MapPost("/api/v1/auth/verify", (VerifyRequest r) => Locked(() =>
            codes.TryGetValue(r.Email, out var code) && code == r.Code
                ? Results.Json(new { Token = NewToken(r.Email), r.Email })
                : Error(400, "bad_code", "That code isn't right. Check the email, or send a new code.")));
        App.MapGet("/api/v1/me", (HttpContext ctx) => Signed(ctx, Me));
        App.MapGet("/api/v1/billing", (HttpContext ctx) => Signed(ctx, Billing));
        App.MapPost("/api/v1/auth/web", (HttpContext ctx, PathRequest r) => Signed(ctx, _ =>
        {
            var once = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            webLinks[once] = r.Path;
            return Results.Json(new { Url = Url + "/web/" + once });
        }));
        App.MapGet("/web/{once}", (string once) => Locked(() =>
            webLinks.Remove(once, out var path) ? Results.Redirect(path) : Page("This link has been used. Open it again from callaNor.")));
        App.MapPost("/api/v1/auth/signout", (HttpContext ctx) => Signed(ctx, _ =>
        {
            tokens.Remove(Bearer(ctx));
            return Results.Json(new { });
        }));
        App.MapPost("/v1/chat/completions", async (HttpContext ctx) =>
        {
            using var body = await JsonDocument.ParseAsync(ctx.Request.Body);
            var refusal = Signed(ctx, Use);
            if (refusal != null) { await refusal.ExecuteAsync(ctx); return; }
            ctx.Response.ContentType = "text/event-stream";
            foreach (var word in OllamaServer.Words(OllamaServer.LastUserMessage(body.RootElement)))
            {
                var chunk = new { choices = new[] { new { delta = new { content = word } } } };
                await ctx.Response.WriteAsync("data: " + JsonSerializer.Serialize(chunk) + "\n\n");
                await ctx.Response.Body.FlushAsync();
            }
            await ctx.Response.WriteAsync("data: [DONE]\n\n");
        });
        App.MapGet("/signup", () => Page("Accounts are made when you first sign in: enter your email in callaNor."));
        App.MapGet("/dashboard", () => Page("Your plan, limits and payments are in callaNor's Settings."));
        App.MapGet("/pricing", () => Page(string.Join("<br>", Offers.Select(p => $"{p.Name}: {p.Monthly} Tk a month, {p.Yearly} Tk a year")) +
            "<p>This stand-in takes no payment.</p>"));

        App.StartAsync().GetAwaiter().GetResult();
    }

    /// <summary>Gives the account a plan for 30 days, as a confirmed payment would.</summary>
    public void GivePlan(string email, string planId)
    {
        var offer = Offers.First(p => p.Id == planId);
        lock (gate)
        {
            var a = AccountOf(email);
            a.Plan = planId;
            a.Ends = DateTime.UtcNow.AddDays(30);
            a.Payments.Add(new Payment(offer.Monthly, "approved", offer.Name, "", false, DateTime.UtcNow, a.Ends));
        }
    }

    private IResult SendCode(string email)
    {
        if (!email.Contains('@')) return Error(400, "bad_email", "Enter your email");
        var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
        var request = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        var link = Url + "/signin/" + request;
        lock (gate)
        {
            codes[email] = code;
            requests[request] = (email, null);
            Outbox.Add((email, code, link));
        }
        Console.WriteLine($"Email to {email}: your callaNor code is {code}, or open {link}");
        return Results.Json(new { Message = $"We sent a code to {email}. Enter it here, or open the link in the email.", Request = request });
    }

    private string NewToken(string email)
    {
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        AccountOf(email);
        tokens[token] = email;
        return token;
    }

    private Account AccountOf(string email)
    {
        if (!accounts.TryGetValue(email, out var a)) accounts[email] = a = new Account(email);
        return a;
    }

    private static string Bearer(HttpContext ctx)
        => ctx.Request.Headers.Authorization.ToString() is var h && h.StartsWith("Bearer ") ? h[7..] : "";

    // Runs the action for the signed-in account, or answers 401.
    private IResult? Signed(HttpContext ctx, Func<Account, IResult?> action) => Locked(() =>
        tokens.TryGetValue(Bearer(ctx), out var email) ? action(accounts[email])
            : Error(401, "signed_out", "You're signed out. Sign in to keep using callaNor."));

    private T Locked<T>(Func<T> action) { lock (gate) return action(); }

    // Counts a chat against the limits, or says why it can't be had.
    private IResult? Use(Account a)
    {
        if (a.Plan == null || a.Ends < DateTime.UtcNow)
            return Results.Json(new { Error = new { Code = "no_plan", Message = "You have no plan yet. Buy one to keep writing.", BuyUrl = Url + "/pricing" } },
                statusCode: 402);
        if (Count(a, FiveHours) >= FiveHourLimit || Count(a, Week) >= WeekLimit)
            return Error(429, "limit", "You've used your limit for now. It comes back soon: see Settings.");
        a.Uses.Add(DateTime.UtcNow);
        return null;
    }

    private static int Count(Account a, TimeSpan window) => a.Uses.Count(u => u > DateTime.UtcNow - window);

    private static object Limit(Account a, TimeSpan window, int max)
    {
        var inWindow = a.Uses.Where(u => u > DateTime.UtcNow - window).ToList();
        return new { Fraction = Math.Min(1, inWindow.Count / (double)max), ResetsAt = inWindow.Count == 0 ? (DateTime?)null : inWindow.Min() + window };
    }

    // What the account page and the billing page both say of the plan.
    private static string PlanName(Account a) => Offers.FirstOrDefault(p => p.Id == a.Plan)?.Name ?? "Free";
    private static string State(Account a) => a.Plan == null ? "free" : "active";
    private static string PlanMessage(Account a) => a.Plan == null ? "You have no plan yet. Choose one to start writing." : "";

    private IResult Me(Account a) => Results.Json(new
    {
        a.Email,
        PlanName = PlanName(a),
        State = State(a),
        Message = PlanMessage(a),
        PeriodEnd = a.Ends,
        UsageText = $"{Count(a, FiveHours)} of {FiveHourLimit} requests in 5 hours, {Count(a, Week)} of {WeekLimit} this week",
        DashboardUrl = Url + "/dashboard",
        FiveHour = Limit(a, FiveHours, FiveHourLimit),
        Week = Limit(a, Week, WeekLimit),
    });

    private IResult Billing(Account a) => Results.Json(new
    {
        PlanName = PlanName(a),
        State = State(a),
        a.Ends,
        Team = "",
        Message = PlanMessage(a),
        Plans = Offers.Select(p => new
        {
            p.Name, Path = "/pricing?plan=" + p.Id, Current = p.Id == a.Plan, p.Monthly, p.Yearly,
            YearlyDiscount = 100 - p.Yearly * 100 / (p.Monthly * 12),
        }),
        a.Payments,
    });

    private static IResult Error(int status, string code, string message)
        => Results.Json(new { Error = new { Code = code, Message = message } }, statusCode: status);

    private static IResult Page(string html)
        => Results.Content($"<!doctype html><title>callaNor</title><body style=\"font-family:sans-serif\"><p>{html}</p>", "text/html");
}
