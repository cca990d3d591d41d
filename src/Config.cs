using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TelveDor;

/// <summary>
/// Every setting, kept as JSON in %APPDATA%\TelveDor\settings.json. A missing or unreadable
/// file gives the defaults below.
/// </summary>
internal sealed class Config
{
#if CLOUD
    public static bool IsCloudBuild { get; } = true;
#else
    public static bool IsCloudBuild { get; } = false;
#endif

    static Config? current;
    public static Config Current => current ??= Load();

    // The path is read on each use so tests can point ApplicationData elsewhere first.
    static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TelveDor", "settings.json");

    public string Provider { get; set; } = IsCloudBuild ? "account" : "ollama";
    public string OllamaUrl { get; set; } = "http://localhost:11434";
    public string Model { get; set; } = "gemma3:12b";
    public string GeminiKey { get; set; } = "";
    public string GeminiModel { get; set; } = "gemini-2.5-flash";
    public string GrokKey { get; set; } = "";
    public string GrokModel { get; set; } = "grok-4";
    // The cloud build's Settings hide this box, so it starts on the website.
    public string AccountUrl { get; set; } = IsCloudBuild ? "https://callanor.com" : "";
    public string AccountToken { get; set; } = "";
    public string AccountEmail { get; set; } = "";
    public string OpenAt { get; set; } = "mouse";
    public bool RestoreClipboard { get; set; } = true;
    public string ExplainLanguageId { get; set; } = "en";
    public List<string> EnabledLanguages { get; set; } = new() { "en", "bn" };

    [JsonIgnore]
    public OutputLanguage ExplainLanguage
        => OutputLanguage.All.FirstOrDefault(l => l.Id == ExplainLanguageId) ?? OutputLanguage.All[0];

    [JsonIgnore]
    public bool NeedsSignIn => IsCloudBuild && AccountToken.Length == 0;

    internal static Config Load()
    {
        try { return JsonSerializer.Deserialize<Config>(File.ReadAllText(FilePath)) ?? new Config(); }
        catch { return new Config(); }
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
}

/// <summary>A language the panel writes in; Label also names it in the prompts.</summary>
internal sealed record OutputLanguage(string Id, string Label)
{
    public static readonly OutputLanguage[] All =
    {
        new("en", "English"), new("bn", "Bangla"), new("hi", "Hindi"), new("ar", "Arabic"),
    };
}
