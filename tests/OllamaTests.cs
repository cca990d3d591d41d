using System.Net.Http;
using Xunit;

namespace TelveDor.Tests;

public sealed class OllamaTests(Servers servers) : AppTest(servers)
{
    [Fact]
    public async Task Writes_through_the_office_server()
    {
        var parts = new List<string>();
        await AI.StreamAsync(Ask("The meeting moves to Friday."), parts.Add, CancellationToken.None);
        // Words splits "The meeting moves to Friday." into five pieces, so more than one part
        // shows the reply was streamed.
        Assert.True(parts.Count > 1);
        Assert.Equal("The meeting moves to Friday.", string.Concat(parts));
    }

    [Fact]
    public async Task Check_connection_lists_the_installed_models()
        => Assert.Equal(new[] { "gemma3:12b" }, await OllamaClient.InstalledModelsAsync());

    [Fact]
    public async Task The_status_light_follows_the_chosen_AI()
    {
        Assert.True(await AI.IsReachableAsync());
        Config.Current.Provider = "account";
        // Account mode counts as unreachable until a token is held.
        Assert.False(await AI.IsReachableAsync());
        await SignInAsync();
        Assert.True(await AI.IsReachableAsync());
        Config.Current.Provider = "ollama";
        // Nothing listens on port 1, so the check fails.
        Config.Current.OllamaUrl = "http://127.0.0.1:1";
        Assert.False(await AI.IsReachableAsync());
    }

    [Fact]
    public async Task A_model_the_server_lacks_says_how_to_install_it()
    {
        Config.Current.Model = "llama9:70b";
        var ex = await Assert.ThrowsAsync<OllamaException>(() => WriteAsync("Hello"));
        Assert.Contains("ollama pull llama9:70b", ex.Message);
    }

    [Fact]
    public async Task A_server_that_is_down_is_described_in_plain_words()
    {
        Config.Current.OllamaUrl = "http://127.0.0.1:1";
        var write = await Assert.ThrowsAsync<OllamaException>(() => WriteAsync("Hello"));
        Assert.StartsWith("Can't reach the office server at http://127.0.0.1:1.", OllamaClient.Describe(write));

        var check = await Assert.ThrowsAsync<HttpRequestException>(OllamaClient.InstalledModelsAsync);
        Assert.StartsWith("Can't connect.", OllamaClient.Describe(check));
    }
}
