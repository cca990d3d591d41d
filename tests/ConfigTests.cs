/*
 * Checks that settings written by Save come back unchanged from Load, and that an unreadable file
 * or an unknown explanation language falls back to the defaults.
 */
using Xunit;

namespace TelveDor.Tests;

public sealed class ConfigTests(Servers servers) : AppTest(servers)
{
    /// <summary>
    /// On Unix, .NET takes ApplicationData from XDG_CONFIG_HOME, which Servers points at a
    /// temporary folder.
    /// </summary>
    static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TelveDor", "settings.json");

    [Fact]
    public void Saved_settings_are_there_at_the_next_start()
    {
        var c = Config.Current;
        c.Provider = "grok";
        c.GrokKey = "key-1";
        c.OpenAt = "caret";
        c.RestoreClipboard = false;
        c.ExplainLanguageId = "bn";
        c.EnabledLanguages = new() { "bn", "hi" };
        c.Save();

        var loaded = Config.Load();
        Assert.Equal(("grok", "key-1", "caret", false), (loaded.Provider, loaded.GrokKey, loaded.OpenAt, loaded.RestoreClipboard));
        Assert.Equal(new[] { "bn", "hi" }, loaded.EnabledLanguages);
        Assert.Equal("Bangla", loaded.ExplainLanguage.Label);
    }

    [Fact]
    public void An_unreadable_file_or_unknown_language_gives_the_defaults()
    {
        File.WriteAllText(FilePath, "{ not json");
        var loaded = Config.Load();
        Assert.Equal(("ollama", "http://localhost:11434", "gemma3:12b"), (loaded.Provider, loaded.OllamaUrl, loaded.Model));
        Assert.False(loaded.NeedsSignIn);

        loaded.ExplainLanguageId = "xx";
        // An unknown language id falls back to the first entry of OutputLanguage.All.
        Assert.Same(OutputLanguage.All[0], loaded.ExplainLanguage);
    }
}
