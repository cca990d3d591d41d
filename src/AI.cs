/*
 * Sends chat messages to the chosen AI engine and streams its reply back one text piece at a time.
 * AI reads the provider setting on every call. For the gemini, grok or account choices it builds a
 * fresh CloudClient; for any other value it falls back to OllamaClient. CloudClient posts an
 * OpenAI-style chat request with streaming on, reads the server-sent event lines and hands each
 * delta's text to onToken. It also turns failed HTTP statuses into plain-language exceptions,
 * while a separate cheap GET per provider backs the reachability check.
 */
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace TelveDor;

/// <summary>
/// A cloud AI provider, spoken to in its native request/stream shape.
/// Gemini is free (AI Studio key); Grok is paid per call (x.ai key).
/// </summary>
internal sealed class CloudClient
{
    /// <summary>
    /// One client is shared by every provider. The five-minute timeout bounds a whole streamed
    /// reply, while the reachability check cuts itself off sooner with its own five-second token.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };

    private readonly string chatUrl, key, model;
    /// <summary>
    /// Builds a fresh probe request on each call, since an HttpRequestMessage can only be sent
    /// once.
    /// </summary>
    private readonly Func<HttpRequestMessage> checkRequest;

    /// <summary>"Gemini" or "Grok" — shown in the caret label and errors.</summary>
    public string Name { get; }

    private CloudClient(string name, string chatUrl, string key, string model,
        Func<HttpRequestMessage> checkRequest)
    {
        Name = name;
        this.chatUrl = chatUrl;
        this.key = key.Trim();
        this.model = model;
        this.checkRequest = checkRequest;
    }

    /// <summary>
    /// Each read builds a new client from Config.Current at that moment, so a changed key or model
    /// is picked up on the next call.
    /// </summary>
    public static CloudClient Gemini
    {
        get
        {
            var c = Config.Current;
            var key = c.GeminiKey.Trim();
            return new CloudClient("Gemini",
                "https://generativelanguage.googleapis.com/v1beta/openai/chat/completions",
                key,
                c.GeminiModel,
                () => new HttpRequestMessage(HttpMethod.Get,
                    // the key goes in a header: a ?key= query string lands in proxy logs.
                    "https://generativelanguage.googleapis.com/v1beta/models/" + c.GeminiModel)
                { Headers = { { "x-goog-api-key", key } } });
        }
    }

    /// <summary>callaNor — the plan's own models behind the user's sign-in.</summary>
    public static CloudClient Account
    {
        get
        {
            var c = Config.Current;
            // Trimming slashes and then adding one gives the same paths whether or not the saved
            // address ends in a slash, e.g. base/v1/chat/completions either way.
            var baseUrl = c.AccountUrl.TrimEnd('/') + "/";
            var token = c.AccountToken.Trim();
            return new CloudClient("callaNor",
                baseUrl + "v1/chat/completions",
                token,
                "telvedor",
                () => new HttpRequestMessage(HttpMethod.Get, baseUrl + "api/v1/me")
                { Headers = { { "Authorization", "Bearer " + token } } });
        }
    }

    /// <summary>
    /// The account provider is recognised by its display name, which gates its extra header, its
    /// address check and its own error wording.
    /// </summary>
    private bool IsAccount => Name == "callaNor";

    public static CloudClient Grok
    {
        get
        {
            var c = Config.Current;
            var key = c.GrokKey.Trim();
            return new CloudClient("Grok",
                "https://api.x.ai/v1/chat/completions",
                key,
                c.GrokModel,
                () => new HttpRequestMessage(HttpMethod.Get, "https://api.x.ai/v1/models")
                { Headers = { { "Authorization", "Bearer " + key } } });
        }
    }

    /// <summary>Quick cheap check backing the status light. One HTTP round trip, no tokens.</summary>
    public async Task<bool> IsReachableAsync()
    {
        // With no key there is nothing to authenticate, so the light shows unreachable without
        // touching the network.
        if (key.Length == 0) return false;
        try
        {
            using var req = checkRequest();
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            using var resp = await Http.SendAsync(req, cts.Token);
            // Only a 2xx status counts as reachable. Any exception, including the five-second
            // cancel, is swallowed below and also reports false.
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    public async Task StreamAsync(List<object> messages, Action<string> onToken,
        CancellationToken ct, string kind = "rewrite")
    {
        // Cloud failures are raised as OllamaException too, so callers catch one type whatever the
        // provider.
        if (key.Length == 0)
            throw new OllamaException(IsAccount
                ? "You're signed out. Sign in to keep using callaNor."
                : $"No {Name} API key set. Add one in Settings.");
        // An empty account address makes baseUrl just "/", so chatUrl becomes the relative
        // "/v1/chat/completions" and fails this absolute check.
        if (IsAccount && !Uri.TryCreate(chatUrl, UriKind.Absolute, out _))
            throw new OllamaException("Enter the callaNor website address in Settings.");

        // The temperature of 0.3 keeps the output less varied.
        var body = new { model, stream = true, temperature = 0.3, messages };

        using var req = new HttpRequestMessage(HttpMethod.Post, chatUrl)
        {
            Content = new StringContent(
                JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
        };
        req.Headers.Add("Authorization", "Bearer " + key);
        // Only the account server receives the kind tag, which defaults to rewrite.
        if (IsAccount) req.Headers.Add("X-TelveDor-Kind", kind);

        HttpResponseMessage resp;
        try
        {
            // ResponseHeadersRead returns once headers arrive, so tokens are read as they stream
            // rather than after the whole body is buffered.
            resp = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        }
        catch (HttpRequestException)
        {
            // Only connection failures are translated here; cancellation through ct propagates to
            // the caller unchanged.
            throw new OllamaException($"No internet connection. Can't reach {Name}.");
        }

        using (resp)
        {
            if (!resp.IsSuccessStatusCode)
            {
                var err = await resp.Content.ReadAsStringAsync(ct);
                var code = (int)resp.StatusCode;
                if (IsAccount)
                {
                    if (code == 401) throw new OllamaException(
                        "You're signed out. Sign in to keep using callaNor.");
                    // A 402 counts as a plan problem only when the parsed error body has code
                    // no_plan. A missing message falls back to default text, and a missing or
                    // empty buy_url falls back to the dashboard page under the account address.
                    if (code == 402 && Cloud.ServerError(err) is { } plan
                        && plan.TryGetProperty("code", out var c)
                        && c.GetString() == "no_plan")
                        throw new PlanException(
                            plan.TryGetProperty("message", out var m)
                                ? m.GetString() ?? "" : "Buy a plan to keep using callaNor.",
                            plan.TryGetProperty("buy_url", out var b) && b.GetString() is { Length: > 0 } url
                                ? url : Config.Current.AccountUrl.TrimEnd('/') + "/dashboard");
                    throw new OllamaException(
                        Cloud.ServerMessage(err) ?? $"callaNor error {code}. Try again.");
                }
                // The checks from here on apply to Gemini and Grok. They are ordered so that a 403
                // mentioning credits is reported before the generic bad-key message.
                if (code == 429) throw new OllamaException(
                    $"{Name} rate limit reached. Try again in a minute, or choose another AI.");
                if (code == 403 && err.Contains("credits")) throw new OllamaException(
                    $"Your {Name} account has no credits. Add credits at console.x.ai, or choose another AI from the menu.");
                if (code is 401 or 403 || (code == 400 && err.Contains("API key")))
                    throw new OllamaException(
                        $"The {Name} API key isn't working. Check it in Settings.");
                // Unknown errors show at most the first 200 characters of the body, e.g. a
                // 1,000-character body is cut to 200.
                throw new OllamaException(
                    $"{Name} error {code}: {err[..Math.Min(err.Length, 200)]}");
            }

            await using var stream = await resp.Content.ReadAsStreamAsync(ct);
            using var reader = new StreamReader(stream);
            while (await reader.ReadLineAsync(ct) is { } line)
            {
                // Only data: lines carry payload; blank separators and other event fields are
                // skipped.
                if (!line.StartsWith("data:")) continue;
                var data = line[5..].Trim();
                // [DONE] ends reading even if the connection stays open.
                if (data == "[DONE]") break;
                JsonDocument doc;
                try { doc = JsonDocument.Parse(data); }
                catch (JsonException) { continue; }   // a stray keep-alive line
                using (doc)
                {
                    // Chunks with no choices, or an empty array, carry no text and are skipped.
                    if (!doc.RootElement.TryGetProperty("choices", out var choices)
                        || choices.GetArrayLength() == 0) continue;
                    // Only a string delta.content is forwarded, so role-only or null deltas
                    // produce no token.
                    if (choices[0].TryGetProperty("delta", out var delta)
                        && delta.TryGetProperty("content", out var t)
                        && t.ValueKind == JsonValueKind.String)
                        onToken(t.GetString() ?? "");
                }
            }
        }
    }
}

/// <summary>
/// Which engine writes the suggestion: the office's own Ollama server (offline,
/// default), Google Gemini's free tier, or Grok's paid API. Each speaks its own
/// shape; callers only ever see tokens, placement, and plain-language errors.
/// </summary>
internal static class AI
{
    /// <summary>
    /// Each read builds a new CloudClient. Null means the Ollama server, and that includes any
    /// provider value not listed here, even an empty one.
    /// </summary>
    private static CloudClient? Cloud => Config.Current.Provider switch
    {
        "gemini"  => CloudClient.Gemini,
        "grok"    => CloudClient.Grok,
        "account" => CloudClient.Account,
        _         => null,
    };

    /// <summary>
    /// Cloud is read once here, so the null test and the call use the same client.
    /// </summary>
    public static Task StreamAsync(List<object> messages, Action<string> onToken,
        CancellationToken ct, string kind = "rewrite")
        => Cloud is { } cloud
            ? cloud.StreamAsync(messages, onToken, ct, kind)
            : OllamaClient.StreamAsync(messages, onToken, ct);

    public static void WarmUp()
    {
        // Warm-up applies only to Ollama; for cloud providers this does nothing.
        if (Cloud == null) OllamaClient.WarmUp();
    }

    public static Task<bool> IsReachableAsync()
        => Cloud is { } cloud ? cloud.IsReachableAsync() : OllamaClient.IsReachableAsync();

    /// <summary>Where suggestions come from, for the caret label.</summary>
    public static string PlaceName => Config.Current.Provider switch
    {
        "gemini"  => "Gemini",
        "grok"    => "Grok",
        "account" => "callaNor",
        _         => "Office server",
    };
}
