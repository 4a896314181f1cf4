/*
 * Stand-in for an Ollama model server, and for Open WebUI's proxy of it under /ollama/api, for the
 * tests and the example: no model runs here. It speaks the part of Ollama's HTTP API that
 * OllamaSharp uses for generating, listing, showing, creating, deleting and pulling models.
 * Answers come from the replies file: {"models": [names], "rules": [{"match": regex, "reply": text}]}.
 * The first rule whose regex matches the system text plus the prompt gives the answer, with $1 and
 * the like taken from the match; with no rule matching, the answer is the prompt itself.
 *   dotnet run --project stubs/OllamaStandIn -- --urls http://127.0.0.1:11434 --replies FILE [--token TOKEN]
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace OllamaStandIn;

public static class StandInServer
{
    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        string? Arg(string name) => Array.IndexOf(args, name) is int i && i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        var replies = JsonNode.Parse(File.ReadAllText(Arg("--replies") ?? throw new ArgumentException("--replies FILE is missing")))!;
        // model name -> its parameters, one "name value" line each
        var models = new ConcurrentDictionary<string, string>(replies["models"]!.AsArray().Select(m => KeyValuePair.Create((string)m!, "")));
        var rules = (replies["rules"]?.AsArray() ?? new JsonArray())
            .Select(r => (match: new Regex((string)r!["match"]!, RegexOptions.Singleline), reply: (string)r["reply"]!)).ToList();
        string? token = Arg("--token");

        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();

        foreach (var prefix in new[] { "/api", "/ollama/api" })
        {
            var api = app.MapGroup(prefix);
            if (prefix == "/ollama/api" && token != null)
                api.AddEndpointFilter(async (ctx, next) =>
                    ctx.HttpContext.Request.Headers.Authorization == $"Bearer {token}" ? await next(ctx) : Results.Unauthorized());

            api.MapGet("/tags", () => new { models = models.Keys.Select(n => new { name = n, model = n, modified_at = DateTime.UtcNow, size = 0 }) });

            api.MapPost("/generate", async (HttpContext ctx) =>
            {
                var req = (await JsonNode.ParseAsync(ctx.Request.Body))!;
                string model = (string)req["model"]!, prompt = (string?)req["prompt"] ?? "";
                if (!models.ContainsKey(model))
                    return NotFound(model);
                string text = $"{req["system"]}\n{prompt}";
                var (match, reply) = rules.Select(r => (match: r.match.Match(text), r.reply)).FirstOrDefault(r => r.match.Success);
                string answer = match != null ? match.Result(reply) : prompt;
                // a word or so a chunk, its white space and line breaks with it
                var chunks = Regex.Matches(answer, @"\S+\s*|\s+").Select(c => (object)new { model, created_at = DateTime.UtcNow, response = c.Value, done = false });
                return Stream(chunks.Append(new { model, created_at = DateTime.UtcNow, response = "", done = true, done_reason = "stop" }));
            });

            api.MapPost("/show", async (HttpContext ctx) =>
            {
                string name = ModelName((await JsonNode.ParseAsync(ctx.Request.Body))!);
                return models.TryGetValue(name, out var parameters)
                    ? Results.Json(new { modelfile = "", parameters, template = "", details = new { format = "gguf" } })
                    : NotFound(name);
            });

            api.MapDelete("/delete", async (HttpContext ctx) =>
            {
                string name = ModelName((await JsonNode.ParseAsync(ctx.Request.Body))!);
                return models.TryRemove(name, out _) ? Results.Ok() : NotFound(name);
            });

            api.MapPost("/create", async (HttpContext ctx) =>
            {
                var req = (await JsonNode.ParseAsync(ctx.Request.Body))!;
                string from = (string?)req["from"] ?? "";
                if (!models.ContainsKey(from))
                    return NotFound(from);
                models[ModelName(req)] = string.Join("\n", (req["parameters"]?.AsObject() ?? new JsonObject()).Select(p => $"{p.Key} {p.Value}"));
                return Stream(new[] { "using existing layer", "writing manifest", "success" }.Select(s => new { status = s }));
            });

            api.MapPost("/pull", async (HttpContext ctx) =>
            {
                string name = ModelName((await JsonNode.ParseAsync(ctx.Request.Body))!);
                models.TryAdd(name, "");
                var progress = new[] { 0, 500, 1000 }.Select(c => (object)new { status = "pulling layer", digest = "sha256:0", total = 1000, completed = c });
                return Stream(progress.Prepend(new { status = "pulling manifest" })
                    .Concat(new[] { "verifying sha256 digest", "writing manifest", "success" }.Select(s => new { status = s })));
            });
        }
        return app;
    }

    static string ModelName(JsonNode req) => (string?)req["model"] ?? (string?)req["name"] ?? "";

    static IResult NotFound(string model) => Results.Json(new { error = $"model '{model}' not found" }, statusCode: 404);

    /// <summary>
    /// One JSON object a line, each flushed as it is written, as Ollama streams.
    /// </summary>
    static IResult Stream<T>(IEnumerable<T> lines) => Results.Stream(async body =>
    {
        foreach (var line in lines)
        {
            await body.WriteAsync(JsonSerializer.SerializeToUtf8Bytes<object>(line!).Append((byte)'\n').ToArray());
            await body.FlushAsync();
        }
    }, "application/x-ndjson");
}
