using TelveDor.Stubs;
using Xunit;

namespace TelveDor.Tests;

/// <summary>
/// The stand-ins on free loopback ports, and a settings folder of the tests' own, so the user's
/// real settings file is never written.
/// </summary>
public sealed class Servers
{
    public string OllamaUrl { get; }
    public AccountSite Site { get; }

    public Servers()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory().FullName);
        OllamaUrl = OllamaServer.Start("http://127.0.0.1:0", new[] { "gemma3:12b" }).Urls.First();
        Site = new AccountSite("http://127.0.0.1:0");
    }
}

// Config is one shared object, so the tests run one at a time.
[CollectionDefinition("app")]
public sealed class AppCollection : ICollectionFixture<Servers>;

[Collection("app")]
public abstract class AppTest
{
    protected readonly Servers Servers;

    protected AppTest(Servers servers)
    {
        Servers = servers;
        var c = Config.Current;
        c.Provider = "ollama";
        c.OllamaUrl = servers.OllamaUrl;
        c.Model = "gemma3:12b";
        c.AccountUrl = servers.Site.Url;
        c.AccountToken = "";
    }

    protected static List<object> Ask(string text) => new() { new { role = "user", content = text } };

    protected async Task<string> WriteAsync(string text)
    {
        var reply = "";
        await AI.StreamAsync(Ask(text), t => reply += t, CancellationToken.None);
        return reply;
    }

    protected async Task<string> SignInAsync()
    {
        var email = Guid.NewGuid().ToString("N") + "@example.com";
        await Cloud.SendCodeAsync(email);
        await Cloud.SignInAsync(email, Servers.Site.Outbox.Last(m => m.To == email).Code);
        return email;
    }
}
