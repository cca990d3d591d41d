// Stand-in for the office's Ollama server. It is no language model: a chat is answered with the
// last user message, sent back word by word, and only the models it was given are "installed".
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TelveDor.Stubs;

public static class OllamaServer
{
    public static WebApplication Start(string url, IReadOnlyList<string> models)
    {
        var builder = WebApplication.CreateBuilder();
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        var app = builder.Build();
        app.Urls.Add(url);

        app.MapGet("/", () => "Ollama is running");
        app.MapGet("/api/tags", () => new { models = models.Select(m => new { name = m, model = m }) });
        app.MapPost("/api/generate", async (HttpContext ctx) =>
        {
            using var body = await JsonDocument.ParseAsync(ctx.Request.Body);
            var model = body.RootElement.GetProperty("model").GetString() ?? "";
            return models.Contains(model) ? Results.Json(new { model, response = "", done = true }) : NotFound(model);
        });
        app.MapPost("/api/chat", async (HttpContext ctx) =>
        {
            using var body = await JsonDocument.ParseAsync(ctx.Request.Body);
            var model = body.RootElement.GetProperty("model").GetString() ?? "";
            if (!models.Contains(model)) { await NotFound(model).ExecuteAsync(ctx); return; }
            ctx.Response.ContentType = "application/x-ndjson";
            foreach (var word in Words(LastUserMessage(body.RootElement)))
                await Line(ctx, new { model, message = new { role = "assistant", content = word }, done = false });
            await Line(ctx, new { model, message = new { role = "assistant", content = "" }, done = true });
        });

        app.StartAsync().GetAwaiter().GetResult();
        return app;
    }

    private static IResult NotFound(string model)
        => Results.Json(new { error = $"model \"{model}\" not found, try pulling it first" }, statusCode: 404);

    private static async Task Line(HttpContext ctx, object line)
    {
        await ctx.Response.WriteAsync(JsonSerializer.Serialize(line) + "\n");
        await ctx.Response.Body.FlushAsync();
    }

    internal static string LastUserMessage(JsonElement request)
        => request.GetProperty("messages").EnumerateArray()
            .Last(m => m.GetProperty("role").GetString() == "user").GetProperty("content").GetString() ?? "";

    /// <summary>The text in pieces that join back into it, each word with the space after it.</summary>
    internal static string[] Words(string text) => Regex.Split(text, @"(?<=\s)(?=\S)");
}
