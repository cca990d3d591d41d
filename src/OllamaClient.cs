using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace TelveDor;

/// <summary>An error whose message is already plain language for the user.</summary>
internal class OllamaException(string message) : Exception(message);

/// <summary>The account has no plan: Url is the page where one is bought.</summary>
internal sealed class PlanException(string message, string url) : OllamaException(message)
{
    public string Url { get; } = url;
}

/// <summary>The office's own Ollama server at Config.OllamaUrl, writing with Config.Model.</summary>
internal static class OllamaClient
{
    // A local model can take minutes to load and answer.
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };

    private static string Url(string path) => Config.Current.OllamaUrl.Trim().TrimEnd('/') + "/" + path;

    private static string NotReachable
        => $"Can't reach the office server at {Config.Current.OllamaUrl}. Check that it's running and the address in Settings.";

    public static async Task<List<string>> InstalledModelsAsync()
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var json = await Http.GetStringAsync(Url("api/tags"), cts.Token);
        using var doc = JsonDocument.Parse(json);
        return doc.RootElement.GetProperty("models").EnumerateArray()
            .Select(m => m.GetProperty("name").GetString() ?? "").ToList();
    }

    /// <summary>Backs the status light, so it gives up after a few seconds.</summary>
    public static async Task<bool> IsReachableAsync()
    {
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            using var resp = await Http.GetAsync(Url(""), cts.Token);
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    public static async Task StreamAsync(List<object> messages, Action<string> onToken, CancellationToken ct)
    {
        var model = Config.Current.Model;
        using var req = new HttpRequestMessage(HttpMethod.Post, Url("api/chat"))
        {
            Content = new StringContent(JsonSerializer.Serialize(new { model, stream = true, messages }),
                Encoding.UTF8, "application/json"),
        };

        HttpResponseMessage resp;
        try { resp = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct); }
        catch (HttpRequestException) { throw new OllamaException(NotReachable); }

        using (resp)
        {
            // Ollama answers 404 for a model it hasn't pulled.
            if (resp.StatusCode == HttpStatusCode.NotFound)
                throw new OllamaException(
                    $"The model {model} isn't installed on the office server. Run ollama pull {model} there, or choose another model in Settings.");
            if (!resp.IsSuccessStatusCode)
                throw new OllamaException($"The office server answered with error {(int)resp.StatusCode}. Try again.");

            // One JSON object a line, until the one that says done.
            await using var stream = await resp.Content.ReadAsStreamAsync(ct);
            using var reader = new StreamReader(stream);
            while (await reader.ReadLineAsync(ct) is { } line)
            {
                if (line.Length == 0) continue;
                using var doc = JsonDocument.Parse(line);
                var root = doc.RootElement;
                if (root.TryGetProperty("message", out var m) && m.TryGetProperty("content", out var t))
                    onToken(t.GetString() ?? "");
                if (root.TryGetProperty("done", out var done) && done.GetBoolean()) break;
            }
        }
    }

    /// <summary>Loads the model while the user types, so the first reply comes sooner.</summary>
    public static void WarmUp()
    {
        var body = JsonSerializer.Serialize(new { model = Config.Current.Model });
        var url = Url("api/generate");
        _ = Task.Run(async () =>
        {
            try { using var _ = await Http.PostAsync(url, new StringContent(body, Encoding.UTF8, "application/json")); }
            catch { }
        });
    }

    /// <summary>The message shown wherever an error is shown.</summary>
    public static string Describe(Exception ex) => ex switch
    {
        OllamaException => ex.Message,
        HttpRequestException { StatusCode: null } => "Can't connect. Check the address in Settings and your network connection.",
        TaskCanceledException or TimeoutException => "The server took too long to answer. Try again.",
        _ => ex.Message,
    };
}
