// Starts the stand-in model server (stubs/OllamaStandIn) in-process on a free loopback port.
using Microsoft.AspNetCore.Builder;
using OllamaStandIn;

namespace TorlaTia.Tests;

public sealed class StandIn : IAsyncDisposable
{
    readonly WebApplication app;
    public string Url { get; }

    StandIn(WebApplication app)
    {
        this.app = app;
        Url = app.Urls.First() + "/";
    }

    /// <summary>
    /// rules: pairs of regex and reply, in order.
    /// </summary>
    public static async Task<StandIn> StartAsync(string[] models, (string match, string reply)[] rules, string? token = null)
    {
        string file = Path.GetTempFileName();
        File.WriteAllText(file, System.Text.Json.JsonSerializer.Serialize(new { models, rules = rules.Select(r => new { r.match, r.reply }) }));
        var args = new[] { "--urls", "http://127.0.0.1:0", "--replies", file };
        var app = StandInServer.Build(token == null ? args : args.Concat(new[] { "--token", token }).ToArray());
        await app.StartAsync();
        return new StandIn(app);
    }

    public async ValueTask DisposeAsync() => await app.DisposeAsync();
}
