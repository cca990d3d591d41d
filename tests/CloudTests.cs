using System.Globalization;
using System.Net.Http;
using Xunit;

namespace TelveDor.Tests;

public sealed class CloudTests(Servers servers) : AppTest(servers)
{
    const string SignedOut = "You're signed out. Sign in to keep using callaNor.";

    [Fact]
    public async Task Signs_in_with_the_emailed_code()
    {
        var email = Guid.NewGuid().ToString("N") + "@example.com";
        Assert.Contains(email, await Cloud.SendCodeAsync(email));
        // "000000x" can never match a code from SendCode, which is always six digits, so verify
        // answers 400 bad_code and the test expects that message back.
        var wrong = await Assert.ThrowsAsync<OllamaException>(() => Cloud.SignInAsync(email, "000000x"));
        Assert.Equal("That code isn't right. Check the email, or send a new code.", wrong.Message);

        // The handler is removed in finally so the static event carries no counter into later
        // tests.
        var signedIn = 0;
        Action count = () => signedIn++;
        Cloud.SignedIn += count;
        try
        {
            // Outbox.Last picks the newest email to this address, so an earlier code cannot be
            // used.
            var info = await Cloud.SignInAsync(email, Servers.Site.Outbox.Last(m => m.To == email).Code);
            // A new account has no plan, so the site reports "free".
            Assert.Equal((email, "free"), (info.Email, info.State));
        }
        finally { Cloud.SignedIn -= count; }
        Assert.Equal(1, signedIn);
        Assert.False(Cloud.LastSignInViaLink);
        // Config.Load reads the file again, so this checks that the email and token were saved and
        // not only kept in memory.
        Assert.Equal(email, Config.Load().AccountEmail);
        Assert.NotEmpty(Config.Load().AccountToken);
    }

    [Fact]
    public async Task Signs_in_when_the_emailed_link_is_opened()
    {
        var email = Guid.NewGuid().ToString("N") + "@example.com";
        // Opening the link only stores a token on the site's request, and the client has to notice
        // that by itself. The test therefore waits on the event, with a 15-second limit.
        var signedIn = new TaskCompletionSource();
        Action done = () => signedIn.TrySetResult();
        Cloud.SignedIn += done;
        try
        {
            await Cloud.SendCodeAsync(email);
            using var browser = new HttpClient();
            (await browser.GetAsync(Servers.Site.Outbox.Last(m => m.To == email).Link)).EnsureSuccessStatusCode();
            await signedIn.Task.WaitAsync(TimeSpan.FromSeconds(15));
        }
        finally { Cloud.SignedIn -= done; }
        Assert.True(Cloud.LastSignInViaLink);
        Assert.Equal(email, (await Cloud.MeAsync()).Email);
    }

    [Fact]
    public async Task Account_info_shows_the_plan_and_its_use()
    {
        var email = await SignInAsync();
        var free = await Cloud.MeAsync();
        // No chats yet means the five-hour window is empty: the fraction is 0 and there is no
        // reset time.
        Assert.Equal(("free", 0.0, null), (free.State, free.FiveHour.Fraction, free.Week.ResetsAt));
        Assert.NotEmpty(free.Message);

        Servers.Site.GivePlan(email, "basic");
        var paid = await Cloud.MeAsync();
        Assert.Equal(("Basic", "active"), (paid.PlanName, paid.State));
        // GivePlan sets the end 30 days ahead, far beyond any gap between UTC and local time.
        Assert.True(paid.PeriodEnd > DateTime.Now);
    }

    [Fact]
    public async Task Writes_through_the_account_once_it_has_a_plan()
    {
        var email = await SignInAsync();
        Config.Current.Provider = "account";
        // Without a plan the site answers 402 with a buy link of Url + "/pricing", and the test
        // expects it as the exception's Url.
        var plan = await Assert.ThrowsAsync<PlanException>(() => WriteAsync("Hello"));
        Assert.Equal(Servers.Site.Url + "/pricing", plan.Url);

        Servers.Site.GivePlan(email, "basic");
        Assert.Equal("Thanks for the quick reply.", await WriteAsync("Thanks for the quick reply."));
        var info = await Cloud.MeAsync();
        // One chat was counted: 1 of 40 gives 0.025 and 1 of 200 gives 0.005. The reset time is
        // that use plus five hours.
        Assert.True(info.FiveHour.Fraction > 0 && info.Week.Fraction > 0);
        Assert.NotNull(info.FiveHour.ResetsAt);
    }

    [Fact]
    public async Task Billing_shows_the_plans_and_payments()
    {
        var email = await SignInAsync();
        var free = await Cloud.BillingAsync();
        Assert.Equal("free", free.State);
        // There are two offers, neither current on a free account, and each has a price and a
        // "/pricing?plan=" path.
        Assert.Equal(2, free.Plans.Count(p => !p.Current && p.Monthly > 0 && p.Path.Length > 0));
        Assert.Empty(free.Payments);

        Servers.Site.GivePlan(email, "basic");
        var paid = await Cloud.BillingAsync();
        Assert.Equal(("active", "Basic"), (paid.State, paid.Plans.Single(p => p.Current).Name));
        // GivePlan records the Basic monthly price, 300, as one approved payment.
        Assert.Equal((300, "approved"), (paid.Payments.Single().Amount, paid.Payments.Single().Status));
    }

    [Fact]
    public async Task Signing_out_forgets_the_token_and_the_site_turns_it_away()
    {
        await SignInAsync();
        var token = Config.Current.AccountToken;
        var signedOut = 0;
        Action count = () => signedOut++;
        Cloud.SignedOut += count;
        try { await Cloud.SignOutAsync(); }
        finally { Cloud.SignedOut -= count; }
        Assert.Equal(1, signedOut);
        Assert.Empty(Config.Load().AccountToken);

        // The old token is put back in memory, but the site removed it at sign-out, so /me answers
        // 401 with the signed-out text.
        Config.Current.AccountToken = token;
        Assert.Equal(SignedOut, (await Assert.ThrowsAsync<OllamaException>(Cloud.MeAsync)).Message);
    }

    [Fact]
    public void Error_bodies_and_reset_times_are_read()
    {
        const string body = """{"error":{"code":"no_plan","message":"Buy a plan."}}""";
        Assert.Equal("no_plan", Cloud.ServerError(body)?.GetProperty("code").GetString());
        Assert.Equal("Buy a plan.", Cloud.ServerMessage(body));
        // An HTML page, or an "error" that is a plain string rather than an object, gives null
        // instead of failing.
        Assert.Null(Cloud.ServerError("<html>Bad gateway</html>"));
        Assert.Null(Cloud.ServerMessage("""{"error":"model not found"}"""));

        // The invariant culture makes the AM/PM text and day names independent of the machine. It
        // is set for the rest of this thread.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        // Half past three today shows as a time alone.
        Assert.Equal("3:30 PM", Cloud.Clock(DateTime.Today.AddHours(15.5)));
        var later = DateTime.Today.AddDays(2).AddHours(9);
        // A time two days ahead also shows its short day name. It is passed in UTC and expected in
        // local time.
        Assert.Equal(later.ToString("ddd") + " 9:00 AM", Cloud.Clock(later.ToUniversalTime()));
    }
}
